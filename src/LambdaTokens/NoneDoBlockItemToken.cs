/*
 * Shows a do block line whose term result is not bound, with the term token as its only child.
 * Edits on that term are forwarded: parsing and replacing act on this item, while removing,
 * inserting a line below and moving go to the enclosing do block token. Inserting horizontally
 * after the term turns the line into an output-binding item through OutputResult. SuggestOutput
 * reports whether the term's type is a monad whose result is worth binding, and it is false
 * whenever the do block can't be a monad.
 */
using System;
using System.Linq;
using TreeLanguage.Core;
using TreeLanguage.Core.TypeChecking;
using TreeLanguage.Parsing;
using Utilities;
using LambdaGUI.Dummy;

namespace LambdaGUI.LambdaTokens
{
    // Do block lines without output.
    public class NoneDoBlockItemToken : TermDoBlockItemToken
    {
        /// <summary>
        /// Lazy, so the type lookup runs on the first read of SuggestOutput rather than during
        /// construction.
        /// </summary>
        private readonly Lazy<bool> _SuggestOutput;
        public bool SuggestOutput { get { return _SuggestOutput.Value; } }

        public NoneDoBlockItemToken(EnvironmentManager.Page<ICodedTopElement> envPage, DoBlockTermToken doBlockToken, INoneDoBlockItem item)
            : base(envPage, doBlockToken, item)
        {
            SetChildren(TermToken);
            _SuggestOutput = new Lazy<bool>(() =>
            {
                if (!DoBlockToken.CanBeMonad)
                    return false;

                // The second member of the monad composite is the result type. It counts as worth
                // binding when that member is a named type other than Void, or any type that is
                // neither a named type nor a type variable. A bare type variable or Void gives
                // false.
                return
                    EnvPage.EnvManager.Environment.ExtraInfo.TermInfos[item.Term].IndependentType
                        .WhenMonadComposite(Substitutions.Empty, EnvPage.EnvManager.Environment)
                        .If<CompositeType>(comp => comp.Members[1] is NamedType named ? named.Name != BuiltInTypes.Void.ToString() : !(comp.Members[1] is TypeVariable))
                        .HasValue;
            });
        }

        public override IErrorMonad ParseChild(LambdaToken child, string code)
        {
            if (child == TermToken)
            {
                // The term is parsed with the item-level Parse, so typing into it can yield a
                // blank line, several do block items or a whole item, not only a term.
                return Parse(code);
            }
            return base.ParseChild(child, code);
        }

        public override void ReplaceChild(LambdaToken child, object element, ref bool allowInsert)
        {
            if (child == TermToken)
            {
                // Replaces this item as a whole rather than only its term, which matches the
                // item-level results that Parse can return.
                Replace(element, ref allowInsert);
            }
            else
            {
                base.ReplaceChild(child, element, ref allowInsert);
            }
        }

        public override IMaybe<string> GetChildRole(LambdaToken child)
        {
            // The role is asked of the container for this item token, whichever child asked;
            // without a container there is no role.
            return Container.WhenNotNull().And(c => c.GetChildRole(this));
        }

        public override Dummy.TokenOptions GetChildOptions(LambdaToken child)
        {
            if (child == TermToken)
            {
                // Horizontal and below insertion are offered only when the do block can be a
                // monad, since inserting after the term binds its result. Moving options are taken
                // from the do block for this item, because moves are forwarded there.
                return TokenOptions.Edit | TokenOptions.Remove |
                    (DoBlockToken.CanBeMonad ? TokenOptions.InsertHorizAfter | TokenOptions.InsertHorizBefore | TokenOptions.InsertAfter : TokenOptions.None) |
                    ParameterizedToken.GetMovingOptions(DoBlockToken, this) /*transitively same as doblock*/;
            }
            else
            {
                // Not one of our children
                return base.GetChildOptions(child);
            }
        }

        public override void MoveChild(LambdaToken child, bool forward)
        {
            // Same as doblock
            DoBlockToken.MoveChild(this, forward);
        }

        public override void InsertHorizontallyAfterChild(LambdaToken child)
        {
            // Inserting horizontally after the term adds an output binding instead of a new token.
            if (child == TermToken)
                OutputResult();
            else
                base.InsertHorizontallyAfterChild(child);
        }

        public void OutputResult()
        {
            var termInfo = EnvPage.EnvManager.Environment.ExtraInfo.TermInfos[Item.Term];
            // If the term's type is a monad whose result is a struct, each struct parameter gets a
            // camel-case name distinct from the local keys, and the line becomes a many-output
            // item. Otherwise it becomes a single-output item with a default parameter. In both
            // cases a missing Next item is filled with a blank line.
            IDoBlockItem outputItem = termInfo.Type
                .WhenMonadComposite(termInfo.Parent.Substitutions, EnvPage.EnvManager.Environment)
                .And(monad => StructType.FromMetaType(termInfo.Parent.Substitutions, monad.Members[1]))
                .Select(str =>
                {
                    var parameters = str.Parameters.GetDistinctNames(EnvPage.EnvManager.Environment.ExtraInfo, NameFixing.CammelCase, termInfo.Context.LocalKeys())
                        .SelectEager(name => TermGenerator.CreateParameter(EnvPage.Generator.Term, name));
                    return EnvPage.Generator.Term.CreateManyDoBlockItem(Item.Bind, Item.Term, parameters, Item.Next.Or(() => TermGenerator.CreateBlankDoBlockItem(EnvPage.Generator.Term).Just()));
                })
                .Else(() => EnvPage.Generator.Term.CreateSingleDoBlockItem(Item.Bind, Item.Term, TermGenerator.CreateParameter(EnvPage.Generator.Term), Item.Next.Or(() => TermGenerator.CreateBlankDoBlockItem(EnvPage.Generator.Term).Just())));

            // The whole item is replaced in the top element, so the line's tokens are rebuilt
            // rather than changed in place.
            EnvPage.ReplaceCodedElement(Root.TopElement, Item, outputItem);
        }

        public override void InsertAfterChild(LambdaToken child)
        {
            if (child == TermToken)
            {
                // Inserting after the term adds a new line below this item in the do block.
                DoBlockToken.InsertAfterChild(this);
            }
            else
            {
                base.InsertAfterChild(child);
            }
        }

        public override void InsertBeforeChild(LambdaToken child)
        {
            base.InsertBeforeChild(child);
        }

        public override void RemoveChild(LambdaToken child)
        {
            if (child == TermToken)
            {
                // Removing the term removes this whole line from the do block.
                DoBlockToken.RemoveChild(this);
            }
            else
            {
                base.RemoveChild(child);
            }
        }
    }
}
