using System.Windows.Forms;
using LambdaGUI.Utils;
using TreeLanguage.Core;
using Utilities;

namespace LambdaGUI.Forms
{
    /// <summary>
    /// A control that edits one item, its DataSource.
    /// </summary>
    public interface IEditor
    {
        object DataSource { get; set; }
        bool ReadOnly { get; set; }
    }

    /// <summary>
    /// An editor form wrapping one editor control.
    /// </summary>
    public interface IQuickEditorForm : IEditorForm
    {
        Control Control { get; }
    }

    /// <summary>
    /// The window that opens editors for the project's top elements; console commands reach it
    /// through its SyncContext.
    /// </summary>
    public interface ITopElementEditor
    {
        ISyncContext SyncContext { get; }
        void Edit(INamedTopElement element);
    }

    public interface IHasStatus
    {
        IPropertySource<string> StatusProperty { get; }
    }

    public interface IHasButtonStatus
    {
        IPropertySource<ButtonStatus> ButtonStatusProperty { get; }
    }

    /// <summary>
    /// What the close button of a dock form does.
    /// </summary>
    public enum DockCloseMode
    {
        Hide,
        None,
        Close
    }
}
