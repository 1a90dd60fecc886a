/*
 * Owner-drawn list of completion entries organised as groups: each dictionary key is a top-level
 * entry whose value is either Nothing, for a plain entry, or Just a list of children. SetItems and
 * FilterItems rebuild the rows through GetList, which either expands the one group whose text
 * equals the edited text or filters parents and children by that text, and FilterItems then
 * selects the first row that starts with it. Tab, Enter and double-click commit the selected row:
 * a parent writes its text into the Editor and leaves the popup open, any other row writes its
 * code, hides Popup and forwards the key with the row's content to the Editor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PopupControl;
using LambdaGUI.Utils;
using Utilities;

namespace LambdaGUI.Edition
{
    public class CodeCompletionListBox : ListBox
    {
        /// <summary>
        /// Role of a row: a key whose value is Nothing is Uncategorized, a key with a child list is
        /// Parent, and any row that is not a key counts as Child.
        /// </summary>
        public enum ItemKind
        {
            Uncategorized = 0,
            Parent = 1,
            Child = 2
        }

        public TokenEditor Editor;
        public CodeCompletionPopup Popup;

        /// <summary>
        /// Group shown expanded in place of its own row; Nothing when no key's text equals the
        /// edited text.
        /// </summary>
        private IMaybe<CodeCompletionData> ExpandedGroup = Maybe.Nothing<CodeCompletionData>();

        private IReadOnlyDictionary<CodeCompletionData, IMaybe<List<CodeCompletionData>>> Groups;

        /// <summary>
        /// Rows last built by GetList, held apart from the bound DataSource.
        /// </summary>
        public IReadOnlyList<CodeCompletionData> Data;

        /// <summary>
        /// Typed view of the inherited binding; the getter yields null when the bound object is not
        /// a read-only list of CodeCompletionData.
        /// </summary>
        public new IReadOnlyList<CodeCompletionData> DataSource
        {
            get => base.DataSource as IReadOnlyList<CodeCompletionData>;
            set => base.DataSource = value;
        }

        public CodeCompletionListBox()
        {
            // Starts from an empty group map so Groups is non-null and Data is an empty list
            // before the first SetItems call.
            this.SetItems(new Dictionary<CodeCompletionData, IMaybe<List<CodeCompletionData>>>());
            this.DrawItem += this.CodeCompletionListBox_DrawItem;
            // OwnerDrawFixed makes every row ItemHeight tall and routes painting to
            // CodeCompletionListBox_DrawItem.
            this.DrawMode = DrawMode.OwnerDrawFixed;
            this.IntegralHeight = true;
            this.ScrollAlwaysVisible = true;
            this.DoubleBuffered = true;
        }

        /// <summary>
        /// Linear search over Items on their display text, under the current culture. With exact
        /// set whole strings are compared; otherwise at most str.Length characters from the start
        /// of both, so "ma" matches "map" but not "m" or "lambda". Returns the first matching
        /// index, or NoMatches on null or empty input.
        /// </summary>
        internal int FindString(string str, bool exact, bool ignorecase)
        {
            if (str == null || Items == null || Items.Count == 0)
            {
                return NoMatches;
            }
            bool match = false;
            int length = str.Length;
            int checkedCount = 0;
            int index = 0;
            while (checkedCount < Items.Count)
            {
                checkedCount++;
                if (exact)
                {
                    match = (string.Compare(str, this.GetItemText(Items[index]), ignorecase, System.Globalization.CultureInfo.CurrentCulture) == 0);
                }
                else
                {
                    match = (string.Compare(str, 0, this.GetItemText(Items[index]), 0, length, ignorecase, System.Globalization.CultureInfo.CurrentCulture) == 0);
                }
                if (match)
                {
                    return index;
                }
                // With index starting at 0, the modulo never wraps before checkedCount stops the loop,
                // so each item is checked once in order.
                index = (index + 1) % Items.Count;
            }
            return NoMatches;
        }

        /// <summary>
        /// A case-sensitive prefix match wins; only when none exists is case ignored. For "Ma", a
        /// later row "Map" is chosen over an earlier "map".
        /// </summary>
        public int FindAnyString(string str)
        {
            int index = FindString(str, false, false);
            if (index == NoMatches)
            {
                return FindString(str, false, true);
            }
            return index;
        }

        protected override void OnFontChanged(EventArgs e)
        {
            // Keeps the fixed row height equal to the font's line height so rows neither clip nor
            // overlap after a font change.
            this.ItemHeight = this.Font.Height;
            base.OnFontChanged(e);
        }

        private void CodeCompletionListBox_DrawItem(object sender, DrawItemEventArgs e)
        {
            e.DrawBackground();
            // Rows outside the bound list, including index -1, get only their background and focus
            // rectangle.
            if (e.Index >= 0 && this.DataSource != null && e.Index < this.DataSource.Count)
            {
                CodeCompletionData data = this.DataSource[e.Index];
                if (data.Image != null)
                {
                    // Centres the icon vertically; with ItemHeight 13 and a 16-pixel image, (13 -
                    // 16) / 2 is -1, clamped to 0, so the image starts at the row's top.
                    var offset = Math.Max(0, (this.ItemHeight - data.Image.Height) / 2);
                    e.Graphics.DrawImageUnscaled(
                        data.Image,
                        new Point(e.Bounds.Left, e.Bounds.Top + offset));
                }
                // Text starts 20 pixels from the left edge whether or not an icon was drawn, so
                // all labels line up.
                TextRenderer.DrawText(
                    e.Graphics,
                    data.Text,
                    this.Font,
                    new Point(e.Bounds.Left + 20, e.Bounds.Top),
                    this.ForeColor,
                    TextFormatFlags.Default);
            }
            e.DrawFocusRectangle();
        }

        private ItemKind GetItemKind(CodeCompletionData item)
        {
            IMaybe<List<CodeCompletionData>> children;
            // Any item not found as a key of Groups counts as Child.
            if (this.Groups.TryGetValue(item, out children))
            {
                if (!children.HasValue)
                    return ItemKind.Uncategorized;
                return ItemKind.Parent;
            }
            return ItemKind.Child;
        }

        /// <returns>Nothing if we still editing, Just null if we finished editing, Just code completion value when we finished editing.</returns>
        private IMaybe<object> SelectCurrent()
        {
            // Just null is the default and what is returned with no selection, so callers still
            // forward the key, only without a value.
            IMaybe<object> result = Maybe.Just<object>(null);
            if (this.SelectedItem != null)
            {
                var item = (CodeCompletionData)this.SelectedItem;
                
                // A parent only places its own text in the editor; if that text comes back through
                // EditedTextChanged, TryGetGroup matches it and the group expands, so Nothing is
                // returned to keep the key from the editor.
                if (this.GetItemKind(item) == ItemKind.Parent)
                {
                    result = Maybe.Nothing<object>() ;
                    Editor.SetEditedText(item.Text, FixSelectionMode.Right);
                }
                else
                {
                    result = Maybe.Just<object>(item.Content);
                    // Uncategorized and Child rows end completion: the popup is hidden and the
                    // row's Code, not its display Text, is written to the editor.
                    this.Popup.Hide();
                    Editor.SetEditedText(item.Code, FixSelectionMode.Right);
                }
            }
            return result;
        }

        protected override void OnPreviewKeyDown(PreviewKeyDownEventArgs e)
        {
            if (this.Popup.Visible && this.Editor != null)
            {
                // While the popup is shown, the editor decides which keys are input keys, so the
                // keys it claims reach OnKeyDown instead of being used for dialog navigation.
                e.IsInputKey = this.Editor.IsInputKey(e.KeyCode);
            }
            base.OnPreviewKeyDown(e);
        }

        protected override void OnDoubleClick(EventArgs e)
        {
            SelectCurrent().Do(content =>
            {
                // A completing double-click reaches the editor as a Tab key carrying the selected
                // content.
                this.Editor.FireKeyDown(Keys.Tab, false, content);
            });
            base.OnDoubleClick(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Up and Down fall through to the base ListBox so they move the selection; every other
            // key is marked handled here and, unless it opened a group, handed to the editor.
            if (this.Popup.Visible && this.Editor != null && e.KeyCode != Keys.Up && e.KeyCode != Keys.Down)
            {
                IMaybe<object> finished = Maybe.Just<object>(null);
                // KeyData includes modifiers, so only plain Tab or Enter commits; every other key
                // is forwarded with a null value.
                if (e.KeyData == Keys.Tab || e.KeyData == Keys.Enter)
                {
                    finished = SelectCurrent();
                }
                finished.Do(value => this.Editor.FireKeyDown(e.KeyData, true, value));
                e.Handled = true;
            }
            base.OnKeyDown(e);
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            if (this.Visible)
            {
                // Typed characters go to the editor rather than to the list box's own type-ahead
                // search, so typing keeps editing the text while the list has focus.
                this.Editor.HandleKeyPress(e);
                e.Handled = true;
            }
            base.OnKeyPress(e);
        }

        /// <summary>
        /// With an expanded group, every key yields one row except that group, which is replaced by
        /// one combined row per child, joining parent and child text and code and preferring the
        /// parent's Content. Otherwise a blank filter yields all keys; a non-blank one yields each
        /// key as a row, except a group whose text misses the filter, which yields its matching
        /// children as combined rows, or itself if none match. For a group "Math." and a child
        /// "Sin", the combined text is "Math.Sin".
        /// </summary>
        private static List<CodeCompletionData> GetList(IReadOnlyDictionary<CodeCompletionData, IMaybe<List<CodeCompletionData>>> groups, IMaybe<CodeCompletionData> expandedGroup, string filter)
        {
            return Union.Else(expandedGroup
                .Select(group => groups // Show all the expanded group
                    .SelectMany(kvp =>
                    {
                        if (kvp.Key.Equals(group) && kvp.Value.HasValue)
                        {
                            // Generate the group+child data
                            return kvp.Value.Value.Select(data =>
                                new CodeCompletionData(data.Image, kvp.Key.Text + data.Text, kvp.Key.Text + data.Text, kvp.Key.Code + data.Code, kvp.Key.Content ?? data.Content));
                        }
                        else
                        {
                            // Do not expand, return only the parent group
                            return Enumerables.Unit(kvp.Key);
                        }
                    })),
                () => string.IsNullOrWhiteSpace(filter) ? groups.Keys // Just show all the parent groups
                : groups.SelectMany(kvp => // Do not expand, show everything containing the filter
                    {
                        // Matches are ordinal and ignore case; a key with no children, or whose
                        // own text holds the filter, stays a single row.
                        if (kvp.Value.HasValue && kvp.Key.Text.IndexOf(filter, StringComparison.OrdinalIgnoreCase) == -1)
                        {
                            // Filter the child names by the filter, prepend the parent name, if empty return the parent
                            var matchingChildren = kvp.Value.Value.Where(data => data.ParentText.IndexOf(filter, StringComparison.OrdinalIgnoreCase) != -1).Select(data =>
                                new CodeCompletionData(data.Image, kvp.Key.Text + data.Text, kvp.Key.Text + data.Text, kvp.Key.Code + data.Code, kvp.Key.Content ?? data.Content)).ToList();
                            // When no child matches, the key is kept here and then left to the
                            // final ParentText test.
                            return matchingChildren.Count > 0 ? matchingChildren : Enumerables.Unit(kvp.Key);
                        }
                        else // Return only the parent group
                        {
                            return Enumerables.Unit(kvp.Key);
                        }
                    })
                ).Where(data => string.IsNullOrWhiteSpace(filter) || data.ParentText.IndexOf(filter, StringComparison.OrdinalIgnoreCase) != -1)
                .OrderBy(g => g.Text, AlphaFirstStringComparer.CaseSensitive)
                .ToList();
        }

        /// <summary>
        /// With no rows the binding is left untouched, so the list keeps showing what it showed
        /// before.
        /// </summary>
        private void UpdateDataSource(string filter)
        {
            var data = Data.ToList();
            if (data.Count > 0)
                DataSource = data;
        }

        private void UpdateData(string filter)
        {
            if (Groups == null)
            {
                Data = null;
            }
            else
            {
                Data = GetList(Groups, ExpandedGroup, filter);
            }
            UpdateDataSource(filter);
        }

        public void SetItems(IReadOnlyDictionary<CodeCompletionData, IMaybe<List<CodeCompletionData>>> items)
        {
            this.Groups = items;
            // New items start collapsed, unfiltered and with nothing selected.
            this.ExpandedGroup = Maybe.Nothing<CodeCompletionData>();
            UpdateData(null);
            this.SelectedIndex = -1;
        }

        private IMaybe<CodeCompletionData> TryGetGroup(string code)
        {
            // Whole-text, case-insensitive match against a key's Text; WhenFirst gives the first
            // such key or Nothing, so typing a group's exact text expands it.
            return Groups.Keys.Where(data => data.Text.Equals(code, StringComparison.OrdinalIgnoreCase)).WhenFirst();
        }

        public void FilterItems(string text)
        {
            var group = this.TryGetGroup(text);
            if (!group.Equals(this.ExpandedGroup))
            {
                this.ExpandedGroup = group;
            }
            // BeginUpdate and EndUpdate bracket the rebuild and reselection so the list repaints
            // once.
            this.BeginUpdate();
            this.UpdateData(text);
            int index = -1;
            if (!string.IsNullOrWhiteSpace(text))
            {
                // The text is trimmed so surrounding spaces do not block a prefix match; blank
                // text or no match leaves nothing selected (-1).
                index = this.FindAnyString(text.Trim());
            }
            this.SelectedIndex = index;
            this.EndUpdate();
        }
    }
}
