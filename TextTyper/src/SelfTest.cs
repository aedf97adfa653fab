/*
 * Runs developer checks without the user interface, each returning 0 for pass and 1 for failure
 * and writing a text report. Render shows the main window off screen in the light and dark theme
 * and puts it into several demo states. After each state it waits for idle and saves a PNG through
 * Save, which first walks the element tree with CheckTree and CheckText to find German or
 * untranslated text in the English interface. OcrTest renders known samples with RenderSample and
 * recognises each one twice; LayoutTest compares the layout tables with Windows. LangIssues and
 * LangChecked are static, so they collect findings across every Save call of one run.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace TextTyper;

// Startaufrufe ohne Benutzeroberfläche für die Entwicklung und die automatische Prüfung.
static class SelfTest
{
    /// <summary>
    /// Writes the identifier of the calling thread's active layout into the buffer as a string;
    /// LayoutTest passes that string to LayoutTable.Load and NameOf.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetKeyboardLayoutName(StringBuilder name);

    // Texte mit bekanntem Inhalt, wie sie die Oberfläche tatsächlich anzeigt.
    // Schrift und Farben liegen nahe an den Programmdialogen und an einer Konsole.
    private static readonly OcrSample[] OcrSamples =
    {
        new("Kennwort Dialog", "Kennwort: Xq7!pL0#aZ",
            "Segoe UI", 14, Colors.Black, Colors.White),
        new("Zwei Zeilen", "Benutzer: svc-backup01\nServer: srv-dc02.firma.local",
            "Segoe UI", 12, Color.FromRgb(26, 26, 26), Color.FromRgb(243, 243, 243)),
        new("Konsole dunkel", "PS C:\\> net user admin Tr4#kL9m",
            "Consolas", 14, Color.FromRgb(204, 204, 204), Color.FromRgb(12, 12, 12)),
        new("Konsole blau", "Passwort: Vk2%Rd8@uW",
            "Lucida Console", 13, Color.FromRgb(238, 237, 240), Color.FromRgb(1, 36, 86)),
        new("Kleine Schrift", "Hz7$Wq2!nB",
            "Segoe UI", 11, Color.FromRgb(51, 51, 51), Color.FromRgb(250, 250, 250)),
        new("Monospace", "gT5-rN8_vY3",
            "Consolas", 16, Colors.Black, Colors.White),
        new("Lizenzschlüssel", "Lizenz: 7HQ2K-9XW4M-P3TRB",
            "Segoe UI", 13, Colors.Black, Colors.White),
    };

    // Oberflächentexte, die in der englischen Oberfläche deutsch oder unübersetzt erscheinen.
    private static readonly List<string> LangIssues = new();
    /// <summary>
    /// Keys have the form "where|line", so the same text in two places is checked twice; its Count
    /// is the number reported in lang.txt.
    /// </summary>
    private static readonly HashSet<string> LangChecked = new();
    /// <summary>
    /// Flags a line if it contains any umlaut or ß anywhere, or one of the listed words as a whole
    /// word in any letter case.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex GermanWords =
        new(@"[äöüÄÖÜß]|\b(und|oder|nicht|der|die|das|den|dem|mit|für|wird|werden|ist|kein|keine|" +
             @"Zeichen|Tastatur|Einstellungen|Bereich|erkennen|löschen|Fenster|Zwischenablage|" +
             @"Eintippen|Abbrechen|Bereit|Sprache|Kennwort|Text erkannt|Ziel)\b",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// The only failures are an exception or, in English mode, at least one language finding;
    /// render.txt records the result either way.
    /// </summary>
    public static async Task<int> Render(string dir)
    {
        try
        {
            dir = Path.GetFullPath(dir);
            Directory.CreateDirectory(dir);
            // Toast.Offscreen is set before any window exists, so every toast shown during the run
            // uses it.
            Toast.Offscreen = true; // der Meldungs- und Zähltext soll nicht am Bildschirm aufblitzen
            foreach (var (theme, name) in new[] { ("Light", "hell"), ("Dark", "dunkel") })
            {
                App.ApplyTheme(theme);
                // Left = -30000 places the window far outside every screen, so it lays out and
                // renders normally without becoming visible or taking focus.
                var w = new MainWindow
                {
                    ShowActivated = false,
                    WindowStartupLocation = WindowStartupLocation.Manual,
                    Left = -30000,
                    Top = 0,
                    ShowInTaskbar = false,
                };
                w.Show();

                w.Demo("Geheim!123", false, false);
                await Idle();
                Save(w.Root, Path.Combine(dir, $"main_{name}.png"));

                // An empty text with the third flag set gives the empty state, saved as main_leer.
                w.Demo("", false, true);
                await Idle();
                Save(w.Root, Path.Combine(dir, $"main_leer_{name}.png"));

                w.Demo("Geheim!123", true, false); // Bildunterschrift mit Countdown
                await Idle();
                Save(w.Root, Path.Combine(dir, $"main_countdown_{name}.png"));

                w.DemoOcr(Lang.English ? "Password: Xq7!pL0#aZ" : "Kennwort: Xq7!pL0#aZ");
                await Idle();
                Save(w.Root, Path.Combine(dir, $"main_ocr_{name}.png"));

                w.DemoSettings();
                await Idle();
                Save(w.Root, Path.Combine(dir, $"main_einstellungen_{name}.png"));

                // Capping the height forces the compact layout for main_klein; the cap is lifted
                // again so the next theme pass starts at full height.
                w.MaxHeight = 480;
                await Idle();
                Save(w.Root, Path.Combine(dir, $"main_klein_{name}.png"));
                w.MaxHeight = double.PositiveInfinity;

                if (theme == "Light") // Anzeigen je einmal reichen
                {
                    // The toasts are captured only in the light pass, so their four PNG names
                    // carry no theme suffix.
                    var t = w.ToastWindow;
                    t.Countdown(3, 5, Lang.T("Zielfenster anklicken"),
                        Lang.F("Tippe in {0} s{1} · Esc bricht ab", 3,
                            " · " + Lang.F("Ziel-Tastatur: {0}", "US")));
                    // The countdown card fades in, and 1100 ms lets that finish so the capture is
                    // not half transparent.
                    await Task.Delay(1100); // bis die Einblendung beendet ist
                    await Idle();
                    Save(t.Card, Path.Combine(dir, "toast_countdown.png"));
                    t.Flash(Lang.F("{0} Zeichen eingetippt", 10),
                        Lang.F("{0} Zeichen gibt es auf „{1}“ nicht – als Unicode gesendet", 1, "US"),
                        ToastKind.Warn, 2.2);
                    await Idle();
                    Save(t.Card, Path.Combine(dir, "toast_ok.png"));
                    t.Flash(Lang.T("Eingabe blockiert"),
                        Lang.T("Zielfenster läuft als Administrator? Dann TextTyper ebenfalls als Administrator starten"),
                        ToastKind.Error, 2.2);
                    await Idle();
                    Save(t.Card, Path.Combine(dir, "toast_error.png"));
                    t.Flash(Lang.F("Text erkannt: {0} Zeichen", 20),
                        Lang.F("Prüfen: {0}", "0/O/o, Z/2"),
                        ToastKind.Ok, 2.2);
                    await Idle();
                    Save(t.Card, Path.Combine(dir, "toast_ocr.png"));
                    // The last flash is hidden before the window is closed for this theme.
                    t.HideNow();
                }

                w.ExitAppForTest();
            }

            // The tray menu is drawn as two images with the flag false and true, saved as light
            // and dark, and its texts go through the same language check.
            using (var tray = new TrayIcon(System.Drawing.SystemIcons.Application))
            {
                using (var img = tray.RenderMenu(false)) img.Save(Path.Combine(dir, "tray_hell.png"));
                using (var img = tray.RenderMenu(true)) img.Save(Path.Combine(dir, "tray_dunkel.png"));
                foreach (var text in tray.Texts()) CheckText(text, "tray");
            }

            File.WriteAllText(Path.Combine(dir, "render.txt"), "OK " + DateTime.Now.ToString("s"));
            if (Lang.English)
                File.WriteAllText(Path.Combine(dir, "lang.txt"), LangIssues.Count == 0
                    ? $"OK – {LangChecked.Count} englische Texte geprüft, kein deutscher Text sichtbar"
                    : $"FEHLER – {LangIssues.Count} deutsche bzw. unübersetzte Texte:\n" + string.Join("\n", LangIssues));
            // In German mode lang.txt is not written and language findings cannot fail the run.
            return Lang.English && LangIssues.Count != 0 ? 1 : 0;
        }
        catch (Exception ex)
        {
            // The exception text goes into render.txt, so a failed run still leaves a report in
            // the folder.
            File.WriteAllText(Path.Combine(dir, "render.txt"), "FEHLER " + ex);
            return 1;
        }
    }

    /// <summary>
    /// Returns 1 when no recognition language is installed or when the mean accuracy over all
    /// samples is below 95 %.
    /// </summary>
    public static async Task<int> OcrTest(string dir)
    {
        dir = Path.GetFullPath(dir);
        Directory.CreateDirectory(dir);
        var sb = new StringBuilder();
        var engine = ScreenOcr.CreateEngine();
        // The header names the chosen recognition language, all installed ones and the engine's
        // largest accepted image side.
        sb.AppendLine("Texterkennung: " + (engine == null ? "KEINE SPRACHE" : engine.RecognizerLanguage.LanguageTag)
            + " · verfügbar: " + string.Join(", ", Windows.Media.Ocr.OcrEngine.AvailableRecognizerLanguages.Select(l => l.LanguageTag))
            + $" · MaxImageDimension {Windows.Media.Ocr.OcrEngine.MaxImageDimension}");
        if (engine == null)
        {
            File.WriteAllText(Path.Combine(dir, "ocr.txt"), sb.ToString());
            return 1;
        }

        int exact = 0, exactNoSpace = 0;
        double sum = 0, sumRaw = 0;
        foreach (var s in OcrSamples)
        {
            var img = RenderSample(s);
            var sw = Stopwatch.StartNew();
            // The run with the flag true is reported as the one without preprocessing; it gets its
            // own copy of the bytes, so the second run starts from the same rendered pixels.
            var raw = await ScreenOcr.RecognizeAsync(new Pixels(img.Width, img.Height, (byte[])img.Bgra.Clone()), true);
            var msRaw = sw.ElapsedMilliseconds;
            sw.Restart();
            var res = await ScreenOcr.RecognizeAsync(img, false);
            var ms = sw.ElapsedMilliseconds;
            img.Wipe();
            // Accuracy returns a percentage, and the per-sample values are averaged at the end.
            var acc = ScreenOcr.Accuracy(s.Text, res.Text);
            var accRaw = ScreenOcr.Accuracy(s.Text, raw.Text);
            var isExact = res.Text == s.Text;
            // This counts results that differ only in spacing, which exact string equality would
            // reject.
            var isExactNoSpace = ScreenOcr.RemoveSpaces(res.Text) == ScreenOcr.RemoveSpaces(s.Text);
            if (isExact) exact++;
            if (isExactNoSpace) exactNoSpace++;
            sum += acc;
            sumRaw += accRaw;
            sb.AppendLine();
            sb.AppendLine($"[{s.Name}] {s.Font} {s.Size} px, {img.Width}×{img.Height} px");
            sb.AppendLine($"  erwartet:  {Quote(s.Text)}");
            sb.AppendLine($"  erkannt:   {Quote(res.Text)}  → {(isExact ? "EXAKT" : isExactNoSpace ? "exakt ohne Leerzeichen" : "ABWEICHEND")}, {acc:0.0} %  ({res.Pass}, {ms} ms)");
            sb.AppendLine($"  ohne Aufbereitung: {Quote(raw.Text)}  → {accRaw:0.0} %  ({msRaw} ms)");
            var hint = ScreenOcr.AmbiguousHint(res.Text);
            if (hint != null) sb.AppendLine($"  Prüfhinweis: {hint}");
            if (res.Votes != null)
            {
                // Groups the votes by their text and lists the most frequent first; each group
                // shows how often it came up and, per vote, the first character of its variant
                // followed by its scale.
                foreach (var group in res.Votes.GroupBy(v => v.Text).OrderByDescending(g => g.Count()))
                    sb.AppendLine($"    {group.Count()}× {Quote(group.Key)}  ({string.Join(", ", group.Select(v => $"{v.Variant[0]}{v.Scale:0.#}"))})");
            }
        }

        var n = OcrSamples.Length;
        sb.AppendLine();
        sb.AppendLine($"Gesamt: {exact}/{n} exakt, {exactNoSpace}/{n} exakt ohne Leerzeichen, Mittel {sum / n:0.0} % (ohne Aufbereitung {sumRaw / n:0.0} %)");
        File.WriteAllText(Path.Combine(dir, "ocr.txt"), sb.ToString());
        // With seven samples the accuracy sum must reach 665; for example a sum of 672 gives a
        // mean of 96.0 and returns 0.
        return sum / n >= 95 ? 0 : 1;

        // Replacing newlines keeps a two-line sample on one report line.
        static string Quote(string t) => "«" + t.Replace("\n", "⏎") + "»";
    }

    /// <summary>
    /// At 96 dpi one device-independent unit is one pixel, so the sample Size is its pixel height
    /// and the buffer matches the bitmap exactly.
    /// </summary>
    private static Pixels RenderSample(OcrSample s)
    {
        var tb = new TextBlock
        {
            Text = s.Text,
            FontFamily = new FontFamily(s.Font),
            FontSize = s.Size,
            Foreground = new SolidColorBrush(s.Fore),
            Background = new SolidColorBrush(s.Back),
            Padding = new Thickness(10, 6, 10, 6),
            UseLayoutRounding = true,
        };
        // Display mode snaps glyphs to the pixel grid the way on-screen text is drawn, rather than
        // using ideal outlines.
        TextOptions.SetTextFormattingMode(tb, TextFormattingMode.Display);
        // Measuring with unlimited space gives the natural size of the text plus its 10/6 padding;
        // Arrange must follow before RenderTargetBitmap can draw it.
        tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        tb.Arrange(new Rect(tb.DesiredSize));
        // Sizes are rounded up; for example 183.4 × 31.2 gives 184 × 32 pixels and a buffer of
        // 184·32·4 = 23552 bytes, four bytes per pixel and a row stride of w·4.
        int w = (int)Math.Ceiling(tb.DesiredSize.Width), h = (int)Math.Ceiling(tb.DesiredSize.Height);
        var rt = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        rt.Render(tb);
        var bgra = new byte[w * h * 4];
        rt.CopyPixels(bgra, w * 4, 0);
        return new Pixels(w, h, bgra);
    }

    /// <summary>
    /// Each listed check adds one to fails, and any failure makes the result 1; the report goes to
    /// the given file.
    /// </summary>
    public static int LayoutTest(string file)
    {
        var sb = new StringBuilder();
        var fails = 0;
        // Argument 0 asks for the layout of the current thread, which is the same layout
        // GetKeyboardLayoutName reads.
        var hkl = Native.GetKeyboardLayout(0);
        var nameBuffer = new StringBuilder(16);
        GetKeyboardLayoutName(nameBuffer);
        var localId = nameBuffer.ToString();
        sb.AppendLine($"Lokales Layout: {localId} {LayoutTable.NameOf(localId)}  (HKL {hkl.ToInt64():X})");
        sb.AppendLine($"Verfügbare Layouts: {LayoutTable.Available().Count}");
        var local = LayoutTable.Load(localId);
        if (local == null)
        {
            sb.AppendLine("FEHLER: lokales Layout nicht lesbar");
            fails++;
        }
        else
        {
            int same = 0, differing = 0;
            // Checks characters from space up to 591. Characters missing from the table or needing
            // more than one keystroke are skipped, so only single keystrokes are compared.
            for (char c = ' '; c < 592; c++)
            {
                if (!local.TryGet(c, out var strokes) || strokes.Length != 1) continue;
                // A result of -1 means Windows has no key for the character although the table has
                // one.
                var vk = Native.VkKeyScanEx(c, hkl);
                if (vk == -1)
                {
                    differing++;
                    sb.AppendLine($"  nur Tabelle: '{c}'");
                    continue;
                }
                // The low byte of the result is the virtual-key code and is turned into a scan
                // code for the same layout; bit 0x100 means Shift, and AltGr is recognised only
                // when both bits of 0x600 are set.
                var scan = Native.MapVirtualKeyEx((uint)(vk & 0xFF), 4, hkl);
                var shift = (vk & 0x100) != 0;
                var altGr = (vk & 0x600) == 0x600;
                if (strokes[0].Scan == scan && strokes[0].Shift == shift && strokes[0].AltGr == altGr)
                {
                    same++;
                }
                else
                {
                    differing++;
                    sb.AppendLine($"  abweichend '{c}': Tabelle {strokes[0]}, Windows Scan {scan:X} Shift {shift} AltGr {altGr}");
                }
            }
            sb.AppendLine($"Lokal: {local.Count} Zeichen, {same} gleich wie Windows, {differing} abweichend");
            // Up to three differences are tolerated, and all of them together count as only one
            // failure.
            if (differing > 3) fails++;
        }

        // Fixed expectations for chosen layouts: for instance 'y' on 00000409 and 'z' on 00000807
        // both expect scan 21, so a swapped table shows up here.
        Expect("00000409", 'y', 21, false, false);
        Expect("00000409", 'z', 44, false, false);
        Expect("00000409", '@', 3, true, false);
        Expect("00000409", '\\', 43, false, false);
        Expect("00000409", '{', 26, true, false);
        Expect("00000409", '~', 41, true, false);
        Expect("00000807", 'z', 21, false, false);
        Expect("00000807", '@', 3, false, true);
        Expect("00000807", 'ä', 40, false, false);
        Expect("00000807", '{', 40, false, true);
        // A sequence length of 2 means the table types this character with two keystrokes; only
        // the last one is compared with the expected key.
        Expect("00000807", '^', 57, false, false, 2);
        Expect("00000807", 'ê', 18, false, false, 2);
        Expect("00000407", '@', 16, false, true);
        Expect("00000407", 'ß', 12, false, false);
        Expect("00020409", 'é', 18, false, true);
        Expect("00020409", 'ê', 18, false, false, 2);

        // Every layout in LayoutTable.Common must at least load, and each one that does not adds a
        // failure.
        foreach (var id in LayoutTable.Common)
        {
            var table = LayoutTable.Load(id);
            sb.AppendLine($"{id} {LayoutTable.NameOf(id)}: {(table != null ? table.Count + " Zeichen" : "NICHT LESBAR")}");
            if (table == null) fails++;
        }

        sb.AppendLine(fails == 0 ? "OK" : $"FEHLER: {fails}");
        File.WriteAllText(file, sb.ToString());
        return fails != 0 ? 1 : 0;

        void Expect(string klid, char c, ushort scan, bool shift, bool altGr, int seq = 1)
        {
            var tab = LayoutTable.Load(klid);
            // A missing table or character is reported as FEHLT and counts as one failure.
            if (tab == null || !tab.TryGet(c, out var seqs)) { sb.AppendLine($"FEHLT {klid} '{c}'"); fails++; return; }
            var last = seqs[^1];
            var ok = seqs.Length == seq && last.Scan == scan && last.Shift == shift && last.AltGr == altGr;
            if (!ok) fails++;
            sb.AppendLine($"{(ok ? "ok   " : "FALSCH")} {klid} '{c}' → {string.Join(" + ", seqs)}");
        }
    }

    /// <summary>
    /// Waits until the dispatcher has processed all queued layout and render work, gives animations
    /// and timers 150 ms, and then waits for idle again, so the next capture shows the settled
    /// state.
    /// </summary>
    private static async Task Idle()
    {
        await Dispatcher.CurrentDispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        await Task.Delay(150);
        await Dispatcher.CurrentDispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Does nothing unless the English interface is active. Each non-empty trimmed line is checked
    /// once per place; if Lang has a translation that differs from the line, the German source is
    /// still showing.
    /// </summary>
    internal static void CheckText(string text, string where)
    {
        if (!Lang.English || string.IsNullOrWhiteSpace(text)) return;
        foreach (var part in text.Split('\n'))
        {
            var line = part.Trim();
            if (line.Length == 0 || !LangChecked.Add(where + "|" + line)) continue;
            if (Lang.Has(line) && Lang.T(line) != line)
                LangIssues.Add($"[{where}] unübersetzt: {line}");
            else if (GermanWords.IsMatch(line))
                LangIssues.Add($"[{where}] deutsch?: {line}");
        }
    }

    /// <summary>
    /// The seen set stops repeat visits, because visual and logical trees overlap. Hidden elements
    /// are skipped together with their whole subtree, and context menus are followed separately
    /// because they are not part of the visual tree.
    /// </summary>
    private static void CheckTree(DependencyObject o, string where, HashSet<DependencyObject> seen = null)
    {
        seen ??= new HashSet<DependencyObject>();
        if (o == null || !seen.Add(o)) return;
        if (o is FrameworkElement hidden && hidden.Visibility != Visibility.Visible) return;
        if (o is TextBlock tb) CheckText(tb.Text, where);
        if (o is ContentControl cc && cc.Content is string content) CheckText(content, where);
        if (o is HeaderedItemsControl hic && hic.Header is string header) CheckText(header, where);
        if (o is FrameworkElement fe)
        {
            if (fe.ToolTip is string tip) CheckText(tip, where + " (Tooltip)");
            if (fe.ContextMenu != null) CheckTree(fe.ContextMenu, where + " (Menü)", seen);
        }
        if (o is ItemsControl ic)
            foreach (var item in ic.Items.OfType<DependencyObject>()) CheckTree(item, where, seen);
        if (o is Visual || o is System.Windows.Media.Media3D.Visual3D)
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(o); i++)
                CheckTree(VisualTreeHelper.GetChild(o, i), where, seen);
        foreach (var child in LogicalTreeHelper.GetChildren(o).OfType<DependencyObject>())
            CheckTree(child, where, seen);
    }

    private static void Save(FrameworkElement el, string path)
    {
        CheckTree(el, Path.GetFileNameWithoutExtension(path));
        var host = Window.GetWindow(el);
        // The scale comes from the environment variable, read with invariant culture and accepted
        // only from 1 to 4; otherwise 1.5 is used.
        var scale = double.TryParse(Environment.GetEnvironmentVariable("DKGTEXTTYPER_SHOT_SCALE"),
                        System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var f)
                        && f >= 1 && f <= 4 ? f : 1.5;
        // The main window is captured edge to edge. Other elements, such as toast cards, get 16
        // units of padding on a fixed blue-grey backdrop, making the picture 32 units wider and
        // taller than the element.
        var pad = host is MainWindow ? 0 : 16;
        var pxW = el.ActualWidth + 2 * pad;
        var pxH = el.ActualHeight + 2 * pad;
        int w = (int)Math.Ceiling(pxW * scale), h = (int)Math.Ceiling(pxH * scale);
        var v = new DrawingVisual();
        using (var dc = v.RenderOpen())
        {
            if (host is MainWindow)
                dc.DrawRectangle(host.TryFindResource("ApplicationBackgroundBrush") as Brush ?? Brushes.White,
                    null, new Rect(0, 0, pxW, pxH));
            else
                dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(90, 107, 122)), null, new Rect(0, 0, pxW, pxH));
            // Viewbox and viewport are absolute rectangles of the same size with no stretch, so the
            // element is drawn at its own size; the viewport starts at the padding, which frames it.
            dc.DrawRectangle(new VisualBrush(el) { Stretch = Stretch.None, ViewboxUnits = BrushMappingMode.Absolute,
                Viewbox = new Rect(0, 0, pxW, pxH), ViewportUnits = BrushMappingMode.Absolute,
                Viewport = new Rect(pad, pad, pxW, pxH), AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top }, null, new Rect(0, 0, pxW, pxH));
        }
        // The DPI is raised with the scale, so the bitmap covers the same area in units but has
        // more pixels; for example a 300-unit card with padding and scale 1.5 is 332 units, or 498
        // pixels, wide.
        var rt = new RenderTargetBitmap(w, h, 96 * scale, 96 * scale, PixelFormats.Pbgra32);
        rt.Render(v);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(rt));
        using var file = File.Create(path);
        enc.Save(file);
    }
    private sealed record OcrSample(string Name, string Text, string Font, double Size, Color Fore, Color Back);
}
