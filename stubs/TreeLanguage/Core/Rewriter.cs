// Replacement for the unavailable TreeLanguage library: rebuilding immutable trees with one element replaced.
using System;
using System.Collections.Generic;
using System.Linq;
using Utilities;

namespace TreeLanguage.Core
{
    internal static class ElementRewriter
    {
        /// <summary>
        /// A new top element with <paramref name="old"/> (found by reference) replaced by <paramref name="new"/>.
        /// Renaming a parameter renames the local variables bound to it.
        /// </summary>
        public static ICodedTopElement ReplaceInTop(ICodedTopElement top, ICodedElement old, ICodedElement @new)
        {
            if (top is IAssignmentElement assignment)
            {
                var value = Replace(assignment.Value, old, @new);
                if (ReferenceEquals(value, assignment.Value) && !ReferenceEquals(old, assignment.Value))
                    throw new ArgumentException("The element to replace is not part of this definition.");
                return new CompiledAssignmentElement(assignment.Name, assignment.Cached, assignment.GivenType, (ILambdaTerm)value);
            }
            throw new InvalidOperationException("This element cannot be edited.");
        }

        public static ICodedElement Replace(ICodedElement element, ICodedElement old, ICodedElement @new)
        {
            if (ReferenceEquals(element, old)) return @new;
            var result = Rebuild(element, child => Replace(child, old, @new));
            if (!ReferenceEquals(result, element) && old is ParameterElement oldParameter && @new is ParameterElement newParameter
                && oldParameter.Name.HasValue && newParameter.Name.HasValue && oldParameter.Name.Value != newParameter.Name.Value
                && Binds(element).Contains(oldParameter))
            {
                result = RenameInScope(result, oldParameter.Name.Value, newParameter.Name.Value);
            }
            return result;
        }

        /// <summary>The parameters an element binds for the code in its scope.</summary>
        private static IEnumerable<ParameterElement> Binds(ICodedElement element)
        {
            switch (element)
            {
                case IAbstractionTerm abstraction: return abstraction.Parameters;
                case ISingleDoBlockItem single: return new[] { single.Parameter };
                case IManyDoBlockItem many: return many.Parameters;
                default: return Enumerable.Empty<ParameterElement>();
            }
        }

        private static IEnumerable<string> BoundNames(ICodedElement element)
        {
            return Binds(element).Where(p => p.Name.HasValue).Select(p => p.Name.Value);
        }

        /// <summary>Renames the variables in the scope of a binder (an abstraction's body, the items after a binding item).</summary>
        private static ICodedElement RenameInScope(ICodedElement binder, string from, string to)
        {
            switch (binder)
            {
                case IAbstractionTerm abstraction:
                    return new AbstractionTerm(abstraction.Source, abstraction.IsReader, abstraction.Parameters, (ILambdaTerm)RenameFree(abstraction.Body, from, to));
                case IDoBlockItem item when item.Next.HasValue:
                    return DoBlockItems.WithNext(item, Maybe.Just((IDoBlockItem)RenameFree(item.Next.Value, from, to)));
                default:
                    return binder;
            }
        }

        /// <summary>Renames the free local variable <paramref name="from"/>, stopping where it is bound again.</summary>
        public static ICodedElement RenameFree(ICodedElement element, string from, string to)
        {
            switch (element)
            {
                case IVariableTerm variable when !variable.IsGlobal && variable.Name == from:
                    return new VariableTerm(variable.Source, to);
                case IAbstractionTerm abstraction when BoundNames(abstraction).Contains(from):
                    return element;
                case ITermDoBlockItem item when BoundNames(item).Contains(from):
                    {
                        // The item's own term still sees the outer binding; the items after it do not.
                        var term = (ILambdaTerm)RenameFree(item.Term, from, to);
                        return ReferenceEquals(term, item.Term) ? item : Rebuild(item, child => ReferenceEquals(child, item.Term) ? term : child);
                    }
                default:
                    return Rebuild(element, child => RenameFree(child, from, to));
            }
        }

        private static ICountable<T> MapAll<T>(ICountable<T> items, Func<ICodedElement, ICodedElement> map, ref bool changed)
            where T : class, ICodedElement
        {
            var result = new List<T>(items.Count);
            foreach (var item in items)
            {
                var mapped = (T)map(item);
                changed |= !ReferenceEquals(mapped, item);
                result.Add(mapped);
            }
            return result.AsCountable();
        }

        private static T MapOne<T>(T item, Func<ICodedElement, ICodedElement> map, ref bool changed)
            where T : class, ICodedElement
        {
            var mapped = (T)map(item);
            changed |= !ReferenceEquals(mapped, item);
            return mapped;
        }

        private static IMaybe<IDoBlockItem> MapNext(IMaybe<IDoBlockItem> next, Func<ICodedElement, ICodedElement> map, ref bool changed)
        {
            if (!next.HasValue) return next;
            var mapped = (IDoBlockItem)map(next.Value);
            if (ReferenceEquals(mapped, next.Value)) return next;
            changed = true;
            return Maybe.Just(mapped);
        }

        /// <summary>Applies <paramref name="map"/> to each direct child; rebuilds the element (keeping its source) when one changed.</summary>
        public static ICodedElement Rebuild(ICodedElement element, Func<ICodedElement, ICodedElement> map)
        {
            var changed = false;
            switch (element)
            {
                case IAbstractionTerm abstraction:
                    {
                        var parameters = MapAll(abstraction.Parameters, map, ref changed);
                        var body = MapOne(abstraction.Body, map, ref changed);
                        return changed ? new AbstractionTerm(abstraction.Source, abstraction.IsReader, parameters, body) : element;
                    }
                case IApplicationTerm application:
                    {
                        var function = MapOne(application.Function, map, ref changed);
                        var arguments = MapAll(application.Arguments, map, ref changed);
                        return changed ? new ApplicationTerm(application.Source, function, arguments) : element;
                    }
                case IArrayTerm array:
                    {
                        var items = MapAll(array.Items, map, ref changed);
                        return changed ? new ArrayTerm(array.Source, items) : element;
                    }
                case IDoBlockTerm doBlock:
                    {
                        var first = MapOne(doBlock.FirstItem, map, ref changed);
                        return changed ? new DoBlockTerm(doBlock.Source, first) : element;
                    }
                case IStructTerm structTerm:
                    {
                        var members = MapAll(structTerm.Members, map, ref changed);
                        return changed ? new StructTerm(structTerm.Source, members) : element;
                    }
                case IStructMember member:
                    {
                        var parameter = MapOne(member.Parameter, map, ref changed);
                        var value = MapOne(member.Value, map, ref changed);
                        return changed ? new StructMember(parameter, value) : element;
                    }
                case ISingleDoBlockItem single:
                    {
                        var term = MapOne(single.Term, map, ref changed);
                        var parameter = MapOne(single.Parameter, map, ref changed);
                        var next = MapNext(single.Next, map, ref changed);
                        return changed ? new SingleDoBlockItem(single.Bind, term, parameter, next) : element;
                    }
                case IManyDoBlockItem many:
                    {
                        var term = MapOne(many.Term, map, ref changed);
                        var parameters = MapAll(many.Parameters, map, ref changed);
                        var next = MapNext(many.Next, map, ref changed);
                        return changed ? new ManyDoBlockItem(many.Bind, term, parameters, next) : element;
                    }
                case ITermDoBlockItem none:
                    {
                        var term = MapOne(none.Term, map, ref changed);
                        var next = MapNext(none.Next, map, ref changed);
                        return changed ? new NoneDoBlockItem(none.Bind, term, next) : element;
                    }
                case IDoBlockItem marker:
                    {
                        var next = MapNext(marker.Next, map, ref changed);
                        return changed ? DoBlockItems.WithNext(marker, next) : element;
                    }
                default:
                    // Literals, variables, placeholders, type terms and parameters have no children.
                    return element;
            }
        }
    }
}
