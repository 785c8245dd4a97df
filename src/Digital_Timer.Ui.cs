/*
 * Supplies the window's drawing and sound resources: artwork loaded from an assets folder or from
 * embedded resources and cached by name, icon fitting that crops transparent margins, synthesized
 * looping WAV alarms, day and night colour sets, and two custom-painted controls. The controls
 * read a Palette from their Colors field and fall back to the night palette when it is unset, so a
 * theme change means assigning Palettes and repainting. Both controls turn Space and Return into
 * Click, so keyboard and mouse reach the same handlers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Media;
using System.Text;
using System.Windows.Forms;

namespace SyviZo {
/// <summary>Loads and caches artwork from the assets folder or embedded resources.</summary>
public sealed class Artwork : IDisposable {
  private readonly string directory;
  /// <summary>
  /// Owns every loaded bitmap: Load hands out the shared cached instance, and Dispose releases all
  /// of them.
  /// </summary>
  private readonly Dictionary<string, Bitmap> cache = new Dictionary<string, Bitmap>();
  public Artwork(string baseDirectory) { directory = baseDirectory; }
  public Bitmap Load(string name) {
    if (cache.ContainsKey(name)) return cache[name];
    string file = Path.Combine(directory, "assets", name);
    // A file in the assets folder takes precedence over the embedded resource of the same name.
    using (Stream stream = File.Exists(file) ? File.OpenRead(file) : typeof(Artwork).Assembly.GetManifestResourceStream("SYMELOR.Assets." + name)) {
      if (stream == null) throw new FileNotFoundException("Missing artwork: " + name);
      // Copying into a new Bitmap lets the stream and the decoded image be disposed at once while
      // the cached copy stays usable.
      using (Image image = Image.FromStream(stream)) cache[name] = new Bitmap(image);
    }
    return cache[name];
  }
  /// <summary>Finds visible alpha, scales it into 48x24, and preserves alpha.</summary>
  public static Bitmap FitIcon(Bitmap source) {
    // The box starts inverted so any visible pixel widens it; if none is found, right stays below
    // left.
    int left = source.Width, top = source.Height, right = -1, bottom = -1;
    // Pixels with alpha 8 or less count as empty margin.
    for (int y = 0; y < source.Height; y++) for (int x = 0; x < source.Width; x++)
      if (source.GetPixel(x, y).A > 8) { left = Math.Min(left, x); top = Math.Min(top, y); right = Math.Max(right, x); bottom = Math.Max(bottom, y); }
    var result = new Bitmap(48, 24);
    // A fully transparent source yields a blank 48x24 bitmap.
    if (right < left) return result;
    Rectangle crop = Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
    // One scale fits both limits: a 100x40 crop scales by min(0.48, 0.6) = 0.48 to 48x19 and is
    // drawn at offset (0, 2), centred.
    double scale = Math.Min(48.0 / crop.Width, 24.0 / crop.Height);
    // Each side is at least one pixel, so very thin shapes still produce output.
    int w = Math.Max(1, (int)Math.Round(crop.Width * scale)), h = Math.Max(1, (int)Math.Round(crop.Height * scale));
    using (Graphics g = Graphics.FromImage(result)) { g.InterpolationMode = InterpolationMode.HighQualityBicubic;
      g.DrawImage(source, new Rectangle((48 - w) / 2, (24 - h) / 2, w, h), crop, GraphicsUnit.Pixel); }
    return result;
  }
  public void Dispose() { foreach (var image in cache.Values) image.Dispose(); cache.Clear(); }
}

/// <summary>Generates in-memory PCM/WAV alarms and plays them in a loop.</summary>
public sealed class AlarmEngine : IDisposable {
  public static readonly string[] Names = { "Digital beep", "Soft chime", "Classic bell", "Silent", "Custom WAV…" };
  private SoundPlayer player;
  private MemoryStream memory;
  public static byte[] CreateWave(string name) {
    // Each row holds a frequency in hertz and a duration in seconds, and a zero frequency writes
    // silence. Names other than the two matched, including Silent, use the last table.
    double[,] s = name == "Soft chime" ? new double[,] { { 523.25, .38 }, { 659.25, .38 }, { 783.99, .8 }, { 0, .7 } }
      : name == "Classic bell" ? new double[,] { { 1046.5, .6 }, { 0, .15 }, { 1046.5, .6 }, { 0, .7 } }
      : new double[,] { { 880, .18 }, { 0, .12 }, { 880, .18 }, { 0, .12 }, { 1108, .32 }, { 0, .6 } };
    using (var pcm = new MemoryStream())
    using (var bw = new BinaryWriter(pcm)) {
      for (int k = 0; k < s.GetLength(0); k++) { double f = s[k, 0], d = s[k, 1];
        // At 22050 samples per second, a 0.18-second row gives 3969 samples. The envelope rises
        // over the first 0.012 seconds and falls over the last 0.03, so each segment starts and
        // ends at zero amplitude.
        for (int i = 0; i < (int)(22050 * d); i++) { double t = i / 22050.0, e = Math.Min(1, t / .012) * Math.Min(1, (d - t) / .03);
          // Every sound except Digital beep also decays exponentially within each segment.
          if (name != "Digital beep") e *= Math.Exp(-3.5 * t);
          double v = Math.Sin(2 * Math.PI * f * t);
          // Adds an overtone at 2.76 times the frequency at 0.3 strength; dividing by 1.3 keeps
          // the sum within ±1.
          if (name == "Classic bell") v = (v + .3 * Math.Sin(2 * Math.PI * f * 2.76 * t)) / 1.3;
          // The factor 13000 keeps every sample inside the 16-bit range.
          bw.Write((short)(f == 0 ? 0 : 13000 * e * v)); } }
      byte[] data = pcm.ToArray();
      using (var wav = new MemoryStream())
      using (var w = new BinaryWriter(wav)) {
        // RIFF/WAVE header: the RIFF size counts the 36 header bytes that follow it plus the data,
        // and the format chunk is 16 bytes long.
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + data.Length); w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16);
        // PCM, mono, 22050 Hz, byte rate 44100 (22050 samples of 2 bytes), block alignment 2, 16
        // bits per sample.
        w.Write((short)1); w.Write((short)1); w.Write(22050); w.Write(44100); w.Write((short)2); w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(data.Length); w.Write(data); return wav.ToArray(); } }
  }
  /// <summary>
  /// Stopping first releases any previous player and stream. Silent leaves nothing playing; the
  /// custom value is passed to SoundPlayer as a file location; a generated stream stays in a field
  /// until Stop disposes it.
  /// </summary>
  public void Play(string name, string custom) { Stop(); if (name == "Silent") return; if (name == "Custom WAV…") player = new SoundPlayer(custom); else { memory = new MemoryStream(CreateWave(name)); player = new SoundPlayer(memory); }
    // On a load or play failure, the new player is released before the exception reaches the
    // caller.
    try { player.Load(); player.PlayLooping(); } catch { Stop(); throw; } }
  public void Stop() { if (player != null) { player.Stop(); player.Dispose(); player = null; } if (memory != null) { memory.Dispose(); memory = null; } }
  public void Dispose() { Stop(); }
}

/// <summary>App-wide semantic colors for the day and night themes.</summary>
public sealed class Palette {
  public Color Background, Panel, Field, Header, Text, Muted, Accent, Line, Alert;
  /// <summary>
  /// Each call builds a new instance, so editing one Palette affects only the controls that hold
  /// that instance.
  /// </summary>
  public static Palette Get(bool night) { return night
    ? new Palette { Background = C("101722"), Panel = C("192333"), Field = C("30343b"), Header = C("3b4149"), Text = C("eef4ff"), Muted = C("a9b7ce"), Accent = C("84bcf0"), Line = C("59616d"), Alert = C("ff987f") }
    : new Palette { Background = C("ffffff"), Panel = C("dce8f5"), Field = C("f7fafe"), Header = C("e5eefa"), Text = C("1e2937"), Muted = C("4d6380"), Accent = C("1659a2"), Line = C("c0cfe3"), Alert = C("c64232") }; }
  private static Color C(string hex) { return ColorTranslator.FromHtml("#" + hex); }
}

/// <summary>48x48 media control button drawn with vector shapes.</summary>
public sealed class SymbolButton : Control {
  /// <summary>
  /// Symbol selects the drawing in OnPaint and is also the accessible name; an unrecognised value
  /// paints only the background. hover selects the lighter fill while the mouse is over the button.
  /// </summary>
  public string Symbol; public Palette Colors; private bool hover;
  public SymbolButton(string symbol) { Symbol = symbol; Size = new Size(48, 48); Cursor = Cursors.Hand; TabStop = true; AccessibleName = symbol;
    SetStyle(ControlStyles.UserPaint | ControlStyles.StandardClick | ControlStyles.Selectable | ControlStyles.StandardDoubleClick | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    MouseEnter += delegate { hover = true; Invalidate(); }; MouseLeave += delegate { hover = false; Invalidate(); };
    GotFocus += delegate { Invalidate(); }; LostFocus += delegate { Invalidate(); };
    // Space and Return raise Click, and suppressing the key press keeps the key from also being
    // handled as typed input.
    KeyDown += delegate(object sender, KeyEventArgs e) { if (Enabled && (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return)) { OnClick(EventArgs.Empty); e.SuppressKeyPress = true; } }; }
  protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
  /// <summary>
  /// Taking focus on a mouse press makes the focus outline appear.
  /// </summary>
  protected override void OnMouseDown(MouseEventArgs e) { Focus(); base.OnMouseDown(e); }
  /// <summary>
  /// Declaring these as input keys lets them reach KeyDown instead of being used for dialog
  /// navigation.
  /// </summary>
  protected override bool IsInputKey(Keys keyData) { switch (keyData & Keys.KeyCode) { case Keys.Return: case Keys.Space: return true; } return base.IsInputKey(keyData); }
  protected override void OnPaint(PaintEventArgs e) {
    base.OnPaint(e); Palette p = Colors ?? Palette.Get(true); Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
    // Transport symbols are drawn as circles with fixed fill colours, independent of the palette;
    // close has its own fixed pair, and the rest use the palette's Field colour.
    bool round = Symbol == "play" || Symbol == "pause" || Symbol == "stop" || Symbol == "reset" || Symbol == "round";
    Color fill = round ? ColorTranslator.FromHtml(hover ? "#43536c" : "#292e40") : Symbol == "close" ? ColorTranslator.FromHtml(hover ? "#e05b4c" : "#c75050") : p.Field;
    var r = new RectangleF(2, 2, Width - 4, Height - 4);
    using (Brush brush = new SolidBrush(fill)) { if (round) g.FillEllipse(brush, r); else g.FillRectangle(brush, r); }
    if (Focused) using (Pen focus = new Pen(p.Accent, 2)) { if (round) g.DrawEllipse(focus, r); else g.DrawRectangle(focus, 2, 2, Width - 4, Height - 4); }
    // Glyph coordinates scale with the shorter side m: for 48 pixels, a is about 14.9, b about
    // 33.1 and c is 24, which frames each glyph in the middle of the button.
    Color ink = !Enabled ? p.Muted : round || Symbol == "close" ? Color.White : p.Text; float m = Math.Min(Width, Height); float a = m * .31f, b = m * .69f, c = m * .5f;
    using (Brush fg = new SolidBrush(ink))
    using (Pen pen = new Pen(ink, Math.Max(1.5f, m * .055f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round }) {
      if (Symbol == "play") g.FillPolygon(fg, new[] { new PointF(a, a), new PointF(b + 2, c), new PointF(a, b) });
      else if (Symbol == "pause") { g.FillRectangle(fg, a, a, m * .11f, b - a); g.FillRectangle(fg, c + m * .05f, a, m * .11f, b - a); }
      else if (Symbol == "stop") g.FillRectangle(fg, a, a, b - a, b - a);
      else if (Symbol == "reset") { g.DrawArc(pen, m * .26f, m * .28f, m * .48f, m * .48f, 220, -310); g.DrawLines(pen, new[] { new PointF(m * .6f, m * .18f), new PointF(m * .48f, m * .28f), new PointF(m * .6f, m * .38f) }); }
      else if (Symbol == "round") { g.DrawLine(pen, a, a, a, b); g.FillPolygon(fg, new[] { new PointF(a, a), new PointF(b, a + m * .09f), new PointF(a, c) }); }
      else if (Symbol == "close") { g.DrawLine(pen, a, a, b, b); g.DrawLine(pen, a, b, b, a); }
      else if (Symbol == "restore") { g.DrawRectangle(pen, a + 3, a - 1, b - a, b - a - 2); using (Brush back = new SolidBrush(fill)) g.FillRectangle(back, a - 1, a + 4, b - a, b - a - 1); g.DrawRectangle(pen, a - 1, a + 4, b - a, b - a - 1); }
      else if (Symbol == "mini") { g.DrawRectangle(pen, a - 2, a, b - a + 4, b - a); g.FillRectangle(fg, c, c, b - c, b - c); } } }
}

/// <summary>Day/night toggle control with keyboard and focus support.</summary>
public sealed class ThemeSwitch : Control {
  /// <summary>
  /// Night only selects the label and knob position; the control does not change it on click, so a
  /// Click handler must toggle it and repaint.
  /// </summary>
  public bool Night; public Palette Colors;
  public ThemeSwitch() { Size = new Size(104, 30); Cursor = Cursors.Hand; TabStop = true; SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    GotFocus += delegate { Invalidate(); }; LostFocus += delegate { Invalidate(); }; }
  protected override bool IsInputKey(Keys keyData) { switch (keyData & Keys.KeyCode) { case Keys.Return: case Keys.Space: return true; } return base.IsInputKey(keyData); }
  /// <summary>
  /// Space and Return raise Click, matching a mouse press.
  /// </summary>
  protected override void OnKeyDown(KeyEventArgs e) { if (Enabled && (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return)) { OnClick(EventArgs.Empty); e.SuppressKeyPress = true; } base.OnKeyDown(e); }
  protected override void OnPaint(PaintEventArgs e) { Palette p = Colors ?? Palette.Get(true);
    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
    TextRenderer.DrawText(e.Graphics, Night ? "Night" : "Day", Font, new Point(0, 8), p.Muted);
    // A 20-pixel pen with round caps draws the track as a pill from x 65 to x 89.
    using (var pen = new Pen(p.Accent, 20) { StartCap = LineCap.Round, EndCap = LineCap.Round }) e.Graphics.DrawLine(pen, 65, 15, 89, 15);
    // The knob is centred on the track's right end for night and its left end for day.
    using (Brush b = new SolidBrush(p.Panel)) e.Graphics.FillEllipse(b, (Night ? 89 : 65) - 8, 7, 16, 16);
    if (Focused) ControlPaint.DrawFocusRectangle(e.Graphics, ClientRectangle, p.Accent, p.Background); }
}
}
