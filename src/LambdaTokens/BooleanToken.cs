/*
 * Shows a boolean literal term as the text "true" or "false" in the literal colour.
 */
using TreeLanguage.Core;
using static TreeLanguage.Core.EnvironmentManager;

namespace LambdaGUI.LambdaTokens
{
    public class BooleanToken : LambdaToken
    {
        public BooleanToken(Page<ICodedTopElement> envPage, ILiteralTerm<bool> term) : 
            base(envPage, term, term.Value ? "true" : "false", LambdaColor.Literal)
        {
        }
    }
}
