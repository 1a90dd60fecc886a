// Replacement for the unavailable TreeLanguage library: compiles parse nodes and console lines to terms.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TreeLanguage.Core;
using Utilities;

namespace TreeLanguage.Parsing
{
    public static class LambdaCompiler
    {
        private static readonly Regex WordPattern = new Regex(@"^[\p{L}_][\p{L}\p{Nd}_]*$");
        private static readonly Regex KeyPattern = new Regex(@"^[\p{L}_][\p{L}\p{Nd}_]*(\.[\p{L}_][\p{L}\p{Nd}_]*)*$");
        private static readonly Regex AssignmentPattern = new Regex(@"^\s*(@?\.?[\p{L}_][\p{L}\p{Nd}_.]*)\s*=(?![=>])(.*)$", RegexOptions.Singleline);

        private static readonly Dictionary<string, string> BinaryOperators = new Dictionary<string, string>
        {
            { "-", "@Core.Subtract" }, { "/", "@Core.Divide" }, { "%", "@Core.Modulus" },
            { "<", "@Core.LessThan" }, { "<=", "@Core.LessThanOrEqualTo" }, { ">", "@Core.GreaterThan" },
            { ">=", "@Core.GreaterThanOrEqualTo" }, { "=", "@Core.Equal" }, { "<>", "@Core.NotEqual" },
        };

        private static readonly Dictionary<string, string> ListOperators = new Dictionary<string, string>
        {
            { "+", "@List.Sum" }, { "*", "@List.Product" }, { "and", "@List.Conjunction" }, { "or", "@List.Disjunction" },
        };

        // ------------------------------------------------------------------------------------------
        // Console lines

        /// <summary>One console line (prefix form, see Parser.ParseConsoleTerm) to a term; throws on errors.</summary>
        public static ILambdaTerm CompileTerm(ICodedElementGenerator g, string code)
        {
            var tree = Parser.ParseConsoleTerm(code);
            if (tree.Errors.Count > 0) throw new Exception(tree.Errors[0].Message);
            return CompileConsoleNode(g, tree.Nodes[0]);
        }

        /// <summary>"NAME = TERM" as an assignment element; Nothing when the line is not one.</summary>
        public static IMaybe<IAssignmentElement> TryCompileAssignment(ICodedElementGenerator g, string code)
        {
            var match = AssignmentPattern.Match(code ?? "");
            if (!match.Success) return Maybe.Nothing<IAssignmentElement>();
            var name = TryCompileGlobalVariableName(match.Groups[1].Value);
            if (!name.HasValue) return Maybe.Nothing<IAssignmentElement>();
            try
            {
                return Maybe.Just(g.Top.CreateAssignment(name.Value, CompileTerm(g, match.Groups[2].Value)));
            }
            catch (Exception)
            {
                return Maybe.Nothing<IAssignmentElement>();
            }
        }

        private static ILambdaTerm CompileConsoleNode(ICodedElementGenerator g, ParseNode node)
        {
            switch (node.Token.Type)
            {
                case TokenType.FuncInvok:
                    {
                        var parts = node.Children(TokenType.FuncArgs).Select(a => a.Nodes[0]).ToList();
                        return CompileInvocation(g, parts[0], parts.Skip(1).Select(a => CompileConsoleNode(g, a)).ToList());
                    }
                case TokenType.Var:
                    {
                        var inner = node.Nodes[0];
                        if (inner.Token.Type == TokenType.Operator)
                            return CompileInvocation(g, node, new List<ILambdaTerm>());
                        return CompileVariableOrBoolean(g, inner.Nodes[0]);
                    }
                case TokenType.Parentheses:
                    return CompileConsoleNode(g, node.Nodes[0]);
                case TokenType.TypeTerm:
                    return CompileType(g, node);
                case TokenType.String:
                    return CompileString(g, node);
                case TokenType.Numeric:
                    return CompileNumber(g, node);
                case TokenType.PlaceholderName:
                case TokenType.InlinePlaceholderName:
                    return g.Term.CreatePlaceholder();
                default:
                    throw new Exception($"Unexpected token '{node.FullText()}'.");
            }
        }

        /// <summary>A head with its arguments: operators and keywords mean what they mean in the indented language.</summary>
        private static ILambdaTerm CompileInvocation(ICodedElementGenerator g, ParseNode head, List<ILambdaTerm> args)
        {
            var t = g.Term;
            var name = head.Token.Type == TokenType.Var ? head.Nodes[0].FullText() : null;
            if (name != null && head.Nodes[0].Token.Type == TokenType.Operator)
            {
                if (ListOperators.TryGetValue(name, out var listFunction))
                    return t.App(listFunction, t.CreateArray(args.ToCountable()));
                if (args.Count != 2) throw new Exception($"Operator '{name}' must have two terms.");
                return t.App(BinaryOperators[name], args[0], args[1]);
            }
            switch (name)
            {
                case "and":
                case "or":
                    return t.App(ListOperators[name], t.CreateArray(args.ToCountable()));
                case "list":
                    return t.CreateArray(args.ToCountable());
                case "not":
                    if (args.Count != 1) throw new Exception("'not' must have one term.");
                    return t.App("@Core.Not", args[0]);
                case "return":
                    if (args.Count != 1) throw new Exception("Return must have one term.");
                    return t.App("@Core.Unit", args[0]);
                case "if":
                    if (args.Count != 3) throw new Exception("'if' must have three terms.");
                    return t.App("@.If", args[0], args[1], args[2]);
                case "invoke":
                    if (args.Count < 2) throw new Exception("'invoke' must have at least two arguments.");
                    return t.CreateApplication(args[0], args.Skip(1).ToCountable());
            }
            var function = CompileConsoleNode(g, head);
            if (function is IVariableTerm || (head.Token.Type == TokenType.Parentheses && !(function is ILiteralTerm<string> || function is ILiteralTerm<double> || function is ILiteralTerm<bool>)))
                return t.CreateApplication(function, args.ToCountable());
            throw new Exception("Only variables can be used as functions.");
        }

        // ------------------------------------------------------------------------------------------
        // Names and parameters

        /// <summary>A global name in either spelling (<c>@Demo.Square</c>, <c>Demo.Square</c>, <c>@.If</c>) to its key.</summary>
        public static IMaybe<string> TryCompileGlobalVariableName(string code)
        {
            var name = (code ?? "").Trim();
            if (name.StartsWith("@")) name = name.Substring(1);
            if (name.StartsWith(".")) name = name.Substring(1);
            return KeyPattern.IsMatch(name) ? Maybe.Just(name) : Maybe.Nothing<string>();
        }

        /// <summary>Typed parameter text (e.g. "x") to a named parameter.</summary>
        public static IErrorMonad<ParameterElement> TryCompileParameter(ICodedElementGenerator g, string code)
        {
            var name = (code ?? "").Trim();
            return WordPattern.IsMatch(name)
                ? ErrorMonad.Unit(new ParameterElement(Maybe.Just(name)))
                : ErrorMonad.Error<ParameterElement>(new Exception($"'{name}' is not a valid parameter name."));
        }

        /// <summary>The head of a struct member line (a plain word) as a parameter.</summary>
        public static IMaybe<ParameterElement> TryCompileParameter(ICodedElementGenerator g, ParseNode node, bool named)
        {
            if (node == null || !WordPattern.IsMatch(node.FullText())) return Maybe.Nothing<ParameterElement>();
            return Maybe.Just(new ParameterElement(Maybe.Just(node.FullText())));
        }

        /// <summary>A ParameterElement node inside [...] or {...}.</summary>
        public static ParameterElement CompileParameter(ICodedElementGenerator g, ParseNode node, bool named)
        {
            return TryCompileParameter(g, node, named).ElseThrow(() => new Exception("Expected a parameter name."));
        }

        /// <summary>
        /// The output of a do-block line as displayed or written: <c>x</c> or <c>[x]</c> for one name,
        /// <c>(x y)</c>, <c>{x y}</c> or <c>[{x y}]</c> for the fields of a struct.
        /// </summary>
        public static IErrorMonad<IUnion<ParameterElement, ICountable<ParameterElement>>> TryCompileOutput(ICodedElementGenerator g, string code)
        {
            var text = (code ?? "").Trim();
            if (text.StartsWith("[") && text.EndsWith("]")) text = text.Substring(1, text.Length - 2).Trim();
            var many = (text.StartsWith("(") && text.EndsWith(")")) || (text.StartsWith("{") && text.EndsWith("}"));
            if (many) text = text.Substring(1, text.Length - 2);
            var names = text.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (names.Length == 0 || names.Any(n => !WordPattern.IsMatch(n)) || (!many && names.Length != 1))
                return ErrorMonad.Error<IUnion<ParameterElement, ICountable<ParameterElement>>>(new Exception("Invalid output."));
            var parameters = names.Select(n => new ParameterElement(Maybe.Just(n))).ToCountable();
            return ErrorMonad.Unit(many
                ? Union.Error<ParameterElement, ICountable<ParameterElement>>(parameters)
                : Union.Unit<ParameterElement, ICountable<ParameterElement>>(parameters[0]));
        }

        // ------------------------------------------------------------------------------------------
        // Nodes of the indented language

        /// <summary><c>true</c>/<c>false</c>, <c>type T</c>, <c>list</c> (the empty list), a global <c>@Ns.Name</c> or a local word.</summary>
        public static ILambdaTerm CompileVariableOrBoolean(ICodedElementGenerator g, ParseNode node)
        {
            var text = node.FullText();
            switch (text)
            {
                case "true": return g.Term.CreateBoolean(true);
                case "false": return g.Term.CreateBoolean(false);
                case "list": return g.Term.CreateArray(Countable.Empty<ILambdaTerm>());
                case "type" when node.Parent is ParseNodeEx line && line.HasChild(TokenType.TypeText):
                    return CompileType(g, line);
            }
            if (text.StartsWith("@"))
            {
                if (text.IndexOf('.') < 0 || !TryCompileGlobalVariableName(text).HasValue)
                    throw new Exception($"Invalid global variable name '{text}'.");
                return g.Term.CreateVariable(text);
            }
            if (!WordPattern.IsMatch(text)) throw new Exception($"Invalid variable name '{text}'.");
            return g.Term.CreateVariable(text);
        }

        private static ILambdaTerm CompileType(ICodedElementGenerator g, ParseNode node)
        {
            var text = node.Children(TokenType.TypeText).Single().FullText().Trim();
            return g.Term.CreateType(TypeCompiler.CompileGlobal(StripParentheses(text)).ContainedType);
        }

        /// <summary>"(List Number)" to "List Number" when the parentheses enclose everything.</summary>
        private static string StripParentheses(string text)
        {
            while (text.StartsWith("(") && text.EndsWith(")"))
            {
                var depth = 0;
                for (var i = 0; i < text.Length; i++)
                {
                    if (text[i] == '(') depth++;
                    else if (text[i] == ')' && --depth == 0 && i < text.Length - 1) return text;
                    else if (text[i] == ',' && depth == 1) return text;
                }
                text = text.Substring(1, text.Length - 2).Trim();
            }
            return text;
        }

        public static ILambdaTerm CompileString(ICodedElementGenerator g, ParseNode node)
        {
            var text = node.FullText();
            if (text.Length < 2 || text[0] != '"' || text[text.Length - 1] != '"') throw new Exception("Unterminated string.");
            var content = TryParseStringContent(text.Substring(1, text.Length - 2));
            if (!content.HasValue) throw content.Error;
            return g.Term.CreateString(content.Value);
        }

        private static ILambdaTerm CompileNumber(ICodedElementGenerator g, ParseNode node)
        {
            if (!double.TryParse(node.FullText(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                throw new Exception($"Invalid number '{node.FullText()}'.");
            return g.Term.CreateNumber(value);
        }

        /// <summary>No binding: a plain item; <c>[x]</c>: the result bound to x; <c>[{x y}]</c>: the struct result split into x, y.</summary>
        public static IDoBlockItem CompileCuteDoBlockItem(ICodedElementGenerator g, ILambdaTerm term, IMaybe<ParseNodeEx> binding)
        {
            var none = Maybe.Nothing<IDoBlockItem>();
            if (!binding.HasValue) return g.Term.CreateNoneDoBlockItem(true, term, none);
            var square = binding.Value;
            var curly = square.Child(TokenType.CurlyBrackets);
            if (curly != null)
            {
                var parameters = curly.Children(TokenType.ParameterElement).Select(p => CompileParameter(g, p, true)).ToCountable();
                if (parameters.Count == 0) throw new Exception("Expected output names.");
                return g.Term.CreateManyDoBlockItem(true, term, parameters, none);
            }
            return g.Term.CreateSingleDoBlockItem(true, term, CompileParameter(g, square.Child(TokenType.ParameterElement), true), none);
        }

        /// <summary>The escaped inside of a string literal (escapes \\ \" \n \t \r) to its value.</summary>
        public static IErrorMonad<string> TryParseStringContent(string code)
        {
            var builder = new StringBuilder();
            for (var i = 0; i < code.Length; i++)
            {
                var c = code[i];
                if (c == '"') return ErrorMonad.Error<string>(new Exception("A quote inside a string must be written \\\"."));
                if (c != '\\')
                {
                    builder.Append(c);
                    continue;
                }
                if (++i == code.Length) return ErrorMonad.Error<string>(new Exception("The string ends with an unfinished escape."));
                switch (code[i])
                {
                    case '\\': builder.Append('\\'); break;
                    case '"': builder.Append('"'); break;
                    case 'n': builder.Append('\n'); break;
                    case 't': builder.Append('\t'); break;
                    case 'r': builder.Append('\r'); break;
                    default: return ErrorMonad.Error<string>(new Exception($"Unknown escape '\\{code[i]}'."));
                }
            }
            return ErrorMonad.Unit(builder.ToString());
        }
    }
}
