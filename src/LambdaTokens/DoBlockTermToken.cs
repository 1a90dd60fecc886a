/*
 * Builds the editable view of a do block, with one item token per region of the block. The first
 * item is shown bare and each later item is wrapped in a line break. Every edit finds the child's
 * index among ItemTokens, asks TermGenerator for a whole new do-block term, and swaps it in with
 * EnvPage.ReplaceCodedElement. With a single item, the block passes its options, role and
 * insert-after handling through to its container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TreeLanguage.Core;
using TreeLanguage.Core.TypeChecking;
using Utilities;
using static TreeLanguage.Core.EnvironmentManager;
using LambdaGUI.Utils;
using LambdaGUI.Dummy;

namespace LambdaGUI.LambdaTokens
{
    /// <summary>
    /// A LambdaTokenContainer that corresponds to a syntax tree of type DoBlockTerm.
    /// </summary>
    public class DoBlockTermToken : LambdaTokenContainer, IItemContainerToken<DoBlockItemToken>
    {
        /// <summary>
        /// Computed on first read, because it needs type information from the environment.
        /// </summary>
        private readonly Lazy<bool> _CanBeMonad;
        public readonly ICountable<DoBlockItemToken> ItemTokens;

        public IDoBlockTerm Term => (IDoBlockTerm)Element;

        ICountable<DoBlockItemToken> IItemContainerToken<DoBlockItemToken>.ItemTokens => ItemTokens;

        public bool CanBeMonad => _CanBeMonad.Value;

        public DoBlockTermToken(EnvironmentManager.Page<ICodedTopElement> envPage, IDoBlockTerm term)
            : base(envPage, term)
        {
            // Each region becomes a RegionDoBlockItemToken and each plain term item becomes a
            // TermDoBlockItemToken. A token's position in ItemTokens is the region index later
            // handed to TermGenerator.
            ItemTokens = term.FirstItem.Items().GetRegions()
                .Select(union => union.Leave<DoBlockRegion, ITermDoBlockItem, DoBlockItemToken>(
                    region => new RegionDoBlockItemToken(EnvPage, this, region),
                    termItem => TermDoBlockItemToken.Create(EnvPage, this, termItem)))
                .ToCountable();

            // ItemTokens[0] is read without a check, so the term must yield at least one region.
            // With three items this gives one bare token followed by two LineBreakToken wrappers.
            var children = Countable.Unit<DoBlockItemToken>(ItemTokens[0])
                .Concat<Token>(ItemTokens.Skip(1).Select(token => new LineBreakToken(false, token)))
                .ToCountable<Token>();
            SetChildren(children);

            _CanBeMonad = new Lazy<bool>(() =>
            {
                // Two or more term items make the block a monad without any type lookup, and
                // Take(2) stops walking the chain after the second one.
                if (Term.FirstItem.TermItems().Take(2).Count() == 2)
                    return true;

                var environment = EnvPage.EnvManager.Environment;
                // Otherwise the term's independent type decides, and the result is false when no
                // info is recorded for Term.
                return environment.ExtraInfo.TermInfos.TryGetValue(Term, out var info)
                    && Intellisense.CanBeMonad(environment, info.IndependentType);
            });
        }

        protected override TokenOptions GetOptions()
        {
            // A multi-item block offers no options of its own. A single-item block takes what its
            // container offers for it, or none when it has no container.
            if (ItemTokens.Count > 1)
                return TokenOptions.None;

            return Container?.GetChildOptions(this) ?? TokenOptions.None;
        }

        public override IMaybe<string> GetChildRole(LambdaToken child)
        {
            // A lone item shows the role that the container gives to the whole block.
            if (ItemTokens.Count == 1)
                return Maybe.WhenNotNull(Container).And(c => c.GetChildRole(this));

            return base.GetChildRole(child);
        }

        private bool TryGetTokenIndex(LambdaToken child, out int index)
        {
            // IndexOf gives -1 for tokens that are not item tokens, and the edit methods below
            // then do nothing.
            index = ItemTokens.IndexOf<LambdaToken>(child);
            return index >= 0;
        }

        public override void MoveChild(LambdaToken child, bool forward)
        {
            if (TryGetTokenIndex(child, out var index))
            {
                var replacement = TermGenerator.MoveRegion(EnvPage.Generator.Term, Term, index, forward, true);
                EnvPage.ReplaceCodedElement(Root.TopElement, Term, replacement);
            }
        }

        /// <summary>
        /// Maps an element dropped onto region regionIndex to a new do-block term, or to null when
        /// that element type is not accepted.
        /// </summary>
        private IDoBlockTerm GetReplacement(int regionIndex, object newElement, ref bool allowInsert)
        {
            switch (newElement)
            {
                case ITermDoBlockItem item:
                    return TermGenerator.ReplaceRegion(EnvPage.Generator.Term, Term, regionIndex, item, true);

                case DoBlockRegion region:
                    return TermGenerator.ReplaceRegion(EnvPage.Generator.Term, Term, regionIndex, region, true);

                // A one-element list is handled like its lone element and leaves allowInsert as it
                // was. A longer list replaces the region with all of its items and clears
                // allowInsert for the caller.
                case IReadOnlyList<IDoBlockItem> items:
                    if (items.Count == 1)
                        return GetReplacement(regionIndex, items.First(), ref allowInsert);

                    allowInsert = false;
                    return TermGenerator.ReplaceRegion(EnvPage.Generator.Term, Term, regionIndex, items, true);

                // Tested ahead of the ILambdaTerm case. The null result makes ReplaceChild keep
                // the term unchanged.
                case IDoBlockTerm _:
                    return null;

                case ILambdaTerm lambdaTerm:
                    // Any other lambda term is first wrapped into a do-block item.
                    return TermGenerator.ReplaceRegion(EnvPage.Generator.Term, Term, regionIndex, TermGenerator.CreateDoBlockItem(EnvPage.Generator.Term, lambdaTerm), true);

                default:
                    return null;
            }
        }

        public override void ReplaceChild(LambdaToken child, object element, ref bool allowInsert)
        {
            if (TryGetTokenIndex(child, out var index))
            {
                var replacement = GetReplacement(index, element, ref allowInsert);
                if (replacement != null)
                    EnvPage.ReplaceCodedElement(Root.TopElement, Term, replacement);
            }
        }

        public override void InsertBeforeChild(LambdaToken child)
        {
            if (TryGetTokenIndex(child, out var index))
            {
                var replacement = TermGenerator.InsertRegion(EnvPage.Generator.Term, Term, index, true);
                EnvPage.ReplaceCodedElement(Root.TopElement, Term, replacement);
            }
        }

        public override void InsertAfterChild(LambdaToken child)
        {
            // With one item, insert-after could mean a new block item or a new argument after the
            // enclosing ArgumentToken. The root's setting for that ambiguity can choose the
            // argument.
            if (ItemTokens.Count == 1 && ItemTokens[0] == child)
            {
                if (Container is ArgumentToken argument
                    && argument.Options.HasFlag(TokenOptions.InsertAfter)
                    && Root.UseAlternativeInsertion(InsertionAmbiguityMode.DoBlockItemVsArgument))
                {
                    argument.InsertAfter();
                    return;
                }
            }

            if (TryGetTokenIndex(child, out var index))
            {
                // index + 1 puts the new region right after the child, so for the second of two
                // items the new region is region 2, an append.
                var replacement = TermGenerator.InsertRegion(EnvPage.Generator.Term, Term, index + 1, true);
                EnvPage.ReplaceCodedElement(Root.TopElement, Term, replacement);
            }
        }

        public override void RemoveChild(LambdaToken child)
        {
            if (TryGetTokenIndex(child, out var index))
            {
                // Removing the only item removes the whole block when this token allows removal.
                if (ItemTokens.Count == 1 && Options.HasFlag(TokenOptions.Remove))
                {
                    Remove();
                    return;
                }

                IDoBlockTerm replacement;
                try
                {
                    replacement = TermGenerator.RemoveRegion(EnvPage.Generator.Term, Term, index, true);
                }
                catch (TypeCheckingException e)
                {
                    // When the type checker rejects the removal, a region holding only a
                    // placeholder item is reported as not removable. Any other region is cleared
                    // in place instead.
                    if (ItemTokens[index] is NoneDoBlockItemToken noneItem && noneItem.Item.Term is IPlaceholderTerm)
                        throw new Exception("This item cannot be removed. " + e.Message);

                    replacement = TermGenerator.ClearRegion(EnvPage.Generator.Term, Term, index, true);
                }

                EnvPage.ReplaceCodedElement(Root.TopElement, Term, replacement);
            }
        }
    }
}
