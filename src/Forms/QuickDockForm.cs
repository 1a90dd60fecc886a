/*
 * Dock panel page that wraps a single control, fills itself with it and re-exposes the control's
 * status and button-status properties, or a property holding null when the control does not
 * provide them. The close mode decides what the close button does, and the caption is either given
 * or follows the control's Text.
 */
using LambdaGUI.Utils;
using System;
using System.Windows.Forms;
using Utilities;
using WeifenLuo.WinFormsUI.Docking;

namespace LambdaGUI.Forms
{
    public partial class QuickDockForm : DockContent, IHasStatus, IHasButtonStatus
    {
        public readonly Control Control;

        public IPropertySource<string> StatusProperty { get; }

        public IPropertySource<ButtonStatus> ButtonStatusProperty { get; }

        public QuickDockForm(Control control, DockCloseMode closeMode, string caption = null)
        {
            this.InitializeComponent();
            this.Control = control;
            this.Controls.Add(control);
            StatusProperty = (control as IHasStatus)?.StatusProperty ?? PropertySource.Return((string)null);
            ButtonStatusProperty = (control as IHasButtonStatus)?.ButtonStatusProperty ?? PropertySource.Return((ButtonStatus)null);
            // Hide and None fall through with goto to the shared Close setup: Hide makes closing
            // hide the form, None removes the close button. Any other value throws.
            switch (closeMode)
            {
                case DockCloseMode.Hide:
                    this.HideOnClose = true; goto case DockCloseMode.Close;
                case DockCloseMode.None:
                    this.CloseButton = false;
                    this.CloseButtonVisible = false; goto case DockCloseMode.Close;
                case DockCloseMode.Close:
                    control.Dock = DockStyle.Fill;
                    if (caption == null)
                        this.DataBindings.Add("Text", control, "Text", true, DataSourceUpdateMode.Never);
                    else
                        this.Text = caption;
                    break;
                default:
                    throw new Exception("Unexpected close mode.");
            }
        }
    }
}
