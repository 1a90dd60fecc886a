/*
 * Wraps a child token as one argument line: a dot prefix token with no element, followed by the
 * child nested. Role lookups defer to the container's role for this whole token. Editing is
 * offered only when the child has an element, and removal only when that element is a term.
 * Parsing returns a do-block term: a term that is already a do block is kept, and any other term
 * is wrapped in a single-statement block.
 */
using LambdaGUI.Dummy;
using LambdaGUI.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using TreeLanguage.Core;
using static TreeLanguage.Core.EnvironmentManager;
using TreeLanguage.Core.TypeChecking;
using TreeLanguage.Utils;
using Utilities;

namespace LambdaGUI.LambdaTokens
{
  public class ArgumentToken : LambdaTokenContainer
  {
    private readonly LambdaToken Child;

    public ArgumentToken(Page<ICodedTopElement> envPage, LambdaToken child)
      : base(envPage, child.Element)
    {
      Child = child;
      // The prefix token is not Child, so GetChildOptions and ReplaceChild fall back to the base
      // for it.
      SetChildren(Countable.Units<Token>(new LambdaToken(envPage, null, new ColoredString("· " + new string(' ', 1), (byte)LambdaColor.Code)), new NestedToken(child)));
    }

    public override IMaybe<string> GetChildRole(LambdaToken child)
    {
      // Without a container, the role is Nothing.
      return Maybe.WhenNotNull(Container).And(c => c.GetChildRole(this));
    }

    public override TokenOptions GetChildOptions(LambdaToken child)
    {
      if (child == Child && child.Element != null)
      {
        var result = TokenOptions.Edit;
        if (child.Element is ILambdaTerm)
          result |= TokenOptions.Remove;
        return result;
      }

      return base.GetChildOptions(child);
    }

    public override void RemoveChild(LambdaToken child)
    {
      // If this argument can be removed, the whole argument is removed. Otherwise the child term
      // is cleared, and if the page refuses to clear it, an exception is thrown.
      if (Options.HasFlag(TokenOptions.Remove))
        Remove();
      else if (Child.Element is ILambdaTerm term && !EnvPage.ClearTerm(Root.TopElement, term))
        throw new Exception("This item cannot be removed.");
    }

    public override void ReplaceChild(LambdaToken child, object element, ref bool allowInsert)
    {
      if (child == Child && child.Element != null)
        EnvPage.ReplaceCodedElement(Root.TopElement, Child.Element, (ICodedElement)element);
      else
        base.ReplaceChild(child, element, ref allowInsert);
    }

    public override IErrorMonad Parse(string code)
    {
      return ParseTerm(code).Select(term =>
      {
        if (term is IDoBlockTerm)
          return term;
        // A term that is not a do block is wrapped in a single-statement do block built with the
        // page's term generator.
        return TermGenerator.CreateSingleDoBlockTerm(EnvPage.Generator.Term, term);
      });
    }
  }
}
