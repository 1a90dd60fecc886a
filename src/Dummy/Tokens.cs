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

    /// <summary>
    /// What the editor may do with a token. None is a flag of its own: a language token that offers
    /// no operation to the user is still one that its own code may replace (a do-block line replaces
    /// itself when its term is edited, LambdaToken.Replace refuses only a value of 0).
    /// </summary>
    [System.Flags]
    public enum TokenOptions
    {
        None = 1,
        Edit = 2,
        Replace = 4,
        Remove = 8,
        RemoveHoriz = 16,
        InsertBefore = 32,
        InsertAfter = 64,
        InsertHorizBefore = 128,
        InsertHorizAfter = 256,
        InsertHoriz = InsertHorizBefore | InsertHorizAfter,
        MoveBackward = 512,
        MoveForward = 1024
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
