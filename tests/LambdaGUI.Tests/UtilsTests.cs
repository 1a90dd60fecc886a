/*
 * Unit tests for the utilities. EditorManager is checked as it opens, reuses, moves and closes
 * editors while the edited items are replaced or removed. ByteArray and ColoredString are checked
 * for edits that leave the original untouched, and Range for use in both directions. Editor counts
 * Show and Close calls and raises FormClosed on UserClose. Items is a List that raises SetChanged
 * only when Change is called, so Add changes its contents without telling the manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using LambdaGUI.Lambda;
using LambdaGUI.LambdaTokens.Parsing;
using LambdaGUI.Utils;
using TreeLanguage.Core;
using Utilities;
using Xunit;

namespace LambdaGUI.Tests
{
    public class UtilsTests
    {
        private class Editor : IEditorForm
        {
            public object DataSource { get; set; }
            public bool ReadOnly { get; set; }
            public int Shown, Closed;
            public event FormClosedEventHandler FormClosed;
            public void Show() => Shown++;
            public void Close() => Closed++;
            /// <summary>
            /// Raises FormClosed as a user close, without calling Close, so Closed stays as it was.
            /// </summary>
            public void UserClose() => FormClosed?.Invoke(this, new FormClosedEventArgs(CloseReason.UserClosing));
        }

        private class Items : List<object>, IObservableSet<object>
        {
            public event EventHandler<ISetChangedEventArgs> SetChanged;
            public void Change(SetChangeInfo change) => SetChanged?.Invoke(this, new SetChangedEventArgs(change));
        }

        [Fact]
        public void EditorManagerFollowsTheProjectsDefinitions()
        {
            var project = Program.LoadProject(Ui.DemoCode);
            var opened = new List<Editor>();
            using (var manager = new EditorManager())
            {
                // The factory adds each new editor to opened, so the test can count how many were
                // created.
                manager.Add(project.EnvManager, new EditorContainer(item => { var e = new Editor(); opened.Add(e); return e; }));
                var describe = project.Assignments.OfType<INamedTopElement>().First(a => a.Name == "Demo.Describe");
                // A second Edit of the same element returns the same editor: one editor created,
                // shown twice, once per Edit.
                var editor = (Editor)manager.Edit(describe).Value;
                Assert.Same(describe, editor.DataSource);
                Assert.Same(editor, manager.Edit(describe).Value);
                Assert.Equal((1, 2), (opened.Count, editor.Shown));

                var changed = UserTermSource.Generator.Top.CreateAssignment("Demo.Describe", IndentLambdaCompiler.CompileDoBlockTerm(UserTermSource.Generator, "\"fixed\"\n"));
                // Replacing the assignment in the project moves the open editor onto the new
                // element, and the old element no longer finds it.
                project.Assignments.Replace(describe, changed);
                Assert.Same(changed, editor.DataSource);
                Assert.Same(editor, manager.FindEditor(changed).Value);
                Assert.False(manager.FindEditor(describe).HasValue);

                // Removing the element closes its editor once.
                project.Assignments.Remove(changed);
                Assert.Equal(1, editor.Closed);
                Assert.False(manager.FindEditor(changed).HasValue);
            }
        }

        [Fact]
        public void EditorManagerKeepsOneEditorPerItem()
        {
            var items = new Items { "a", "b", "c" };
            var shared = new Editor();
            var opened = new List<Editor>();
            // ReadOnly set before any editor exists is given to new editors; changing it later
            // updates the editors already open.
            var manager = new EditorManager { ReadOnly = true };
            manager.Add(items, new EditorContainer(item => { var e = new Editor(); opened.Add(e); return e; }));
            // A second container for the same set throws ArgumentException.
            Assert.Throws<ArgumentException>(() => manager.Add(items, new EditorContainer(() => shared)));
            // An item outside every registered set gets no editor.
            Assert.False(manager.Edit("elsewhere").HasValue);

            var a = (Editor)manager.Edit("a").Value;
            var b = (Editor)manager.Edit("b").Value;
            Assert.True(a.ReadOnly);
            manager.ReadOnly = false;
            Assert.False(a.ReadOnly || b.ReadOnly);
            // Replacing a with b while b has its own editor throws, and both editors keep their
            // items.
            Assert.Equal("New item is already being edited.", Assert.Throws<InvalidOperationException>(() => items.Change(SetChangeInfo.Replaced("a", "b"))).Message);
            Assert.Equal("a", a.DataSource);
            Assert.Equal("b", b.DataSource);
            Assert.Same(a, manager.FindEditor("a").Value);

            // A user close makes the manager forget the editor, so the next Edit creates a new
            // one.
            a.UserClose();
            Assert.False(manager.FindEditor("a").HasValue);
            Assert.NotSame(a, manager.Edit("a").Value);

            // A container that hands out one editor for every item moves it to the newly edited item.
            manager[items] = new EditorContainer(() => shared);
            manager.Edit("c");
            Assert.Same(shared, manager.Edit("c").Value);
            items.Add("d");
            // Editing d moves shared from c to d, so c no longer has an editor.
            manager.Edit("d");
            Assert.Equal("d", shared.DataSource);
            Assert.False(manager.FindEditor("c").HasValue);

            // Dispose closes b and shared once each; a, already closed by the user, is not closed
            // again; a later removal of b does not close it a second time.
            manager.Dispose();
            Assert.Equal((0, 1, 1), (a.Closed, b.Closed, shared.Closed));
            items.Change(SetChangeInfo.Removed("b"));
            Assert.Equal(1, b.Closed);
        }

        [Fact]
        public void ByteArrayEditsCopyAndShareEmptyOperands()
        {
            var bytes = new ByteArray(new byte[] { 0, 1, 2, 3, 4 });
            // Remove(index, count): removing 2 from index 1 leaves {0,3,4}; ByteArray(9, 2) is two
            // 9s and ByteArray(7) one 7; the source stays {0,1,2,3,4} throughout.
            Assert.Equal(new byte[] { 0, 3, 4 }, bytes.Remove(1, 2));
            Assert.Equal(new byte[] { 0, 1, 2 }, bytes.Remove(3, 2));
            Assert.Equal(new byte[] { 0, 1, 9, 9, 2, 3, 4 }, bytes.Insert(2, new ByteArray(9, 2)));
            Assert.Equal(new byte[] { 0, 1, 2, 3, 4, 7 }, bytes.Insert(5, new ByteArray(7)));
            Assert.Equal(new byte[] { 0, 1, 2, 3, 4, 5, 5 }, bytes.Append(new ByteArray(5, 2)));
            Assert.Equal(new byte[] { 1, 2, 3 }, bytes.GetRange(1, 3));
            Assert.Equal(new byte[] { 0, 1, 2, 3, 4 }, bytes);

            // An empty operand or an empty result returns an existing instance instead of a copy.
            Assert.Same(ByteArray.Empty, bytes.GetRange(5, 0));
            Assert.Same(bytes, bytes.Append(ByteArray.Empty));
            Assert.Same(bytes, ByteArray.Empty.Append(bytes));
            Assert.Same(bytes, ByteArray.Empty.Insert(0, bytes));
            Assert.Same(bytes, bytes.Insert(3, ByteArray.Empty));
            Assert.Same(bytes, bytes.Remove(5, 0));

            // Removing 3 from index 3 of 5 bytes runs past the end; GetRange(5, 0) is allowed at
            // the end but GetRange(6, 0) is not.
            Assert.Throws<ArgumentOutOfRangeException>(() => bytes.Remove(3, 3));
            Assert.Throws<ArgumentOutOfRangeException>(() => bytes.GetRange(6, 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => bytes.GetRange(2, -1));
            Assert.Throws<ArgumentOutOfRangeException>(() => bytes.Insert(-1, bytes));

            var same = new ByteArray(Enumerable.Range(0, 5).Select(i => (byte)i));
            // Equality and hash code follow content, so arrays built from a list, a sequence or an
            // array compare equal; comparing with null works in both forms.
            Assert.True(bytes == same && bytes.Equals((object)same) && bytes.GetHashCode() == same.GetHashCode());
            Assert.True(bytes != new ByteArray(new List<byte> { 0, 1, 2, 3, 5 }) && bytes != bytes.Remove(4, 1) && bytes != null);
            Assert.True((ByteArray)null == null);
        }

        [Fact]
        public void ColoredStringEditsKeepEachCharactersColour()
        {
            // Adding a (text, colour) tuple gives every character of that text the tuple's colour.
            var joined = new ColoredString("ab", 1) + ("cd", 2);
            void Check(string text, byte[] colors, ColoredString actual)
            {
                Assert.Equal(text, actual.Text);
                Assert.Equal(colors, actual.Colors);
            }
            Check("abcd", new byte[] { 1, 1, 2, 2 }, joined);
            Check("bc", new byte[] { 1, 2 }, joined.Substring(1, 2));
            Check("abXcd", new byte[] { 1, 1, 3, 2, 2 }, joined.Insert(2, ("X", 3)));
            Check("ad", new byte[] { 1, 2 }, joined.Remove(1, 2));
            Check("aXYd", new byte[] { 1, 3, 3, 2 }, joined.Replace(1, 2, ("XY", 3)));
            Check("ab!cd", new byte[] { 1, 1, 4, 2, 2 }, ColoredString.Concat(("ab", 1), new ColoredChar('!', 4).ToColoredString(), ("cd", 2)));
            Assert.Equal(joined, ColoredString.Concat(("a", 1), ("b", 1), ("cd", 2)));
            Assert.NotEqual(joined, new ColoredString("abcd", 1));
            Assert.Equal(0, joined.Substring(4, 0).Length);

            // Builder edits leave joined untouched, and the string from ToImmutable survives
            // builder.Clear().
            var builder = joined.ToBuilder();
            builder[0] = new ColoredChar('A', 9);
            builder.Replace(1, 1, ("B", 8));
            builder.Append('e', 5);
            var built = builder.ToImmutable();
            builder.Clear();
            Check("abcd", new byte[] { 1, 1, 2, 2 }, joined);
            Check("ABcde", new byte[] { 9, 8, 2, 2, 5 }, built);

            // Blocks end at each colour change and after each newline: "ab\n" colour 1 is 0 to 3,
            // "c" 3 to 4, "de\n" colour 2 4 to 7; an empty string has no blocks.
            var blocks = (new ColoredString("ab\nc", 1) + ("de\n", 2)).ColorBlocks.Select(b => (b.Color, b.Range.Start, b.Range.End));
            Assert.Equal(new[] { ((byte)1, 0, 3), ((byte)1, 3, 4), ((byte)2, 4, 7) }, blocks);
            Assert.Empty(ColoredString.Empty.ColorBlocks);
        }

        [Fact]
        public void RangesWorkInBothDirections()
        {
            // Range(start, length); a negative length extends left, so Range(5, -3) covers 2 to 5
            // like Range(2, 3), with the start and end swapped.
            var forward = new Range(2, 3);
            var backward = new Range(5, -3);
            Assert.Equal(backward, forward.Reverse());
            Assert.Equal((2, 5, 3), (backward.Left, backward.Right, backward.Length));
            foreach (var range in new[] { forward, backward })
            {
                // In both directions, values clamp into [2, 5] (0 gives 2, 9 gives 5); 2 and 4 are
                // contained, but 1 and the right edge 5 are not.
                Assert.Equal(new[] { 2, 5, 3, 4 }, new[] { 0, 9, 3, 4 }.Select(n => range.Clamp(n)));
                Assert.Equal(new[] { false, true, true, false }, new[] { 1, 2, 4, 5 }.Select(n => range.Contains(n)));
                // Range(5, -2) is 3 to 5 and lies inside; Range(4, 2) reaches 6 and does not.
                Assert.True(range.Contains(new Range(5, -2)) && !range.Contains(new Range(4, 2)));
                Assert.Equal(new[] { 2, 3, 4 }, range.Indexes);
                Assert.Equal("cde", range.Substring("abcdefg"));
            }
            // Clamping keeps the argument's direction: Range(7, -4) covers 3 to 7 backward and
            // clamps to 5 down to 3.
            Assert.Equal(Range.StartToEnd(2, 5), forward.Clamp(new Range(0, 9)));
            Assert.Equal(Range.StartToEnd(5, 3), forward.Clamp(new Range(7, -4)));
            // Range(3, -2) covers indexes 1 and 2, "bc", whose colours are 1 and 2.
            Assert.Equal(new byte[] { 1, 2 }, new Range(3, -2).Substring(new ColoredString("ab", 1) + ("cd", 2) + ("e", 3)).Colors);
            // + 1 shifts the start to 3; - 3 would start at -1 and throws, as does a negative
            // length that reaches below zero.
            Assert.Equal(new Range(3, 3), forward + 1);
            Assert.Throws<ArgumentOutOfRangeException>(() => forward - 3);
            Assert.Throws<InvalidOperationException>(() => new Range(2, -3));
        }
    }
}
