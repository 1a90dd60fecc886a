/*
 * Shows fixed text that is bound to no element. Parse accepts any input and returns an empty
 * success without changing anything.
 */
using System;
using TreeLanguage.Core;
using TreeLanguage.Core.TypeChecking;
using static TreeLanguage.Core.EnvironmentManager;
using Utilities;
using LambdaGUI.Utils;
using LambdaGUI.Dummy;

namespace LambdaGUI.LambdaTokens
{
    /// <summary>
    /// A LambdaToken that cannot be changed.
    /// </summary>
    public class KeywordToken : LambdaToken
    {
        public readonly string Code;

        public KeywordToken(EnvironmentManager.Page<ICodedTopElement> envPage, string code, LambdaColor color = LambdaColor.Keyword)
            : base(envPage, null, code, color)
        {
            // Code keeps a trimmed copy, while the base receives the text with its spaces.
            Code = code.Trim();
        }

        public KeywordToken(EnvironmentManager.Page<ICodedTopElement> envPage, ColoredString code)
            : base(envPage, null, code)
        {
            Code = code.Text.Trim();
        }

        public override IErrorMonad Parse(string code)
        {
            return ErrorMonad.VoidValue();
        }
    }
}
