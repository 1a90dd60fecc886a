/*
 * Editor tokens for array literals and global assignments. ArrayToken reuses ListToken, passing
 * the array term both as the token's own element and as the source of its items, under the header
 * "list". AssignmentToken shows the name and, on an indented line below it, the value. A new name
 * is applied by swapping the whole assignment element on the page, keeping its cached value, given
 * type and value. A new value replaces only the value term inside the root's top element.
 */
using System;
using LambdaGUI.Dummy;
using TreeLanguage.Core;
using static TreeLanguage.Core.EnvironmentManager;
using TreeLanguage.Core.TypeChecking;
using TreeLanguage.Parsing;
using Utilities;
using static TreeLanguage.Core.TypeChecking.TermGenerator;

namespace LambdaGUI.LambdaTokens
{
    public class ArrayToken : ListToken
    {
        public ArrayToken(Page<ICodedTopElement> envPage, IArrayTerm term) : 
            base(envPage, term, term, "list", false)
        {
        }
    }
    /// <summary>
    /// Shows a global assignment: the name, with the value on its own line under it; only the
    /// name accepts edits.
    /// </summary>
    public sealed class AssignmentToken : LambdaTokenContainer
    {
        /// <summary>
        /// Kept so that incoming children can be matched by reference in GetChildOptions and
        /// ReplaceChild.
        /// </summary>
        private readonly AssignmentNameToken NameToken;
        private readonly LambdaToken ValueToken;

        public IAssignmentElement Assignment => (IAssignmentElement)this.Element;

        public AssignmentToken(Page<ICodedTopElement> envPage, IAssignmentElement assignment) : base(envPage, assignment)
        {
            this.NameToken = new AssignmentNameToken(envPage, this.Assignment.Name);
            this.ValueToken = LambdaToken.Create(envPage, this.Assignment.Value);

            // Child order is fixed: the name first, then the value wrapped in an indented line
            // break.
            this.SetChildren(Countable.Units<Dummy.Token>(this.NameToken, new LineBreakToken(true, this.ValueToken)));
        }
        public override TokenOptions GetChildOptions(LambdaToken child)
        {
            if (ReferenceEquals(child, this.NameToken)) return TokenOptions.Edit;
            return TokenOptions.None;
        }
        /// <summary>
        /// The name goes through EnvPage.Replace because it is a plain string and not a coded term.
        /// The value goes through ReplaceCodedElement on the root's top element.
        /// </summary>
        public override void ReplaceChild(LambdaToken child, object element, ref bool allowInsert)
        {
            if (ReferenceEquals(child, this.NameToken))
            {
                this.EnvPage.Replace(this.Assignment, new CompiledAssignmentElement((string)element, this.Assignment.Cached, this.Assignment.GivenType, this.Assignment.Value));
            }
            else if (ReferenceEquals(child, this.ValueToken))
            {
                this.EnvPage.ReplaceCodedElement(this.Root.TopElement, this.Assignment.Value, (ILambdaTerm)element);
            }
            else
            {
                base.ReplaceChild(child, element, ref allowInsert);
            }
        }
        public sealed class AssignmentNameToken : LambdaToken
        {
            /// <summary>
            /// Passes a null element, so this token stands for no term and only shows the name text
            /// in the global-variable colour.
            /// </summary>
            public AssignmentNameToken(Page<ICodedTopElement> envPage, string name) : base(envPage, null, name, LambdaColor.GlobalVariable)
            {
            }
            public override IErrorMonad Parse(string code)
            {
                // Wraps global-name compilation as an error monad, with a failed name reported
                // under the fixed "Invalid global variable name." message.
                return LambdaCompiler.TryCompileGlobalVariableName(code).Select2(_ => new Exception("Invalid global variable name.")).ToError();
            }
        }
    }
}
