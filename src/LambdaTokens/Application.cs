/*
 * Token types for application terms. ApplicationToken shows a variable used as the function,
 * followed by its arguments, each after a line break, and marks the arguments as fixed.
 * ApplicationWrapToken shows a fixed name before the arguments instead, colored as an operator or
 * a keyword. Its subclasses only choose that name. As a result, operators are laid out prefix: for
 * example, "<" comes first and each argument follows on its own line.
 */
using LambdaGUI.Dummy;
using LambdaGUI.Utils;
using System.Linq;
using TreeLanguage.Core;
using static TreeLanguage.Core.EnvironmentManager;
using Utilities;

namespace LambdaGUI.LambdaTokens
{
  public sealed class ApplicationToken : InvocableToken
  {
    public ApplicationToken(Page<ICodedTopElement> envPage, IApplicationTerm application)
      : base(envPage, application)
    {
      FixedArguments = true;

      // The cast requires the function to be a variable term. Any other function term makes this
      // constructor throw InvalidCastException.
      var functionToken = new VariableToken(envPage, (IVariableTerm)application.Function); // no need to parenthesize, since variable term
      // ArgumentTokens comes from the base constructor. Each argument token is wrapped in a
      // line-break token placed after the function token.
      SetChildren(Countable.Unit<Token>(functionToken).Concat(ArgumentTokens.SelectLazy(argToken => new LineBreakToken(true, argToken))));
    }
  }

  public abstract class ApplicationWrapToken : InvocableToken
  {
    public ApplicationWrapToken(Page<ICodedTopElement> envPage, IApplicationTerm application, string name, bool isOperator = false)
      : base(envPage, application)
    {
      // isOperator selects operator coloring for the name. Otherwise the name is colored as a
      // keyword.
      SetChildren(Countable.Unit(new Token(name, isOperator ? LambdaColor.Operator : LambdaColor.Keyword)).Concat(ArgumentTokens.SelectLazy(argToken => new LineBreakToken(true, argToken))));
    }
  }

  /// <summary>
  /// This is the only subclass that leaves isOperator false, so "not" is colored as a keyword.
  /// </summary>
  public class NegationToken : ApplicationWrapToken
  {
    public NegationToken(Page<ICodedTopElement> envPage, IApplicationTerm term)
      : base(envPage, term, "not")
    {
    }
  }

  public class MinusToken : ApplicationWrapToken
  {
    public MinusToken(Page<ICodedTopElement> envPage, IApplicationTerm term)
      : base(envPage, term, "-", true)
    {
    }
  }

  public class DivideToken : ApplicationWrapToken
  {
    public DivideToken(Page<ICodedTopElement> envPage, IApplicationTerm term)
      : base(envPage, term, "/", true)
    {
    }
  }

  public class ModToken : ApplicationWrapToken
  {
    public ModToken(Page<ICodedTopElement> envPage, IApplicationTerm term)
      : base(envPage, term, "%", true)
    {
    }
  }

  public class LessThanToken : ApplicationWrapToken
  {
    public LessThanToken(Page<ICodedTopElement> envPage, IApplicationTerm term)
      : base(envPage, term, "<", true)
    {
    }
  }

  public class LessThanOrEqualToken : ApplicationWrapToken
  {
    public LessThanOrEqualToken(Page<ICodedTopElement> envPage, IApplicationTerm term)
      : base(envPage, term, "<=", true)
    {
    }
  }

  public class GreaterThanToken : ApplicationWrapToken
  {
    public GreaterThanToken(Page<ICodedTopElement> envPage, IApplicationTerm term)
      : base(envPage, term, ">", true)
    {
    }
  }

  public class GreaterThanOrEqualToken : ApplicationWrapToken
  {
    public GreaterThanOrEqualToken(Page<ICodedTopElement> envPage, IApplicationTerm term)
      : base(envPage, term, ">=", true)
    {
    }
  }

  public class EqualsToken : ApplicationWrapToken
  {
    public EqualsToken(Page<ICodedTopElement> envPage, IApplicationTerm term)
      : base(envPage, term, "=", true)
    {
    }
  }

  public class NotEqualsToken : ApplicationWrapToken
  {
    public NotEqualsToken(Page<ICodedTopElement> envPage, IApplicationTerm term)
      : base(envPage, term, "<>", true)
    {
    }
  }
}
