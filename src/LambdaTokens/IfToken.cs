using Utilities.Extensions.Visitors;
using Utilities.AbstractSyntax;
using TreeLanguage.Core;
using Utilities.Extensions;
using TreeLanguage;
using TreeLanguage.Core.TypeChecking;
using TreeLanguage.Core.EnvironmentManager;
using Utilities;
using Utilities.Graphs;
using Utilities.Extensions.Lists;
using LambdaGUI.Utils;
using LambdaGUI.Dummy;

namespace LambdaGUI.LambdaTokens
{
    /// <summary>
    /// An application of the built-in if, shown with the keyword "if".
    /// </summary>
    public sealed class IfToken : ApplicationWrapToken
    {
        public IfToken(Page<ICodedTopElement> envPage, IApplicationTerm application)
            : base(envPage, application, "if", false) { }
    }
}
