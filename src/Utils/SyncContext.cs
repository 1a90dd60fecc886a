using System;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;

namespace LambdaGUI.Utils
{
    /// <summary>
    /// Runs code synchronously on the UI thread, inline when the caller is already on it.
    /// Exceptions reach the caller.
    /// </summary>
    public interface ISyncContext
    {
        void InvokeIfRequired(Action action);
        T InvokeIfRequired<T>(Func<T> func);
    }

    /// <summary>
    /// The UI thread is the one that owns the given control.
    /// </summary>
    public class ControlSyncContext : ISyncContext
    {
        private readonly Control Control;

        public ControlSyncContext(Control control) => Control = control;

        public void InvokeIfRequired(Action action)
        {
            InvokeIfRequired<object>(() => { action(); return null; });
        }

        public T InvokeIfRequired<T>(Func<T> func)
        {
            if (!Control.InvokeRequired)
                return func();
            // Captured there and rethrown here, so the caller gets the original exception.
            ExceptionDispatchInfo error = null;
            var result = (T)Control.Invoke(new Func<T>(() =>
            {
                try { return func(); }
                catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); return default; }
            }));
            if (error != null)
                error.Throw();
            return result;
        }
    }
}
