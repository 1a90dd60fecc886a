using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using LambdaGUI.Forms;
using LambdaGUI.LambdaTokens;
using Xunit;

namespace LambdaGUI.Tests
{
    public class EditorTests
    {
        private static void Key(Control control, Keys key)
            => typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(control, new object[] { new KeyEventArgs(key) });

        private static T Editor<T>() where T : Control
            => Application.OpenForms.OfType<QuickDockForm>().Select(f => f.Control).OfType<T>().LastOrDefault();

        [Fact]
        public void DatabaseEntryEditorSavesValidJson() => Ui.Run(async () =>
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
                save.PerformClick();
                await session.EnterAndWait("+ @Demo.Limit 1", "43");

                var reported = false;
                var closer = new Timer { Interval = 100 };
                closer.Tick += (s, e) =>
                {
                    var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name.Contains("MessageBox"));
                    if (box != null)
                    {
                        reported = true;
                        box.Close();
                    }
                };
                closer.Start();
                text.Text = "\"many\"";
                save.PerformClick();
                closer.Stop();
                Assert.True(reported);
                await session.EnterAndWait("@Demo.Limit", "42");
            }
        });

        [Fact]
        public void ConsoleSuggestsAndCompletesGlobals() => Ui.Run(async () =>
        {
            using (var session = new Session())
            {
                var list = Ui.Find<ListBox>(session.Console);
                session.Box.Select(session.Box.TextLength, 0);
                session.Box.SelectedText = "@Demo.Sq";
                await Ui.Until(() => list.Visible, "the suggestion list");
                Assert.Equal(new[] { "@Demo.Square" }, list.Items.Cast<object>().Select(i => i.ToString()));

                Key(session.Box, Keys.Tab);
                Assert.EndsWith("@Demo.Square", session.Box.Text);
                Assert.False(list.Visible);
                session.Box.AppendText(" 3");
                Assert.Contains("9", await session.EnterAndWait("", "9"));
            }
        });

        [Fact]
        public void ColoursComeFromTheTheme() => Ui.Run(async () =>
        {
            var theme = LambdaTheme.Load("Contents\\LambdaTheme.xml");
            Assert.Equal(Enum.GetValues(typeof(LambdaColor)).Length, theme.Colors.Length);
            Assert.Equal(System.Drawing.ColorTranslator.FromHtml(theme.GetColor(LambdaColor.Keyword)), LambdaColors.GetColor(LambdaColor.Keyword));
            using (var editor = new TopElementEditor())
                Assert.Equal(System.Drawing.ColorTranslator.FromHtml(theme.GetColor(LambdaColor.LightBackground)).ToArgb(), Ui.Find<Control>(editor).BackColor.ToArgb());
            await Task.CompletedTask;
        });
    }
}
