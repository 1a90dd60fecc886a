using System.Windows.Forms;

namespace LambdaGUI.Utils
{
    /// <summary>
    /// A window editing one item. FormClosed is raised with the form itself as sender.
    /// </summary>
    public interface IEditorForm
    {
        object DataSource { get; set; }
        bool ReadOnly { get; set; }
        event FormClosedEventHandler FormClosed;
        void Show();
        void Close();
    }

    /// <summary>
    /// Supplies the editor form for an item of a watched collection.
    /// </summary>
    public interface IEditorContainer
    {
        IEditorForm GetEditor(object startingSource);
    }

    /// <summary>
    /// Opens at most one editor per item of the collections it watches.
    /// </summary>
    public interface IEditorManager
    {
    }
}
