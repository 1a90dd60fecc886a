/*
 * Tokens for struct terms and their members. Each StructMemberToken shows a parameter (the member
 * name) with its value on an indented line below. Edits on the parameter go through the struct's
 * ParamOrigins view. Edits on the value replace the coded element directly. Removing, inserting or
 * moving a member is forwarded to the owning StructToken. The StructToken edits its members
 * through the editable composite origin of the struct term. ParameterOrigin exposes the same
 * members as a list of their parameter tokens, so parameter helpers can work on names alone.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using LambdaGUI.Dummy;
using TreeLanguage.Core;
using static TreeLanguage.Core.EnvironmentManager;
using TreeLanguage.Core.TypeChecking;
using TreeLanguage.Parsing;
using Utilities;

namespace LambdaGUI.LambdaTokens
{
    public class StructMemberToken : LambdaTokenContainer
    {
        /// <summary>
        /// The owning struct, which handles every member-level insert, remove and move.
        /// </summary>
        private readonly StructToken StructToken;
        public readonly LambdaToken ValueToken;
        public readonly ParameterToken ParameterToken;

        public StructMemberToken(Page<ICodedTopElement> envPage, StructToken structToken, IStructMember item) : base(envPage, item)
        {
            this.ParameterToken = new ParameterToken(envPage, item.Parameter);
            this.ValueToken = LambdaToken.Create(envPage, item.Value);
            
            this.StructToken = structToken;
            this.SetChildren(this.ParameterToken, new LineBreakToken(true, this.ValueToken));
        }

        public override IErrorMonad Parse(string code)
        {
            // Reparses the whole member from source text and turns any thrown exception into an
            // error result.
            return ErrorMonad.Try(() => Parsing.IndentLambdaCompiler.CompileStructMember(EnvPage.Generator, code));
        }
        public override IMaybe<string> GetChildRole(LambdaToken child)
        {
            if (ReferenceEquals(child, this.ValueToken)) return Maybe.Just("value");
            return base.GetChildRole(child);
        }
        public override TokenOptions GetChildOptions(LambdaToken child)
        {
            // Moving is offered on the parameter and checked against the parameter tokens of the
            // struct, so names move as a list. Insertion is offered only before the parameter and
            // only after the value.
            if (ReferenceEquals(child, this.ParameterToken)) return TokenOptions.Edit | TokenOptions.Remove | TokenOptions.InsertBefore | ParameterizedToken.GetMovingOptions(this.StructToken.ParamOrigins, child);
            if (ReferenceEquals(child, this.ValueToken)) return TokenOptions.Edit | TokenOptions.Remove | TokenOptions.InsertAfter;
            return TokenOptions.None;
        }
        public override void RemoveChild(LambdaToken child)
        {
            // Neither part can be removed alone. After confirmation the whole member is removed
            // through the struct, and on "No" nothing changes.
            string childName = ReferenceEquals(child, this.ParameterToken) ? "name" : ReferenceEquals(child, this.ValueToken) ? "value" : null;
            if (childName != null)
            {
                if (MessageBox.Show($"Cannot remove the {childName} only. Remove the full member instead?", "", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    this.StructToken.RemoveChild(this);
                }
            }
        }
        public override void ReplaceChild(LambdaToken child, object element, ref bool allowInsert)
        {
            if (ReferenceEquals(child, this.ParameterToken))
            {
                // Renaming goes through the struct's parameter view, not a direct element swap.
                ParameterizedToken.ReplaceParameter(this.StructToken.ParamOrigins, this.ParameterToken, (ParameterElement)element);
            }
            else
            {
                // Any other child is the value, and its element is replaced in place within the
                // root's top element.
                this.EnvPage.ReplaceCodedElement(this.Root.TopElement, child.Element, (ICodedElement)element);
            }
        }
        public override void InsertBeforeChild(LambdaToken child)
        {
            // The member's child is ignored, and the new member goes before this whole member.
            this.StructToken.InsertBeforeChild(this);
        }
        public override void MoveChild(LambdaToken child, bool forward)
        {
            ParameterizedToken.MoveItem(this.StructToken.ParamOrigins, child, forward);
        }
    }
    public partial class StructToken : LambdaTokenContainer, ICompositeOriginToken<StructMemberToken>, IItemContainerToken<StructMemberToken>
    {
        private readonly LambdaToken OpenBracketToken;
        private readonly IApplicationTerm Application;
        /// <summary>
        /// A parameter-only view of the members, used by StructMemberToken for renaming and moving.
        /// </summary>
        public readonly ParameterOrigin ParamOrigins;
        public ICountable<StructMemberToken> ItemTokens { get; private set; }
        public IStructTerm Struct { get; }
        public ICompositeOriginElement Origin => this.Struct;
        /// <summary>
        /// A struct counts as an extraction exactly when it was built with an application term
        /// (MakeExtract). MakeStruct passes null.
        /// </summary>
        public bool IsExtract => this.Application != null;

        public static StructToken MakeExtract(Page<ICodedTopElement> envPage, IStructTerm structTerm, IApplicationTerm app)
        {
            return new StructToken(envPage, structTerm, app);
        }

        public static StructToken MakeStruct(Page<ICodedTopElement> envPage, IStructTerm structTerm)
        {
            return new StructToken(envPage, structTerm, null);
        }

        public override TokenOptions GetChildOptions(LambdaToken child)
        {
            // Remove is hidden once a single member is left, and RemoveChild throws in that case.
            if (this.ItemTokens.Contains(child)) return (this.ItemTokens.Count > 1 ? TokenOptions.Remove : TokenOptions.None) | TokenOptions.InsertBefore | TokenOptions.InsertAfter | ParameterizedToken.GetMovingOptions(this, child);
            return TokenOptions.None;
        }
        public override void ReplaceChild(LambdaToken child, object element, ref bool allowInsert)
        {
            if (ReferenceEquals(child, this.OpenBracketToken)) return;
            // The replacement must be a whole struct member, which replaces the child's element.
            this.EnvPage.ReplaceCodedElement(this.Root.TopElement, child.Element, (IStructMember)element);
        }
        public override void InsertBeforeChild(LambdaToken child)
        {
            var i = this.ItemTokens.IndexOf(child);
            EditableCompositeOrigin.GetIntegratedEditable(this.EnvPage, this.Struct).Insert(i);
        }
        public override void InsertAfterChild(LambdaToken child)
        {
            // After the header the index is 0. After the member at index 1 it is 2.
            var i = ReferenceEquals(child, this.OpenBracketToken) ? 0 : this.ItemTokens.IndexOf(child) + 1;
            EditableCompositeOrigin.GetIntegratedEditable(this.EnvPage, this.Struct).Insert(i);
        }
        public override void RemoveChild(LambdaToken child)
        {
            // A struct keeps at least one member, so removing the last one is rejected.
            if (this.ItemTokens.Count == 1) throw new InvalidOperationException("Cannot remove last member.");
            var i = this.ItemTokens.IndexOf(child);
            EditableCompositeOrigin.GetIntegratedEditable(this.EnvPage, this.Struct).RemoveAt(i);
        }
        public override void MoveChild(LambdaToken child, bool forward)
        {
            ParameterizedToken.MoveItem(this, child, forward);
        }
        /// <summary>
        /// Shares the struct's root, page and origin, so edits made through it apply to the same
        /// struct term.
        /// </summary>
        public class ParameterOrigin : ICompositeOriginToken<ParameterToken>, IItemContainerToken<ParameterToken>
        {
            private readonly StructToken Parent;

            public LambdaTokenRoot Root => this.Parent.Root;
            public Page<ICodedTopElement> EnvPage => this.Parent.EnvPage;
            public ICompositeOriginElement Origin => this.Parent.Origin;
            /// <summary>
            /// Computed lazily on each access from the struct's current member tokens, never
            /// stored.
            /// </summary>
            public ICountable<ParameterToken> ItemTokens => this.Parent.ItemTokens.SelectLazy(member => member.ParameterToken);

            public ParameterOrigin(StructToken parent)
            {
                this.Parent = parent;
            }
        }
    }
}
