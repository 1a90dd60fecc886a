/*
 * Holds one line's parse node and its indented children; a null parse node marks a group, and
 * NeedParseNode throws a syntax error naming the expected element.
 */
using System;
using TreeLanguage.Parsing;
using TreeLanguage.Core;
using Utilities;
using TreeLanguage.Core.TypeChecking;

namespace LambdaGUI.LambdaTokens.Parsing
{
	public class IndentNode
	{
		public ParseNodeEx ParseNode { get; }
		public ICountable<IndentNode> Children { get; }
		public bool IsGroup => ParseNode == null;
		public IndentNode(ParseNodeEx parseNode, ICountable<IndentNode> children)
		{
			ParseNode = parseNode;
			Children = children;
		}
		public ParseNodeEx NeedParseNode(string elementName)
		{
			return ParseNode ?? throw new Exception($"Syntax error: expected {elementName}.");
		}
	}
}
