/*
 * Shows an if application through ApplicationWrapToken with the keyword text "if", and all editing
 * behaviour comes from that base class.
 */
using TreeLanguage.Core;
using TreeLanguage.Core.TypeChecking;
using static TreeLanguage.Core.EnvironmentManager;
using Utilities;
using LambdaGUI.Utils;
using LambdaGUI.Dummy;

namespace LambdaGUI.LambdaTokens
{
    public sealed class IfToken : ApplicationWrapToken
    {
        public IfToken(Page<ICodedTopElement> envPage, IApplicationTerm application)
            : base(envPage, application, "if", false) { }
    }
}
