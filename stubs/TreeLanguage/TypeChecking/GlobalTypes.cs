// Replacement for the unavailable TreeLanguage library: global type schemes and their attributes.
using System.Collections.Generic;
using System.Linq;
using Utilities;

namespace TreeLanguage.Core
{
    /// <summary>A global's documentation, shown in tooltips.</summary>
    public class DocumentationAttribute
    {
        public string Value { get; }

        public DocumentationAttribute(string value)
        {
            Value = value;
        }
    }

    /// <summary>The attributes of a global's type.</summary>
    public sealed class GlobalAttributes
    {
        private readonly object[] items;

        public GlobalAttributes(IEnumerable<object> items)
        {
            this.items = items.ToArray();
        }

        public IMaybe<T> GetOrNothing<T>()
        {
            return items.OfType<T>().WhenFirst();
        }
    }
}

namespace TreeLanguage.Core.TypeChecking
{
    /// <summary>A global's type scheme: a type whose bound variables stand for any type at each use.</summary>
    public interface IGlobalType
    {
        /// <summary>The type with its bound variables.</summary>
        MetaType ContainedType { get; }
        GlobalAttributes Attributes { get; }
        /// <summary>The type with fresh variables in place of the bound ones.</summary>
        MetaType Independize();
    }

    public static class GlobalType
    {
        /// <summary>A closed scheme: every free variable of <paramref name="type"/> is bound.</summary>
        public static IGlobalType Create(MetaType type, params object[] attributes)
        {
            return new Scheme(type, attributes);
        }

        public static MetaType Independize(IGlobalType type)
        {
            return type.Independize();
        }

        private sealed class Scheme : IGlobalType
        {
            private readonly TypeVariable[] bound;

            public Scheme(MetaType type, object[] attributes)
            {
                ContainedType = type;
                Attributes = new GlobalAttributes(attributes);
                bound = type.FreeVariables().ToArray();
            }

            public MetaType ContainedType { get; }
            public GlobalAttributes Attributes { get; }

            public MetaType Independize()
            {
                if (bound.Length == 0)
                    return ContainedType;
                var fresh = bound.ToDictionary(v => v, v => (MetaType)new TypeVariable(v.Name));
                return ContainedType.Map(v => fresh.TryGetValue(v, out var f) ? f : v);
            }
        }
    }
}
