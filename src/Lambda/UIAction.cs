/*
 * Factory helpers that turn interface-side work into completed stack actions. The delayed forms
 * wrap a callback-style routine in a DelayedAction. The main-thread form wraps a function in a
 * MainThreadValueAction.
 */
using System;
using System.Threading;
using TreeLanguage.Core;
using TreeLanguage.Core.Actions;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Utils;
using Utilities;
using LambdaGUI.Utils;

namespace LambdaGUI.Lambda
{
  public static class UIAction
  {
    public static IStackAction<ILambdaAction<T>> CompleteDelayed<T>(ISyncContext syncContext, Action<Action<IErrorMonad<T>>> run)
      where T : ILambdaValue
    {
      return LambdaAction.Complete<T>(new DelayedAction<T>(syncContext, run));
    }

    public static IStackAction<ILambdaAction<T>> CompleteDelayed<T>(ISyncContext syncContext, Action<Action<T>> run)
      where T : ILambdaValue
    {
      // A plain value continuation is adapted through Continuation.Try into the error-monad
      // overload above.
      return CompleteDelayed(syncContext, Continuation.Try(run));
    }

    public static IStackAction<ILambdaAction<LambdaVoid>> CompleteDelayed(ISyncContext syncContext, Action<Action> run)
    {
      // A continuation with no value completes with LambdaVoid.Value, so the action still yields a
      // value.
      return CompleteDelayed(syncContext, Continuation.Try(run, LambdaVoid.Value));
    }

    public static IStackAction<ILambdaAction<T>> CompleteOnMainThread<T>(ISyncContext syncContext, Func<CancellationToken, T> run)
      where T : ILambdaValue
    {
      return LambdaAction.Complete<T>(new MainThreadValueAction<T>(syncContext, run));
    }
  }
}
