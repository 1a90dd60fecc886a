/*
 * Shows an owner-drawn tooltip for the token highlighted in a TokenEditor, after a delay. Setting
 * Editor subscribes to the editor's highlighted-token and editing properties and to Disabled. Each
 * change cancels the pending show, hides the tooltip and, when allowed, schedules a new show. The
 * scheduled task stores header, text and title, then calls Show. Popup and Draw both lay out from
 * GetTooltipData, so the size given in Popup matches what Draw paints.
 */
using LambdaGUI.Dummy;
using LambdaGUI.Utils;
using System;
using System.Linq;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Utilities;

namespace LambdaGUI.Edition
{
    /// <summary>
    /// Carries the object that help is wanted for. Handled lets a handler mark the request as
    /// served.
    /// </summary>
    public class TokenHelpNeededEventArgs : EventArgs
    {
        public readonly object HelpObject;
        public bool Handled { get; set; }

        public TokenHelpNeededEventArgs(object helpObject)
        {
            HelpObject = helpObject;
        }
    }

    public partial class TokenToolTip : Component
    {
        /// <summary>
        /// Keyed by editor instance; each value holds that editor's subscriptions, so swapping
        /// editors disposes exactly the old set.
        /// </summary>
        private DisposableMap Disposables = new DisposableMap();
        /// <summary>
        /// Kept as a property rather than a plain bool so that subscribing to it in SetEditor makes
        /// toggling Disabled hide any shown or pending tooltip.
        /// </summary>
        private IProperty<bool> DisabledProperty = Property.FromValue(false);

        private Padding Padding;
        private Font NormalFont, BoldFont;
        private Color ForeColor, BlueColor;
        private Brush BackgroundBrush;
        private Pen BorderPen, BluePen;
        private int HeaderMarginTop, HeaderMarginBottom, LineMarginBottom, TitleMarginBottom, LinePaddingRight;

        /// <summary>
        /// The pending delayed show. Every highlight, editing or Disabled change cancels it, so
        /// only the latest highlight can appear.
        /// </summary>
        private ScheduledTask CurrentTask;

        private TokenEditor _Editor;

        public TokenEditor Editor
        {
            get { return _Editor; }
            set { SetEditor(value); }
        }

        private TokenEditorControl _EditorControl;

        public TokenEditorControl EditorControl
        {
            get { return _EditorControl; }
            // Setting the control does not resubscribe. It is read only when the highlight
            // changes, as the tooltip owner and the coordinate target.
            set { _EditorControl = value; }
        }

        public bool Disabled
        {
            get { return DisabledProperty.Value; }
            set { DisabledProperty.Value = value; }
        }

        /// <summary>
        /// Written by the scheduled task just before Show and read by GetTooltipData during Popup
        /// and Draw.
        /// </summary>
        private string Header, Text;

        public TokenToolTip()
        {
            InitializeComponent();

            // OwnerDraw makes the ToolTip raise Draw. The Popup handler supplies the matching
            // size.
            toolTip.OwnerDraw = true;

            toolTip.Popup += ToolTip_Popup;
            toolTip.Draw += ToolTip_Draw;

            Stylize();
            Disposed += TokenToolTip_Disposed;
        }

        /// <summary>
        /// Releases the GDI objects created in Stylize.
        /// </summary>
        private void TokenToolTip_Disposed(object sender, EventArgs e)
        {
            NormalFont.Dispose();
            BoldFont.Dispose();
            BackgroundBrush.Dispose();
            BorderPen.Dispose();
            BluePen.Dispose();
        }

        public TokenToolTip(IContainer container)
           : this()
        {
            container.Add(this);
        }
        private void Stylize()
        {
            Padding = new Padding(6, 2, 1, 4);
            NormalFont = new System.Drawing.Font("Segoe UI", 9.0F);
            BoldFont = new System.Drawing.Font(NormalFont, FontStyle.Bold);
            ForeColor = Color.FromArgb(96, 96, 96);
            BlueColor = Color.FromArgb(99, 140, 213);
            BackgroundBrush = new SolidBrush(Color.White);
            BorderPen = new Pen(ForeColor);
            BluePen = new Pen(BlueColor);

            HeaderMarginTop = 1;
            HeaderMarginBottom = 3;
            LineMarginBottom = 2;
            TitleMarginBottom = 1;
            // With Padding.Left 6 this is 7, so the header rule starts at x 6 and ends 7 pixels
            // short of the right edge.
            LinePaddingRight = Padding.Left + 1;
        }

        /// <summary>
        /// Stacks the parts vertically and returns their positions plus the total size. Example: a
        /// header 15 high, no title and text 15 high give a header at y 3, a rule at y 21, text at
        /// y 23 and a height of 42. The width is the widest part plus 7.
        /// </summary>
        private (Point, string, Rectangle, Point, string, Point, string, Size) GetTooltipData(Control associatedControl)
        {
            string title = toolTip.ToolTipTitle;
            string text = Text;

            var headerSize = !String.IsNullOrEmpty(Header) ? TextRenderer.MeasureText(Header, BoldFont) : new Size();
            var titleSize = !String.IsNullOrEmpty(title) ? TextRenderer.MeasureText(title, BoldFont) : new Size();
            // Text is measured even when header and title are absent, so the body always takes
            // space.
            var textSize = TextRenderer.MeasureText(text, NormalFont);

            var width = MathUtils.Max(titleSize.Width, textSize.Width, headerSize.Width) + Padding.Left + Padding.Right;

            Point headerPos = new Point();
            Rectangle headerLine = new Rectangle();
            Point titlePos = new Point();
            Point textPos = new Point();

            int h = 0;

            h += Padding.Top;

            if (!String.IsNullOrEmpty(Header))
            {
                h += HeaderMarginTop;
                headerPos = new Point(Padding.Left, h);
                h += headerSize.Height;
                h += HeaderMarginBottom;

                // A zero-height rectangle: Draw uses its corners to draw a horizontal line.
                headerLine = new Rectangle(Padding.Left, h, width - (Padding.Left + LinePaddingRight), 0);
                h += LineMarginBottom;
            }

            if (!String.IsNullOrEmpty(title))
            {
                titlePos = new Point(Padding.Left, h);
                h += titleSize.Height;
                h += TitleMarginBottom;
            }

            textPos = new Point(Padding.Left, h);
            h += textSize.Height;
            h += Padding.Bottom;

            return (headerPos, Header, headerLine, titlePos, title, textPos, text, new Size(width, h));
        }

        private void ToolTip_Popup(object sender, PopupEventArgs e)
        {
            // Popup only needs the size; positions are recomputed in Draw.
            var (_, _, _, _, _, _, _, size) = GetTooltipData(e.AssociatedControl);
            e.ToolTipSize = size;
        }

        private void ToolTip_Draw(object sender, DrawToolTipEventArgs e)
        {
            var (headerPos, header, headerLine, titlePos, title, textPos, text, size) = GetTooltipData(e.AssociatedControl);
            e.Graphics.FillRectangle(BackgroundBrush, new Rectangle(new Point(0, 0), size));
            // DrawRectangle paints one pixel past width and height, so the border is shrunk by one
            // to stay inside the tooltip.
            e.Graphics.DrawRectangle(BorderPen, new Rectangle(new Point(0, 0), new Size(size.Width - 1, size.Height - 1)));

            if (!String.IsNullOrEmpty(header))
            {
                TextRenderer.DrawText(e.Graphics, header, BoldFont, headerPos, BlueColor, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                e.Graphics.DrawLine(BluePen, headerLine.Left, headerLine.Top, headerLine.Right, headerLine.Bottom);
            }

            TextRenderer.DrawText(e.Graphics, title, BoldFont, titlePos, ForeColor, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(e.Graphics, text, NormalFont, textPos, ForeColor, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        }

        private void DoDispose()
        {
            Disposables.Dispose();
        }

        private void SetEditor(TokenEditor value)
        {
            // Assigning the same editor again does nothing, which avoids duplicate subscriptions.
            if (_Editor != value)
            {
                if (_Editor != null)
                {
                    // Drops the old editor's subscriptions so its changes no longer drive this
                    // tooltip.
                    Disposables.RemoveAndDispose(_Editor);
                }

                _Editor = value;

                if (_Editor != null)
                {
                    Disposables.Add(_Editor, new DisposableSet(
                        PropertySource.Subscribe(_Editor.HighlightedTokenProperty, (Token token) => SetHighlightedToken(token)),
                        PropertySource.Subscribe(_Editor.EditingProperty, _ => SetHighlightedToken(null)),
                        PropertySource.Subscribe(DisabledProperty, _ => SetHighlightedToken(null))));
                }

                // Clears any tooltip or pending show that belonged to the previous editor.
                SetHighlightedToken(null);
            }
        }

        private void SetHighlightedToken(Token token)
        {
            CurrentTask?.Cancel();
            // Hides first so a tooltip from an earlier token never stays up while the next one
            // waits.
            if (EditorControl != null) toolTip.Hide(EditorControl);
            if (token != null && Editor != null && EditorControl != null && !Disabled)
            {
                // Captured locals let the delayed callback use the editor and control present at
                // scheduling time, even if the properties change later.
                var editor = Editor;
                var editorControl = EditorControl;
                // The delay lets a highlight that moves quickly get cancelled before anything
                // appears.
                CurrentTask = new ScheduledTask(500, () =>
                 {
                     // Any exception in the delayed work is swallowed, so a failure just shows no
                     // tooltip.
                     try
                     {
                         // A token without tooltip info shows nothing.
                         token.GetToolTipInfo().Do(toolTipInfo =>
                         {
                             // Header, text and title are stored before Show because Popup and Draw read
                             // them while the tooltip opens.
                             Header = toolTipInfo.Header;
                             Text = toolTipInfo.Text;
                             toolTip.ToolTipTitle = toolTipInfo.Title;

                             var screenPosition = editor.PointToScreen(editor.GetTokenBottomLeft(token.Range));
                             // Anchors the tooltip 4 pixels below the token's bottom-left corner,
                             // converted from editor to control coordinates through screen space.
                             var controlPosition = editorControl.PointToClient(screenPosition) + new Size(0, 4);

                             // The string passed to Show is not what is painted; Draw renders the
                             // stored Text field. The tooltip stays up for 20000 milliseconds
                             // unless hidden earlier.
                             toolTip.Show(toolTipInfo.Text, editorControl, controlPosition, 20000);
                         });
                     }
                     catch { }
                 });
            }
        }
    }
}
