/*
 * Typed forms on top of QuickDockForm: TypedDockForm exposes the wrapped control as its own type,
 * and QuickEditorForm also forwards DataSource and ReadOnly to an IEditor control and serves the
 * editor-form interfaces with the form's own FormClosed event and Show and Close methods. The
 * extension method builds such a form and attaches it to a dock panel.
 */
using LambdaGUI.Utils;
using System.Windows.Forms;
using WeifenLuo.WinFormsUI.Docking;

namespace LambdaGUI.Forms
{
    public class TypedDockForm<T> : QuickDockForm where T : Control
    {
        public TypedDockForm(T control, DockCloseMode closeMode, string caption = null) 
            : base(control, closeMode, caption)
        {
        }

        /// <summary>
        /// The cast cannot fail, since the constructor accepts only a T.
        /// </summary>
        public new T Control => (T)base.Control;
    }

    public class QuickEditorForm<T> : TypedDockForm<T>, IQuickEditorForm where T : Control, IEditor
    {
        public QuickEditorForm(T control, DockCloseMode closeMode, string caption = null) 
            : base(control, closeMode, caption)
        {
        }

        public object DataSource
        {
            get => this.Control.DataSource;
            set => this.Control.DataSource = value;
        }

        public bool ReadOnly
        {
            get => this.Control.ReadOnly;
            set => this.Control.ReadOnly = value;
        }

        Control IQuickEditorForm.Control => this.Control;

        /// <summary>
        /// Explicit implementation routes interface subscribers to the form's own FormClosed event.
        /// </summary>
        event FormClosedEventHandler IEditorForm.FormClosed
        {
            add => this.FormClosed += value;
            remove => this.FormClosed -= value;
        }

        void IEditorForm.Show() => this.Show();

        void IEditorForm.Close() => this.Close();
    }

    public static class QuickEditorFormExtensions
    {
        public static QuickEditorForm<T> CreateEditorForm<T>(this T control, DockCloseMode closeMode, string caption, 
            DockPanel dockPanel)
            where T : Control, IEditor
        {
            // DockPanel is assigned in the initializer, after the base constructor has added the
            // control and applied the close mode.
            return new QuickEditorForm<T>(control, closeMode, caption) { DockPanel = dockPanel };
        }
    }
}
