/*
 * Tests that drive the console end to end: the first test calls Program directly, and the others
 * run inside Ui.Run with a Session, type input, and wait on the output with Ui.Until before
 * asserting. The run-control tests also watch the runner's state and the run, stop and clear
 * buttons. Nearly every step waits before it asserts, so the order of entries within each test
 * matters.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LambdaGUI.Forms;
using TreeLanguage.Core.TypeChecking;
using TreeLanguage.Utils;
using Utilities;
using Xunit;

namespace LambdaGUI.Tests
{
    public class ConsoleTests
    {
        [Fact]
        public void StartLoadsTheExampleAndRefusesAFileThatDoesNotTypeCheck()
        {
            // The demo project must give exactly these six named top elements, in this order.
            Assert.Equal(
                new[] { "Demo.Square", "Demo.Describe", "Demo.Numbers", "Demo.Point", "Demo.Greet", "Demo.Count" },
                Program.LoadProject(Ui.DemoCode).EnvManager.OfType<TreeLanguage.Core.INamedTopElement>().Select(e => e.Name));
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "Demo.Bad\n    @Demo.Missing\n");
            // A file that refers to an undefined global makes Main return 1 instead of starting.
            Assert.Equal(1, Program.Main(new[] { file }));
            // Adding a number to a string is a type error, so LoadProject throws instead of
            // returning a project.
            Assert.Throws<TypeCheckingException>(() => Program.LoadProject("Demo.Bad\n    +\n        1\n        \"a\"\n"));
        }

        [Fact]
        public void EvaluatesTermsAndReportsErrors() => Ui.Run(async () =>
        {
            using (var session = new Session())
            {
                // EnterAndWait returns the output once the expected text appears, so Contains
                // checks the printed result.
                Assert.Contains("49", await session.EnterAndWait("@Demo.Square 7", "49"));
                // A click past the end of the last output line (an echo: a Void result prints nothing), then typing:
                // the characters go into the typed line.
                await session.EnterAndWait("@IO.Write \"\"", "");
                // Packs the click point as (y << 16) | x. For example, with the line's Y = 30 and
                // a box width of 400, this gives (32 << 16) | 390 = 2097542, a point 10 pixels
                // from the right edge and just inside the last line.
                var click = session.Box.GetPositionFromCharIndex(session.Box.TextLength - 2).Y + 2 << 16 | session.Box.Width - 10;
                Ui.Post(session.Box.Handle, Ui.WM_LBUTTONDOWN, 1, click);
                Ui.Post(session.Box.Handle, Ui.WM_LBUTTONUP, 0, click);
                foreach (var c in "@Demo.Sq")
                    Ui.Post(session.Box.Handle, Ui.WM_CHAR, c);
                await Ui.Until(() => session.Output.EndsWith("@Demo.Sq"), "the typed characters");
                Assert.Equal(new[] { "@IO.Write \"\"", "@Demo.Sq" }, session.Box.Lines.Skip(session.Box.Lines.Length - 2));
                Ui.Post(session.Box.Handle, Ui.WM_KEYDOWN, (int)System.Windows.Forms.Keys.Tab);
                // Tab completes the partial name in place, so the next entry appends " 3" to
                // "@Demo.Square".
                await Ui.Until(() => session.Box.Lines.Last() == "@Demo.Square", "the completion");
                Assert.Contains("9", await session.EnterAndWait(" 3", "9"));
                Assert.Contains("\"large\"", await session.EnterAndWait("@Demo.Describe 12", "large"));
                // A type error and a parse error both show up as console text prefixed "Internal
                // Error: ".
                await session.EnterAndWait("@Demo.Square \"a\"", "Internal Error: ");
                await session.EnterAndWait("@Demo.Square (", "Internal Error: ");

                // This failure happens while the term runs, so it opens a StackErrorView in a
                // QuickDockForm instead of printing text.
                session.Enter("/ 1 [x]");
                await Ui.Until(() => Ui.OpenForm<QuickDockForm>()?.Control is StackErrorView, "the error view");
                var view = (StackErrorView)Ui.OpenForm<QuickDockForm>().Control;
                Assert.NotNull(view.Error.Message);
            }
        });

        [Fact]
        public void TypeSearchListsGlobalsContainingTheType() => Ui.Run(async () =>
        {
            using (var session = new Session())
            {
                // The leading space and the caret ask for a type search; only globals whose types
                // contain Number -> Number may be listed.
                var output = await session.EnterAndWait(" ^Number -> Number", "Demo.Square :: Number -> Number");
                Assert.DoesNotContain("Demo.Greet", output);
                Assert.DoesNotContain("Internal Error", output);
            }
        });

        [Fact]
        public void RefusesAssignments() => Ui.Run(async () =>
        {
            using (var session = new Session())
                await session.EnterAndWait("Demo.X = 1", "Internal Error: Assignments are not currently supported.");
        });

        [Fact]
        public void RunControlsPauseStepAndStopALongRun() => Ui.Run(async () =>
        {
            using (var session = new Session())
            {
                var runner = session.Form.Console.Runner;
                var run = session.Button("runButton");
                var stop = session.Button("stopButton");
                // Entering with shift starts the run paused, and the clear button stays disabled
                // while a run exists.
                session.Enter("@Demo.Count 100000", shift: true);
                await Ui.Until(() => runner.AvailableControls.AsState() == TaskState.Paused, "a paused start");
                Assert.True(stop.Enabled);
                Assert.False(session.Button("clearButton").Enabled);

                var pauses = 0;
                // Counts stack changes, so each single step can be seen as exactly one change.
                runner.StackChangedAsync += (s, e) => pauses++;
                var offThread = false;
                // Records whether any task-state notification arrived off the form's thread; the
                // test requires that none did.
                runner.TaskStateProperty.Subscribe(state => offThread |= session.Form.InvokeRequired);
                // Resume(true) takes one step and then pauses again.
                runner.Resume(true);
                await Ui.Until(() => pauses == 1 && runner.AvailableControls.AsState() == TaskState.Paused, "a step");
                // The run button toggles: the first click resumes, the second pauses.
                run.PerformClick();
                await Ui.Until(() => runner.AvailableControls.AsState() == TaskState.Active, "the resumed run");
                run.PerformClick();
                await Ui.Until(() => runner.AvailableControls.AsState() == TaskState.Paused, "the pause");
                stop.PerformClick();
                await Ui.Until(() => runner.AvailableControls.AsState() == TaskState.Inactive && run.Enabled, "the stop");
                Assert.DoesNotContain("Internal Error", session.Output);
                Assert.False(offThread);

                session.Button("clearButton").PerformClick();
                Assert.DoesNotContain("Demo.Count", session.Output);
            }
        });

        [Fact]
        public void ProgramsWriteToAndReadFromTheConsole() => Ui.Run(async () =>
        {
            using (var session = new Session())
            {
                session.Enter("@Demo.Greet");
                await Ui.Until(() => session.Output.EndsWith("What is your name? "), "the question");
                // While the program waits for a name, at least one of the two text boxes must
                // accept typing.
                Assert.False(session.Box.ReadOnly && session.Console.ReadOnly);
                await session.EnterAndWait("Ann", "Ann");
                await Ui.Until(() => session.Form.Console.Runner.AvailableControls.AsState() == TaskState.Inactive, "the end of the run");
                Assert.DoesNotContain("Internal Error", session.Output);
            }
        });

        [Fact]
        public void ConsoleBuiltInsChangeTheProject() => Ui.Run(async () =>
        {
            using (var session = new Session())
            {
                await session.EnterAndWait("@Database.Set \"Demo.Limit\" (type Number)", "");
                await session.EnterAndWait("@Database.Contains \"Demo.Limit\"", "true");
                await session.EnterAndWait("@Environment.Contains \"Demo.Limit\"", "true");
                // A global set with only a type prints 0 here.
                await session.EnterAndWait("@Demo.Limit", "0");
                await session.EnterAndWait("@Database.Remove \"Demo.Limit\"", "true");
                await session.EnterAndWait("@Database.Contains \"Demo.Limit\"", "false");

                await session.EnterAndWait("@Assignments.Contains \"Demo.Greet\"", "true");
                await session.EnterAndWait("@Assignments.Remove \"Demo.Greet\"", "true");
                await session.EnterAndWait("@Assignments.Contains \"Demo.Greet\"", "false");
                // Removing an assignment also removes the name from the environment.
                await session.EnterAndWait("@Environment.Contains \"Demo.Greet\"", "false");

                session.Enter("@Database.Set \"1 x\" (type Number)");
                // A malformed global name fails at run time, and the refusal appears in the error
                // view rather than as text.
                await Ui.Until(() => (Ui.OpenForm<QuickDockForm>()?.Control as StackErrorView)?.Error.Message == "Invalid global variable name.", "the refusal");
            }
        });
    }
}
