/*
 * Turns callback-style work into a blocking stack action. GetAction starts Action on the sync
 * context, then blocks the calling thread on an AutoResetEvent until the callback delivers a value
 * or error, or until the abort token fires. DelayedAction supplies the work as a delegate and does
 * nothing on abort.
 */
using System;
using System.Threading;

using Utilities;

using TreeLanguage.Core.Runtime;
using TreeLanguage.Utils;
using LambdaGUI.Utils;

namespace LambdaGUI.Lambda
{
	public abstract class DelayedActionBase<T> : ReplacementBase<T>
		where T : ILambdaValue
	{
		private readonly ISyncContext SyncContext;

		protected abstract void Action(Action<IErrorMonad<T>> receiveValue);
		protected abstract void Abort();

		public DelayedActionBase(ISyncContext syncContext)
			: base(null, false)
		{
			SyncContext = syncContext;
		}

		public override IStackAction<T> GetAction(CancellationToken abortToken, TaskContext taskContext)
		{
			using (var reset = new AutoResetEvent(false))
			{
				using (var unregister = abortToken.Register(() => DoAbort(reset)))
				{
					// If the abort fires before any value arrives, this empty action is what gets
					// returned.
					IStackAction<T> result = StackMonad.Empty<T>();

					// Action must eventually call receiveValue or the token must be cancelled,
					// otherwise WaitOne below blocks this thread forever. A value that arrives
					// after the abort finds the event disposed and is dropped.
					SyncContext.InvokeIfRequired(() => 
						Action(errorMonad =>
							{
								result = errorMonad.Read(value => value.Complete(), error => error.Fail<T>());
								try { reset.Set(); } catch (ObjectDisposedException) { }
							}));

					reset.WaitOne();
					return result;
				}
			}
		}

		/// <summary>
		/// Runs from the token registration: the subclass abort hook is called first, then the
		/// waiting thread is released.
		/// </summary>
		private void DoAbort(AutoResetEvent reset)
		{
			Abort();
			reset.Set();
		}
	}

	public class DelayedAction<T> : DelayedActionBase<T>
		where T : ILambdaValue
	{
		private readonly Action<Action<IErrorMonad<T>>> _Action;

		public DelayedAction(ISyncContext syncContext, Action<Action<IErrorMonad<T>>> action) 
			: base(syncContext)
		{
			_Action = action;
		}

		protected override void Action(Action<IErrorMonad<T>> receiveValue)
		{
			_Action(receiveValue);
		}

		protected override void Abort()
		{
		}
	}
}
