// Replacement for the unavailable TreeLanguage library: the one-line grammars (indented-language node term and console term).
using System.Linq;

namespace TreeLanguage.Parsing
{
    /// <summary>
    /// ParseNodeTerm: one line of the indented language (HEAD with an optional [parameters] part, region markers,
    /// "type T"); it stops before anything it cannot take, so the caller can report the rest.
    /// ParseConsoleTerm: a console term in prefix form, "HEAD ARG*" with "( TERM )" nesting, as nodes
    /// FuncInvok ⊃ FuncArgs ⊃ Var ⊃ Variable ⊃ LocalVar/GlobalVar.
    /// </summary>
    public static class Parser
    {
        private static readonly string[] Operators = { "<=", ">=", "<>", "<", ">", "=", "+", "-", "*", "/", "%" };

        public static ParseTree ParseNodeTerm(string text)
        {
            var s = new Scanner(text);
            s.SkipSpace();
            var line = new ParseNodeEx(new Token(s.Pos, s.Pos) { Type = TokenType.Line });
            var start = s.Pos;
            if (s.AtEnd)
            {
                s.Tree.ErrorList.Add(new ParseError("Expected a term."));
            }
            else if (s.TryWord("$regionstart"))
            {
                line.Add(s.Node(TokenType.RegionStart, start));
                s.SkipSpace();
                var dataStart = s.Pos;
                if (!s.AtEnd)
                {
                    s.Pos = s.Text.TrimEnd().Length;
                    line.Add(s.Node(TokenType.Data, dataStart));
                }
            }
            else if (s.TryWord("$regionend"))
            {
                line.Add(s.Node(TokenType.RegionEnd, start));
            }
            else
            {
                var head = s.Char == '[' ? ReadBracketed(s, TokenType.PlaceholderName) : ReadAtom(s);
                if (head != null)
                {
                    line.Add(head);
                    if (head.Token.Type == TokenType.Keywords && head.Token.Text == "type")
                        ReadTypeText(s, line, false);
                    else
                        ReadParameterList(s, line, head.Token.Text);
                }
            }
            s.Tree.Add(s.Close(line, start));
            return s.Tree;
        }

        public static ParseTree ParseConsoleTerm(string text)
        {
            var s = new Scanner(text);
            var term = ReadTerm(s, s.Tree);
            s.SkipSpace();
            if (term == null)
                s.Tree.ErrorList.Add(new ParseError("Expected a term."));
            else if (!s.AtEnd)
                s.Tree.ErrorList.Add(new ParseError($"Invalid token '{s.Text.Substring(s.Pos).Trim()}'."));
            return s.Tree;
        }

        /// <summary>TERM := 'type' TYPE | ARG ARG* ; several ARGs make a FuncInvok of FuncArgs.</summary>
        private static ParseNode ReadTerm(Scanner s, ParseNode parent)
        {
            s.SkipSpace();
            var start = s.Pos;
            if (s.TryWord("type"))
            {
                var typeTerm = new ParseNodeEx(new Token(start, start) { Type = TokenType.TypeTerm });
                typeTerm.Add(s.Node(TokenType.Keywords, start));
                ReadTypeText(s, typeTerm, false);
                var closed = s.Close(typeTerm, start);
                parent.Add(closed);
                return closed;
            }
            var args = new System.Collections.Generic.List<ParseNode>();
            while (true)
            {
                s.SkipSpace();
                if (s.AtEnd || s.Char == ')') break;
                var arg = ReadArg(s);
                if (arg == null) break;
                args.Add(arg);
            }
            if (args.Count == 0) return null;
            if (args.Count == 1)
            {
                parent.Add(args[0]);
                return args[0];
            }
            var invocation = new ParseNodeEx(new Token(start, start) { Type = TokenType.FuncInvok });
            foreach (var arg in args)
            {
                var funcArgs = new ParseNodeEx(new Token(arg.Token.StartPos, arg.Token.EndPos) { Text = arg.Token.Text, Type = TokenType.FuncArgs });
                funcArgs.Add(arg);
                invocation.Add(funcArgs);
            }
            var result = s.Close(invocation, start, args.Last().Token.EndPos);
            parent.Add(result);
            return result;
        }

        /// <summary>ARG := Var | String | Numeric | PlaceholderName | '(' TERM ')' | '(' 'type' TYPE ')' | 'type' TYPEATOM.</summary>
        private static ParseNode ReadArg(Scanner s)
        {
            var start = s.Pos;
            if (s.Char == '(')
            {
                s.Pos++;
                var parens = new ParseNodeEx(new Token(start, start) { Type = TokenType.Parentheses });
                if (ReadTerm(s, parens) == null)
                    s.Tree.ErrorList.Add(new ParseError("Expected a term."));
                s.SkipSpace();
                if (!s.AtEnd && s.Char == ')') s.Pos++;
                else s.Tree.ErrorList.Add(new ParseError("Expected ')'."));
                return s.Close(parens, start);
            }
            if (s.Char == '[') return ReadBracketed(s, TokenType.PlaceholderName);
            if (s.TryWord("type"))
            {
                var typeTerm = new ParseNodeEx(new Token(start, start) { Type = TokenType.TypeTerm });
                typeTerm.Add(s.Node(TokenType.Keywords, start));
                ReadTypeText(s, typeTerm, true);
                return s.Close(typeTerm, start);
            }
            var atom = ReadAtom(s);
            if (atom == null)
            {
                s.Tree.ErrorList.Add(new ParseError($"Unexpected character '{s.Char}'."));
                return null;
            }
            switch (atom.Token.Type)
            {
                case TokenType.Keywords:
                    {
                        atom.Token.Type = atom.Token.Text.StartsWith("@") ? TokenType.GlobalVar : TokenType.LocalVar;
                        var variable = new ParseNodeEx(new Token(atom.Token.StartPos, atom.Token.EndPos) { Text = atom.Token.Text, Type = TokenType.Variable });
                        variable.Add(atom);
                        return Wrap(TokenType.Var, variable);
                    }
                case TokenType.Operator:
                    return Wrap(TokenType.Var, atom);
                default:
                    return atom;
            }
        }

        private static ParseNode Wrap(TokenType type, ParseNode inner)
        {
            var node = new ParseNodeEx(new Token(inner.Token.StartPos, inner.Token.EndPos) { Text = inner.Token.Text, Type = type });
            node.Add(inner);
            return node;
        }

        /// <summary>String, Numeric, Keywords (a word or an @global), Operator, InlinePlaceholderName; null if none starts here.</summary>
        private static ParseNode ReadAtom(Scanner s)
        {
            var start = s.Pos;
            if (s.AtEnd) return null;
            var c = s.Char;
            if (c == '"')
            {
                s.Pos++;
                while (!s.AtEnd && s.Char != '"')
                    s.Pos += s.Char == '\\' && s.Pos + 1 < s.Text.Length ? 2 : 1;
                if (s.AtEnd) s.Tree.ErrorList.Add(new ParseError("Unterminated string."));
                else s.Pos++;
                return s.Node(TokenType.String, start);
            }
            if (char.IsDigit(c) || (c == '-' && s.Pos + 1 < s.Text.Length && char.IsDigit(s.Text[s.Pos + 1])))
            {
                s.Pos++;
                while (!s.AtEnd && (char.IsDigit(s.Char) || s.Char == '.'
                    || ((s.Char == 'E' || s.Char == 'e') && s.Pos + 1 < s.Text.Length)
                    || ((s.Char == '+' || s.Char == '-') && (s.Text[s.Pos - 1] == 'E' || s.Text[s.Pos - 1] == 'e'))))
                    s.Pos++;
                return s.Node(TokenType.Numeric, start);
            }
            if (c == '…')
            {
                s.Pos++;
                return s.Node(TokenType.InlinePlaceholderName, start);
            }
            if (c == '@' || IsWordStart(c))
            {
                s.Pos++;
                while (!s.AtEnd && (IsWordPart(s.Char) || (c == '@' && s.Char == '.'))) s.Pos++;
                return s.Node(TokenType.Keywords, start);
            }
            var op = Operators.FirstOrDefault(o => string.CompareOrdinal(s.Text, s.Pos, o, 0, o.Length) == 0);
            if (op != null)
            {
                s.Pos += op.Length;
                return s.Node(TokenType.Operator, start);
            }
            return null;
        }

        private static ParseNode ReadBracketed(Scanner s, TokenType type)
        {
            var start = s.Pos;
            var end = s.Text.IndexOf(']', start);
            if (end < 0)
            {
                s.Tree.ErrorList.Add(new ParseError("Expected ']'."));
                s.Pos = s.Text.Length;
            }
            else s.Pos = end + 1;
            return s.Node(type, start);
        }

        /// <summary>
        /// SQUARE := '[' (ParameterElement | '{' ParameterElement* '}') ']'; left unread when malformed. The forms the
        /// editor displays are read the same way: "(x y)" after function, reader and as, and a bare name after as.
        /// </summary>
        private static void ReadParameterList(Scanner s, ParseNode line, string head)
        {
            var save = s.Pos;
            s.SkipSpace();
            var start = s.Pos;
            var displayed = head == "function" || head == "reader" || head == "as";
            if (s.AtEnd || !(s.Char == '[' || (displayed && s.Char == '(') || (head == "as" && IsWordStart(s.Char))))
            {
                s.Pos = save;
                return;
            }
            var close = s.Char == '[' ? ']' : s.Char == '(' ? ')' : '\0';
            if (close != '\0') s.Pos++;
            var square = new ParseNodeEx(new Token(start, start) { Type = TokenType.SquareBrackets });
            s.SkipSpace();
            var ok = true;
            if (!s.AtEnd && (close == ')' || (close == ']' && s.Char == '{')))
            {
                var curlyStart = s.Pos;
                if (close == ']') s.Pos++;
                var curly = new ParseNodeEx(new Token(curlyStart, curlyStart) { Type = TokenType.CurlyBrackets });
                while (true)
                {
                    s.SkipSpace();
                    var parameter = ReadParameter(s);
                    if (parameter == null) break;
                    curly.Add(parameter);
                }
                if (close == ']' && !s.AtEnd && s.Char == '}') s.Pos++;
                else if (close == ']') ok = false;
                square.Add(s.Close(curly, curlyStart));
            }
            else
            {
                var parameter = ReadParameter(s);
                if (parameter != null) square.Add(parameter);
                else ok = false;
            }
            s.SkipSpace();
            if (ok && (close == '\0' || (!s.AtEnd && s.Char == close)))
            {
                if (close != '\0') s.Pos++;
                line.Add(s.Close(square, start));
            }
            else s.Pos = save;
        }

        private static ParseNode ReadParameter(Scanner s)
        {
            var start = s.Pos;
            if (s.AtEnd || !IsWordStart(s.Char)) return null;
            while (!s.AtEnd && IsWordPart(s.Char)) s.Pos++;
            return s.Node(TokenType.ParameterElement, start);
        }

        /// <summary>
        /// The type after 'type': the rest of the line (or of the parentheses) in head position, one atom (a name,
        /// or a balanced (…) or {…} group) in argument position.
        /// </summary>
        private static void ReadTypeText(Scanner s, ParseNode parent, bool atomOnly)
        {
            s.SkipSpace();
            var start = s.Pos;
            var depth = 0;
            while (!s.AtEnd)
            {
                var c = s.Char;
                if (c == '(' || c == '{') depth++;
                else if (c == ')' || c == '}')
                {
                    if (depth == 0) break;
                    depth--;
                }
                else if (atomOnly && depth == 0 && char.IsWhiteSpace(c)) break;
                s.Pos++;
                if (atomOnly && depth == 0 && (c == ')' || c == '}')) break;
            }
            while (s.Pos > start && char.IsWhiteSpace(s.Text[s.Pos - 1])) s.Pos--;
            if (s.Pos > start) parent.Add(s.Node(TokenType.TypeText, start));
            else s.Tree.ErrorList.Add(new ParseError("Expected a type after 'type'."));
        }

        private static bool IsWordStart(char c) => char.IsLetter(c) || c == '_';
        private static bool IsWordPart(char c) => char.IsLetterOrDigit(c) || c == '_';

        private sealed class Scanner
        {
            public Scanner(string text)
            {
                Text = text;
                Tree = new ParseTree(text);
            }

            public string Text { get; }
            public ParseTree Tree { get; }
            public int Pos;
            public bool AtEnd => Pos >= Text.Length;
            public char Char => Text[Pos];

            public void SkipSpace()
            {
                while (!AtEnd && char.IsWhiteSpace(Char)) Pos++;
            }

            /// <summary>Consumes <paramref name="word"/> when it stands here as a whole word.</summary>
            public bool TryWord(string word)
            {
                if (string.CompareOrdinal(Text, Pos, word, 0, word.Length) != 0) return false;
                var end = Pos + word.Length;
                if (end < Text.Length && IsWordPart(Text[end])) return false;
                Pos = end;
                return true;
            }

            public ParseNodeEx Node(TokenType type, int start)
            {
                return new ParseNodeEx(new Token(start, Pos) { Text = Text.Substring(start, Pos - start), Type = type });
            }

            /// <summary>A copy of a composite node with its final span (up to <paramref name="end"/> or the current position).</summary>
            public ParseNodeEx Close(ParseNodeEx node, int start, int end = -1)
            {
                if (end < 0) end = node.Nodes.Count > 0 && node.Token.Type == TokenType.Line ? node.Nodes.Last().Token.EndPos : Pos;
                var closed = new ParseNodeEx(new Token(start, end) { Text = Text.Substring(start, end - start), Type = node.Token.Type });
                foreach (var child in node.Nodes.ToList()) closed.Add(child);
                return closed;
            }
        }
    }
}
