/*
 * Base token for any term shown as a header followed by the items of an array term, one per
 * indented line. Each edit rebuilds the array through the page's term generator and replaces the
 * old array within the root's top element. Items can be inserted with a blank do-block term,
 * removed, or moved one step. Replacing an item swaps that item term alone. The token keeps no
 * mutable state, and each edit produces a new array term.
 */
using System;
using System.Linq;
using LambdaGUI.Dummy;
using TreeLanguage.Core;
using static TreeLanguage.Core.EnvironmentManager;
using TreeLanguage.Core.TypeChecking;
using TreeLanguage.Parsing;
using Utilities;
using static TreeLanguage.Core.TypeChecking.TermGenerator;

namespace LambdaGUI.LambdaTokens
{
    public abstract class ListToken : LambdaTokenContainer, IItemContainerToken<LambdaToken>
    {
        public IArrayTerm Array { get; }
        private readonly LambdaToken OpenBracketToken;
        /// <summary>
        /// Built eagerly so that each item keeps one token instance, which the reference-based
        /// Contains and IndexOf lookups depend on.
        /// </summary>
        private readonly ICountable<ArgumentToken> ItemTokens;
        ICountable<LambdaToken> IItemContainerToken<LambdaToken>.ItemTokens => this.ItemTokens;
        
        public ListToken(Page<ICodedTopElement> envPage, ILambdaTerm term, IArrayTerm array, string name, bool isOperator = false) : base(envPage, term)
        {
            this.Array = array;
            this.ItemTokens = this.Array.Items
                .SelectLazy(i => new ArgumentToken(envPage, LambdaToken.Create(envPage, i)))
                .Eager();
            // The header keyword also acts as the insert anchor when the list is empty.
            this.OpenBracketToken = new KeywordToken(envPage, name, isOperator ? LambdaColor.Operator : LambdaColor.Keyword);
            this.SetChildren(this.OpenBracketToken.Unit()
                .And(this.ItemTokens.SelectLazy(token => new LineBreakToken(true, token))));
        }

        public override TokenOptions GetChildOptions(LambdaToken child)
        {
            if (this.ItemTokens.Contains(child)) return TokenOptions.Edit | TokenOptions.Remove | TokenOptions.InsertAfter | TokenOptions.InsertBefore | ParameterizedToken.GetMovingOptions(this, child);
            // With no items, the header is the only place that offers insertion, and it creates
            // the first item.
            if (this.ItemTokens.Count == 0 && ReferenceEquals(child, this.OpenBracketToken)) return TokenOptions.InsertAfter;
            return TokenOptions.None;
        }
        public override void MoveChild(LambdaToken child, bool forward)
        {
            int index = this.ItemTokens.IndexOf(child);
            // Step moves the item at index one place forward or back. The reordered items then
            // form a new array that replaces the old one.
            this.EnvPage.ReplaceCodedElement(this.Root.TopElement, this.Array, this.EnvPage.Generator.Term.CreateArray(this.Array.Items.Step(index, forward).Eager()));
        }
        public override void ReplaceChild(LambdaToken child, object element, ref bool allowInsert)
        {
            // The header is not an item, so a replacement aimed at it is ignored.
            if (ReferenceEquals(child, this.OpenBracketToken)) return;
            var index = this.ItemTokens.IndexOf(child);
            this.EnvPage.ReplaceCodedElement(this.Root.TopElement, this.Array.Items[index], (ILambdaTerm)element);
        }
        public override void InsertBeforeChild(LambdaToken child)
        {
            var i = this.ItemTokens.IndexOf(child);
            if (i == -1) throw new ArgumentException("Cannot insert before this child.");
            // A new item starts as a blank do-block term, which the user fills in afterwards.
            var blank = this.EnvPage.Generator.Term.CreateBlankDoBlockTerm();
            this.EnvPage.ReplaceCodedElement(this.Root.TopElement, this.Array, this.EnvPage.Generator.Term.CreateArray(this.Array.Items.InsertedAt(i, blank).ToCountable()));
        }
        public override void InsertAfterChild(LambdaToken child)
        {
            // Inserting after the header gives index 0. After an item at index 2 it gives index 3.
            // A child that is not found throws.
            var i = ReferenceEquals(child, this.OpenBracketToken) ? 0 : this.ItemTokens.IndexOf(child).When(i1 => i1 != -1).Select(i1 => i1 + 1).ElseThrow(() => new ArgumentException("Cannot insert before this child."));
            var blank = this.EnvPage.Generator.Term.CreateBlankDoBlockTerm();
            this.EnvPage.ReplaceCodedElement(this.Root.TopElement, this.Array, this.EnvPage.Generator.Term.CreateArray(this.Array.Items.InsertedAt(i, blank).ToCountable()));
        }
        public override void RemoveChild(LambdaToken child)
        {
            var i = this.ItemTokens.IndexOf(child);
            if (i == -1) throw new ArgumentException("Cannot insert before this child.");
            this.EnvPage.ReplaceCodedElement(this.Root.TopElement, this.Array, this.EnvPage.Generator.Term.CreateArray(this.Array.Items.RemovedAt(i).ToCountable()));
        }
    }
}
