/*
 * Builds a readable message from a stack error. The message is the exception's first message,
 * followed by one "in" line for each stack item that meets two conditions: its source precedence
 * is at least UserTermSource.PRECEDENCE, and its source is a term. Each line shows that term's
 * label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Utils;
using Utilities;

namespace LambdaGUI.Lambda
{
  public static class StackErrorExtensions
  {
    public static string Stringify(this StackError stackError)
    {
      var termCodes = stackError.Stack.SelectMany(item =>
        {
          if (item.SourcePrecedence() >= UserTermSource.PRECEDENCE && item.Source is TermLambdaSource srcTerm)
            return new[] { srcTerm.Term.Label };
          return Enumerable.Empty<string>();
        }).ToList();

      // When no stack item qualifies, the suffix is empty and only the exception message remains.
      string positionsCode = termCodes.Count > 0 ? Strings.Join(termCodes.Select(termCode => $"in '{termCode}'"), Environment.NewLine).IndentDown("  ") : "";
      return $"{stackError.Exception.FirstMessage()}{positionsCode}";
    }
  }
}
