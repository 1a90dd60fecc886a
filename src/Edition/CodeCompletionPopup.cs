/*
 * Popup that hosts a CodeCompletionControl bound to one TokenEditor and links the list box back to
 * itself, so committing a row can hide it. Show loads the option groups into the list before
 * displaying it at the given point. The popup is resizable, closes automatically and appears and
 * hides without animation.
 */
using System.Collections.Generic;
using PopupControl;
using Utilities;
using System.Windows.Forms;
using System.Drawing;

namespace LambdaGUI.Edition
{
    public class CodeCompletionPopup : Popup
    {
        public CodeCompletionPopup(TokenEditor editor) 
            : base(new CodeCompletionControl() { Editor = editor})
        {
            // The list box reads Popup.Visible and calls Popup.Hide without null checks, so this
            // link must be set before any key reaches it.
            this.Content.ListBox.Popup = this;
            base.Resizable = true;
            base.AcceptAlt = false;
            base.AutoClose = true;
            base.ShowingAnimation = PopupAnimations.None;
            base.HidingAnimation = PopupAnimations.None;
            this.ToolTip = new ToolTip();
        }

        public CodeCompletionControl Content => (CodeCompletionControl)base.Content;

        public CodeCompletionListBox ListBox => this.Content.ListBox;

        public readonly ToolTip ToolTip;

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                ToolTip.Dispose();
            base.Dispose(disposing);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
        }

        protected override void OnClosing(ToolStripDropDownClosingEventArgs e)
        {
            base.OnClosing(e);
        }

        public void Show(Point location, IReadOnlyDictionary<CodeCompletionData, IMaybe<List<CodeCompletionData>>> options)
        {
            // Items are loaded before showing, so the list appears collapsed, unfiltered and with
            // no selection.
            this.Content.ListBox.SetItems(options);
            base.Show(location);
        }
    }
}
