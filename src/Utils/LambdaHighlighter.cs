using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using LambdaGUI.LambdaTokens;

namespace LambdaGUI.Utils
{
    /// <summary>
    /// Colours the code typed in a RichTextBox (from Start to the end of its text) on every change,
    /// on a dark background. Its own recolouring moves the selection; SafeSelectionChanged reports
    /// only the other selection changes (the user's).
    /// </summary>
    public class LambdaHighlighter
    {
        public enum ColorIndex
        {
            Default,
            Keyword,
            Global,
            Number,
            String,
            Placeholder,
            Operator
        }

        /// <summary>
        /// One named group per ColorIndex after Default; a global is tried before an operator.
        /// </summary>
        private static readonly Regex TokenRegex = new Regex(
            @"(?<String>""(\\.|[^""\\])*""?)|(?<Global>@[\w.]*)|(?<Placeholder>\[\w*\]?)|(?<Number>\b\d+(\.\d+)?\b)"
            + @"|(?<Keyword>\b(if|list|type|true|false|not|and|or|function|struct|extract|do|as|return|invoke)\b)"
            + @"|(?<Operator>[-+*/%<>=!^]+)");

        private static readonly LambdaColor[] Roles =
        {
            LambdaColor.Default, LambdaColor.Keyword, LambdaColor.GlobalVariable, LambdaColor.Number,
            LambdaColor.String, LambdaColor.Placeholder, LambdaColor.Operator
        };

        private static readonly Color[] Colors =
        {
            Color.FromArgb(220, 220, 220), Color.FromArgb(86, 156, 214), Color.FromArgb(197, 134, 192),
            Color.FromArgb(181, 206, 168), Color.FromArgb(206, 145, 120), Color.FromArgb(150, 150, 150),
            Color.FromArgb(215, 186, 125)
        };

        public static Font Font { get; } = new Font(FontFamily.GenericMonospace, 10f);

        /// <summary>
        /// Dark, each component at most 243: lists drawn on it add 12 and use white text.
        /// </summary>
        public static Color BackColor { get; } = Color.FromArgb(32, 32, 32);

        public static Color ForeColor => Colors[0];

        /// <summary>
        /// The role of the colour in the theme (LambdaColors).
        /// </summary>
        public static LambdaColor GetColor(ColorIndex index) => Roles[(int)index];

        public readonly RichTextBox RichTextBox;

        private int Changing;

        public int Start { get; set; }

        public event EventHandler SafeSelectionChanged;

        public LambdaHighlighter(RichTextBox richTextBox)
        {
            RichTextBox = richTextBox;
            RichTextBox.Font = Font;
            RichTextBox.BackColor = BackColor;
            RichTextBox.ForeColor = ForeColor;
            RichTextBox.TextChanged += (s, e) => { if (Changing == 0) Highlight(); };
            RichTextBox.SelectionChanged += (s, e) =>
            {
                if (Changing == 0)
                    SafeSelectionChanged?.Invoke(this, EventArgs.Empty);
            };
        }

        /// <summary>
        /// Runs a change of the text or selection made by the program: nothing is highlighted
        /// and SafeSelectionChanged is not raised meanwhile.
        /// </summary>
        public void Change(Action action)
        {
            Changing++;
            try
            {
                action();
            }
            finally
            {
                Changing--;
            }
        }

        public void Highlight()
        {
            Change(() =>
            {
                var (selectionStart, selectionLength) = (RichTextBox.SelectionStart, RichTextBox.SelectionLength);
                var start = Math.Min(Start, RichTextBox.TextLength);
                var code = RichTextBox.Text.Substring(start);
                Paint(start, code.Length, ColorIndex.Default);
                foreach (Match match in TokenRegex.Matches(code))
                {
                    for (var index = ColorIndex.Keyword; index <= ColorIndex.Operator; index++)
                    {
                        if (match.Groups[index.ToString()].Success)
                            Paint(start + match.Index, match.Length, index);
                    }
                }
                RichTextBox.Select(selectionStart, selectionLength);
            });
        }

        private void Paint(int start, int length, ColorIndex index)
        {
            RichTextBox.Select(start, length);
            RichTextBox.SelectionColor = Colors[(int)index];
        }
    }
}
