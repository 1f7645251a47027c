using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Windows.Forms;
using static SelectOR.Theme;

namespace SelectOR;

/// <summary>
/// Cartelera de salidas programadas con el look de los paneles de estación.
/// Por fila: hora / día, RUTA·RECORRIDO en grande, composición del tren y a la
/// derecha el estado (en una paleta tipo flap), quién, y la prima.
/// </summary>
public sealed class SchedBoard : CardListBase {
  // Cabecera y leyendas de columna.
  public string Title = "SALIDAS PROGRAMADAS";
  public string Hint = "";
  public string[] Heads = { "SALIDA", "DESTINO · RECORRIDO", "TREN", "ESTADO", "PRIMA" };
  // Etiquetas localizables. "cualquier tren" = libre por familia; LblAny es el
  // fallback cuando la familia no es ni viajeros ni mercancías.
  public string LblAnyPax = "cualquier tren de viajeros";
  public string LblAnyFreight = "cualquier tren de mercancías";
  public string LblAny = "cualquier tren";
  public string LblDrawing = "dibujando…";
  public string LblNoImage = "sin composición 2D";
  public string LblNoTrain = "sin tren asignado";

  static readonly Color Amber = Color.FromArgb(255, 196, 64);
  static readonly Color AmberDim = Color.FromArgb(150, 116, 40);
  static readonly Color BoardBg = Color.FromArgb(11, 12, 13);
  static readonly Color Line = Color.FromArgb(24, 27, 29);
  static readonly Color Grey = Color.FromArgb(138, 143, 148);

  // Texto de una línea, centrado en vertical, sin prefijos ni relleno.
  const TextFormatFlags TF = TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;

  // Columnas de ancho fijo (en px @96dpi, ×escala) salvo DESTINO·RECORRIDO y TREN,
  // que se reparten lo que queda. Así el texto coincide con la cabecera en cualquier
  // DPI / escala de UI.
  const int PadPx = 16, GapPx = 14;

  // Cada salida son DOS franjas: arriba la raya del servicio (hora/ruta/tren/estado/prima);
  // debajo el aviso, el recorrido y la composición.
  static int BandA => Px(30);
  static int BandGap => Px(6);
  static int BandB => Px(44);

  // Los textos monoespaciados escalan con la escala de UI y el DPI de la pantalla.
  readonly Font _fH = Theme.Font(7.75f, FontStyle.Bold), _fTitle = Theme.Font(9f, FontStyle.Bold);
  readonly Font _fClock = new("Consolas", 15f * UiScale * DpiComp, FontStyle.Bold);
  readonly Font _fTime = new("Consolas", 19f * UiScale * DpiComp, FontStyle.Bold);
  readonly Font _fSmallMono = new("Consolas", 10f * UiScale * DpiComp, FontStyle.Bold); // HH:mm bajo la hora
  readonly Font _fUntil = Theme.Font(8f);
  readonly Font _fRoute = new("Consolas", 11.5f * UiScale * DpiComp, FontStyle.Bold);
  readonly Font _fPath = Theme.Font(9f), _fNote = Theme.Font(8.25f, FontStyle.Italic), _fTrain = Theme.Font(8.25f, FontStyle.Bold);
  readonly Font _fFlap = new("Consolas", 10.5f * UiScale * DpiComp, FontStyle.Bold);
  readonly Font _fWho = Theme.Font(8f);
  readonly Font _fRight = Theme.Font(11f, FontStyle.Bold), _fRightS = Theme.Font(7.75f);
  // Miniatura de la composición: caché persistente — se decodifica una vez y se reusa
  // (null también se cachea).
  readonly Dictionary<string, Bitmap> _img = new();
  // Versión reducida a la anchura de la franja, cacheada por salida.
  readonly Dictionary<string, (int w, Bitmap bmp)> _fit = new();
  readonly HashSet<string> _asked = new(), _loading = new();
  readonly System.Windows.Forms.Timer _clock = new() { Interval = 1000 };

  // Ancho de la primera columna (HORA + aviso "en N"), calculado en SetRows a partir
  // de las filas puestas. La cabecera y todas las filas alinean con los MISMOS cortes (Columns).
  int _c0;

  public SchedBoard() {
    BackColor = BoardBg; _clock.Tick += OnClockTick; _clock.Start();
  }
  protected override void Dispose(bool disposing) {
    if (disposing) {
      _clock.Dispose();
      foreach (var f in new[] { _fH, _fTitle, _fClock, _fTime, _fSmallMono, _fUntil, _fRoute, _fPath, _fNote, _fTrain, _fFlap, _fWho, _fRight, _fRightS }) f.Dispose();
      foreach (var b in _img.Values) b?.Dispose();
      foreach (var (_, b) in _fit.Values) b?.Dispose();
      _img.Clear(); _fit.Clear();
    }
    base.Dispose(disposing);
  }

  protected override int MaxCols => 1;
  protected override int CardH => Px(104);
  protected override int Gap => 0; // la línea inferior separa la fila
  int HeadH => Px(64);
  protected override int TopOffset => HeadH;

  public sealed class Row {
    public string Id;
    public bool HasTrain, Past, Now, NextDay;
    public string Time = ""; public string UntilLabel = ""; public string UntilTime = "";
    public string Day = ""; public string Route = ""; public string Path = ""; public string Note = "";
    public string Train = ""; public string Kind = "";
    public string State = ""; public string StateText = ""; public Color StateColor = Color.Gray;
    public string Who = ""; public string Right = ""; public string RightSub = "";
  }

  // Cargador de imágenes: devuelve el fichero de la composición de una fila (lo pone quien usa la ventana).
  public Func<Row, Task<string>> ImageLoader;

  // El reloj de la cabecera: sólo se repinta la cabecera.
  void OnClockTick(object sender, EventArgs e) {
    // Only the header strip is invalidated, so the rows are not repainted every second.
    if (Visible && IsHandleCreated) Invalidate(new Rectangle(0, 0, ClientSize.Width, HeadH));
  }

  public void SetRows(IEnumerable<Row> rows) {
    var ids = new HashSet<string>();
    BeginUpdate(); Items.Clear();
    foreach (var r in rows) { Items.Add(r); ids.Add(r.Id); }
    EndUpdate();
    // Ancho de la primera columna (la mayor entre HORA, "en N" y el día).
    int c0 = Px(96);
    foreach (Row r in Items) {
      c0 = Math.Max(c0, TW(r.Time, _fTime));
      c0 = Math.Max(c0, UntilW(r));
      c0 = Math.Max(c0, TW((r.Now ? "● " : "") + r.Day.ToUpperInvariant(), _fH));
    }
    // Px(96) is the minimum; every row is measured, so all rows and the header share one
    // first-column width.
    _c0 = c0 + Px(4);
    // Cached images of ids that are no longer listed are disposed and forgotten, including _asked,
    // so a row that comes back is requested again.
    foreach (var k in new List<string>(_img.Keys))
      if (!ids.Contains(k)) { _img[k]?.Dispose(); _img.Remove(k); _asked.Remove(k); DropFit(k); }
    Relayout();
  }
  static int TW(string s, Font f) => string.IsNullOrEmpty(s) ? 0 : ColorText.LineWidth(s, f);
  /// <summary>
  /// This must add up the same widths and gaps used when painting the "until" line, otherwise the
  /// first column could clip it.
  /// </summary>
  int UntilW(Row r) => TW(r.UntilLabel, _fUntil) + Px(5) + TW(r.UntilTime, _fSmallMono) + (r.NextDay ? Px(5) + TW("+1", _fH) + Px(8) : 0);

  void DropFit(string id) { if (_fit.TryGetValue(id, out var f)) { f.bmp?.Dispose(); _fit.Remove(id); } }
  Bitmap Fit(string id, Bitmap img, int maxW) {
    // An image that already fits is returned as is, so only wider images get a scaled copy in
    // _fit.
    if (img == null || img.Width <= maxW) return img;
    // The cached copy is reused only while the strip width is unchanged; a resize rebuilds it.
    if (_fit.TryGetValue(id, out var f) && f.w == maxW) return f.bmp;
    // On a width mismatch the old scaled copy is disposed before being replaced; on a miss f is
    // default, so bmp is null and nothing is disposed.
    f.bmp?.Dispose();
    // The height keeps the aspect ratio, for example 400×60 scaled to a width of 200 gives 30, and
    // it is never below 1 pixel.
    int h = Math.Max(1, (int)Math.Round(img.Height * (maxW / (double)img.Width)));
    var b = new Bitmap(maxW, h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
    using (var g = Graphics.FromImage(b)) { g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.PixelOffsetMode = PixelOffsetMode.HighQuality; g.DrawImage(img, new Rectangle(0, 0, maxW, h)); }
    _fit[id] = (maxW, b);
    return b;
  }

  // Cinco columnas con los MISMOS cortes que la cabecera.
  int[] Cols5(int w) {
    // Five columns leave four gaps, plus padding on both sides.
    int overhead = Px(GapPx) * 4 + Px(PadPx) * 2;
    int c0 = Math.Max(Px(96), _c0), c3 = Px(150), c4 = Px(120);
    // The two flexible columns always get at least Px(320), even if the total then overflows the
    // width.
    int rest = Math.Max(Px(320), w - c0 - c3 - c4 - overhead);
    // The route column takes 42% of the rest, kept between Px(170) and Px(330); the train column
    // gets what remains.
    int c1 = Math.Max(Px(170), Math.Min(Px(330), (int)(rest * 0.42)));
    return new[] { c0, c1, rest - c1, c3, c4 };
  }
  (int[] x, int[] w) Columns(int left, int width) {
    var cw = Cols5(width); var cx = new int[5]; var ow = new int[5];
    int xx = left + Px(PadPx);
    for (int i = 0; i < 5; i++) { cx[i] = xx; ow[i] = cw[i]; xx += cw[i] + Px(GapPx); }
    // The last column is widened or narrowed to end exactly at the right padding, but is never
    // narrower than Px(40).
    ow[4] = Math.Max(Px(40), left + width - Px(PadPx) - cx[4]); // la última cierra el borde derecho
    return (cx, ow);
  }

  protected override void OnPaint(PaintEventArgs e) {
    // With rows, the base class paints the cards and AfterPaint paints the header; without rows,
    // only the header and the empty text are drawn here.
    if (Items.Count > 0) { base.OnPaint(e); return; }
    var g = e.Graphics; g.Clear(BackColor); PaintHead(g);
    // Vacía pintada con su texto, no sólo la cabecera.
    if (!string.IsNullOrEmpty(EmptyText)) ColorText.Text(g, EmptyText, FMsg, new Rectangle(Px(20), HeadH + Px(30), ClientSize.Width - Px(40), Px(60)), Grey, TextFormatFlags.WordBreak | TextFormatFlags.HorizontalCenter);
  }

  protected override void PaintCard(Graphics g, int i, Rectangle rc, bool sel, bool hov) {
    // Cards scrolled under the header are skipped, because AfterPaint draws the header over them
    // anyway.
    if (rc.Bottom < HeadH) return; // bajo la cabecera: no se ve
    if (Items[i] is not Row r) return;
    using (var bg = new SolidBrush(sel ? Color.FromArgb(28, 52, 32) : hov ? Color.FromArgb(22, 24, 26) : (i & 1) == 0 ? BoardBg : Color.FromArgb(15, 17, 18))) g.FillRectangle(bg, rc);
    if (sel || r.Now) using (var a = new SolidBrush(sel ? Theme.Accent : Color.FromArgb(120, 120, 220, 120))) g.FillRectangle(a, rc.X, rc.Y, Px(3), rc.Height);
    using (var p = new Pen(Line)) g.DrawLine(p, rc.X, rc.Bottom - 1, rc.Right, rc.Bottom - 1);
    var (cx, cw) = Columns(rc.X, rc.Width);
    // Both bands and their gap are centred vertically in the card: with CardH 104 and bands
    // 30+6+44, there are 12 px above and below at scale 1.
    int yA = rc.Y + (rc.Height - BandA - BandGap - BandB) / 2;
    int yB = yA + BandA + BandGap, half = BandB / 2;
    // Past rows are dimmed to 55% of each channel; the flap uses its own 60%.
    Color dim(Color w) => r.Past ? Color.FromArgb(w.R * 55 / 100, w.G * 55 / 100, w.B * 55 / 100) : w;
    Rectangle A(int x) => new(cx[x], yA, cw[x], BandA);
    Rectangle B1(int x) => new(cx[x], yB, cw[x], half);
    Rectangle B2(int x) => new(cx[x], yB + half, cw[x], BandB - half);
    using (var dv = new Pen(Color.FromArgb(30, 33, 36)))
      for (int d = 1; d < 5; d++) { int x = cx[d] - Px(14) / 2 - 1; g.DrawLine(dv, x, yA + Px(2), x, yB + BandB - Px(2)); }
    ColorText.Text(g, r.Time, _fTime, A(0), dim(Amber), TF);
    {
      // "en N días HH:mm" bajo la hora, y el día debajo.
      var hr = B1(0); int uw = TW(r.UntilLabel, _fUntil);
      ColorText.Text(g, r.UntilLabel, _fUntil, new Rectangle(hr.X, hr.Y, uw + Px(2), hr.Height), dim(Grey), TF);
      int ux = hr.X + uw + Px(5), uh = TW(r.UntilTime, _fSmallMono);
      ColorText.Text(g, r.UntilTime, _fSmallMono, new Rectangle(ux, hr.Y, uh + Px(2), hr.Height), dim(Color.FromArgb(232, 178, 64)), TF);
      ux += uh + Px(5);
      if (r.NextDay) { // +1 tipo pill
        int h = Px(14), pw = TW("+1", _fH) + Px(8);
        var pr = new Rectangle(ux, hr.Y + (hr.Height - h) / 2, pw, h);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Theme.FillRound(g, pr, Px(3), Color.FromArgb(r.Past ? 30 : 46, 255, 196, 64));
        g.SmoothingMode = SmoothingMode.None;
        ColorText.Text(g, "+1", _fH, pr, dim(Amber), TF | TextFormatFlags.HorizontalCenter);
      }
      ColorText.Text(g, (r.Now ? "● " : "") + r.Day.ToUpperInvariant(), _fH, B2(0), r.Now ? Color.FromArgb(120, 220, 120) : dim(Grey), TF);
    }
    ColorText.Text(g, r.Route.ToUpperInvariant(), _fRoute, A(1), dim(Color.White), TF);
    ColorText.Text(g, "→ " + r.Path, _fPath, B1(1), dim(Color.FromArgb(207, 211, 214)), TF);
    if (r.Note.Length > 0) ColorText.Text(g, "«" + r.Note + "»", _fNote, B2(1), dim(AmberDim), TF);
    // Sin modelo asignado — la línea muestra la FAMILIA.
    string anyTrain = r.Kind == "pax" ? LblAnyPax : r.Kind == "freight" ? LblAnyFreight : LblAny;
    ColorText.Text(g, r.HasTrain ? r.Train : anyTrain, _fTrain, A(2), dim(r.HasTrain ? Color.White : Grey), TF);
    // Composición: se pide una sola vez; una vez pedida queda en caché (null = sin imagen).
    var cb = new Rectangle(cx[2], yB, cw[2], BandB);
    Bitmap img = null;
    // TryGetValue sets img to null on a miss, and it also returns a cached null; only rows with a
    // train and never asked start a load.
    if (r.HasTrain && !_img.TryGetValue(r.Id, out img) && !_asked.Contains(r.Id)) RequestImage(r);
    // Sin modelo no se pide nada: figura genérica de la familia.
    if (!r.HasTrain) img = TrainFigures.For(r.Kind, Math.Min(Px(40), cb.Height - Px(6)));
    // While loading, the strip shows the drawing label; once a null is cached it shows the
    // no-image label, and rows without a train show the no-train label only when no generic figure
    // is available.
    string empty = r.HasTrain && _loading.Contains(r.Id) ? LblDrawing : img == null ? "🚆  " + (r.HasTrain ? LblNoImage : LblNoTrain) : null;
    Strip(g, cb, r.HasTrain ? Fit(r.Id, img, cb.Width - Px(16)) : img, empty, _fWho);
    if (r.Past) using (var f = new SolidBrush(Color.FromArgb(120, BoardBg))) g.FillRectangle(f, cb); // las pasadas, atenuadas
    // Estado en su paleta, quién debajo, y la prima a la derecha.
    Flap(g, A(3), r.StateText.ToUpperInvariant(), r.StateColor, r.Past);
    if (r.Who.Length > 0) ColorText.Text(g, r.Who, _fWho, B1(3), Grey, TF | TextFormatFlags.HorizontalCenter);
    // A done state always shows the reward in gold, even on past rows.
    ColorText.Text(g, r.Right, _fRight, A(4), r.State == "done" ? Color.FromArgb(245, 197, 66) : dim(Color.White), TF | TextFormatFlags.Right);
    ColorText.Text(g, r.RightSub, _fRightS, B1(4), Grey, TF | TextFormatFlags.Right);
  }

  /// <summary>Franja redondeada con la imagen a tamaño intrínseco (reducida sólo si no cabe),
  /// o el texto de vacío si no hay imagen.</summary>
  public static void Strip(Graphics g, Rectangle sr, Bitmap img, string emptyText, Font f) {
    g.SmoothingMode = SmoothingMode.AntiAlias;
    Theme.FillRound(g, sr, Px(6), CardPaint.Rail);
    g.SmoothingMode = SmoothingMode.None;
    if (img != null) {
      int w = img.Width, h = img.Height;
      int maxW = sr.Width - Px(16), maxH = sr.Height - Px(4);
      // Width is scaled first and height second, so the image fits in both directions while
      // keeping its ratio.
      if (w > maxW) { h = Math.Max(1, h * maxW / w); w = maxW; }
      if (h > maxH) { w = Math.Max(1, w * maxH / h); h = maxH; }
      // Nearest-neighbour is used when the width is unchanged, so an image drawn at its own size
      // stays pixel-sharp.
      g.InterpolationMode = w == img.Width ? InterpolationMode.NearestNeighbor : InterpolationMode.HighQualityBilinear;
      g.PixelOffsetMode = PixelOffsetMode.Half;
      g.DrawImage(img, new Rectangle(sr.X + Px(8), sr.Y + (sr.Height - h) / 2, w, h));
      g.PixelOffsetMode = PixelOffsetMode.Default;
      return;
    }
    if (!string.IsNullOrEmpty(emptyText))
      ColorText.Text(g, emptyText, f, new Rectangle(sr.X + Px(10), sr.Y, sr.Width - Px(20), sr.Height), Theme.Subtle,
                     TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
  }

  // Paleta tipo flap: dos mitades con la junta en medio y las bisagras a los lados.
  void Flap(Graphics g, Rectangle r, string text, Color c, bool past) {
    g.SmoothingMode = SmoothingMode.AntiAlias;
    var top = new Rectangle(r.X, r.Y, r.Width, r.Height / 2);
    var bottom = new Rectangle(r.X, r.Y + r.Height / 2, r.Width, r.Height - r.Height / 2);
    var face = Color.FromArgb(past ? 26 : 30, past ? 28 : 33, past ? 30 : 36);
    Theme.FillRound(g, r, Px(4), face);
    using (var sheen = new SolidBrush(Color.FromArgb(10, 255, 255, 255))) g.FillRectangle(sheen, top.X + 1, top.Y + 1, top.Width - 2, top.Height - 1);
    g.SmoothingMode = SmoothingMode.None;
    using (var seam = new Pen(Color.FromArgb(14, 15, 16), Math.Max(1, Px(1)))) g.DrawLine(seam, r.X + 1, bottom.Y, r.Right - 2, bottom.Y);
    // Past rows get the state colour at 60% of each channel.
    ColorText.Text(g, text, _fFlap, r, past ? Color.FromArgb(c.R * 60 / 100, c.G * 60 / 100, c.B * 60 / 100) : c, TF | TextFormatFlags.HorizontalCenter);
    using (var hinge = new SolidBrush(Color.FromArgb(60, 64, 68))) {
      g.FillRectangle(hinge, r.X - Px(2), bottom.Y - Px(2), Px(3), Px(4));
      g.FillRectangle(hinge, r.Right - 1, bottom.Y - Px(2), Px(3), Px(4));
    }
  }

  async void RequestImage(Row r) {
    if (ImageLoader == null || r.Id == null) return;
    // The id is marked as asked before the first await, so repaints that happen while loading do
    // not start a second request for the same row.
    _asked.Add(r.Id); _loading.Add(r.Id);
    Bitmap bmp = null;
    try {
      var file = await ImageLoader(r);
      if (!string.IsNullOrEmpty(file)) bmp = await Task.Run(() => VehicleThumbs.Decode(file, Px(40), 0));
    } catch { /* sin imagen no es error */ }
    // After the awaits the control may have been disposed; its Dispose already emptied the caches,
    // so a bitmap that arrives now is disposed here rather than stored where nothing would free
    // it.
    if (IsDisposed) { bmp?.Dispose(); return; } // el control se cerró entretanto: el bitmap es nuestro de tirar
    _loading.Remove(r.Id);
    // A previous bitmap under the same id is disposed before being replaced, and its scaled copy
    // is dropped because it was made from the old image.
    if (_img.TryGetValue(r.Id, out var old)) old?.Dispose();
    DropFit(r.Id);
    // A null result is stored too, and the id stays in _asked, so a failed or empty load is never
    // requested again until SetRows drops the id.
    _img[r.Id] = bmp; // null también cachea: no se vuelve a pedir
    Invalidate();
  }
  protected override void AfterPaint(Graphics g, int first, int last) { PaintHead(g); }

  void PaintHead(Graphics g) {
    var head = new Rectangle(0, 0, ClientSize.Width, HeadH);
    using (var hb = new SolidBrush(BoardBg)) g.FillRectangle(hb, head);
    int pad = Px(18);
    ColorText.Text(g, "🚆  " + Title, _fTitle, new Rectangle(pad, Px(8), head.Width / 2, Px(22)), Amber, TF);
    string now = DateTime.Now.ToString("HH:mm:ss");
    // The clock chip is sized from the current time text so it grows with the font scale.
    int aw = TextRenderer.MeasureText(now, _fClock, Size.Empty, TextFormatFlags.NoPadding).Width + Px(16);
    var chip = new Rectangle(head.Right - Px(18) - aw, Px(6), aw, Px(26));
    g.SmoothingMode = SmoothingMode.AntiAlias;
    Theme.FillRound(g, chip, Px(4), Color.FromArgb(24, 22, 14));
    g.SmoothingMode = SmoothingMode.None;
    ColorText.Text(g, now, _fClock, chip, Amber, TF | TextFormatFlags.HorizontalCenter);
    if (Hint.Length > 0) ColorText.Text(g, Hint, _fH, new Rectangle(head.Width / 2, Px(8), chip.X - head.Width / 2 - Px(12), Px(22)), Grey, TF | TextFormatFlags.Right);
    // Cinco leyendas sobre sus columnas.
    var (cx, cw) = Columns(Px(2), ClientSize.Width - Px(4));
    // Only the first five headings are drawn, because the layout always has five columns; fewer
    // headings leave columns blank.
    for (int i = 0; i < Heads.Length && i < 5; i++)
      ColorText.Text(g, Heads[i], _fH, new Rectangle(cx[i], Px(40), cw[i], Px(18)), Grey,
                     i == 3 ? TF | TextFormatFlags.HorizontalCenter : i == 4 ? TF | TextFormatFlags.Right : TF);
    using (var p = new Pen(Color.FromArgb(36, 39, 42))) g.DrawLine(p, 0, HeadH - 1, head.Width, HeadH - 1);
  }
}
