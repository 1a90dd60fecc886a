// Replacement for the unavailable TreeLanguage library: derived generator operations, region edits and integrated editing.
using System;
using System.Collections.Generic;
using System.Linq;
using Utilities;
using static TreeLanguage.Core.EnvironmentManager;

namespace TreeLanguage.Core.TypeChecking
{
    /// <summary>Pure operations building new terms; region indexes count the entries of GetRegions().</summary>
    public static class TermGenerator
    {
        public static IDoBlockTerm CreateSingleDoBlockTerm(this ILambdaTermGenerator g, ILambdaTerm term)
        {
            return term as IDoBlockTerm ?? g.CreateDoBlock(g.CreateDoBlockItem(term));
        }

        public static ITermDoBlockItem CreateDoBlockItem(this ILambdaTermGenerator g, ILambdaTerm term)
        {
            return g.CreateNoneDoBlockItem(true, term, Maybe.Nothing<IDoBlockItem>());
        }

        public static ITermDoBlockItem CreateBlankDoBlockItem(this ILambdaTermGenerator g)
        {
            return g.CreateDoBlockItem(g.CreatePlaceholder());
        }

        public static ILambdaTerm CreateBlankDoBlockTerm(this ILambdaTermGenerator g)
        {
            return g.CreateDoBlock(g.CreateBlankDoBlockItem());
        }

        public static ParameterElement CreateParameter(this ILambdaTermGenerator g)
        {
            return new ParameterElement(Maybe.Nothing<string>());
        }

        public static ParameterElement CreateParameter(this ILambdaTermGenerator g, string name)
        {
            return new ParameterElement(Maybe.Just(name));
        }

        private static List<List<IDoBlockItem>> Regions(IDoBlockTerm term)
        {
            return DoBlockRegion.Split(term.FirstItem.Items())
                .Select(entry => entry.region != null ? entry.region.RawItems().ToList() : new List<IDoBlockItem> { entry.item })
                .ToList();
        }

        private static IDoBlockTerm Build(ILambdaTermGenerator g, List<List<IDoBlockItem>> regions)
        {
            var items = regions.SelectMany(r => r).ToList();
            LambdaTerm.AssertDoBlockItems(items.AsCountable());
            return g.CreateDoBlock(DoBlockItems.Link(items));
        }

        private static IDoBlockTerm Edit(ILambdaTermGenerator g, IDoBlockTerm term, Action<List<List<IDoBlockItem>>> edit)
        {
            var regions = Regions(term);
            edit(regions);
            return Build(g, regions);
        }

        public static IDoBlockTerm MoveRegion(this ILambdaTermGenerator g, IDoBlockTerm term, int regionIndex, bool forward, bool countRegions)
        {
            return Edit(g, term, regions =>
            {
                var other = forward ? regionIndex + 1 : regionIndex - 1;
                (regions[regionIndex], regions[other]) = (regions[other], regions[regionIndex]);
            });
        }

        public static IDoBlockTerm ReplaceRegion(this ILambdaTermGenerator g, IDoBlockTerm term, int regionIndex, ITermDoBlockItem item, bool countRegions)
        {
            return Edit(g, term, regions => regions[regionIndex] = new List<IDoBlockItem> { item });
        }

        public static IDoBlockTerm ReplaceRegion(this ILambdaTermGenerator g, IDoBlockTerm term, int regionIndex, DoBlockRegion region, bool countRegions)
        {
            return Edit(g, term, regions => regions[regionIndex] = region.RawItems().ToList());
        }

        public static IDoBlockTerm ReplaceRegion(this ILambdaTermGenerator g, IDoBlockTerm term, int regionIndex, IReadOnlyList<IDoBlockItem> items, bool countRegions)
        {
            return Edit(g, term, regions => regions[regionIndex] = items.ToList());
        }

        /// <summary>Inserts a blank item so that it becomes region <paramref name="index"/>.</summary>
        public static IDoBlockTerm InsertRegion(this ILambdaTermGenerator g, IDoBlockTerm term, int index, bool countRegions)
        {
            return Edit(g, term, regions => regions.Insert(index, new List<IDoBlockItem> { g.CreateBlankDoBlockItem() }));
        }

        /// <summary>Throws TypeCheckingException when the block would be invalid (empty, or ending with a binding).</summary>
        public static IDoBlockTerm RemoveRegion(this ILambdaTermGenerator g, IDoBlockTerm term, int index, bool countRegions)
        {
            return Edit(g, term, regions => regions.RemoveAt(index));
        }

        public static IDoBlockTerm ClearRegion(this ILambdaTermGenerator g, IDoBlockTerm term, int index, bool countRegions)
        {
            return Edit(g, term, regions => regions[index] = new List<IDoBlockItem> { g.CreateBlankDoBlockItem() });
        }
    }

    /// <summary>Insert, remove and move the sub-items of a composite element (parameters, arguments, outputs, members).</summary>
    public interface IIntegratedEditable
    {
        void Insert(int index);
        void RemoveAt(int index);
        void MoveStep(int index, bool forward);
    }

    /// <summary>
    /// Integrated editing: changing the parameters of a global function also changes the arguments of its calls
    /// (an edit on such a call goes to the function), all in one checked change of the manager.
    /// </summary>
    public static class EditableCompositeOrigin
    {
        public static IIntegratedEditable GetIntegratedEditable(this Page<ICodedTopElement> page, ICompositeOriginElement origin)
        {
            return new Editable(page, origin);
        }

        private sealed class Editable : IIntegratedEditable
        {
            private readonly Page<ICodedTopElement> page;
            private readonly ICompositeOriginElement origin;

            public Editable(Page<ICodedTopElement> page, ICompositeOriginElement origin)
            {
                this.page = page;
                this.origin = origin;
            }

            public void Insert(int index) => Apply(list => list.Insert(index, null));
            public void RemoveAt(int index) => Apply(list => list.RemoveAt(index));
            public void MoveStep(int index, bool forward) => Apply(list =>
            {
                var other = forward ? index + 1 : index - 1;
                (list[index], list[other]) = (list[other], list[index]);
            });

            /// <summary>Edits the list of sub-items; a null entry stands for a new blank sub-item.</summary>
            private void Apply(Action<List<ICodedElement>> edit)
            {
                var manager = page.EnvManager;
                var g = page.Generator.Term;
                var tops = manager.OfType<ICodedTopElement>().ToList();
                var target = origin;
                string functionKey = null;

                // A call of a global function defined by an abstraction edits that abstraction (and so all calls).
                if (origin is IApplicationTerm call && call.Function is IVariableTerm { IsGlobal: true } v)
                {
                    var definition = tops.OfType<IAssignmentElement>().FirstOrDefault(a => a.Name == v.FullName.FullName);
                    if (definition != null && LambdaTerm.Unwrap(definition.Value) is IAbstractionTerm defined)
                        target = defined;
                }
                if (target is IAbstractionTerm)
                {
                    functionKey = tops.OfType<IAssignmentElement>()
                        .FirstOrDefault(a => ReferenceEquals(LambdaTerm.Unwrap(a.Value), target))?.Name;
                }

                var replacement = EditComposite(g, target, edit);
                var changes = new List<(ICodedTopElement, ICodedTopElement)>();
                foreach (var top in tops)
                {
                    ICodedTopElement updated = top;
                    if (ElementTree.Contains(top, target))
                        updated = ElementRewriter.ReplaceInTop(updated, target, replacement);
                    if (functionKey != null && updated is IAssignmentElement assignment)
                    {
                        var value = (ILambdaTerm)EditCalls(g, assignment.Value, functionKey, edit);
                        if (!ReferenceEquals(value, assignment.Value))
                            updated = new CompiledAssignmentElement(assignment.Name, assignment.Cached, assignment.GivenType, value);
                    }
                    if (!ReferenceEquals(updated, top)) changes.Add((top, updated));
                }
                if (changes.Count == 0) throw new ArgumentException("The element is not in this environment.");
                manager.ReplaceTops(changes);
            }

            private static List<ICodedElement> EditList(IEnumerable<ICodedElement> items, Action<List<ICodedElement>> edit)
            {
                var list = items.ToList();
                edit(list);
                return list;
            }

            private static ICodedElement EditComposite(ILambdaTermGenerator g, ICompositeOriginElement target, Action<List<ICodedElement>> edit)
            {
                switch (target)
                {
                    case IAbstractionTerm abstraction:
                        {
                            var parameters = EditList(abstraction.Parameters, edit).Select(p => (ParameterElement)p ?? g.CreateParameter()).ToCountable();
                            return new AbstractionTerm(abstraction.Source, abstraction.IsReader, parameters, abstraction.Body);
                        }
                    case IApplicationTerm application:
                        return new ApplicationTerm(application.Source, application.Function, EditArguments(g, application.Arguments, edit));
                    case IManyDoBlockItem many:
                        {
                            var parameters = EditList(many.Parameters, edit).Select(p => (ParameterElement)p ?? g.CreateParameter()).ToCountable();
                            return new ManyDoBlockItem(many.Bind, many.Term, parameters, many.Next);
                        }
                    case IStructTerm structTerm:
                        {
                            // A new member gets a name no other member has, so the struct still type-checks.
                            var names = structTerm.Members.Select(m => m.Parameter.Name.Else("")).ToList();
                            var fresh = Enumerable.Range(1, names.Count + 1).Select(i => "member" + i).First(n => !names.Contains(n));
                            var members = EditList(structTerm.Members, edit)
                                .Select(m => (IStructMember)m ?? g.CreateStructMember(g.CreateParameter(fresh), (IDoBlockTerm)g.CreateBlankDoBlockTerm()))
                                .ToCountable();
                            return new StructTerm(structTerm.Source, members);
                        }
                    default:
                        throw new ArgumentException("This element has no editable items.");
                }
            }

            private static ICountable<ILambdaTerm> EditArguments(ILambdaTermGenerator g, ICountable<ILambdaTerm> arguments, Action<List<ICodedElement>> edit)
            {
                return EditList(arguments, edit).Select(a => (ILambdaTerm)a ?? g.CreatePlaceholder()).ToCountable();
            }

            /// <summary>Applies the same list edit to the arguments of every call of the global <paramref name="key"/>.</summary>
            private static ICodedElement EditCalls(ILambdaTermGenerator g, ICodedElement element, string key, Action<List<ICodedElement>> edit)
            {
                var rebuilt = ElementRewriter.Rebuild(element, child => EditCalls(g, child, key, edit));
                if (rebuilt is IApplicationTerm app && app.Function is IVariableTerm v && v.FullName?.FullName == key)
                {
                    try
                    {
                        return new ApplicationTerm(app.Source, app.Function, EditArguments(g, app.Arguments, edit));
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        // A partial call without the edited argument stays as it is.
                    }
                }
                return rebuilt;
            }
        }
    }

    internal static class ElementTree
    {
        public static IEnumerable<ICodedElement> Children(ICodedElement element)
        {
            var children = new List<ICodedElement>();
            ElementRewriter.Rebuild(element, child => { children.Add(child); return child; });
            return children;
        }

        public static bool Contains(ICodedElement root, ICodedElement target)
        {
            if (ReferenceEquals(root, target)) return true;
            if (root is IAssignmentElement assignment) return Contains(assignment.Value, target);
            return Children(root).Any(child => Contains(child, target));
        }
    }
}
