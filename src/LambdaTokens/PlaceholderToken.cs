/*
 * Shows a placeholder term as a blank token whose text is rewritten from its container's role on
 * each update.
 */
using TreeLanguage.Core;
using static TreeLanguage.Core.EnvironmentManager;
using Utilities;

namespace LambdaGUI.LambdaTokens
{
    public sealed class PlaceholderToken : LambdaToken
    {
        /// <summary>
        /// Always blank, whatever text it currently shows.
        /// </summary>
        public override bool IsBlank => true;

        public IPlaceholderTerm Placeholder => (IPlaceholderTerm)Element;

        public PlaceholderToken(Page<ICodedTopElement> envPage, IPlaceholderTerm term)
            : base(envPage, term, "…", LambdaColor.Placeholder)
        {

        }

        #region Update

        protected override void BeforeUpdate(TokenRoot root, IUnion<Dummy.Token, TokenRoot> parent, int depth, int tabs, 
                                             int textIndex, int childIndex, int listIndex)
        {
            base.BeforeUpdate(root, parent, depth, tabs, textIndex, childIndex, listIndex);
            // For role body the text becomes "[body]"; with no container or no role it is "[…]".
            // This replaces the "…" given to the constructor.
            Container.WhenNotNull()
                     .And(container => container.GetChildRole(this))
                     .Do(role => SetText($"[{role}]", LambdaColor.Placeholder))
                     .ElseDo(() => SetText("[…]", LambdaColor.Placeholder));
        }

        #endregion
    }
}
