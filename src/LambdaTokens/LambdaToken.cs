/*
 * Ties an editor token to one coded element of a page and routes structural edits on it. Replace,
 * insert, remove and move first check the TokenOptions granted by the nearest LambdaTokenContainer
 * ancestor, then hand the work to that container. Parsing also goes to the container when there is
 * one, and otherwise compiles the text as a term. Tooltips combine the container's role for the
 * token with the term's type from the environment's TermInfos and optional documentation. The
 * static Create factory maps each kind of coded element to a token subclass. LambdaTokenRoot uses
 * Create to build the root token and forwards top-level replacements to the page.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Utilities;
using TreeLanguage.Core;
using TreeLanguage.Core.LambdaEnvironment;
using TreeLanguage.Core.Runtime;
using static TreeLanguage.Core.EnvironmentManager;
using TreeLanguage.Core.TypeChecking;
using LambdaGUI.Dummy;
using LambdaGUI.LambdaTokens.Parsing;
using LambdaGUI.Utils;
using TL = TreeLanguage.Core;
using static LambdaGUI.Dummy.Token;

namespace LambdaGUI.LambdaTokens
{
    public class LambdaToken : Dummy.Token
    {
        /// <summary>
        /// The cast assumes the tree's root is a LambdaTokenRoot; any other root type makes this
        /// throw InvalidCastException.
        /// </summary>
        public new LambdaTokenRoot Root => (LambdaTokenRoot)base.Root;

        private readonly Page<ICodedTopElement> _EnvPage;

        /// <summary>
        /// May be null, as StringValueToken shows, so code reading it must not assume a term.
        /// </summary>
        public readonly ICodedElement Element;

        public Page<ICodedTopElement> EnvPage => _EnvPage;

        /// <summary>
        /// Recomputed on every access by scanning Ancestors, so it follows the token's current
        /// position in the tree rather than a cached parent.
        /// </summary>
        public LambdaTokenContainer Container => GetContainer();

        public override TokenOptions Options => GetOptionsInternal();

        public LambdaToken(Page<ICodedTopElement> envPage, ICodedElement element)
        {
            _EnvPage = envPage;
            Element = element;
        }

        public LambdaToken(Page<ICodedTopElement> envPage, ICodedElement element, string text, LambdaColor color)
            : base(text, (byte)color)
        {
            _EnvPage = envPage;
            Element = element;
        }

        public LambdaToken(Page<ICodedTopElement> envPage, ICodedElement element, ColoredString text)
          : base(text)
        {
            _EnvPage = envPage;
            Element = element;
        }

        public LambdaToken(Page<ICodedTopElement> envPage, ICodedElement element, ICountable<Dummy.Token> children)
            : base(children)
        {
            _EnvPage = envPage;
            Element = element;
        }

        private TokenOptions GetOptionsInternal()
        {
            // A RegionDoBlockItemToken anywhere above this token disables every edit, overriding
            // whatever the container or an overridden GetOptions would grant.
            return Ancestors.Any(a => a is RegionDoBlockItemToken) ? TokenOptions.None : GetOptions();
        }

        protected virtual TokenOptions GetOptions()
        {
            // With no container the result is None, so each edit method below throws before it
            // needs the container.
            return Container?.GetChildOptions(this) ?? TokenOptions.None;
        }

        private LambdaTokenContainer GetContainer()
        {
            // Takes the first ancestor, in Ancestors order, that casts to LambdaTokenContainer, or
            // null when there is none.
            return Maybe.IfFirst(Ancestors.Select(Maybe.WhenAs<LambdaTokenContainer>))
                        .ElseNull();
        }

        public void SetText(string text, LambdaColor color)
        {
            SetText(new ColoredString(text, (byte)color));
        }

        #region Parsing

        public IErrorMonad<ILambdaTerm> ParseTerm(string code)
        {
            // Empty or whitespace-only text, for example "   ", becomes a fresh placeholder term
            // rather than a parse error.
            if (string.IsNullOrWhiteSpace(code)) return ErrorMonad.Unit(EnvPage.Generator.Term.CreatePlaceholder());
            else return ErrorMonad.ToError(ErrorMonad.Try(() => IndentLambdaCompiler.CompileTerm(EnvPage.Generator, code)).Or(error =>
            {
                // Fallback for failed compilation: if the element is a term whose recorded
                // independent type is the built-in String type, the raw text is taken as a string
                // literal, so typing hello world there yields the string "hello world".
                if (Element is ILambdaTerm term)
                {
                    // A term with no entry in TermInfos keeps the compile error.
                    if (EnvPage.EnvManager.Environment.ExtraInfo.TermInfos.TryGetValue(term, out var info) && info.IndependentType is NamedType namedType)
                    {
                        // Types are matched by comparing names as strings, not by type identity.
                        if (namedType.Name == TL.BuiltInTypes.String.ToString())
                        {
                            return ErrorMonad.Unit((ILambdaTerm)EnvPage.Generator.Term.CreateString(code));
                        }
                    }
                }

                // Every other failure, including a non-term element, returns the original compile
                // error unchanged.
                return ErrorMonad.Error<ILambdaTerm>(error);
            }));
        }

        public override IErrorMonad Parse(string code)
        {
            // The container decides how its child is parsed; the default ParseChild calls back
            // into ParseTerm.
            if (Container is not null) return Container.ParseChild(this, code);
            else return ParseTerm(code);
        }

        #endregion

        #region Replacing / enclosing

        public override void Replace(object element, ref bool allowInsert)
        {
            // Replace only needs some option to be granted, while each edit below checks its own
            // flag. With the base GetOptions a missing container already yields None, so the
            // null-container throw is reached only when an override grants options without a
            // container.
            if (Options is 0)
                throw new InvalidOperationException("Cannot replace this token.");
            (Container ?? throw new InvalidOperationException("Cannot replace a LambdaToken with null Container."))
                .ReplaceChild(this, element, ref allowInsert);
        }

        public override void InsertBefore()
        {
            if (!Options.HasFlag(TokenOptions.InsertBefore))
                throw new InvalidOperationException("Cannot insert before this token.");
            (Container ?? throw new InvalidOperationException("Cannot insert before a LambdaToken with null Container."))
                .InsertBeforeChild(this);
        }

        public override void InsertAfter()
        {
            if (!Options.HasFlag(TokenOptions.InsertAfter))
                throw new InvalidOperationException("Cannot insert after this token.");
            (Container ?? throw new InvalidOperationException("Cannot insert after a LambdaToken with null Container."))
                .InsertAfterChild(this);
        }

        public override void InsertHorizontallyBefore()
        {
            if (!Options.HasFlag(TokenOptions.InsertHorizBefore))
                throw new InvalidOperationException("Cannot insert horizontally before this token.");
            (Container ?? throw new InvalidOperationException("Cannot insert horizontally before a LambdaToken with null Container."))
                .InsertHorizontallyBeforeChild(this);
        }

        public override void InsertHorizontallyAfter()
        {
            if (!Options.HasFlag(TokenOptions.InsertHorizAfter))
                throw new InvalidOperationException("Cannot insert horizontally after this token.");
            (Container ?? throw new InvalidOperationException("Cannot insert horizontally after a LambdaToken with null Container."))
                .InsertHorizontallyAfterChild(this);
        }

        #endregion

        #region Removing / moving

        public override void Remove()
        {
            if (!Options.HasFlag(TokenOptions.Remove))
                throw new InvalidOperationException("This token cannot be removed.");
            (Container ?? throw new InvalidOperationException("Cannot remove a LambdaToken with null Container."))
                .RemoveChild(this);
        }

        public override void Move(MoveDirection direction)
        {
            // Read once because computing Options walks the ancestors; each direction is checked
            // only against its own flag.
            var opts = Options;
            if (direction == MoveDirection.Backward && !opts.HasFlag(TokenOptions.MoveBackward))
                throw new InvalidOperationException("This token cannot be moved before.");
            if (direction == MoveDirection.Forward && !opts.HasFlag(TokenOptions.MoveForward))
                throw new InvalidOperationException("This token cannot be moved after.");
            (Container ?? throw new InvalidOperationException("Cannot move a LambdaToken with null Container."))
                .MoveChild(this, direction == MoveDirection.Forward);
        }

        #endregion

        #region ToolTip

        private string GetToolTipTitle()
        {
            // The title is the container's role for this token; it is null when there is no
            // container or the container reports no role.
            return Container.WhenNotNull()
                            .And(container => container.GetChildRole(this))
                            .ElseNull();
        }

        /// <summary>
        /// Overridable so a subclass can point type lookup at a different term; by default it is
        /// null for non-term elements.
        /// </summary>
        public virtual ILambdaTerm GetTypableTerm()
        {
            return Element as ILambdaTerm;
        }

        private LambdaTermInfo GetTermInfo()
        {
            var termInfos = EnvPage.EnvManager.Environment.ExtraInfo.TermInfos;
            var typable = GetTypableTerm();
            // Null when there is no typable term or the environment has no info for it.
            return typable is not null && termInfos.TryGetValue(typable, out var termInfo) ? termInfo : null;
        }

        private string GetToolTipText()
        {
            // Builds the type text plus a newline and the documentation when there is any. For
            // example, type Number with documentation Adds gives "Number" and "Adds" on two lines.
            // Without term info the result is null even if documentation exists.
            return GetTermInfo() is LambdaTermInfo termInfo
                ? termInfo.IndependentType + GetDocumentation()
                    .Select(doc => System.Environment.NewLine + doc)
                    .Else("")
                : null;
        }

        protected virtual string GetToolTipHeader()
        {
            return null;
        }

        public override IMaybe<Dummy.ToolTipInfo> GetToolTipInfo()
        {
            var text = GetToolTipText();
            var title = GetToolTipTitle();
            // A tooltip is produced when either the title or the text is present; the header comes
            // from the overridable GetToolTipHeader.
            if (text is not null || title is not null)
                return Maybe.Just(new Dummy.ToolTipInfo(title, text, GetToolTipHeader()));
            return Maybe.Nothing<Dummy.ToolTipInfo>();
        }

        public virtual IMaybe<string> GetDocumentation()
        {
            return Maybe.Nothing<string>();
        }

        public override object GetHelpObject()
        {
            return Element;
        }

        #endregion

        /// <summary>
        /// Application terms are not built directly; LambdaTokenApplicationReader reads the
        /// application into a token.
        /// </summary>
        private static LambdaToken ProcessApplication(Page<ICodedTopElement> envPage, IApplicationTerm app)
        {
            return new LambdaTokenApplicationReader(envPage, app).Read(app);
        }

        /// <summary>
        /// Dispatches on the element's kind to a token subclass. Every kind that maps to null, such
        /// as class, type and import top elements or type and cast terms, ends in the exception
        /// below.
        /// </summary>
        protected static LambdaToken Create(Page<ICodedTopElement> envPage, ICodedElement element)
        {
            var result = element.ReadCoded(
                top => top.ReadTop(
                    ass => new AssignmentToken(envPage, ass),
                    cls => null as LambdaToken,
                    typ => null as LambdaToken,
                    imp => null as LambdaToken),
                trm => LambdaTerm.Read(trm,
                    str => new StringToken(envPage, str),
                    num => new NumberToken(envPage, num),
                    bol => new BooleanToken(envPage, bol),
                    var => new VariableToken(envPage, var),
                    abs => new AbstractionToken(envPage, abs),
                    app => ProcessApplication(envPage, app),
                    arr => new ArrayToken(envPage, arr),
                    dob => new DoBlockTermToken(envPage, dob),
                    typ => null as LambdaToken,
                    pla => new PlaceholderToken(envPage, pla),
                    sct => StructToken.MakeStruct(envPage, sct),
                    cst => null as LambdaToken),
                dbi => Create(envPage, dbi),
                par => new ParameterToken(envPage, par),
                sti => null as LambdaToken);
            if (result is null)
                throw new Exception("This term is not supported.");
            return result;
        }

        public class LambdaTokenRoot : TokenRoot
        {
            public new ICodedTopElement TopElement => (ICodedTopElement)base.TopElement;

            private readonly Page<ICodedTopElement> EnvPage;

            private readonly InsertionAmbiguityEventHandler InsertionAmbiguity;

            /// <summary>
            /// The root token is built by Create inside the base constructor call, before EnvPage
            /// and InsertionAmbiguity are assigned.
            /// </summary>
            public LambdaTokenRoot(Page<ICodedTopElement> envPage, ICodedTopElement topElement, 
                                   InsertionAmbiguityEventHandler insertionAmbiguityEventHandler)
                : base(Create(envPage, topElement), topElement)
            {
                EnvPage = envPage;
                InsertionAmbiguity = insertionAmbiguityEventHandler;
            }

            public override void ReplaceTopElement(object value)
            {
                // Only a different ICodedTopElement is forwarded to the page; any other value, or
                // the same element, is ignored without error.
                if (value is ICodedTopElement e && e != TopElement) EnvPage.Replace(TopElement, e);
            }

            /// <summary>
            /// Raises the event synchronously and returns the UseAlternative flag the handler
            /// leaves on the args; without a handler the answer is false.
            /// </summary>
            public bool UseAlternativeInsertion(InsertionAmbiguityMode mode)
            {
                if (InsertionAmbiguity is not null)
                {
                    var eventArgs = new InsertionAmbiguityEventArgs(mode);
                    InsertionAmbiguity.Invoke(this, eventArgs);
                    return eventArgs.UseAlternative;
                }
                return false;
            }
        }
    }
}
