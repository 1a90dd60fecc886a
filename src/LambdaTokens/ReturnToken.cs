/*
 * Shows an application term under the "return" keyword, with all layout and editing supplied by
 * ApplicationWrapToken.
 */
using LambdaGUI.Dummy;
using TreeLanguage.Core;
using static TreeLanguage.Core.EnvironmentManager;
using TreeLanguage.Core.TypeChecking;
using TreeLanguage.Parsing;
using Utilities;

namespace LambdaGUI.LambdaTokens
{
    public sealed class ReturnToken : ApplicationWrapToken
    {
        public ReturnToken(Page<ICodedTopElement> envPage, IApplicationTerm application) : base(envPage, application, "return", false)
        {
        }
    }
}
