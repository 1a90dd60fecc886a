/*
 * Hosts the completion list box in a user control and keeps that list filtered to the editor's
 * edited text. Assigning Editor subscribes to the new editor's EditedTextProperty and drops the
 * previous editor's subscription through a disposable map keyed by editor. Disposing the control
 * releases whatever subscription remains, and window messages are first offered to a parent Popup
 * for resizing.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using LambdaGUI.Utils;
using PopupControl;
using Utilities;

namespace LambdaGUI.Edition
{
	public partial class CodeCompletionControl : UserControl
	{
		public CodeCompletionControl()
		{
			InitializeComponent();
		}

		public CodeCompletionListBox ListBox => listBox;

		public TokenEditor Editor
		{
			get => listBox.Editor;
			set => SetEditor(value);
		}

		private readonly DisposableMap Disposables = new DisposableMap();

		private void DoDispose()
		{
			Disposables.Dispose();
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
		}

		private void SetEditor(TokenEditor value)
		{
			// Assigning the same editor again does nothing, so it never gets a second
			// subscription.
			if (listBox.Editor != value)
			{
				if (listBox.Editor != null)
				{
					Disposables.RemoveAndDispose(listBox.Editor);
				}
				listBox.Editor = value;
				if (listBox.Editor != null)
				{
					Disposables.Add(listBox.Editor,
						Editor.EditedTextProperty.Subscribe(EditedTextChanged));
				}
			}
		}

		private void EditedTextChanged(ColoredString editedText)
		{
			if (this.Visible && editedText != null)
			{
				listBox.FilterItems(editedText);
			}
		}

		protected override void WndProc(ref Message m)
		{
			// When the control sits in a Popup, messages that the popup consumes for resizing are
			// not passed on to the base handler.
			if ((Parent as Popup)?.ProcessResizing(ref m) == true)
				return;
			base.WndProc(ref m);
		}
	}
}
