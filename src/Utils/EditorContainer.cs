using System;

namespace LambdaGUI.Utils
{
    /// <summary>
    /// Represents a container for dynamically passing an editor of any type.
    /// </summary>
    public class EditorContainer : IEditorContainer
    {
        /// <summary>
        /// Receives the item being opened; the parameterless form ignores it and supplies one
        /// editor regardless of item.
        /// </summary>
        private readonly Func<object, IEditorForm> _GetEditor;
        public EditorContainer(Func<object, IEditorForm> getEditor) => _GetEditor = getEditor;
        public EditorContainer(Func<IEditorForm> getEditor) : this((s) => getEditor()) { }
        public IEditorForm GetEditor(object startingSource) => _GetEditor(startingSource);
    }
}
