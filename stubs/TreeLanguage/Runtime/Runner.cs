// Replacement for the unavailable TreeLanguage library: the runner (worker thread, steps, pause/resume/stop) and task controls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Utils;
using Utilities;

namespace TreeLanguage.Utils
{
    [Flags]
    public enum TaskControls
    {
        AllowRestore = 1,
        AllowDebug = 2,
        AllowPause = 4,
        AllowStop = 8,
    }

    public enum TaskState
    {
        Inactive,
        Active,
        Paused,
    }

    public static class TaskExtensions
    {
        public static TaskState AsState(this TaskControls controls)
        {
            if (controls.HasFlag(TaskControls.AllowPause))
                return TaskState.Active;
            if (controls.HasFlag(TaskControls.AllowDebug) || controls.HasFlag(TaskControls.AllowStop))
                return TaskState.Paused;
            return TaskState.Inactive;
        }

        /// <summary>The first non-empty message down the chain of inner exceptions.</summary>
        public static string FirstMessage(this Exception e)
        {
            for (var current = e; current != null; current = current.InnerException)
                if (!string.IsNullOrEmpty(current.Message))
                    return current.Message;
            return e?.GetType().Name ?? "";
        }
    }
}

namespace TreeLanguage.Languages
{
    /// <summary>
    /// Runs one stack action at a time on a worker thread. Every step checks Stop and Pause; a debug run starts
    /// paused, and Resume(true) runs a single step.
    /// </summary>
    public class LambdaRunner : INotifyPropertyChanged, IStepHook
    {
        private const TaskControls RunningControls = TaskControls.AllowPause | TaskControls.AllowStop;
        private const TaskControls PausedControls = TaskControls.AllowDebug | TaskControls.AllowStop;

        private readonly object gate = new object();
        private CancellationTokenSource cancellation = new CancellationTokenSource();
        private bool running;
        private bool pauseRequested;
        private bool paused;
        private IReadOnlyList<StackItem> stack = new StackItem[0];

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>Raised (on the worker thread) when a run pauses and when it ends.</summary>
        public event EventHandler StackChanged;

        public object RunnerOwner { get; private set; }
        public TaskControls AvailableControls { get; private set; } = TaskControls.AllowRestore;
        public CancellationToken CancellationToken => cancellation.Token;

        /// <summary>The stack as of the last pause (innermost first); empty while idle.</summary>
        public ICountable<StackItem> StackList => stack.ToCountable();
        public IEnumerable<IStackActionSource> SourceStack => stack.Select(item => item.Source);
        public IEnumerable<IStackAction<ILambdaValue>> LambdaStackList => stack.Select(item => item.Action).OfType<IStackAction<ILambdaValue>>();

        public Task<ILambdaValue> EvaluateAsync(IStackAction<ILambdaValue> action, object owner, IContext context, bool debug, bool logStartEnd)
        {
            CancellationToken token;
            lock (gate)
            {
                if (running)
                    throw new InvalidOperationException("Another evaluation is running.");
                running = true;
                pauseRequested = debug;
                paused = false;
                cancellation = new CancellationTokenSource();
                token = cancellation.Token;
            }
            SetState(owner, RunningControls);

            var completion = new TaskCompletionSource<ILambdaValue>(TaskCreationOptions.RunContinuationsAsynchronously);
            var thread = new Thread(() =>
            {
                var machine = new StackMachine(context, token, this);
                try
                {
                    if (logStartEnd)
                        context?.Logger?.Log(LogType.Info, "Start", "Evaluation started." + Environment.NewLine);
                    machine.Run(action);
                    if (logStartEnd)
                        context?.Logger?.Log(LogType.Info, "End", "Evaluation ended." + Environment.NewLine);
                }
                catch (Exception e)
                {
                    Finish(() => completion.SetException(e));
                    return;
                }
                if (machine.Failure == null)
                    Finish(() => completion.SetResult((ILambdaValue)machine.Value));
                else if (machine.Failure.Error != null)
                    Finish(() => completion.SetException(new StackMonadException<ILambdaValue>(machine.Failure.Error)));
                else
                    Finish(() => completion.SetException(new StackMonadNoResultException()));
            });
            thread.IsBackground = true;
            thread.Name = "LambdaRunner";
            thread.Start();
            return completion.Task;
        }

        private void Finish(Action complete)
        {
            lock (gate)
            {
                running = false;
                paused = false;
                stack = new StackItem[0];
            }
            SetState(null, TaskControls.AllowRestore);
            StackChanged?.Invoke(this, EventArgs.Empty);
            complete();
        }

        /// <summary>Continues a paused run; with <paramref name="debug"/> it pauses again at the next step.</summary>
        public void Resume(bool debug)
        {
            lock (gate)
            {
                if (!paused)
                    return;
                pauseRequested = debug;
                paused = false;
                Monitor.PulseAll(gate);
            }
        }

        public void Pause()
        {
            lock (gate)
            {
                if (running)
                    pauseRequested = true;
            }
        }

        public void Stop()
        {
            lock (gate)
            {
                if (!running)
                    return;
                cancellation.Cancel();
                paused = false;
                Monitor.PulseAll(gate);
            }
        }

        void IStepHook.BeforeStep(StackMachine machine)
        {
            lock (gate)
            {
                if (!pauseRequested || machine.Token.IsCancellationRequested)
                    return;
                paused = true;
                stack = machine.CurrentStack();
            }
            SetState(RunnerOwner, PausedControls);
            StackChanged?.Invoke(this, EventArgs.Empty);
            lock (gate)
            {
                while (paused && !machine.Token.IsCancellationRequested)
                    Monitor.Wait(gate);
            }
            if (!machine.Token.IsCancellationRequested)
                SetState(RunnerOwner, RunningControls);
        }

        private void SetState(object owner, TaskControls controls)
        {
            bool ownerChanged = RunnerOwner != owner, controlsChanged = AvailableControls != controls;
            RunnerOwner = owner;
            AvailableControls = controls;
            if (ownerChanged)
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RunnerOwner)));
            if (controlsChanged)
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AvailableControls)));
        }
    }
}
