/*
 * Adds code completion, argument hints and auto-indent to a RichTextBox that edits lambda-language
 * code. Each selection change reported by the highlighter, and each Ctrl+Space, runs Suggest.
 * Suggest parses the text with a placeholder inserted at the caret and then does one of two
 * things: it fills the ListBox with matching global names (the tooltip shows each name's type and
 * documentation), or it shows the name and type of the function parameter at the caret. Key
 * presses go to list navigation while the list is visible, and to Escape, Ctrl+Space and Return
 * handling otherwise. The cached type environment follows the environment manager's SetChanged
 * event.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using TreeLanguage.Core;
using TreeLanguage.Parsing;
using Utilities;
using WeifenLuo.WinFormsUI.Docking;
using TreeLanguage.Core.TypeChecking;
using System.Windows.Forms;

namespace LambdaGUI.Utils
{
    public class CodeEditionHelper
    {
        /// <summary>
        /// Win32 redraw message: wParam 0 stops repainting the control, 1 resumes it.
        /// </summary>
        private const int WM_SETREDRAW = 11;

        /// <summary>
        /// Span and text of the partial name before the caret, set by Suggest and read by
        /// AutoComplete as the range to replace.
        /// </summary>
        private Token VariableToken;
        private EnvironmentManager _EnvironmentManager;
        /// <summary>
        /// Cached Environment of the current manager; null when there is no manager, in which case
        /// Suggest only hides the list and tooltip.
        /// </summary>
        private ITypeEnvironment _CodeEnvironment;

        public readonly RichTextBox RichTextBox;
        public readonly ListBox ListBox;
        public readonly ToolTip ToolTip;
        public readonly LambdaHighlighter Highlighter;
        public readonly CustomParser _Parser;

        [DllImport("user32", CharSet = CharSet.Auto)]
        private static extern nint SendMessage(nint hWnd, int msg, int wParam, nint lParam);
        
        /// <summary>
        /// The setter goes through SetEnvironmentManager so the SetChanged subscription moves along
        /// with the value.
        /// </summary>
        public EnvironmentManager EnvironmentManager
        {
            get
            {
                return _EnvironmentManager;
            }
            set
            {
                SetEnvironmentManager(value);
            }
        }

        public CodeEditionHelper(RichTextBox richTextBox, ListBox listBox, ToolTip toolTip, LambdaHighlighter textHighlighter, CustomParser parser, Form mainForm)
        {
            RichTextBox = richTextBox;
            ListBox = listBox;
            ToolTip = toolTip;
            Highlighter = textHighlighter;
            _Parser = parser;

            // Suggest(1) here means typing alone needs at least one real character before
            // candidates are listed.
            Highlighter.SafeSelectionChanged += Highlighter_SafeSelectionChanged;

            RichTextBox.KeyDown += richTextBox_KeyDown;

            ListBox.Font = LambdaHighlighter.Font;
            ListBox.ForeColor = Color.White;
            // The list background is the highlighter background lightened by 12 per channel, e.g.
            // (30,30,30) becomes (42,42,42).
            ListBox.BackColor = Color.FromArgb(LambdaHighlighter.BackColor.R + 12, LambdaHighlighter.BackColor.G + 12, LambdaHighlighter.BackColor.B + 12);
            ListBox.Visible = false;
            ListBox.SelectedIndexChanged += (s, e) => { UpdateTooltip(); };
            ListBox.MouseDoubleClick += listBox_MouseDoubleClick;

            richTextBox.DetectUrls = false;

            // The form is optional; when given, deactivating it disables the tooltip.
            if(mainForm != null)
                mainForm.Deactivate += MainForm_Deactivate;
        }

        private void SetEnvironmentManager(EnvironmentManager value)
        {
            // Reassigning the same manager does nothing, so the handler is never attached twice.
            if (_EnvironmentManager != value)
            {
                if (_EnvironmentManager != null)
                    _EnvironmentManager.SetChanged -= EnvironmentManager_SetChanged;

                _EnvironmentManager = value;

                if (_EnvironmentManager != null)
                    _EnvironmentManager.SetChanged += EnvironmentManager_SetChanged;

                UpdateCodeEnvironment();
            }
        }

        private void EnvironmentManager_SetChanged(object sender, ISetChangedEventArgs e)
            => UpdateCodeEnvironment();

        private void UpdateCodeEnvironment()
        {
            if (_EnvironmentManager != null)
                _CodeEnvironment = _EnvironmentManager.Environment;
            else
                _CodeEnvironment = null;
        }

        private void MainForm_Deactivate(object sender, EventArgs e)
            => ToolTip.Active = false;

        private void HideAll()
        {
            ListBox.Visible = false;
            ToolTip.Active = false;
        }

        /// <summary>
        /// Maps the parse node at the caret to the node that holds the name: Variable and Operator
        /// tokens are that node themselves, while LocalVar and GlobalVar tokens sit beneath it, so
        /// their parent is returned. The root node yields Nothing.
        /// </summary>
        private static IMaybe<ParseNode> GetVariableNode(ParseNode node)
        {
            var type = node.Token.Type;
            if (node.Parent == null)
                return Maybe.Nothing<ParseNode>();
            else if (type is TokenType.Variable or TokenType.Operator)
                return node.Just();
            else if (type is TokenType.LocalVar or TokenType.GlobalVar)
                return node.Parent.Just();
            else
                return Maybe.Nothing<ParseNode>();
        }

        private void Suggest(int minVariableLength)
        {
            // Proceeds only with an environment, no selected text, and a caret at the end of the
            // text or before whitespace or ')'; when any check before the name-length test fails,
            // the list and tooltip are hidden.
            Maybe.WhenNotNull(_CodeEnvironment)
                .If(RichTextBox.SelectionLength == 0)
                .If(RichTextBox.Text.Length == RichTextBox.SelectionStart
                    || char.IsWhiteSpace(RichTextBox.Text[RichTextBox.SelectionStart])
                    || RichTextBox.Text[RichTextBox.SelectionStart] == ')')
                .And(codeEnvironment =>
                    ErrorMonad.Try(() => _Parser.Parse(RichTextBox.Text.Insert(RichTextBox.SelectionStart, "_")))
                        .ToMaybe()
                        .And(tree => tree.NodeAt(RichTextBox.SelectionStart)
                            .And(node => GetVariableNode(node))
                            .If(node => node.Parent.Token.Type == TokenType.Var)
                            .Select(node => (node, node.FullText()))
                            .And(nodeInfo => Maybe.WhenTrue(nodeInfo.Item2.Length > minVariableLength)
                                .Select(() =>
                                {
                                    // FullText includes the placeholder, hence the length test and
                                    // dropping one character. Example: "map fo" with the caret at
                                    // 6 parses as "map fo_", giving node text "fo_" (length 3 > 1)
                                    // and token text "fo". If the name is too short, argument help
                                    // is tried instead.
                                    VariableToken = new Token(nodeInfo.node.Token.StartPos, nodeInfo.node.Token.EndPos - 1)
                                    {
                                        Text = nodeInfo.Item2.Substring(0, nodeInfo.Item2.Length - 1)
                                    };

                                    // Case-insensitive prefix match against every name in scope.
                                    var candidates = codeEnvironment.ToScope()
                                        .Where(item =>
                                            item.Name.StartsWith(VariableToken.Text, StringComparison.OrdinalIgnoreCase))
                                        .ToList();

                                    return Maybe.WhenTrue(candidates.Count > 0)
                                        .Do(() =>
                                        {
                                            // Zip stops at the shorter string, so the score counts
                                            // characters of the typed prefix that differ in case.
                                            // Typed "Fo": "Fold" scores 0 and "foo" scores 1, so
                                            // Fold comes first; ties sort by name.
                                            candidates = candidates
                                                .OrderBy(item =>
                                                    item.Name.Zip(VariableToken.Text, (l, r) => l == r ? 0 : 1)
                                                    .Sum())
                                                .ThenBy(item => item.Name)
                                                .ToList();

                                            ListBox.DataSource = candidates;

                                            var location = RichTextBox.GetPositionFromCharIndex(VariableToken.StartPos);

                                            // Places the list one font line below the token start,
                                            // offset by the text box position and margins.
                                            ListBox.Location =
                                                location
                                                + new Size(
                                                    RichTextBox.Left + RichTextBox.Margin.Left,
                                                    RichTextBox.Font.Height + RichTextBox.Top + RichTextBox.Margin.Top);
                                            // The tooltip is enabled with the list so
                                            // UpdateTooltip can describe the selected candidate.
                                            ToolTip.Active = true;
                                            ListBox.Visible = true;
                                            UpdateTooltip();
                                        });
                                })
                                .Else(() => ShowArgumentHelp(codeEnvironment.ToScope(), nodeInfo.node).ToVoid()))))
                .ElseDo(HideAll);
        }

        /// <summary>
        /// Walks up from the name node: its grandparent must be a FuncArgs term of a FuncInvok,
        /// whose first FuncArgs child names the function. The position of the caret's term among
        /// those terms is the 1-based argument index, checked against the function's parameter
        /// count.
        /// </summary>
        private IMaybe ShowArgumentHelp(IScope<LambdaEnvironment.GlobalItem> codeEnvironment, ParseNode variableNameNode)
        {
            return variableNameNode.Parent.Parent
                .WhenNotNull()
                .If(term => term.Token.Type == TokenType.FuncArgs)
                .And(term => term.Parent.WhenNotNull())
                .If(invocation => invocation.Token.Type == TokenType.FuncInvok)
                .Select(invocation => invocation.Children(TokenType.FuncArgs)
                    .ToList())
                .If(terms => terms.Count > 1)
                .And(terms =>
                    terms[0].Nodes.WhenFirst()
                        .If(varNode => varNode.Token.Type == TokenType.Var)
                        .And(varNode => varNode.Nodes.WhenFirst())
                        .If(varName => varName.Token.Type is TokenType.Variable or TokenType.Operator)
                        .And(varName => codeEnvironment.TryGetValue(varName.FullText()))
                        .And(globalItem => globalItem.Type.Independize()
                            .WhenFunction(Substitutions.Empty))
                        .And(function =>
                            Maybe.WhenInRange(terms.IndexOf(variableNameNode.Parent.Parent), 1, function.Parameters.Members.Count)
                                .Do(index =>
                                {
                                    // Names are made distinct using the environment's extra info,
                                    // then indexed with index - 1 because term 0 is the function.
                                    var parameterName = function.Parameters.GetDistinctNames(
                                            _CodeEnvironment.ExtraInfo,
                                            NameFixing.NoFix)[index - 1];
                                    var parameterType = function.Parameters.Members[index - 1].ToString();
                                    var helpString = parameterName + " :: " + parameterType;

                                    var location = RichTextBox.GetPositionFromCharIndex(RichTextBox.SelectionStart);
                                    ToolTip.Active = true;
                                    ListBox.Visible = false;
                                    // Hiding first makes the hint reappear at the new caret
                                    // position, not at any earlier tooltip location.
                                    ToolTip.Hide(RichTextBox);
                                    ToolTip.Show(helpString, RichTextBox, location + new Size(0, RichTextBox.Font.Height + 3));
                                })));
        }

        private void Highlighter_SafeSelectionChanged(object sender, EventArgs e)
        {
            Suggest(1);
        }

        /// <summary>
        /// Shows the selected candidate's type, plus its documentation on a new line when present,
        /// to the right of the list and level with the selected row.
        /// </summary>
        private void UpdateTooltip()
        {
            if (ListBox.Visible)
            {
                Maybe.WhenAs<INamedPair<LambdaEnvironment.GlobalItem>>(ListBox.SelectedItem)
                    .Do(item =>
                    {
                        var helpText =
                                item.Value.Type.ContainedType.ToString()
                                + item.Value.Type.Attributes.GetOrNothing<DocumentationAttribute>()
                                .Select(doc => Environment.NewLine + doc.Value)
                                .Else("");
                        var itemRect = ListBox.GetItemRectangle(ListBox.SelectedIndex);

                        ToolTip.Hide(ListBox);
                        ToolTip.Show(
                            helpText,
                            ListBox,
                            ListBox.Width + ListBox.Margin.Left + ListBox.Margin.Right,
                            itemRect.Top);
                    });
            }
        }

        private void LockRichTextBox()
        {
            SendMessage(RichTextBox.Handle, WM_SETREDRAW, 0, IntPtr.Zero);
        }

        private void UnlockRichTextBox()
        {
            SendMessage(RichTextBox.Handle, WM_SETREDRAW, 1, IntPtr.Zero);
        }

        /// <summary>
        /// Replaces the typed prefix with the chosen full name, with repainting suspended so the
        /// replacement and hiding happen without intermediate redraws.
        /// </summary>
        private void AutoComplete(INamedPair<LambdaEnvironment.GlobalItem> item)
        {
            LockRichTextBox();

            RichTextBox.Select(VariableToken.StartPos, VariableToken.Length);
            RichTextBox.SelectedText = item.Name;

            HideAll();
            UnlockRichTextBox();
        }

        private void listBox_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            // Clicks outside any item give NoMatches and are ignored.
            var index = ListBox.IndexFromPoint(e.Location);
            if (index != ListBox.NoMatches)
                AutoComplete((INamedPair<LambdaEnvironment.GlobalItem>)ListBox.Items[index]);
        }

        /// <summary>
        /// While the list is visible: Escape hides, Tab or Return accept the selected item, and Up
        /// and Down move within bounds. Other keys return null and reach the text box normally.
        /// </summary>
        private Action GetSuggestionKeyAction(KeyEventArgs e) =>
            e.KeyCode switch
            {
                Keys.Escape =>
                    () => HideAll(),

                Keys.Tab or Keys.Return =>
                    () => Maybe.WhenAs<INamedPair<LambdaEnvironment.GlobalItem>>(ListBox.SelectedItem)
                        .Do(AutoComplete),

                Keys.Up =>
                    () =>
                    {
                        if (ListBox.SelectedIndex > 0)
                            ListBox.SelectedIndex--;
                    },

                Keys.Down =>
                    () =>
                    {
                        if (ListBox.SelectedIndex < ListBox.Items.Count - 1)
                            ListBox.SelectedIndex++;
                    },

                _ =>
                    null
            };

        /// <summary>
        /// While the list is hidden: Escape hides the tooltip, Ctrl+Space forces a suggestion, and
        /// Return auto-indents. Other keys return null.
        /// </summary>
        private Action GetKeyAction(KeyEventArgs e)
        {
            switch(e.KeyCode)
            {
                case Keys.Escape:
                    return () => HideAll();

                case Keys.Space:
                    // Minimum length 0 lets the bare placeholder pass, so an empty prefix lists
                    // every name in scope.
                    if (e.Control)
                        return () => Suggest(0);
                    break;

                case Keys.Return:
                    if(RichTextBox.SelectionLength == 0)
                    {
                        var line = RichTextBox.GetLineFromCharIndex(RichTextBox.SelectionStart);

                        // The action reads Lines[line], so it is only produced when that index
                        // exists; otherwise Return gets the default handling.
                        if(line < RichTextBox.Lines.Length)
                        {
                            return () =>
                            {
                                // Only leading tabs count, e.g. "\t\tx" makes the new line start
                                // with two tabs.
                                var leftTabs = RichTextBox.Lines[line]
                                    .TakeWhile(c => c == '\t')
                                    .Count();

                                RichTextBox.SelectedText = Environment.NewLine + new string('\t', leftTabs);
                            };
                        }
                    }
                    break;
            }

            return null;
        }

        private void richTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // The list's visibility decides which key map applies.
            var action = ListBox.Visible
                ? GetSuggestionKeyAction(e)
                : GetKeyAction(e);

            action.WhenNotNull()
                .Do(keyAction =>
                {
                    // Suppressing the key stops the RichTextBox from also acting on it, e.g.
                    // inserting a second newline or a tab.
                    e.SuppressKeyPress = true;
                    e.Handled = true;
                    keyAction();
                });
        }
    }
}
