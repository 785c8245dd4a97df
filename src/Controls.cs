/*
 * Themed Windows Forms controls that paint over parts the system draws itself: a list view header,
 * numeric spin buttons, a combo box face and a rich text box's vertical scroll bar.
 * NativeThemeSurface subclasses a native child window and, after the default window procedure has
 * painted, hands a Graphics to a render delegate owned by a control. The combo box and rich text
 * box instead override their own WndProc and paint after the base call. Each control keeps a
 * Palette set through Colors or SetTheme, and its painting returns early while that palette is
 * null. FloatingForm is a small borderless topmost strip whose buttons and clicks call back into
 * MainForm.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SyviZo
{
    /// <summary>
    /// Holds one subclassed native window at a time. For WM_PAINT and WM_PRINTCLIENT it runs the
    /// default handling first and then calls the render delegate, so the delegate's drawing lands
    /// on top of the window's own. Owners attach it once their handle exists and release it when
    /// their handle is destroyed.
    /// </summary>
    internal sealed class NativeThemeSurface : NativeWindow
    {
        /// <summary>
        /// Four ints in RECT order, filled by the user32 calls through ref or out; Bounds turns
        /// (10, 5, 110, 25) into a Rectangle 100 wide and 20 tall.
        /// </summary>
        internal struct Rect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
            public Rectangle Bounds { get { return Rectangle.FromLTRB(Left, Top, Right, Bottom); } }
        }
        /// <summary>
        /// Render delegate from the owning control; it gets the subclassed handle so it can query
        /// that window's own rectangles.
        /// </summary>
        private readonly Action<Graphics, IntPtr> paint;
        /// <summary>
        /// SendMessageW with pointer-sized parameters, used here to ask the list view for its
        /// header handle.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessageW", ExactSpelling = true)]
        internal static extern IntPtr Send(IntPtr handle, int message, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// Same entry point, but lParam points at a Rect that the target window fills in, as
        /// HDM_GETITEMRECT requires.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessageW", ExactSpelling = true)]
        internal static extern IntPtr SendRect(IntPtr handle, int message, IntPtr wParam, ref Rect rectangle);
        [DllImport("user32.dll")]
        internal static extern bool GetClientRect(IntPtr handle, out Rect rectangle);
        /// <summary>
        /// Called with a null rectangle to invalidate the whole client area, and with erase false
        /// so the background is not erased first.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool InvalidateRect(IntPtr handle, IntPtr rectangle, bool erase);

        internal NativeThemeSurface(Action<Graphics, IntPtr> render) { paint = render; }
        /// <summary>
        /// Only acts on Windows NT platforms. Re-attaching the current handle does nothing, a
        /// different handle first drops the old subclass, and IntPtr.Zero just leaves the surface
        /// detached.
        /// </summary>
        internal void Attach(IntPtr handle)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT || Handle == handle) return;
            if (Handle != IntPtr.Zero) ReleaseHandle();
            if (handle != IntPtr.Zero) AssignHandle(handle);
        }
        /// <summary>
        /// Does nothing while detached; otherwise queues a repaint of the whole client area.
        /// </summary>
        internal void Refresh() { if (Handle != IntPtr.Zero) InvalidateRect(Handle, IntPtr.Zero, false); }
        /// <summary>
        /// The message number and WParam are read before the default procedure runs, and the custom
        /// drawing follows it.
        /// </summary>
        protected override void WndProc(ref Message message)
        {
            var type = message.Msg;
            var param = message.WParam;
            base.WndProc(ref message);
            // Once default processing has detached the window, as NativeWindow does when the
            // window is destroyed, nothing is drawn.
            if (Handle == IntPtr.Zero) return;
            if (type == 15) // WM_PAINT: subject window draws its entire client area.
            {
                // The delegate repaints the entire client area through a Graphics on the window
                // handle, covering what the system just drew.
                using (var graphics = Graphics.FromHwnd(Handle)) paint(graphics, Handle);
            }
            else if (type == 792 && param != IntPtr.Zero) // WM_PRINTCLIENT
            {
                // WM_PRINTCLIENT carries the target device context in WParam, so the drawing goes
                // there rather than to the screen.
                using (var graphics = Graphics.FromHdc(param)) paint(graphics, Handle);
            }
        }
    }

    /* Subclasses the native header of the list view and paints it,
     * including every column caption, in the palette colours. */
    public sealed class ThemedListView : ListView
    {
        /// <summary>
        /// While null, PaintHeader returns at once and the header keeps the system look.
        /// </summary>
        private Palette colors;
        private readonly NativeThemeSurface header;
        public Palette Colors
        {
            get { return colors; }
            // A new palette repaints both the subclassed header and the list itself.
            set { colors = value; if (header != null) header.Refresh(); Invalidate(); }
        }
        public ThemedListView()
        {
            // The surface exists before any handle; the header is attached in OnHandleCreated and
            // again whenever the handle is recreated.
            header = new NativeThemeSurface(PaintHeader);
            BorderStyle = BorderStyle.FixedSingle;
        }
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // LVM_GETHEADER returns the header child's handle; Attach drops any header from an
            // earlier handle.
            if (header != null && Environment.OSVersion.Platform == PlatformID.Win32NT)
                header.Attach(NativeThemeSurface.Send(Handle, 0x101F, IntPtr.Zero, IntPtr.Zero)); // LVM_GETHEADER
        }
        protected override void OnHandleDestroyed(EventArgs e)
        {
            // The subclass is removed before the base handling destroys the windows.
            if (header != null && header.Handle != IntPtr.Zero) header.ReleaseHandle();
            base.OnHandleDestroyed(e);
        }
        /// <summary>
        /// A width change moves the header items, so the whole header is redrawn.
        /// </summary>
        protected override void OnColumnWidthChanged(ColumnWidthChangedEventArgs e) { base.OnColumnWidthChanged(e); if (header != null) header.Refresh(); }
        protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); if (header != null) header.Refresh(); }
        /// <summary>
        /// Fills the header client area with the Header colour, then for each column asks the
        /// header for item i's rectangle, outlines it in the Line colour and draws Columns[i]'s
        /// caption inset 6 pixels on each side. An item 100 by 24 gives a caption box 88 wide.
        /// </summary>
        private void PaintHeader(Graphics graphics, IntPtr handle)
        {
            if (colors == null) return;
            NativeThemeSurface.Rect bounds;
            if (!NativeThemeSurface.GetClientRect(handle, out bounds)) return;
            using (Brush fill = new SolidBrush(colors.Header)) graphics.FillRectangle(fill, bounds.Bounds);
            using (Pen pen = new Pen(colors.Line))
            {
                for (int i = 0; i < Columns.Count; i++)
                {
                    NativeThemeSurface.Rect rectangle = new NativeThemeSurface.Rect();
                    // A zero result means the header gave no rectangle for that index, and the
                    // column is skipped.
                    if (NativeThemeSurface.SendRect(handle, 0x1207, new IntPtr(i), ref rectangle) == IntPtr.Zero) continue; // HDM_GETITEMRECT
                    Rectangle box = rectangle.Bounds;
                    // One is taken off width and height because DrawRectangle includes the right
                    // and bottom edge pixels; Max keeps empty items from going negative.
                    graphics.DrawRectangle(pen, box.X, box.Y, Math.Max(0, box.Width - 1), Math.Max(0, box.Height - 1));
                    box.Inflate(-6, 0);
                    // Items 12 pixels wide or less keep only their outline.
                    if (box.Width <= 0 || box.Height <= 0) continue;
                    // Right and Center map to their flags; any other alignment draws left.
                    TextFormatFlags alignment = Columns[i].TextAlign == HorizontalAlignment.Right ? TextFormatFlags.Right : Columns[i].TextAlign == HorizontalAlignment.Center ? TextFormatFlags.HorizontalCenter : TextFormatFlags.Left;
                    TextRenderer.DrawText(graphics, Columns[i].Text, Font, box, colors.Text,
                        alignment | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                }
            }
        }
    }

    /// <summary>
    /// NumericUpDown that shows its value padded to two digits and paints its spin buttons in
    /// palette colours.
    /// </summary>
    public sealed class TwoDigitUpDown : NumericUpDown
    {
        private Palette colors;
        private readonly NativeThemeSurface arrows;
        public Palette Colors { get { return colors; } set { colors = value; if (arrows != null) arrows.Refresh(); Invalidate(); } }
        public TwoDigitUpDown()
        {
            // The surface is attached to the spin button child once the control's handle exists.
            arrows = new NativeThemeSurface(PaintArrows);
            BorderStyle = BorderStyle.FixedSingle;
        }
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (arrows == null) return;
            // Every child that is not the TextBox is attached in turn; the surface holds one
            // handle, so the last such child stays attached.
            foreach (Control control in Controls)
                if (!(control is TextBox)) arrows.Attach(control.Handle); // native spin buttons
        }
        protected override void OnHandleDestroyed(EventArgs e) { if (arrows != null && arrows.Handle != IntPtr.Zero) arrows.ReleaseHandle(); base.OnHandleDestroyed(e); }
        /// <summary>
        /// Enabled decides between the Text and Muted arrow colours, so the buttons are redrawn.
        /// </summary>
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); if (arrows != null) arrows.Refresh(); }
        /// <summary>
        /// The "00" format pads and rounds: 7 becomes "07", 7.6 becomes "08", 123 stays "123". The
        /// invariant culture keeps the digits the same on every locale.
        /// </summary>
        protected override void UpdateEditText() { Text = Value.ToString("00", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Fills the button window, outlines it and splits it at half height, then centres an up
        /// triangle in the top half and a down triangle in the bottom half. For 17 by 40 pixels:
        /// mid 20, center 8, size 3, up 10, down 30, so the up triangle runs from an apex at y 9 to
        /// a base at y 11.
        /// </summary>
        private void PaintArrows(Graphics graphics, IntPtr handle)
        {
            if (colors == null) return;
            NativeThemeSurface.Rect source;
            if (!NativeThemeSurface.GetClientRect(handle, out source)) return;
            Rectangle r = source.Bounds;
            int mid = r.Height / 2, center = r.Width / 2;
            using (Brush fill = new SolidBrush(colors.Header)) graphics.FillRectangle(fill, r);
            using (Pen pen = new Pen(colors.Line))
            {
                graphics.DrawRectangle(pen, 0, 0, Math.Max(0, r.Width - 1), Math.Max(0, r.Height - 1));
                graphics.DrawLine(pen, 0, mid, r.Width, mid);
            }
            int size = Math.Max(2, r.Width / 5), up = mid / 2, down = mid + (r.Height - mid) / 2;
            using (Brush text = new SolidBrush(Enabled ? colors.Text : colors.Muted))
            {
                graphics.FillPolygon(text, new Point[] { new Point(center, up - size / 2), new Point(center - size, up + size / 2), new Point(center + size, up + size / 2) });
                graphics.FillPolygon(text, new Point[] { new Point(center, down + size / 2), new Point(center - size, down - size / 2), new Point(center + size, down - size / 2) });
            }
        }
    }

    /* Native COMBOBOXINFO gives the combo's item and button rectangles.
     * OwnerDraw paints the list items; the closed face is painted after each paint. */
    public sealed class ThemedComboBox : ComboBox
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct ComboBoxInfo { public int Size; public NativeThemeSurface.Rect Item, Button; public uint ButtonState; public IntPtr Combo, Edit, List; }
        [DllImport("user32.dll")]
        private static extern bool GetComboBoxInfo(IntPtr handle, ref ComboBoxInfo info);

        /// <summary>
        /// night is the dark-mode flag; when false, item and face painting fall back to the system.
        /// </summary>
        private Palette colors; private bool night;
        /// <summary>
        /// Dark mode switches to owner drawing so OnDrawItem paints the list; DrawMode is only
        /// assigned when it actually changes.
        /// </summary>
        public void SetTheme(Palette palette, bool dark)
        {
            colors = palette; night = dark;
            DrawMode wanted = dark ? DrawMode.OwnerDrawFixed : DrawMode.Normal;
            if (DrawMode != wanted) DrawMode = wanted;
            Invalidate();
        }
        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            if (!night || colors == null) { base.OnDrawItem(e); return; }
            // Items count as selected only in the drop-down list; the edit portion, flagged
            // ComboBoxEdit, never gets the Header highlight.
            bool selected = (e.State & DrawItemState.Selected) != 0 && (e.State & DrawItemState.ComboBoxEdit) == 0;
            Color background = selected ? colors.Header : colors.Field;
            using (Brush fill = new SolidBrush(background)) e.Graphics.FillRectangle(fill, e.Bounds);
            Rectangle text = e.Bounds; text.Inflate(-2, 0);
            // An index of -1 or out of range, such as an empty edit portion, falls back to the
            // control's Text.
            string value = e.Index >= 0 && e.Index < Items.Count ? GetItemText(Items[e.Index]) : Text;
            if (text.Width > 0) TextRenderer.DrawText(e.Graphics, value, Font, text,
                Enabled ? colors.Text : colors.Muted, TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            if ((e.State & DrawItemState.Focus) != 0) ControlPaint.DrawFocusRectangle(e.Graphics, e.Bounds, colors.Line, background);
        }
        /// <summary>
        /// Opening and closing repaint the face, whose button uses the Line colour while dropped
        /// down and Header otherwise.
        /// </summary>
        protected override void OnDropDown(EventArgs e) { base.OnDropDown(e); Invalidate(); }
        protected override void OnDropDownClosed(EventArgs e) { base.OnDropDownClosed(e); Invalidate(); }
        protected override void WndProc(ref Message message)
        {
            var type = message.Msg;
            var param = message.WParam;
            base.WndProc(ref message);
            // Painting over the face only happens in dark mode with a palette and a live handle on
            // Windows NT; otherwise the system painting stands.
            if (!night || colors == null || !IsHandleCreated || IsDisposed || Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            /* After the combo has painted itself, its closed face is painted over
             * in the palette colours. */
            if (type == 0x0F) using (Graphics graphics = Graphics.FromHwnd(Handle)) PaintField(graphics); // WM_PAINT
            else if (type == 0x0318 && param != IntPtr.Zero) using (Graphics graphics = Graphics.FromHdc(param)) PaintField(graphics); // WM_PRINTCLIENT
        }

        /// <summary>
        /// Fills the client area with the Field colour, paints the button from COMBOBOXINFO, draws
        /// the border and a separator at the button's left edge, then the text and a down arrow.
        /// The text sits in the item rectangle inset 2 pixels and is clipped to the span between
        /// the left border and 1 pixel left of the button.
        /// </summary>
        private void PaintField(Graphics graphics)
        {
            // COMBOBOXINFO must carry its own size before the call.
            ComboBoxInfo info = new ComboBoxInfo { Size = Marshal.SizeOf(typeof(ComboBoxInfo)) };
            if (!GetComboBoxInfo(Handle, ref info) || ClientSize.Width < 2 || ClientSize.Height < 2) return;
            // The button rectangle is clipped to the client area so no fill spills outside it.
            Rectangle button = Rectangle.Intersect(info.Button.Bounds, ClientRectangle);
            graphics.SetClip(ClientRectangle);
            using (Brush field = new SolidBrush(colors.Field)) graphics.FillRectangle(field, ClientRectangle);
            using (Brush face = new SolidBrush(DroppedDown ? colors.Line : colors.Header)) graphics.FillRectangle(face, button);
            using (Pen pen = new Pen(colors.Line))
            {
                graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
                if (button.Width > 0) graphics.DrawLine(pen, button.Left, button.Top, button.Left, button.Bottom);
            }
            Rectangle textBox = info.Item.Bounds; textBox.Inflate(-2, 0);
            // Max(1, ...) keeps the right bound from falling left of the left bound; when it
            // reaches 1 the box has no width and the text is skipped.
            textBox = Rectangle.Intersect(textBox, Rectangle.FromLTRB(1, 1, Math.Max(1, button.Left - 1), ClientSize.Height - 1));
            if (textBox.Width > 0 && textBox.Height > 0)
            {
                TextRenderer.DrawText(graphics, Text, Font, textBox,
                    Enabled ? colors.Text : colors.Muted,
                    TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(graphics, textBox, colors.Line, colors.Field);
            }
            if (button.Width > 0 && button.Height > 0)
            {
                // For a button 17 wide the arrow spans cx - 3 to cx + 3 with its point below
                // centre; size is never below 2.
                int cx = button.Left + button.Width / 2, cy = button.Top + button.Height / 2, size = Math.Max(2, button.Width / 5);
                using (Brush arrow = new SolidBrush(Enabled ? colors.Text : colors.Muted))
                graphics.FillPolygon(arrow, new Point[] { new Point(cx - size, cy - size / 2), new Point(cx + size, cy - size / 2), new Point(cx, cy + size / 2) });
            }
        }
    }

    /// <summary>
    /// RichTextBox whose vertical scroll bar is painted in palette colours in dark mode, drawn
    /// through the window device context after the system has drawn the frame.
    /// </summary>
    public sealed class ThemedRichTextBox : RichTextBox
    {
        /// <summary>
        /// Mirrors SCROLLBARINFO; State holds six entries in the order bar, top arrow, page up,
        /// thumb, page down, bottom arrow, and is allocated before each call for the fixed-size
        /// marshalling.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ScrollBarInfo { public int Size; public NativeThemeSurface.Rect Bar; public int ArrowSize, ThumbTop, ThumbBottom, Reserved; [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)] public uint[] State; }
        [DllImport("user32.dll")]
        private static extern bool GetScrollBarInfo(IntPtr handle, int objectId, ref ScrollBarInfo info);
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr handle, out NativeThemeSurface.Rect rectangle);
        [DllImport("user32.dll")]
        private static extern IntPtr GetWindowDC(IntPtr handle);
        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr handle, IntPtr device);
        [DllImport("user32.dll")]
        private static extern bool RedrawWindow(IntPtr handle, IntPtr rectangle, IntPtr region, uint flags);

        /// <summary>
        /// painting blocks re-entry while a paint of the bar is already in progress.
        /// </summary>
        private Palette colors; private bool night; private bool painting;
        public void SetTheme(Palette palette, bool dark)
        {
            colors = palette; night = dark;
            // Invalidating both client and frame makes the system redraw the scroll bar, which
            // then goes through PaintScrollBar in the new colours, or stays with the system look
            // when dark is false.
            if (IsHandleCreated && Environment.OSVersion.Platform == PlatformID.Win32NT)
                RedrawWindow(Handle, IntPtr.Zero, IntPtr.Zero, 0x0001 | 0x0400); // RDW_INVALIDATE | RDW_FRAME
        }
        protected override void WndProc(ref Message message)
        {
            var type = message.Msg;
            base.WndProc(ref message);
            /* Frame, paint, scroll, wheel, size, non-client mouse and theme
             * messages repaint the vertical scroll bar through GetWindowDC. */
            if (type == 0x0085 || type == 0x000F || type == 0x0115 || type == 0x020A || type == 0x0005 || type == 0x00A0 || type == 0x00A1 || type == 0x00A2 || type == 0x031A) PaintScrollBar();
        }
        /// <summary>
        /// Reads the vertical bar's layout, then fills it with the Field colour, paints the arrow
        /// boxes in Header, the thumb in Line, outlines and separates the parts, and draws both
        /// arrows.
        /// </summary>
        private void PaintScrollBar()
        {
            if (!night || colors == null || painting || !IsHandleCreated || IsDisposed || Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            ScrollBarInfo info = new ScrollBarInfo { Size = Marshal.SizeOf(typeof(ScrollBarInfo)), State = new uint[6] };
            NativeThemeSurface.Rect window;
            // Painting is skipped when the bar is invisible or offscreen, or when the window
            // rectangle cannot be read.
            if (!GetScrollBarInfo(Handle, -5, ref info) || (info.State[0] & (0x8000 | 0x10000)) != 0 || !GetWindowRect(Handle, out window)) return; // invisible/offscreen
            // The bar rectangle arrives in screen coordinates; shifting it by the window's
            // top-left corner gives window DC coordinates, so a bar at screen x 480 in a window at
            // x 200 is drawn at x 280.
            Rectangle bar = info.Bar.Bounds;
            bar.Offset(-window.Left, -window.Top);
            if (bar.Width <= 0 || bar.Height <= 0) return;
            IntPtr device = GetWindowDC(Handle); if (device == IntPtr.Zero) return;
            painting = true;
            // The device context is always released and the re-entry flag cleared, even if drawing
            // throws.
            try
            {
                using (Graphics graphics = Graphics.FromHdc(device))
                {
                    graphics.SetClip(bar);
                    // Arrow boxes are at least 1 and at most half the bar tall; a 17-pixel arrow
                    // in a 30-pixel bar shrinks to 15.
                    int arrow = Math.Min(bar.Height / 2, Math.Max(1, info.ArrowSize));
                    Rectangle topBox = new Rectangle(bar.Left, bar.Top, bar.Width, arrow);
                    Rectangle bottomBox = new Rectangle(bar.Left, bar.Bottom - arrow, bar.Width, arrow);
                    using (Brush field = new SolidBrush(colors.Field)) graphics.FillRectangle(field, bar);
                    using (Brush control = new SolidBrush(colors.Header))
                    {
                        graphics.FillRectangle(control, topBox); graphics.FillRectangle(control, bottomBox);
                    }
                    // ThumbTop and ThumbBottom are offsets from the bar's top; both are clamped
                    // between the arrow boxes and bottom never rises above top. With bar top 2,
                    // arrow 17 and ThumbTop 17, the thumb starts at 19.
                    int top = Math.Max(bar.Top + arrow, Math.Min(bar.Bottom - arrow, bar.Top + info.ThumbTop));
                    int bottom = Math.Max(top, Math.Min(bar.Bottom - arrow, bar.Top + info.ThumbBottom));
                    // The thumb is inset 2 pixels from each side, and is never narrower than 1.
                    Rectangle thumb = new Rectangle(bar.Left + 2, top, Math.Max(1, bar.Width - 4), bottom - top);
                    // The thumb is left unfilled when State[3], the thumb entry, is invisible or
                    // unavailable.
                    if (thumb.Height > 0 && (info.State[3] & (0x8000 | 0x00000001)) == 0)
                    using (Brush line = new SolidBrush(colors.Line)) graphics.FillRectangle(line, thumb);
                    using (Pen pen = new Pen(colors.Line))
                    {
                        graphics.DrawRectangle(pen, bar.Left, bar.Top, bar.Width - 1, bar.Height - 1);
                        graphics.DrawLine(pen, bar.Left, topBox.Bottom, bar.Right, topBox.Bottom);
                        graphics.DrawLine(pen, bar.Left, bottomBox.Top, bar.Right, bottomBox.Top);
                    }
                    // State[1] and State[5] are the two arrow entries; bit 1 marks an arrow
                    // unavailable, and it is drawn in Muted.
                    DrawArrow(graphics, topBox, true, (info.State[1] & 1) != 0);
                    DrawArrow(graphics, bottomBox, false, (info.State[5] & 1) != 0);
                }
            }
            finally { painting = false; ReleaseDC(Handle, device); }
        }
        /// <summary>
        /// direction flips the triangle: for a 17 by 17 box at the origin, an up arrow has its apex
        /// at (8, 7) and its base at y 9, and a down arrow mirrors that.
        /// </summary>
        private void DrawArrow(Graphics graphics, Rectangle box, bool up, bool disabled)
        {
            int cx = box.Left + box.Width / 2, cy = box.Top + box.Height / 2;
            int size = Math.Max(2, box.Width / 5), direction = up ? -1 : 1;
            using (Brush text = new SolidBrush(disabled ? colors.Muted : colors.Text))
                graphics.FillPolygon(text, new Point[] { new Point(cx, cy + direction * size / 2), new Point(cx - size, cy - direction * size / 2), new Point(cx + size, cy - direction * size / 2) });
        }
    }

    /// <summary>
    /// Borderless, topmost strip outside the taskbar that shows a time string with logo, restore
    /// and close buttons, all calling back into MainForm, and that can be dragged by its background
    /// or its label.
    /// </summary>
    public sealed class FloatingForm : Form
    {
        private readonly MainForm owner;
        private readonly PictureBox logo;
        private readonly Label time;
        private readonly SymbolButton restore, close;
        private bool dragging;
        private Point offset;
        /// <summary>
        /// Until set to true, any close of this form is cancelled and the owner is closed instead.
        /// </summary>
        public bool ClosingWithOwner;
        public FloatingForm(MainForm main)
        {
            owner = main;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            AutoScaleDimensions = new SizeF(96F, 96F);
            // The fixed pixel layout below is written at 96 DPI and scaled to the screen's DPI.
            AutoScaleMode = AutoScaleMode.Dpi;
            // 320 by 34 fits the row: logo at 4 to 52, time at 58 to 248, restore at 254 to 282,
            // close at 286 to 314.
            ClientSize = new Size(320, 34);
            StartPosition = FormStartPosition.Manual;
            logo = new PictureBox();
            time = new Label();
            restore = new SymbolButton("restore");
            close = new SymbolButton("close");
            logo.SetBounds(4, 4, 48, 24);
            logo.SizeMode = PictureBoxSizeMode.Zoom;
            logo.Cursor = Cursors.Hand;
            logo.Click += delegate { owner.OpenWebsite(); };
            time.SetBounds(58, 2, 190, 30);
            time.Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 14F, FontStyle.Regular);
            time.TextAlign = ContentAlignment.MiddleCenter;
            restore.SetBounds(254, 3, 28, 28);
            close.SetBounds(286, 3, 28, 28);
            Controls.AddRange(new Control[] { logo, time, restore, close });
            restore.Click += delegate { owner.RestoreMain(); };
            close.Click += delegate { owner.Close(); };
            time.DoubleClick += delegate { owner.RestoreMain(); };
            foreach (Control control in new Control[] { this, time })
            {
                control.Cursor = Cursors.SizeAll;
                // offset is where the press landed in form client coordinates, and moves place the
                // form so that point stays under the cursor: a press at (30, 10) with the cursor
                // at screen (530, 410) puts the form at (500, 400). Capturing the sender keeps
                // move events coming when the cursor leaves it.
                control.MouseDown += delegate(object sender, MouseEventArgs e) { if (e.Button != MouseButtons.Left) return; dragging = true; offset = PointToClient(Cursor.Position); ((Control)sender).Capture = true; };
                control.MouseMove += delegate { if (dragging) Location = new Point(Cursor.Position.X - offset.X, Cursor.Position.Y - offset.Y); };
                control.MouseUp += delegate(object sender, MouseEventArgs e) { dragging = false; ((Control)sender).Capture = false; };
            }
            main.Hints.SetToolTip(logo, "Open timetools.example");
            main.Hints.SetToolTip(restore, "Restore full window");
            main.Hints.SetToolTip(close, "Close app");
            main.Hints.SetToolTip(time, "Drag to move; double-click to restore");
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                // BeginInvoke defers the owner's Close until this closing event has returned.
                if (!ClosingWithOwner) { e.Cancel = true; owner.BeginInvoke(new Action(owner.Close)); }
            };
        }
        /// <summary>
        /// Showing the strip leaves focus with whichever window is active.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }
        /// <summary>
        /// Applies the palette to the form, label, logo and both buttons; the time text is only
        /// assigned when it differs, while the image is assigned on every call.
        /// </summary>
        public void UpdateView(string value, Palette p, Bitmap image, Color digits)
        {
            BackColor = p.Panel; time.BackColor = p.Panel; time.ForeColor = digits;
            if (time.Text != value) time.Text = value;
            logo.BackColor = p.Panel; logo.Image = image;
            restore.BackColor = close.BackColor = p.Panel; restore.Colors = close.Colors = p;
            restore.Invalidate(); close.Invalidate();
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The 1-pixel border takes the owner's current Line colour, not the palette last
            // passed to UpdateView.
            using (Pen line = new Pen(owner.Colors.Line)) e.Graphics.DrawRectangle(line, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }
    }
}
