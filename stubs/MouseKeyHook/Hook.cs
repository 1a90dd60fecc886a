// Replacement for the unavailable Gma.System.MouseKeyHook library: application-wide mouse moves from a message filter.
using System;
using System.Windows.Forms;

namespace Gma.System.MouseKeyHook
{
    public interface IKeyboardMouseEvents : IDisposable
    {
        event MouseEventHandler MouseMove;
    }

    public static class Hook
    {
        /// <summary>Events of the current application's windows (on the calling UI thread).</summary>
        public static IKeyboardMouseEvents AppEvents()
        {
            return new AppMouseEvents();
        }

        /// <summary>Raises MouseMove for every WM_MOUSEMOVE the application dispatches; the filter
        /// is installed only while someone listens.</summary>
        private sealed class AppMouseEvents : IKeyboardMouseEvents, IMessageFilter
        {
            private const int WM_MOUSEMOVE = 0x0200;
            private MouseEventHandler mouseMove;

            public event MouseEventHandler MouseMove
            {
                add
                {
                    if (mouseMove == null && value != null)
                    {
                        Application.AddMessageFilter(this);
                    }
                    mouseMove += value;
                }
                remove
                {
                    mouseMove -= value;
                    if (mouseMove == null)
                    {
                        Application.RemoveMessageFilter(this);
                    }
                }
            }

            public bool PreFilterMessage(ref Message m)
            {
                if (m.Msg == WM_MOUSEMOVE)
                {
                    var position = Cursor.Position;
                    mouseMove?.Invoke(this, new MouseEventArgs(Control.MouseButtons, 0, position.X, position.Y, 0));
                }
                return false;
            }

            public void Dispose()
            {
                mouseMove = null;
                Application.RemoveMessageFilter(this);
            }
        }
    }
}
