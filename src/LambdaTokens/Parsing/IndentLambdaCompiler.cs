/*
 * Compiles indentation-structured source text into lambda terms built by an
 * ICodedElementGenerator. The public entry points run LanguageParser over the code to get
 * top-level IndentNodes, then pass them down. CompileTerm routes each node by its first token:
 * strings, numbers and placeholders map directly, keywords go to CompileVariable, operators go to
 * CompileOperation, and groups become nested do blocks. A do block compiles its children in order,
 * and a sibling line starting with "as" binds the previous item's result to a parameter.
 * CompileAssignments splits the text into unindented name lines, each followed by indented value
 * lines compiled as do blocks.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using Utilities;
using static TreeLanguage.Parsing.Extensions;
using TreeLanguage.Core;
using TreeLanguage.Core.TypeChecking;
using TreeLanguage.Parsing;

namespace LambdaGUI.LambdaTokens.Parsing
{
	public static class IndentLambdaCompiler
	{
		/// <summary>
		/// A new CustomParser wrapping Parser.ParseNodeTerm is built on every access, so no parser
		/// state carries over between calls.
		/// </summary>
		static CustomParser NodeTermParser
		{
			get { return new CustomParser(Parser.ParseNodeTerm); }
		}
		/// <summary>
		/// Also rebuilt on each access; every line of indented source is handed to ParseNodeTerm,
		/// with Keywords passed alongside.
		/// </summary>
		public static IndentLanguageParser LanguageParser
		{
			get { return new IndentLanguageParser(ParseNodeTerm, Keywords); }
		}
		/// <summary>
		/// Parses one line's text and keeps only its first node, so anything the parser reads past
		/// that node's token is reported rather than silently dropped. The check uses the trimmed
		/// text, so surrounding whitespace alone is accepted. For "x y" with a first token of
		/// length 1, the trimmed text has length 3, and " y" is reported as invalid.
		/// </summary>
		static ParseNodeEx ParseNodeTerm(string value)
		{
			var nodeTree = NodeTermParser.Parse(value);
			if (nodeTree.Errors.Count > 0)
				throw new Exception(nodeTree.Errors[0].Message);
			var node = nodeTree.Nodes[0];
			if (value.Length > node.Token.Length)
			{
				var trimmedValue = value.Trim();
				if (trimmedValue.Length > node.Token.Length)
				{
					var invalidText = trimmedValue.Substring(node.Token.Length);
					throw new Exception($"Invalid token '{invalidText}'.");
				}
			}
			return (ParseNodeEx)node;
		}
		/// <summary>
		/// The operator comes from the node's own line and the operands from its indented children.
		/// All operands are compiled before the arity check, so an error inside an operand surfaces
		/// first.
		/// </summary>
		static ILambdaTerm CompileOperation(ICodedElementGenerator generator, IndentNode indentNode)
		{
			var operator_ = indentNode.NeedParseNode("operator").Nodes[0].FullText();
			var terms = indentNode.Children.SelectEager(child => CompileTerm(generator, child));
			switch (operator_)
			{
				case "-":
					if (terms.Count != 2)
						throw new Exception("Subtraction must have two terms.");
					return generator.Term.App("@Core.Subtract", terms[0], terms[1]);
				case "/":
					if (terms.Count != 2)
						throw new Exception("Division must have two terms.");
					return generator.Term.App("@Core.Divide", terms[0], terms[1]);
				case "%":
					if (terms.Count != 2)
						throw new Exception("Modulus must have two terms.");
					return generator.Term.App("@Core.Modulus", terms[0], terms[1]);
				case "<":
					if (terms.Count != 2)
						throw new Exception("LessThan must have two terms.");
					return generator.Term.App("@Core.LessThan", terms[0], terms[1]);
				case "<=":
					if (terms.Count != 2)
						throw new Exception("LessThanOrEqualTo must have two terms.");
					return generator.Term.App("@Core.LessThanOrEqualTo", terms[0], terms[1]);
				case ">":
					if (terms.Count != 2)
						throw new Exception("GreaterThan must have two terms.");
					return generator.Term.App("@Core.GreaterThan", terms[0], terms[1]);
				case ">=":
					if (terms.Count != 2)
						throw new Exception("GreaterThanOrEqualTo must have two terms.");
					return generator.Term.App("@Core.GreaterThanOrEqualTo", terms[0], terms[1]);
				case "=":
					if (terms.Count != 2)
						throw new Exception("Equal must have two terms.");
					return generator.Term.App("@Core.Equal", terms[0], terms[1]);
				case "<>":
					if (terms.Count != 2)
						throw new Exception("NotEqual must have two terms.");
					return generator.Term.App("@Core.NotEqual", terms[0], terms[1]);
				// Sum and product are variadic: the operands, in any number, are packed into one
				// array argument.
				case "+":
					return generator.Term.App("@List.Sum", generator.Term.CreateArray(terms.ToCountable()));
				case "*":
					return generator.Term.App("@List.Product", generator.Term.CreateArray(terms.ToCountable()));
				default:
					throw new Exception($"Operator '{operator_}' is not supported.");
			}
		}
		/// <summary>
		/// The name goes through LambdaCompiler.TryCompileParameter and must succeed. The member's
		/// indented children become its value as a do block.
		/// </summary>
		static IStructMember CompileStructMember(ICodedElementGenerator generator, IndentNode memberNode)
		{
			var memberName = LambdaCompiler.TryCompileParameter(generator, memberNode.NeedParseNode("member name").Nodes[0], true).ElseThrow(() => new Exception("Expected member name."));
			var value = CompileDoBlockTerm(generator, memberNode.Children);
			return generator.Term.CreateStructMember(memberName, value);
		}
		/// <summary>
		/// A node without children compiles to a plain variable or boolean. With children, the head
		/// word chooses the construct, and any other name becomes a call.
		/// </summary>
		static ILambdaTerm CompileVariable(ICodedElementGenerator generator, IndentNode indentNode)
		{
			var nameNode = indentNode.NeedParseNode("term").Nodes[0];
			if (indentNode.Children.Count > 0)
			{
				switch (nameNode.FullText())
				{
					// The square-bracket list holds either a curly-bracket group of parameter
					// elements or a single element. The "reader" head sets the abstraction's flag,
					// while "function" clears it.
					case "function":
					case "reader":
						{
							var parameterListNode = indentNode.NeedParseNode("parameter list").Child(TokenType.SquareBrackets);
							if (parameterListNode == null)
								throw new Exception("Expected parameter list.");
							var parameters = (parameterListNode.Child(TokenType.CurlyBrackets)?.Children(TokenType.ParameterElement) ?? new[] { parameterListNode.Child(TokenType.ParameterElement) })
								.Select(arg => LambdaCompiler.CompileParameter(generator, arg, true)).ToCountable();
							if (parameters.Count == 0)
								throw new Exception("There must be at least one parameter.");
							var body = CompileDoBlockTerm(generator, indentNode.Children);
							return generator.Term.CreateAbstraction(nameNode.FullText() == "reader", parameters, body);
						}
					// Each child is a struct member. "extract" compiles the same struct and then
					// wraps it in @Core.Unit.
					case "struct":
					case "extract":
						{
							var memberList = indentNode.Children.SelectEager(memberNode => CompileStructMember(generator, memberNode));
							var struct_ = generator.Term.CreateStruct(memberList.AsCountable());
							if (nameNode.FullText() == "extract")
								return generator.Term.App("@Core.Unit", struct_);
							return struct_;
						}
					// For every remaining head word, the children are compiled as ordinary
					// argument terms.
					default:
						{
							var arguments = indentNode.Children.SelectEager(child => CompileTerm(generator, child));
							switch (nameNode.FullText())
							{
								case "invoke":
									{
										if (arguments.Count < 2)
											throw new Exception("'invoke' must have at least two arguments.");
										// The first argument is the function and the rest are its
										// arguments. Three children give a call with two
										// arguments.
										return generator.Term.CreateApplication(arguments[0], arguments.Skip(1).ToCountable());
									}
								case "list":
									return generator.Term.CreateArray(arguments.ToCountable());
								case "not":
									{
										if (arguments.Count != 1)
											throw new Exception("'not' must have one term.");
										return generator.Term.App("@Core.Not", arguments[0]);
									}
								case "and":
									return generator.Term.App("@List.Conjunction", generator.Term.CreateArray(arguments.ToCountable()));
								case "or":
									return generator.Term.App("@List.Disjunction", generator.Term.CreateArray(arguments.ToCountable()));
								case "if":
									{
										if (arguments.Count != 3)
											throw new Exception("'if' must have three terms.");
										// The three terms are passed in written order as
										// condition, then-branch and else-branch.
										return generator.Term.App("@.If", arguments[0], arguments[1], arguments[2]);
									}
								case "return":
									{
										if (arguments.Count != 1)
											throw new Exception("Return must have one term.");
										return generator.Term.App("@Core.Unit", arguments[0]);
									}
								default:
									// Booleans also compile here but are not IVariableTerm, so
									// using one as a head is rejected.
									var function = LambdaCompiler.CompileVariableOrBoolean(generator, nameNode);
									if (function is IVariableTerm variable)
										return generator.Term.CreateApplication(variable, arguments);
									throw new Exception("Only variables can be used as functions.");
							}
						}
				}
			}
			return LambdaCompiler.CompileVariableOrBoolean(generator, nameNode);
		}
		/// <summary>
		/// Returns the item and whether the following sibling, outputNode, was consumed. The
		/// sibling counts only if its first node is the keyword "as" and it carries a
		/// square-bracket parameter, which then receives the item's result.
		/// </summary>
		static (IDoBlockItem, bool) CompileDoBlockItem(ICodedElementGenerator generator, IndentNode itemNode, IndentNode outputNode = null)
		{
			ParseNodeEx parameterNode = null;
			var outputSyntax = outputNode?.ParseNode;
			if (outputSyntax != null)
			{
				var keywordNode = outputSyntax.Nodes[0];
				if (keywordNode.Token.Type == TokenType.Keywords && keywordNode.FullText() == "as")
					parameterNode = outputSyntax.Child(TokenType.SquareBrackets);
			}
			if (itemNode.ParseNode != null)
			{
				// Region markers return false even when the next sibling is an "as" line. That
				// line is then compiled as an item on its own.
				if (itemNode.ParseNode.HasChild(TokenType.RegionStart))
				{
					var dataString = itemNode.ParseNode.Child(TokenType.Data)?.FullText?.Trim();
					if (string.IsNullOrWhiteSpace(dataString))
						throw new Exception("Region start requires a data node.");
					return (generator.Term.CreateRegionStart(dataString), false);
				}
				else if (itemNode.ParseNode.HasChild(TokenType.RegionEnd))
				{
					return (generator.Term.CreateRegionEnd(), false);
				}
			}
			var term = CompileTerm(generator, itemNode);
			// Consumption is reported exactly when a parameter was found, so an "as" line without
			// brackets is left for the next iteration.
			return (LambdaCompiler.CompileCuteDoBlockItem(generator, term, parameterNode.WhenNotNull()), parameterNode != null);
		}
		/// <summary>
		/// Pairs each child with the sibling after it and steps over that sibling when it was
		/// consumed. With children [a, as [x], b], i=0 compiles a bound to x, i jumps to 2, and b
		/// compiles with no next sibling, giving two items.
		/// </summary>
		static IReadOnlyList<IDoBlockItem> CompileDoBlockItems(ICodedElementGenerator generator, ICountable<IndentNode> children)
		{
			var items = new List<IDoBlockItem>();
			for (var i = 0; i < children.Count; i++)
			{
				var child = children[i];
				IndentNode nextChild = i + 1 < children.Count ? children[i + 1] : null;
				var (item, skipNext) = CompileDoBlockItem(generator, child, nextChild);
				items.Add(item);
				i += skipNext ? 1 : 0;
			}
			return items;
		}
		static IDoBlockTerm CompileDoBlockTerm(ICodedElementGenerator generator, ICountable<IndentNode> children)
		{
			var items = CompileDoBlockItems(generator, children);
			// Validation runs before items[0] is read; the first item is then joined with the
			// remaining items as a linked list.
			LambdaTerm.AssertDoBlockItems(items.AsCountable());
			var joined = generator.Term.Join(items[0], items.AsCountable().Segment(1).AsLinkedList());
			return generator.Term.CreateDoBlock(joined);
		}
		static ILambdaTerm CompileTerm(ICodedElementGenerator generator, IndentNode indentNode)
		{
			// A node without its own parse node is a group, and its children form a nested do
			// block.
			if (!indentNode.IsGroup)
			{
				var parseNode = indentNode.NeedParseNode("term").Nodes[0];
				switch (parseNode.Token.Type)
				{
					case TokenType.String:
						return LambdaCompiler.CompileString(generator, parseNode);
					case TokenType.Numeric:
						// Literals are written with a dot, whatever the current culture.
						return generator.Term.CreateNumber(double.Parse(parseNode.Token.Text, System.Globalization.CultureInfo.InvariantCulture));
					case TokenType.Keywords:
						return CompileVariable(generator, indentNode);
					case TokenType.Operator:
						return CompileOperation(generator, indentNode);
					case TokenType.PlaceholderName:
					case TokenType.InlinePlaceholderName:
						// Both placeholder token kinds produce an unnamed placeholder; the
						// bracketed name is read separately by GetPlaceholderName.
						return generator.Term.CreatePlaceholder();
					default:
						throw new Exception($"Unexpected token type {parseNode.Token.Type}.");
				}
			}
			else
				return CompileDoBlockTerm(generator, indentNode.Children);
		}
		/// <summary>
		/// Strips one pair of enclosing square brackets and returns null when the trimmed text is
		/// not bracketed. "[n]" gives "n", "[]" gives "", and empty text gives null.
		/// </summary>
		public static string GetPlaceholderName(ParseNode placeholderNode)
		{
			var text = placeholderNode.FullText()?.Trim() ?? "";
			if (text.Length == 0 || text[0] != '[' || text[text.Length - 1] != ']')
				return null;
			return text.Substring(1, text.Length - 2);
		}
		/// <summary>
		/// Only the first top-level node is compiled; any later top-level nodes are ignored.
		/// </summary>
		static T ParseAndCompileFirst<T>(string code, Func<IndentNode, T> compile)
			where T : class
		{
			var indentElements = LanguageParser.Parse(code);
			if (indentElements.Count == 0)
				throw new ArgumentException("Code was empty.");
			return compile(indentElements[0]);
		}
		public static IDoBlockTerm CompileDoBlockTerm(ICodedElementGenerator generator, string code)
		{
			var indentElements = LanguageParser.Parse(code);
			if (indentElements.Count == 0)
				throw new ArgumentException("Code was empty.");
			return CompileDoBlockTerm(generator, indentElements);
		}
		public static IReadOnlyList<IDoBlockItem> CompileDoBlockItems(ICodedElementGenerator generator, string code)
		{
			var indentElements = LanguageParser.Parse(code);
			if (indentElements.Count == 0)
				throw new ArgumentException("Code was empty.");
			return CompileDoBlockItems(generator, indentElements);
		}
		public static IDoBlockItem CompileDoBlockItem(ICodedElementGenerator generator, string code)
		{
			var indentElements = LanguageParser.Parse(code);
			if (indentElements.Count == 0)
				throw new ArgumentException("Code was empty.");
			// The second top-level node is passed so that a trailing "as [...]" line binds the
			// result; other nodes are ignored.
			var (item, _) = CompileDoBlockItem(generator, indentElements[0], indentElements.Count > 1 ? indentElements[1] : null);
			return item;
		}
		public static IStructMember CompileStructMember(ICodedElementGenerator generator, string code)
		{
			return ParseAndCompileFirst(code, node => CompileStructMember(generator, node));
		}
		public static ILambdaTerm CompileTerm(ICodedElementGenerator generator, string code)
		{
			return ParseAndCompileFirst(code, node => CompileTerm(generator, node));
		}
		/// <summary>
		/// The line at index must start without whitespace, and its trimmed text is the name.
		/// Following lines that start with whitespace are appended, indentation kept, each ending
		/// with a line break. Index is left on the next unindented line or at the end. The caller
		/// drops blank lines, so indexing the first character is safe.
		/// </summary>
		static (string name, string value) ReadAssignment(IReadOnlyList<string> lines, ref int index)
		{
			if (IndentLanguageParser.IsWhitespace(lines[index][0]))
				throw new Exception("Expected global name.");
			var name = lines[index].Trim();
			var valueBuilder = new StringBuilder();
			while (++index < lines.Count)
			{
				if (IndentLanguageParser.IsWhitespace(lines[index][0]))
					valueBuilder.AppendLine(lines[index]);
				else
					break;
			}
			return (name, valueBuilder.ToString());
		}
		public static ICountable<IAssignmentElement> CompileAssignments(ICodedElementGenerator generator, string code)
		{
			// Lines are split on '\n', '\r' is stripped, and blank lines are removed. For "f\n
			// x\ng\n  y" this yields the pairs ("f", "  x") and ("g", "  y"), each value compiled
			// as its own do block.
			var lines = code.Split('\n').Select(line => line.Replace("\r", "")).Where(line => !string.IsNullOrWhiteSpace(line)).ToList();
			var assignments = new List<IAssignmentElement>();
			var index = 0;
			while (index < lines.Count)
			{
				var (name, value) = ReadAssignment(lines, ref index);
				var valueTerm = CompileDoBlockTerm(generator, value);
				assignments.Add(generator.Top.CreateAssignment(name, valueTerm));
			}
			return assignments.AsCountable();
		}
		/// <summary>
		/// Passed with ParseNodeTerm to every IndentLanguageParser built by LanguageParser.
		/// </summary>
		static readonly char[] Keywords = new[] { '.', '·' };
	}
	
}
