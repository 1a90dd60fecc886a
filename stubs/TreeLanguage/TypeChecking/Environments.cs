// Replacement for the unavailable TreeLanguage library: type environments, scopes and type-check results.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using TreeLanguage.Core.LambdaEnvironment;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Core.TypeChecking;
using Utilities;

namespace TreeLanguage.Core.LambdaEnvironment
{
    /// <summary>The result of a type check: the information about every checked term.</summary>
    public interface IExtraInfo
    {
        /// <summary>Keyed by term instance (reference identity).</summary>
        IReadOnlyDictionary<ILambdaTerm, LambdaTermInfo> TermInfos { get; }
        /// <summary>The final substitutions of the check; <see cref="LambdaTermInfo.Type"/> is read through them.</summary>
        Substitutions Substitutions { get; }
        LambdaTermInfo GetTermInfo(ILambdaTerm term);
    }

    public sealed class LambdaTermInfo
    {
        internal LambdaTermInfo(MetaType type, IExtraInfo parent, IDoubleScope<IGlobalType, MetaType> context)
        {
            Type = type;
            Parent = parent;
            Context = context;
            independentType = new Lazy<MetaType>(() => parent.Substitutions.Apply(type));
        }

        private readonly Lazy<MetaType> independentType;

        /// <summary>The type as inferred; valid with <c>Parent.Substitutions</c>.</summary>
        public MetaType Type { get; }
        /// <summary>The type with the final substitutions applied.</summary>
        public MetaType IndependentType => independentType.Value;
        public IExtraInfo Parent { get; }
        /// <summary>The globals and the locals (with their raw types) visible at the term.</summary>
        public IDoubleScope<IGlobalType, MetaType> Context { get; }
    }

    internal sealed class ExtraInfo : IExtraInfo
    {
        public static readonly ExtraInfo Empty = new ExtraInfo(Substitutions.Empty);

        private readonly Dictionary<ILambdaTerm, LambdaTermInfo> infos = new Dictionary<ILambdaTerm, LambdaTermInfo>(ReferenceComparer.Instance);

        public ExtraInfo(Substitutions substitutions)
        {
            Substitutions = substitutions;
        }

        public IReadOnlyDictionary<ILambdaTerm, LambdaTermInfo> TermInfos => infos;
        public Substitutions Substitutions { get; }

        public void Add(ILambdaTerm term, MetaType type, IDoubleScope<IGlobalType, MetaType> context)
        {
            infos[term] = new LambdaTermInfo(type, this, context);
        }

        /// <summary>Adds the infos of an earlier check (they still refer to their own Parent) for the terms not checked here.</summary>
        public void AddAll(IExtraInfo other)
        {
            foreach (var pair in other.TermInfos)
                if (!infos.ContainsKey(pair.Key))
                    infos[pair.Key] = pair.Value;
        }

        public LambdaTermInfo GetTermInfo(ILambdaTerm term)
        {
            return infos.TryGetValue(term, out var info) ? info : throw new KeyNotFoundException($"The term '{term.Label}' has not been type-checked.");
        }

        private sealed class ReferenceComparer : IEqualityComparer<ILambdaTerm>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();
            public bool Equals(ILambdaTerm x, ILambdaTerm y) => ReferenceEquals(x, y);
            public int GetHashCode(ILambdaTerm obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }
    }
}

namespace TreeLanguage.Core.TypeChecking
{
    public interface INamedPair<out T>
    {
        string Name { get; }
        T Value { get; }
    }

    /// <summary>Names visible to code, spelled as in code (<c>@Demo.Square</c>, <c>@.If</c>).</summary>
    public interface IScope<T> : IEnumerable<INamedPair<T>>
    {
        IMaybe<T> TryGetValue(string name);
    }

    /// <summary>A global layer and a local layer of names.</summary>
    public interface IDoubleScope<TGlobal, TLocal>
    {
        IEnumerable<string> LocalKeys();
        /// <summary>Calls <paramref name="local"/> when a local has that name, else <paramref name="global"/>; throws when neither has it.</summary>
        R Select<R>(string key, Func<TGlobal, R> global, Func<TLocal, R> local);
    }

    public interface ITypeEnvironment
    {
        IExtraInfo ExtraInfo { get; }
        GlobalItemMap GlobalItems { get; }
        IReadOnlyDictionary<string, IGlobalType> GetGlobalTypes();
        IScope<LambdaEnvironment.GlobalItem> ToScope();
    }

    /// <summary>A global defined outside the assignments, with a fixed type and a native value (e.g. a database entry).</summary>
    public interface ITypedGlobalElement : INamedTopElement
    {
        IGlobalType Type { get; }
        Func<IContext, IStackAction<ILambdaValue>> Value { get; }
    }

    public class RunInfo
    {
        public RunInfo(IGlobalType type, IStackAction<ILambdaValue> thunk, IExtraInfo extraInfo)
        {
            Type = type;
            Thunk = thunk;
            ExtraInfo = extraInfo;
        }

        public IGlobalType Type { get; }
        public IStackAction<ILambdaValue> Thunk { get; }
        public IExtraInfo ExtraInfo { get; }
    }

    /// <summary>The globals of an environment by key (<c>Demo.Square</c>, <c>If</c>), sorted.</summary>
    public sealed class GlobalItemMap : IEnumerable<KeyValuePair<string, LambdaEnvironment.GlobalItem>>
    {
        public static readonly GlobalItemMap Empty = new GlobalItemMap(ImmutableSortedDictionary<string, LambdaEnvironment.GlobalItem>.Empty);

        private readonly ImmutableSortedDictionary<string, LambdaEnvironment.GlobalItem> items;

        private GlobalItemMap(ImmutableSortedDictionary<string, LambdaEnvironment.GlobalItem> items)
        {
            this.items = items;
        }

        internal GlobalItemMap With(string key, LambdaEnvironment.GlobalItem item) => new GlobalItemMap(items.SetItem(key, item));

        public IMaybe<LambdaEnvironment.GlobalItem> TryGetValue(string key)
        {
            return items.TryGetValue(key, out var item) ? Maybe.Just(item) : Maybe.Nothing<LambdaEnvironment.GlobalItem>();
        }

        public bool TryGetValue(string key, out LambdaEnvironment.GlobalItem value) => items.TryGetValue(key, out value);
        public bool ContainsKey(string key) => items.ContainsKey(key);
        public IEnumerator<KeyValuePair<string, LambdaEnvironment.GlobalItem>> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>The code spelling of a global key: <c>@Demo.Square</c>, <c>@.If</c>.</summary>
        internal static string Spell(string key) => key.Contains('.') ? "@" + key : "@." + key;

        /// <summary>The key of a spelled or plain global name.</summary>
        internal static string KeyOf(string name)
        {
            name = name.Trim();
            if (name.StartsWith("@")) name = name.Substring(1);
            return name.StartsWith(".") ? name.Substring(1) : name;
        }
    }

    /// <summary>An immutable type environment: globals with their types and values, and the infos of the check that made it.</summary>
    public class LambdaEnvironment : ITypeEnvironment
    {
        public sealed class GlobalItem
        {
            public GlobalItem(IGlobalType type, ILambdaTerm term, Func<IContext, IStackAction<ILambdaValue>> value)
            {
                Type = type;
                Term = term;
                Value = value;
            }

            public IGlobalType Type { get; }
            /// <summary>The definition of a user assignment, else null.</summary>
            public ILambdaTerm Term { get; }
            /// <summary>The value of a native global, else null.</summary>
            public Func<IContext, IStackAction<ILambdaValue>> Value { get; }
        }

        /// <summary>A mutable layer over a base environment, which stays unchanged.</summary>
        public sealed class EnvironmentBuilder : ITypeEnvironment
        {
            private LambdaEnvironment current;

            internal EnvironmentBuilder(ITypeEnvironment baseEnvironment)
            {
                current = new LambdaEnvironment(baseEnvironment.GlobalItems, baseEnvironment.ExtraInfo);
            }

            public void Add(string name, IGlobalType type, Func<IContext, IStackAction<ILambdaValue>> value)
            {
                var key = GlobalItemMap.KeyOf(name);
                if (current.GlobalItems.ContainsKey(key))
                    throw new TypeCheckingException($"The global '{key}' is already defined.");
                current = new LambdaEnvironment(current.GlobalItems.With(key, new GlobalItem(type, null, value)), current.ExtraInfo);
            }

            public IExtraInfo ExtraInfo => current.ExtraInfo;
            public GlobalItemMap GlobalItems => current.GlobalItems;
            public IReadOnlyDictionary<string, IGlobalType> GetGlobalTypes() => current.GetGlobalTypes();
            public IScope<GlobalItem> ToScope() => current.ToScope();
        }

        private readonly Lazy<IReadOnlyDictionary<string, IGlobalType>> globalTypes;

        internal LambdaEnvironment(GlobalItemMap globalItems, IExtraInfo extraInfo)
        {
            GlobalItems = globalItems;
            ExtraInfo = extraInfo;
            globalTypes = new Lazy<IReadOnlyDictionary<string, IGlobalType>>(() => globalItems.ToDictionary(pair => pair.Key, pair => pair.Value.Type));
        }

        public IExtraInfo ExtraInfo { get; }
        public GlobalItemMap GlobalItems { get; }
        public IReadOnlyDictionary<string, IGlobalType> GetGlobalTypes() => globalTypes.Value;
        public IScope<GlobalItem> ToScope() => new GlobalScope(GlobalItems);

        private sealed class GlobalScope : IScope<GlobalItem>
        {
            private readonly GlobalItemMap items;

            public GlobalScope(GlobalItemMap items)
            {
                this.items = items;
            }

            public IMaybe<GlobalItem> TryGetValue(string name) => items.TryGetValue(GlobalItemMap.KeyOf(name));

            public IEnumerator<INamedPair<GlobalItem>> GetEnumerator()
            {
                return items.Select(pair => (INamedPair<GlobalItem>)new NamedPair<GlobalItem>(GlobalItemMap.Spell(pair.Key), pair.Value)).GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }

    internal sealed class NamedPair<T> : INamedPair<T>
    {
        public NamedPair(string name, T value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public T Value { get; }
        public override string ToString() => Name;
    }

    /// <summary>The scope of a term: the locals bound around it and the globals of its check.</summary>
    internal sealed class TermScope : IDoubleScope<IGlobalType, MetaType>
    {
        private readonly ImmutableSortedDictionary<string, MetaType> locals;
        private readonly Func<string, IGlobalType> globals;

        public TermScope(ImmutableSortedDictionary<string, MetaType> locals, Func<string, IGlobalType> globals)
        {
            this.locals = locals;
            this.globals = globals;
        }

        public IEnumerable<string> LocalKeys() => locals.Keys;

        public R Select<R>(string key, Func<IGlobalType, R> global, Func<MetaType, R> local)
        {
            if (locals.TryGetValue(key, out var type))
                return local(type);
            return global(globals(GlobalItemMap.KeyOf(key)) ?? throw new KeyNotFoundException($"'{key}' is not defined."));
        }
    }

    public static class BuiltInEnvironment
    {
        private static readonly Lazy<ITypeEnvironment> instance = new Lazy<ITypeEnvironment>(Create);

        /// <summary>The built-in globals the compiler emits, plus IO.Write and IO.Read.</summary>
        public static ITypeEnvironment Instance => instance.Value;

        private static ITypeEnvironment Create()
        {
            var number = BuiltInTypes.Number;
            var boolean = BuiltInTypes.Boolean;
            var a = new TypeVariable("a");
            var items = GlobalItemMap.Empty;

            void Add(string key, MetaType type, string documentation)
            {
                items = items.With(key, new LambdaEnvironment.GlobalItem(GlobalType.Create(type, new DocumentationAttribute(documentation)), null, BuiltInValues.Get(key)));
            }

            FunctionType Function(MetaType result, params (string name, MetaType type)[] parameters)
            {
                return new FunctionType(new ParameterList(parameters.Select(p => p.type), parameters.Select(p => p.name)), result);
            }

            Add("Core.Subtract", Function(number, ("minuend", number), ("subtrahend", number)), "The first number minus the second.");
            Add("Core.Divide", Function(number, ("dividend", number), ("divisor", number)), "The first number divided by the second.");
            Add("Core.Modulus", Function(number, ("dividend", number), ("divisor", number)), "The remainder of dividing the first number by the second.");
            Add("Core.LessThan", Function(boolean, ("left", number), ("right", number)), "Whether the first number is less than the second.");
            Add("Core.LessThanOrEqualTo", Function(boolean, ("left", number), ("right", number)), "Whether the first number is less than or equal to the second.");
            Add("Core.GreaterThan", Function(boolean, ("left", number), ("right", number)), "Whether the first number is greater than the second.");
            Add("Core.GreaterThanOrEqualTo", Function(boolean, ("left", number), ("right", number)), "Whether the first number is greater than or equal to the second.");
            Add("Core.Equal", Function(boolean, ("left", a), ("right", a)), "Whether the two values are equal.");
            Add("Core.NotEqual", Function(boolean, ("left", a), ("right", a)), "Whether the two values differ.");
            Add("Core.Not", Function(boolean, ("value", boolean)), "The negation of a boolean.");
            Add("Core.Unit", Function(BuiltInTypes.Action(a), ("value", a)), "An action that does nothing and gives the value.");
            Add("List.Sum", Function(number, ("numbers", BuiltInTypes.List(number))), "The sum of the numbers (0 for none).");
            Add("List.Product", Function(number, ("numbers", BuiltInTypes.List(number))), "The product of the numbers (1 for none).");
            Add("List.Conjunction", Function(boolean, ("conditions", BuiltInTypes.List(boolean))), "Whether all the booleans are true.");
            Add("List.Disjunction", Function(boolean, ("conditions", BuiltInTypes.List(boolean))), "Whether any of the booleans is true.");
            Add("If", Function(a, ("condition", boolean), ("then", a), ("else", a)), "The second argument when the condition is true, else the third.");
            Add("IO.Write", Function(BuiltInTypes.Action(BuiltInTypes.Void), ("text", BuiltInTypes.String)), "An action that writes the text to the console.");
            Add("IO.Read", BuiltInTypes.Action(BuiltInTypes.String), "An action that waits for the next line entered in the console and gives it.");
            return new LambdaEnvironment(items, TreeLanguage.Core.LambdaEnvironment.ExtraInfo.Empty);
        }
    }
}
