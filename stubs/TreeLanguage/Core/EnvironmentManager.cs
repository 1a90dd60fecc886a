// Replacement for the unavailable TreeLanguage library: the environment manager, its pages and checked editing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TreeLanguage.Core.TypeChecking;
using TreeLanguage.Exceptions;
using Utilities;

namespace TreeLanguage.Core
{
    public abstract class EnvironmentManagerBase
    {
        /// <summary>The type-checked environment of all top elements.</summary>
        public abstract ITypeEnvironment Environment { get; }

        /// <summary>
        /// Replaces <paramref name="old"/> (found by reference inside <paramref name="top"/>) and swaps the
        /// rebuilt top element in; throws TypeCheckingException and changes nothing when it does not check.
        /// </summary>
        public abstract void ReplaceCodedElement(ICodedTopElement top, ICodedElement old, ICodedElement @new);

        /// <summary>A copy sharing the element instances, without subscribers; its pages generate from <paramref name="source"/>.</summary>
        public abstract EnvironmentManagerBase Clone(ITermSource source);

        /// <summary>Like Clone, but declared types are not enforced.</summary>
        public abstract EnvironmentManagerBase CloneUnconstrained(ITermSource source);
    }

    /// <summary>
    /// Holds pages of top elements, keeps them type-checked together and reports every change through SetChanged.
    /// </summary>
    public class EnvironmentManager : EnvironmentManagerBase, IObservableSet<object>
    {
        private readonly ITypeEnvironment baseEnvironment;
        private readonly bool constrained;
        private readonly object sync = new object();
        private List<Page<ICodedTopElement>> pages = new List<Page<ICodedTopElement>>();
        private ITypeEnvironment environment;

        public event EventHandler<ISetChangedEventArgs> SetChanged;

        public EnvironmentManager(ITypeEnvironment baseEnvironment)
            : this(baseEnvironment, true)
        {
            environment = Check(Enumerable.Empty<ICodedTopElement>());
        }

        private EnvironmentManager(ITypeEnvironment baseEnvironment, bool constrained)
        {
            this.baseEnvironment = baseEnvironment;
            this.constrained = constrained;
        }

        public override ITypeEnvironment Environment => environment;

        public Page<ICodedTopElement> CreatePage(IEnumerable<ICodedTopElement> items, ICodedElementGenerator generator)
        {
            var page = new Page<ICodedTopElement>(this, generator, items.ToArray());
            lock (sync)
            {
                var newPages = pages.Concat(new[] { page }).ToList();
                var env = Check(newPages.SelectMany(p => p.Items));
                pages = newPages;
                environment = env;
            }
            if (page.Items.Length > 0)
                Raise(page.Items.Select(item => SetChangeInfo.Added(item)).ToArray());
            return page;
        }

        private ITypeEnvironment Check(IEnumerable<ICodedTopElement> items)
        {
            var named = items.OfType<INamedTopElement>().ToList();
            var duplicate = named.GroupBy(item => item.Name).FirstOrDefault(group => group.Count() > 1);
            if (duplicate != null)
                throw new TypeCheckingException($"The name '{duplicate.Key}' is defined more than once.");
            return TypeEnvironment.Check(baseEnvironment, named, constrained);
        }

        private void Raise(SetChangeInfo[] changes)
        {
            try
            {
                SetChanged?.Invoke(this, new SetChangedEventArgs(changes));
            }
            catch (Exception e)
            {
                throw new CriticalTransactionException("The change was applied, but a view failed to follow it: " + e.Message, e);
            }
        }

        /// <summary>
        /// Checks the manager with the given pages' new contents; on success stores them and raises SetChanged.
        /// </summary>
        private void Apply(IReadOnlyDictionary<Page<ICodedTopElement>, ICodedTopElement[]> contents, SetChangeInfo[] changes)
        {
            lock (sync)
            {
                var env = Check(pages.SelectMany(p => contents.TryGetValue(p, out var items) ? items : p.Items));
                foreach (var pair in contents)
                    pair.Key.Items = pair.Value;
                environment = env;
            }
            Raise(changes);
        }

        private Page<ICodedTopElement> PageOf(ICodedTopElement top)
        {
            return pages.FirstOrDefault(p => Array.IndexOf(p.Items, top) >= 0)
                ?? throw new ArgumentException("The element is not in this environment.");
        }

        /// <summary>Replaces several top elements at once (one check, one notification).</summary>
        internal void ReplaceTops(IReadOnlyList<(ICodedTopElement oldTop, ICodedTopElement newTop)> replacements)
        {
            if (replacements.Count == 0) return;
            var contents = new Dictionary<Page<ICodedTopElement>, ICodedTopElement[]>();
            foreach (var (oldTop, newTop) in replacements)
            {
                var page = PageOf(oldTop);
                var items = contents.TryGetValue(page, out var current) ? current : (ICodedTopElement[])page.Items.Clone();
                items[Array.IndexOf(items, oldTop)] = newTop;
                contents[page] = items;
            }
            Apply(contents, replacements.Select(r => SetChangeInfo.Replaced(r.oldTop, r.newTop)).ToArray());
        }

        public override void ReplaceCodedElement(ICodedTopElement top, ICodedElement old, ICodedElement @new)
        {
            var newTop = ElementRewriter.ReplaceInTop(top, old, @new);
            ReplaceTops(new[] { (top, newTop) });
        }

        public override EnvironmentManagerBase Clone(ITermSource source) => CloneAs(source, constrained);

        public override EnvironmentManagerBase CloneUnconstrained(ITermSource source) => CloneAs(source, false);

        private EnvironmentManager CloneAs(ITermSource source, bool constrainedClone)
        {
            var clone = new EnvironmentManager(baseEnvironment, constrainedClone);
            var generator = new CompiledCodedElementGenerator(source);
            lock (sync)
            {
                clone.pages = pages.Select(p => new Page<ICodedTopElement>(clone, generator, p.Items)).ToList();
                clone.environment = environment;
            }
            return clone;
        }

        public IEnumerator<object> GetEnumerator()
        {
            return pages.SelectMany(p => p.Items).Cast<object>().ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool Contains(object item)
        {
            return pages.Any(p => p.Items.Contains(item));
        }

        /// <summary>A group of top elements of the manager, edited through a generator.</summary>
        public class Page<T> : IEnumerable<T> where T : ICodedTopElement
        {
            internal ICodedTopElement[] Items;

            public EnvironmentManager EnvManager { get; }

            public ICodedElementGenerator Generator { get; }

            internal Page(EnvironmentManager manager, ICodedElementGenerator generator, ICodedTopElement[] items)
            {
                EnvManager = manager;
                Generator = generator;
                Items = items;
            }

            private Page<ICodedTopElement> Self => (Page<ICodedTopElement>)(object)this;

            private void Set(ICodedTopElement[] items, SetChangeInfo change)
            {
                EnvManager.Apply(new Dictionary<Page<ICodedTopElement>, ICodedTopElement[]> { { Self, items } }, new[] { change });
            }

            public void Add(T item)
            {
                Set(Items.Concat(new ICodedTopElement[] { item }).ToArray(), SetChangeInfo.Added(item));
            }

            public bool Remove(T item)
            {
                var index = Array.IndexOf(Items, item);
                if (index < 0) return false;
                Set(Items.Where((_, i) => i != index).ToArray(), SetChangeInfo.Removed(item));
                return true;
            }

            public void Replace(T oldItem, T newItem)
            {
                if (ReferenceEquals(oldItem, newItem)) return;
                var index = Array.IndexOf(Items, oldItem);
                if (index < 0) throw new ArgumentException("The element is not in this page.");
                var items = (ICodedTopElement[])Items.Clone();
                items[index] = newItem;
                Set(items, SetChangeInfo.Replaced(oldItem, newItem));
            }

            public void ReplaceCodedElement(ICodedTopElement top, ICodedElement old, ICodedElement @new)
            {
                EnvManager.ReplaceCodedElement(top, old, @new);
            }

            /// <summary>Replaces the term with a placeholder; false when that is not allowed.</summary>
            public bool ClearTerm(ICodedTopElement top, ILambdaTerm term)
            {
                if (term is IPlaceholderTerm || !term.Source.Editable) return false;
                try
                {
                    ReplaceCodedElement(top, term, Generator.Term.CreatePlaceholder());
                    return true;
                }
                catch (TypeCheckingException)
                {
                    return false;
                }
            }

            /// <summary>Whether the application's argument list may be changed.</summary>
            public bool CanEdit(IApplicationTerm app)
            {
                return app.Source.Editable;
            }

            public IEnumerator<T> GetEnumerator() => Items.Cast<T>().ToList().GetEnumerator();

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }
}
