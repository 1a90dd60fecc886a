// Replacement for the unavailable TreeLanguage library: the values of the built-in globals.
using System;
using System.Collections.Generic;
using System.Linq;
using TreeLanguage.Core.Actions;
using Utilities;

namespace TreeLanguage.Core.Runtime
{
    public static class BuiltInValues
    {
        private static readonly Dictionary<string, Func<IContext, IStackAction<ILambdaValue>>> values =
            new Dictionary<string, Func<IContext, IStackAction<ILambdaValue>>>
            {
                ["Core.Subtract"] = _ => Numbers2((a, b) => Number(a - b)),
                ["Core.Divide"] = _ => Numbers2((a, b) => b == 0 ? DivisionByZero() : Number(a / b)),
                ["Core.Modulus"] = _ => Numbers2((a, b) => b == 0 ? DivisionByZero() : Number(a % b)),
                ["Core.LessThan"] = _ => Compare(c => c < 0),
                ["Core.LessThanOrEqualTo"] = _ => Compare(c => c <= 0),
                ["Core.GreaterThan"] = _ => Compare(c => c > 0),
                ["Core.GreaterThanOrEqualTo"] = _ => Compare(c => c >= 0),
                ["Core.Equal"] = _ => Function(args => Equal(args[0], args[1]).Select(BooleanValue.Of)),
                ["Core.NotEqual"] = _ => Function(args => Equal(args[0], args[1]).Select(equal => BooleanValue.Of(!equal))),
                ["Core.Not"] = _ => Function(args => Boolean(args[0]).Select(b => (ILambdaValue)BooleanValue.Of(!b))),
                ["Core.Unit"] = _ => Function(args => LambdaAction.Create(() => args[0]).Complete<ILambdaValue>()),
                ["List.Sum"] = _ => Function(args => Items(args[0]).Continue(items => Fold(items, 0, 0.0, Number, (sum, x) => sum + x))),
                ["List.Product"] = _ => Function(args => Items(args[0]).Continue(items => Fold(items, 0, 1.0, Number, (product, x) => product * x))),
                ["List.Conjunction"] = _ => Function(args => Items(args[0]).Continue(items => Until(items, 0, false))),
                ["List.Disjunction"] = _ => Function(args => Items(args[0]).Continue(items => Until(items, 0, true))),
                ["If"] = _ => Function(args => Boolean(args[0]).Continue(condition => condition ? args[1] : args[2])),
                ["IO.Write"] = context => Function(args => LambdaAction.Create(() =>
                    args[0].ContinueAsLiteral(text => Logger(context).Continue(logger =>
                    {
                        logger.Write(text);
                        return (IStackAction<ILambdaValue>)LambdaStackMonad.Void;
                    }))).Complete<ILambdaValue>()),
                ["IO.Read"] = context => LambdaAction.Create(() =>
                    Logger(context).Continue(logger => (IStackAction<ILambdaValue>)logger.Read())).Complete<ILambdaValue>(),
            };

        /// <summary>The value of a built-in global (key without '@', e.g. <c>Core.Subtract</c>); IO reaches the context's logger.</summary>
        public static Func<IContext, IStackAction<ILambdaValue>> Get(string key)
        {
            return values.TryGetValue(key, out var value) ? value : throw new KeyNotFoundException($"There is no built-in '{key}'.");
        }

        private static IStackAction<ILambdaValue> Function(Func<ICountable<IStackAction<ILambdaValue>>, IStackAction<ILambdaValue>> body)
        {
            return new LambdaFunction(body).Complete<ILambdaValue>();
        }

        private static IStackAction<ILambdaValue> Number(double value) => new NumberValue(value).Complete<ILambdaValue>();

        private static IStackAction<ILambdaValue> DivisionByZero() => LambdaStackMonad.Fail(new DivideByZeroException("Division by zero."));

        private static IStackAction<IThreadLogger> Logger(IContext context)
        {
            return context?.Logger != null ? context.Logger.Complete()
                : new InvalidOperationException("This run has no console to read from or write to.").Fail<IThreadLogger>();
        }

        private static IStackAction<T> Literal<T>(IStackAction<ILambdaValue> thunk)
        {
            return thunk.Continue(v => v is ILiteralValue<T> literal ? literal.Value.Complete()
                : new InvalidCastException($"A {typeof(T).Name} was expected, not {StackMonad.Describe(v)}.").Fail<T>());
        }

        private static IStackAction<double> Number(IStackAction<ILambdaValue> thunk) => Literal<double>(thunk);

        private static IStackAction<bool> Boolean(IStackAction<ILambdaValue> thunk) => Literal<bool>(thunk);

        private static IStackAction<IReadOnlyList<IStackAction<ILambdaValue>>> Items(IStackAction<ILambdaValue> thunk)
        {
            return thunk.Continue(v => v is ListValue list ? list.Items.Complete()
                : new InvalidCastException($"A list was expected, not {StackMonad.Describe(v)}.").Fail<IReadOnlyList<IStackAction<ILambdaValue>>>());
        }

        private static IStackAction<ILambdaValue> Numbers2(Func<double, double, IStackAction<ILambdaValue>> operation)
        {
            return Function(args => Number(args[0]).Continue(a => Number(args[1]).Continue(b => operation(a, b))));
        }

        private static IStackAction<ILambdaValue> Compare(Func<int, bool> test)
        {
            return Numbers2((a, b) => BooleanValue.Of(test(a.CompareTo(b))).Complete<ILambdaValue>());
        }

        private static IStackAction<ILambdaValue> Fold(IReadOnlyList<IStackAction<ILambdaValue>> items, int index, double total, Func<IStackAction<ILambdaValue>, IStackAction<double>> read, Func<double, double, double> combine)
        {
            if (index == items.Count)
                return Number(total);
            return read(items[index]).Continue(x => Fold(items, index + 1, combine(total, x), read, combine));
        }

        /// <summary>Conjunction (stop = false) or disjunction (stop = true), stopping at the first item equal to stop.</summary>
        private static IStackAction<ILambdaValue> Until(IReadOnlyList<IStackAction<ILambdaValue>> items, int index, bool stop)
        {
            if (index == items.Count)
                return BooleanValue.Of(!stop).Complete<ILambdaValue>();
            return Boolean(items[index]).Continue(b => b == stop ? BooleanValue.Of(stop).Complete<ILambdaValue>() : Until(items, index + 1, stop));
        }

        /// <summary>Structural equality; functions and actions cannot be compared.</summary>
        private static IStackAction<bool> Equal(IStackAction<ILambdaValue> left, IStackAction<ILambdaValue> right)
        {
            return left.Continue(a => right.Continue(b => Equal(a, b)));
        }

        private static IStackAction<bool> Equal(ILambdaValue a, ILambdaValue b)
        {
            switch (a)
            {
                case NumberValue x when b is NumberValue y: return (x.Value == y.Value).Complete<bool>();
                case StringValue x when b is StringValue y: return (x.Value == y.Value).Complete<bool>();
                case BooleanValue x when b is BooleanValue y: return (x.Value == y.Value).Complete<bool>();
                case LambdaVoid _ when b is LambdaVoid: return true.Complete<bool>();
                case TypeValue x when b is TypeValue y: return (x.Type.ToString() == y.Type.ToString()).Complete<bool>();
                case ListValue x when b is ListValue y:
                    return x.Items.Count != y.Items.Count ? false.Complete<bool>()
                        : All(x.Items.Zip(y.Items, (p, q) => (p, q)).ToList(), 0);
                case StructValue x when b is StructValue y:
                    return x.Fields.Count != y.Fields.Count || x.Fields.Any(f => !y.Field(f.Key).HasValue) ? false.Complete<bool>()
                        : All(x.Fields.Select(f => (f.Value, y.Field(f.Key).Value)).ToList(), 0);
                default:
                    return new InvalidOperationException($"Cannot compare {StackMonad.Describe(a)} with {StackMonad.Describe(b)}.").Fail<bool>();
            }
        }

        private static IStackAction<bool> All(List<(IStackAction<ILambdaValue>, IStackAction<ILambdaValue>)> pairs, int index)
        {
            if (index == pairs.Count)
                return true.Complete<bool>();
            return Equal(pairs[index].Item1, pairs[index].Item2).Continue(equal => equal ? All(pairs, index + 1) : false.Complete<bool>());
        }
    }
}
