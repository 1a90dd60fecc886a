using LambdaGUI.LambdaTokens;
using Utilities;

namespace LambdaGUI.Dummy
{
    /// <summary>
    /// Starts a new line and shows the item on it, indented one level deeper or on the same level.
    /// </summary>
    public class LineBreakToken : Token
    {
        public readonly bool Indent;

        public LineBreakToken(bool indent = false, Token item = null)
            : base(item == null ? Countable.Empty<Token>() : Countable.Unit(item))
        {
            Indent = indent;
        }

        internal override int GetChildTabs(int tabs)
        {
            return Indent ? tabs + 1 : tabs;
        }

        internal override string GetLead(int tabs)
        {
            return "\n" + new string(' ', GetChildTabs(tabs) * TabWidth);
        }
    }

    /// <summary>
    /// Shows the child where it stands, but the child's own line breaks go one level deeper.
    /// </summary>
    public class NestedToken : Token
    {
        public NestedToken(Token child) : base(Countable.Unit(child))
        {
        }

        internal override int GetChildTabs(int tabs)
        {
            return tabs + 1;
        }
    }

    [System.Flags]
    public enum TokenOptions
    {
        None = 0,
        Edit = 1,
        Replace = 2,
        Remove = 4,
        RemoveHoriz = 8,
        InsertBefore = 16,
        InsertAfter = 32,
        InsertHorizBefore = 64,
        InsertHorizAfter = 128,
        InsertHoriz = InsertHorizBefore | InsertHorizAfter,
        MoveBackward = 256,
        MoveForward = 512
    }

    public class ToolTipInfo
    {
        public string Title { get; }
        public string Text { get; }
        public string Header { get; }

        public ToolTipInfo(string title, string text, string header)
        {
            Title = title;
            Text = text;
            Header = header;
        }
    }

    /// <summary>
    /// Colours of fixed words that are not LambdaTokens.
    /// </summary>
    public static class ColorCode
    {
        public const byte Action = (byte)LambdaColor.Keyword;
    }
}
