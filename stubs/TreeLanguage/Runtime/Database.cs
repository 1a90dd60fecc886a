// Replacement for the unavailable TreeLanguage library: the database of typed JSON entries, each a global of the project.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Core.TypeChecking;
using Utilities;

namespace TreeLanguage.Core.Cache
{
    public interface IUniversalDatabase<out T>
    {
        /// <summary>Creates the entry with a default value, or gives it back when it already has that type.</summary>
        T Set(string name, UniversalType type);
        bool ContainsName(string name);
        /// <summary>Throws TypeCheckingException, keeping the entry, when code still uses it.</summary>
        void Remove(string name);
    }

    /// <summary>Where an entry's value is stored.</summary>
    public interface IDatabaseItem
    {
        UniversalDataReader CreateReader(UniversalType type);
    }

    /// <summary>A value kept in memory as JSON text.</summary>
    public class MemoryDatabaseItem : IDatabaseItem
    {
        public string Text { get; }

        public MemoryDatabaseItem(string text)
        {
            Text = text;
        }

        public UniversalDataReader CreateReader(UniversalType type) => new JSONDataReader(Text, type);
    }

    /// <summary>A database entry: a global of the environment with its type and stored value.</summary>
    public abstract class DatabaseElement : ITypedGlobalElement
    {
        public string Name { get; }
        public UniversalType UniversalType { get; }
        public IGlobalType Type { get; }
        public Func<IContext, IStackAction<ILambdaValue>> Value { get; }

        protected DatabaseElement(string name, UniversalType universalType)
        {
            Name = name;
            UniversalType = universalType;
            Type = GlobalType.Create(LambdaConverter.ToMetaType(universalType));
            Value = _ => StackMonad.Delay(() => LambdaConverter.ToValue(CreateReader().Read()));
        }

        public abstract UniversalDataReader CreateReader();
    }

    public class DatabaseElement<T> : DatabaseElement
        where T : IDatabaseItem
    {
        private readonly LambdaDatabase<T> database;

        public T DatabaseItem { get; }

        internal DatabaseElement(LambdaDatabase<T> database, string name, UniversalType type, T item) : base(name, type)
        {
            this.database = database;
            DatabaseItem = item;
        }

        public override UniversalDataReader CreateReader() => DatabaseItem.CreateReader(UniversalType);

        /// <summary>
        /// A writer for a new value of this entry: when a complete value has been written, disposing it stores a new
        /// element with that value in the database (replacing the entry of the same name).
        /// </summary>
        public IUniversalDataWriter CreateWriter() => new EntryWriter(this);

        private sealed class EntryWriter : JSONDataWriter
        {
            private readonly DatabaseElement<T> element;
            private readonly StringWriter text;
            private bool complete;

            public EntryWriter(DatabaseElement<T> element) : this(element, new StringWriter())
            {
            }

            private EntryWriter(DatabaseElement<T> element, StringWriter text) : base(text, element.UniversalType)
            {
                this.element = element;
                this.text = text;
            }

            protected override void Completed() => complete = true;

            public override void Dispose()
            {
                if (!complete)
                    return;
                complete = false;
                element.database.Put(element.Name, element.UniversalType, text.ToString());
            }
        }
    }

    /// <summary>
    /// The entries of a project: each lives as an element of a page of the project's environment manager, so code
    /// can use it and removing a used one fails.
    /// </summary>
    public class LambdaDatabase<T> : IUniversalDatabase<DatabaseElement>, IObservableSet<DatabaseElement<T>>
        where T : IDatabaseItem
    {
        private readonly EnvironmentManager.Page<ICodedTopElement> page;
        private readonly Func<string, T> createItem;

        public event EventHandler<ISetChangedEventArgs> SetChanged;

        /// <param name="createItem">Makes the stored item from the value's JSON text.</param>
        public LambdaDatabase(EnvironmentManager.Page<ICodedTopElement> page, Func<string, T> createItem)
        {
            this.page = page;
            this.createItem = createItem;
        }

        private IMaybe<DatabaseElement<T>> Find(string name)
        {
            return this.FirstOrDefault(element => element.Name == name).WhenNotNull();
        }

        public bool ContainsName(string name) => Find(name).HasValue;

        public bool Contains(object item) => item is DatabaseElement<T> element && page.Contains(element);

        /// <summary>A new element for the entry, stored only when a value is written through its CreateWriter.</summary>
        public DatabaseElement<T> Add(string name, UniversalType type)
        {
            return new DatabaseElement<T>(this, name, type, createItem(DefaultJson(type)));
        }

        public DatabaseElement Set(string name, UniversalType type)
        {
            var existing = Find(name);
            if (existing.HasValue && existing.Value.UniversalType.Equals(type))
                return existing.Value;
            return Put(name, type, DefaultJson(type));
        }

        public void Remove(string name)
        {
            var existing = Find(name);
            if (existing.HasValue && page.Remove(existing.Value))
                SetChanged?.Invoke(this, new SetChangedEventArgs(SetChangeInfo.Removed(existing.Value)));
        }

        internal DatabaseElement<T> Put(string name, UniversalType type, string json)
        {
            var element = new DatabaseElement<T>(this, name, type, createItem(json));
            var existing = Find(name);
            if (existing.HasValue)
            {
                page.Replace(existing.Value, element);
                SetChanged?.Invoke(this, new SetChangedEventArgs(SetChangeInfo.Replaced(existing.Value, element)));
            }
            else
            {
                page.Add(element);
                SetChanged?.Invoke(this, new SetChangedEventArgs(SetChangeInfo.Added(element)));
            }
            return element;
        }

        /// <summary>0, "", false, null, [] and objects of defaults.</summary>
        private static string DefaultJson(UniversalType type)
        {
            switch (type.Kind)
            {
                case UniversalKind.Number: return "0";
                case UniversalKind.String: return "\"\"";
                case UniversalKind.Boolean: return "false";
                case UniversalKind.Array: return "[]";
                case UniversalKind.Object:
                    return "{" + string.Join(", ", type.Fields.Select(f => JsonText.Quote(f.Key) + ": " + DefaultJson(f.Value))) + "}";
                default: return "null";
            }
        }

        public IEnumerator<DatabaseElement<T>> GetEnumerator() => page.OfType<DatabaseElement<T>>().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
