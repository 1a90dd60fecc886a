using System;
using System.Windows.Forms;

namespace LambdaGUI.Utils
{
    /// <summary>
    /// Runs an action once, after a delay, on the thread that created the task (a UI thread with a
    /// message loop). Cancel before it runs stops it; Cancel afterwards, or twice, does nothing.
    /// </summary>
    public class ScheduledTask
    {
        private readonly Action Action;
        private Timer Timer;

        public ScheduledTask(int delayMilliseconds, Action action)
        {
            Action = action;
            Timer = new Timer { Interval = Math.Max(1, delayMilliseconds) };
            Timer.Tick += Timer_Tick;
            Timer.Start();
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            if (Timer != null)
            {
                Cancel();
                Action();
            }
        }

        public void Cancel()
        {
            if (Timer != null)
            {
                Timer.Stop();
                Timer.Dispose();
                Timer = null;
            }
        }
    }
}
