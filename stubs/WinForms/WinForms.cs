// Replacement for the unavailable WinForms library: a flat tool strip renderer, a grid view and a clipboard wrapper.
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace WinForms
{
    /// <summary>A tool strip look without gradients or borders.</summary>
    public class FlatToolStripRenderer : ToolStripProfessionalRenderer
    {
        public static readonly FlatToolStripRenderer Instance = new FlatToolStripRenderer();

        public FlatToolStripRenderer()
        {
            RoundedEdges = false;
        }

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using (var brush = new SolidBrush(e.BackColor))
            {
                e.Graphics.FillRectangle(brush, e.AffectedBounds);
            }
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
        }
    }

    /// <summary>A double-buffered data grid view.</summary>
    public class GridView : DataGridView
    {
        public GridView()
        {
            DoubleBuffered = true;
        }
    }
}

namespace WinForms.WindowsFuckupsWorkarounds
{
    /// <summary>Clipboard access that retries while another process holds the clipboard, and never throws.</summary>
    public static class Clipboard
    {
        private const int Attempts = 5;

        public static void TrySetText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            for (var i = 0; i < Attempts; i++)
            {
                try
                {
                    System.Windows.Forms.Clipboard.SetText(text);
                    return;
                }
                catch (ExternalException)
                {
                    Thread.Sleep(20);
                }
            }
        }

        /// <summary>The clipboard text, or null when it cannot be read.</summary>
        public static string TryGetText()
        {
            for (var i = 0; i < Attempts; i++)
            {
                try
                {
                    return System.Windows.Forms.Clipboard.GetText();
                }
                catch (ExternalException)
                {
                    Thread.Sleep(20);
                }
            }
            return null;
        }
    }
}
