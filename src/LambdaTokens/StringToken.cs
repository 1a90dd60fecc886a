/*
 * Shows a string literal as an opening quote, an editable value token and a closing quote. Only
 * the value token can be edited. Parsing its text only checks that it is valid string content.
 * Replacement builds a new string term from the given text and swaps it into the page through
 * ReplaceCodedElement.
 */
using System;
using Utilities;
using TreeLanguage.Core;
using static TreeLanguage.Core.EnvironmentManager;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Parsing;
using LambdaGUI.Dummy;
using static Utilities.Maybe;
using static Utilities.Union;
using static Utilities.ErrorMonad;
using TL = TreeLanguage.Core;

namespace LambdaGUI.LambdaTokens
{
    public class StringToken : LambdaTokenContainer
    {
        private readonly StringValueToken ValueToken;

        public ILiteralTerm<string> Term => (ILiteralTerm<string>)Element;

        public StringToken(Page<ICodedTopElement> envPage, ILiteralTerm<string> term)
            : base(envPage, term)
        {
            ValueToken = new StringValueToken(envPage, Term.Value);
            SetChildren(new Dummy.Token("\"", LambdaColor.String),
                        ValueToken,
                        new Dummy.Token("\"", LambdaColor.String));
        }

        public override TokenOptions GetChildOptions(LambdaToken child)
        {
            // Only the inner value token is editable; the quote tokens are plain tokens and never
            // reach this method.
            return ReferenceEquals(child, ValueToken) ? TokenOptions.Edit : TokenOptions.None;
        }

        public override void ReplaceChild(LambdaToken child, object element, ref bool allowInsert)
        {
            if (!ReferenceEquals(child, ValueToken))
                throw new ArgumentException("Only ValueToken can be replaced.");
            // The element must be a string or the cast throws InvalidCastException; the whole
            // literal term is replaced, not just the child token.
            EnvPage.ReplaceCodedElement(Root.TopElement, Term, EnvPage.Generator.Term.CreateString((string)element));
        }

        private class StringValueToken : LambdaToken
        {
            const int MaxToolTipLength = 220;

            /// <summary>
            /// Holds the unescaped value, while the displayed text is its escaped form.
            /// </summary>
            private readonly string Value;

            public override bool IsBlank => Value.Length is 0;

            public StringValueToken(Page<ICodedTopElement> envPage, string value)
                : base(envPage, null, TL.Runtime.StringValue.EscapeInside(value), LambdaColor.String)
            {
                Value = value;
            }

            private IMaybe<string> TryCompileStringValue(string code)
            {
                return LambdaCompiler.TryParseStringContent(code).ToMaybe();
            }

            public override IErrorMonad Parse(string code)
            {
                // Text that fails as string content as written is retried after escaping it. If
                // both attempts fail, the only error reported is "Invalid string code."
                return TryCompileStringValue(code)
                    .Or(() => TryCompileStringValue(TL.Runtime.StringValue.EscapeInside(code)))
                    .Select2<string, Utilities.Void, Exception>(_ => new Exception("Invalid string code."))
                    .ToError();
            }

            public override IMaybe<ToolTipInfo> GetToolTipInfo()
            {
                // Values longer than 220 characters keep their first 219 characters plus an
                // ellipsis, 220 in all. A value of exactly 220 characters is shown whole.
                var text = Value.Length > MaxToolTipLength ? $"{Value.Substring(0, 219)}…" : Value;
                return Just(new ToolTipInfo("", text, null));
            }
        }
    }
}
