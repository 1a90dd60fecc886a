using System;
using System.Windows.Forms;

namespace LambdaGUI.Dummy
{
    public class TokenEventArgs : EventArgs
    {
        public Token Token { get; }

        public TokenEventArgs(Token token)
        {
            Token = token;
        }
    }

    public class TokenMouseEventArgs : HandledMouseEventArgs
    {
        public Token Token { get; }

        public TokenMouseEventArgs(Token token, MouseEventArgs e)
            : base(e.Button, e.Clicks, e.X, e.Y, e.Delta)
        {
            Token = token;
        }
    }

    public delegate void TokenMouseEventHandler(object sender, TokenMouseEventArgs e);

    public enum InsertionAmbiguityMode
    {
        /// <summary>Enter after the only item of a do block that is an argument: new line or new argument.</summary>
        DoBlockItemVsArgument
    }

    public class InsertionAmbiguityEventArgs : EventArgs
    {
        public InsertionAmbiguityMode Mode { get; }

        /// <summary>Set by the handler to choose the alternative insertion (a new argument).</summary>
        public bool UseAlternative { get; set; }

        public InsertionAmbiguityEventArgs(InsertionAmbiguityMode mode)
        {
            Mode = mode;
        }
    }

    public delegate void InsertionAmbiguityEventHandler(object sender, InsertionAmbiguityEventArgs e);
}
