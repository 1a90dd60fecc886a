/*
 * Keeps at most one editor form per edited object and ties editors to the observable sets that
 * supply them. Edit first reuses the object's existing editor; otherwise it asks the container
 * registered for the first set that contains the object, records the object–editor pair in an
 * immutable bijection and shows the form. SetChanged events from registered sets close the editors
 * of removed items and rebind the editors of replaced items, and FormClosed drops the pair when a
 * form is closed. ReadOnly is pushed to every tracked editor, and Dispose removes every set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using Utilities;

namespace LambdaGUI.Utils
{
    public class EditorManager : IEditorManager, IDisposable
    {
        /// <summary>
        /// Reassigned on every change because the bijection is immutable; an object maps to one
        /// editor, and that editor back to that object.
        /// </summary>
        private IImmutableBijection<object, IEditorForm> Editors = ImmutableBijection.Create<object, IEditorForm>();
        private readonly Dictionary<IObservableSet<object>, IEditorContainer> Collections =
            new Dictionary<IObservableSet<object>, IEditorContainer>();

        private bool _ReadOnly;

        #region Properties

        public IEditorContainer this[IObservableSet<object> collection]
        {
            get => Collections[collection];
            set => SetCollection(collection, value);
        }

        public bool ReadOnly
        {
            get => _ReadOnly;
            set => SetReadOnly(value);
        }

        private void SetReadOnly(bool value)
        {
            if (_ReadOnly != value)
            {
                _ReadOnly = value;
                // Only a real change is pushed to the open editors; new editors pick up the value
                // in Edit.
                foreach (var editor in Editors.Rights)
                {
                    editor.ReadOnly = _ReadOnly;
                }
            }
        }
        #endregion

        #region Collections

        private void SetCollection(IObservableSet<object> collection, IEditorContainer editorContainer)
        {
            // Subscribes only on first registration, so replacing a container does not attach the
            // handler a second time.
            if (!Collections.ContainsKey(collection))
                collection.SetChanged += Collection_SetChanged;
            Collections[collection] = editorContainer;
        }

        public void Add(IObservableSet<object> collection, IEditorContainer editorContainer)
        {
            if (Collections.ContainsKey(collection)) throw new ArgumentException("Collection already exists.");
            collection.SetChanged += Collection_SetChanged;
            Collections[collection] = editorContainer;
        }

        public bool ContainsKey(IObservableSet<object> collection) => Collections.ContainsKey(collection);

        public bool Remove(IObservableSet<object> collection)
        {
            var removed = Collections.Remove(collection);
            if (removed)
            {
                // Closes the editors of the items still in the set before unsubscribing from it.
                foreach (var item in collection)
                {
                    RemoveItem(item);
                }
                collection.SetChanged -= Collection_SetChanged;
            }
            return removed;
        }

        private void RemoveEditor(IEditorForm editor)
        {
            // Unhooking first means the Close in RemoveItem does not re-enter Editor_Closed for a
            // pair that is already removed.
            editor.FormClosed -= Editor_Closed;
            Editors = Editors.RemoveByRight(editor);
        }
        private void RemoveItem(object item)
        {
            Editors.MaybeRight(item).Do((editor) =>
            {
                RemoveEditor(editor);
                editor.Close();
            });
        }

        private void ReplaceDataSource(IEditorForm editor, object newDataSource)
        {
            // Removes the pair by editor and then re-adds it under the new object, so the editor
            // stays tracked once and its old object loses it.
            Editors = Editors.RemoveByRight(editor);
            Editors = Editors.Add(newDataSource, editor);
            editor.DataSource = newDataSource;
        }

        private void ReplaceItem(object oldItem, object newItem)
        {
            Editors.MaybeRight(oldItem).Do((editor) =>
            {
                // Refuses to give newItem a second editor; the exception is raised inside the
                // SetChanged handler.
                if (Editors.ContainsLeft(newItem))
                    throw new InvalidOperationException("New item is already being edited.");
                ReplaceDataSource(editor, newItem);
            });
        }


        #endregion

        #region Event handling

        private void Collection_SetChanged(object sender, ISetChangedEventArgs e)
        {
            foreach (var change in e.Changes)
            {
                SetChangeInfo.Read(
                    change,
                    (newItem) => { },
                    (oldItem) => { RemoveItem(oldItem); },
                    (oldItem, newItem) => { ReplaceItem(oldItem, newItem); }
                );
            }
        }

        private void Editor_Closed(object sender, FormClosedEventArgs e)
        {
            RemoveEditor((IEditorForm)sender);
        }
        #endregion

        #region Creation
        public IMaybe<IEditorForm> Edit(object element)
        {
            return FindEditor(element).Or(() =>
                Collections.Where(kvp => kvp.Key.Contains(element)).WhenFirst().Select(kvp =>
                {
                    var editor = kvp.Value.GetEditor(element);
                    editor.ReadOnly = ReadOnly;
                    // The container may hand back a form already tracked for another object; that
                    // form is rebound to element rather than subscribed again.
                    if (!Editors.ContainsRight(editor))
                    {
                        editor.FormClosed += Editor_Closed;
                        Editors = Editors.Add(element, editor);
                        editor.DataSource = element;
                    }
                    else
                    {
                        ReplaceDataSource(editor, element);
                    }
                    return editor;
                })
            ).Do((editor) => { editor.Show(); });
        }

        public IMaybe<IEditorForm> FindEditor(object element) => Editors.MaybeRight(element);
        #endregion

        #region Disposal
        public void Clear()
        {
            while (Collections.Count > 0) Remove(Collections.Keys.First());
        }
        public void Dispose() => Clear();
        #endregion
    }
}
