// Replacement for the unavailable Utilities library: the unit type and the maybe/union/error monad interfaces.
using System;

namespace Utilities
{
    /// <summary>The unit type: a single value that carries no information.</summary>
    public sealed class Void
    {
        public static readonly Void Instance = new Void();

        private Void()
        {
        }
    }

    public interface IMaybe
    {
        bool HasValue { get; }
    }

    /// <summary>Either a left value (HasValue) or a right value.</summary>
    public interface IUnion<out L, out R> : IMaybe
    {
        L Left { get; }
        R Right { get; }
    }

    public interface IMaybe<out T> : IUnion<T, Void>
    {
        T Value { get; }
    }

    public interface IErrorMonad : IMaybe
    {
        object Value { get; }
        Exception Error { get; }
    }

    public interface IErrorMonad<out T> : IErrorMonad, IUnion<T, Exception>
    {
        new T Value { get; }
        new Exception Error { get; }
    }

    /// <summary>Common value equality of the monad implementations.</summary>
    internal abstract class UnionCore
    {
        public abstract bool HasValue { get; }
        protected abstract object Content { get; }

        public override bool Equals(object obj)
        {
            return obj is UnionCore other && other.HasValue == HasValue && Equals(other.Content, Content);
        }

        public override int GetHashCode()
        {
            return (HasValue ? 1 : 0) ^ (Content?.GetHashCode() ?? 0) * 31;
        }
    }

    internal sealed class UnionValue<L, R> : UnionCore, IUnion<L, R>
    {
        private readonly bool hasValue;
        private readonly L left;
        private readonly R right;

        public UnionValue(bool hasValue, L left, R right)
        {
            this.hasValue = hasValue;
            this.left = left;
            this.right = right;
        }

        public override bool HasValue => hasValue;
        protected override object Content => hasValue ? (object)left : right;

        public L Left => hasValue ? left : throw new InvalidOperationException("The union holds its right case.");
        public R Right => hasValue ? throw new InvalidOperationException("The union holds its left case.") : right;
    }

    internal sealed class MaybeValue<T> : UnionCore, IMaybe<T>
    {
        public static readonly MaybeValue<T> Nothing = new MaybeValue<T>(false, default);

        private readonly bool hasValue;
        private readonly T value;

        public MaybeValue(bool hasValue, T value)
        {
            this.hasValue = hasValue;
            this.value = value;
        }

        public override bool HasValue => hasValue;
        protected override object Content => hasValue ? (object)value : Void.Instance;

        public T Value => hasValue ? value : throw new InvalidOperationException("The maybe holds no value.");
        public T Left => Value;
        public Void Right => hasValue ? throw new InvalidOperationException("The maybe holds a value.") : Void.Instance;
    }

    internal sealed class ErrorValue<T> : UnionCore, IErrorMonad<T>
    {
        private readonly T value;
        private readonly Exception error;

        public ErrorValue(T value, Exception error)
        {
            this.value = value;
            this.error = error;
        }

        public override bool HasValue => error == null;
        protected override object Content => error == null ? (object)value : error;

        public T Value => error == null ? value : throw new InvalidOperationException("The error monad holds an error.", error);
        public Exception Error => error ?? throw new InvalidOperationException("The error monad holds a value.");
        object IErrorMonad.Value => Value;
        public T Left => Value;
        public Exception Right => Error;
    }
}
