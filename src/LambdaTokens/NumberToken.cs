/*
 * Shows a numeric literal term as one token with the term's Label as text, in the number color.
 */
using TreeLanguage.Core;
using static TreeLanguage.Core.EnvironmentManager;

namespace LambdaGUI.LambdaTokens
{
    public class NumberToken : LambdaToken
    {
        public NumberToken(Page<ICodedTopElement> envPage, ILiteralTerm<double> term)
            : base(envPage, term, term.Label, LambdaColor.Number)
        {

        }
    }
}
