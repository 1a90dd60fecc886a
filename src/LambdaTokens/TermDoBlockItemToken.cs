/*
 * Base for do block lines that carry a term, holding the token built for that term. Create picks
 * the concrete token from the item's kind: no output, single output or many outputs. Replacing the
 * term rewrites it inside the top element. Inserting before the term is forwarded to the do block
 * as inserting a line before this item.
 */
using System;
using TreeLanguage.Core;
using TreeLanguage.Core.TypeChecking;
using TreeLanguage.Parsing;
using Utilities;

namespace LambdaGUI.LambdaTokens
{
    // DoBlockItems that have a child non-DoBlockTerm LambdaToken.
    public abstract class TermDoBlockItemToken : DoBlockItemToken
    {
        public readonly LambdaToken TermToken;
        public new ITermDoBlockItem Item { get { return (ITermDoBlockItem)Element; } }

        public TermDoBlockItemToken(EnvironmentManager.Page<ICodedTopElement> envPage, DoBlockTermToken doBlockToken, ITermDoBlockItem item)
            : base(envPage, doBlockToken, item)
        {
            TermToken = LambdaToken.Create(envPage, item.Term);
        }

        public static DoBlockItemToken Create(EnvironmentManager.Page<ICodedTopElement> envPage, DoBlockTermToken doBlockToken, ITermDoBlockItem item)
        {
            // SwitchTerm dispatches on the item's kind, so each kind of item gets its matching
            // token subclass.
            return item.SwitchTerm(
                none => (DoBlockItemToken)new NoneDoBlockItemToken(envPage, doBlockToken, none),
                single => new SingleDoBlockItemToken(envPage, doBlockToken, single),
                many => new ManyDoBlockItemToken(envPage, doBlockToken, many)
                );
        }

        public override void ReplaceChild(LambdaToken child, object element, ref bool allowInsert)
        {
            if (child == TermToken)
            {
                // Terms within do blocks have to not be do block terms (for scoping issues).
                if (element is IDoBlockTerm)
                {
                    throw new ArgumentException("Cannot have nested do block terms.");
                }

                // Only the term is swapped, so the bind, outputs and next item stay as they are;
                // the cast throws if the element is not an ILambdaTerm.
                EnvPage.ReplaceCodedElement(Root.TopElement, Item.Term, (ILambdaTerm)element);
            }
            else
            {
                // Not one of our children
                base.ReplaceChild(child, element, ref allowInsert);
            }
        }

        public override void InsertBeforeChild(LambdaToken child)
        {
            if (child == TermToken)
            {
                // Inserting before the term adds a new line above this item in the do block.
                DoBlockToken.InsertBeforeChild(this);
            }
            else
            {
                base.InsertBeforeChild(child);
            }
        }
    }
}
