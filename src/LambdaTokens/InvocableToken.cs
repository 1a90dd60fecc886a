/*
 * Edits an application term through one ArgumentToken per argument. Replacing swaps that
 * argument's term in the page, while inserting, removing and moving go through the page's
 * integrated editable for Term, addressed by argument index. Argument roles are parameter names
 * taken from the function's type and cached after the first lookup. Replace, insert and remove
 * throw ArgumentException for a child that is not an argument token.
 */
using Utilities;
using TreeLanguage.Core;
using TreeLanguage.Core.TypeChecking;
using static TreeLanguage.Core.EnvironmentManager;
using System;
using System.Linq;
using LambdaGUI.Utils;
using LambdaGUI.Dummy;

namespace LambdaGUI.LambdaTokens
{
    /// <summary>
    /// A LambdaTokenContainer that corresponds to a syntax tree of type ApplicationTerm, with one token per argument.
    /// </summary>
    public abstract class InvocableToken : LambdaTokenContainer, ICompositeOriginToken<LambdaToken>, IItemContainerToken<LambdaToken>
    {
        private readonly Lazy<bool> _CanEditArguments;
        protected readonly ICountable<ArgumentToken> ArgumentTokens;
        /// <summary>
        /// Null until GetChildRole first runs. It stays null when the function's type is not a
        /// function type, so the lookup is retried on the next call.
        /// </summary>
        private ICountable<string> ArgumentNames;

        protected bool FixedArguments { get; set; }

        public IApplicationTerm Term => (IApplicationTerm)Element;

        public bool CanEditArguments => _CanEditArguments.Value;

        ICompositeOriginElement ICompositeOriginToken<LambdaToken>.Origin => Term;

        ICountable<LambdaToken> IItemContainerToken<LambdaToken>.ItemTokens => ArgumentTokens;

        public InvocableToken(EnvironmentManager.Page<ICodedTopElement> envPage, IApplicationTerm application)
            : base(envPage, application)
        {
            // All argument tokens are built now, each one wrapping the token created for its
            // argument term.
            ArgumentTokens = Term.Arguments.SelectEager(a => new ArgumentToken(envPage, LambdaToken.Create(envPage, a)));
            _CanEditArguments = new Lazy<bool>(() => EnvPage.CanEdit(Term));
        }

        public override IMaybe<string> GetChildRole(LambdaToken child)
        {
            var index = ArgumentTokens.IndexOf<LambdaToken>(child);
            if (index != -1)
            {
                if (ArgumentNames == null)
                {
                    var info = EnvPage.EnvManager.Environment.ExtraInfo.TermInfos[Term.Function];
                    // Applies the parent's substitutions to the function type and asks for
                    // distinct parameter names. ArgumentNames[index] then assumes there are at
                    // least as many parameters as arguments.
                    ArgumentNames = info.Type.WhenFunction(info.Parent.Substitutions)
                        .Select(funcType => funcType.Parameters.GetDistinctNames(EnvPage.EnvManager.Environment.ExtraInfo, (NameFixing)7, null))
                        .ElseNull();
                }

                if (ArgumentNames != null)
                    return Maybe.Just(ArgumentNames[index]);
            }

            return base.GetChildRole(child);
        }

        public override TokenOptions GetChildOptions(LambdaToken child)
        {
            if (ArgumentTokens.Contains<LambdaToken>(child))
            {
                // A fixed or non-editable application locks every argument.
                if (FixedArguments || !CanEditArguments)
                    return TokenOptions.None;

                // Remove is offered only while more than one argument exists. For the middle of
                // three arguments, the result is Replace, InsertBefore, InsertAfter, Remove,
                // MoveBackward and MoveForward.
                return TokenOptions.Replace | TokenOptions.InsertBefore | TokenOptions.InsertAfter
                    | (ArgumentTokens.Count > 1 ? TokenOptions.Remove : TokenOptions.None)
                    | this.GetMovingOptions(child);
            }

            return TokenOptions.None;
        }

        public override void ReplaceChild(LambdaToken child, object element, ref bool allowInsert)
        {
            var index = ArgumentTokens.IndexOf<LambdaToken>(child);
            if (index == -1)
                throw new ArgumentException("Cannot replace this token.");

            // The element must be an ILambdaTerm or the cast throws, and allowInsert is left
            // unchanged.
            EnvPage.ReplaceCodedElement(Root.TopElement, Term.Arguments[index], (ILambdaTerm)element);
        }

        public override void MoveChild(LambdaToken child, bool forward)
        {
            this.MoveItem(child, forward);
        }

        public override void InsertBeforeChild(LambdaToken child)
        {
            var index = ArgumentTokens.IndexOf<LambdaToken>(child);
            if (index == -1)
                throw new ArgumentException("Cannot insert before this child.");

            EnvPage.GetIntegratedEditable(Term).Insert(index);
        }

        public override void RemoveChild(LambdaToken child)
        {
            var index = ArgumentTokens.IndexOf<LambdaToken>(child);
            if (index == -1)
                throw new ArgumentException("Cannot remove this child.");

            EnvPage.GetIntegratedEditable(Term).RemoveAt(index);
        }

        public override void InsertAfterChild(LambdaToken child)
        {
            var index = ArgumentTokens.IndexOf<LambdaToken>(child);
            if (index == -1)
                throw new ArgumentException("Cannot insert after this child.");

            EnvPage.GetIntegratedEditable(Term).Insert(index + 1);
        }
    }
}
