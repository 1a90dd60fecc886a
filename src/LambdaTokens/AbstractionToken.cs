/*
 * Renders an abstraction term as an editable row of tokens: a keyword followed by an opening
 * parenthesis, the parameters separated by spaces, a closing parenthesis, and then the body after
 * a line break. Each edit request is routed by the child it targets. Body replacements go to the
 * page. Parameter replacements and moves go through the ParameterizedToken helpers. Parameter
 * insertions and removals go through the abstraction's integrated editable origin. The opening
 * token only offers insertion after itself.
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
  public sealed class AbstractionToken : LambdaTokenContainer, ICompositeOriginToken<ParameterToken>, IItemContainerToken<ParameterToken>
  {
    private IAbstractionTerm Abstraction => (IAbstractionTerm)Element;

    ICompositeOriginElement ICompositeOriginToken<ParameterToken>.Origin => Abstraction;

    private readonly KeywordToken ArgsOpeningToken;
    private readonly ICountable<ParameterToken> ParameterTokens;
    private readonly LambdaToken BodyToken;

    ICountable<ParameterToken> IItemContainerToken<ParameterToken>.ItemTokens => ParameterTokens;

    public AbstractionToken(Page<ICodedTopElement> envPage, IAbstractionTerm term)
      : base(envPage, term)
    {
      // The name and parenthesis are colored separately, as a keyword and as code.
      ArgsOpeningToken = new KeywordToken(envPage, ColoredString.Concat(new ColoredString[] { (LambdaTerm.GetAbstractionName(term), (byte)LambdaColor.Keyword), (" (", (byte)LambdaColor.Code) }));
      // Built once here, so the IndexOf and Contains lookups below work on the parameter tokens
      // created at construction.
      ParameterTokens = Abstraction.Parameters.SelectEager(p => new ParameterToken(envPage, p));
      BodyToken = LambdaToken.Create(envPage, Abstraction.Body);

      SetChildren(Enumerables.Concat(new IEnumerable<Token>[] {
        Countable.Unit(ArgsOpeningToken),
        ParameterTokens.Intercalate<Token>(() => new Token(" ", LambdaColor.Text)),
        Countable.Units<Token>(new Token(")", LambdaColor.Code), new LineBreakToken(true, BodyToken)) }));
    }

    public override TokenOptions GetChildOptions(LambdaToken child)
    {
      if (child == ArgsOpeningToken)
        return TokenOptions.InsertHorizAfter;

      // Remove is offered only when there are at least two parameters. For example, with
      // parameters x and y each can be removed, but a lone x cannot.
      if (ParameterTokens.Contains(child))
        return TokenOptions.Edit | (ParameterTokens.Count > 1 ? TokenOptions.Remove : TokenOptions.None) | TokenOptions.RemoveHoriz | TokenOptions.InsertHoriz | ParameterizedToken.GetMovingOptions(this, child);
      if (child == BodyToken)
        return TokenOptions.Edit;

      return TokenOptions.None;
    }

    public override void ReplaceChild(LambdaToken child, object element, ref bool allowInsert)
    {
      // The opening token is fixed text, so a replacement aimed at it is ignored.
      if (child == ArgsOpeningToken)
        return;

      if (child == BodyToken)
        EnvPage.ReplaceCodedElement(Root.TopElement, Abstraction.Body, (ILambdaTerm)element);
      else if (ParameterTokens.Contains(child))
        ParameterizedToken.ReplaceParameter(this, (ParameterToken)child, (ParameterElement)element);
      else
        base.ReplaceChild(child, element, ref allowInsert); // will only happen if child is not in the abstraction
    }

    public override void InsertHorizontallyBeforeChild(LambdaToken child)
    {
      // The parameter's own index is the insertion point. Inserting before the first parameter
      // therefore uses 0.
      var i = ParameterTokens.IndexOf(child);
      EditableCompositeOrigin.GetIntegratedEditable(EnvPage, Abstraction).Insert(i);
    }

    public override void InsertHorizontallyAfterChild(LambdaToken child)
    {
      // Inserting after the opening token uses 0. Inserting after the parameter at index 1 uses 2.
      var i = child == ArgsOpeningToken ? 0 : ParameterTokens.IndexOf(child) + 1;
      EditableCompositeOrigin.GetIntegratedEditable(EnvPage, Abstraction).Insert(i);
    }

    public override void RemoveChild(LambdaToken child)
    {
      // The parameter's position in the list is the index removed from the abstraction.
      var i = ParameterTokens.IndexOf(child);
      EditableCompositeOrigin.GetIntegratedEditable(EnvPage, Abstraction).RemoveAt(i);
    }

    public override void MoveChild(LambdaToken child, bool forward)
    {
      ParameterizedToken.MoveItem(this, child, forward);
    }
  }
}
