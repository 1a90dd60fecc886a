/*
 * Extension helpers shared by container tokens. They replace a parameter element, compute move
 * options from an item's position, and move an item through the page's integrated editable.
 */
using LambdaGUI.Dummy;
using System;
using System.Linq;
using TreeLanguage.Core;
using TreeLanguage.Core.TypeChecking;
using Utilities;

namespace LambdaGUI.LambdaTokens
{
    public static class ParameterizedToken
    {
        public static void ReplaceParameter(this ICompositeOriginToken<ParameterToken> token, ParameterToken child, ParameterElement newParameter)
        {
            token.EnvPage.ReplaceCodedElement(token.Root.TopElement, child.Parameter, newParameter);
        }

        public static TokenOptions GetMovingOptions(this IItemContainerToken<LambdaToken> token, LambdaToken item)
        {
            // With three items, the first may only move forward, the last only backward, and the
            // middle both ways. A lone item, or a token that is not an item, gets none.
            if (token.ItemTokens.Count < 2)
                return TokenOptions.None;

            else if (token.ItemTokens[0] == item)
                return TokenOptions.MoveForward;

            else if (token.ItemTokens.Last() == item)
                return TokenOptions.MoveBackward;

            else if (token.ItemTokens.Contains(item))
                return TokenOptions.MoveBackward | TokenOptions.MoveForward;

            else
                return TokenOptions.None;
        }

        public static void MoveItem(this ICompositeOriginToken<LambdaToken> token, LambdaToken child, bool forward)
        {
            // The item's position in ItemTokens is the index handed to MoveStep.
            token.EnvPage.GetIntegratedEditable(token.Origin).MoveStep(token.ItemTokens.IndexOf(child), forward);
        }
    }
}
