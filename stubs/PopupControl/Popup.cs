// Replacement for the unavailable PopupControl library: a drop-down that hosts a content control and can be resized.
using System;
using System.Collections;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace PopupControl
{
    [Flags]
    public enum PopupAnimations
    {
        None = 0
    }

    /// <summary>A drop-down whose only item hosts the content control, which fills it and follows its size.</summary>
    public class Popup : ToolStripDropDown
    {
        private const int WM_MOUSEMOVE = 0x0200;
        private const int WM_LBUTTONDOWN = 0x0201;
        private const int WM_LBUTTONUP = 0x0202;
        private const int GripSize = 4;

        private readonly ToolStripControlHost host;
        private bool resizeWidth;
        private bool resizeHeight;
        private bool resizing;
        private Control returnFocus;

        public Popup(Control content)
        {
            Content = content ?? throw new ArgumentNullException(nameof(content));
            AutoSize = false;
            Padding = Padding.Empty;
            Margin = Padding.Empty;
            host = new ToolStripControlHost(content)
            {
                AutoSize = false,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            Items.Add(host);
            Size = content.Size;
        }

        public Control Content { get; }

        /// <summary>Whether dragging the right or bottom edge of the content resizes the popup.</summary>
        public bool Resizable { get; set; }

        /// <summary>When true, Alt key combinations do not close the popup.</summary>
        public bool AcceptAlt { get; set; } = true;

        public PopupAnimations ShowingAnimation { get; set; }
        public PopupAnimations HidingAnimation { get; set; }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            if (host != null)
            {
                host.Size = ClientSize;
                Content.Size = ClientSize;
            }
        }

        protected override void OnOpened(EventArgs e)
        {
            returnFocus = FocusedControl(Application.OpenForms);
            base.OnOpened(e);
            Content.Focus();
        }

        /// <summary>
        /// Gives the focus back to the control that had it when the popup opened, and the keys: Mono hands them
        /// all to a drop-down until a click dismisses it, even once it is closed or only hidden.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible)
                return;
            typeof(ToolStrip).GetProperty("KeyboardActive", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(this, false);
            if (returnFocus != null && !returnFocus.IsDisposed)
                returnFocus.Focus();
            returnFocus = null;
        }

        /// <summary>A popup disposed while open closes first, so that it does not keep the keys.</summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Close();
            base.Dispose(disposing);
        }

        /// <summary>The focused control among these and their children, found without asking which form is active.</summary>
        private static Control FocusedControl(IEnumerable controls)
            => controls.Cast<Control>().Where(c => c.ContainsFocus).Select(c => c.Focused ? c : FocusedControl(c.Controls)).FirstOrDefault();

        /// <summary>
        /// Mono hands every key to the open drop-down before the focused control; while the content has the
        /// focus, its keys go on to it instead of moving among the drop-down's items.
        /// </summary>
        protected override bool ProcessDialogKey(Keys keyData)
        {
            if (Content.ContainsFocus || AcceptAlt && (keyData & Keys.Alt) == Keys.Alt)
            {
                return false;
            }
            return base.ProcessDialogKey(keyData);
        }

        /// <summary>
        /// Handles a mouse message of the content (called from its WndProc): a left drag that starts on the
        /// content's right or bottom edge resizes the popup. Returns true when the message was consumed.
        /// </summary>
        public bool ProcessResizing(ref Message m)
        {
            if (!Resizable || !(Control.FromHandle(m.HWnd) is Control control))
            {
                return false;
            }
            var point = control.PointToClient(Cursor.Position);
            var onRight = point.X >= control.Width - GripSize;
            var onBottom = point.Y >= control.Height - GripSize;
            switch (m.Msg)
            {
                case WM_LBUTTONDOWN when onRight || onBottom:
                    resizing = true;
                    resizeWidth = onRight;
                    resizeHeight = onBottom;
                    control.Capture = true;
                    return true;
                case WM_MOUSEMOVE when resizing:
                    var corner = PointToClient(Cursor.Position);
                    var size = new Size(resizeWidth ? corner.X + 1 : Width, resizeHeight ? corner.Y + 1 : Height);
                    Size = new Size(Math.Max(size.Width, 2 * GripSize), Math.Max(size.Height, 2 * GripSize));
                    return true;
                case WM_MOUSEMOVE:
                    control.Cursor = onRight && onBottom ? Cursors.SizeNWSE : onRight ? Cursors.SizeWE
                        : onBottom ? Cursors.SizeNS : Cursors.Default;
                    return false;
                case WM_LBUTTONUP when resizing:
                    resizing = false;
                    control.Capture = false;
                    return true;
                default:
                    return false;
            }
        }
    }
}
