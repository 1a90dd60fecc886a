// Replacement for the unavailable TreeLanguage library: lexer tokens, parse nodes and the parser front end.
using System;
using System.Collections.Generic;
using System.Linq;
using Utilities;

namespace TreeLanguage.Parsing
{
    public enum TokenType
    {
        Start,
        Line,
        String,
        Numeric,
        Keywords,
        Operator,
        PlaceholderName,
        InlinePlaceholderName,
        SquareBrackets,
        CurlyBrackets,
        ParameterElement,
        RegionStart,
        RegionEnd,
        Data,
        TypeText,
        TypeTerm,
        Parentheses,
        Var,
        Variable,
        LocalVar,
        GlobalVar,
        FuncArgs,
        FuncInvok,
    }

    /// <summary>A span of source text; EndPos is exclusive.</summary>
    public class Token
    {
        public Token(int startPos, int endPos)
        {
            StartPos = startPos;
            EndPos = endPos;
        }

        public int StartPos { get; }
        public int EndPos { get; }
        public int Length => EndPos - StartPos;
        public string Text { get; set; }
        public TokenType Type { get; set; }
    }

    public class ParseNode
    {
        internal readonly List<ParseNode> nodes = new List<ParseNode>();

        internal ParseNode(Token token)
        {
            Token = token;
        }

        public Token Token { get; }
        public ParseNode Parent { get; private set; }
        public IReadOnlyList<ParseNode> Nodes => nodes;

        public IEnumerable<ParseNode> Children(TokenType type) => nodes.Where(n => n.Token.Type == type);

        internal void Add(ParseNode child)
        {
            child.Parent = this;
            nodes.Add(child);
        }
    }

    public class ParseNodeEx : ParseNode
    {
        internal ParseNodeEx(Token token) : base(token)
        {
        }

        /// <summary>The first direct child of that type, or null.</summary>
        public ParseNodeEx Child(TokenType type) => (ParseNodeEx)Children(type).FirstOrDefault();

        public bool HasChild(TokenType type) => Children(type).Any();

        public string FullText => Token.Text;
    }

    public sealed class ParseError
    {
        public ParseError(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    /// <summary>The root of a parse: its Nodes are the top-level nodes.</summary>
    public sealed class ParseTree : ParseNodeEx
    {
        internal ParseTree(string text) : base(new Token(0, text.Length) { Text = text, Type = TokenType.Start })
        {
        }

        public IReadOnlyList<ParseError> Errors => ErrorList;
        internal readonly List<ParseError> ErrorList = new List<ParseError>();

        /// <summary>The innermost node whose span holds <paramref name="pos"/> (the root when none does).</summary>
        public IMaybe<ParseNode> NodeAt(int pos)
        {
            if (pos < 0 || pos > Token.EndPos) return Maybe.Nothing<ParseNode>();
            ParseNode node = this;
            while (true)
            {
                var child = node.Nodes.FirstOrDefault(n => n.Token.StartPos <= pos && pos < n.Token.EndPos);
                if (child == null) return Maybe.Just(node);
                node = child;
            }
        }
    }

    public sealed class CustomParser
    {
        private readonly Func<string, ParseTree> parse;

        public CustomParser(Func<string, ParseTree> parse)
        {
            this.parse = parse;
        }

        public ParseTree Parse(string text) => parse(text ?? "");
    }

    public static class Extensions
    {
        /// <summary>The source text the node covers.</summary>
        public static string FullText(this ParseNode node) => node.Token.Text;
    }
}
