// Replacement for the unavailable Utilities library: observable properties and property sources.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Threading;

namespace Utilities
{
    /// <summary>A read-only observable value.</summary>
    public interface IPropertySource<out T>
    {
        T Value { get; }

        /// <summary>Calls <paramref name="changed"/> after each change of Value, until the result is disposed.</summary>
        IDisposable Observe(Action changed);
    }

    /// <summary>A settable observable value.</summary>
    public interface IProperty<T> : IPropertySource<T>
    {
        new T Value { get; set; }
    }

    /// <summary>What a custom property setter sees: the old and the assigned value, and the operations it may run.</summary>
    public sealed class PropertySetter<T>
    {
        private readonly ValueProperty<T> property;

        internal PropertySetter(ValueProperty<T> property, T currentValue, T desiredValue)
        {
            this.property = property;
            CurrentValue = currentValue;
            DesiredValue = desiredValue;
        }

        /// <summary>The value before the assignment; it stays the old value after Set.</summary>
        public T CurrentValue { get; }
        public T DesiredValue { get; }

        public void Set()
        {
            Set(DesiredValue);
        }

        public void Set(T value)
        {
            property.Store(value);
        }

        public void Notify()
        {
            property.Changed.Raise();
        }

        public void SetAndNotify()
        {
            Set();
            Notify();
        }
    }

    /// <summary>A thread-safe list of change handlers.</summary>
    internal sealed class Notifier
    {
        private readonly List<Action> handlers = new List<Action>();

        public IDisposable Observe(Action changed)
        {
            lock (handlers)
            {
                handlers.Add(changed);
            }
            return new ActionDisposable(() =>
            {
                lock (handlers)
                {
                    handlers.Remove(changed);
                }
            });
        }

        public void Raise()
        {
            Action[] current;
            lock (handlers)
            {
                current = handlers.ToArray();
            }
            foreach (var handler in current)
            {
                handler();
            }
        }
    }

    internal sealed class ValueProperty<T> : IProperty<T>
    {
        public readonly Notifier Changed = new Notifier();
        private readonly Action<PropertySetter<T>> setter;
        private T value;

        public ValueProperty(T initial, Action<PropertySetter<T>> setter)
        {
            value = initial;
            this.setter = setter;
        }

        public T Value
        {
            get { return value; }
            set { setter(new PropertySetter<T>(this, this.value, value)); }
        }

        public void Store(T newValue)
        {
            value = newValue;
        }

        public IDisposable Observe(Action changed)
        {
            return Changed.Observe(changed);
        }
    }

    internal sealed class SourceProperty<T> : IPropertySource<T>
    {
        private readonly Func<T> getValue;
        private readonly Func<Action, IDisposable> observe;

        public SourceProperty(Func<T> getValue, Func<Action, IDisposable> observe)
        {
            this.getValue = getValue;
            this.observe = observe;
        }

        public T Value => getValue();

        public IDisposable Observe(Action changed)
        {
            return observe(changed);
        }
    }

    internal sealed class DelegatingProperty<T> : IProperty<T>
    {
        private readonly IPropertySource<T> source;
        private readonly Action<T> set;

        public DelegatingProperty(IPropertySource<T> source, Action<T> set)
        {
            this.source = source;
            this.set = set;
        }

        public T Value
        {
            get { return source.Value; }
            set { set(value); }
        }

        public IDisposable Observe(Action changed)
        {
            return source.Observe(changed);
        }
    }

    public static class Property
    {
        /// <summary>A plain value; an assignment of a different value (by Equals) stores it and notifies.</summary>
        public static IProperty<T> FromValue<T>(T initial)
        {
            return FromValue<T>(initial, s =>
            {
                if (!Equals(s.CurrentValue, s.DesiredValue))
                {
                    s.SetAndNotify();
                }
            });
        }

        /// <summary>A value whose assignments all go through <paramref name="set"/>.</summary>
        public static IProperty<T> FromValue<T>(T initial, Action<PropertySetter<T>> set)
        {
            return new ValueProperty<T>(initial, set);
        }

        /// <summary>On a real change: <paramref name="leaving"/> gets the old value, the new one is stored,
        /// <paramref name="entering"/> gets it, and subscribers are notified.</summary>
        public static IProperty<T> FromValue<T>(T initial, Action<T> leaving, Action<T> entering)
        {
            return FromValue<T>(initial, s =>
            {
                if (!Equals(s.CurrentValue, s.DesiredValue))
                {
                    leaving(s.CurrentValue);
                    s.Set();
                    entering(s.DesiredValue);
                    s.Notify();
                }
            });
        }

        /// <summary>Reads and observes <paramref name="source"/>; assignments call <paramref name="set"/>.</summary>
        public static IProperty<T> Create<T>(IPropertySource<T> source, Action<T> set)
        {
            return new DelegatingProperty<T>(source, set);
        }
    }

    public static class PropertySource
    {
        public static IPropertySource<T> Return<T>(T value)
        {
            return new SourceProperty<T>(() => value, _ => new ActionDisposable(null));
        }

        /// <summary>Calls <paramref name="action"/> with the current value now and after each change.</summary>
        public static IDisposable Subscribe<T>(this IPropertySource<T> source, Action<T> action)
        {
            action(source.Value);
            return source.Observe(() => action(source.Value));
        }

        /// <summary>Calls <paramref name="action"/> with both current values now and after a change of either.</summary>
        public static IDisposable MergeSubscribe<A, B>(this IPropertySource<A> first, IPropertySource<B> second, Action<A, B> action)
        {
            action(first.Value, second.Value);
            Action changed = () => action(first.Value, second.Value);
            return new DisposableSet(first.Observe(changed), second.Observe(changed));
        }

        /// <summary>A projection that notifies only when the projected value changes (by Equals).</summary>
        public static IPropertySource<U> Select<T, U>(this IPropertySource<T> source, Func<T, U> selector)
        {
            return new SourceProperty<U>(() => selector(source.Value), changed =>
            {
                var last = selector(source.Value);
                return source.Observe(() =>
                {
                    var current = selector(source.Value);
                    if (!Equals(current, last))
                    {
                        last = current;
                        changed();
                    }
                });
            });
        }

        /// <summary>The value of the inner source that the outer one currently holds.</summary>
        public static IPropertySource<U> SelectMany<T, U>(IPropertySource<T> source, Func<T, IPropertySource<U>> selector)
        {
            Func<IPropertySource<U>> inner = () => selector(source.Value);
            return new SourceProperty<U>(() => inner() is IPropertySource<U> s ? s.Value : default, changed =>
            {
                var lockObject = new object();
                IDisposable innerSubscription = inner()?.Observe(changed);
                var outerSubscription = source.Observe(() =>
                {
                    lock (lockObject)
                    {
                        innerSubscription?.Dispose();
                        innerSubscription = inner()?.Observe(changed);
                    }
                    changed();
                });
                return new ActionDisposable(() =>
                {
                    outerSubscription.Dispose();
                    lock (lockObject)
                    {
                        innerSubscription?.Dispose();
                    }
                });
            });
        }

        /// <summary>A combined value that notifies when either source changes.</summary>
        public static IPropertySource<R> Merge<A, B, R>(IPropertySource<A> first, IPropertySource<B> second, Func<A, B, R> selector)
        {
            return new SourceProperty<R>(() => selector(first.Value, second.Value),
                changed => new DisposableSet(first.Observe(changed), second.Observe(changed)));
        }

        /// <summary>
        /// Reads a member such as <c>() => owner.Member</c>; changes are those the owner reports through
        /// INotifyPropertyChanged with the member's name (or an empty name).
        /// </summary>
        public static IPropertySource<T> FromProperty<T>(Expression<Func<T>> property)
        {
            var getter = property.Compile();
            var member = property.Body as MemberExpression
                ?? throw new ArgumentException("The expression must read a property.", nameof(property));
            var owner = member.Expression == null ? null
                : Expression.Lambda<Func<object>>(Expression.Convert(member.Expression, typeof(object))).Compile()();
            var name = member.Member.Name;
            return new SourceProperty<T>(getter, changed =>
            {
                if (!(owner is INotifyPropertyChanged notifying))
                {
                    return new ActionDisposable(null);
                }
                PropertyChangedEventHandler handler = (s, e) =>
                {
                    if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == name)
                    {
                        changed();
                    }
                };
                notifying.PropertyChanged += handler;
                return new ActionDisposable(() => notifying.PropertyChanged -= handler);
            });
        }

        /// <summary>
        /// A copy whose Value is cached and whose notifications are raised on <paramref name="context"/>
        /// (posted), the cache being updated there just before.
        /// </summary>
        public static IPropertySource<T> Synchronize<T>(this IPropertySource<T> source, SynchronizationContext context)
        {
            var notifier = new Notifier();
            var cached = source.Value;
            source.Observe(() =>
            {
                var value = source.Value;
                context.Post(_ =>
                {
                    cached = value;
                    notifier.Raise();
                }, null);
            });
            return new SourceProperty<T>(() => cached, notifier.Observe);
        }
    }
}
