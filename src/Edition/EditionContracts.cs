using System.Collections.Generic;
using LambdaGUI.Dummy;
using Utilities;

namespace LambdaGUI.Edition
{
    /// <summary>
    /// Supplies the code completion groups offered for a token being edited: each item maps to
    /// its sub-items, or to nothing when it stands alone.
    /// </summary>
    public interface ICodeCompletionSource
    {
        IReadOnlyDictionary<CodeCompletionData, IMaybe<List<CodeCompletionData>>> GetCodeCompletionItems(Token token);
    }

    public delegate void BeforeStopEditingEventHandler(object sender, BeforeStopEditingEventArgs e);

    public delegate void BeforeParseEventHandler(object sender, BeforeParseEventArgs e);

    public delegate void TokenHelpNeededEventHandler(object sender, TokenHelpNeededEventArgs e);
}
