// Replacement for the unavailable Utilities library: the Maybe and Union operations.
using System;
using System.Collections.Generic;

namespace Utilities
{
    public static class Maybe
    {
        public static IMaybe<T> Just<T>(T value)
        {
            return new MaybeValue<T>(true, value);
        }

        public static IMaybe<T> Nothing<T>()
        {
            return MaybeValue<T>.Nothing;
        }

        public static IMaybe<Void> WhenTrue(bool condition)
        {
            return condition ? Just(Void.Instance) : Nothing<Void>();
        }

        public static IMaybe<int> WhenInRange(int value, int min, int max)
        {
            return value >= min && value <= max ? Just(value) : Nothing<int>();
        }

        public static IMaybe<T> WhenNotNull<T>(this T value) where T : class
        {
            return value != null ? Just(value) : Nothing<T>();
        }

        public static IMaybe<T> WhenAs<T>(this object value)
        {
            return value is T t ? Just(t) : Nothing<T>();
        }

        public static IMaybe<T> When<T>(this T value, Func<T, bool> condition)
        {
            return condition(value) ? Just(value) : Nothing<T>();
        }

        public static IMaybe<T> WhenFirst<T>(this IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                return Just(item);
            }
            return Nothing<T>();
        }

        /// <summary>The first maybe that holds a value; the sequence is read only up to it.</summary>
        public static IMaybe<T> IfFirst<T>(this IEnumerable<IMaybe<T>> items)
        {
            foreach (var item in items)
            {
                if (item.HasValue)
                {
                    return item;
                }
            }
            return Nothing<T>();
        }

        public static IMaybe<T> If<T>(this IMaybe<T> maybe, bool condition)
        {
            return maybe.HasValue && condition ? maybe : Nothing<T>();
        }

        public static IMaybe<T> If<T>(this IMaybe<T> maybe, Func<T, bool> condition)
        {
            return maybe.HasValue && condition(maybe.Value) ? maybe : Nothing<T>();
        }

        public static IMaybe<U> And<T, U>(this IMaybe<T> maybe, Func<T, IMaybe<U>> next)
        {
            return maybe.HasValue ? next(maybe.Value) : Nothing<U>();
        }

        public static IMaybe<V> And<T, U, V>(this IMaybe<T> maybe, Func<T, IMaybe<U>> next, Func<U, IMaybe<V>> last)
        {
            return maybe.And(next).And(last);
        }

        public static IMaybe<U> And<T, U>(this IMaybe<T> first, IMaybe<U> second)
        {
            return first.HasValue ? second : Nothing<U>();
        }

        public static IMaybe<T> Or<T>(this IMaybe<T> maybe, Func<IMaybe<T>> alternative)
        {
            return maybe.HasValue ? maybe : alternative();
        }

        public static IMaybe<U> Select<T, U>(this IMaybe<T> maybe, Func<T, U> selector)
        {
            return maybe.HasValue ? Just(selector(maybe.Value)) : Nothing<U>();
        }

        public static IMaybe<U> Select<T, U>(this IMaybe<T> maybe, Func<U> selector)
        {
            return maybe.HasValue ? Just(selector()) : Nothing<U>();
        }

        public static IMaybe<U> Select<T, U>(this IMaybe<T> maybe, U constant)
        {
            return maybe.HasValue ? Just(constant) : Nothing<U>();
        }

        public static IMaybe<T> Do<T>(this IMaybe<T> maybe, Action<T> action)
        {
            if (maybe.HasValue)
            {
                action(maybe.Value);
            }
            return maybe;
        }

        public static IMaybe<T> Do<T>(this IMaybe<T> maybe, Action action)
        {
            if (maybe.HasValue)
            {
                action();
            }
            return maybe;
        }

        public static IMaybe<T> ElseDo<T>(this IMaybe<T> maybe, Action action)
        {
            if (!maybe.HasValue)
            {
                action();
            }
            return maybe;
        }

        public static T Else<T>(this IMaybe<T> maybe, T fallback)
        {
            return maybe.HasValue ? maybe.Value : fallback;
        }

        public static T Else<T>(this IMaybe<T> maybe, Func<T> fallback)
        {
            return maybe.HasValue ? maybe.Value : fallback();
        }

        public static T ElseNull<T>(this IMaybe<T> maybe) where T : class
        {
            return maybe.HasValue ? maybe.Value : null;
        }

        public static T ElseThrow<T>(this IMaybe<T> maybe, Func<Exception> error)
        {
            return maybe.HasValue ? maybe.Value : throw error();
        }

        public static IMaybe<Void> ToVoid(this IMaybe maybe)
        {
            return WhenTrue(maybe.HasValue);
        }
    }

    public static class MaybeExtensions
    {
        public static IMaybe<T> Just<T>(this T value)
        {
            return Maybe.Just(value);
        }
    }

    public static class Union
    {
        public static IUnion<L, R> Unit<L, R>(L value)
        {
            return new UnionValue<L, R>(true, value, default);
        }

        public static IUnion<L, R> Error<L, R>(R value)
        {
            return new UnionValue<L, R>(false, default, value);
        }

        public static T Leave<L, R, T>(this IUnion<L, R> union, Func<L, T> left, Func<R, T> right)
        {
            return union.HasValue ? left(union.Left) : right(union.Right);
        }

        public static IUnion<L, R2> Select2<L, R, R2>(this IUnion<L, R> union, Func<R, R2> selector)
        {
            return union.HasValue ? Unit<L, R2>(union.Left) : Error<L, R2>(selector(union.Right));
        }

        public static L Else<L, R>(IUnion<L, R> union, Func<L> fallback)
        {
            return union.HasValue ? union.Left : fallback();
        }

        public static L ElseThrow<L>(IUnion<L, Void> union, Func<Exception> error)
        {
            return union.HasValue ? union.Left : throw error();
        }
    }
}
