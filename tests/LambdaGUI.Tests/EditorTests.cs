/*
 * Drives the editor windows through a live console session. Each test opens a definition's token
 * editor with the console's edit command, then changes tokens through editor calls or posted key
 * messages. It checks each change by entering console lines and comparing their output. Helpers
 * find the newest editor among open QuickDockForm windows, flatten token trees depth-first, and
 * strip whitespace from JSON output. OpenDefinition must finish before a token is looked up,
 * because it waits until the editor for that name exists.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using LambdaGUI.Dummy;
using LambdaGUI.Edition;
using LambdaGUI.Forms;
using LambdaGUI.LambdaTokens;
using Utilities;
using Xunit;

namespace LambdaGUI.Tests
{
    public class EditorTests
    {
        /// <summary>
        /// Reaches the protected Control.OnKeyDown by reflection; the call is virtual, so the
        /// control's own override and its KeyDown handlers run directly, with no window message
        /// involved.
        /// </summary>
        private static void Key(Control control, Keys key)
            => typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(control, new object[] { new KeyEventArgs(key) });

        /// <summary>
        /// Collects the Control of every open QuickDockForm, keeps those of type T and returns the
        /// last one in Application.OpenForms order, or null when none is open.
        /// </summary>
        private static T Editor<T>() where T : Control
            => Application.OpenForms.OfType<QuickDockForm>().Select(f => f.Control).OfType<T>().LastOrDefault();

        /// <summary>
        /// The name check in the wait matters: after Demo.Describe is open, the newest
        /// TopElementEditor is still Describe's until Demo.Numbers' editor appears, so waiting on
        /// any editor would return the wrong one.
        /// </summary>
        private static async Task<TokenEditor> OpenDefinition(Session session, string name)
        {
            await session.EnterAndWait($"@Environment.Edit \"{name}\"", "");
            await Ui.Until(() => (Editor<TopElementEditor>()?.DataSource as TreeLanguage.Core.INamedTopElement)?.Name == name, "the editor of " + name);
            return Ui.Find<TokenEditor>(Editor<TopElementEditor>());
        }

        /// <summary>
        /// Only LambdaToken instances match, so parameter or argument tokens with the same text are
        /// skipped; First throws when nothing matches.
        /// </summary>
        private static Token Find(TokenEditor editor, string hiddenText)
            => Tokens(editor.Root.Token).First(t => t.HiddenText == hiddenText && t is LambdaToken);

        /// <summary>
        /// Pre-order walk: the token itself, then nothing for a text token, or each child's subtree
        /// in order for a token with children.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Token> Tokens(Token token)
            => new[] { token }.Concat(token.Switch(text => Enumerable.Empty<Token>(), children => children.SelectMany(Tokens)));

        /// <summary>
        /// Removes every whitespace character from the awaited output, so "[ 7, 2, 9 ]" compares
        /// equal to "[7,2,9]".
        /// </summary>
        private static async Task<string> Json(Session session, string line)
            => new string((await session.EnterAndWait(line, "]")).Where(c => !char.IsWhiteSpace(c)).ToArray());

        /// <summary>
        /// The Tab at the end commits the edit; assertions that read the token or run the
        /// definition see the new text only after it.
        /// </summary>
        private static void Retype(TokenEditor editor, Token token, string text)
        {
            editor.EditToken(token, HorizontalDirection.Right);
            editor.Type(text);
            editor.FireKeyDown(Keys.Tab, false);
        }

        /// <summary>
        /// Covers the tooltip and completions of a number literal, Tab commits from the message
        /// queue, Undo, a rejected literal, and list edits (insert, remove, move, copy, paste) in
        /// Demo.Numbers, each checked from the console.
        /// </summary>
        [Fact]
        public void DefinitionEditorChangesWhatTheConsoleRuns() => Ui.Run(async () =>
        {
            using (var session = new Session())
            {
                var describe = await OpenDefinition(session, "Demo.Describe");
                // The tooltip of the literal 10 must mention Number, and its completions must
                // include n and 0 but nothing starting with a quote, so no string literal is
                // offered.
                var limit = Find(describe, "10");
                var info = limit.GetToolTipInfo().Value;
                Assert.Contains("Number", info.Title + info.Text + info.Header);
                var candidates = ((ICodeCompletionSource)Editor<TopElementEditor>()).GetCodeCompletionItems(limit).Keys.Select(c => c.Text).ToList();
                Assert.Contains("n", candidates);
                Assert.Contains("0", candidates);
                Assert.DoesNotContain(candidates, c => c.StartsWith("\""));

                // Tab and a key as the keyboard sends them: with the completion list open, then once it is closed.
                describe.EditToken(limit, HorizontalDirection.Right);
                describe.Type("5");
                // While a token is being edited, the focused window is the completion list (see
                // the cast further down), so this Tab goes through the list's own key handling.
                Ui.Post(Ui.FocusedWindow, Ui.WM_KEYDOWN, (int)Keys.Tab);
                await Ui.Until(() => !describe.Editing, "Tab to commit the edition");
                // keys counts KeyDown events on the TokenEditorControl; the Z posted to its handle
                // must arrive exactly once, so the closed list neither swallows nor repeats the
                // editor's keys.
                var keys = 0;
                var control = Ui.Find<TokenEditorControl>(describe);
                control.KeyDown += (s, e) => keys++;
                Ui.Post(control.Handle, Ui.WM_KEYDOWN, (int)Keys.Z);
                await Ui.Until(() => keys == 1, "the editor's keys once the list is closed");
                // With 5 in place of 10, Describe gives "large" for 7; after Undo the literal is
                // 10 again and 7 gives "small".
                await session.EnterAndWait("@Demo.Describe 7", "\"large\"");
                describe.Undo();
                await session.EnterAndWait("@Demo.Describe 7", "\"small\"");

                // A candidate chosen with Down and committed with Tab; the keys go on to the editor.
                describe.EditToken(Find(describe, "10"), HorizontalDirection.Right);
                // Editing a token moves focus to the completion list, so the focused handle
                // resolves to a CodeCompletionListBox.
                var list = (CodeCompletionListBox)Control.FromHandle(Ui.FocusedWindow);
                Ui.Post(Ui.FocusedWindow, Ui.WM_KEYDOWN, (int)Keys.Down);
                await Ui.Until(() => (list.SelectedItem as CodeCompletionData?)?.Text == "n", "Down to choose n");
                Ui.Post(Ui.FocusedWindow, Ui.WM_KEYDOWN, (int)Keys.Tab);
                await Ui.Until(() => !describe.Editing, "Tab to commit the candidate");
                // This Z goes to whatever window has focus after the commit; keys reaching 2 shows
                // that focus is back on the editor control.
                Ui.Post(Ui.FocusedWindow, Ui.WM_KEYDOWN, (int)Keys.Z);
                await Ui.Until(() => keys == 2, "the editor's keys once the candidate is committed");
                // The committed n changes Describe's answer for 7 to "large"; the Undo after it
                // restores the literal 10.
                await session.EnterAndWait("@Demo.Describe 7", "\"large\"");
                describe.Undo();
                // Typing a string where a Number is expected raises exactly one message box, and
                // the token still reads 10, so the rejected edit leaves the definition unchanged.
                Assert.Equal(1, Ui.ClosingMessageBoxes(() => Retype(describe, Find(describe, "10"), "\"ten\"")));
                Assert.Equal("10", Find(describe, "10").HiddenText);

                var numbers = await OpenDefinition(session, "Demo.Numbers");
                // The list starts as [1,2,9]; a 7 inserted after 2 gives [1,2,7,9], and the
                // console still shows 9.
                Retype(numbers, numbers.InsertAfter(Find(numbers, "2"), false), "7");
                await session.EnterAndWait("@Demo.Numbers", "9");
                numbers.RemoveToken(Find(numbers, "1"));
                // The argument whose text ends in " 7" is the inserted item. After 1 is removed
                // ([2,7,9]), Alt+Up moves it above 2, giving [7,2,9]. CancelEditing does not undo
                // the move.
                numbers.EditToken(Tokens(numbers.Root.Token).OfType<ArgumentToken>().First(a => a.HiddenText.EndsWith(" 7")), HorizontalDirection.Right);
                numbers.FireKeyDown(Keys.Alt | Keys.Up, false);
                numbers.CancelEditing();
                Assert.Equal("[7,2,9]", await Json(session, "@Demo.Numbers"));
                // Pasting the copied 2 over the token 3 turns the third item from 9 into 4.
                numbers.Copy(Find(numbers, "2"));
                numbers.Paste(Find(numbers, "3"));
                Assert.Equal("[7,2,4]", await Json(session, "@Demo.Numbers"));
            }
        });

        /// <summary>
        /// Renaming a parameter renames its uses, an added parameter changes the call's arity, a
        /// struct member can be inserted before a member fixed at the end, renaming the definition
        /// renames its record type, and Return in a do block adds a line.
        /// </summary>
        [Fact]
        public void StructuralEditsKeepDefinitionsAndTheirUsesConsistent() => Ui.Run(async () =>
        {
            using (var session = new Session())
            {
                var square = await OpenDefinition(session, "Demo.Square");
                // After the only parameter is retyped to y, no token reads x, so the uses in the
                // body follow the rename; Square 4 still gives 16.
                Retype(square, Tokens(square.Root.Token).OfType<ParameterToken>().Single(), "y");
                Assert.DoesNotContain(Tokens(square.Root.Token), t => t.HiddenText == "x");
                await session.EnterAndWait("@Demo.Square 4", "16");

                var parameter = square.InsertAfter(Tokens(square.Root.Token).OfType<ParameterToken>().Single(), true);
                // The new parameter z is unused by the body, so a call with an extra string
                // argument still gives 16.
                Retype(square, parameter, "z");
                Assert.Equal(2, Tokens(square.Root.Token).OfType<ParameterToken>().Count());
                await session.EnterAndWait("@Demo.Square 4 \"unused\"", "16");
                Assert.Contains("Internal Error", await session.EnterAndWait("@Demo.Square 4", "\n"));

                var point = await OpenDefinition(session, "Demo.Point");
                var label = Tokens(point.Root.Token).OfType<ParameterToken>().Last();
                // label can move backward but not forward, so it is last; InsertBefore puts
                // member1 between x and label, and member1 takes the free type a in the record
                // pattern.
                Assert.False(label.Options.HasFlag(TokenOptions.MoveForward));
                Assert.True(label.Options.HasFlag(TokenOptions.MoveBackward));
                point.InsertBefore(label, false);
                Assert.Equal(new[] { "x", "member1", "label" }, Tokens(point.Root.Token).OfType<ParameterToken>().Select(t => t.HiddenText));
                await session.EnterAndWait("^{x: Number, member1: a, label: String}", "Demo.Point ::");
                // Renaming the definition's name token changes the name printed for the same
                // record pattern from Demo.Point to Demo.Spot.
                Retype(point, Find(point, "Demo.Point"), "Demo.Spot");
                await session.EnterAndWait("^{x: Number, member1: a, label: String}", "Demo.Spot ::");

                // Enter at the end of a line's output adds a line below it.
                var greet = await OpenDefinition(session, "Demo.Greet");
                // The single DoBlockItemParameterToken is the line's output; Return while editing
                // it adds exactly one PlaceholderToken, the new empty line.
                greet.EditToken(Tokens(greet.Root.Token).OfType<DoBlockItemParameterToken>().Single(), HorizontalDirection.Right);
                greet.FireKeyDown(Keys.Return, false);
                Assert.Single(Tokens(greet.Root.Token).OfType<PlaceholderToken>());
            }
        });

        /// <summary>
        /// A Number entry opens in its own editor with 0, saves 42, rejects a string, and cannot be
        /// removed while a definition refers to it.
        /// </summary>
        [Fact]
        public void DatabaseEntryEditorSavesValidJsonAndEntriesInUseStay() => Ui.Run(async () =>
        {
            using (var session = new Session())
            {
                await session.EnterAndWait("@Database.Set \"Demo.Limit\" (type Number)", "");
                await session.EnterAndWait("@Environment.Edit \"Demo.Limit\"", "");
                await Ui.Until(() => Editor<MemoryDatabaseItemEditor>() != null, "the entry editor");
                var editor = Editor<MemoryDatabaseItemEditor>();
                var text = Ui.Find<RichTextBox>(editor);
                var save = Ui.Find<ToolStrip>(editor).Items["saveButton"];
                Assert.Equal("0", text.Text.Trim());

                text.Text = "42";
                // After saving 42 through the toolbar button, + @Demo.Limit 1 gives 43.
                save.PerformClick();
                await session.EnterAndWait("+ @Demo.Limit 1", "43");

                text.Text = "\"many\"";
                // A string in a Number entry brings up one message box, and the stored value stays
                // 42.
                Assert.Equal(1, Ui.ClosingMessageBoxes(save.PerformClick));
                await session.EnterAndWait("@Demo.Limit", "42");

                // An entry that a definition uses cannot be removed.
                var describe = await OpenDefinition(session, "Demo.Describe");
                // With the limit now @Demo.Limit (42), Describe gives "small" for 30.
                Retype(describe, Find(describe, "10"), "@Demo.Limit");
                await session.EnterAndWait("@Demo.Describe 30", "\"small\"");
                // Enter is used without waiting for output, since the expected outcome is a
                // StackErrorView carrying a TypeCheckingException; the entry is still present
                // afterwards.
                session.Enter("@Database.Remove \"Demo.Limit\"");
                await Ui.Until(() => Editor<StackErrorView>()?.Error.Exception is TreeLanguage.Core.TypeChecking.TypeCheckingException, "the refusal");
                await session.EnterAndWait("@Database.Contains \"Demo.Limit\"", "true");
            }
        });

        /// <summary>
        /// Typing a partial global name shows a one-item suggestion list, and Tab accepts it and
        /// hides the list.
        /// </summary>
        [Fact]
        public void ConsoleSuggestsAndCompletesGlobals() => Ui.Run(async () =>
        {
            using (var session = new Session())
            {
                var list = Ui.Find<ListBox>(session.Console);
                // Moves the caret to the end with an empty selection, so the assignment to
                // SelectedText inserts the text there, as typing would.
                session.Box.Select(session.Box.TextLength, 0);
                session.Box.SelectedText = "@Demo.Sq";
                await Ui.Until(() => list.Visible, "the suggestion list");
                // Only one global starts with @Demo.Sq.
                Assert.Equal(new[] { "@Demo.Square" }, list.Items.Cast<object>().Select(i => i.ToString()));

                // The Tab is delivered through OnKeyDown directly, which accepts the suggestion
                // and closes the list.
                Key(session.Box, Keys.Tab);
                Assert.EndsWith("@Demo.Square", session.Box.Text);
                Assert.False(list.Visible);
                session.Box.AppendText(" 3");
                // The box already holds "@Demo.Square 3", so an empty line is entered and 9 is
                // expected.
                Assert.Contains("9", await session.EnterAndWait("", "9"));
            }
        });

        /// <summary>
        /// Theme colours are loaded from the shipped file, match the global colour lookup, survive
        /// a save and reload, and set the editor's background.
        /// </summary>
        [Fact]
        public void ColoursComeFromTheTheme() => Ui.Run(async () =>
        {
            var theme = LambdaTheme.Load("Contents\\LambdaTheme.xml");
            // The file defines one colour for each LambdaColor value.
            Assert.Equal(Enum.GetValues(typeof(LambdaColor)).Length, theme.Colors.Length);
            Assert.Equal(System.Drawing.ColorTranslator.FromHtml(theme.GetColor(LambdaColor.Keyword)), LambdaColors.GetColor(LambdaColor.Keyword));
            var saved = System.IO.Path.GetTempFileName();
            // Both saves go to the same file, and the reload returns "Red", so the second save
            // fully replaces what the first one wrote.
            theme.SetColor(LambdaColor.Text, new string('0', 200));
            theme.Save(saved);
            theme.SetColor(LambdaColor.Text, "Red");
            theme.Save(saved);
            Assert.Equal("Red", LambdaTheme.Load(saved).GetColor(LambdaColor.Text));
            System.IO.File.Delete(saved);
            // Colours are compared with ToArgb because Color equality also compares whether a
            // colour is named, which an HTML translation and a control colour may differ in.
            using (var editor = new TopElementEditor())
                Assert.Equal(System.Drawing.ColorTranslator.FromHtml(theme.GetColor(LambdaColor.LightBackground)).ToArgb(), Ui.Find<Control>(editor).BackColor.ToArgb());
            // Gives the async lambda an await, since it has no other.
            await Task.CompletedTask;
        });
    }
}
