// Replacement for the unavailable Utilities library: disposal helpers and the request pile.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Utilities
{
    /// <summary>Runs an action on the first disposal only.</summary>
    internal sealed class ActionDisposable : IDisposable
    {
        private Action action;

        public ActionDisposable(Action action)
        {
            this.action = action;
        }

        public void Dispose()
        {
            Interlocked.Exchange(ref action, null)?.Invoke();
        }
    }

    public class DisposableSet : IDisposable
    {
        private readonly List<IDisposable> items = new List<IDisposable>();

        public DisposableSet(params IDisposable[] items)
        {
            AddRange(items);
        }

        public void AddRange(params IDisposable[] items)
        {
            lock (this.items)
            {
                this.items.AddRange(items);
            }
        }

        /// <summary>Disposes and forgets every member; the set stays usable.</summary>
        public void RemoveAndDisposeAll()
        {
            IDisposable[] current;
            lock (items)
            {
                current = items.ToArray();
                items.Clear();
            }
            foreach (var item in current)
            {
                item?.Dispose();
            }
        }

        public void Dispose()
        {
            RemoveAndDisposeAll();
        }
    }

    public class DisposableMap : IDisposable
    {
        private readonly Dictionary<object, IDisposable> items = new Dictionary<object, IDisposable>();

        /// <summary>Adds a disposable under a key; one already there is disposed first.</summary>
        public void Add(object key, IDisposable value)
        {
            RemoveAndDispose(key);
            items.Add(key, value);
        }

        /// <summary>Disposes and removes the value of the key, if any.</summary>
        public void RemoveAndDispose(object key)
        {
            if (key != null && items.TryGetValue(key, out var value))
            {
                items.Remove(key);
                value?.Dispose();
            }
        }

        public void Dispose()
        {
            var current = new List<IDisposable>(items.Values);
            items.Clear();
            foreach (var item in current)
            {
                item?.Dispose();
            }
        }
    }

    /// <summary>A counter of nested requests; Empty is raised when the last one is released.</summary>
    public class RequestPile
    {
        private int count;

        public event EventHandler Empty;

        public bool IsEmpty => count == 0;

        public IDisposable CreateRequest()
        {
            count++;
            return new ActionDisposable(() =>
            {
                count--;
                if (count == 0)
                {
                    Empty?.Invoke(this, EventArgs.Empty);
                }
            });
        }
    }
}
