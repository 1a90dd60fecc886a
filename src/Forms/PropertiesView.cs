/*
 * Shows a string dictionary as rows of a two-column details list. Setting Dictionary rebuilds
 * every row in the dictionary's enumeration order.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace LambdaGUI.Forms
{
    /// <summary>
    /// Lists name/value pairs in two columns; a null dictionary shows nothing.
    /// </summary>
    public class PropertiesView : ListView
    {
        private IReadOnlyDictionary<string, string> _Dictionary;

        public PropertiesView()
        {
            View = View.Details;
            FullRowSelect = true;
            HeaderStyle = ColumnHeaderStyle.Nonclickable;
            Columns.Add("Name", 100);
            Columns.Add("Value", 170);
        }

        public IReadOnlyDictionary<string, string> Dictionary
        {
            get => _Dictionary;
            set
            {
                // The dictionary is only read here. Later changes to it do not appear until it is
                // assigned again.
                _Dictionary = value;
                Items.Clear();
                if (value != null)
                    foreach (var pair in value)
                        Items.Add(new ListViewItem(new[] { pair.Key, pair.Value }));
            }
        }
    }
}
