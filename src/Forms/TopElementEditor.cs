/*
 * A WinForms control that wraps a TokenEditor to show and edit one coded top element of an
 * environment page, passing editing calls and events through to the inner editor. It also answers
 * the inner editor's code-completion requests. Each time the highlighted token changes, it starts
 * a background computation of candidates and caches it, keyed by the page and token references.
 * The cache is dropped when the page, the page's environment set or the excluded namespaces
 * change. The inner editor gets a root only while both the page and the top element are set.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Utilities;
using LambdaGUI.Utils;
using LambdaGUI.Lambda;
using LambdaGUI.LambdaTokens;
using LambdaGUI.Dummy;
using LambdaGUI.Edition;
using TreeLanguage.Core;
using TreeLanguage.Core.TypeChecking;
using static TreeLanguage.Core.EnvironmentManager;

namespace LambdaGUI.Forms
{
    /// <summary>
    /// Implements ICodeCompletionSource explicitly, so tokenEditor calls back into this control for
    /// completion items.
    /// </summary>
    public class TopElementEditor : UserControl, IEditor, ICodeCompletionSource
    {
        /// <summary>
        /// Chooses the icon a completion item shows; each value is a key of CodeCompletionImages.
        /// </summary>
        public enum CodeCompletionImage {
            Namespace,
            Variable,
            Application,
            Code,
            Literal
        }

        /// <summary>
        /// Maps every CodeCompletionImage value to a resource image, so the indexer lookups in
        /// Single and Double cannot miss.
        /// </summary>
        private static readonly IReadOnlyDictionary<CodeCompletionImage, Image> CodeCompletionImages = new Dictionary<CodeCompletionImage, Image>() {
            { CodeCompletionImage.Namespace, Properties.Resources._namespace },
            { CodeCompletionImage.Variable, Properties.Resources.variable },
            { CodeCompletionImage.Application, Properties.Resources.lightning },
            { CodeCompletionImage.Code, Properties.Resources.bulb },
            { CodeCompletionImage.Literal, Properties.Resources.literal }
        };

        /// <summary>
        /// Holds a completion computation started for one page and token, which are kept so a later
        /// request can be matched by reference before the result is reused.
        /// </summary>
        private class CachedCodeCompletion
        {
            private readonly Task<IReadOnlyDictionary<CodeCompletionData, IMaybe<List<CodeCompletionData>>>> ItemsTask;
            public readonly Page<ICodedTopElement> EnvPage;
            public readonly Token Token;
            /// <summary>
            /// Reading Result blocks the caller until the background task has finished.
            /// </summary>
            public IReadOnlyDictionary<CodeCompletionData, IMaybe<List<CodeCompletionData>>> Result => ItemsTask.Result;

            public CachedCodeCompletion(Page<ICodedTopElement> envPage, Token token, IImmutableSet<string> excludedNamespaces)
            {
                EnvPage = envPage;
                Token = token;
                // The clone is made here on the constructing thread, before the task starts, and
                // the task only ever sees the clone.
                var envManager = envPage.EnvManager.Clone(InternalTermSource.Instance);
                // Task.Run starts the work at once, so candidates are usually ready by the time
                // the editor asks for them.
                ItemsTask = Task.Run(() => GetCodeCompletionItems(envPage.Generator.Term, envManager, token, excludedNamespaces));
            }
        }

        private System.ComponentModel.IContainer components;
        private TokenEditor tokenEditor;
        private System.Windows.Forms.ImageList runButtonImages;

        /// <summary>
        /// Holds the two subscriptions made in the constructor; DoDispose disposes them.
        /// </summary>
        private readonly DisposableSet MainDisposables = new DisposableSet();

        public readonly IProperty<UILambdaRunner> RunnerProperty
            = Property.FromValue<UILambdaRunner>(null);

        public Func<bool, Task<IConsoleContext>> CreateContext {
            get;
            set;
        }

        public UILambdaRunner Runner {
            get {
                return RunnerProperty.Value;
            }
            set {
                RunnerProperty.Value = value;
            }
        }
        
        /// <summary>
        /// Only SetEnvPage writes this, which keeps the SetChanged subscription paired with the
        /// current page.
        /// </summary>
        private Page<ICodedTopElement> _EnvPage;
        private readonly IProperty<IPropertySource<IImmutableSet<string>>> ExcludedNamespacesProperty;
        /// <summary>
        /// Null means nothing is cached; set by the highlight subscription and cleared on page,
        /// environment set or excluded-namespace changes.
        /// </summary>
        private CachedCodeCompletion CodeCompletionCache = null;

        public Page<ICodedTopElement> EnvPage {
            get {
                return _EnvPage;
            }
            set {
                SetEnvPage(value);
            }
        }
        
        public readonly IProperty<ICodedTopElement> TopElementProperty;

        public ICodedTopElement TopElement {
            get {
                return TopElementProperty.Value;
            }
            set {
                TopElementProperty.Value = value;
            }
        }

        /// <summary>
        /// Any value that is not an ICodedTopElement becomes null through the as cast, which clears
        /// the edited element.
        /// </summary>
        public object DataSource {
            get {
                return TopElement;
            }
            set {
                TopElement = value as ICodedTopElement;
            }
        }

        public Token HighlightedToken {
            get {
                return tokenEditor.HighlightedToken;
            }
            set {
                tokenEditor.HighlightedToken = value;
            }
        }

        /// <summary>
        /// Assigning null is ignored by the property's setter hook in the constructor, so the
        /// current source stays in place.
        /// </summary>
        public IPropertySource<IImmutableSet<string>> ExcludedNamespaces {
            get {
                return ExcludedNamespacesProperty.Value;
            }
            set {
                ExcludedNamespacesProperty.Value = value;
            }
        }

        public bool StickyHighlight {
            get {
                return tokenEditor.StickyHighlight;
            }
            set {
                tokenEditor.StickyHighlight = value;
            }
        }

        public bool IsEditing {
            get {
                return tokenEditor.Editing;
            }
        }

        public bool ReadOnly {
            get {
                return tokenEditor.ReadOnly;
            }
            set {
                tokenEditor.ReadOnly = value;
            }
        }

        public bool UseIntellisense {
            get {
                return tokenEditor.UseIntellisense;
            }
            set {
                tokenEditor.UseIntellisense = value;
            }
        }
        
        public event TokenMouseEventHandler TokenMouseDown;
        public event BeforeStopEditingEventHandler BeforeStopEditing;
        public event BeforeParseEventHandler BeforeParse;
        public event TokenHelpNeededEventHandler HelpNeeded;
        public event InsertionAmbiguityEventHandler InsertionAmbiguity;

        public TopElementEditor()
        {
            InitializeComponent();

            // Focus given to this control is passed on to the inner editor, where typing happens.
            GotFocus += (s, e) => {
                tokenEditor.Focus();
            };

            // Acts only on a new reference; the root is rebuilt before Notify, so subscribers
            // already see the editor showing the new element.
            TopElementProperty = Property.FromValue<ICodedTopElement>(null, sd => {
                if (!object.ReferenceEquals(sd.CurrentValue, sd.DesiredValue)) {
                    sd.Set();
                    UpdateTokenEditorRoot();
                    sd.Notify();
                }
            });

            // Starts with a source whose set is null, which GetCodeCompletionItems receives as
            // excludedNamespaces.
            ExcludedNamespacesProperty = Property.FromValue<IPropertySource<IImmutableSet<string>>>(Property.FromValue<IImmutableSet<string>>(null), sd => {
                if (!object.ReferenceEquals(sd.DesiredValue, sd.CurrentValue) && sd.DesiredValue != null) {
                    sd.SetAndNotify();
                }
            });

            // Completion requests from the inner editor come back to the explicit
            // ICodeCompletionSource method below.
            tokenEditor.CodeCompletionSource = this;

            // Replaces the designer colours set in InitializeComponent with the current
            // LambdaColors values.
            ReloadColors();

            // These settings override the designer values, for example LineSpacing goes from 0 to
            // 2.
            tokenEditor.Padding = new Padding(9, 4, 2, 2);
            tokenEditor.Font = new Font("Consolas", 10, FontStyle.Bold);
            tokenEditor.LineSpacing = 2;
            // Re-raises the inner editor's events with this control as the sender.
            tokenEditor.TokenMouseDown += (s, e) => TokenMouseDown?.Invoke(this, e);
            tokenEditor.BeforeStopEditing += (s, e) => BeforeStopEditing?.Invoke(this, e);
            tokenEditor.BeforeParse += (s, e) => BeforeParse?.Invoke(this, e);
            tokenEditor.HelpNeeded += (s, e) => HelpNeeded?.Invoke(this, e);

            // The first subscription precomputes completions when the highlight moves. The second
            // flattens the outer and inner property sources with SelectMany, so replacing the
            // source or changing its set clears the cache.
            MainDisposables.AddRange(

                    PropertySource.Subscribe(tokenEditor.HighlightedTokenProperty, token
                        => { // cache code completion
                            // Nothing is precomputed without a page or a highlighted token.
                            if (_EnvPage != null && token != null)
                            {
                                // A cache already built for the same page and token references is
                                // kept rather than recomputed.
                                if (
                                       CodeCompletionCache == null
                                       || !object.ReferenceEquals(CodeCompletionCache.EnvPage, _EnvPage)
                                       || !object.ReferenceEquals(CodeCompletionCache.Token, token))
                                {
                                    // Only lambda tokens holding a term get a cache; for other
                                    // tokens the old cache stays, and the reference check in the
                                    // completion source then bypasses it.
                                    if (token is LambdaToken lambdaToken && lambdaToken.Element is ILambdaTerm)
                                    {
                                        CodeCompletionCache
                                            = new CachedCodeCompletion(_EnvPage, token, ExcludedNamespaces?.Value);
                                    }
                                }
                            }
                        }),

                    PropertySource.Subscribe(
                        PropertySource.SelectMany(ExcludedNamespacesProperty, p => p),
                        _ => CodeCompletionCache = null));
        }

        /// <summary>
        /// Reloads the colour table first, so ReloadColors applies the freshly loaded values.
        /// </summary>
        public void TestReloadColors()
        {
            LambdaColors.Reload();
            ReloadColors();
        }

        public void ReloadColors()
        {
            tokenEditor.Palette = LambdaColors.Palette;
            tokenEditor.BackColor = LambdaColors.GetColor(LambdaColor.LightBackground);
            tokenEditor.EditionColor = LambdaColors.GetColor(LambdaColor.DarkBackground);
            tokenEditor.HighlightColor = LambdaColors.GetColor(LambdaColor.Highlight);
            tokenEditor.SelectionColor = LambdaColors.GetColor(LambdaColor.Selection);
            tokenEditor.InactiveSelectionColor = LambdaColors.GetColor(LambdaColor.InactiveSelection);
        }

        /// <summary>
        /// Converts the inner editor's line rectangle into this control's coordinates by going
        /// through screen coordinates, since the two controls' client origins can differ.
        /// </summary>
        public Rectangle GetLineRect(int line)
        {
            return RectangleToClient(tokenEditor.RectangleToScreen(tokenEditor.GetLineRect(line)));
        }
        
        /// <summary>
        /// Setting EnvPage to null goes through SetEnvPage, which detaches the SetChanged handler.
        /// </summary>
        private void DoDispose()
        {
            MainDisposables.Dispose();
            // Detaches the SetChanged handler from the page's manager.
            EnvPage = null;
        }

        /// <summary>
        /// A root needs both the page and the element; if either is missing the editor is emptied.
        /// </summary>
        private void UpdateTokenEditorRoot()
        {
            if (EnvPage != null && TopElement != null)
            {
                tokenEditor.Root
                    = new LambdaToken.LambdaTokenRoot(
                        EnvPage,
                        TopElement,
                        (s, e) => InsertionAmbiguity?.Invoke(this, e));
            }
            else
            {
                tokenEditor.Root = null;
            }
        }

        /// <summary>
        /// The handler is removed from the old manager before it is added to the new one, so it is
        /// never attached to two managers. The cache is cleared because it was built for the old
        /// page.
        /// </summary>
        private void SetEnvPage(Page<ICodedTopElement> value)
        {
            if (!object.ReferenceEquals(_EnvPage, value))
            {
                if (_EnvPage != null)
                {
                    _EnvPage.EnvManager.SetChanged -= _EnvPage_SetChanged;
                }

                _EnvPage = value;

                if (_EnvPage != null)
                {
                    _EnvPage.EnvManager.SetChanged += _EnvPage_SetChanged;
                }

                CodeCompletionCache = null;

                UpdateTokenEditorRoot();
            }
        }
        
        /// <summary>
        /// Any change to the environment set can change the candidates, so the next request
        /// recomputes them.
        /// </summary>
        private void _EnvPage_SetChanged(object sender, ISetChangedEventArgs e)
        {
            CodeCompletionCache = null;
        }

        /// <summary>
        /// This and the following editing methods delegate directly to the inner token editor.
        /// </summary>
        public void EditToken(Token token, HorizontalDirection selectionDirection)
        {
            tokenEditor.EditToken(token, selectionDirection);
        }
        
        public void CancelEditing()
        {
            tokenEditor.CancelEditing();
        }
        
        public void Type(string value)
        {
            tokenEditor.Type(value);
        }

        public void SetSelection(int start, int length)
        {
            tokenEditor.SetSelection(start, length);
        }
        
        public Token AddingParent(Token token)
        {
            return tokenEditor.AddingParent(token);
        }

        public Token InsertingParent(Token token)
        {
            return tokenEditor.InsertingParent(token);
        }
        
        public Token InsertAfter(Token token, bool horizontal)
        {
            return tokenEditor.InsertAfter(token, horizontal);
        }
        
        public Token InsertBefore(Token token, bool horizontal)
        {
            return tokenEditor.InsertBefore(token, horizontal);
        }
        
        public void Copy(Token token)
        {
            tokenEditor.Copy(token);
        }
        
        public void Paste(Token token)
        {
            tokenEditor.Paste(token);
        }
        
        public void RemoveToken(Token token)
        {
            tokenEditor.RemoveToken(token);
        }

        /// <summary>
        /// Yields one variable term per local key; both branches of Select build the same variable,
        /// so global and local entries are treated alike. The sequence is lazy.
        /// </summary>
        private static IEnumerable<IVariableTerm> GetLocalVariables(ILambdaTermGenerator generator, IDoubleScope<IGlobalType, MetaType> typeScope)
        {
            return
                typeScope.LocalKeys().Select(key =>
                    typeScope.Select(
                        key,
                        global => generator.CreateVariable(key),
                        local => generator.CreateVariable(key)));
        }

        public static CodeCompletionItem Single(CodeCompletionImage image, string text, ILambdaTerm term) {
            return new CodeCompletionItem(CodeCompletionImages[image], text, term.Label, term);
        }

        /// <summary>
        /// The left icon is always the namespace image; only the right icon follows the image
        /// argument.
        /// </summary>
        public static CodeCompletionItem Double(CodeCompletionImage image, string leftText, string rightText, ILambdaTerm term) {
            return new CodeCompletionItem(CodeCompletionImages[CodeCompletionImage.Namespace], CodeCompletionImages[image], leftText, rightText, term.Label, term);
        }

        /// <summary>
        /// Returns an empty dictionary when envManager is null, the token is not a LambdaToken, or
        /// its element is not an ILambdaTerm.
        /// </summary>
        public static IReadOnlyDictionary<CodeCompletionData, IMaybe<List<CodeCompletionData>>> GetCodeCompletionItems(
            ILambdaTermGenerator generator,
            EnvironmentManagerBase envManager,
            Token token,
            IImmutableSet<string> excludedNamespaces)
        {
            if (envManager != null)
            {
                if (token is LambdaToken lToken)
                {
                    if (lToken.Element is ILambdaTerm tokenTerm)
                    {
                        ITypeEnvironment env;
                        IPlaceholderTerm placeholder;

                        // A placeholder is queried as it is. Any other term is swapped for a fresh
                        // placeholder in an unconstrained clone, so candidates describe what could
                        // stand in that position rather than the current term's own type.
                        if (tokenTerm is IPlaceholderTerm p)
                        {
                            (env, placeholder) = (envManager.Environment, p);
                        }
                        else
                        {
                            placeholder = InternalTermSource.Generator.Term.CreatePlaceholder();

                            var unconstrainedEnvManager = envManager.CloneUnconstrained(InternalTermSource.Instance);
                            unconstrainedEnvManager.ReplaceCodedElement(lToken.Root.TopElement, tokenTerm, placeholder);
                            env = unconstrainedEnvManager.Environment;
                        }

                        // The placeholder's term info is what Intellisense uses to choose
                        // candidates.
                        var termInfo = env.ExtraInfo.GetTermInfo(placeholder);
                        
                        // Each candidate becomes a completion item, and the list is then grouped
                        // into the dictionary the editor shows.
                        return
                            Intellisense
                                .PlaceholderCandidates(
                                    generator,
                                    env,
                                    termInfo,
                                    CandidateType.AnyPlaceholder |
                                        CandidateType.GlobalMetaScope,
                                    GetLocalVariables,
                                    excludedNamespaces)
                                .Select(
                                    candidate =>
                                    {
                                        switch (candidate.TermKind)
                                        {
                                            case LambdaTermType.Variable:
                                                // A variable name may split into one or two parts;
                                                // two parts produce a namespace-style double item.
                                                return ((IVariableTerm)candidate).SplitNames(
                                                    single => Single(CodeCompletionImage.Variable, single, candidate),
                                                    (left, right) =>
                                                        Double(CodeCompletionImage.Variable, left, right, candidate));
                                            case LambdaTermType.Application:
                                                // Applications are turned into items by
                                                // CodeCompletionApplicationReader rather than by
                                                // label.
                                                return new CodeCompletionApplicationReader(candidate).Read((IApplicationTerm)candidate);
                                            case LambdaTermType.IntegerLiteral:
                                            case LambdaTermType.FloatLiteral:
                                            case LambdaTermType.StringLiteral:
                                                // Literals show their label with the literal icon;
                                                // every other term kind falls back to the code icon.
                                                return Single(CodeCompletionImage.Literal, candidate.Label, candidate);
                                            default:
                                                return Single(CodeCompletionImage.Code, candidate.Label, candidate);
                                        }
                                    })
                                .ToList()
                                .MakeGroups();
                    }
                }
            }

            return new Dictionary<CodeCompletionData, IMaybe<List<CodeCompletionData>>>();
        }

        /// <summary>
        /// Reuses the cached task's result only when it was built for the same page and token.
        /// Otherwise the items are computed synchronously on the calling thread from a fresh clone,
        /// and _EnvPage must then be non-null.
        /// </summary>
        IReadOnlyDictionary<CodeCompletionData, IMaybe<List<CodeCompletionData>>> ICodeCompletionSource.GetCodeCompletionItems(Token token)
        {
            // Read into a local because event handlers can replace or clear the field between the
            // check and the use.
            var cache = CodeCompletionCache;

            if (cache != null && object.ReferenceEquals(cache.EnvPage, _EnvPage) && object.ReferenceEquals(cache.Token, token))
            {
                return cache.Result;
            }
            else
            {
                return
                    GetCodeCompletionItems(
                        _EnvPage.Generator.Term,
                        _EnvPage.EnvManager.Clone(InternalTermSource.Instance),
                        token,
                        ExcludedNamespaces?.Value);
            }
        }

        /// <summary>
        /// Runs func through the inner editor's ModifyToken and returns its result.
        /// </summary>
        public T ModifyToken<T>(Func<T> func)
        {
            return tokenEditor.ModifyToken(func);
        }

        public void ModifyToken(Action action)
        {
            tokenEditor.ModifyToken(action);
        }

        /// <summary>
        /// DoDispose runs only on the disposing path, and only when components is non-null;
        /// InitializeComponent always sets it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
                DoDispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: several tokenEditor values set here are overwritten by the constructor.
        /// runButtonImages is loaded from resources with two named images.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TopElementEditor));
            this.tokenEditor = new TokenEditor();
            this.runButtonImages = new System.Windows.Forms.ImageList(this.components);
            this.SuspendLayout();
            // 
            // tokenEditor
            // 
            this.tokenEditor.AutoScroll = true;
            this.tokenEditor.BackColor = System.Drawing.SystemColors.ActiveCaption;
            this.tokenEditor.Cursor = System.Windows.Forms.Cursors.Default;
            this.tokenEditor.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tokenEditor.EditionColor = System.Drawing.Color.FromArgb(((int)(((byte)(15)))), ((int)(((byte)(15)))), ((int)(((byte)(15)))));
            this.tokenEditor.HighlightColor = System.Drawing.Color.FromArgb(((int)(((byte)(50)))), ((int)(((byte)(45)))), ((int)(((byte)(40)))));
            this.tokenEditor.HighlightedToken = null;
            this.tokenEditor.LineSpacing = 0;
            this.tokenEditor.Location = new System.Drawing.Point(0, 0);
            this.tokenEditor.Name = "tokenEditor";
            this.tokenEditor.Palette = new System.Drawing.Color[] {
        System.Drawing.Color.Black};
            this.tokenEditor.Root = null;
            this.tokenEditor.SelectionColor = System.Drawing.SystemColors.HotTrack;
            this.tokenEditor.InactiveSelectionColor = System.Drawing.SystemColors.HotTrack;
            this.tokenEditor.Size = new System.Drawing.Size(580, 389);
            this.tokenEditor.TabIndex = 0;
            // 
            // runButtonImages
            // 
            this.runButtonImages.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("runButtonImages.ImageStream")));
            this.runButtonImages.TransparentColor = System.Drawing.Color.Transparent;
            this.runButtonImages.Images.SetKeyName(0, "control.png");
            this.runButtonImages.Images.SetKeyName(1, "control-pause.png");
            // 
            // TopElementEditor
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.tokenEditor);
            this.Name = "TopElementEditor";
            this.Size = new System.Drawing.Size(580, 389);
            this.ResumeLayout(false);

        }
    }
}
