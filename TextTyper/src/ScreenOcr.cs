/*
 * Recognises text in a captured image and scores or annotates the result. RecognizeAsync makes a
 * grey copy, stretches its contrast and inverts it on dark backgrounds. It then runs the
 * recogniser at several scales chosen from the measured text height, and votes among the readings.
 * RunScaled resizes with the bicubic Resize/Pass/Cubic chain, pads with the border colour and
 * hands the buffer to RunAsync. Every temporary pixel buffer is zeroed once it has been used.
 * AmbiguousHint and Accuracy work on finished text only.
 */
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Globalization;
using Windows.Media.Ocr;

namespace TextTyper;

// Texterkennung am Bildschirm (Windows.Media.Ocr). Liest einen Bereich/Fenster
// und gibt den gefundenen Text zurück.
internal static class ScreenOcr
{
    private const int Pad = 24;
    private const int TargetFont = 36;   // angepeilte Texthöhe in Pixeln
    private const long PixelBudget = 60_000_000;
    private const string SameShape = "cosuvwxz";

    // Engine nach den Profilsprachen, sonst mit der ersten verfügbaren Erkennungssprache.
    public static OcrEngine? CreateEngine()
    {
        try
        {
            // Profile languages come first; otherwise the first installed recogniser language is
            // used. Any exception is logged and yields null, the same as having no language at
            // all.
            var e = OcrEngine.TryCreateFromUserProfileLanguages();
            if (e != null) return e;
            var first = OcrEngine.AvailableRecognizerLanguages.FirstOrDefault();
            return first == null ? null : OcrEngine.TryCreateFromLanguage(first);
        }
        catch (Exception e)
        {
            Log.Write("OCR nicht verfügbar: " + e.Message);
            return null;
        }
    }

    public static string NoLanguage => Lang.T("Keine Sprache für die Texterkennung installiert. Einstellungen › Zeit und Sprache › Sprache und Region › Sprache (z. B. Deutsch) › Sprachoptionen › „Optische Zeichenerkennung“ hinzufügen (bzw. unter Optionale Features).");

    // raw: nur Graustufen, kein Autodetect, keine Skalierung.
    public static async Task<OcrResult> RecognizeAsync(Pixels img, bool raw = false)
    {
        if (img == null || img.Width < 2 || img.Height < 2) return new OcrResult("", null, null, Lang.T("Kein Bild."));
        var engine = CreateEngine();
        if (engine == null) return new OcrResult("", null, null, NoLanguage);
        string? lang = engine.RecognizerLanguage?.LanguageTag;
        int max = (int)OcrEngine.MaxImageDimension;
        if (raw)
        {
            // The raw path skips stretching, inversion, scaling and padding, and recognises the
            // grey image once.
            return new OcrResult((await RunAsync(engine, Gray(img), img.Width, img.Height)).Text, lang, "roh");
        }
        var (gray, w, h, inv) = await Task.Run(() =>
        {
            var g = Stretch(Gray(img));
            // A mean border brightness below 110 counts as a dark background, so the image is
            // inverted to give dark text on light.
            bool invert = BorderMean(g, img.Width, img.Height) < 110;
            if (invert)                               // dunkler Hintergrund: umdrehen
                for (int i = 0; i < g.Length; i++) g[i] = (byte)(255 - g[i]);
            return (g, img.Width, img.Height, invert);
        });
        string invTxt = inv ? "invertiert" : "normal";
        var all = new List<(string Text, double Scale, string Variant)>();
        double font = 0;
        try
        {
            // font ist die Texthöhe im Originalbild, gemessen über den Median der Zeilenhöhen
            // der ersten Erkennung, die etwas liefert.
            double first = Math.Min(h <= 400 ? 2 : 1, Fit(w, h, max));
            foreach (double probe in new[] { first, 3 })
            {
                // The loop stops once a probe would exceed the engine's size limit or the pixel
                // budget.
                if (probe > Fit(w, h, max) || (long)(w * probe * h * probe) > PixelBudget) break;
                var (t, m) = await RunScaled(engine, gray, w, h, probe);
                all.Add((t, probe, invTxt));
                // Dividing by the probe converts the median height back to original pixels; for
                // example, a median of 30 at 2× gives a font of 15.
                font = m / probe;
                if (font > 0) break;
            }
            // If no probe found a line with words, the result is empty, but the readings gathered
            // so far are still returned as votes.
            if (font <= 0) return new OcrResult("", lang, invTxt) { Votes = all };
            // Weitere Stufen, die nächsten an der Zielhöhe zuerst, solange das Pixelbudget reicht.
            long spent = 0;
            // Only scales that put the text between 18 and 60 px and have not already run are
            // kept. For a font of 12 these are 1.5 to 4, ordered by closeness to 36: 3, then 2.5
            // and 3.5, then 2, 4 and 1.5.
            foreach (double probe in new[] { 1.0, 1.5, 2, 2.5, 3, 3.5, 4 }.Where(p => p <= Fit(w, h, max) && p * font >= 18 && p * font <= 60
                    && all.All(c => c.Scale != p)).OrderBy(p => Math.Abs(p * font - TargetFont)))
            {
                long put = (long)(w * probe * h * probe);
                // The budget counts only these extra stages, and the first stage that does not fit
                // ends the loop even if a smaller one would.
                if (spent + put > PixelBudget) break;
                spent += put;
                var (t, _) = await RunScaled(engine, gray, w, h, probe);
                all.Add((t, probe, invTxt));
            }
        }
        finally { Array.Clear(gray); }
        // Fassungen, die bis auf Leerzeichen gleich sind, bilden eine Gruppe; es gewinnt die Gruppe mit dem meisten
        // Text und den meisten Stimmen, bei Gleichstand die mit einer Stufe am nächsten an der Zielhöhe.
        var win = all.Where(c => c.Text.Length > 0).GroupBy(c => RemoveSpaces(c.Text))
            .OrderByDescending(g => g.Key.Count(c => c != '\n') + g.Count())
            .ThenBy(g => g.Min(c => Math.Abs(c.Scale * font - TargetFont))).FirstOrDefault();
        // This is reached only when every reading was empty.
        if (win == null) return new OcrResult("", lang, invTxt) { Votes = all };
        // Inside the winning group, the exact text seen most often wins; on a tie, the one with
        // fewer spaces wins.
        var agreeing = win.GroupBy(c => c.Text).OrderByDescending(g => g.Count()).ThenBy(g => g.Key.Count(c => c == ' ')).First();
        var best = agreeing.First();
        // The description names the variant, the scale and how many of all readings matched the
        // chosen text exactly.
        return new OcrResult(best.Text, lang, $"{best.Variant} {best.Scale:0.#}×, {agreeing.Count()}/{all.Count} gleich") { Votes = all };
    }

    /// <summary>
    /// This is the largest scale that leaves room for 2 × Pad of padding within the engine limit,
    /// and it is never below 0.1. With a limit of 1048, an 800×200 image gives min(1000/800,
    /// 1000/200) = 1.25.
    /// </summary>
    private static double Fit(int w, int h, int max) => Math.Max(0.1, Math.Min((max - 2.0 * Pad) / w, (max - 2.0 * Pad) / h));

    private static async Task<(string, double)> RunScaled(OcrEngine engine, byte[] g, int w, int h, double s)
    {
        var (buf, bw, bh) = await Task.Run(() =>
        {
            int sw = Math.Max(1, (int)Math.Round(w * s)), sh = Math.Max(1, (int)Math.Round(h * s));
            // A scale within 0.01 of 1 reuses the caller's buffer. The reference check below
            // therefore keeps that buffer from being zeroed.
            var scaled = Math.Abs(s - 1) < 0.01 ? g : Resize(g, w, h, sw, sh);
            // The border median becomes the padding colour, so the added margin matches the
            // background instead of forming a frame.
            byte bg = BorderMedian(scaled, sw, sh);
            var r = AddPad(scaled, sw, sh, Pad, bg);
            if (!ReferenceEquals(scaled, g)) Array.Clear(scaled);
            return (r, sw + 2 * Pad, sh + 2 * Pad);
        });
        try { return await RunAsync(engine, buf, bw, bh); }
        finally { Array.Clear(buf); }
    }

    private static async Task<(string Text, double Median)> RunAsync(OcrEngine engine, byte[] g, int w, int h)
    {
        // Alpha is always 255, so the Premultiplied mode leaves the grey values unchanged.
        var bgra = new byte[w * h * 4];
        for (int i = 0, j = 0; i < g.Length; i++, j += 4)
        {
            bgra[j] = bgra[j + 1] = bgra[j + 2] = g[i];
            bgra[j + 3] = 255;
        }
        try
        {
            using var bmp = Windows.Graphics.Imaging.SoftwareBitmap.CreateCopyFromBuffer(
                bgra.AsBuffer(), Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, w, h,
                Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);
            var result = await engine.RecognizeAsync(bmp);
            var lines = result.Lines.Select(l => l.Text.TrimEnd()).Where(l => l.Length > 0).ToList();
            // Each line is measured by its tallest word, and lines without words are skipped.
            var heights = result.Lines.Where(l => l.Words.Count > 0).Select(l => l.Words.Max(x => x.BoundingRect.Height)).OrderBy(x => x).ToList();
            // With an even count this picks the upper of the two middle values.
            double med = heights.Count == 0 ? 0 : heights[heights.Count / 2];   // Median, nicht größtes Wort — ein G gehört nicht mit ins Maß
            return (string.Join("\n", lines), med);
        }
        finally { Array.Clear(bgra); }
    }

    private static byte[] Gray(Pixels p)
    {
        var g = new byte[p.Width * p.Height];
        var b = p.Bgra;
        for (int i = 0, j = 0; i < g.Length; i++, j += 4)
        {
            // Alpha-mischen: transparente Pixel werden weiß.
            int a = b[j + 3];
            // This is a weighted luma sum of red, green and blue.
            int v = (b[j + 2] * 299 + b[j + 1] * 587 + b[j] * 114) / 1000;
            // Blending against white maps alpha 0 to 255 and leaves alpha 255 as plain luma.
            g[i] = (byte)((v * a + 255 * (255 - a)) / 255);
        }
        return g;
    }

    // Auto-Kontrast mit 1 % Randverlust an beiden Enden
    private static byte[] Stretch(byte[] g)
    {
        var hist = new int[256];
        foreach (byte v in g) hist[v]++;
        // Here cut is 1 % of the pixels; with 10 000 pixels, lo advances past the darkest levels
        // while their running count stays at or below 100.
        int lo = 0, hi = 255, cut = g.Length / 100, acc = 0;
        while (lo < 255 && (acc += hist[lo]) <= cut) lo++;
        acc = 0;
        while (hi > 0 && (acc += hist[hi]) <= cut) hi--;
        // A range narrower than 32 levels is left unstretched, and the input array is returned as
        // is.
        if (hi - lo < 32) return g;
        var map = new byte[256];
        // With lo 20 and hi 220, level 120 maps to 100 × 255 / 200 = 127; values outside the range
        // are clamped to 0 or 255.
        for (int i = 0; i < 256; i++) map[i] = (byte)Math.Clamp((i - lo) * 255 / (hi - lo), 0, 255);
        for (int i = 0; i < g.Length; i++) g[i] = map[g[i]];
        return g;
    }

    private static IEnumerable<byte> Border(byte[] g, int w, int h)
    {
        // The top and bottom rows are read in full, and the side columns skip their corner pixels,
        // giving 2w + 2(h − 2) samples.
        for (int x = 0; x < w; x++) { yield return g[x]; yield return g[(h - 1) * w + x]; }
        for (int y = 1; y < h - 1; y++) { yield return g[y * w]; yield return g[y * w + w - 1]; }
    }

    private static double BorderMean(byte[] g, int w, int h) => Border(g, w, h).Average(v => v);

    private static byte BorderMedian(byte[] g, int w, int h)
    {
        var b = Border(g, w, h).ToArray(); Array.Sort(b); return b[b.Length / 2];
    }

    private static byte[] AddPad(byte[] g, int w, int h, int pad, byte bg)
    {
        int nw = w + 2 * pad;
        var o = new byte[nw * (h + 2 * pad)];
        Array.Fill(o, bg);
        // Each source row is copied to the row pad lines lower and pad columns further in.
        for (int y = 0; y < h; y++) Buffer.BlockCopy(g, y * w, o, (y + pad) * nw + pad, w);
        return o;
    }

    // Bikubik-Skalierung: horizontal, dann vertikal (je 1-D mit vorgerechneten Gewichten).
    internal static byte[] Resize(byte[] src, int w, int h, int nw, int nh)
    {
        var tmp = new float[nw * h];
        // Each output column gathers four weighted source columns across all rows into tmp; the
        // vertical pass then works on those intermediate floats.
        Pass(nw, w, (o, k, wt) =>
        {
            for (int y = 0; y < h; y++) tmp[y * nw + o] += wt * src[y * w + k];
        });
        var dst = new float[nw * nh];
        Pass(nh, h, (o, k, wt) =>
        {
            for (int x = 0; x < nw; x++) dst[o * nw + x] += wt * tmp[k * nw + x];
        });
        var r = new byte[nw * nh];
        // Adding 0.5 before truncation rounds, and the clamp removes the overshoot that negative
        // cubic lobes can cause.
        for (int i = 0; i < r.Length; i++) r[i] = (byte)Math.Clamp((int)(dst[i] + 0.5f), 0, 255);
        return r;
    }

    private static void Pass(int outLen, int inLen, Action<int, int, float> add)
    {
        double ratio = (double)inLen / outLen;
        for (int o = 0; o < outLen; o++)
        {
            // Pixel centres are aligned. When upscaling 2×, output 0 maps to source −0.25, so
            // start is −1 and the taps at −2..1 are clamped to edge pixel 0.
            double src = (o + 0.5) * ratio - 0.5;
            int start = (int)Math.Floor(src);
            float sum = 0;
            var wts = new float[4];
            // The weights are divided by their sum, so even after clamping they add up to 1 and
            // flat areas keep their level.
            for (int t = 0; t < 4; t++) sum += wts[t] = Cubic(src - (start - 1 + t));
            for (int t = 0; t < 4; t++) add(o, Math.Clamp(start - 1 + t, 0, inLen - 1), wts[t] / sum);
        }
    }

    // Catmull-Rom (a = -0.5).
    private static float Cubic(double x)
    {
        x = Math.Abs(x);
        // The kernel returns 1 at distance 0, 0 at distance 1 and 0 from distance 2 on, so only
        // four taps contribute.
        return (float)(x < 1 ? 1.5 * x * x * x - 2.5 * x * x + 1 : x < 2 ? -0.5 * x * x * x + 2.5 * x * x - 4 * x + 2 : 0);
    }

    // Welche Verwechslungsklassen im Text stecken
    public static string? AmbiguousHint(string text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        var classes = Confusable.Where(c => text.IndexOfAny(c.Item1.ToCharArray()) >= 0).Select(c => c.Item2).ToList();
        // The rn/m entry is added when either form appears, since each can be read as the other.
        if (text.Contains("rn", StringComparison.Ordinal) || text.Contains('m')) classes.Add("rn/m");
        var tokens = text.Split(' ', '\n', '\t').Select(t => t.TrimEnd(':', ',', '.', ';'))
            .Where(t => t.Any(char.IsLetter) && t.Any(c => !char.IsLetter(c))).ToList();
        // Buchstaben, die groß und klein gleich aussehen, in Tokens aus Buchstaben und anderen Zeichen.
        var same = SameShape.Where(c => tokens.Any(t => t.Contains(c) || t.Contains(char.ToUpperInvariant(c)))).ToList();
        // For "v2.0" the token mixes letters and non-letters, so v is flagged; the 0 and the 2
        // also bring in the 0/O/o and Z/2 classes.
        if (same.Count > 0) classes.Add(Lang.F("gross/klein {0}", string.Join(", ", same)));
        return classes.Count == 0 ? null : string.Join(", ", classes);
    }

    // Leerzeichen und geschützte Leerzeichen entfernen.
    public static string RemoveSpaces(string text) => new string(text.Where(c => c != ' ' && c != '\u00A0').ToArray());

    // Zeichengruppen, die die Erkennung leicht verwechselt.
    private static readonly (string, string)[] Confusable =
    {
        ("0Oo", "0/O/o"), ("1lI|", "1/l/I/|"), ("5S$", "5/S/$"), ("8B", "8/B"), ("Z2", "Z/2")
    };

    // Übereinstimmung in Prozent (Editierabstand)
    internal static double Accuracy(string expected, string actual)
    {
        int n = expected.Length, m = actual.Length;
        if (n == 0) return m == 0 ? 100 : 0;
        var d = new int[m + 1];
        // The single row d holds the edit distances from the current prefix of expected to every
        // prefix of actual, and diag keeps the old value from the upper-left cell.
        for (int j = 0; j <= m; j++) d[j] = j;
        for (int i = 1; i <= n; i++)
        {
            int diag = d[0]; d[0] = i;
            for (int j = 1; j <= m; j++)
            {
                int s = d[j];
                d[j] = Math.Min(Math.Min(d[j] + 1, d[j - 1] + 1), diag + (expected[i - 1] == actual[j - 1] ? 0 : 1));
                diag = s;
            }
        }
        // "kitten" against "sitting" has distance 3, so the score is 100 × (6 − 3) / 6 = 50. A
        // distance greater than the expected length is clamped to 0.
        return Math.Max(0, 100.0 * (n - d[m]) / n);
    }
}
