/*
 * Wraps a function so it runs through the main-thread action base. The function and its argument
 * list are stored at construction and passed, together with the cancellation token, when
 * RunOnMainThread is called. The second constructor adapts a function that takes no arguments: it
 * ignores the argument list and supplies an empty one.
 */
using System.Threading;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Utils;
using Utilities;
using LambdaGUI.Utils;
using System;

namespace LambdaGUI.Lambda
{
	public class MainThreadValueAction<T> : MainThreadValueActionBase<T>
		where T : ILambdaValue
	{
		private readonly Func<CancellationToken, ICountable<ILambdaValue>, T> RunFunction;
		private readonly ICountable<ILambdaValue> Arguments;

		public MainThreadValueAction(ISyncContext syncContext, Func<CancellationToken, ICountable<ILambdaValue>, T> runFunction, ICountable<ILambdaValue> arguments)
			: base(syncContext)
		{
			RunFunction = runFunction;
			Arguments = arguments;
		}

		public MainThreadValueAction(ISyncContext syncContext, Func<CancellationToken, T> runFunction)
			: this(syncContext, (abortToken, args) => runFunction(abortToken), Countable.Empty<ILambdaValue>())
		{
		}

		public override T RunOnMainThread(CancellationToken abortToken)
		{
			return RunFunction(abortToken, Arguments);
		}
	}
}
