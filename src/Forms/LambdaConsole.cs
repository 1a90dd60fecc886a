/*
 * Runs lines typed into the code console: a line starting with "^" searches global items by type,
 * and any other line is compiled as a lambda term and evaluated through the Runner, with non-void
 * results printed in green. The control also serves as the runner's thread logger. Writes are
 * appended in orange, and reads are served by a delayed action that holds a callback until the
 * user enters the next line. Toolbar and editor state are recomputed whenever the runner's owned
 * controls or the pending read change. CreateContext and Runner must be set before a line is
 * processed.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using LambdaGUI.Lambda;
using LambdaGUI.Utils;
using TreeLanguage.Core;
using TreeLanguage.Core.Cache;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Core.TypeChecking;
using TreeLanguage.Parsing;
using TreeLanguage.Utils;
using Utilities;
using WinForms;

namespace LambdaGUI.Forms
{
    public partial class LambdaConsole : UserControl, IThreadLogger
    {
        private static readonly System.Drawing.Color ErrorColor = System.Drawing.Color.Red;
        private static readonly System.Drawing.Color UserColor = System.Drawing.Color.Orange;
        private static readonly System.Drawing.Color ResultColor = System.Drawing.Color.Green;
        
        /// <summary>
        /// Turns a console read into a stack action by storing a callback in DoRead. That callback
        /// is completed by the next entered line.
        /// </summary>
        private class ConsoleReadAction : DelayedActionBase<ILiteralValue<string>>
        {
            private readonly LambdaConsole Console;
            public readonly IProperty<Action<string>> DoRead;

            public ConsoleReadAction(LambdaConsole console) : base(new ControlSyncContext(console))
            {
                Console = console;
                DoRead = Property.FromValue<Action<string>>(null);
            }
            
            /// <summary>
            /// Only one read may wait at a time, so a second request while one is pending throws.
            /// The callback clears DoRead before delivering the text, so later lines go back to
            /// normal processing and the toolbar subscription sees the change.
            /// </summary>
            protected override void Action(Action<IErrorMonad<ILiteralValue<string>>> receiveValue)
            {
                if (DoRead.Value != null)
                    throw new Exception("DoRead is not null.");
                DoRead.Value =
                    text =>
                    {
                        DoRead.Value = null;
                        receiveValue(ErrorMonad.Unit(new StringValue(text)));
                    };
            }

            /// <summary>
            /// Dropping the pending callback means the next entered line is handled as code again.
            /// </summary>
            protected override void Abort() => DoRead.Value = null;
        }
        
        /// <summary>
        /// This single instance is shared by Read() and by the line handler, which checks it to
        /// decide where entered text goes.
        /// </summary>
        private readonly ConsoleReadAction ReadAction;
        
        private EnvironmentManager _CodeManager;
        public EnvironmentManager CodeManager
        {
            get => _CodeManager;
            set => SetCodeManager(value);
        }
        
        private UILambdaRunner _Runner;
        public UILambdaRunner Runner
        {
            get => _Runner;
            set => SetRunner(value);
        }

        /// <summary>
        /// Each access creates a new wrapper around this control.
        /// </summary>
        public ISyncContext SyncContext => new ControlSyncContext(this);
        
        public Func<IConsoleContext> CreateContext { get; set; }
        
        public string ErrorDataPath { get; set; }
        
        /// <summary>
        /// Holds the current runner's subscription. It is emptied whenever the runner changes and
        /// disposed with the control through DoDispose.
        /// </summary>
        private readonly DisposableSet _DisposableSet = new DisposableSet();
        public LambdaConsole()
        {
            InitializeComponent();
            toolStrip1.Renderer = FlatToolStripRenderer.Instance;
            this.Text = "Console";
            this.ReadAction = new ConsoleReadAction(this);
            this.codeConsole.LineEntered += codeConsole_LineEntered;
        }

        private void DoDispose()
        {
            _DisposableSet.Dispose();
        }

        /// <summary>
        /// Assigning the same runner again does nothing. The old subscription is disposed before
        /// the new one is added, and a null runner disables the whole control.
        /// </summary>
        private void SetRunner(UILambdaRunner value)
        {
            if (_Runner != value)
            {
                _DisposableSet.RemoveAndDisposeAll();
                _Runner = value;
                if (_Runner != null)
                {
                    this.Enabled = true;
                    _DisposableSet.AddRange(
                        _Runner.OwnedControlsProperty.MergeSubscribe(
                            this.ReadAction.DoRead,
                            (ownedControls, readAction) =>
                            {
                                // The editor is read-only while a task is not inactive, unless a
                                // read is waiting, so the user can still answer a Read. For
                                // example, an active task with no pending read makes it read-only,
                                // but the same task with a pending read leaves it editable.
                                codeConsole.ReadOnly = ownedControls.Controls.AsState() != TaskState.Inactive && readAction == null;
                                stopButton.Enabled = ownedControls.CanStop(this);
                                runButton.Enabled = ownedControls.CanPlayOrPause(this);
                                // Image 1 is keyed "control-pause.png" in the designer, so the
                                // button shows pause while pausing is possible and play otherwise.
                                runButton.Image = ownedControls.CanPause(this) ? runButtonImages.Images[1] : runButtonImages.Images[0];
                                clearButton.Enabled = ownedControls.Controls.AsState() == TaskState.Inactive;
                            })
                    );
                }
                else
                {
                    this.Enabled = false;
                }
            }
        }

        private void SetCodeManager(EnvironmentManager value)
        {
            if (_CodeManager != value)
            {
                _CodeManager = value;
                codeConsole.CodeContainer = _CodeManager;
            }
        }

        private void codeConsole_LineEntered(object sender, LineEnteredEventArgs e)
        {
            // A pending read takes priority, so the entered text is passed to the program instead
            // of being run.
            if (this.ReadAction.DoRead.Value != null)
            {
                this.ReadAction.DoRead.Value(e.Text);
            }
            else
            {
                // Holding Shift when entering starts the evaluation paused.
                ProcessLine(e.Text, e.Shift);
            }
        }
        
        private async void ProcessLine(string text, bool startPaused)
        {
            try
            {
                // The text after "^" is compiled as a type. Each global item whose independized
                // type contains it is listed as "name :: type".
                if (text.Trim().StartsWith("^"))
                {
                    var type = GlobalType.Independize(
                        TypeCompiler.CompileGlobal(text.Trim().Substring(1))
                    );

                    using (var context = CreateContext())
                    {
                        var matches =
                            from kvp in context.Project.EnvManager.Environment.GlobalItems
                            where MultiVarMetaTypeComparer.TypeContains(
                                GlobalType.Independize(kvp.Value.Type),
                                type
                            )
                            select kvp;

                        foreach (var match in matches)
                        {
                            this.codeConsole.AddLine(
                                $"{match.Key} :: {GlobalType.Independize(match.Value.Type).ToString(Substitutions.Empty, false, false)}",
                                ResultColor
                            );
                        }
                    }

                    return;
                }
                
                // An assignment is detected only to reject it, and the exception is reported below
                // as an internal error.
                if (LambdaCompiler.TryCompileAssignment(UserTermSource.Generator, text).HasValue)
                {
                    throw new Exception("Assignments are not currently supported.");
                }
                
                var term = LambdaCompiler.CompileTerm(UserTermSource.Generator, text);

                // The run is awaited so its failures reach the catch blocks of this method.
                await Run(term, startPaused);
            }
            catch (StackMonadException<ILambdaValue> e)
            {
                // Stack errors open in their own window, a missing result is ignored, and any
                // other exception is printed in red.
                new QuickDockForm(new StackErrorView { Error = e.StackError }, DockCloseMode.Close, null).Show();
            }
            catch (StackMonadNoResultException){}
            catch (Exception e)
            {
                this.codeConsole.AddLine("Internal Error: " + e.Message, ErrorColor);
            }
        }

        private async Task Run(ILambdaTerm term, bool startPaused)
        {
            // The context stays open until evaluation finishes and is disposed afterwards.
            using (var context = CreateContext())
            {
                var runInfo = context.PrepareToRun(term);
                var metaType = GlobalType.Independize(runInfo.Type);
                var converter = context.Converter;
                // The writer gets the converted result type and uses a tab separator, and the
                // thunk is converted against it before evaluation.
                var writer = new ConsoleDataWriter(this, converter.ConvertType(Substitutions.Empty, runInfo.ExtraInfo, metaType), '\t', 1);
                
                var convertedThunk = converter.ConvertValue(
                    false,
                    Substitutions.Empty,
                    metaType,
                    runInfo.Thunk,
                    writer
                );
                var returnValue = await this.Runner.EvaluateAsync(convertedThunk, this, context, startPaused, false);
                
                // Void results print nothing.
                if (!(returnValue is LambdaVoid))
                    codeConsole.AddLine(returnValue.ToString(), ResultColor);
            }
        }

        private void runButton_Click(object sender, EventArgs e)
        {
            // Holding Ctrl while clicking selects debug mode.
            RunOrStep(ModifierKeys.HasFlag(Keys.Control));
        }

        private void RunOrStep(bool debug)
        {
            // When inactive, the click submits the current text. When active, it pauses, and when
            // paused, it resumes, passing the debug flag.
            switch (Runner.AvailableControls.AsState())
            {
                case TaskState.Inactive:
                    codeConsole.EnterCurrentText(debug);
                    break;
                
                case TaskState.Active:
                    Runner.Pause();
                    break;
                
                case TaskState.Paused:
                    Runner.Resume(debug);
                    break;
            }
        }

        private void stopButton_Click(object sender, EventArgs e)
        {
            Runner.Stop();
        }

        public void Write(string text)
        {

            // Invoke marshals the append onto the UI thread and blocks the caller until it is
            // done.
            this.Invoke(new Action(() => codeConsole.AddText(text, UserColor)));

        }

        public void Log(LogType logType, string status, string text)
        {
            // The logType and status arguments are ignored, so every log entry looks like ordinary
            // output.
            this.Invoke(new Action(() => codeConsole.AddText(text, UserColor)));
        }

        public void Clear()
        {
            codeConsole.Text = "";
        }

        public IStackAction<ILiteralValue<string>> Read()
        {
            return ReadAction;
        }

        private void clearButton_Click(object sender, EventArgs e)
        {
            codeConsole.Clear();
        }
    }
}
