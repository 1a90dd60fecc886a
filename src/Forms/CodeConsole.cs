using System;
using System.Drawing;
using System.Windows.Forms;
using LambdaGUI.Utils;
using TreeLanguage.Core;
using TreeLanguage.Parsing;

namespace LambdaGUI.Forms
{
    public class LineEnteredEventArgs : EventArgs
    {
        public string Text { get; }

        /// <summary>
        /// Entered with Shift (or as debug): the run starts paused.
        /// </summary>
        public bool Shift { get; }

        public LineEnteredEventArgs(string text, bool shift) => (Text, Shift) = (text, shift);
    }

    /// <summary>
    /// A console: output lines above, the line being typed at the end of the same text box. The
    /// typed code is highlighted and gets the suggestions of CodeEditionHelper (globals of
    /// CodeContainer's environment). Enter hands the line on through LineEntered.
    /// </summary>
    public class CodeConsole : UserControl
    {
        /// <summary>
        /// Routes the keys to the console before the suggestion helper sees them.
        /// </summary>
        private class InputBox : RichTextBox
        {
            public CodeConsole Console;

            protected override void OnKeyDown(KeyEventArgs e)
            {
                if (!Console.HandleKeyDown(e))
                    base.OnKeyDown(e);
            }

            protected override void OnKeyPress(KeyPressEventArgs e)
            {
                if (Console.ReadOnly)
                    e.Handled = true;
                else if (SelectionStart < Console.InputStart)
                    Select(TextLength, 0);
                else if (SelectionStart == Console.InputStart)
                    // A click past the end of the output's last line leaves Mono's caret behind that line's break, at
                    // the typed line's index but in the output line: selecting the index again puts it in the typed line.
                    Select(SelectionStart, SelectionLength);
                base.OnKeyPress(e);
            }
        }

        private readonly InputBox Box;
        private readonly ListBox SuggestionList;
        private readonly LambdaHighlighter Highlighter;
        private readonly CodeEditionHelper Helper;

        /// <summary>
        /// Where the typed line starts: everything before it is output.
        /// </summary>
        private int InputStart;

        public event EventHandler<LineEnteredEventArgs> LineEntered;

        public CodeConsole()
        {
            Box = new InputBox { Console = this, Dock = DockStyle.Fill, AcceptsTab = true, BorderStyle = BorderStyle.None, HideSelection = false };
            SuggestionList = new ListBox { Height = 140, Width = 260, TabStop = false, DisplayMember = "Name" };
            SuggestionList.LocationChanged += (s, e) => KeepListInside();
            SuggestionList.VisibleChanged += (s, e) => KeepListInside();
            Controls.Add(SuggestionList);
            Controls.Add(Box);
            Highlighter = new LambdaHighlighter(Box);
            Helper = new CodeEditionHelper(Box, SuggestionList, new ToolTip(), Highlighter, CreateParser(), null);
        }

        /// <summary>
        /// The helper parses the whole text of the box: the output part is blanked out (same
        /// length, so positions still match) and only the typed line is parsed.
        /// </summary>
        private CustomParser CreateParser()
        {
            return new CustomParser(text => Parser.ParseConsoleTerm(
                new string(' ', Math.Min(InputStart, text.Length)) + text.Substring(Math.Min(InputStart, text.Length))));
        }

        public EnvironmentManager CodeContainer
        {
            get => Helper.EnvironmentManager;
            set => Helper.EnvironmentManager = value;
        }

        public bool ReadOnly { get; set; }

        /// <summary>
        /// All the text; setting it makes it output and starts an empty line.
        /// </summary>
        public override string Text
        {
            get => Box.Text;
            set
            {
                Highlighter.Change(() => Box.Text = value ?? "");
                SetInputStart(Box.TextLength);
            }
        }

        /// <summary>
        /// Removes the output, keeping the line being typed.
        /// </summary>
        public void Clear() => Replace(0, InputStart, "", Box.ForeColor);

        public void AddText(string text, Color color) => Replace(InputStart, 0, text, color);

        /// <summary>
        /// Adds the text as a line of its own, starting a new line first if the output does not end
        /// with one.
        /// </summary>
        public void AddLine(string text, Color color)
        {
            var newLine = InputStart > 0 && Box.Text[InputStart - 1] != '\n';
            AddText((newLine ? "\n" : "") + text + "\n", color);
        }

        /// <summary>
        /// Enters the typed line as if Enter were pressed, debug standing for Shift.
        /// </summary>
        public void EnterCurrentText(bool debug)
        {
            if (!ReadOnly)
                EnterLine(debug);
        }

        private void EnterLine(bool shift)
        {
            var text = Box.Text.Substring(InputStart);
            SuggestionList.Visible = false;
            Replace(Box.TextLength, 0, "\n", Box.ForeColor);
            SetInputStart(Box.TextLength);
            LineEntered?.Invoke(this, new LineEnteredEventArgs(text, shift));
        }

        /// <summary>
        /// Replaces a part of the output (or inserts at the start of the typed line) in a colour,
        /// keeping the caret where it was in the typed line.
        /// </summary>
        private void Replace(int start, int length, string text, Color color)
        {
            Highlighter.Change(() =>
            {
                var caret = Box.SelectionStart - InputStart;
                var oldLength = Box.TextLength;
                Box.Select(start, length);
                Box.SelectionColor = color;
                Box.SelectedText = text.Replace("\r\n", "\n");
                if (start <= InputStart)
                    SetInputStart(InputStart + Box.TextLength - oldLength);
                Box.Select(caret >= 0 ? InputStart + caret : Box.TextLength, 0);
                Box.ScrollToCaret();
            });
        }

        private void SetInputStart(int value)
        {
            InputStart = value;
            Highlighter.Start = value;
        }

        /// <summary>
        /// Enter (the helper's own when its list is open) enters the line; keys that would change
        /// the output, or anything while read-only, are swallowed. True when the key is handled.
        /// </summary>
        private bool HandleKeyDown(KeyEventArgs e)
        {
            var inOutput = Box.SelectionStart < InputStart;
            bool handled;
            switch (e.KeyCode)
            {
                case Keys.Return:
                    handled = !SuggestionList.Visible;
                    if (handled && !ReadOnly)
                        EnterLine(e.Shift);
                    break;
                case Keys.Back:
                    handled = ReadOnly || inOutput || Box.SelectionStart == InputStart && Box.SelectionLength == 0;
                    break;
                case Keys.Delete:
                    handled = ReadOnly || inOutput;
                    break;
                case Keys.X:
                case Keys.V:
                    handled = e.Control && (ReadOnly || inOutput);
                    break;
                default:
                    handled = false;
                    break;
            }
            if (handled)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
            return handled;
        }

        /// <summary>
        /// The helper puts its list below the typed word; where that leaves the console, it goes
        /// above the word instead.
        /// </summary>
        private void KeepListInside()
        {
            if (SuggestionList.Visible && SuggestionList.Bottom > ClientSize.Height)
                SuggestionList.Top = Math.Max(0, SuggestionList.Top - Box.Font.Height - SuggestionList.Height);
            SuggestionList.BringToFront();
        }
    }
}
