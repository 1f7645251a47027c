/*
 * Draws the whole start screen by hand in OnPaint: a centred card with the logo, title, subtitle,
 * call-to-action pill, chips and two link buttons, an optional live-users pill above it, a news
 * feed block below it and a footer pinned to the bottom edge. Callers set the public fields and
 * call Invalidate (or SetLive for the live counts); nothing else is stored beyond the hit
 * rectangles and pulse phase recorded while painting. The pulse timer only repaints the small area
 * around the live dot, and the mouse handlers compare the cursor with the link rectangles laid out
 * by the last PaintLinks call. The news layout is computed twice per paint, once in OnPaint to
 * size the block and again in PaintNews to draw it, so both passes must use the same width and
 * column rules.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace SelectOR
{
    /// <summary>
    /// Welcome card on the empty start screen, drawn with plain GDI+.
    /// </summary>
    public class RouteWelcome : Control
    {
        /// <summary>
        /// Every font is owned by this control and released in Dispose; a new font field has to be
        /// added to the array there as well.
        /// </summary>
        Font _fLogo = Theme.Font(30, FontStyle.Bold), _fT = Theme.Font(17f, FontStyle.Bold), _fS = Theme.Font(10f);
        Font _fA = Theme.Font(9.5f, FontStyle.Bold), _fC = Theme.Font(9, FontStyle.Bold);
        Font _fNewsCap = Theme.Font(8.5f, FontStyle.Bold), _fNewsT = Theme.Font(9.25f, FontStyle.Bold), _fNews = Theme.Font(9);
        Font _fFoot = Theme.Font(10, FontStyle.Bold), _fCopy = Theme.Font(8.25f);
        Font _fLive = Theme.Font(9.5f, FontStyle.Bold), _fLiveCap = Theme.Font(7.5f, FontStyle.Bold);
        Font _fLinkT = Theme.Font(10, FontStyle.Bold), _fLinkS = Theme.Font(8.25f), _fLinkI = EmojiPicker.EmojiFont(15);

        /// <summary>
        /// Plain display fields: changing them has no effect until the control is next repainted,
        /// so callers must Invalidate after assigning.
        /// </summary>
        public string Title = "Elige una ruta para empezar";
        public string Sub = "";
        public string Arrow = "";
        /// <summary>
        /// Each chip is drawn as one rounded label on a single centred row; an empty list skips the
        /// row entirely.
        /// </summary>
        public List<string> Chips = new List<string>();

        /// <summary>
        /// Caption shown after the sparkle prefix at the top of the news block.
        /// </summary>
        public string NewsTitle = "";
        /// <summary>Headline + detail pairs pulled from the community feed. Empty until the feed arrives.</summary>
        public List<(string Title, string Text)> News = new List<(string, string)>();

        /// <summary>
        /// Drawn centred at a fixed offset from the bottom edge, independent of where the card
        /// lands.
        /// </summary>
        public string Footer = "";

        /// <summary>
        /// Live strip: shows how many people are online and how many of those are actually
        /// driving. -1 hides it until the first values are set.
        /// </summary>
        public int Online = -1, Driving = -1;
        /// <summary>
        /// Composite format strings: {0} receives the count formatted with group separators, and
        /// LblOnline1 is used only when Online is exactly 1.
        /// </summary>
        public string LblOnline1 = "{0} usuario conectado", LblOnlineN = "{0} usuarios conectados";
        public string LblDriving = "{0} conduciendo ahora", LblLive = "EN DIRECTO";
        /// <summary>
        /// Each 90 ms tick advances _pulseT by one; it runs only while the control is visible and
        /// Online is 0 or more.
        /// </summary>
        System.Windows.Forms.Timer _pulse = new System.Windows.Forms.Timer { Interval = 90 };
        /// <summary>
        /// Bounds of the live dot from the last paint, or empty when the strip is hidden, so the
        /// timer knows whether there is anything to repaint.
        /// </summary>
        Rectangle _liveDot;

        /// <summary>Action links shown under the chips. Same slot in every language - only the text changes.</summary>
        public string LblWeb = "Web de SelectOR", LblWebSub = "routes-app.example", LblDiscord = "Discord", LblDiscordSub = "Únete a la comunidad";
        /// <summary>
        /// These strings are not opened here; they are only handed to LinkClicked subscribers.
        /// </summary>
        public string WebUrl = "https://www.routes-app.example/", DiscordUrl = "https://discord.gg/INVITE_CODE";
        /// <summary>
        /// Raised on a left click inside a link button with that button's URL; opening it is up to
        /// the subscriber.
        /// </summary>
        public event Action<string> LinkClicked;

        /// <summary>Small muted line under the footer.</summary>
        public string Copyright = "";

        /// <summary>
        /// Hit areas of the two link buttons, written by PaintLinks on every paint; until the first
        /// paint they are empty and hit tests fail.
        /// </summary>
        Rectangle _webR, _discR;
        /// <summary>
        /// 0 = no link under the cursor, 1 = web button, 2 = second button; it drives both the
        /// cursor shape and the hover styling.
        /// </summary>
        int _hoverLink = 0;

        /// <summary>
        /// Wrap to the available width instead of TextRenderer's default, which truncates with an
        /// ellipsis. NoPrefix is essential - without it an "&" in the text silently becomes an
        /// underline marker.
        /// </summary>
        const TextFormatFlags WrapL =
              TextFormatFlags.Left | TextFormatFlags.Top | TextFormatFlags.NoPrefix
            | TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPadding;

        /// <summary>
        /// Buffered, fully user-painted control; the pulse timer is created here but only started
        /// through OnVisibleChanged or SetLive.
        /// </summary>
        public RouteWelcome()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
            BackColor = Theme.Bg;
            // Only the dot plus an 8-unit margin is invalidated, enough to cover the ring, which
            // grows up to 8 units wider than the dot.
            _pulse.Tick += (s, e) =>
            {
                _pulseT++;
                if (!_liveDot.IsEmpty) Invalidate(Rectangle.Inflate(_liveDot, Theme.Px(8), Theme.Px(8)));
            };
        }
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // Stops the pulse whenever the control is hidden or no live count has been set, so no
            // ticks run off screen.
            _pulse.Enabled = Visible && Online >= 0;
        }
        /// <summary>
        /// Sets both counts together; a negative online value hides the pill on the next paint and
        /// stops the timer.
        /// </summary>
        public void SetLive(int online, int driving)
        {
            Online = online; Driving = driving;
            _pulse.Enabled = Visible && Online >= 0;
            Invalidate();
        }
        /// <summary>
        /// Tick counter that only feeds the sine phase of the pulse.
        /// </summary>
        int _pulseT;

        /// <summary>
        /// The timer and fonts are only disposed on an explicit Dispose, not from the finaliser
        /// path.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _pulse.Dispose();
                foreach (var f in new[] { _fLogo, _fT, _fS, _fA, _fC, _fNewsCap, _fNewsT, _fNews, _fFoot, _fCopy, _fLive, _fLiveCap, _fLinkT, _fLinkS, _fLinkI })
                    f.Dispose();
            }
            base.Dispose(disposing);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Rectangles are tested in order, so the web button wins if the two ever overlapped.
            int h = _webR.Contains(e.Location) ? 1 : _discR.Contains(e.Location) ? 2 : 0;
            // Repaints only when the hovered button changes, and only the union of the two
            // buttons.
            if (h != _hoverLink) { _hoverLink = h; Cursor = h > 0 ? Cursors.Hand : Cursors.Default; Invalidate(Rectangle.Union(_webR, _discR)); }
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Clears hover when the pointer leaves the control; otherwise the last hovered button
            // would stay highlighted.
            if (_hoverLink != 0) { _hoverLink = 0; Cursor = Cursors.Default; Invalidate(Rectangle.Union(_webR, _discR)); }
        }
        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // Right and middle clicks are ignored.
            if (e.Button != MouseButtons.Left) return;
            if (_webR.Contains(e.Location)) LinkClicked?.Invoke(WebUrl);
            else if (_discR.Contains(e.Location)) LinkClicked?.Invoke(DiscordUrl);
        }

        /// <summary>
        /// Green pill centred above the card - "N usuarios conectados · D conduciendo ahora".
        /// The driving count gets its own accent colour rather than being one of two grey numbers.
        /// </summary>
        int PaintLive(Graphics g, Rectangle card, int y)
        {
            // Returns y unchanged and clears _liveDot so the tick handler stops invalidating a
            // stale area.
            if (Online < 0) { _liveDot = Rectangle.Empty; return y; }
            var cu = I18n.Culture;
            // Example: Online = 1 picks the singular label, 1234 picks the plural label with the
            // count written as "1,234" or "1.234" depending on I18n.Culture.
            string a = string.Format(Online == 1 ? LblOnline1 : LblOnlineN, Online.ToString("N0", cu));
            // The driving part, with its separator dot, is left out when Driving is 0 or negative.
            string b = Driving > 0 ? string.Format(LblDriving, Driving.ToString("N0", cu)) : "";

            int dotD = Theme.Px(9), lblW = TextRenderer.MeasureText(g, LblLive, _fLiveCap, Size.Empty, TextFormatFlags.NoPadding).Width;
            int aW = TextRenderer.MeasureText(g, a, _fLive, Size.Empty, TextFormatFlags.NoPadding).Width;
            int bW = b.Length > 0 ? TextRenderer.MeasureText(g, b, _fLive, Size.Empty, TextFormatFlags.NoPadding).Width : 0;
            int gap = Theme.Px(10), sep = b.Length > 0 ? Theme.Px(22) : 0;
            // Pill width is left padding 16, dot, 8, the caption, 10, the online text, the 22-unit
            // separator slot (only when b is shown), the driving text and right padding 18.
            int pillW = Theme.Px(16) + dotD + Theme.Px(8) + lblW + gap + aW + sep + bW + Theme.Px(18);
            int pillH = Theme.Px(32);
            // Centred horizontally on the card; y is supplied by OnPaint so the pill sits in the
            // band above the card.
            var pill = new Rectangle(card.X + (card.Width - pillW) / 2, y, pillW, pillH);

            g.SmoothingMode = SmoothingMode.AntiAlias;
            // A corner radius of half the height gives fully rounded ends.
            Theme.FillRound(g, pill, pillH / 2, Color.FromArgb(150, 12, 20, 14));
            Theme.DrawRoundBorder(g, pill, pillH / 2, Color.FromArgb(90, 102, 197, 106), 1);

            int x = pill.X + Theme.Px(16), cy = pill.Y + pillH / 2;
            // Pulsing live dot - a static one was too easy to miss.
            double ph = (Math.Sin(_pulseT * 0.35) + 1) / 2;
            // ph runs from 0 to 1; at _pulseT = 0 sin is 0, so ph = 0.5, the ring is dotD plus 4
            // units and its alpha is 45; at ph = 1 the ring is widest and fully transparent. One
            // cycle is about 18 ticks, roughly 1.6 s.
            int ringD = dotD + (int)(Theme.Px(8) * ph);
            using (var ring = new SolidBrush(Color.FromArgb((int)(90 * (1 - ph)), 102, 197, 106)))
                g.FillEllipse(ring, x + dotD / 2 - ringD / 2, cy - ringD / 2, ringD, ringD);
            using (var dot = new SolidBrush(Color.FromArgb(120, 220, 120))) g.FillEllipse(dot, x, cy - dotD / 2, dotD, dotD);
            // Saved so the next tick can invalidate just this area.
            _liveDot = new Rectangle(x, cy - dotD / 2, dotD, dotD);
            g.SmoothingMode = SmoothingMode.None;

            x += dotD + Theme.Px(8);
            // Each text rectangle gets 2 extra pixels of width so the measured text is not clipped
            // at its last glyph.
            ColorText.Text(g, LblLive, _fLiveCap, new Rectangle(x, pill.Y, lblW + 2, pillH), Color.FromArgb(120, 220, 120), TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            x += lblW + gap;

            ColorText.Text(g, a, _fLive, new Rectangle(x, pill.Y, aW + 2, pillH), Color.White, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            x += aW;

            if (b.Length > 0)
            {
                // The 4-unit separator dot is centred in the middle of the sep slot.
                using (var sep2 = new SolidBrush(Color.FromArgb(110, 255, 255, 255)))
                    g.FillEllipse(sep2, x + sep / 2 - Theme.Px(2), cy - Theme.Px(2), Theme.Px(4), Theme.Px(4));
                x += sep;
                ColorText.Text(g, b, _fLive, new Rectangle(x, pill.Y, bW + 2, pillH), Color.FromArgb(150, 190, 255), TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            // Returns the bottom of the pill; OnPaint does not use it.
            return y + pillH;
        }
        int PaintLinks(Graphics g, Rectangle card, int y)
        {
            // Two fixed-size buttons with a 14-unit gap, centred as a pair under the card content.
            int w = Theme.Px(230), h = Theme.Px(50), gap = Theme.Px(14);
            int x0 = card.X + (card.Width - (w * 2 + gap)) / 2;
            _webR = new Rectangle(x0, y, w, h);
            _discR = new Rectangle(x0 + w + gap, y, w, h);
            // Hover state comes from _hoverLink, so a repaint after OnMouseMove switches the
            // styling.
            LinkButton(g, _webR, "🌐", LblWeb, LblWebSub, Theme.Accent, _hoverLink == 1);
            LinkButton(g, _discR, "💬", LblDiscord, LblDiscordSub, Color.FromArgb(88, 101, 242), _hoverLink == 2);
            return y + h;
        }
        void LinkButton(Graphics g, Rectangle r, string icon, string title, string sub, Color c, bool hover)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Hover raises the tint alpha from 40 to 70 and the border from 140 to 230 at a
            // thicker width.
            Theme.FillRound(g, r, Theme.Px(12), hover ? Color.FromArgb(70, c) : Color.FromArgb(40, c));
            Theme.DrawRoundBorder(g, r, Theme.Px(12), Color.FromArgb(hover ? 230 : 140, c), hover ? 1.6f : 1.1f);
            int ic = Theme.Px(34), icX = r.X + Theme.Px(10), icY = r.Y + (r.Height - ic) / 2;
            using (var b = new SolidBrush(c)) g.FillEllipse(b, icX, icY, ic, ic);
            g.SmoothingMode = SmoothingMode.None;
            ColorText.Text(g, icon, _fLinkI, new Rectangle(icX, icY, ic, ic), Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            // The text column starts after the icon and stops 28 units short of the right edge to
            // leave room for the arrow glyph.
            int tx = icX + ic + Theme.Px(10), tw = r.Right - tx - Theme.Px(28);
            // EndEllipsis truncates a title or subtitle that is longer than the column instead of
            // wrapping it.
            ColorText.Text(g, title, _fLinkT, new Rectangle(tx, r.Y + Theme.Px(8), tw, Theme.Px(18)), Color.White, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            ColorText.Text(g, sub, _fLinkS, new Rectangle(tx, r.Y + Theme.Px(27), tw, Theme.Px(16)), Color.FromArgb(200, 205, 210), TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            ColorText.Text(g, "↗", _fLinkT, new Rectangle(r.Right - Theme.Px(26), r.Y, Theme.Px(20), r.Height), hover ? Color.White : Color.FromArgb(170, 175, 180), TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        /// <summary>Splits one headline into the part that fits the column and the continuation.</summary>
        (string Head, int HeadW, string Bold, string RestText) SplitNews(Graphics g, int k, int tw)
        {
            // t is the headline, tx the body text of item k.
            var (t, tx) = News[k];
            // A non-empty headline gets ". " appended and is drawn bold; an empty one leaves the
            // body to start at the column edge.
            string head = t.Length > 0 ? t + ". " : "";
            int headW = head.Length > 0
                ? TextRenderer.MeasureText(g, head, _fNewsT, Size.Empty, TextFormatFlags.NoPadding).Width : 0;

            // Body continues on the headline's own line, split at word boundaries.
            string first = tx, rest = "";
            // rw is the room left on the first line after the bold headline.
            int rw = tw - headW;
            // Body text that already fits in rw is returned whole with an empty continuation.
            if (TextRenderer.MeasureText(g, tx, _fNews, Size.Empty, TextFormatFlags.NoPadding).Width > rw)
            {
                // Words are added greedily while the joined line still fits rw; the first word
                // that overflows and everything after it become the continuation.
                string[] ws = tx.Split(' ');
                int n = 0; string line = "";
                while (n < ws.Length)
                {
                    string c = line.Length == 0 ? ws[n] : line + " " + ws[n];
                    if (TextRenderer.MeasureText(g, c, _fNews, Size.Empty, TextFormatFlags.NoPadding).Width > rw) break;
                    line = c; n++;
                }
                // If even the first word does not fit, first is empty and the whole body moves to
                // the continuation.
                first = line;
                rest = string.Join(" ", ws, n, ws.Length - n);
            }
            return (head, headW, first, rest);
        }

        /// <summary>Exact wrapped height of the continuation, so rows size themselves instead of clipping.</summary>
        int RestHeight(Graphics g, string rest, int tw) =>
            rest.Length == 0 ? 0 :
            TextRenderer.MeasureText(g, rest, _fNews, new Size(tw, 9999), WrapL).Height;

        /// <summary>
        /// One height per row of cols items, e.g. 5 items in 2 columns give 3 rows, the last
        /// holding one item.
        /// </summary>
        List<int> NewsRowHeights(Graphics g, int colW, int cols)
        {
            var heights = new List<int>();
            // The text width is the column minus the 14-unit bullet indent, matching what
            // PaintNews draws.
            int tw = colW - Theme.Px(14);
            for (int i = 0; i < News.Count; i += cols)
            {
                int line = 0;
                for (int c = 0; c < cols && i + c < News.Count; c++)
                {
                    var (head, headW, first, rest) = SplitNews(g, i + c, tw);
                    // A row is one first line plus 3 units plus the wrapped continuation; the
                    // tallest item in the row sets its height.
                    line = Math.Max(line, _fNews.Height + Theme.Px(3) + RestHeight(g, rest, tw));
                }
                // Each row is at least 24 units tall, plus 12 units of spacing below.
                heights.Add(Math.Max(line, Theme.Px(24)) + Theme.Px(12));
            }
            return heights;
        }

        /// <summary>Whole feed block, wrapped and laid out. 0 height = nothing to show.</summary>
        int NewsHeight(Graphics g, int w, int maxH, out int rows, out int colW)
        {
            // Two columns only above 560 units of width; PaintNews repeats this test, so the two
            // must change together.
            int cols = w > Theme.Px(560) ? 2 : 1;
            int gap = Theme.Px(24);
            // If Px(n) = n, a width of 820 gives two columns of (820 - 48 - 24) / 2 = 374.
            colW = (w - Theme.Px(48) - (cols - 1) * gap) / cols;
            int head = Theme.Px(44), pad = Theme.Px(14);

            // Starts with the 44-unit header and 14-unit bottom padding, then adds whole rows only
            // while they stay within maxH.
            int h = head + pad; rows = 0;
            foreach (int rowH in NewsRowHeights(g, colW, cols))
            {
                if (h + rowH > maxH) break;
                h += rowH; rows++;
            }
            // If not a single row fits, 0 is returned and OnPaint drops the news block.
            return rows > 0 ? h : 0;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // Clearing first means the early return below still leaves a blank background.
            g.Clear(BackColor);

            // The card is capped at 640 by 460 units and shrinks with the control, keeping room
            // for margins and the footer.
            int cardW = Math.Min(Width - Theme.Px(40), Theme.Px(640));
            int cardH = Math.Min(Height - Theme.Px(120), Theme.Px(460));
            int liveH = Online >= 0 ? Theme.Px(46) : 0;
            // On a control too small for the card nothing but the background is drawn.
            if (cardW < 50 || cardH < 50) return;

            // The feed is allowed to be a touch wider than the card but is centred under it,
            // so the two columns sit in line.
            int newsW = Math.Min(Width - Theme.Px(40), Theme.Px(820)), gap = Theme.Px(16);
            // Height available for the live band, card, gap and news, keeping 70 units clear for
            // the footer.
            int space = Height - Theme.Px(70) - liveH;
            // The news block gets whatever height the card leaves over; its row count and column
            // width are discarded here and recomputed in PaintNews.
            int newsH = News.Count > 0 ? NewsHeight(g, newsW, space - cardH - gap - Theme.Px(20), out _, out _) : 0;
            int yA = liveH + cardH + (newsH > 0 ? gap + newsH : 0);
            // The live band, card and news are centred vertically as one stack. Example with
            // Height 900, live shown, cardH 460, gap 16 and newsH 288: the stack is 810, so the
            // top is max(10, (900 - 60 - 810) / 2) = 15 and the card starts at 61.
            var card = new Rectangle((Width - cardW) / 2, Math.Max(Theme.Px(10), (Height - Theme.Px(60) - yA) / 2) + liveH, cardW, cardH);
            // The pill's top sits 2 units below the top of the live band reserved above the card.
            if (liveH > 0) PaintLive(g, card, card.Y - liveH + Theme.Px(2));
            g.SmoothingMode = SmoothingMode.AntiAlias;

            using (var p = Theme.Round(card, Theme.Px(20)))
            {
                using (var br = new LinearGradientBrush(card, Color.FromArgb(44, 56, 48), Color.FromArgb(34, 37, 39), LinearGradientMode.ForwardDiagonal))
                    g.FillPath(br, p);

                // "Idea" light: a warm spotlight from above-centre, plus rays fanning down over the
                // edges — drawn inside the card clip so they never bleed past the corners.
                var gs = g.Save();
                // Clipping to the rounded card keeps the spotlight and rays inside the corners;
                // Save and Restore put the previous clip back.
                g.SetClip(p, CombineMode.Replace);

                // The ellipse starts 160 units above the card, so only its lower half shows inside
                // the clip.
                var spot = new Rectangle(card.X + card.Width / 2 - Theme.Px(220), card.Y - Theme.Px(160), Theme.Px(440), Theme.Px(360));
                using (var gp = new GraphicsPath())
                {
                    gp.AddEllipse(spot);
                    using (var pgb = new PathGradientBrush(gp))
                    {
                        // The glow fades from alpha 60 at the centre to fully transparent at the
                        // rim.
                        pgb.CenterColor = Color.FromArgb(60, 102, 197, 106);
                        pgb.SurroundColors = new[] { Color.FromArgb(0, 102, 197, 106) };
                        g.FillEllipse(pgb, spot);
                    }
                }
                using (var ray = new Pen(Color.FromArgb(36, 255, 255, 255), Theme.Px(2)))
                {
                    // Rays fan out from 70 units above the bottom centre of the card down to its
                    // bottom edge.
                    int ox = card.X + card.Width / 2, oy = card.Bottom;
                    g.DrawLine(ray, ox - Theme.Px(16), oy - Theme.Px(70), ox - Theme.Px(150), oy);
                    g.DrawLine(ray, ox + Theme.Px(16), oy - Theme.Px(70), ox + Theme.Px(150), oy);
                    for (int i = 0; i < 6; i++)
                    {
                        // t runs from 1/7 to 6/7, and squaring it packs the bars near the top and
                        // spreads them lower down: for i = 0, t² is about 0.02, so the bar is
                        // about 18 units half-width right at the top; for i = 5, t² is about 0.73,
                        // giving about 121 units half-width some 19 units above the bottom.
                        float t = (i + 1) / 7f, yy = oy - Theme.Px(70) + t * t * Theme.Px(70), hw = Theme.Px(18) + t * t * Theme.Px(140);
                        g.DrawLine(ray, ox - hw, yy, ox + hw, yy);
                    }
                }
                g.Restore(gs);

                // The border is drawn after Restore so it is not cut by the clip.
                using (var bd = new Pen(Color.FromArgb(70, 102, 197, 106))) g.DrawPath(bd, p);
            }

            g.SmoothingMode = SmoothingMode.None;
            // Footer + copyright pinned to the bottom edge.
            int fy = Height - Theme.Px(50);
            ColorText.Text(g, Footer, _fFoot, new Rectangle(0, fy, Width, Theme.Px(22)), Color.FromArgb(196, 202, 207), TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            ColorText.Text(g, Copyright, _fCopy, new Rectangle(0, fy + Theme.Px(24), Width, Theme.Px(18)), Color.FromArgb(120, 126, 132), TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            // The news block is centred on the control, not the card, because it may be wider than
            // the card.
            if (newsH > 0) PaintNews(g, new Rectangle((Width - newsW) / 2, card.Bottom + gap, newsW, newsH));

            int iconPx = Theme.Px(64);
            // "Select" and "OR" are measured separately so they can be drawn in two colours yet
            // centred as one word next to the ring.
            int wSel = TextRenderer.MeasureText(g, "Select", _fLogo, Size.Empty, TextFormatFlags.NoPadding).Width;
            int wOr = TextRenderer.MeasureText(g, "OR", _fLogo, Size.Empty, TextFormatFlags.NoPadding).Width;
            int totalW = iconPx + Theme.Px(14) + wSel + wOr;
            int lx = card.X + (card.Width - totalW) / 2, ly = card.Y + Theme.Px(40);
            SelectorLogo.DrawRing(g, new Rectangle(lx, ly, iconPx, iconPx));

            g.SmoothingMode = SmoothingMode.None;
            int hLogo = _fLogo.Height;
            // The wordmark is vertically centred on the 64-unit icon.
            int tx = lx + iconPx + Theme.Px(14), ty = ly + (iconPx - hLogo) / 2;
            ColorText.Text(g, "Select", _fLogo, new Point(tx, ty), Theme.Text, TextFormatFlags.NoPadding);
            ColorText.Text(g, "OR", _fLogo, new Point(tx + wSel, ty), Theme.Accent, TextFormatFlags.NoPadding);

            int y = ly + iconPx + Theme.Px(28);

            int tw = card.Width - Theme.Px(60), sx = card.X + Theme.Px(30);
            ColorText.Text(g, Title, _fT, new Rectangle(sx, y, tw, _fT.Height + 4), Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            y += _fT.Height + Theme.Px(10);

            // The subtitle is measured at the column width so a wrapped subtitle pushes the
            // content below it down.
            int sh = TextRenderer.MeasureText(g, Sub, _fS, new Size(tw, 1000), TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Height;
            ColorText.Text(g, Sub, _fS, new Rectangle(sx, y, tw, sh), Theme.Subtle, TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            y += sh + Theme.Px(18);

            // Call to action.
            if (!string.IsNullOrEmpty(Arrow))
            {
                // The pill is the text width plus 14 units of padding on each side; it is skipped,
                // with no space reserved, when Arrow is null or empty.
                int pw = TextRenderer.MeasureText(g, Arrow, _fA, Size.Empty, TextFormatFlags.NoPadding).Width + Theme.Px(28);
                int ph = Theme.Px(32);
                var pill = new Rectangle(card.X + (card.Width - pw) / 2, y, pw, ph);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Theme.FillRound(g, pill, ph / 2, Theme.Accent);
                g.SmoothingMode = SmoothingMode.None;
                ColorText.Text(g, Arrow, _fA, pill, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                y += ph + Theme.Px(14);
            }

            if (Chips.Count > 0)
            {
                // Widths are measured once so the row can be centred. For example, chips of 80,
                // 100 and 90 total 270, plus two 8-unit gaps gives 286. The row never wraps.
                int[] w = new int[Chips.Count];
                int total = 0;
                for (int i = 0; i < Chips.Count; i++) { w[i] = ColorText.Measure(g, Chips[i], _fC, 1000).Width + Theme.Px(22); total += w[i]; }
                int cx = card.X + (card.Width - (total + Theme.Px(8) * (w.Length - 1))) / 2;
                int ch = Theme.Px(28);
                for (int i = 0; i < Chips.Count; i++)
                {
                    var chip = new Rectangle(cx, y, w[i], ch);
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    Theme.FillRound(g, chip, ch / 2, Color.FromArgb(120, 0, 0, 0));
                    g.SmoothingMode = SmoothingMode.None;
                    // The text is centred vertically in the chip by its measured height and starts
                    // 11 units in, half the 22-unit padding added to each width.
                    int hch = ColorText.Measure(g, Chips[i], _fC, 1000).Height;
                    ColorText.Draw(g, Chips[i], _fC, new Rectangle(chip.X + Theme.Px(11), chip.Y + (ch - hch) / 2, chip.Width, hch + 2), Theme.Text, false, false);
                    cx += w[i] + Theme.Px(8);
                }
                y += ch;
            }

            // Action links: official web and Discord, below the chips.
            y += Theme.Px(18);
            // The links follow the chips, or whatever came last, with an 18-unit gap; this call is
            // also what refreshes the hit rectangles.
            PaintLinks(g, card, y);
        }

        void PaintNews(Graphics g, Rectangle r)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var p = Theme.Round(r, Theme.Px(16)))
            {
                // Translucent rounded panel with a faint outline behind the feed.
                using (var br = new SolidBrush(Color.FromArgb(40, 44, 47))) g.FillPath(br, p);
                using (var pen = new Pen(Color.FromArgb(50, 255, 255, 255))) g.DrawPath(pen, p);
            }

            g.SmoothingMode = SmoothingMode.None;

            // Layout is measured first, so the rows drawn are exactly the ones that fit.
            int rows, colW;
            // Running the layout again with r.Height, the height NewsHeight produced for these
            // rows, as the limit yields the same row count and column width; the 1 adds a pixel of
            // slack to the fit test.
            NewsHeight(g, r.Width, r.Height + 1, out rows, out colW);
            // Must match the column rule in NewsHeight or items would land in the wrong slots.
            int cols = r.Width > Theme.Px(560) ? 2 : 1;
            int gap = Theme.Px(24);

            ColorText.Text(g, "✨  " + NewsTitle, _fNewsCap, new Rectangle(r.X + Theme.Px(24), r.Y + Theme.Px(14), r.Width - Theme.Px(48), Theme.Px(20)), Theme.AccentHi, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);

            // The same row heights used for sizing, so each row starts exactly where the block
            // height allowed for it.
            var rowH = NewsRowHeights(g, colW, cols);
            // Only items in rows that fit are drawn; the rest of the feed is silently left out.
            int fitted = Math.Min(News.Count, rows * cols);
            int y = r.Y + Theme.Px(44);
            var body = Color.FromArgb(200, 206, 211);

            for (int i = 0; i < fitted; i++)
            {
                int col = i % cols, row = i / cols;
                // y moves down by the previous row's height when an item starts a new row.
                if (col == 0 && row > 0) y += rowH[row - 1];
                int x = r.X + Theme.Px(24) + col * (colW + gap);

                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var bullet = new SolidBrush(Theme.Accent))
                    g.FillEllipse(bullet, x, y + Theme.Px(6), Theme.Px(6), Theme.Px(6));
                g.SmoothingMode = SmoothingMode.None;

                int tx = x + Theme.Px(14), tw = colW - Theme.Px(14);
                // Uses the same column width as NewsRowHeights so the split, and therefore the
                // height, matches what was measured.
                var (head, headW, first, rest) = SplitNews(g, i, tw);

                ColorText.Text(g, head, _fNewsT, new Point(tx, y), Theme.Text, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
                // The first body fragment continues on the headline's line, right after the bold
                // text.
                if (first.Length > 0) ColorText.Text(g, first, _fNews, new Point(tx + headW, y + 1), body, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);

                // Second line onwards in the same colour as the first, so the continuation
                // doesn't read as a second headline.
                if (rest.Length > 0)
                    ColorText.Text(g, rest, _fNews, new Rectangle(tx, y + _fNews.Height + Theme.Px(3), tw, RestHeight(g, rest, tw)), body, WrapL);
            }
        }
    }
}
