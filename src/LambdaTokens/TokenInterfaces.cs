using TreeLanguage.Core;
using Utilities;
using static TreeLanguage.Core.EnvironmentManager;

namespace LambdaGUI.LambdaTokens
{
    /// <summary>
    /// A token that shows a list of item tokens (arguments, parameters, members, lines).
    /// </summary>
    public interface IItemContainerToken<out T>
    {
        ICountable<T> ItemTokens { get; }
    }

    /// <summary>
    /// An item container whose items are the parts of a composite element, edited through that
    /// element's integrated editable.
    /// </summary>
    public interface ICompositeOriginToken<out T> : IItemContainerToken<T>
    {
        ICompositeOriginElement Origin { get; }
        Page<ICodedTopElement> EnvPage { get; }
        LambdaToken.LambdaTokenRoot Root { get; }
    }
}
