
/*
 * Turns indented text into a tree of IndentNode values, running each line's content through the
 * supplied Parser. Parse drops blank lines and starts at the first line's indentation;
 * ReadChildren then recurses, all calls sharing one index passed by reference, so each line is
 * consumed once. A line beginning with a keyword character yields a null-valued node whose first
 * child holds the parsed text after the keyword.
 */
using System.IO;

using TreeLanguage.Core;
using TreeLanguage.Parsing;


using Utilities;


namespace LambdaGUI.LambdaTokens.Parsing
{

    public class IndentLanguageParser
    {
        public System.Func<string, ParseNodeEx> Parser { get; }

        public System.Collections.Generic.HashSet<char> Keywords { get; }

        public IndentLanguageParser(System.Func<string, ParseNodeEx> parser, params char[] keywords)
        {
            Parser = parser;
            Keywords = new System.Collections.Generic.HashSet<char>(keywords);
        }

        public static bool IsWhitespace(char ch)
        {
            return ch == ' ' || ch == '\t';
        }

        /// <summary>
        /// Depth is the count of leading spaces and tabs, one each. Returns that depth, the trimmed
        /// text (just the keyword when one leads), and, for a keyword, the column and text after it
        /// and its following whitespace.
        /// </summary>
        private (int tabs, string front, (int tabs, string line)?) ReadLine(string line)
        {
            int index;
            for (index = 0; index < line.Length; index++)
            {
                char ch = line[index];

                if (!IsWhitespace(ch))
                {
                    if (!Keywords.Contains(ch))
                        break;
                    
                    int next = index + 1;

                    for (; next < line.Length; next++)
                        if (!IsWhitespace(line[next]))
                            break;
                    
                    // With '-' as a keyword, "- x" gives (0, "-", (2, "x")).
                    return (index, ch.ToString(), (next, line.Substring(next)));
                }
            }
            
            return (index, line.Substring(index), null);
        }
        
        private System.Collections.Generic.List<IndentNode> ReadChildren(int tabs, ref int index, ICountable<string> lines)
        {
            var collection = new System.Collections.Generic.List<IndentNode>();

            while (index < lines.Count)
            {
                 var head = ReadLine(lines[index]);

                // A line at or beyond the expected depth belongs to this level, even when deeper
                // than its siblings; a shallower line ends the level and is left for the caller.
                if (head.tabs < tabs) break;
                 index++;

                if (head.Item3.HasValue)
                {
                    // Lines deeper than the inline text's column become its children, then lines
                    // deeper than the keyword become its siblings: "- x", "   y", "  z" gives
                    // Node(null, [x with child y, z]).
                    var children = ReadChildren(head.Item3.Value.tabs + 1, ref index, lines);
                    var inlineNode = new IndentNode(Parser(head.Item3.Value.line), children.AsCountable());
                    
                    var siblings = ReadChildren(head.tabs + 1, ref index, lines);
                    
                    siblings.Insert(0, inlineNode);

                    collection.Add(new IndentNode(null, siblings.AsCountable()));
                }
                else 
                { 
                    var children = ReadChildren(head.tabs + 1, ref index, lines);
                    collection.Add(new IndentNode(Parser(head.front), children.AsCountable()));
                }
            }

            return collection;
        }

        private static ICountable<string> ReadAllLines(string text)
        {
            var collection = new System.Collections.Generic.List<string>();

            using (StringReader reader = new StringReader(text))
            {
                string line;

                while((line = reader.ReadLine()) != null)
                {
                    // Whitespace-only lines are dropped, so they never end a block or reach
                    // Parser.
                    if (!string.IsNullOrWhiteSpace(line))
                        collection.Add(line);
                }
            }

            return collection.AsCountable();
        }

        public ICountable<IndentNode> Parse(string code)
        {
            var lines = ReadAllLines(code);

            // Empty or all-blank input returns without calling Parser.
            if(lines.Count == 0) return Countable.Empty<IndentNode>();

            int index = 0;

            var head = ReadLine(lines[0]);
            
            // The first line's depth sets the top level; a later shallower line stops the read,
            // and it and every line after it are not returned.
            return ReadChildren(head.tabs, ref index, lines).AsCountable();
        }
    }
}
