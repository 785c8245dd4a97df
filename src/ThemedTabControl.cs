/*
 * A tab control that paints its tab headers and the area around its page in the colors of a
 * Palette. Setting Colors to null keeps native drawing. Any other value switches to owner drawing,
 * so headers come through OnDrawItem. After the base control handles WM_PAINT or WM_PRINTCLIENT,
 * DrawFrame paints over the surround, the border and every header.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SyviZo
{
    public sealed class ThemedTabControl : TabControl
    {
        private Palette colors;

        public Palette Colors
        {
            get { return colors; }
            set
            {
                colors = value;
                // Owner drawing must be on for OnDrawItem to be raised at all.
                DrawMode = value == null ? TabDrawMode.Normal : TabDrawMode.OwnerDrawFixed;
                Invalidate();
            }
        }

        public ThemedTabControl()
        {
            DrawMode = TabDrawMode.Normal;
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            DrawHeader(e.Graphics, e.Index);
        }

        protected override void OnSelectedIndexChanged(System.EventArgs e)
        {
            base.OnSelectedIndexChanged(e);
            // A new selection changes which header uses Panel and Accent, so the whole control is
            // repainted.
            Invalidate();
        }

        private void DrawHeader(Graphics graphics, int index)
        {
            // DrawFrame passes SelectedIndex, which is -1 when no tab is selected; this guard
            // skips that case.
            if (colors == null || index < 0 || index >= TabCount) return;

            Rectangle tab = GetTabRect(index);
            bool selected = index == SelectedIndex;
            using (Brush fill = new SolidBrush(selected ? colors.Panel : colors.Background)) graphics.FillRectangle(fill, tab);
            // DrawRectangle spans one pixel more than its size, so subtracting one keeps the
            // border inside the tab; Max(0) avoids negative sizes.
            using (Pen line = new Pen(colors.Line)) graphics.DrawRectangle(line, tab.X, tab.Y,
                System.Math.Max(0, tab.Width - 1), System.Math.Max(0, tab.Height - 1));
            TextRenderer.DrawText(graphics, TabPages[index].Text, Font, tab,
                selected ? colors.Accent : colors.Text,
                TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);

            if (selected && Focused && ShowFocusCues)
            {
                Rectangle focus = tab;
                focus.Inflate(-3, -3);
                ControlPaint.DrawFocusRectangle(graphics, focus, colors.Accent, colors.Panel);
            }
        }

        private void DrawFrame(Graphics graphics)
        {
            if (colors == null || TabCount == 0) return;

            // Clips the page area to the visible client area.
            Rectangle display = Rectangle.Intersect(DisplayRectangle, ClientRectangle);
            if (display.Width <= 0 || display.Height <= 0) return;

            using (Brush backdrop = new SolidBrush(colors.Background))
            {
                // Four strips cover everything outside the page area: above, left, right and
                // below. For example, a 200x100 client with a display of (4,24,192,72) gives
                // strips of 200x24, 4x72, 4x72 and 200x4.
                graphics.FillRectangle(backdrop, 0, 0, ClientSize.Width, display.Top);
                graphics.FillRectangle(backdrop, 0, display.Top, display.Left, display.Height);
                graphics.FillRectangle(backdrop, display.Right, display.Top, ClientSize.Width - display.Right, display.Height);
                graphics.FillRectangle(backdrop, 0, display.Bottom, ClientSize.Width, ClientSize.Height - display.Bottom);
            }

            using (Pen line = new Pen(colors.Line))
                graphics.DrawRectangle(line, System.Math.Max(0, display.Left - 1), System.Math.Max(0, display.Top - 1),
                    display.Width + 1, display.Height + 1);

            // The selected header is drawn last so it lies on top of the others.
            for (int i = 0; i < TabCount; i++) if (i != SelectedIndex) DrawHeader(graphics, i);
            DrawHeader(graphics, SelectedIndex);
        }

        protected override void WndProc(ref Message message)
        {
            const int WM_PAINT = 15;
            const int WM_PRINTCLIENT = 0x318;

            // The message id and wParam are read before base.WndProc, which takes the message by
            // ref.
            int messageId = message.Msg;
            System.IntPtr wParam = message.WParam;
            base.WndProc(ref message);

            if (messageId == WM_PAINT && IsHandleCreated && !IsDisposed)
            {
                using (Graphics graphics = Graphics.FromHwnd(Handle)) DrawFrame(graphics);
            }
            else if (messageId == WM_PRINTCLIENT && wParam != System.IntPtr.Zero)
            {
                // For WM_PRINTCLIENT, wParam holds the device context to draw into.
                using (Graphics graphics = Graphics.FromHdc(wParam)) DrawFrame(graphics);
            }
        }
    }
}
