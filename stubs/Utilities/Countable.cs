// Replacement for the unavailable Utilities library: countable sequences, linked lists and sequence helpers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Utilities
{
    /// <summary>A read-only indexed sequence.</summary>
    public interface ICountable<out T> : IReadOnlyList<T>
    {
    }

    /// <summary>An immutable cons list.</summary>
    public interface ILinkedList<out T> : IEnumerable<T>
    {
        bool IsEmpty { get; }
        T Head { get; }
        ILinkedList<T> Tail { get; }
    }

    internal sealed class ListCountable<T> : ICountable<T>
    {
        private readonly IReadOnlyList<T> items;

        public ListCountable(IReadOnlyList<T> items)
        {
            this.items = items;
        }

        public int Count => items.Count;
        public T this[int index] => items[index];

        public IEnumerator<T> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>A view that runs the selector on every access.</summary>
    internal sealed class LazyCountable<T, U> : ICountable<U>
    {
        private readonly ICountable<T> source;
        private readonly Func<T, U> selector;

        public LazyCountable(ICountable<T> source, Func<T, U> selector)
        {
            this.source = source;
            this.selector = selector;
        }

        public int Count => source.Count;
        public U this[int index] => selector(source[index]);

        public IEnumerator<U> GetEnumerator()
        {
            foreach (var item in source)
            {
                yield return selector(item);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    internal sealed class LinkedNode<T> : ILinkedList<T>
    {
        public static readonly LinkedNode<T> Empty = new LinkedNode<T>(default, null);

        private readonly T head;
        private readonly ILinkedList<T> tail;

        public LinkedNode(T head, ILinkedList<T> tail)
        {
            this.head = head;
            this.tail = tail;
        }

        public bool IsEmpty => tail == null;
        public T Head => !IsEmpty ? head : throw new InvalidOperationException("The list is empty.");
        public ILinkedList<T> Tail => tail ?? throw new InvalidOperationException("The list is empty.");

        public IEnumerator<T> GetEnumerator()
        {
            for (ILinkedList<T> list = this; !list.IsEmpty; list = list.Tail)
            {
                yield return list.Head;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public static class LinkedLists
    {
        public static ILinkedList<T> Empty<T>()
        {
            return LinkedNode<T>.Empty;
        }

        public static ILinkedList<T> Cons<T>(T head, ILinkedList<T> tail)
        {
            return new LinkedNode<T>(head, tail ?? throw new ArgumentNullException(nameof(tail)));
        }
    }

    public static class Countable
    {
        public static ICountable<T> Empty<T>()
        {
            return new ListCountable<T>(new T[0]);
        }

        public static ICountable<T> Unit<T>(this T item)
        {
            return new ListCountable<T>(new[] { item });
        }

        public static ICountable<T> Units<T>(params T[] items)
        {
            return new ListCountable<T>((T[])items.Clone());
        }

        public static ICountable<int> Range(int start, int count)
        {
            return new ListCountable<int>(Enumerable.Range(start, count).ToArray());
        }

        /// <summary>A live view of the list (no copy).</summary>
        public static ICountable<T> AsCountable<T>(this IReadOnlyList<T> items)
        {
            return items as ICountable<T> ?? new ListCountable<T>(items);
        }

        /// <summary>A snapshot copy of the sequence.</summary>
        public static ICountable<T> ToCountable<T>(this IEnumerable<T> items)
        {
            return new ListCountable<T>(items.ToArray());
        }

        public static ICountable<U> SelectEager<T, U>(this ICountable<T> items, Func<T, U> selector)
        {
            return new ListCountable<U>(items.Select(selector).ToArray());
        }

        public static ICountable<U> SelectLazy<T, U>(this ICountable<T> items, Func<T, U> selector)
        {
            return new LazyCountable<T, U>(items, selector);
        }

        public static ICountable<T> Eager<T>(this ICountable<T> items)
        {
            return items.ToCountable();
        }

        /// <summary>Puts a fresh separator between consecutive elements.</summary>
        public static IEnumerable<T> Intercalate<T>(this IEnumerable<T> items, Func<T> separator)
        {
            var first = true;
            foreach (var item in items)
            {
                if (!first)
                {
                    yield return separator();
                }
                first = false;
                yield return item;
            }
        }

        public static ICountable<T> Concat<T>(this ICountable<T> first, ICountable<T> second)
        {
            return new ListCountable<T>(Enumerable.Concat(first, second).ToArray());
        }

        public static ICountable<T> And<T>(this ICountable<T> first, ICountable<T> second)
        {
            return first.Concat(second);
        }

        public static int IndexOf<T>(this ICountable<T> items, T item)
        {
            var comparer = EqualityComparer<T>.Default;
            for (var i = 0; i < items.Count; i++)
            {
                if (comparer.Equals(items[i], item))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>The elements from start to the end.</summary>
        public static ICountable<T> Segment<T>(this ICountable<T> items, int start)
        {
            return new ListCountable<T>(items.Skip(start).ToArray());
        }

        /// <summary>A copy with the item at index swapped with its next (forward) or previous neighbour.</summary>
        public static ICountable<T> Step<T>(this ICountable<T> items, int index, bool forward)
        {
            var other = forward ? index + 1 : index - 1;
            if (index < 0 || index >= items.Count || other < 0 || other >= items.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }
            var copy = items.ToArray();
            (copy[index], copy[other]) = (copy[other], copy[index]);
            return new ListCountable<T>(copy);
        }

        public static ICountable<T> InsertedAt<T>(this ICountable<T> items, int index, T item)
        {
            var copy = items.ToList();
            copy.Insert(index, item);
            return new ListCountable<T>(copy);
        }

        public static ICountable<T> RemovedAt<T>(this ICountable<T> items, int index)
        {
            var copy = items.ToList();
            copy.RemoveAt(index);
            return new ListCountable<T>(copy);
        }

        public static ILinkedList<T> AsLinkedList<T>(this ICountable<T> items)
        {
            var list = LinkedLists.Empty<T>();
            for (var i = items.Count - 1; i >= 0; i--)
            {
                list = LinkedLists.Cons(items[i], list);
            }
            return list;
        }
    }

    /// <summary>Plain static sequence builders.</summary>
    public static class Enumerables
    {
        public static IEnumerable<T> Unit<T>(T item)
        {
            return new[] { item };
        }

        public static IEnumerable<T> Concat<T>(params IEnumerable<T>[] sequences)
        {
            return sequences.SelectMany(s => s);
        }
    }
}
