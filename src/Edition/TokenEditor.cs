/*
 * Shows a token tree as text and lets the user edit one token at a time in place, parsing the
 * edited text back into the tree on commit. Mouse and key events from the inner TokenEditorControl
 * run through ProcessInput, so ordinary exceptions become a message box while OutOfMemoryException
 * and CriticalTransactionException keep propagating. Every change to the tree goes through
 * ModifyToken. It holds a Freeze request so the displayed text refreshes once, after the outermost
 * change, and it keeps a single undo value. The code-completion popup opens and closes with the
 * Editing state, and an application-wide mouse hook keeps the cursor shape in step with the
 * edition area.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq.Expressions;
using System.Media;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Gma.System.MouseKeyHook;
using LambdaGUI.Dummy;
using LambdaGUI.Utils;
using TreeLanguage.Core;
using TreeLanguage.Exceptions;
using Utilities;

namespace LambdaGUI.Edition
{
    /// <summary>
    /// Wraps a TokenEditorControl that does the drawing and text editing. This class decides which
    /// token is open, when its text is parsed, and how the tree changes as a result.
    /// </summary>
    public class TokenEditor : UserControl
    {
        /// <summary>
        /// Application-wide mouse hook, so the cursor shape is refreshed even when the pointer is
        /// not over Editor. It is unsubscribed and disposed in DoDispose.
        /// </summary>
        private readonly IKeyboardMouseEvents GlobalHook;
        /// <summary>
        /// Popup created in the constructor and disposed in DoDispose. While it is visible, Focused
        /// reports true.
        /// </summary>
        private readonly CodeCompletionPopup CompletionForm;
        /// <summary>
        /// Matches a word character that follows a word boundary, so each match is the first
        /// character of a word. In "foo bar" it matches at 0 and 4. Ctrl+Left and Ctrl+Right use
        /// it.
        /// </summary>
        private static readonly Regex WordStartRegex = new Regex(@"\b\w");

        private System.ComponentModel.IContainer components;
        private TokenEditorControl Editor;
        private System.Windows.Forms.ToolTip toolTip;
        private TokenToolTip tokenToolTip;
        private System.Windows.Forms.Panel scrollControl;
        
        public event TokenMouseEventHandler TokenMouseDown;

        public event BeforeStopEditingEventHandler BeforeStopEditing;
        public event BeforeParseEventHandler BeforeParse;
        public event TokenHelpNeededEventHandler HelpNeeded;
        
        /// <summary>
        /// While any request is outstanding, UpdateTokenText does nothing. Nested ModifyToken calls
        /// stack their requests, and when the last one is released Empty fires and the text is
        /// refreshed once.
        /// </summary>
        private readonly RequestPile Freeze = new RequestPile();
        /// <summary>
        /// Reset every time a token is opened, so clicks on two different tokens are not combined
        /// into a double click.
        /// </summary>
        private readonly DoubleClickManager DoubleClickManager = new DoubleClickManager();

        /// <summary>
        /// Holds the property subscriptions made in the constructor so DoDispose can release them
        /// together.
        /// </summary>
        private readonly DisposableSet Disposables = new DisposableSet();

        /// <summary>
        /// A request is held while the completion popup is being shown and while a message box is
        /// open, since both take focus away from this control.
        /// </summary>
        private readonly RequestPile InternalFocusLoss = new RequestPile();
        
        /// <summary>
        /// Same conditions that ProcessMouseDown checks inline: a root is loaded, the control is
        /// not read-only, and no sticky highlight is active. Undo and Ctrl+Z are gated on it.
        /// </summary>
        private bool IsEditable
        {
            get { return !ReadOnly && Root != null && !StickyHighlight; }
        }

        /// <summary>
        /// Changed only through SetRoot, which moves the TokenContentChanged subscription to the
        /// new value.
        /// </summary>
        private Token.TokenRoot _Root;

        /// <summary>
        /// Token whose hidden text is currently open in the edition. EditToken sets it and
        /// StopEditing sets it back to null.
        /// </summary>
        private Token EditedToken;

        /// <summary>
        /// Counts the popup as part of this control, so moving focus into the popup does not make
        /// the editor look unfocused.
        /// </summary>
        public override bool Focused => base.Focused || CompletionForm.Visible;

        public IProperty<ColoredString> CodeProperty => Editor.CodeProperty;

        private bool _UseIntellisense = true;
        public bool UseIntellisense { get => _UseIntellisense; set => _UseIntellisense = value; }

        /// <summary>
        /// While true, mouse movement and MouseLeave leave the highlight alone, clicks do not open
        /// tokens, and the token tooltip is disabled.
        /// </summary>
        private bool _StickyHighlight;
        public bool StickyHighlight
        {
            get { return _StickyHighlight; }
            set { SetStickyHighlight(value); }
        }

        /// <summary>
        /// Created in the constructor. Setting a token copies its Range into Editor.Highlight; null
        /// maps to Range.Empty, which clears the highlight.
        /// </summary>
        public readonly IProperty<Token> HighlightedTokenProperty;
        public Token HighlightedToken
        {
            get { return HighlightedTokenProperty.Value; }
            set { HighlightedTokenProperty.Value = value; }
        }
        
        public ColoredString Code => Editor.Code;

        public IMaybe<EditionInfo> EditionInfo
        {
            get { return Editor.EditionInfo; }
            private set { Editor.EditionInfo = value; }
        }

        public IProperty<IMaybe<EditionInfo>> EditionInfoProperty => Editor.EditionInfoProperty;

        public bool Editing => Editor.Editing;

        public IPropertySource<bool> EditingProperty => Editor.EditingProperty;

        public IMaybe<Range> Edition => Editor.Edition;

        public IPropertySource<IMaybe<Range>> EditionProperty => Editor.EditionProperty;

        public IMaybe<Range> Selection => Editor.Selection;

        public IPropertySource<IMaybe<Range>> SelectionProperty => Editor.SelectionProperty;

        public ColoredString EditedText => Editor.EditedText;

        public IPropertySource<ColoredString> EditedTextProperty => Editor.EditedTextProperty;

        public ColoredString SelectedText => Editor.SelectedText;

        public IPropertySource<ColoredString> SelectedTextProperty => Editor.SelectedTextProperty;

        public ICodeCompletionSource CodeCompletionSource { get; set; }

        public Token.TokenRoot Root
        {
            get { return _Root; }
            set { SetRoot(value); }
        }

        public IReadOnlyList<Color> Palette
        {
            get { return Editor.Palette; }
            set { Editor.Palette = value; }
        }

        public Color HighlightColor
        {
            get { return Editor.HighlightColor; }
            set { Editor.HighlightColor = value; }
        }

        public Color EditionColor
        {
            get { return Editor.EditionColor; }
            set { Editor.EditionColor = value; }
        }

        public Color SelectionColor
        {
            get { return Editor.SelectionColor; }
            set { Editor.SelectionColor = value; }
        }

        public Color InactiveSelectionColor
        {
            get { return Editor.InactiveSelectionColor; }
            set { Editor.InactiveSelectionColor = value; }
        }

        public override Color BackColor
        {
            get { return base.BackColor; }
            // The chained assignment sets base.BackColor first and then gives Editor the same
            // value, so the two never differ.
            set { Editor.BackColor = base.BackColor = value; }
        }

        public override Font Font
        {
            get { return base.Font; }
            // Sets the base font and Editor's font together. Editor's FontChanged then recomputes
            // the scroll steps in UpdateScroll.
            set { Editor.Font = base.Font = value; }
        }

        public int LineSpacing
        {
            get { return Editor.LineSpacing; }
            set { Editor.LineSpacing = value; }
        }

        public Padding Padding
        {
            get { return base.Padding; }
            // Mirrors the padding into Editor, like BackColor and Font.
            set { Editor.Padding = base.Padding = value; }
        }

        public bool ReadOnly
        {
            get { return _ReadOnly; }
            set { SetReadOnly(value); }
        }

        private bool _ReadOnly;

        private bool _DisableTooltip;

        /// <summary>
        /// Turning read-only on during an edit cancels the edit, so the typed text is dropped
        /// without being parsed. Turning it off changes nothing else.
        /// </summary>
        private void SetReadOnly(bool value)
        {
            if(_ReadOnly != value)
            {
                _ReadOnly = value;
                if (_ReadOnly && Editing)
                {
                    CancelEditing();
                }
            }
        }

        /// <summary>
        /// InitializeComponent must run first because every later step uses Editor, tokenToolTip or
        /// scrollControl. The tooltip references are filled in here, replacing the null values the
        /// designer code assigns.
        /// </summary>
        public TokenEditor()
        {
            InitializeComponent();

            // Keys go to the inner Editor, so focus that lands on the wrapper is passed on to it.
            this.GotFocus += (s, e) => { Editor.Focus(); };

            DoubleBuffered = true;

            AutoScroll = true;
            
            Editor.Focus();
            Editor.FontChanged += Editor_FontChanged;
            Editor.MouseMove += Editor_MouseMove;
            Editor.MouseLeave += Editor_MouseLeave;
            Editor.MouseDown += Editor_MouseDown;
            Editor.PreviewKeyDown += Editor_PreviewKeyDown;
            Editor.KeyDown += Editor_KeyDown;
            Editor.KeyPress += Editor_KeyPress;

            UpdateScroll();
            
            CompletionForm = new CodeCompletionPopup(this);
            CompletionForm.Visible = false;
            CompletionForm.Width = 400;
            // The popup is twelve text lines tall: with a Font.Height of 19 it is 228 pixels.
            CompletionForm.Height = Font.Height * 12;
            
            // The token-to-highlight callback runs whenever the value changes, so HighlightedToken
            // and Editor.Highlight stay in step.
            HighlightedTokenProperty = Property.FromValue<Token>(null,
                token => { },
                token =>
                {
                    if (token == null)
                        Editor.Highlight = Range.Empty;
                    else
                        Editor.Highlight = token.Range;
                });

            // A new selection scrolls its end line into view, the Editing state opens or closes
            // the popup, and a moved edition refreshes the cursor.
            Disposables.AddRange(
                PropertySource.Subscribe(Editor.SelectionProperty, SelectionChanged),
                PropertySource.Subscribe(Editor.EditingProperty, EditingChanged),
                PropertySource.Subscribe(Editor.EditionProperty, _ => UpdateCursor()));

            Freeze.Empty += Freeze_Empty;

            tokenToolTip.Editor = this;
            tokenToolTip.EditorControl = Editor;

            // Commits a pending edit when validation runs as focus leaves the control.
            Validating += TokenEditor_Validating;

            // Hook.AppEvents reports mouse events for the whole application, not only for this
            // control.
            GlobalHook = Hook.AppEvents();
            GlobalHook.MouseMove += GlobalHook_MouseMove;

            // The panel stays hidden. MakeLineVisible only uses it as a target to scroll to.
            scrollControl.Visible = false;
        }

        /// <summary>
        /// Setting Root to null detaches the TokenContentChanged handler and blanks the displayed
        /// code.
        /// </summary>
        private void DoDispose()
        {
            GlobalHook.MouseMove -= GlobalHook_MouseMove;
            GlobalHook.Dispose();
            Disposables.Dispose();
            CompletionForm.Dispose();
            Root = null;
        }

        /// <summary>
        /// Commits without opening the next blank. If parsing fails, ParseOrThrow has already
        /// cancelled the edit, and ProcessInput shows the error text.
        /// </summary>
        private void TokenEditor_Validating(object sender, CancelEventArgs e)
        {
            if (Editing)
            {
                ProcessInput(() => CommitChanges(false));
            }
        }

        private void Freeze_Empty(object sender, EventArgs e)
        {
            UpdateTokenText();
        }

        private void EditingChanged(bool editing)
        {
            if (editing)
                ShowIntellisense();
            else
                HideIntellisense();
        }

        /// <summary>
        /// Holding Alt suppresses the popup. A missing CodeCompletionSource, or a source that
        /// returns null, gives an empty dictionary, and the popup opens only when there is at least
        /// one entry.
        /// </summary>
        private void ShowIntellisense()
        {
            if (UseIntellisense &&
                !CompletionForm.Visible &&
               !ModifierKeys.HasFlag(Keys.Alt))
            {
                var completions = Maybe.And(
                    Maybe.WhenNotNull(CodeCompletionSource),
                    ccs => Maybe.WhenNotNull(ccs.GetCodeCompletionItems(EditedToken)))
                    .Else(() =>
                    new Dictionary<CodeCompletionData, IMaybe<List<CodeCompletionData>>>());

                if(completions.Count > 0)
                {
                    using (InternalFocusLoss.CreateRequest())
                    {
                        // Starts four pixels below the line under the edited range. Edition.Value
                        // is safe here because this runs only while editing.
                        var loc = PointToScreen(GetTokenBottomLeft(Edition.Value)) + new Size(0, 4);
                        // If the popup would pass the bottom of the screen's working area, it goes
                        // above the range instead. Example: loc.Y 900 with height 228 ends at
                        // 1128; against a working-area bottom of 1040 it moves up.
                        if (Screen.FromPoint(loc).WorkingArea.Bottom < loc.Y + CompletionForm.Height)
                        {
                            loc = PointToScreen(GetTokenTopLeft(Edition.Value)) - new Size(0, 8 + CompletionForm.Height);
                        }
                        // The list takes the first palette colour as its text colour, so Palette
                        // must hold at least one colour.
                        CompletionForm.Content.ListBox.ForeColor = Editor.Palette[0];
                        CompletionForm.Content.ListBox.BackColor = Editor.BackColor;
                        CompletionForm.Content.ListBox.Font = Editor.Font;
                        CompletionForm.Show(loc, completions);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the line of the range's last character and the range's left margin as the column,
        /// then takes the character cell one line lower. The round trip through screen coordinates
        /// turns Editor's scrolled coordinates into this control's client coordinates.
        /// </summary>
        public Point GetTokenBottomLeft(Range range)
        {
            var margin = Editor.GetRangeMargin(range);
            var line = Editor.Chars[range.Right].Pos.Line;
            var rect = Editor.GetCharRect(new TokenEditorControl.CharPos(line + 1, margin));
            var screenDisplayPos = Editor.PointToScreen(new Point(rect.Left, rect.Top));
            return PointToClient(screenDisplayPos);
        }
        /// <summary>
        /// Mirror of GetTokenBottomLeft: it takes the line above the range's first character and
        /// returns the bottom-left corner of that cell.
        /// </summary>
        public Point GetTokenTopLeft(Range range)
        {
            var margin = Editor.GetRangeMargin(range);
            var line = Editor.Chars[range.Left].Pos.Line;
            var rect = Editor.GetCharRect(new TokenEditorControl.CharPos(line - 1, margin));
            var screenDisplayPos = Editor.PointToScreen(new Point(rect.Left, rect.Bottom));
            return PointToClient(screenDisplayPos);
        }

        private void HideIntellisense()
        {
            if (CompletionForm.Visible)
            {
                CompletionForm.Close();
            }
        }

        private void SelectionChanged(IMaybe<Range> selection)
        {
            // Scrolls to the line holding the selection's End, which is the caret side.
            selection.Do(sel =>
                {
                    var line = Editor.Chars[sel.End].Pos.Line;
                    MakeLineVisible(line);
                });
        }

        /// <summary>
        /// Produces a quoted C# literal using the CodeDom C# provider, so quotes and control
        /// characters come out escaped; for example a"b becomes "a\"b".
        /// </summary>
        private static string ToLiteral(string input)
        {
            using (var writer = new StringWriter())
            {
                using (var provider = CodeDomProvider.CreateProvider("CSharp"))
                {
                    provider.GenerateCodeFromExpression(new CodePrimitiveExpression(input), writer, null);
                    return writer.ToString();
                }
            }
        }

        /// <summary>
        /// Turns any failure into a message box so one bad edit does not end the UI event.
        /// OutOfMemoryException and CriticalTransactionException are rethrown unchanged.
        /// </summary>
        private void ProcessInput(Action action)
        {
            try
            {
                action();
            }
            catch (OutOfMemoryException)
            {
                throw;
            }
            catch(CriticalTransactionException)
            {
                throw;
            }
            catch (Exception exc)
            {
                ShowMessage(exc.Message);
            }
        }

        private void ShowMessage(string text)
        {
            // Holds an InternalFocusLoss request while the modal box is open.
            using(InternalFocusLoss.CreateRequest())
            {
                MessageBox.Show(text);
            }
        }

        /// <summary>
        /// Stops editing first, without parsing and without raising BeforeStopEditing, then records
        /// the root's hidden text, the undo value and the top element. When func changes the text,
        /// the recorded top element becomes the undo value. Otherwise the earlier undo value is put
        /// back, which undoes any value set by a nested ModifyToken. As a result, a commit that
        /// replaces a token and then inserts a neighbour is one undo step.
        /// </summary>
        public T ModifyToken<T>(Func<T> func)
        {
            using (Freeze.CreateRequest())
            {
                try
                {
                    StopEditing();
                    var oldText = Root.Token.HiddenText;
                    var oldUndoValue = UndoValue;
                    var oldTopElement = Root.TopElement;
                    var retval = func();
                    if(oldText!=Root.Token.HiddenText)
                    {
                        UndoValue = oldTopElement;
                    }
                    else
                    {
                        UndoValue = oldUndoValue;
                    }
                    return retval;
                }
                catch
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Wraps the action as a function so both overloads share the same freeze and undo
        /// handling.
        /// </summary>
        public void ModifyToken(Action action) => ModifyToken(action.MakeVoidFunc());

        /// <summary>
        /// Holds one level of undo. Undo itself runs through ModifyToken, so after an undo this
        /// holds the state from just before it, and a second Undo brings that state back. SetRoot
        /// clears it.
        /// </summary>
        private object UndoValue;
        /// <summary>
        /// Beeps when the control is not editable, a token is open, or nothing is stored.
        /// </summary>
        public void Undo()
        {
            if(IsEditable && !Editing && UndoValue != null)
            {
                ModifyToken(() =>
                {
                    Root.ReplaceTopElement(UndoValue);
                });
            }
            else
            {
                SystemSounds.Beep.Play();
            }
        }

        public void RemoveToken(Token token)
        {
            ModifyToken(() => token.Remove());
        }

        /// <summary>
        /// Records the token's path, inserts, then looks at whatever token now sits at that path
        /// and returns its first blank. Returns null when the path no longer resolves or there is
        /// no blank.
        /// </summary>
        public Token InsertBefore(Token token, bool horizontal)
        {
            return ModifyToken(() =>
            {
                var path = token.Path;
                if(horizontal)
                {
                    token.InsertHorizontallyBefore();
                }
                else
                {
                    token.InsertBefore();
                }
                return Maybe.And(
                    Root.FromPath(path),
                    t => t.FirstBlank)
                    .ElseNull();
            });
        }
        /// <summary>
        /// Horizontal mode inserts after the first token Find yields with InsertHorizAfter.
        /// Vertical mode tries each token with InsertAfter in turn; if one throws, the search moves
        /// on, and path is only recorded after a successful insert. The result is the first blank
        /// after the subtree at that path, or null when nothing was inserted.
        /// </summary>
        public Token InsertAfter(Token token, bool horizontal)
        {
            return ModifyToken(() =>
            {
                ILinkedList<int> path = null;
                if (horizontal)
                {
                    token.Find(t => t.Options.HasFlag(TokenOptions.InsertHorizAfter))
                        .Do(t =>
                        {
                            path = t.Path;
                            t.InsertHorizontallyAfter();
                        });
                }
                else
                {
                    token.Find(t =>
                    {
                        if (t.Options.HasFlag(TokenOptions.InsertAfter))
                        {
                            try
                            {
                                var oldPath = t.Path;
                                t.InsertAfter();
                                path = oldPath;
                                return true;
                            }
                            catch
                            {
                                
                            }
                        }
                        return false;
                    });
                }
                return
                    Maybe.And(
                        Maybe.WhenNotNull(path),
                        p =>
                            Maybe.And(
                                Root.FromPath(p),
                                t => t.NextNonDescendant),
                            t => t.FirstBlank)
                    .ElseNull();
            });
        }
        /// <summary>
        /// First token from Find with the InsertAfter option and the same Tabs as the given token,
        /// or null.
        /// </summary>
        public Token AddingParent(Token token)
        {
            return token.Find(t => t.Options.HasFlag(TokenOptions.InsertAfter) && t.Tabs == token.Tabs).ElseNull();
        }
        /// <summary>
        /// Same search as AddingParent, with the InsertBefore option.
        /// </summary>
        public Token InsertingParent(Token token)
        {
            return token.Find(t => t.Options.HasFlag(TokenOptions.InsertBefore) && t.Tabs == token.Tabs).ElseNull();
        }
        /// <summary>
        /// A ParsingException becomes the error unchanged. Any other exception is wrapped as
        /// "Internal parsing error." with the original kept as the inner exception.
        /// </summary>
        private static IErrorMonad<object> SafeParse(Token token, string text)
        {
            try
            {
                // Do not allow implicit cast from Token to Object here!
                return token.Parse(text).Cast<object>();
            }
            catch (Token.ParsingException exc)
            {
                return ErrorMonad.Error<object>(exc);
            }
            catch (Exception exc)
            {
                return ErrorMonad.Error<object>(new Exception("Internal parsing error.", exc));
            }
        }

        protected void OnBeforeStopEditing(BeforeStopEditingEventArgs e)
        {
            BeforeStopEditing?.Invoke(this, e);
        }
        protected void OnBeforeParse(BeforeParseEventArgs e)
        {
            BeforeParse?.Invoke(this, e);
        }

        /// <summary>
        /// BeforeParse handlers may replace Code, and whatever they leave there is what gets
        /// parsed.
        /// </summary>
        private string DoBeforeParse(string text)
        {
            var e = new BeforeParseEventArgs(text);
            OnBeforeParse(e);
            return e.Code;
        }

        /// <summary>
        /// False when nothing is open or when the edited text still equals the token's hidden text,
        /// so an untouched token is never reparsed.
        /// </summary>
        private bool EditionsHaveBeenMade()
        {
            return EditedToken != null && EditedText != null && !EditedToken.HiddenText.Equals(EditedText.Text);
        }

        /// <summary>
        /// Returns Just(valueOverride) when an override is given, Just(parsed value) on success,
        /// and Just(null) when the text is unchanged. When parsing fails and typeOnParseError is
        /// given, it types that text into the edition and returns Nothing. Otherwise it cancels
        /// editing and throws the parse error. BeforeStopEditing with true is raised only on a
        /// successful parse.
        /// </summary>
        private IMaybe<object> ParseOrThrow(object valueOverride, string typeOnParseError = null)
        {
            if (!EditionInfo.HasValue)
            {
                throw new InvalidOperationException("Cannot commit when not editing.");
            }
            if(valueOverride != null)
            {
                return Maybe.Just(valueOverride);
            }
            var token = EditedToken;
            if (EditionsHaveBeenMade())
            {
                // Parses the edition text with its margin trimmed, after BeforeParse handlers have
                // had a chance to rewrite it.
                var result = SafeParse(token, DoBeforeParse(Editor.TrimEditionMargin()));
                

                if(result.HasValue)
                {
                    OnBeforeStopEditing(new BeforeStopEditingEventArgs(true, result.Value));
                    return Maybe.Just(result.Value);
                }
                else if(typeOnParseError != null)
                {
                    Editor.Type(typeOnParseError);
                    return Maybe.Nothing<object>();
                }
                else
                {
                    CancelEditing();
                    throw result.Error;
                }
            }
            return Maybe.Just<object>(null);
        }

        /// <summary>
        /// The path is captured before Replace because the replacement may be a different token
        /// object. Even with nothing to replace, ModifyToken runs so that editing stops. With
        /// editAfter, the token now at the old path is found again and its NextBlank is opened.
        /// </summary>
        private void CommitChanges(bool editAfter, object valueOverride = null)
        {
            var valueMaybe = ParseOrThrow(valueOverride);
            var token = EditedToken;
            var tokenPath = token.Path;

            bool allowInsert = true;
            if (valueMaybe.Value != null)
            {
                ModifyToken(() => token.Replace(valueMaybe.Value, ref allowInsert));
            }
            else
            {
                ModifyToken(() => ErrorMonad.Unit(token));
            }
            // Continues only when editAfter is true, the path still resolves, and a next blank
            // exists; otherwise nothing further is opened.
            Maybe.And(
                Maybe.And(
                    Maybe.WhenTrue(editAfter),
                    Root.FromPath(tokenPath)),
                    t => t.NextBlank)
                .Do(t =>
                {
                    EditToken(t, HorizontalDirection.Right);
                });

        }
        /// <summary>
        /// Nothing from ParseOrThrow means the fallback text was typed and no change is made. A
        /// parsed value replaces the token, and if Replace leaves allowInsert true, the insert
        /// happens inside the same ModifyToken, so replace and insert undo as one step. An
        /// unchanged token gets its neighbour inserted directly.
        /// </summary>
        private void CommitAndInsert(EditionInfo info, MoveDirection insertDirection, bool horizontal, object valueOverride, string typeOnParseError = null)
        {
            var value = ParseOrThrow(valueOverride, typeOnParseError);
            value.Do(v =>
                {
                    var token = EditedToken;
                    var tokenPath = token.Path;
                    Token tokenToEdit = null;
                    
                    if (v != null)
                    {
                        ModifyToken(() =>
                        {
                            var allowInsert = true;
                            token.Replace(v, ref allowInsert);
                            if (allowInsert)
                            {
                                var newToken = Root.FromPath(tokenPath).ElseNull();
                                if (newToken != null)
                                {
                                    tokenToEdit = InsertToken(insertDirection, horizontal, newToken);
                                }
                            }
                        });
                    }
                    else
                    {
                        tokenToEdit = InsertToken(insertDirection, horizontal, token);
                    }

                    if(tokenToEdit != null)
                    {
                        // A backward insert opens the new token with the caret on its left; a
                        // forward insert puts it on the right.
                        EditToken(tokenToEdit, insertDirection == MoveDirection.Backward ? HorizontalDirection.Left: HorizontalDirection.Right);
                    }
                });

        }

        
        /// <summary>
        /// A null token only clears EditedToken and leaves Editor.Data as it was. Every call resets
        /// double-click tracking.
        /// </summary>
        private void EditToken(Token token, TokenEditorControlData editionData)
        {
            EditedToken = token;
            if (token != null)
            {
                Editor.Data = editionData;
            }
            DoubleClickManager.Reset();
        }
        /// <summary>
        /// Swaps the token's displayed range in the code for its hidden text in palette colour 0,
        /// and makes its hidden range both the edition and the selection. Selection.End is the
        /// caret: Right leaves it on the right edge, and Left uses the reversed range so it sits on
        /// the left edge.
        /// </summary>
        public void EditToken(Token token, HorizontalDirection selectionDirection)
        {
            EditToken(token, new TokenEditorControlData(
                Editor.Data.Code.Replace(token.Range.Left, token.Range.Length, new ColoredString(token.HiddenText, 0)),
                Maybe.Just(new EditionInfo(token.HiddenRange, selectionDirection == HorizontalDirection.Right ? token.HiddenRange : token.HiddenRange.Reverse()))));
        }

        /// <summary>
        /// Raises no event and does not refresh the text. CancelEditing refreshes afterwards, and
        /// changes made through ModifyToken refresh when the freeze ends.
        /// </summary>
        private void StopEditing()
        {
            EditedToken = null;
            Editor.EditionInfo = Maybe.Nothing<EditionInfo>();
        }

        /// <summary>
        /// Raises BeforeStopEditing with false, then puts the root's display text back in place of
        /// the hidden text that was open.
        /// </summary>
        public void CancelEditing()
        {
            OnBeforeStopEditing(new BeforeStopEditingEventArgs(false, null));
            StopEditing();
            UpdateTokenText();
        }

        public void SetSelection(int start, int length)
        {
            Editor.SetSelection(start, length);
        }

        /// <summary>
        /// Shows the I-beam only when the pointer is inside this control, within the actual cell of
        /// the nearest character rather than only near it, and inside the edition.
        /// </summary>
        private void UpdateCursor()
        {
            if (ClientRectangle.Contains(PointToClient(Cursor.Position)))
            {
                var point = Editor.PointToClient(Cursor.Position);
                var ch = Editor.GetSidedCharAt(point);
                if (Editor.GetCharRect(ch.Info).Contains(point)
                    && Editor.EditionContains(ch.Info.Index))
                {
                    Cursor = Cursors.IBeam;
                    return;
                }
            }
            Cursor = Cursors.Default;
        }

        private void GlobalHook_MouseMove(object sender, MouseEventArgs e)
        {
            UpdateCursor();
        }

        /// <summary>
        /// While editing, a left click inside the edition places a zero-length caret, or selects
        /// the whole edition on a double click. Any other click commits. When not editing, the
        /// clicked selectable token is highlighted and TokenMouseDown is raised; an unhandled left
        /// click opens that token.
        /// </summary>
        private void ProcessMouseDown(MouseEventArgs e)
        {
            if (!ReadOnly && Root != null && !StickyHighlight)
            {
                var point = Editor.PointToClient(Cursor.Position);
                var ch = Editor.GetSidedCharAt(point);
                var maybeToken = Root.Token.SelectableTokenAt(ch.Info.Index);
                EditionInfo.Do(info =>
                {
                    if (e.Button == MouseButtons.Left)
                    {
                        if (Editor.GetCharRect(ch.Info).Contains(point) && Editor.EditionContains(ch.Info.Index))
                        {
                            if (DoubleClickManager.ReportMouseDown(Cursor.Position))
                            {
                                // Releasing capture stops Editor_MouseMove, which only extends the
                                // selection while captured, from turning the double click into a
                                // drag.
                                Editor.Capture = false;
                                EditionInfo = Maybe.Just(info.SetSelection(info.Edition));
                            }
                            else
                            {
                                // AveragedIndex is the caret position between characters that is
                                // nearest to the click.
                                Editor.EditionInfo = Maybe.Just(info.SetSelection(new Range(ch.AveragedIndex, 0)));
                            }
                            return;
                        }
                    }
                    CommitChanges(false);
                }).ElseDo(() => maybeToken.Do(token =>
                {
                    HighlightedToken = token;
                    var args = new TokenMouseEventArgs(token, e);
                    OnTokenMouseDown(args);
                    if (e.Button == MouseButtons.Left && !args.Handled)
                    {
                        EditToken(token, HorizontalDirection.Right);
                        // Releases the capture taken by this click so the next movement does not
                        // drag a selection across the newly opened token.
                        Editor.Capture = false;
                    }
                }));
            }
        }

        protected void OnTokenMouseDown(TokenMouseEventArgs e)
        {
            TokenMouseDown?.Invoke(this, e);
        }

        private void Editor_MouseDown(object sender, MouseEventArgs e)
        {
            ProcessInput(() => ProcessMouseDown(e));
        }

        /// <summary>
        /// A click on the wrapper outside Editor commits any open edit.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (Root != null)
            {
                ProcessInput(() =>
                {
                    EditionInfo.Do(() => CommitChanges(false));
                });
            }
        }

        private void Editor_MouseLeave(object sender, EventArgs e)
        {
            // Removes the hover highlight unless the highlight is sticky.
            if (!StickyHighlight)
            {
                HighlightedToken = null;
            }
        }

        private void Editor_MouseMove(object sender, MouseEventArgs e)
        {
            if (Root != null)
            {
                var ch = Editor.GetSidedCharAt(Editor.PointToClient(Cursor.Position));
                EditionInfo.Do(info =>
                {
                    if (Editor.Capture)
                    {
                        // While a drag holds capture, the selection keeps its start and its end
                        // follows the pointer, clamped to the edition by ClampToRangeSquare.
                        var range = Range.StartToEnd(info.Selection.Start,
                                                     Editor.ClampToRangeSquare(info.Edition,
                                                                               ch.AveragedIndex));
                        Editor.EditionInfo = Maybe.Just(info.SetSelection(range));
                    }
                }).ElseDo(() =>
                {
                    if (!StickyHighlight)
                    {
                        // When nothing is open, the highlight follows whatever selectable token is
                        // under the pointer, or is cleared.
                        HighlightedToken = Root.Token.SelectableTokenAt(ch.Info.Index).ElseNull();
                    }
                });
            }
        }

        private void UpdateToolTip()
        {
            // Disabled while the highlight is sticky or _DisableTooltip is set.
            tokenToolTip.Disabled = _StickyHighlight || _DisableTooltip;
        }

        private void SetStickyHighlight(bool value)
        {
            if (_StickyHighlight != value)
            {
                _StickyHighlight = value;
                UpdateToolTip();
                // Turning sticky highlight off also clears the highlight it was holding.
                if (!_StickyHighlight)
                {
                    HighlightedToken = null;
                }
            }
        }

        private void Editor_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            if (Editor.Editing)
            {
                // Only while editing, the keys listed in IsInputKey count as input keys, so Tab
                // and the arrows reach KeyDown instead of moving focus. Because KeyCode has the
                // modifiers removed, combinations such as Shift+Tab count as well.
                e.IsInputKey = IsInputKey(e.KeyCode);
            }
        }

        /// <summary>
        /// Runs the normal key handling for a key that was not pressed. valueOverride becomes the
        /// committed value in place of the parsed text.
        /// </summary>
        public void FireKeyDown(Keys key, bool editOnTab, object valueOverride = null)
        {
            HandleKeyDown(new KeyEventArgs(key), editOnTab, valueOverride);
        }

        /// <summary>
        /// The previous setting is restored even if the action throws.
        /// </summary>
        public void WithoutIntellisense(Action action)
        {
            var oldUseIntellisense = UseIntellisense;
            try
            {
                UseIntellisense = false;
                action();
            }
            finally
            {
                UseIntellisense = oldUseIntellisense;
            }
        }

        /// <summary>
        /// Opens the token only long enough for Editor to copy its selected hidden text, then
        /// cancels. Intellisense is off so the popup does not appear during this.
        /// </summary>
        public void Copy(Token token)
        {
            if(Editing)
            {
                throw new InvalidOperationException("Cannot copy token while editing.");
            }

            WithoutIntellisense(() =>
            {
                EditToken(token, HorizontalDirection.Right);
                Editor.Copy();
                CancelEditing();
            });
        }

        /// <summary>
        /// EditToken selects the whole hidden text, so the paste replaces all of it before the
        /// commit. A parse error is thrown to the caller after ParseOrThrow has cancelled the edit.
        /// </summary>
        public void Paste(Token token)
        {
            if (Editing)
            {
                throw new InvalidOperationException("Cannot copy token while editing.");
            }

            WithoutIntellisense(() =>
            {
                EditToken(token, HorizontalDirection.Right);
                Editor.Paste();
                CommitChanges(false);
            });

        }

        /// <summary>
        /// While a token is open, keys edit it or act on the tree through ProcessInput. Otherwise
        /// only Ctrl+Z is handled.
        /// </summary>
        private void HandleKeyDown(KeyEventArgs e, bool editOnTab, object valueOverride = null)
        {
            EditionInfo.Do(info => ProcessInput(() =>
            {
                switch (e.KeyCode)
                {
                    case Keys.Home:
                        // Ctrl+Home jumps to the start of the edition. Plain Home goes to the
                        // start of the line. Shift extends the selection in both cases.
                        if (e.Control)
                        {
                            Editor.ModifySelection(info.Edition.Left, e.Shift);
                            break;
                        }
                        Editor.MoveSelectionToEndHorizontally(HorizontalDirection.Left, e.Shift);
                        break;
                    case Keys.End:
                        if (e.Control)
                        {
                            Editor.ModifySelection(info.Edition.Right, e.Shift);
                            break;
                        }
                        Editor.MoveSelectionToEndHorizontally(HorizontalDirection.Right, e.Shift);
                        break;
                    case Keys.Back:
                        {
                            // Backspace on an empty edition removes the whole token. RemoveToken
                            // stops editing through ModifyToken first.
                            if (string.IsNullOrEmpty(Editor.EditedText))
                            {
                                RemoveToken(EditedToken);
                                break;
                            }
                            Editor.Delete(HorizontalDirection.Left);
                            break;
                        }
                    case Keys.Delete:
                        {
                            if (string.IsNullOrEmpty(Editor.EditedText))
                            {
                                RemoveToken(EditedToken);
                                break;
                            }
                            Editor.Delete(HorizontalDirection.Right);
                            break;
                        }
                    case Keys.Escape:
                        {
                            CancelEditing();
                            break;
                        }
                    case Keys.Tab:
                        {
                            // Commits; when editOnTab is true it then opens the next blank.
                            // Editor_KeyDown always passes true.
                            CommitChanges(editOnTab, valueOverride);
                            break;
                        }
                    case Keys.Return:
                        {
                            if (e.Modifiers == Keys.Shift)
                            {
                                // Shift+Enter inserts a newline followed by enough spaces to reach
                                // the edition's margin: margin 4 gives "\n    ".
                                Editor.Type("\n" + new string(' ', Editor.GetRangeMargin(info.Edition)));
                            }
                            else if (e.Modifiers == Keys.Control)
                            {
                                InsertHorizontally(info, valueOverride);
                            }
                            else
                            {
                                // Plain Enter commits and inserts a vertical neighbour, but only
                                // when the caret is on an edge of the edition. With the caret in
                                // the middle it does nothing.
                                GetInsertDirection(info).Do(dir => CommitAndInsert(info, dir, false, valueOverride));
                            }
                            break;
                        }
                    case Keys.Space:
                        {
                            if (e.Modifiers == Keys.Control)
                            {
                                if(CompletionForm.Visible)
                                {
                                    HideIntellisense();
                                }
                                else
                                {
                                    ShowIntellisense();
                                }
                            }
                            else
                            {
                                // Plain Space tries a horizontal insert. If the insert is not
                                // possible or parsing fails, the space is typed instead.
                                InsertHorizontally(info, valueOverride, " ");
                            }
                            break;
                        }
                    case Keys.Up:
                        {
                            // Alt+Up moves the token backward when its options allow it.
                            if (e.Modifiers == Keys.Alt && EditedToken.Options.HasFlag(TokenOptions.MoveBackward))
                            {
                                MoveToken(MoveDirection.Backward);
                                break;
                            }
                            Editor.MoveSelectionVertically(VerticalDirection.Up, e.Shift);
                            break;
                        }
                    case Keys.Down:
                        {
                            if (e.Modifiers == Keys.Alt)
                            {
                                if (EditedToken.Options.HasFlag(TokenOptions.MoveForward))
                                {
                                    MoveToken(MoveDirection.Forward);
                                }
                                break;
                            }
                            Editor.MoveSelectionVertically(VerticalDirection.Down, e.Shift);
                            break;
                        }
                    case Keys.Left:
                        {
                            if (e.Modifiers == Keys.Alt)
                            {
                                if (EditedToken.Options.HasFlag(TokenOptions.MoveBackward))
                                {
                                    MoveToken(MoveDirection.Backward);
                                }
                                break;
                            }
                            if (e.Modifiers.HasFlag(Keys.Control))
                            {
                                // Match indexes are relative to the edited text, so Edition.Left
                                // is added. Example: edition at 20 holding "foo bar" with the
                                // caret at 25 picks the match at 4 and moves to 24; with the caret
                                // at 24 it moves to 20. With no word start before the caret,
                                // nothing moves.
                                var wordStarts = WordStartRegex.Matches(Editor.EditedText);
                                Match last = null;
                                foreach (Match word in wordStarts)
                                {
                                    if (info.Edition.Left + word.Index < info.Selection.End)
                                        last = word;
                                    else
                                        break;
                                }
                                if (last != null)
                                    Editor.ModifySelection(info.Edition.Left + last.Index, e.Shift);
                                break;
                            }
                            Editor.MoveSelectionHorizontally(HorizontalDirection.Left, e.Shift);
                            break;
                        }
                    case Keys.Right:
                        {
                            if (e.Modifiers == Keys.Alt)
                            {
                                if (EditedToken.Options.HasFlag(TokenOptions.MoveForward))
                                {
                                    MoveToken(MoveDirection.Forward);
                                }
                                break;
                            }
                            if (e.Modifiers.HasFlag(Keys.Control))
                            {
                                // Searches Code from the caret to the edition's end. A match
                                // exactly at the caret is skipped in favour of the next one. With
                                // no further match, the caret goes to the edition's end: "foo bar"
                                // at 20 moves the caret from 20 to 24, and from 24 to 27.
                                var match = WordStartRegex.Match(Editor.Code, info.Selection.End, info.Edition.End - info.Selection.End);
                                if (match != null)
                                {
                                    var next = match.Success && match.Index == info.Selection.End ? match.NextMatch() : match;
                                    if (next != null && next.Success)
                                        Editor.ModifySelection(next.Index, e.Shift);
                                    else
                                        Editor.ModifySelection(info.Edition.End, e.Shift);
                                }
                                break;
                            }
                            Editor.MoveSelectionHorizontally(HorizontalDirection.Right, e.Shift);
                            break;
                        }
                    case Keys.F1:
                        {
                            // Passes the token's help object to HelpNeeded. If a handler handles
                            // it and nothing has been typed, the token is closed.
                            Maybe.WhenNotNull(EditedToken.GetHelpObject()).Do(helpObject =>
                            {
                                var args = new TokenHelpNeededEventArgs(helpObject);
                                HelpNeeded?.Invoke(this, args);
                                if (args.Handled)
                                {
                                    if (!EditionsHaveBeenMade())
                                    {
                                        CancelEditing();
                                    }
                                }
                            });
                            break;
                        }
                    case Keys.X:
                        {
                            // Cut, copy and paste act only when Control is the sole modifier.
                            if (e.Modifiers != Keys.Control)
                                break;
                            Editor.Cut();
                            break;
                        }
                    case Keys.C:
                        {
                            if (e.Modifiers != Keys.Control)
                                break;
                            Editor.Copy();
                            break;
                        }
                    case Keys.V:
                        {
                            if (e.Modifiers != Keys.Control)
                                break;
                            Editor.Paste();
                            break;
                        }
                }
            })).ElseDo(() =>
            {
                if (IsEditable)
                {
                    ProcessInput(() =>
                    {
                        // Reads the current ModifierKeys, not the event's modifiers. It only runs
                        // when IsEditable is true, so Undo's beep is not reached through this
                        // path.
                        if (e.KeyCode == Keys.Z && ModifierKeys == Keys.Control)
                        {
                            Undo();
                        }
                    });
                }
            });
        }

        private void InsertHorizontally(EditionInfo editionInfo, object valueOverride, string insertOnParseError = null)
        {
            // Inserts only when the caret is on an edge and the token allows a horizontal insert
            // on that side; otherwise the fallback text, if any, is typed. The same text goes to
            // CommitAndInsert so a parse failure types it too.
            Maybe.If(GetInsertDirection(editionInfo), dir => EditedToken.Options.HasFlag(dir == MoveDirection.Backward ? TokenOptions.InsertHorizBefore : TokenOptions.InsertHorizAfter)).Do(dir =>
                CommitAndInsert(editionInfo, dir, true, valueOverride, insertOnParseError)).ElseDo(() =>
                {
                    if (insertOnParseError != null)
                    {
                        Editor.Type(insertOnParseError);
                    }
                });
        }
        /// <summary>
        /// The caret at the left edge means Backward and at the right edge means Forward. In an
        /// empty edition both edges are equal, so Backward is chosen.
        /// </summary>
        private static IMaybe<MoveDirection> GetInsertDirection(EditionInfo info)
        {
            if (info.Selection.End == info.Edition.Left)
            {
                return Maybe.Just(MoveDirection.Backward);
            }
            if (info.Selection.End == info.Edition.Right)
            {
                return Maybe.Just(MoveDirection.Forward);
            }
            return Maybe.Nothing<MoveDirection>();
        }

        private Token InsertToken(MoveDirection insertDirection, bool horizontal, Token token)
        {
            return insertDirection == MoveDirection.Backward ?
                InsertBefore(token, horizontal) :
                InsertAfter(token, horizontal);
        }

        private void MoveToken(MoveDirection direction)
        {
            var token = EditedToken;
            // The selection relative to the edition and the unsaved text are captured before
            // ModifyToken stops editing. Example: edition at 40 with selection 43..45 gives 3..5.
            var selectionInEdition = Selection.Value - Edition.Value.Left;
            var editionText = EditionInfo.Value.Edition.Substring(Editor.Code);
            var tokenPath = EditedToken.Path;
            Token tokenToEdit = null;

            ModifyToken(() =>
            {
                token.Move(direction);
                // After the move, the token at the old path is used as the anchor, and its
                // previous or next similar token is the one that moved. Failure throws, and
                // ProcessInput reports it.
                var newToken = Root.FromPath(tokenPath)
                    .ElseThrow(() => new Exception("Could not find replacement token."));
                tokenToEdit =
                    (direction == MoveDirection.Backward ?
                        newToken.GetPrevSimilar(token) :
                        newToken.GetNextSimilar(token))
                    .ElseThrow(() => new Exception("Could not find moved token."));
            });

            EditToken(tokenToEdit, HorizontalDirection.Right);
            // EditToken selects all of the hidden text, so typing replaces it with the unsaved
            // text, and then the relative selection is put back.
            Editor.Type(editionText);
            Editor.Select(selectionInEdition);
        }

        private void Editor_KeyDown(object sender, KeyEventArgs e)
        {
            HandleKeyDown(e, true);
        }

        /// <summary>
        /// Typed characters reach the edition only while a token is open.
        /// </summary>
        internal void HandleKeyPress(KeyPressEventArgs e)
        {
            EditionInfo.Do(info =>
            {
                // Enter, Tab, Backspace and Space are left out here because HandleKeyDown already
                // acts on them. Control combinations are handled as shortcuts; Control with Alt is
                // AltGr, which types a character.
                if ((!ModifierKeys.HasFlag(Keys.Control) || ModifierKeys.HasFlag(Keys.Alt)) &&
                    e.KeyChar != '\r' &&
                    e.KeyChar != '\t' &&
                    e.KeyChar != '\b' &&
                    e.KeyChar != ' ')
                {
                    Editor.Type(e.KeyChar.ToString());
                }
            });
        }

        private void Editor_KeyPress(object sender, KeyPressEventArgs e)
        {
            HandleKeyPress(e);
        }

        private static string TokenText(Token token)
        {
            // Joins the text of every leaf, depth first, into one string.
            return token.Switch(
                text => (string)text,
                children => String.Join("", children.SelectLazy(TokenText)));
        }

        private void UpdateTokenText()
        {
            // Skipped while frozen; Freeze_Empty repeats this call once the last request is
            // released.
            if (Freeze.IsEmpty)
            {
                if(Root != null)
                    Editor.Code = Root.Token.Text;
                else
                    Editor.Code = ColoredString.Empty;
            }
        }

        /// <summary>
        /// Moves the content-changed subscription to the new root, redraws, and drops the undo
        /// value because it belongs to the old tree.
        /// </summary>
        private void SetRoot(Token.TokenRoot value)
        {
            if (_Root != value)
            {
                if (_Root != null)
                {
                    _Root.TokenContentChanged -= _Root_TokenContentChanged;
                }

                _Root = value;

                if (_Root != null)
                {
                    _Root.TokenContentChanged += _Root_TokenContentChanged;
                }

                UpdateTokenText();
                UndoValue = null;
            }
        }

        private void _Root_TokenContentChanged(object sender, TokenEventArgs e)
        {
            UpdateTokenText();
        }

        /// <summary>
        /// Builds the child controls. The tooltip's Editor references are left null here and filled
        /// in by the constructor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.Editor = new LambdaGUI.Edition.TokenEditorControl();
            this.tokenToolTip = new LambdaGUI.Edition.TokenToolTip(this.components);
            this.scrollControl = new System.Windows.Forms.Panel();
            this.SuspendLayout();
            // Editor
            this.Editor.AutoScroll = true;
            this.Editor.AutoScrollMinSize = new System.Drawing.Size(10, 0);
            this.Editor.BackColor = System.Drawing.Color.FromArgb(31, 31, 31);
            this.Editor.EditionColor = System.Drawing.Color.FromArgb(15, 15, 15);
            this.Editor.Font = new System.Drawing.Font("Consolas", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Editor.ForeColor = System.Drawing.Color.FromArgb(250, 250, 250);
            this.Editor.HighlightColor = System.Drawing.Color.FromArgb(50, 45, 40);
            this.Editor.LineSpacing = 0;
            this.Editor.Location = new System.Drawing.Point(0, 0);
            this.Editor.Name = "Editor";
            this.Editor.Palette = new System.Drawing.Color[] {
        System.Drawing.Color.Black};
            this.Editor.SelectionColor = System.Drawing.SystemColors.HotTrack;
            this.Editor.InactiveSelectionColor = System.Drawing.SystemColors.HotTrack;
            this.Editor.Size = new System.Drawing.Size(351, 19);
            this.Editor.TabIndex = 0;
            this.Editor.TabStop = false;
            // tokenToolTip
            this.tokenToolTip.Editor = null;
            this.tokenToolTip.EditorControl = null;
            // scrollControl
            this.scrollControl.BackColor = System.Drawing.Color.Red;
            this.scrollControl.Location = new System.Drawing.Point(0, 0);
            this.scrollControl.Margin = new System.Windows.Forms.Padding(0);
            this.scrollControl.Name = "scrollControl";
            this.scrollControl.Size = new System.Drawing.Size(16, 16);
            this.scrollControl.TabIndex = 1;
            // TokenEditor
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ActiveCaption;
            this.Controls.Add(this.Editor);
            this.Controls.Add(this.scrollControl);
            this.Name = "TokenEditor";
            this.Size = new System.Drawing.Size(638, 282);
            this.ResumeLayout(false);

        }

        /// <summary>
        /// One scroll step is one character cell, and the marker panel is one cell in size.
        /// </summary>
        private void UpdateScroll()
        {
            VerticalScroll.SmallChange = Editor.FontSize.Height;
            HorizontalScroll.SmallChange = Editor.FontSize.Width;

            scrollControl.Size = Editor.FontSize;
        }
        private void Editor_FontChanged(object sender, EventArgs e)
        {
            UpdateScroll();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // Example: a Delta of 120 with 3 lines per notch and a scroll delta of 120 gives 3
            // lines. Positive deltas scroll up by lines times the cell height, clamped to the
            // scroll range.
            var lines = e.Delta * SystemInformation.MouseWheelScrollLines / SystemInformation.MouseWheelScrollDelta;

            AutoScrollPosition = new Point(HorizontalScroll.Value,
                (VerticalScroll.Value - lines * Editor.FontSize.Height).Clamp(VerticalScroll.Minimum, VerticalScroll.Maximum));
        }

        /// <summary>
        /// Checks bare key codes. Callers pass KeyCode, so modifier keys do not change the result.
        /// </summary>
        public bool IsInputKey(Keys keyData)
        {
            switch (keyData)
            {
                case Keys.Back:
                case Keys.Tab:
                case Keys.Return:
                case Keys.Escape:
                case Keys.Space:
                case Keys.End:
                case Keys.Home:
                case Keys.Left:
                case Keys.Up:
                case Keys.Right:
                case Keys.Down:
                case Keys.Delete:
                case Keys.F1:
                    return true;
            }
            return false;
        }

        protected override Point ScrollToControl(Control activeControl)
        {
            // Returning the current position keeps the scroll offset unchanged when WinForms asks
            // where to scroll for a control.
            return AutoScrollPosition;
        }

        public void MakeLineVisible(int line)
        {
            scrollControl.Location = new Point(0, line * Editor.FontSize.Height - VerticalScroll.Value);
            ScrollControlIntoView(scrollControl);
        }

        public void Type(string value)
        {
            Editor.Type(value);
        }

        public void SetEditedText(string value, FixSelectionMode selectionMode)
        {
            Editor.SetEditedText(value, selectionMode);
        }

        public Rectangle GetLineRect(int line)
        {
            // Converts through screen coordinates so the rectangle is in this control's client
            // space.
            return RectangleToClient(Editor.RectangleToScreen(Editor.GetLineRect(line)));
        }

        protected override void Dispose(bool disposing)
        {
            // Only runs on an explicit Dispose: the designer components are disposed, then the
            // hook, subscriptions, popup and root handler are released.
            if (disposing && (components != null))
            {
                components.Dispose();
                DoDispose();
            }
            base.Dispose(disposing);
        }
    }
}
