/*
 * Draws a borderless, topmost menu window that never takes focus and paints its own rows. The
 * static Show closes any earlier menu, builds a new one, sizes it in SetItems, fits it into the
 * screen's working area, shows it and starts a timer that closes it on a click outside. Each
 * OnPaint lays the rows out from top to bottom and records the clickable rectangles in _rows,
 * which RowAt uses for hover and click hit tests. Choose either swaps a submenu into the same
 * window or closes the menu and then runs the row's Click action, and OnFormClosed clears Current.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SelectOR
{
    /// <summary>
    /// Hand-drawn floating menu: dark surface, rounded hover highlight, accent check marks,
    /// optional title and submenus shown in place. Sizes scale with the display DPI.
    /// </summary>
    public sealed class OverlayMenu : Form
    {
        /// <summary>
        /// After SetItems this is never null, because a null list becomes an empty one.
        /// </summary>
        private List<Item> _items;
        private String _title;
        /// <summary>
        /// Polls the mouse every 60 ms to detect a click outside the menu.
        /// </summary>
        private readonly Timer _watch;
        /// <summary>
        /// True when any item is checked; a check column is then reserved on every row so the texts
        /// stay aligned.
        /// </summary>
        private bool _checks;

        /// <summary>
        /// Used only in Show to ask for rounded corners; a failure is swallowed there.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        /// <summary>Menu visible at this moment. Only one at a time.</summary>
        public static OverlayMenu Current { get; private set; }

        // Sizes scaled to the screen DPI.
        private int Pad { get { return Theme.Px(14); } }
        private int RowH { get { return Theme.Px(34); } }
        private int SepH { get { return Theme.Px(11); } }
        private int Edge { get { return Theme.Px(6); } }
        private int CheckW { get { return Theme.Px(26); } }

        /// <summary>
        /// Rebuilt on every paint with only the active rows, so separators, disabled rows and rows
        /// without Click or Then are never hovered or chosen.
        /// </summary>
        private readonly List<(Rectangle rc, int i)> _rows = new List<(Rectangle, int)>();
        /// <summary>
        /// Holds an index into _items, not into _rows; -1 means no row is hovered.
        /// </summary>
        private int _hover = -1;

        private OverlayMenu(String title, List<Item> items)
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Theme.Surface;
            DoubleBuffered = true;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                     ControlStyles.UserPaint, true);
            Font = Theme.Font(9.75f);

            SetItems(title, items);

            // Clicking outside the menu closes it.
            _watch = new Timer
            {
                Interval = 60
            };
            // The window is never activated, so an outside click is found by checking for a
            // pressed button while the cursor is outside Bounds.
            _watch.Tick += (s, e) =>
            {
                // Ignores any tick that arrives after the form has been disposed.
                if (IsDisposed) return;
                if (Control.MouseButtons != MouseButtons.None &&
                    !Bounds.Contains(Cursor.Position)) Close();
            };
        }

        /// <summary>The menu never takes focus from the window below it.</summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x08000000 | 0x00000080 | 0x00000008; // WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TOPMOST
                cp.ClassStyle |= 0x00020000; // CS_DROPSHADOW: system shadow
                return cp;
            }
        }

        /// <summary>
        /// Shows the menu at a screen point. 'title' = header line above the items,
        /// or null/empty for none.
        /// </summary>
        public static OverlayMenu Show(Point screen, String title, List<Item> items)
        {
            // Any exception from closing the previous menu is swallowed so that the new menu still
            // opens.
            try { Current?.Close(); } catch { }
            var m = new OverlayMenu(title, items);

            // Open at the click position, moved back inside the working area if it sticks out right/bottom.
            Rectangle wa = Screen.FromPoint(screen).WorkingArea;
            // Example: with wa.Right 1920, a menu width of 250 and a click at x 1800, x =
            // min(1800, 1666) = 1666. The Max on the next line then keeps the menu at least 4 px
            // inside the left and top edges.
            int x = Math.Min(screen.X, wa.Right - m.Width - 4);
            int y = Math.Min(screen.Y, wa.Bottom - m.Height - 4);
            m.Location = new Point(Math.Max(wa.Left + 4, x), Math.Max(wa.Top + 4, y));
            m.Show();

            try
            {
                int dark = 2; // DWMWA_WINDOW_CORNER_PREFERENCE = DWMWCP_ROUND
                DwmSetWindowAttribute(m.Handle, 33, ref dark, 4);
            }
            catch { }

            // Current is set only after the window is shown, so it always names the visible menu.
            m._watch.Start();
            Current = m;
            return m;
        }

        private void SetItems(String title, List<Item> items)
        {
            _title = title;
            _items = items ?? new List<Item>();
            _hover = -1;
            // This is computed before measuring, because the width adds CheckW when any row is
            // checked.
            _checks = _items.Exists(i => i.Checked);
            using (var g = CreateGraphics())
            using (var f2 = Theme.Font(8.6f, FontStyle.Bold))
            {
                // width: widest text + margin on both sides.
                int w = Theme.Px(190);
                // Example at 100 % scale: a 200 px text gives 200 + 2·14 + 2·6 = 240, or 266 with
                // the check column. This beats the 190 px minimum.
                if (!String.IsNullOrEmpty(_title))
                    w = Math.Max(w, TextRenderer.MeasureText(g, _title, f2).Width + 2 * Pad + 2 * Edge);
                foreach (var it in _items)
                {
                    if (it.Separator || it.Text == null) continue;
                    w = Math.Max(w, TextRenderer.MeasureText(g, it.Text, Font).Width + 2 * Pad + 2 * Edge
                                    + (_checks ? CheckW : 0));
                }
                // Example: a title, three rows and one separator give 12 + 28 + 11 + 3·34 + 11 =
                // 164 px. This walk must match the one in OnPaint.
                int h = 2 * Edge + (String.IsNullOrEmpty(_title) ? 0 : Theme.Px(28) + SepH);
                foreach (var it in _items) h += it.Separator ? SepH : RowH;
                Size = new Size(w, h);
                // Repaints so that _rows is rebuilt for the new items.
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var bg = new SolidBrush(Theme.Surface))
                g.FillRectangle(bg, ClientRectangle);
            using (var bd = new Pen(Color.FromArgb(60, 255, 255, 255)))
                g.DrawRectangle(bd, 0, 0, Width - 1, Height - 1);

            // y advances exactly as the height sum in SetItems does, so the last row ends at
            // Height − Edge.
            _rows.Clear();
            int y = Edge;
            Pen sep = new Pen(Color.FromArgb(60, 255, 255, 255), 1);
            try
            {
                // title line with a separator below it.
                if (!String.IsNullOrEmpty(_title))
                {
                    using (var f2 = Theme.Font(8.6f, FontStyle.Bold))
                    {
                        ColorText.Text(g, _title, f2,
                            new Rectangle(Edge + Pad, y, Width - 2 * (Edge + Pad), Theme.Px(28)),
                            Theme.Subtle, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                    }
                    y += Theme.Px(28);
                    g.DrawLine(sep, Edge + Pad, y + SepH / 2, Width - Edge - Pad, y + SepH / 2);
                    y += SepH;
                }

                for (int i = 0; i < _items.Count; i++)
                {
                    Item it = _items[i];
                    if (it.Separator)
                    {
                        g.DrawLine(sep, Edge + Pad, y + SepH / 2, Width - Edge - Pad, y + SepH / 2);
                        y += SepH;
                        continue;
                    }
                    Rectangle rc = new Rectangle(Edge, y, Width - 2 * Edge, RowH);
                    // A row is active only if it is enabled and has either an action or a submenu;
                    // only active rows get the hover fill and go into _rows.
                    bool act = it.Enabled && (it.Click != null || it.Then != null);
                    if (act && _hover == i)
                        using (var path = Theme.Round(rc, Theme.Px(7)))
                        using (var b = new SolidBrush(Color.FromArgb(50, 255, 255, 255)))
                            g.FillPath(b, path);

                    int textLeft = Edge + Pad;
                    // The column is reserved for unchecked rows too, so all texts start at the
                    // same x.
                    if (_checks)
                    {
                        if (it.Checked)
                            using (var p = new Pen(Theme.AccentHi, Theme.Px(2)) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round, LineJoin = System.Drawing.Drawing2D.LineJoin.Round })
                            {
                                // Draws a two-segment tick that starts at the left of the check
                                // column and is centred vertically on the row.
                                int cx = textLeft + Theme.Px(2), cy = y + RowH / 2;
                                g.DrawLines(p, new[] {
                                    new Point(cx, cy), new Point(cx + Theme.Px(4), cy + Theme.Px(4)), new Point(cx + Theme.Px(11), cy - Theme.Px(4))
                                });
                            }
                        textLeft += CheckW;
                    }
                    // Disabled rows always use the subtle color; otherwise the item's color is
                    // used, or the theme text color when it is Empty.
                    Color color = !it.Enabled ? Theme.Subtle : (it.Color.IsEmpty ? Theme.Text : it.Color);
                    ColorText.Text(g, it.Text ?? "", Font,
                        new Rectangle(textLeft, y, Width - textLeft - Edge - Pad, RowH),
                        color, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                    if (act) _rows.Add((rc, i));
                    y += RowH;
                }
            }
            finally { sep.Dispose(); }
        }

        private int RowAt(Point p)
        {
            // Returns the first rectangle that contains the point; rows never overlap, so at most
            // one can match.
            foreach (var (rc, i) in _rows) if (rc.Contains(p)) return i;
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int i = RowAt(e.Location);
            // Repaints only when the hovered row changes, not on every mouse move.
            if (i != _hover) { _hover = i; Invalidate(); }
            Cursor = i >= 0 ? Cursors.Hand : Cursors.Default;
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            if (_hover != -1) { _hover = -1; Invalidate(); }
            base.OnMouseLeave(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Only a left-button release chooses a row; the other buttons are ignored.
            if (e.Button != MouseButtons.Left) return;
            int i = RowAt(e.Location);
            if (i < 0) return;
            Choose(i);
        }

        /// <summary>Activates a row and closes. A row with a submenu shows it in place instead.</summary>
        public void Choose(int i)
        {
            // Choose is public, so an index out of range or a disabled row is simply ignored.
            if (i < 0 || i >= _items.Count) return;
            Item it = _items[i];
            if (!it.Enabled) return;
            // The window stays open and Current is unchanged. SetItems resizes the window, and the
            // old top-left corner is moved back only if the new size sticks out right or bottom.
            if (it.Then != null)
            {
                // The submenu replaces the items in the same window, kept inside the working area.
                Point sp = Location;
                SetItems(it.ThenTitle, it.Then);
                Rectangle wa = Screen.FromPoint(sp).WorkingArea;
                Location = new Point(Math.Min(sp.X, wa.Right - Width - 4),
                    Math.Min(sp.Y, wa.Bottom - Height - 4));
                return;
            }
            // The menu closes before the action runs, so Current is already cleared and the action
            // may open another menu. Exceptions from the action are swallowed.
            Close();
            try { it.Click?.Invoke(); } catch { }
        }

        /// <summary>
        /// After a submenu is chosen, this returns the submenu's items.
        /// </summary>
        public IReadOnlyList<Item> Items { get { return _items; } }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Stopping the timer first keeps ticks from reaching a closing form.
            _watch.Stop();
            _watch.Dispose();
            // Current is cleared only if it still points to this menu, so closing an older menu
            // never clears a newer one.
            if (ReferenceEquals(Current, this)) Current = null;
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Plain data for one row. A separator ignores every other field, and Then takes priority
        /// over Click in Choose.
        /// </summary>
        public sealed class Item
        {
            public String Text;
            public bool Checked;
            public bool Separator;
            public Action Click;
            public List<Item> Then;      // submenu shown in place of these items
            public String ThenTitle;    // submenu title
            public static Item Sep() { return new Item { Separator = true }; }
            public Color Color = Color.Empty;   // custom text color (Empty = theme text color)
            public bool Enabled = true; // disabled rows are greyed and inert
        }
    }
}
