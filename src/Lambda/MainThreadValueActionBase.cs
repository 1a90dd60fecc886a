/*
 * Routes Run through the sync context to RunOnMainThread, so subclasses put thread-bound work
 * there and get its value back, with the abort token passed through unchanged.
 */
using System.Threading;

using LambdaGUI.Utils;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Core.Actions;
using TreeLanguage.Utils;
using Utilities;

namespace LambdaGUI.Lambda
{
	public abstract class MainThreadValueActionBase<T> : ValueActionBase<T>
		where T : ILambdaValue
	{
		private readonly ISyncContext SyncContext;

		public MainThreadValueActionBase(ISyncContext syncContext)
			: base("MainThreadValueActionBase")
		{
			SyncContext = syncContext;
		}

		public override T Run(CancellationToken abortToken)
		{
			return SyncContext.InvokeIfRequired(() => RunOnMainThread(abortToken));
		}

		public abstract T RunOnMainThread(CancellationToken abortToken);
	}
}
