using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using LambdaGUI.Forms;
using TreeLanguage.Utils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LambdaGUI.Tests
{
    /// <summary>
    /// One interface thread for all tests: a test body runs on it, as the program's own code runs
    /// on the main window's thread.
    /// </summary>
    public static class Ui
    {
        internal static readonly Form Host;

        static Ui()
        {
            var ready = new ManualResetEventSlim();
            Form host = null;
            var thread = new Thread(() =>
            {
                host = new Form { ShowInTaskbar = false, Opacity = 0 };
                host.Load += (s, e) => ready.Set();
                Application.Run(host);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            ready.Wait();
            Host = host;
        }

        public static void Run(Func<Task> body, int timeoutMilliseconds = 60000)
        {
            var done = new TaskCompletionSource<bool>();
            Host.BeginInvoke(new Action(async () =>
            {
                try
                {
                    await body();
                    done.SetResult(true);
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            }));
            if (!done.Task.Wait(timeoutMilliseconds))
                throw new TimeoutException("The test body did not finish.");
            done.Task.GetAwaiter().GetResult();
        }

        public static async Task Until(Func<bool> condition, string what, int timeoutMilliseconds = 20000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMilliseconds)
                    throw new TimeoutException("Timed out waiting for " + what);
                await Task.Delay(20);
            }
        }

        /// <summary>
        /// Runs the action, closing each message box it shows; returns how many it showed.
        /// </summary>
        public static int ClosingMessageBoxes(Action action)
        {
            var shown = 0;
            var closer = new System.Windows.Forms.Timer { Interval = 100 };
            closer.Tick += (s, e) =>
            {
                foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name.Contains("MessageBox")).ToList())
                {
                    shown++;
                    box.Close();
                }
            };
            closer.Start();
            try
            {
                action();
            }
            finally
            {
                closer.Dispose();
            }
            return shown;
        }

        public const int WM_KEYDOWN = 0x100, WM_CHAR = 0x102, WM_LBUTTONDOWN = 0x201, WM_LBUTTONUP = 0x202;

        private static readonly Type XplatUI = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUI");

        public static IntPtr FocusedWindow => (IntPtr)XplatUI.GetMethod("GetFocus", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);

        /// <summary>
        /// Posts a message to the window, as the keyboard and the mouse do, for the message loop to route.
        /// </summary>
        public static void Post(IntPtr window, int message, int wParam, int lParam = 0)
        {
            var post = XplatUI.GetMethods(BindingFlags.Static | BindingFlags.NonPublic).Single(m => m.Name == "PostMessage" && m.GetParameters().Length == 4);
            post.Invoke(null, new[] { window, Enum.ToObject(post.GetParameters()[1].ParameterType, message), (IntPtr)wParam, (IntPtr)lParam });
        }

        public static T Find<T>(Control parent, string name = null) where T : Control
            => AllControls(parent).OfType<T>().First(c => name == null || c.Name == name);

        private static System.Collections.Generic.IEnumerable<Control> AllControls(Control parent)
            => parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(AllControls(c)));

        public static T OpenForm<T>() where T : Form => Application.OpenForms.OfType<T>().LastOrDefault();

        public static string DemoCode => File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "demo.lam"));
    }

    /// <summary>
    /// The main window on the example program, driven as a user types into its console.
    /// </summary>
    public sealed class Session : IDisposable
    {
        public readonly MainForm Form;
        public readonly CodeConsole Console;
        public readonly RichTextBox Box;

        public Session(string code = null)
        {
            Form = new MainForm(Program.LoadProject(code ?? Ui.DemoCode));
            Form.Show();
            Console = Ui.Find<CodeConsole>(Form);
            Box = Ui.Find<RichTextBox>(Console);
        }

        public string Output => Box.Text;

        public ToolStripItem Button(string name) => Ui.Find<ToolStrip>(Form.Console).Items[name];

        /// <summary>
        /// Types the line and enters it; Shift starts it paused.
        /// </summary>
        public void Enter(string line, bool shift = false)
        {
            Box.AppendText(line);
            Console.EnterCurrentText(shift);
        }

        public bool Idle => Form.Console.Runner.TaskState == TaskState.Inactive && !Console.ReadOnly;

        /// <summary>
        /// Enters the line, waits for the expected text and for the end of the run.
        /// </summary>
        public async Task<string> EnterAndWait(string line, string expected)
        {
            var start = Output.Length + line.Length;
            Enter(line);
            // The run's start reaches the interface thread as a posted message.
            await Task.Yield();
            await Ui.Until(() => Output.IndexOf(expected, start, StringComparison.Ordinal) >= 0, $"'{expected}' after '{line}' in:\n{Output}");
            await Ui.Until(() => Idle, $"the end of '{line}'");
            return Output.Substring(start);
        }

        public void Dispose()
        {
            foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f != Form && f != Ui.Host).ToList())
                form.Close();
            Form.Close();
        }
    }
}
