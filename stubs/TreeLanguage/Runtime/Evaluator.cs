// Replacement for the unavailable TreeLanguage library: the evaluator of terms and the built-in global values.
using System;
using System.Collections.Generic;
using System.Linq;
using TreeLanguage.Core.Actions;
using TreeLanguage.Core.TypeChecking;
using Utilities;

namespace TreeLanguage.Core.Runtime
{
    /// <summary>
    /// Evaluates terms lazily: arguments, list items, struct fields and bindings are memoised thunks. Every
    /// evaluation of a term whose source has precedence 2 or more is a step.
    /// </summary>
    public static class Evaluator
    {
        public static IStackAction<ILambdaValue> Evaluate(ITypeEnvironment env, ILambdaTerm term)
        {
            // Global values are shared within one run only: some depend on the running context.
            return StackMonad.WithContext(context => new Evaluation(env, context).Eval(term, Scope.Empty));
        }

        /// <summary>Runs an action value and gives its result.</summary>
        internal static IStackAction<ILambdaValue> Execute(ILambdaValue value)
        {
            return value is ILambdaAction<ILambdaValue> action
                ? action.Execute()
                : new InvalidCastException($"An action was expected, not {StackMonad.Describe(value)}.").Fail<ILambdaValue>();
        }

        private sealed class Scope
        {
            public static readonly Scope Empty = new Scope(null, null, null);

            private readonly string name;
            private readonly IStackAction<ILambdaValue> value;
            private readonly Scope parent;

            private Scope(string name, IStackAction<ILambdaValue> value, Scope parent)
            {
                this.name = name;
                this.value = value;
                this.parent = parent;
            }

            public Scope Bind(ParameterElement parameter, IStackAction<ILambdaValue> thunk)
            {
                return parameter.Name.HasValue ? new Scope(parameter.Name.Value, thunk, this) : this;
            }

            public IStackAction<ILambdaValue> Find(string key)
            {
                for (var scope = this; scope != Empty; scope = scope.parent)
                    if (scope.name == key)
                        return scope.value;
                return null;
            }
        }

        private sealed class Evaluation
        {
            private readonly ITypeEnvironment env;
            private readonly IContext context;
            private readonly Dictionary<string, IStackAction<ILambdaValue>> globals = new Dictionary<string, IStackAction<ILambdaValue>>();

            public Evaluation(ITypeEnvironment env, IContext context)
            {
                this.env = env;
                this.context = context;
            }

            public IStackAction<ILambdaValue> Eval(ILambdaTerm term, Scope scope)
            {
                // A do block is not a step of its own: a one-item block is its term, and a longer one only makes an action value.
                if ((term.Source?.SourcePrecedence ?? 0) >= 2 && !(term is IDoBlockTerm))
                    return StackMonad.Step(new TermLambdaSource(term), () => EvalTerm(term, scope));
                return StackMonad.Delay(() => EvalTerm(term, scope));
            }

            private IStackAction<ILambdaValue> Thunk(ILambdaTerm term, Scope scope)
            {
                return StackMonad.Memo(() => Eval(term, scope));
            }

            private IStackAction<ILambdaValue> EvalTerm(ILambdaTerm term, Scope scope)
            {
                switch (term)
                {
                    case ILiteralTerm<double> number:
                        return Value(new NumberValue(number.Value));
                    case ILiteralTerm<string> text:
                        return Value(new StringValue(text.Value));
                    case ILiteralTerm<bool> boolean:
                        return Value(BooleanValue.Of(boolean.Value));
                    case IVariableTerm variable:
                        return variable.FullName == null ? Local(variable, scope) : Global(variable.FullName.FullName);
                    case IAbstractionTerm abstraction:
                        return Value(new LambdaFunction(args =>
                        {
                            var inner = scope;
                            for (int i = 0; i < abstraction.Parameters.Count && i < args.Count; i++)
                                inner = inner.Bind(abstraction.Parameters[i], args[i]);
                            return Eval(abstraction.Body, inner);
                        }));
                    case IApplicationTerm application:
                        var arguments = application.Arguments.Select(arg => Thunk(arg, scope)).ToCountable();
                        return Eval(application.Function, scope).Continue(f => f is LambdaFunction function
                            ? function.Apply(arguments)
                            : new InvalidCastException($"A function was expected, not {StackMonad.Describe(f)}.").Fail<ILambdaValue>());
                    case IArrayTerm array:
                        return Value(new ListValue(array.Items.Select(item => Thunk(item, scope)).ToList()));
                    case IStructTerm structure:
                        return Value(new StructValue(structure.Members
                            .Select(m => new KeyValuePair<string, IStackAction<ILambdaValue>>(m.Parameter.Name.HasValue ? m.Parameter.Name.Value : "", Thunk(m.Value, scope)))
                            .ToList()));
                    case IDoBlockTerm block:
                        return DoBlock(block, scope);
                    case ITypeTerm type:
                        return Value(new TypeValue(type.Type));
                    case IPlaceholderTerm _:
                        return new InvalidOperationException("A placeholder cannot be evaluated; fill it in first.").Fail<ILambdaValue>();
                    default:
                        return new NotSupportedException($"Cannot evaluate '{term.Label}'.").Fail<ILambdaValue>();
                }
            }

            private static IStackAction<ILambdaValue> Value(ILambdaValue value) => value.Complete();

            private static IStackAction<ILambdaValue> Local(IVariableTerm variable, Scope scope)
            {
                return scope.Find(variable.Name)
                    ?? new InvalidOperationException($"The variable '{variable.Name}' is not defined.").Fail<ILambdaValue>();
            }

            private IStackAction<ILambdaValue> Global(string key)
            {
                if (globals.TryGetValue(key, out var thunk))
                    return thunk;
                var item = env.GlobalItems.TryGetValue(key);
                if (!item.HasValue)
                    return new InvalidOperationException($"The global '{key}' is not defined.").Fail<ILambdaValue>();
                var global = item.Value;
                if (global.Term != null)
                    thunk = StackMonad.Memo(() => Eval(global.Term, Scope.Empty));
                else if (global.Value != null)
                    thunk = StackMonad.Memo(() => global.Value(context));
                else
                    return new InvalidOperationException($"The global '{key}' has no value.").Fail<ILambdaValue>();
                globals[key] = thunk;
                return thunk;
            }

            /// <summary>
            /// A block of one item without output is its term; otherwise the block is an action running each item's
            /// action in turn, binding its outputs, and giving the last item's result.
            /// </summary>
            private IStackAction<ILambdaValue> DoBlock(IDoBlockTerm block, Scope scope)
            {
                var items = new List<ITermDoBlockItem>();
                for (IDoBlockItem item = block.FirstItem; item != null; item = item.Next.HasValue ? item.Next.Value : null)
                    if (item is ITermDoBlockItem termItem)
                        items.Add(termItem);
                if (items.Count == 1 && items[0] is INoneDoBlockItem)
                    return Eval(items[0].Term, scope);
                return Value(LambdaAction.Create(() => RunItems(items, 0, scope)));
            }

            private IStackAction<ILambdaValue> RunItems(List<ITermDoBlockItem> items, int index, Scope scope)
            {
                var item = items[index];
                if (!item.Bind && index < items.Count - 1)
                    return RunItems(items, index + 1, BindOutputs(item, Thunk(item.Term, scope), scope));
                var result = Eval(item.Term, scope).Continue(Execute);
                if (index == items.Count - 1)
                    return result;
                return result.Continue(value => RunItems(items, index + 1, BindOutputs(item, value.Complete(), scope)));
            }

            /// <summary>Binds the single output, or the fields of a struct result in order.</summary>
            private static Scope BindOutputs(ITermDoBlockItem item, IStackAction<ILambdaValue> result, Scope scope)
            {
                switch (item)
                {
                    case ISingleDoBlockItem single:
                        return scope.Bind(single.Parameter, result);
                    case IManyDoBlockItem many:
                        for (int i = 0; i < many.Parameters.Count; i++)
                        {
                            int index = i;
                            scope = scope.Bind(many.Parameters[i], StackMonad.Memo(() => result.Continue(value => Field(value, many.Parameters[index], index))));
                        }
                        return scope;
                    default:
                        return scope;
                }
            }

            private static IStackAction<ILambdaValue> Field(ILambdaValue value, ParameterElement parameter, int index)
            {
                if (!(value is StructValue structure))
                    return new InvalidCastException($"A struct was expected, not {StackMonad.Describe(value)}.").Fail<ILambdaValue>();
                var named = parameter.Name.HasValue ? structure.Field(parameter.Name.Value) : Maybe.Nothing<IStackAction<ILambdaValue>>();
                if (named.HasValue)
                    return named.Value;
                return index < structure.Fields.Count ? structure.Fields[index].Value
                    : new InvalidOperationException($"The struct has no field {index + 1}.").Fail<ILambdaValue>();
            }
        }
    }
}
