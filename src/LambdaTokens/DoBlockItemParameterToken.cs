/*
 * Provides the editor tokens for the outputs of a do block line: one token for a single output
 * parameter, and one for a bracketed list of output parameters separated by spaces. The list token
 * turns each edit on a child into work on the owning many-output item. Inserts and removals use
 * the child's position in ParameterTokens and go through that item's integrated editable, while
 * replacing and moving go to the ParameterizedToken helpers. Both tokens compile typed text with
 * LambdaCompiler.TryCompileOutput against the page's generator, so text typed in them is read as
 * output syntax rather than as a general term.
 */
using System;
using System.Linq;
using TreeLanguage.Core;
using TreeLanguage.Core.TypeChecking;
using TreeLanguage.Parsing;
using Utilities;

namespace LambdaGUI.LambdaTokens
{
    // Std output token within a do block item.
    public class DoBlockItemParameterToken : ParameterToken
    {
        public DoBlockItemParameterToken(EnvironmentManager.Page<ICodedTopElement> envPage, ParameterElement parameter)
            : base(envPage, parameter) { }

        public override IErrorMonad Parse(string code)
        {
            return LambdaCompiler.TryCompileOutput(EnvPage.Generator, code);
        }
    }

    // Std output list within a do block item.
    public class DoBlockItemParametersToken : LambdaTokenContainer, ICompositeOriginToken<ParameterToken>, IItemContainerToken<ParameterToken>
    {
        public readonly KeywordToken OpenBracketToken;
        public readonly IManyDoBlockItem DoBlockItem;
        public readonly ICountable<ParameterToken> ParameterTokens;
        /// <summary>
        /// Exposes the many-output item as the composite origin, so the generic ParameterizedToken
        /// helpers can reach the element that owns the parameter list.
        /// </summary>
        ICompositeOriginElement ICompositeOriginToken<ParameterToken>.Origin { get { return DoBlockItem; } }
        public ICountable<ParameterToken> ItemTokens { get { return ParameterTokens; } }

        public DoBlockItemParametersToken(EnvironmentManager.Page<ICodedTopElement> envPage, ICountable<ParameterElement> parameters, IManyDoBlockItem doBlockItem)
            : base(envPage, doBlockItem)
        {
            OpenBracketToken = new KeywordToken(envPage, "(", LambdaColor.Code);
            // SelectEager builds every parameter token once here, so the later Contains and
            // IndexOf lookups compare against these same instances.
            ParameterTokens = parameters.SelectEager(p => new ParameterToken(envPage, p));
            DoBlockItem = doBlockItem;
            // The children are the open bracket, then the parameter tokens with a space token
            // between each pair, then a closing bracket; two parameters a and b give "(", a, " ",
            // b, ")". GetChildOptions checks only the open bracket and the parameter tokens, so
            // the separators and the closing bracket get no options.
            SetChildren(Enumerables.Concat(
                OpenBracketToken.Unit(),
                ParameterTokens.Intercalate(() => new Dummy.Token(" ", LambdaColor.Text)),
                new Dummy.Token(")", LambdaColor.Code).Unit()));
        }

        public override IErrorMonad Parse(string code)
        {
            return LambdaCompiler.TryCompileOutput(EnvPage.Generator, code);
        }

        public override Dummy.TokenOptions GetChildOptions(LambdaToken child)
        {
            if (child == OpenBracketToken)
            {
                // The only edit offered on the open bracket is inserting after it, which lands at
                // position 0 (see InsertHorizontallyAfterChild).
                return Dummy.TokenOptions.InsertHorizAfter;
            }
            else if (ParameterTokens.Contains(child))
            {
                return
                    Dummy.TokenOptions.Edit |
                    Dummy.TokenOptions.Remove |
                    Dummy.TokenOptions.InsertHorizAfter |
                    Dummy.TokenOptions.InsertHorizBefore |
                    ParameterizedToken.GetMovingOptions(this, child);
            }
            else
            {
                return Dummy.TokenOptions.None;
            }
        }

        public override void ReplaceChild(LambdaToken child, object element, ref bool allowInsert)
        {
            if (ParameterTokens.Contains(child))
            {
                // Only parameter tokens are replaced; for any other child the call does nothing.
                ParameterizedToken.ReplaceParameter(this, (ParameterToken)child, (ParameterElement)element);
            }
            
            // Children can never be replaced by anything else.
        }

        public override void InsertHorizontallyBeforeChild(LambdaToken child)
        {
            // IndexOf counts parameters only, not children, so separator tokens don't shift the
            // position; inserting before the parameter at index 1 inserts at 1.
            int index = ParameterTokens.IndexOf(child);
            EditableCompositeOrigin.GetIntegratedEditable(EnvPage, DoBlockItem).Insert(index);
        }

        public override void InsertHorizontallyAfterChild(LambdaToken child)
        {
            // After the bracket the insert goes to 0; after the parameter at index 2 it goes to 3,
            // directly behind that parameter.
            int index = child == OpenBracketToken ? 0 : ParameterTokens.IndexOf(child) + 1;
            EditableCompositeOrigin.GetIntegratedEditable(EnvPage, DoBlockItem).Insert(index);
        }

        public override void RemoveChild(LambdaToken child)
        {
            int index = ParameterTokens.IndexOf(child);
            EditableCompositeOrigin.GetIntegratedEditable(EnvPage, DoBlockItem).RemoveAt(index);
        }

        public override void MoveChild(LambdaToken child, bool forward)
        {
            ParameterizedToken.MoveItem(this, child, forward);
        }
    }
}
