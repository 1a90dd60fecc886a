/*
 * Shows a function application as an "invoke" header, then the function, then each argument, each
 * on its own indented line. The argument tokens and their editing come from InvocableToken. This
 * class only adds handling for the function child. Replacing that child swaps the function term
 * within the root's top element. Inserting after it adds a new argument at index 0 through the
 * editable composite origin. Any other child is passed to the base class.
 */
using System;
using LambdaGUI.Dummy;
using TreeLanguage.Core;
using static TreeLanguage.Core.EnvironmentManager;
using TreeLanguage.Core.TypeChecking;
using Utilities;
using static TreeLanguage.Core.TypeChecking.TermGenerator;

namespace LambdaGUI.LambdaTokens
{
    public sealed class InvocationToken : InvocableToken
    {
        /// <summary>
        /// Held so that callbacks can recognise the function child by reference.
        /// </summary>
        private LambdaToken FunctionToken { get; }

        public InvocationToken(Page<ICodedTopElement> envPage, IApplicationTerm application) : base(envPage, application)
        {
            this.FunctionToken = LambdaToken.Create(envPage, application.Function);
            this.SetChildren(new Token("invoke", ColorCode.Action).Unit()
                .And(new LineBreakToken(true, this.FunctionToken).Unit())
                .And(this.ArgumentTokens.SelectLazy(argToken => new LineBreakToken(true, argToken))));
        }
        public override TokenOptions GetChildOptions(LambdaToken child)
        {
            // After the function means a new first argument, where the arguments can be edited.
            if (ReferenceEquals(child, this.FunctionToken)) return TokenOptions.Edit | (this.FixedArguments || !this.CanEditArguments ? TokenOptions.None : TokenOptions.InsertAfter);
            return base.GetChildOptions(child);
        }
        public override void InsertAfterChild(LambdaToken child)
        {
            if (ReferenceEquals(child, this.FunctionToken))
            {
                // Index 0 places the new argument before all existing ones, matching its position
                // directly after the function.
                EditableCompositeOrigin.GetIntegratedEditable(this.EnvPage, this.Term).Insert(0);
                return;
            }

            base.InsertAfterChild(child);
        }
        public override void ReplaceChild(LambdaToken child, object element, ref bool allowInsert)
        {
            if (ReferenceEquals(child, this.FunctionToken))
            {
                this.EnvPage.ReplaceCodedElement(this.Root.TopElement, this.Term.Function, (ILambdaTerm)element);
                return;
            }

            base.ReplaceChild(child, element, ref allowInsert);
        }
    }
}
