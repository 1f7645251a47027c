/*
 * Paints and handles mouse input for several owner-drawn controls of the settings dialog: a list
 * of climate image groups with switch boxes, a side-by-side preview of the original and climate
 * images of one group, an admin list of the climate's image inventory, a live view of connected
 * controllers, and the fields of a row list. Each control redraws itself entirely in OnPaint from
 * lists and fields the dialog fills in. Clicks come back as events (Toggled, Picked, ChipClick) or
 * as selection state, so the controls never change the data themselves. ClimaPreview keeps two
 * decoded thumbnails with the paths they came from and reloads only when a path changes.
 * DevicesView asks its owner for each device's live state on every paint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace SelectOR
{
    public sealed partial class SelectorSettingsDialog : Form
    {
        /// <summary>List of the climate's image groups. Each row has a box
        /// that switches the group on and off; a click anywhere on the row
        /// picks the group for the preview, and a click on the box also
        /// switches it while the effect is enabled.</summary>
        private sealed partial class ClimaGroupList : Control
        {
            /// <summary>
            /// Count is the number of images in the group and Changed how many of them are
            /// captioned as different; Bytes is shown formatted beside the count, and On draws the
            /// tick in the box.
            /// </summary>
            public sealed class Row { public string Id, Label; public int Count, Changed; public long Bytes; public bool On; }

            /// <summary>
            /// Rows are painted in list order, each as a rounded background (selected, hovered or
            /// plain), an accent border when selected, the box, the label on the left and a caption
            /// aligned to the right.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                g.Clear(Theme.Bg);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var f = Theme.Font(9.5f, FontStyle.Bold))
                using (var f2 = Theme.Font(8.5f))
                    for (int i = 0; i < Rows.Count; i++)
                    {
                        Rectangle r = RowRect(i);
                        var row = Rows[i];
                        // Selection is matched by Id against Current, so a Current that names no
                        // row leaves every row unhighlighted.
                        bool sel = row.Id == Current;
                        using (GraphicsPath p = Theme.Round(r, 8))
                        using (var b = new SolidBrush(sel ? Color.FromArgb(40, 60, 46)
                            : i == _hover ? Theme.Surface2 : Theme.Surface))
                            g.FillPath(b, p);
                        // The border is inset by one pixel so the 1.4 pen stays inside the row's
                        // filled shape.
                        if (sel) Theme.DrawRoundBorder(g, Rectangle.Inflate(r, -1, -1), 8, Theme.Accent, 1.4f);

                        // The checkbox of the row.
                        Rectangle box = BoxRect(i);
                        // A group with no images is drawn unfilled even when On is set, and the
                        // tick below turns grey, so the stored choice stays visible while it has
                        // no effect; a false Enabled2 greys it the same way.
                        bool on = row.On && row.Count > 0;
                        using (GraphicsPath p = Theme.Round(box, 4))
                        {
                            using (var b = new SolidBrush(on && Enabled2 ? Theme.Accent : Theme.Surface2)) g.FillPath(b, p);
                            using (var pen = new Pen(on && Enabled2 ? Theme.Accent : Theme.Border, 1.2f)) g.DrawPath(pen, p);
                        }
                        // The tick's three points are fractions of the box size, so it scales with
                        // the box; in a 16 px box they fall at about (3.5, 8.3), (6.9, 11.5) and
                        // (12.5, 4.8) from its corner.
                        if (row.On)
                            using (var pen = new Pen(Enabled2 && row.Count > 0 ? Color.White : Theme.Subtle, 2f))
                                g.DrawLines(pen, new[] {
                                    new PointF(box.X + box.Width * .22f, box.Y + box.Height * .52f),
                                    new PointF(box.X + box.Width * .43f, box.Y + box.Height * .72f),
                                    new PointF(box.X + box.Width * .78f, box.Y + box.Height * .30f) });

                        // The label starts 12 scaled pixels after the box and is limited to half
                        // the row width, leaving the right side for the caption.
                        int tx = box.Right + Theme.Px(12);
                        ColorText.Text(g, row.Label, f, new Rectangle(tx, r.Y, r.Width / 2, r.Height),
                            Enabled2 && row.Count > 0 ? Theme.Text : Theme.Subtle,
                            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                        // The caption is first chosen from Count alone and then replaced according
                        // to Changed. For example, Count 5 with Changed 2 gives "5 imágenes (2
                        // distintas)", Count 5 with Changed 5 keeps the plain text, and Count 1
                        // with Changed 0 gives "1 imagen (igual)". Count 0 matches none of the
                        // later branches, because each of them needs at least one image.
                        string count = row.Count == 0
                            ? I18n.T("sin cambios")
                            : string.Format(I18n.T(row.Count == 1 ? "{0} imagen · {1}" : "{0} imágenes · {1}"),
                                row.Count, FmtBytes(row.Bytes));
                        if (row.Count > 1 && row.Changed == 0)
                            count = string.Format(I18n.T("{0} imágenes (todas iguales) · {1}"), row.Count, FmtBytes(row.Bytes));
                        else if (row.Count > 1 && row.Changed < row.Count)
                            count = string.Format(I18n.T(row.Changed == 1 ? "{0} imágenes (1 distinta) · {1}" : "{0} imágenes ({2} distintas) · {1}"),
                                row.Count, FmtBytes(row.Bytes), row.Changed);
                        else if (row.Count == 1 && row.Changed == 0)
                            count = string.Format(I18n.T("1 imagen (igual) · {0}"), FmtBytes(row.Bytes));
                        // The caption's rectangle spans the whole row minus the right padding and
                        // is right-aligned, so it shares space with the label rather than sitting
                        // in its own column.
                        ColorText.Text(g, count, f2, new Rectangle(r.X, r.Y, r.Width - Theme.Px(12), r.Height),
                            Theme.Subtle, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                    }
            }

            /// <summary>
            /// Hit-tests the rows in order and returns the first index whose rectangle holds the
            /// point, or -1.
            /// </summary>
            private int At(Point p)
            {
                for (int i = 0; i < Rows.Count; i++) if (RowRect(i).Contains(p)) return i;
                return -1;
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);
                int h = At(e.Location);
                Cursor = h >= 0 ? Cursors.Hand : Cursors.Default;
                // The control repaints only when the hovered row actually changes, not on every
                // mouse move.
                if (h != _hover) { _hover = h; Invalidate(); }
            }
            /// <summary>
            /// Clearing the hover on leave keeps the last row from staying highlighted.
            /// </summary>
            protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = -1; Invalidate(); }

            protected override void OnMouseUp(MouseEventArgs e)
            {
                base.OnMouseUp(e);
                int i = At(e.Location);
                if (i < 0) return;
                // The box toggles and chooses; the rest of the row only chooses.
                if (Rectangle.Inflate(BoxRect(i), Theme.Px(8), Theme.Px(10)).Contains(e.Location))
                {
                    // With Enabled2 false a click on the box only picks the group. Toggled is
                    // raised before Picked, so handlers see the switch before the new choice.
                    if (Enabled2) Toggled?.Invoke(Rows[i].Id);
                    Current = Rows[i].Id; Picked?.Invoke(Current);   // picking the group to review
                    Invalidate();
                    return;
                }
                Current = Rows[i].Id;
                Picked?.Invoke(Current);
                Invalidate();
            }
            /// <summary>
            /// Unlike a mouse click, this raises Toggled without checking Enabled2 and without
            /// changing Current or raising Picked.
            /// </summary>
            public void ClickBox(string id) => Toggled?.Invoke(id);
        }

        /// <summary>Shows the images of one group side by side: the Open Rails
        /// original and the climate's version, with arrows to step through
        /// the group when it holds more than one.</summary>
        private sealed class ClimaPreview : Control
        {
            /// <summary>
            /// The current group's items are sorted by name, and _idx indexes this list.
            /// </summary>
            private List<ClimaFiles.Item> _files = new List<ClimaFiles.Item>();
            private int _idx;
            /// <summary>
            /// _a is the original's thumbnail and _b the climate's; _aPath and _bPath are the paths
            /// they were built from, which Load compares to avoid decoding again.
            /// </summary>
            private Bitmap _a, _b;
            private string _aPath, _bPath;
            private Rectangle _prev, _next;
            public string Group;

            public ClimaPreview() { SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true); BackColor = Theme.Bg; }

            /// <summary>
            /// Returns null when the group has no files.
            /// </summary>
            public string CurrentName => (_idx >= 0 && _idx < _files.Count) ? _files[_idx].name : null;

            /// <summary>
            /// When the same group is shown again, the file under view is kept by name. If that
            /// name is gone, FindIndex gives -1 and Math.Max turns it into 0. A different group
            /// always starts at its first file.
            /// </summary>
            public void ShowGroup(string group, List<ClimaFiles.Item> all)
            {
                string keep = Group == group ? CurrentName : null;
                Group = group;
                _files = all.Where(f => ClimaFiles.GroupOf(f.name) == group).OrderBy(f => f.name).ToList();
                _idx = Math.Max(0, keep == null ? 0 : _files.FindIndex(f => f.name == keep));
                Load();
                Invalidate();
            }

            void Load()
            {
                // For an empty group _idx is 0, which is not below Count, so both paths become
                // null; the old bitmaps are disposed and Thumb returns null for each.
                var it = _idx < _files.Count ? _files[_idx] : null;
                string a = it == null ? null : ClimaFiles.OriginalPath(it.name);
                string b = it == null ? null : ClimaFiles.CachedPath(it);
                // The old bitmap is disposed before it is replaced, and only when the path string
                // differs.
                if (a != _aPath) { _a?.Dispose(); _a = Thumb(a); _aPath = a; }
                if (b != _bPath) { _b?.Dispose(); _b = Thumb(b); _bPath = b; }
            }

            // A thumbnail, not the original: the picture is decoded once and
            // scaled down to at most 520 pixels, so a repaint never has to
            // rescale the full image.
            static Bitmap Thumb(string path)
            {
                if (path == null) return null;
                try
                {
                    // Reading the bytes first means the file is closed once they are in memory,
                    // while the image decodes from the in-memory copy.
                    using (Image src = Image.FromStream(new MemoryStream(File.ReadAllBytes(path))))
                    {
                        // The scale factor is capped at 1 so small pictures are copied at their
                        // own size. For example, 2048×1024 gives f ≈ 0.254 and a 520×260
                        // thumbnail, and Math.Max keeps each side at least 1 pixel.
                        double f = Math.Min(1.0, 520d / Math.Max(src.Width, src.Height));
                        var t = new Bitmap(Math.Max(1, (int)(src.Width * f)), Math.Max(1, (int)(src.Height * f)));
                        using (Graphics g = Graphics.FromImage(t))
                        {
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            g.DrawImage(src, 0, 0, t.Width, t.Height);
                        }
                        return t;
                    }
                }
                catch { return null; }
            }

            /// <summary>
            /// Both thumbnails are released only on an explicit dispose; finalization leaves them
            /// to the base class.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing) { _a?.Dispose(); _b?.Dispose(); }
                base.Dispose(disposing);
            }

            /// <summary>
            /// The whole card is repainted every time. The arrow rectangles are rebuilt on each
            /// paint, so they are clickable only while they are drawn.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                g.Clear(Theme.Bg);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                var full = new Rectangle(0, 0, Width - 1, Height - 1);
                using (GraphicsPath p = Theme.Round(full, 10))
                using (var b = new SolidBrush(Theme.Surface)) g.FillPath(b, p);

                using (var f = Theme.Font(9)) using (var fb = Theme.Font(9, FontStyle.Bold)) using (var fs = Theme.Font(8.5f, FontStyle.Bold))
                {
                    // The arrows are reset before the early return, so an empty group leaves no
                    // stale arrow areas for OnMouseUp and OnMouseMove.
                    _prev = _next = Rectangle.Empty;
                    if (_files.Count == 0)
                    { ColorText.Text(g, I18n.T("El clima de SelectOR no cambia este grupo: se ven las imágenes de Open Rails."), f, Rectangle.Inflate(full, -24, -24), Theme.Subtle, TextFormatFlags.WordBreak | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter); return; }

                    var head = new Rectangle(full.X + 12, full.Y + 8, full.Width - 24, Theme.Px(28));
                    // With more than one file, the position is added after the name, for example
                    // "(2 / 5)".
                    string name = _files[_idx].name + (_files.Count > 1 ? "   (" + (_idx + 1) + " / " + _files.Count + ")" : "");
                    ColorText.Text(g, name, fb, head, Theme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                    if (_files.Count > 1)
                    {
                        _prev = new Rectangle(head.X, head.Y, Theme.Px(34), head.Height);
                        _next = new Rectangle(head.Right - Theme.Px(34), head.Y, Theme.Px(34), head.Height);
                        ColorText.Text(g, "◀", fb, _prev, Theme.AccentHi, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                        ColorText.Text(g, "▶", fb, _next, Theme.AccentHi, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    }

                    int gap = 12, top = head.Bottom + 6;
                    // The two panes share the width left after the margins and the gap; with
                    // full.Width 600 each is (600 − 24 − 12) / 2 = 282 wide. Px(34) is left below
                    // them for the labels.
                    int w = (full.Width - 24 - gap) / 2, h = full.Height - top - Theme.Px(34);
                    Pane(g, new Rectangle(full.X + 12, top, w, h), _a, I18n.T("Open Rails"), Theme.Subtle, fs, f);
                    // When the climate's file matches the original, the second pane's label says
                    // so and is drawn in the muted colour instead of the accent.
                    bool kept = ClimaFiles.SameAsOriginal(_files[_idx]);
                    Pane(g, new Rectangle(full.X + 12 + w + gap, top, w, h), _b,
                        kept ? I18n.T("SelectOR · igual que la de Open Rails") : I18n.T("SelectOR"),
                        kept ? Theme.Subtle : Theme.AccentHi, fs, f);
                }
            }

            /// <summary>
            /// A checkerboard of Px(10) cells is painted behind the image so transparent areas stay
            /// visible. The cell colour follows the parity of its column plus row, and the last
            /// cells are clipped to the pane's edges.
            /// </summary>
            static void Pane(Graphics g, Rectangle r, Bitmap img, string label, Color lc, Font fs, Font f)
            {
                int chk = Theme.Px(10);
                using (var a = new SolidBrush(Color.FromArgb(42, 46, 50))) using (var b = new SolidBrush(Color.FromArgb(58, 62, 66)))
                    for (int y = r.Y; y < r.Bottom; y += chk)
                        for (int x = r.X; x < r.Right; x += chk)
                            g.FillRectangle((((x - r.X) / chk + (y - r.Y) / chk) % 2 == 0) ? a : b, x, y, Math.Min(chk, r.Right - x), Math.Min(chk, r.Bottom - y));
                if (img != null)
                {
                    // Fitted into the box keeping its aspect, centred; an
                    // enlarged picture is drawn with hard pixels.
                    double sc = Math.Min((double)(r.Width - 8) / img.Width, (double)(r.Height - 8) / img.Height);
                    int iw = Math.Max(1, (int)(img.Width * sc)), ih = Math.Max(1, (int)(img.Height * sc));
                    g.InterpolationMode = sc > 1 ? InterpolationMode.NearestNeighbor : InterpolationMode.HighQualityBilinear;
                    g.DrawImage(img, r.X + (r.Width - iw) / 2, r.Y + (r.Height - ih) / 2, iw, ih);
                }
                else ColorText.Text(g, I18n.T("(sin descargar)"), f, r, Theme.Subtle, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                // The label goes 6 pixels below the pane, inside the strip that OnPaint reserves.
                ColorText.Text(g, label, fs, new Rectangle(r.X, r.Bottom + 6, r.Width, 20), lc, TextFormatFlags.HorizontalCenter);
            }

            protected override void OnMouseUp(MouseEventArgs e)
            {
                base.OnMouseUp(e);
                // Fewer than two files means no arrows were drawn, so clicks are ignored.
                if (_files.Count < 2) return;
                // Count is added before subtracting so the left operand stays non-negative,
                // because C#'s % keeps the sign; from index 0 of 5 this wraps to (0 + 5 − 1) % 5 =
                // 4.
                if (_prev.Contains(e.Location)) _idx = (_idx + _files.Count - 1) % _files.Count;
                else if (_next.Contains(e.Location)) _idx = (_idx + 1) % _files.Count;
                else return;
                Load(); Invalidate();
            }
            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);
                // Uses the arrow rectangles from the last paint, which are empty when no arrows
                // are drawn.
                Cursor = _prev.Contains(e.Location) || _next.Contains(e.Location) ? System.Windows.Forms.Cursors.Hand : System.Windows.Forms.Cursors.Default;
            }
        }

        /// <summary>Every image of the climate's inventory with its group,
        /// size and publishing state, one row each; the mouse wheel scrolls
        /// it and a click selects a row.</summary>
        private sealed class ClimaAdminList : Control
        {
            public sealed class Row { public string Name, Group; public long Bytes; public int State; public bool Same; public string CloudSha; }
            /// <summary>
            /// The painting code compares raw numbers 0, 1 and 2, which match these constants.
            /// </summary>
            public static class State { public const int Ok = 0, Pending = 1, Removed = 2; }
            public List<Row> Rows = new List<Row>();
            public Row Selected => (_sel >= 0 && _sel < Rows.Count) ? Rows[_sel] : null;
            /// <summary>
            /// _sel is the selected index, -1 for none; _top is the first row that is drawn.
            /// </summary>
            int _sel = -1, _top;
            public ClimaAdminList() { SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true); BackColor = Theme.Bg; }
            int RowH => Theme.Px(28);

            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                g.Clear(Theme.Bg);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                var full = new Rectangle(0, 0, Width - 1, Height - 1);
                using (GraphicsPath p = Theme.Round(full, 8))
                using (var b = new SolidBrush(Theme.Surface)) g.FillPath(b, p);
                using (var f = Theme.Font(9)) using (var fs = Theme.Font(8.25f))
                {
                    if (Rows.Count == 0) { ColorText.Text(g, I18n.T("Sin imágenes: añade las del clima."), f, full, Theme.Subtle, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter); return; }
                    // vis is how many whole rows fit; _top is clamped so the last screen stays
                    // full. With 30 rows and 10 visible, _top can be at most 20. Scrolling past
                    // the end is corrected here, on the next paint.
                    int vis = Math.Max(1, (Height - 8) / RowH);
                    _top = Math.Max(0, Math.Min(_top, Rows.Count - vis));
                    for (int i = _top; i < Rows.Count && i < _top + vis; i++)
                    {
                        // Each row is 2 pixels shorter than RowH, leaving a gap between
                        // highlights.
                        var r = new Rectangle(4, 4 + (i - _top) * RowH, Width - 9, RowH - 2);
                        var it = Rows[i];
                        if (i == _sel)
                            using (GraphicsPath p = Theme.Round(r, 6)) using (var sb = new SolidBrush(Color.FromArgb(40, 60, 46))) g.FillPath(sb, p);
                        var ff = TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis;
                        // The columns are laid out as fractions of the row: the name takes 30 %,
                        // the group and size start at 31 % and span 56 %, and the state is
                        // right-aligned across the whole row. Names of rows being removed are
                        // greyed.
                        ColorText.Text(g, it.Name, f, new Rectangle(r.X + 8, r.Y, r.Width * 30 / 100, r.Height), it.State == 2 ? Theme.Subtle : Theme.Text, ff);
                        ColorText.Text(g, it.Group + " · " + FmtBytes(it.Bytes) + (it.Same ? " · " + I18n.T("igual que la de Open Rails") : ""), fs, new Rectangle(r.X + r.Width * 31 / 100, r.Y, r.Width * 56 / 100, r.Height), Theme.Subtle, ff);
                        // State 0 reads as published and 1 as new; any other value is shown as
                        // being removed, in red.
                        string m = it.State == 0 ? I18n.T("publicada") : (it.State == 1 ? I18n.T("nueva") : I18n.T("se quita"));
                        Color mc = it.State == 0 ? Theme.Subtle : (it.State == 1 ? Theme.AccentHi : Color.FromArgb(229, 115, 115));
                        ColorText.Text(g, m, fs, new Rectangle(r.X, r.Y, r.Width - 8, r.Height), mc, ff | TextFormatFlags.Right);
                    }
                }
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);
                // The row is found by subtracting the 4 pixel top margin and dividing by RowH. For
                // example, with RowH 28, Y 70 and _top 3 the row is 3 + 2 = 5. An index outside
                // Rows clears the selection.
                int i = _top + (e.Y - 4) / RowH;
                _sel = (i >= 0 && i < Rows.Count) ? i : -1;
                Invalidate();
            }

            /// <summary>
            /// Each wheel event moves exactly one row, whatever its delta. Scrolling up stops at 0;
            /// scrolling down is capped later, in OnPaint.
            /// </summary>
            protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); _top = Math.Max(0, _top - Math.Sign(e.Delta)); Invalidate(); }

            /// <summary>
            /// A name that is not in Rows gives -1 and clears the selection. The list is not
            /// scrolled to bring the row into view.
            /// </summary>
            public void Select(string name) { _sel = Rows.FindIndex(r => r.Name == name); Invalidate(); }
        }

        private sealed class DevicesView : Control
        {
            /// <summary>
            /// Supplies the live input state through StateOf; when it is null, every axis reads 0
            /// and every button reads released.
            /// </summary>
            public SelectorSettingsDialog Owner2;
            public List<Joy.Device> Devices = new List<Joy.Device>();
            public DevicesView() { SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true); BackColor = Theme.Bg; }

            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                g.Clear(Theme.Bg);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var f = Theme.Font(9.5f, FontStyle.Bold)) using (var f2 = Theme.Font(8))
                {
                    if (Devices.Count == 0)
                    {
                        var r0 = new Rectangle(0, 4, Width - 1, Height - 10);
                        using (GraphicsPath p = Theme.Round(r0, 10)) using (var b = new SolidBrush(Theme.Surface)) g.FillPath(b, p);
                        ColorText.Text(g, I18n.T("No hay ningún mando conectado. Enchúfalo y pulsa «Buscar mandos»."), f2, r0, Theme.Subtle, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                        return;
                    }
                    int top = 4, rowH = Theme.Px(56);
                    // At most the first three devices are drawn, each in a Px(56) row followed by
                    // a 6 pixel gap.
                    foreach (var d in Devices.Take(3))
                    {
                        var r = new Rectangle(0, top, Width - 1, rowH);
                        using (GraphicsPath p = Theme.Round(r, 10)) using (var b = new SolidBrush(Theme.Surface)) g.FillPath(b, p);
                        ColorText.Text(g, d.Name, f, new Rectangle(r.X + 12, r.Y + 6, r.Width / 3, 20), Theme.Text, TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
                        ColorText.Text(g, string.Format(I18n.T("{0} palancas · {1} botones"), d.Axes, d.Buttons) + (d.Pov ? " · " + I18n.T("cruceta") : ""), f2, new Rectangle(r.X + 12, r.Y + 28, r.Width / 3, 18), Theme.Subtle, TextFormatFlags.NoPrefix);

                        Joy.State s = Owner2 == null ? null : Owner2.StateOf(d.Key);
                        int x0 = r.X + r.Width / 3 + 10;
                        // The axis bars share the middle third of the row, each at least 40 pixels
                        // wide. For example, a 900 pixel row with 6 axes gives (300 − 20) / 6 − 8
                        // = 38, which is raised to 40. Math.Max(1, …) avoids dividing by zero when
                        // a device has no axes.
                        int col = Math.Max(40, (r.Width / 3 - 20) / Math.Max(1, d.Axes) - 8);
                        for (int a = 0; a < d.Axes; a++)
                        {
                            int x = x0 + a * (col + 8);
                            // XInput devices use fixed short names for their axes; others take
                            // names from Joy.AxisName.
                            ColorText.Text(g, d.XInput ? new[] { "LX", "LY", "RX", "RY", "LT", "RT" }[a] : Joy.AxisName(a), f2, new Point(x, r.Y + 6), Theme.Subtle);
                            var bar = new Rectangle(x, r.Y + 26, col, 10);
                            using (GraphicsPath p = Theme.Round(bar, 5)) using (var b = new SolidBrush(Theme.Surface2)) g.FillPath(b, p);
                            // The value is drawn as the filled fraction of the bar. The fill is at
                            // least 4 pixels wide so even 0 shows a dot, and the same value is
                            // shown as a rounded percentage.
                            float v = s == null ? 0 : s.Axes[a];
                            using (GraphicsPath p = Theme.Round(new Rectangle(bar.X, bar.Y, Math.Max(4, (int)(bar.Width * v)), bar.Height), 5))
                            using (var b = new SolidBrush(Theme.Accent)) g.FillPath(b, p);
                            ColorText.Text(g, ((int)Math.Round(v * 100)) + "%", f2, new Point(x, r.Y + 38), Theme.Subtle);
                        }

                        // Buttons fill the last third as 16 pixel circles with a 6 pixel spacing,
                        // 12 to a line.
                        int bx0 = r.X + 2 * r.Width / 3 + 10, cell = 8;
                        var show = Enumerable.Range(0, d.Buttons).ToList();
                        // The four directions of the hat switch are appended as button numbers 32
                        // to 35. They are tested with Joy.Down like the others and labelled up,
                        // right, down and left.
                        if (d.Pov) show.AddRange(Enumerable.Range(32, 4));
                        for (int i = 0; i < show.Count; i++)
                        {
                            int b2 = show[i];
                            int x = bx0 + (i % 12) * (2 * cell + 6), y = r.Y + 8 + (i / 12) * (2 * cell + 6);
                            bool on = s != null && Joy.Down(s, b2);
                            using (var sb = new SolidBrush(on ? Theme.AccentHi : Theme.Surface2)) g.FillEllipse(sb, x, y, 2 * cell, 2 * cell);
                            using (var f3 = Theme.Font(6.5f))
                                ColorText.Text(g, b2 >= 32 ? new[] { "↑", "→", "↓", "←" }[b2 - 32]
                                    : (d.XInput ? new[] { "A", "B", "X", "Y", "LB", "RB", "⧉", "≡", "LS", "RS", "↑", "↓", "←", "→" }[Math.Min(13, b2)] : (b2 + 1).ToString()),
                                    f3, new Rectangle(x, y, 2 * cell, 2 * cell), on ? Color.Black : Theme.Subtle, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                        }
                        top += rowH + 6;
                    }
                }
            }
        }

        public sealed partial class RowsView : Control
        {
            public List<Row> Rows = new List<Row>();
            public string Empty;
            int _scroll;

            public RowsView() { SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true); BackColor = Theme.Bg; }

            int RowH => Theme.Px(48);
            /// <summary>
            /// Each entry ties a rectangle to a Row and a chip number, the same pair that ChipClick
            /// carries.
            /// </summary>
            readonly List<(Rectangle R, Row Row, int Chip)> _hits = new List<(Rectangle, Row, int)>();
            int _hover = -1;                        // row the pointer is over, -1 none
            public event System.Action<Row, int> ChipClick;
        }
    }
}
