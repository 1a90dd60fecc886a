// Replacement for the unavailable TreeLanguage library: the type representation (MetaType and its kinds, substitutions, printing).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TreeLanguage.Core.LambdaEnvironment;
using TreeLanguage.Core.TypeChecking;
using Utilities;

namespace TreeLanguage.Core
{
    public static class BuiltInTypes
    {
        public static readonly NamedType Number = new NamedType("Number");
        public static readonly NamedType String = new NamedType("String");
        public static readonly NamedType Boolean = new NamedType("Boolean");
        public static readonly NamedType Void = new NamedType("Void");
        public static readonly NamedType JsonString = new NamedType("JsonString");
        public static readonly NamedType Type = new NamedType("Type");
        /// <summary>The constructors of the composite types <c>List a</c> and <c>Action a</c>.</summary>
        public static readonly NamedType ListConstructor = new NamedType("List");
        public static readonly NamedType ActionConstructor = new NamedType("Action");

        public static CompositeType List(MetaType item) => new CompositeType(ListConstructor, item);
        public static CompositeType Action(MetaType result) => new CompositeType(ActionConstructor, result);
    }
}

namespace TreeLanguage.Core.TypeChecking
{
    public class TypeCheckingException : Exception
    {
        public TypeCheckingException(string message) : base(message)
        {
        }
    }

    /// <summary>A type; immutable. Type variables are compared by reference.</summary>
    public abstract class MetaType
    {
        internal abstract IEnumerable<MetaType> Children { get; }

        /// <summary>The same type with every variable replaced by <paramref name="f"/>'s answer.</summary>
        internal abstract MetaType Map(Func<TypeVariable, MetaType> f);

        internal IEnumerable<TypeVariable> FreeVariables()
        {
            return this is TypeVariable v ? new[] { v } : Children.SelectMany(c => c.FreeVariables()).Distinct();
        }

        public IMaybe<FunctionType> WhenFunction(Substitutions s)
        {
            return Maybe.WhenAs<FunctionType>(s.Apply(this));
        }

        /// <summary>The type as a monad composite (<c>Action a</c>, the only monad of the language).</summary>
        public IMaybe<CompositeType> WhenMonadComposite(Substitutions s, ITypeEnvironment env)
        {
            return Maybe.WhenAs<CompositeType>(s.Apply(this)).If(c => c.IsApplicationOf(BuiltInTypes.ActionConstructor));
        }

        public override string ToString()
        {
            return TypePrinter.Print(this);
        }

        public string ToString(Substitutions s, bool b1, bool b2)
        {
            return s.Apply(this).ToString();
        }
    }

    public sealed class NamedType : MetaType
    {
        public string Name { get; }

        public NamedType(string name)
        {
            Name = name;
        }

        internal override IEnumerable<MetaType> Children => Enumerable.Empty<MetaType>();
        internal override MetaType Map(Func<TypeVariable, MetaType> f) => this;
    }

    /// <summary>A constructor applied to arguments: <c>Members[0]</c> is the constructor, the rest its arguments.</summary>
    public sealed class CompositeType : MetaType
    {
        public ICountable<MetaType> Members { get; }

        public CompositeType(MetaType constructor, params MetaType[] arguments)
        {
            Members = new[] { constructor }.Concat(arguments).ToCountable();
        }

        internal bool IsApplicationOf(NamedType constructor)
        {
            return Members[0] is NamedType n && n.Name == constructor.Name && Members.Count == 2;
        }

        internal override IEnumerable<MetaType> Children => Members;
        internal override MetaType Map(Func<TypeVariable, MetaType> f) => new CompositeType(Members[0].Map(f), Members.Skip(1).Select(m => m.Map(f)).ToArray());
    }

    public sealed class TypeVariable : MetaType
    {
        /// <summary>The name written in a type text, null for variables made by inference (printing renames all variables a, b, …).</summary>
        public string Name { get; }

        public TypeVariable(string name = null)
        {
            Name = name;
        }

        internal override IEnumerable<MetaType> Children => Enumerable.Empty<MetaType>();
        internal override MetaType Map(Func<TypeVariable, MetaType> f) => f(this);
    }

    /// <summary>An n-ary function with (optionally) named parameters.</summary>
    public sealed class FunctionType : MetaType
    {
        public ParameterList Parameters { get; }
        public MetaType Result { get; }

        public FunctionType(ParameterList parameters, MetaType result)
        {
            Parameters = parameters;
            Result = result;
        }

        public FunctionType(MetaType result, params MetaType[] parameters) : this(new ParameterList(parameters, null), result)
        {
        }

        internal override IEnumerable<MetaType> Children => Parameters.Members.Concat(new[] { Result });
        internal override MetaType Map(Func<TypeVariable, MetaType> f) => new FunctionType(Parameters.Map(f), Result.Map(f));
    }

    /// <summary>A record with named fields.</summary>
    public sealed class StructType : MetaType
    {
        /// <summary>The fields: names and types.</summary>
        public ParameterList Parameters { get; }

        public StructType(ParameterList fields)
        {
            Parameters = fields;
        }

        public static IMaybe<StructType> FromMetaType(Substitutions s, MetaType type)
        {
            return Maybe.WhenAs<StructType>(s.Apply(type));
        }

        internal override IEnumerable<MetaType> Children => Parameters.Members;
        internal override MetaType Map(Func<TypeVariable, MetaType> f) => new StructType(Parameters.Map(f));
    }

    [Flags]
    public enum NameFixing
    {
        NoFix = 0,
        /// <summary>lowerCamelCase.</summary>
        CammelCase = 1,
        /// <summary>Characters that cannot be in a name become '_'.</summary>
        ValidCharacters = 2,
        /// <summary>Keywords of the language are not used as names.</summary>
        AvoidKeywords = 4,
    }

    /// <summary>The parameters of a function type or the fields of a struct type.</summary>
    public sealed class ParameterList
    {
        private static readonly string[] Keywords = { "function", "reader", "struct", "extract", "invoke", "list", "not", "return", "and", "or", "if", "as", "true", "false", "type" };

        public ICountable<MetaType> Members { get; }
        /// <summary>One entry per member; null for an unnamed parameter.</summary>
        public ICountable<string> Names { get; }

        public ParameterList(IEnumerable<MetaType> members, IEnumerable<string> names)
        {
            Members = members.ToCountable();
            Names = (names ?? Members.Select(_ => (string)null)).ToCountable();
            if (Names.Count != Members.Count)
                throw new ArgumentException("There must be one name per member.");
        }

        internal ParameterList Map(Func<TypeVariable, MetaType> f) => new ParameterList(Members.Select(m => m.Map(f)), Names);

        /// <summary>One name per member: the declared one, else one made from its type; all distinct and not in <paramref name="usedNames"/>.</summary>
        public ICountable<string> GetDistinctNames(IExtraInfo info, NameFixing fix, IEnumerable<string> usedNames = null)
        {
            var used = new HashSet<string>(usedNames ?? Enumerable.Empty<string>());
            if (fix.HasFlag(NameFixing.AvoidKeywords))
                used.UnionWith(Keywords);
            var result = new List<string>();
            for (int i = 0; i < Members.Count; i++)
            {
                var name = Names[i] ?? NameFromType(Members[i]);
                if (fix.HasFlag(NameFixing.ValidCharacters))
                    name = ParameterElement.FixName(name);
                if (name.Length == 0)
                    name = "value";
                if (fix.HasFlag(NameFixing.CammelCase))
                    name = char.ToLowerInvariant(name[0]) + name.Substring(1);
                var candidate = name;
                for (int n = 2; used.Contains(candidate); n++)
                    candidate = name + n;
                used.Add(candidate);
                result.Add(candidate);
            }
            return result.ToCountable();
        }

        private static string NameFromType(MetaType type)
        {
            switch (type)
            {
                case NamedType named: return named.Name;
                case CompositeType composite: return NameFromType(composite.Members[0]);
                case FunctionType _: return "Function";
                case StructType _: return "Struct";
                default: return "Value";
            }
        }
    }

    /// <summary>An immutable mapping of type variables to the types they stand for.</summary>
    public sealed class Substitutions
    {
        public static readonly Substitutions Empty = new Substitutions(new Dictionary<TypeVariable, MetaType>());

        private readonly IReadOnlyDictionary<TypeVariable, MetaType> map;

        internal Substitutions(IReadOnlyDictionary<TypeVariable, MetaType> map)
        {
            this.map = map;
        }

        /// <summary>The type with every bound variable replaced, recursively.</summary>
        public MetaType Apply(MetaType type)
        {
            return Apply(map, type);
        }

        internal static MetaType Apply(IReadOnlyDictionary<TypeVariable, MetaType> map, MetaType type)
        {
            return map.Count == 0 ? type : type.Map(v => map.TryGetValue(v, out var bound) ? Apply(map, bound) : v);
        }
    }

    /// <summary>Prints the notation <c>List Number</c>, <c>(Number, String) -> Boolean</c>, <c>{x: Number}</c>, <c>a</c>; variables are named a, b, … by first appearance.</summary>
    internal sealed class TypePrinter
    {
        private readonly Dictionary<TypeVariable, string> names = new Dictionary<TypeVariable, string>();
        private readonly StringBuilder text = new StringBuilder();

        public static string Print(MetaType type)
        {
            var printer = new TypePrinter();
            printer.Write(type);
            return printer.text.ToString();
        }

        private void Write(MetaType type)
        {
            switch (type)
            {
                case NamedType named:
                    text.Append(named.Name);
                    break;
                case TypeVariable variable:
                    if (!names.TryGetValue(variable, out var name))
                    {
                        int n = names.Count;
                        names[variable] = name = (char)('a' + n % 26) + (n >= 26 ? (n / 26).ToString() : "");
                    }
                    text.Append(name);
                    break;
                case CompositeType composite:
                    for (int i = 0; i < composite.Members.Count; i++)
                    {
                        if (i > 0) text.Append(' ');
                        WriteAtom(composite.Members[i], i > 0);
                    }
                    break;
                case FunctionType function:
                    var parameters = function.Parameters.Members;
                    if (parameters.Count == 1 && !(parameters[0] is FunctionType))
                        Write(parameters[0]);
                    else
                    {
                        text.Append('(');
                        WriteList(parameters, null);
                        text.Append(')');
                    }
                    text.Append(" -> ");
                    Write(function.Result);
                    break;
                case StructType structType:
                    text.Append('{');
                    WriteList(structType.Parameters.Members, structType.Parameters.Names);
                    text.Append('}');
                    break;
            }
        }

        private void WriteAtom(MetaType type, bool isArgument)
        {
            bool parens = type is FunctionType || (isArgument && type is CompositeType);
            if (parens) text.Append('(');
            Write(type);
            if (parens) text.Append(')');
        }

        private void WriteList(IReadOnlyList<MetaType> types, IReadOnlyList<string> labels)
        {
            for (int i = 0; i < types.Count; i++)
            {
                if (i > 0) text.Append(", ");
                if (labels?[i] != null) text.Append(labels[i]).Append(": ");
                Write(types[i]);
            }
        }
    }

    public static class MultiVarMetaTypeComparer
    {
        /// <summary>
        /// Whether <paramref name="part"/> occurs in <paramref name="whole"/> (the whole type or any part of it); the
        /// variables of <paramref name="part"/> stand for any type, each for the same type at every occurrence.
        /// </summary>
        public static bool TypeContains(MetaType whole, MetaType part)
        {
            return Match(part, whole, new Dictionary<TypeVariable, MetaType>()) || whole.Children.Any(child => TypeContains(child, part));
        }

        private static bool Match(MetaType pattern, MetaType type, Dictionary<TypeVariable, MetaType> bound)
        {
            switch (pattern)
            {
                case TypeVariable v:
                    if (bound.TryGetValue(v, out var earlier))
                        return TypesEqual(earlier, type);
                    bound[v] = type;
                    return true;
                case NamedType n:
                    return type is NamedType m && m.Name == n.Name;
                case CompositeType c:
                    return type is CompositeType d && d.Members.Count == c.Members.Count && c.Members.Zip(d.Members, (p, t) => Match(p, t, bound)).All(ok => ok);
                case FunctionType f:
                    return type is FunctionType g && g.Parameters.Members.Count == f.Parameters.Members.Count
                        && f.Parameters.Members.Zip(g.Parameters.Members, (p, t) => Match(p, t, bound)).All(ok => ok) && Match(f.Result, g.Result, bound);
                case StructType s:
                    return type is StructType u && SameFields(s, u, (p, t) => Match(p, t, bound));
            }
            return false;
        }

        internal static bool TypesEqual(MetaType a, MetaType b)
        {
            switch (a)
            {
                case TypeVariable v:
                    return ReferenceEquals(v, b);
                case NamedType n:
                    return b is NamedType m && m.Name == n.Name;
                case CompositeType c:
                    return b is CompositeType d && d.Members.Count == c.Members.Count && c.Members.Zip(d.Members, TypesEqual).All(ok => ok);
                case FunctionType f:
                    return b is FunctionType g && g.Parameters.Members.Count == f.Parameters.Members.Count
                        && f.Parameters.Members.Zip(g.Parameters.Members, TypesEqual).All(ok => ok) && TypesEqual(f.Result, g.Result);
                case StructType s:
                    return b is StructType u && SameFields(s, u, TypesEqual);
            }
            return false;
        }

        /// <summary>Same field names (in any order), and <paramref name="fieldsMatch"/> for each pair of fields of the same name.</summary>
        internal static bool SameFields(StructType a, StructType b, Func<MetaType, MetaType, bool> fieldsMatch)
        {
            var fields = a.Parameters;
            var other = b.Parameters;
            if (fields.Members.Count != other.Members.Count)
                return false;
            for (int i = 0; i < fields.Members.Count; i++)
            {
                int j = other.Names.IndexOf(fields.Names[i]);
                if (j < 0 || !fieldsMatch(fields.Members[i], other.Members[j]))
                    return false;
            }
            return true;
        }
    }
}
