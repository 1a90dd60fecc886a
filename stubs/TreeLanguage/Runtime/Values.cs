// Replacement for the unavailable TreeLanguage library: run-time values and action values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Core.TypeChecking;
using Utilities;

namespace TreeLanguage.Core.Runtime
{
    public interface ILambdaValue
    {
    }

    public interface ILiteralValue<out T> : ILambdaValue
    {
        T Value { get; }
    }

    public sealed class LambdaVoid : ILambdaValue
    {
        public static readonly LambdaVoid Value = new LambdaVoid();

        private LambdaVoid()
        {
        }

        public override string ToString() => "void";
    }

    public sealed class BooleanValue : ILiteralValue<bool>
    {
        public static readonly BooleanValue True = new BooleanValue(true);
        public static readonly BooleanValue False = new BooleanValue(false);

        public bool Value { get; }

        private BooleanValue(bool value)
        {
            Value = value;
        }

        public static BooleanValue Of(bool value) => value ? True : False;

        public override string ToString() => Value ? "true" : "false";
    }

    public sealed class NumberValue : ILiteralValue<double>
    {
        public double Value { get; }

        public NumberValue(double value)
        {
            Value = value;
        }

        public override string ToString() => Value.ToString("R", CultureInfo.InvariantCulture);
    }

    public sealed class StringValue : ILiteralValue<string>
    {
        public string Value { get; }

        public StringValue(string value)
        {
            Value = value ?? "";
        }

        /// <summary>Escapes text for display between quotes (quotes not added): <c>\\ \" \n \t</c>.</summary>
        public static string EscapeInside(string raw)
        {
            var result = new StringBuilder();
            foreach (char c in raw ?? "")
            {
                switch (c)
                {
                    case '\\': result.Append("\\\\"); break;
                    case '"': result.Append("\\\""); break;
                    case '\n': result.Append("\\n"); break;
                    case '\t': result.Append("\\t"); break;
                    default: result.Append(c); break;
                }
            }
            return result.ToString();
        }

        public override string ToString() => "\"" + EscapeInside(Value) + "\"";
    }

    /// <summary>A list; its items are thunks, evaluated when needed.</summary>
    public sealed class ListValue : ILambdaValue
    {
        public IReadOnlyList<IStackAction<ILambdaValue>> Items { get; }

        public ListValue(IReadOnlyList<IStackAction<ILambdaValue>> items)
        {
            Items = items;
        }

        public override string ToString() => $"list of {Items.Count}";
    }

    /// <summary>A struct: named fields in order, each a thunk.</summary>
    public sealed class StructValue : ILambdaValue
    {
        public IReadOnlyList<KeyValuePair<string, IStackAction<ILambdaValue>>> Fields { get; }

        public StructValue(IReadOnlyList<KeyValuePair<string, IStackAction<ILambdaValue>>> fields)
        {
            Fields = fields;
        }

        public IMaybe<IStackAction<ILambdaValue>> Field(string name)
        {
            foreach (var field in Fields)
                if (field.Key == name)
                    return Maybe.Just(field.Value);
            return Maybe.Nothing<IStackAction<ILambdaValue>>();
        }

        public override string ToString() => "{" + string.Join(", ", Fields.Select(f => f.Key)) + "}";
    }

    /// <summary>An n-ary function: one call receives all arguments, as thunks.</summary>
    public sealed class LambdaFunction : ILambdaValue
    {
        public Func<ICountable<IStackAction<ILambdaValue>>, IStackAction<ILambdaValue>> Body { get; }

        public LambdaFunction(Func<ICountable<IStackAction<ILambdaValue>>, IStackAction<ILambdaValue>> body)
        {
            Body = body;
        }

        public IStackAction<ILambdaValue> Apply(ICountable<IStackAction<ILambdaValue>> arguments) => Body(arguments);

        public override string ToString() => "function";
    }

    /// <summary>The value of a type term (<c>type Number</c>).</summary>
    public sealed class TypeValue : ILambdaValue
    {
        public MetaType Type { get; }

        public TypeValue(MetaType type)
        {
            Type = type;
        }

        public override string ToString() => "type " + Type;
    }
}

namespace TreeLanguage.Core.Actions
{
    /// <summary>An action value: running it (Execute) performs its effects and yields a T.</summary>
    public interface ILambdaAction<out T> : ILambdaValue
        where T : ILambdaValue
    {
        IStackAction<T> Execute();
    }

    public static class LambdaAction
    {
        private sealed class ActionValue<T> : ILambdaAction<T>
            where T : ILambdaValue
        {
            private readonly Func<IStackAction<T>> body;

            public ActionValue(Func<IStackAction<T>> body)
            {
                this.body = body;
            }

            public IStackAction<T> Execute() => body();

            public override string ToString() => "action";
        }

        /// <summary>An action value whose body is built anew at every execution.</summary>
        internal static ILambdaAction<T> Create<T>(Func<IStackAction<T>> body)
            where T : ILambdaValue
        {
            return new ActionValue<T>(body);
        }

        public static IStackAction<ILambdaAction<T>> Complete<T>(Func<IStackAction<T>> body)
            where T : ILambdaValue
        {
            return StackMonad.Complete(Create(body));
        }

        public static IStackAction<ILambdaAction<T>> Complete<T>(IStackAction<T> action)
            where T : ILambdaValue
        {
            return Complete(() => action);
        }
    }
}
