/*
 * Shows do block lines that bind a term's result to output parameters. The children are the term,
 * an "as " arrow on a line break, and either a single parameter token or a bracketed parameter
 * list. Subclasses choose the output kind and must call SetOutputToken from their constructor,
 * because that call also sets the children. Edits on the output rebuild the item: replacing gives
 * a single or many item, removing turns the line into a no-output item, and inserting after it
 * adds a line below.
 */
using TreeLanguage.Core;
using TreeLanguage.Core.TypeChecking;
using Utilities;
using LambdaGUI.Dummy;

namespace LambdaGUI.LambdaTokens
{
    // A line representing an operation whose result is bound to output parameters.
    public abstract class OutputDoBlockItemToken : TermDoBlockItemToken
    {
        // Arrow operator between the term and output parameter/s.
        public readonly Token Arrow;
        // Parameter output, or parameters output if a list.
        public IUnion<DoBlockItemParameterToken, DoBlockItemParametersToken> Output { get; private set; }
        /// <summary>
        /// Returns whichever side of the union is set as a plain LambdaToken, so children can be
        /// compared without knowing the output kind.
        /// </summary>
        public LambdaToken OutputToken
        {
            get
            {
                return Output.Leave(single => (LambdaToken)single, many => (LambdaToken)many);
            }
        }

        public OutputDoBlockItemToken(EnvironmentManager.Page<ICodedTopElement> envPage, DoBlockTermToken doBlockToken, ITermDoBlockItem item)
            : base(envPage, doBlockToken, item)
        {
            Arrow = new Token("as ", LambdaColor.Operator);

            // Output token is set by subclass (or null initially).
        }

        /// <summary>
        /// Output has to be assigned before SetChildren, because OutputToken reads it.
        /// </summary>
        public void SetOutputToken(IUnion<DoBlockItemParameterToken, DoBlockItemParametersToken> token)
        {
            Output = token;
            SetChildren(TermToken, new Dummy.LineBreakToken(item: Arrow), OutputToken);
        }

        public override Dummy.TokenOptions GetChildOptions(LambdaToken child)
        {
            if (child == TermToken)
            {
                // The term can only be edited or have a line inserted before it. Removal and
                // insertion after it are not offered here, because the output follows it.
                return TokenOptions.Edit | TokenOptions.InsertBefore;
            }
            else if (child == OutputToken)
            {
                // Edit is offered only when Output.HasValue; removing the output and inserting a
                // line after it are always offered.
                return
                    (Output.HasValue ? TokenOptions.Edit : TokenOptions.None) |
                    TokenOptions.Remove |
                    TokenOptions.InsertAfter;
            }
            else
            {
                // Not one of our children
                return base.GetChildOptions(child);
            }
        }

        public override void ReplaceChild(LambdaToken child, object element, ref bool allowInsert)
        {
            // The element is a union: a single parameter builds a SingleDoBlockItem and a list
            // builds a ManyDoBlockItem. Both keep the same bind, term and next item.
            if (child == OutputToken)
            {
                // Replace Output token
                var newItem = ((IUnion<ParameterElement, ICountable<ParameterElement>>)element).Leave(
                    single => (IDoBlockItem)new SingleDoBlockItem(Item.Bind, Item.Term, single, Item.Next),
                    many => new ManyDoBlockItem(Item.Bind, Item.Term, many, Item.Next));

                EnvPage.ReplaceCodedElement(Root.TopElement, Item, newItem);
            }
            else
            {
                // Replace Term
                base.ReplaceChild(child, element, ref allowInsert);
            }
        }

        public override void InsertBeforeChild(LambdaToken child)
        {
            base.InsertBeforeChild(child);
        }

        public override void InsertAfterChild(LambdaToken child)
        {
            if (child == OutputToken)
            {
                // Insert another item below
                DoBlockToken.InsertAfterChild(this);
            }
            else
            {
                base.InsertAfterChild(child);
            }
        }

        public override void RemoveChild(LambdaToken child)
        {
            // Bind, term and next are kept, so only the output parameters are dropped.
            if (child == OutputToken)
            {
                // Make no-output item
                EnvPage.ReplaceCodedElement(Root.TopElement, Item, new NoneDoBlockItem(Item.Bind, Item.Term, Item.Next));
            }
            else
            {
                base.RemoveChild(child);
            }
        }
    }

    // Monad bind lines that don't use list syntax, only are available in output mode.
    public class SingleDoBlockItemToken : OutputDoBlockItemToken
    {
        public SingleDoBlockItemToken(EnvironmentManager.Page<ICodedTopElement> envPage, DoBlockTermToken doBlockToken, ISingleDoBlockItem item)
            : base(envPage, doBlockToken, item)
        {
            // The single-output subclass stores the parameter token on the union's first side.
            SetOutputToken(Union.Unit<DoBlockItemParameterToken, DoBlockItemParametersToken>(new DoBlockItemParameterToken(envPage, item.Parameter)));
        }
    }

    // Monad bind lines that do use list syntax, only are available in output mode.
    public class ManyDoBlockItemToken : OutputDoBlockItemToken
    {
        public ManyDoBlockItemToken(EnvironmentManager.Page<ICodedTopElement> envPage, DoBlockTermToken doBlockToken, IManyDoBlockItem item)
            : base(envPage, doBlockToken, item)
        {
            // Union.Error holds the union's second side, here the parameter list token, so
            // OutputToken resolves to the list.
            SetOutputToken(Union.Error<DoBlockItemParameterToken, DoBlockItemParametersToken>(new DoBlockItemParametersToken(envPage, item.Parameters, item)));
        }
    }
}
