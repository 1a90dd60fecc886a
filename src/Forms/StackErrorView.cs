/*
 * Displays a StackError: its message in a read-only text box and one grid row per stack item,
 * holding the item's source Precedence and the source itself. Setting Error rebuilds the view only
 * when the new value differs under !=. A change of grid selection looks at the first selected
 * cell's value as a TermLambdaSource; when there is none, the properties view is given an empty
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using WinForms;
using Utilities;
using TreeLanguage.Utils;
using TreeLanguage.Core.Runtime;

namespace LambdaGUI.Forms
{
    public partial class StackErrorView : UserControl
    {
        public StackErrorView()
        {
            this.InitializeComponent();
            this.Text = "Error";
        }

        private StackError _Error;
        public StackError Error 
        {
            get { return this._Error; }
            set { this.SetError(value); }
        }

        private void UpdateView()
        {
            this.messageTextBox.Text = "";
            this.dataGridView.Rows.Clear();
            // Text and rows are cleared first, so a null error leaves an empty view.
            if (this._Error != null)
            {
                this.messageTextBox.Text = this._Error.Message;
                foreach (StackItem item in this._Error.Stack)
                {
                    // A null Source gives a row of two empty cells through the ?. operator.
                    this.dataGridView.Rows.Add(item.Source?.Precedence, item.Source);
                }
            }
        }

        private void SetError(StackError value)
        {
            if (this._Error != value)
            {
                this._Error = value;
                this.UpdateView();
            }
        }

        private void dataGridView_SelectionChanged(object sender, EventArgs e)
        {
            // With no selected cell, or a cell whose value is not a TermLambdaSource, the chain
            // ends in ElseDo and the properties are cleared.
            dataGridView.SelectedCells
                .Cast<DataGridViewCell>()
                .WhenFirst()
                .And(cell => cell.Value.WhenAs<TermLambdaSource>())
                .Do(tls =>
                {
                
                })
                .ElseDo(() => propertiesView.Dictionary = new Dictionary<string, string>());
        }
    }
}
