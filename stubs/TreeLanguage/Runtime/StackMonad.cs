// Replacement for the unavailable TreeLanguage library: stack actions (the evaluation monad) and the machine that runs them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TreeLanguage.Utils;

namespace TreeLanguage.Core.Runtime
{
    /// <summary>
    /// A deferred computation yielding a T (or failing, or yielding no result). Nothing happens until it is
    /// run; the same instance may be run many times.
    /// </summary>
    public interface IStackAction<out T>
    {
    }

    /// <summary>What a running stack machine executes; every library action implements it.</summary>
    internal interface IMachineAction
    {
        void Execute(StackMachine machine);
    }

    public interface IStackActionSource
    {
        int Precedence { get; }
    }

    /// <summary>The evaluation of a term: pushed on the stack while the term is evaluated.</summary>
    public class TermLambdaSource : IStackActionSource
    {
        public ILambdaTerm Term { get; }
        public int Precedence => Term.Source?.SourcePrecedence ?? 0;

        public TermLambdaSource(ILambdaTerm term)
        {
            Term = term;
        }

        public override string ToString() => Term.Label;
    }

    public class StackItem
    {
        public IStackActionSource Source { get; }
        /// <summary>The action that pushed the source.</summary>
        public object Action { get; }

        public StackItem(IStackActionSource source, object action)
        {
            Source = source;
            Action = action;
        }

        public int SourcePrecedence() => Source?.Precedence ?? 0;
    }

    /// <summary>A failure of a run: the exception and the stack (innermost first) where it happened.</summary>
    public class StackError
    {
        public Exception Exception { get; }
        public IReadOnlyList<StackItem> Stack { get; }
        public string Message => Exception.FirstMessage();

        public StackError(Exception exception, IReadOnlyList<StackItem> stack)
        {
            Exception = exception;
            Stack = stack;
        }
    }

    public class StackMonadException<T> : Exception
    {
        public StackError StackError { get; }

        public StackMonadException(StackError stackError) : base(stackError.Message, stackError.Exception)
        {
            StackError = stackError;
        }
    }

    /// <summary>A run that ended without a result (stopped, or an action that completes empty).</summary>
    public class StackMonadNoResultException : Exception
    {
        public StackMonadNoResultException() : base("The evaluation produced no result.")
        {
        }
    }

    public enum LogType
    {
        Info,
    }

    /// <summary>The console a program writes to and reads from; called from the worker thread.</summary>
    public interface IThreadLogger
    {
        void Write(string text);
        void Log(LogType logType, string status, string text);
        IStackAction<ILiteralValue<string>> Read();
    }

    /// <summary>The context of a run, reachable by the built-ins.</summary>
    public interface IContext
    {
        IThreadLogger Logger { get; }
    }

    public class TaskContext
    {
    }

    /// <summary>The outcome of <see cref="StackMonad.Run{T}"/>: Value gives the result or throws the failure.</summary>
    public class RunResult<T>
    {
        private readonly T value;

        /// <summary>Null on success; NoResult runs have neither a value nor an error.</summary>
        public StackError Error { get; }
        public bool HasValue { get; }

        internal RunResult(bool hasValue, T value, StackError error)
        {
            HasValue = hasValue;
            this.value = value;
            Error = error;
        }

        public T Value
        {
            get
            {
                if (HasValue)
                    return value;
                if (Error != null)
                    throw new StackMonadException<T>(Error);
                throw new StackMonadNoResultException();
            }
        }
    }

    /// <summary>
    /// An action replaced, when the machine reaches it on the worker thread, by the action GetAction returns.
    /// </summary>
    public abstract class ReplacementBase<T> : IStackAction<T>, IMachineAction
    {
        private readonly IStackActionSource source;
        private readonly bool isStep;

        /// <param name="source">Shown on the stack while the replacement runs (may be null).</param>
        /// <param name="isStep">Whether reaching it is a step (pause and stop are checked).</param>
        protected ReplacementBase(IStackActionSource source, bool isStep)
        {
            this.source = source;
            this.isStep = isStep;
        }

        public abstract IStackAction<T> GetAction(CancellationToken abortToken, TaskContext taskContext);

        void IMachineAction.Execute(StackMachine machine)
        {
            if (isStep)
                machine.BeforeStep();
            if (source != null)
                machine.Push(new SourceFrame(source, this));
            machine.Eval(GetAction(machine.Token, machine.TaskContext));
        }
    }

    /// <summary>An action whose result is computed by Run on the worker thread.</summary>
    public abstract class ValueActionBase<T> : IStackAction<T>, IMachineAction
    {
        protected ValueActionBase(string name)
        {
        }

        public abstract T Run(CancellationToken abortToken);

        void IMachineAction.Execute(StackMachine machine)
        {
            machine.Return(Run(machine.Token));
        }
    }

    public static class StackMonad
    {
        /// <summary>Completes with no result: the run ends with StackMonadNoResultException.</summary>
        public static IStackAction<T> Empty<T>() => new EmptyNode<T>();

        public static IStackAction<T> Complete<T>(this T value) => new PureNode<T>(value);

        public static IStackAction<BooleanValue> Complete(this bool value) => new PureNode<BooleanValue>(BooleanValue.Of(value));

        public static IStackAction<T> Fail<T>(this Exception e) => new FailNode<T>(e);

        public static IStackAction<R> Continue<T, R>(this IStackAction<T> action, Func<T, IStackAction<R>> next)
        {
            return new BindNode<R>(action, v => next((T)v));
        }

        public static IStackAction<R> Select<T, R>(this IStackAction<T> action, Func<T, R> selector)
        {
            return new BindNode<R>(action, v => new PureNode<R>(selector((T)v)));
        }

        /// <summary>Runs <paramref name="final"/> after the action, whether it succeeds, fails or yields nothing.</summary>
        public static IStackAction<T> Finally<T>(this IStackAction<T> action, Action final)
        {
            return new FinallyNode<T>(action, final);
        }

        /// <summary>Evaluates a string literal and continues with its text.</summary>
        public static IStackAction<R> ContinueAsLiteral<R>(this IStackAction<ILambdaValue> arg, Func<string, IStackAction<R>> next)
        {
            return arg.Continue(v => v is ILiteralValue<string> literal
                ? next(literal.Value)
                : new InvalidCastException($"A string was expected, not {Describe(v)}.").Fail<R>());
        }

        /// <summary>Evaluates the argument and continues when it is a TValue, else fails.</summary>
        public static IStackAction<ILambdaValue> CastContinue<TValue>(this IStackAction<ILambdaValue> arg, Func<TValue, IStackAction<ILambdaValue>> next)
        {
            return arg.Continue(v => v is TValue value
                ? next(value)
                : new InvalidCastException($"A {typeof(TValue).Name} was expected, not {Describe(v)}.").Fail<ILambdaValue>());
        }

        /// <summary>Runs the action on the calling thread until it ends or <paramref name="abort"/> is cancelled.</summary>
        public static RunResult<T> Run<T>(this IStackAction<T> action, IContext context, CancellationToken abort)
        {
            var machine = new StackMachine(context, abort, null);
            machine.Run(action);
            return machine.Failure == null ? new RunResult<T>(true, (T)machine.Value, null)
                : new RunResult<T>(false, default, machine.Failure.Error);
        }

        /// <summary>Builds the action when it is run.</summary>
        internal static IStackAction<T> Delay<T>(Func<IStackAction<T>> make) => new DelayNode<T>(() => make());

        /// <summary>Builds the action from the running context when it is run.</summary>
        internal static IStackAction<T> WithContext<T>(Func<IContext, IStackAction<T>> make) => new ContextNode<T>(c => make(c));

        /// <summary>An evaluation step: checks pause and stop, and shows the source on the stack while it runs.</summary>
        internal static IStackAction<T> Step<T>(IStackActionSource source, Func<IStackAction<T>> make) => new StepNode<T>(source, () => make());

        /// <summary>Evaluated at most once; later runs give the same value.</summary>
        internal static IStackAction<T> Memo<T>(Func<IStackAction<T>> make) => new MemoNode<T>(() => make());

        internal static string Describe(object value) => value == null ? "nothing" : value.GetType().Name;
    }

    public static class LambdaStackMonad
    {
        public static IStackAction<LambdaVoid> Void => new PureNode<LambdaVoid>(LambdaVoid.Value);

        public static IStackAction<ILambdaValue> Fail(Exception e) => new FailNode<ILambdaValue>(e);
    }

    // ---------------------------------------------------------------------------------------------
    // Nodes

    internal sealed class PureNode<T> : IStackAction<T>, IMachineAction
    {
        private readonly T value;
        public PureNode(T value) { this.value = value; }
        public void Execute(StackMachine machine) => machine.Return(value);
    }

    internal sealed class FailNode<T> : IStackAction<T>, IMachineAction
    {
        private readonly Exception error;
        public FailNode(Exception error) { this.error = error; }
        public void Execute(StackMachine machine) => machine.Throw(error);
    }

    internal sealed class EmptyNode<T> : IStackAction<T>, IMachineAction
    {
        public void Execute(StackMachine machine) => machine.ThrowNoResult();
    }

    internal sealed class BindNode<T> : IStackAction<T>, IMachineAction
    {
        private readonly object source;
        private readonly Func<object, object> next;
        public BindNode(object source, Func<object, object> next) { this.source = source; this.next = next; }

        public void Execute(StackMachine machine)
        {
            machine.Push(new BindFrame(next));
            machine.Eval(source);
        }
    }

    internal sealed class FinallyNode<T> : IStackAction<T>, IMachineAction
    {
        private readonly object source;
        private readonly Action final;
        public FinallyNode(object source, Action final) { this.source = source; this.final = final; }

        public void Execute(StackMachine machine)
        {
            machine.Push(new FinallyFrame(final));
            machine.Eval(source);
        }
    }

    internal sealed class DelayNode<T> : IStackAction<T>, IMachineAction
    {
        private readonly Func<object> make;
        public DelayNode(Func<object> make) { this.make = make; }
        public void Execute(StackMachine machine) => machine.Eval(make());
    }

    internal sealed class ContextNode<T> : IStackAction<T>, IMachineAction
    {
        private readonly Func<IContext, object> make;
        public ContextNode(Func<IContext, object> make) { this.make = make; }
        public void Execute(StackMachine machine) => machine.Eval(make(machine.Context));
    }

    internal sealed class StepNode<T> : IStackAction<T>, IMachineAction
    {
        private readonly IStackActionSource source;
        private readonly Func<object> make;
        public StepNode(IStackActionSource source, Func<object> make) { this.source = source; this.make = make; }

        public void Execute(StackMachine machine)
        {
            machine.BeforeStep();
            machine.Push(new SourceFrame(source, this));
            machine.Eval(make());
        }
    }

    internal sealed class MemoNode<T> : IStackAction<T>, IMachineAction
    {
        private Func<object> make;
        private bool done;
        private object value;
        public MemoNode(Func<object> make) { this.make = make; }

        public void Execute(StackMachine machine)
        {
            if (done)
            {
                machine.Return(value);
                return;
            }
            machine.Push(new MemoFrame(Store));
            machine.Eval(make());
        }

        private void Store(object result)
        {
            value = result;
            done = true;
            make = null;
        }
    }

    // ---------------------------------------------------------------------------------------------
    // The machine: an explicit stack of continuation frames, so deep recursion never grows the thread's stack.

    internal abstract class Frame
    {
        public abstract void OnValue(StackMachine machine, object value);
        public virtual void OnFailure(StackMachine machine, Failure failure) => machine.Rethrow(failure);
    }

    internal sealed class BindFrame : Frame
    {
        private readonly Func<object, object> next;
        public BindFrame(Func<object, object> next) { this.next = next; }
        public override void OnValue(StackMachine machine, object value) => machine.Eval(next(value));
    }

    internal sealed class FinallyFrame : Frame
    {
        private readonly Action final;
        public FinallyFrame(Action final) { this.final = final; }

        public override void OnValue(StackMachine machine, object value)
        {
            final();
            machine.Return(value);
        }

        public override void OnFailure(StackMachine machine, Failure failure)
        {
            final();
            machine.Rethrow(failure);
        }
    }

    internal sealed class SourceFrame : Frame
    {
        public readonly IStackActionSource Source;
        public readonly object Action;
        public SourceFrame(IStackActionSource source, object action) { Source = source; Action = action; }
        public override void OnValue(StackMachine machine, object value) => machine.Return(value);
    }

    internal sealed class MemoFrame : Frame
    {
        private readonly Action<object> store;
        public MemoFrame(Action<object> store) { this.store = store; }

        public override void OnValue(StackMachine machine, object value)
        {
            store(value);
            machine.Return(value);
        }
    }

    /// <summary>A failure travelling down the stack; Error is null for "no result".</summary>
    internal sealed class Failure
    {
        public readonly StackError Error;
        public Failure(StackError error) { Error = error; }
    }

    /// <summary>Called at every step of a run: the runner pauses or stops there.</summary>
    internal interface IStepHook
    {
        void BeforeStep(StackMachine machine);
    }

    internal sealed class StackMachine
    {
        private enum Mode { Eval, Return, Throw }

        private readonly Stack<Frame> frames = new Stack<Frame>();
        private readonly IStepHook hook;
        private Mode mode;
        private object current;
        private Failure failure;

        public IContext Context { get; }
        public CancellationToken Token { get; }
        public TaskContext TaskContext { get; }

        /// <summary>The result after Run, when Failure is null.</summary>
        public object Value { get; private set; }
        public Failure Failure => failure;

        public StackMachine(IContext context, CancellationToken token, IStepHook hook)
        {
            Context = context;
            Token = token;
            TaskContext = new TaskContext();
            this.hook = hook;
        }

        public void Eval(object action)
        {
            mode = Mode.Eval;
            current = action;
        }

        public void Return(object value)
        {
            mode = Mode.Return;
            Value = value;
        }

        public void Throw(Exception e)
        {
            mode = Mode.Throw;
            failure = new Failure(new StackError(e, CurrentStack()));
        }

        public void ThrowNoResult()
        {
            mode = Mode.Throw;
            failure = new Failure(null);
        }

        public void Rethrow(Failure f)
        {
            mode = Mode.Throw;
            failure = f;
        }

        public void Push(Frame frame) => frames.Push(frame);

        public void BeforeStep() => hook?.BeforeStep(this);

        /// <summary>The sources on the stack, innermost first.</summary>
        public IReadOnlyList<StackItem> CurrentStack()
        {
            return frames.OfType<SourceFrame>()
                .Select(f => new StackItem(f.Source, f.Action))
                .ToList();
        }

        public void Run(object action)
        {
            Eval(action);
            failure = null;
            while (true)
            {
                try
                {
                    switch (mode)
                    {
                        case Mode.Eval:
                            if (Token.IsCancellationRequested)
                                ThrowNoResult();
                            else if (current is IMachineAction machineAction)
                                machineAction.Execute(this);
                            else
                                Throw(new InvalidOperationException($"Cannot run {StackMonad.Describe(current)}."));
                            break;
                        case Mode.Return:
                            if (frames.Count == 0)
                            {
                                failure = null;
                                return;
                            }
                            frames.Pop().OnValue(this, Value);
                            break;
                        case Mode.Throw:
                            if (frames.Count == 0)
                            {
                                Value = null;
                                return;
                            }
                            frames.Pop().OnFailure(this, failure);
                            break;
                    }
                }
                catch (Exception e)
                {
                    Throw(e);
                }
            }
        }
    }
}
