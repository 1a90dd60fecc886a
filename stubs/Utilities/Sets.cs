// Replacement for the unavailable Utilities library: observable set changes and the immutable bijection.
using System;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace Utilities
{
    public interface IObservableSet<out T> : IEnumerable<T>
    {
        event EventHandler<ISetChangedEventArgs> SetChanged;

        bool Contains(object item);
    }

    public interface ISetChangedEventArgs
    {
        IEnumerable<SetChangeInfo> Changes { get; }
    }

    public class SetChangedEventArgs : EventArgs, ISetChangedEventArgs
    {
        public SetChangedEventArgs(params SetChangeInfo[] changes)
        {
            Changes = changes;
        }

        public IEnumerable<SetChangeInfo> Changes { get; }
    }

    /// <summary>One change of a set: an item added, removed, or replaced by another.</summary>
    public sealed class SetChangeInfo
    {
        private enum Kind
        {
            Added,
            Removed,
            Replaced
        }

        private readonly Kind kind;
        private readonly object oldItem;
        private readonly object newItem;

        private SetChangeInfo(Kind kind, object oldItem, object newItem)
        {
            this.kind = kind;
            this.oldItem = oldItem;
            this.newItem = newItem;
        }

        public static SetChangeInfo Added(object item)
        {
            return new SetChangeInfo(Kind.Added, null, item);
        }

        public static SetChangeInfo Removed(object item)
        {
            return new SetChangeInfo(Kind.Removed, item, null);
        }

        public static SetChangeInfo Replaced(object oldItem, object newItem)
        {
            return new SetChangeInfo(Kind.Replaced, oldItem, newItem);
        }

        /// <summary>Calls the action that matches the kind of the change.</summary>
        public static void Read(SetChangeInfo change, Action<object> added, Action<object> removed, Action<object, object> replaced)
        {
            switch (change.kind)
            {
                case Kind.Added:
                    added(change.newItem);
                    break;
                case Kind.Removed:
                    removed(change.oldItem);
                    break;
                default:
                    replaced(change.oldItem, change.newItem);
                    break;
            }
        }
    }

    /// <summary>An immutable one-to-one map.</summary>
    public interface IImmutableBijection<L, R>
    {
        IEnumerable<R> Rights { get; }

        /// <summary>Adds a pair; throws if the left or the right is already mapped.</summary>
        IImmutableBijection<L, R> Add(L left, R right);
        IImmutableBijection<L, R> RemoveByRight(R right);
        IMaybe<R> MaybeRight(L left);
        bool ContainsLeft(L left);
        bool ContainsRight(R right);
    }

    public static class ImmutableBijection
    {
        public static IImmutableBijection<L, R> Create<L, R>()
        {
            return Bijection<L, R>.Empty;
        }

        private sealed class Bijection<L, R> : IImmutableBijection<L, R>
        {
            public static readonly Bijection<L, R> Empty =
                new Bijection<L, R>(ImmutableDictionary<L, R>.Empty, ImmutableDictionary<R, L>.Empty);

            private readonly ImmutableDictionary<L, R> rights;
            private readonly ImmutableDictionary<R, L> lefts;

            private Bijection(ImmutableDictionary<L, R> rights, ImmutableDictionary<R, L> lefts)
            {
                this.rights = rights;
                this.lefts = lefts;
            }

            public IEnumerable<R> Rights => rights.Values;

            public IImmutableBijection<L, R> Add(L left, R right)
            {
                if (rights.ContainsKey(left) || lefts.ContainsKey(right))
                {
                    throw new ArgumentException("The item is already mapped.");
                }
                return new Bijection<L, R>(rights.Add(left, right), lefts.Add(right, left));
            }

            public IImmutableBijection<L, R> RemoveByRight(R right)
            {
                return lefts.TryGetValue(right, out var left)
                    ? new Bijection<L, R>(rights.Remove(left), lefts.Remove(right)) : this;
            }

            public IMaybe<R> MaybeRight(L left)
            {
                return rights.TryGetValue(left, out var right) ? Maybe.Just(right) : Maybe.Nothing<R>();
            }

            public bool ContainsLeft(L left)
            {
                return rights.ContainsKey(left);
            }

            public bool ContainsRight(R right)
            {
                return lefts.ContainsKey(right);
            }
        }
    }
}
