/*
 * Captures a screen region by launching the system snipping tool through the ms-screenclip: URI
 * and polling the clipboard until an image arrives. SnipAsync first takes a ClipboardSnapshot. It
 * listens for clipboard updates through a message-only window, and every 100 ms checks for
 * cancellation, a fresh ESC press and a clipboard change. Any new image is turned into Pixels by
 * ReadImageAsync and ToPixels, after which the snapshot is put back. ClipboardSnapshot copies a
 * fixed list of formats and restores them marked out of history and cloud sync. FindSavedSnips
 * separately lists image files in the screenshots folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Interop;

namespace TextTyper
{
    /// <summary>
    /// Nutzt das eingebaute Windows-Ausschnittwerkzeug. Ablauf: Werkzeug starten,
    /// Zwischenablage beobachten, Nutzer zieht aus, Werkzeug legt ein Bitmap in die
    /// Zwischenablage, wir nehmen es und stellen die Zwischenablage wieder her.
    /// </summary>
    internal static class ScreenCapture
    {
        /// <summary>
        /// NoSnipTool is returned only when starting the tool throws; Timeout is returned when the
        /// loop runs out of time without an image.
        /// </summary>
        public enum Outcome { Ok, Cancelled, Timeout, NoSnipTool }

        private const int WM_CLIPBOARDUPDATE = 0x031D;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool AddClipboardFormatListener(IntPtr hwnd);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RemoveClipboardFormatListener(IntPtr hwnd);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, IntPtr token, out string path);

        /// <summary>
        /// Wartet, bis der Nutzer die Aufnahme abschließt, mit ESC abbricht oder die Zeit abläuft.
        /// </summary>
        public static async Task<(Outcome, Pixels)> SnipAsync(TimeSpan timeout, System.Threading.CancellationToken token)
        {
            // The start time serves as the cutoff for removing the capture from clipboard history,
            // moved back two seconds.
            var started = DateTimeOffset.Now;
            // Taken before the tool starts, so the restored content is what was there before the
            // capture; it is disposed in the finally block on every exit.
            var previous = ClipboardSnapshot.Take();
            bool updated = false;

            // The hook only sets a flag; all clipboard reading happens in the polling loop below.
            IntPtr WndProc(IntPtr h, int msg, IntPtr w, IntPtr l, ref bool handled)
            {
                if (msg == WM_CLIPBOARDUPDATE) updated = true;
                return IntPtr.Zero;
            }

            var windowParameters = new HwndSourceParameters("RaltaVo.Clip")
            {
                ParentWindow = new IntPtr(-3), // HWND_MESSAGE
                Width = 0, Height = 0, WindowStyle = 0
            };
            using var messageWindow = new HwndSource(windowParameters);
            messageWindow.AddHook(WndProc);
            // If the listener cannot be registered, hooked stays false and the loop compares the
            // clipboard sequence number with baseline instead.
            bool hooked = AddClipboardFormatListener(messageWindow.Handle);
            uint baseline = Native.GetClipboardSequenceNumber();

            try
            {
                try
                {
                    // The Process object is disposed at once; the tool is not tracked after
                    // launch.
                    Process.Start(new ProcessStartInfo("ms-screenclip:") { UseShellExecute = true })?.Dispose();
                }
                catch (Exception e)
                {
                    Log.Write("Ausschneiden nicht startbar: " + e.Message);
                    return (Outcome.NoSnipTool, null);
                }

                var stop = Stopwatch.StartNew();
                // Seeded with the current key state, so an ESC already held when the capture
                // starts does not count as a press.
                bool escWasDown = Native.IsKeyDown(Native.VK_ESCAPE);

                while (stop.Elapsed < timeout)
                {
                    // The token is checked only after each delay, so cancellation is noticed
                    // within about 100 ms.
                    await Task.Delay(100);
                    if (token.IsCancellationRequested)
                        return (Outcome.Cancelled, null);

                    // Neu gedrücktes ESC bricht ab.
                    bool escDown = Native.IsKeyDown(Native.VK_ESCAPE);
                    if (escDown && !escWasDown)
                        return (Outcome.Cancelled, null);
                    escWasDown = escDown;

                    // Skips a round when nothing changed. With the listener, only the flag counts.
                    // Without it, for example, a baseline of 57 and a current number of 58 lets
                    // the round proceed.
                    if (!updated && (hooked || Native.GetClipboardSequenceNumber() == baseline))
                        continue;

                    // Resetting the flag and the baseline before reading means a change that
                    // brings no image, such as copied text, is consumed and the wait goes on.
                    updated = false;
                    baseline = Native.GetClipboardSequenceNumber();
                    var image = await ReadImageAsync();
                    if (image != null)
                    {
                        // Vorherige Zwischenablage wiederherstellen, Aufnahme aus dem Verlauf entfernen.
                        previous.Restore();
                        ClipboardHistory.RemoveImagesAsync(started.AddSeconds(-2));
                        return (Outcome.Ok, image);
                    }
                }
                return (Outcome.Timeout, null);
            }
            finally
            {
                // On Cancelled, Timeout or NoSnipTool the clipboard is not restored; it keeps
                // whatever is there now.
                if (hooked)
                    RemoveClipboardFormatListener(messageWindow.Handle);
                previous.Dispose();
            }
        }

        /// <summary>
        /// Liest ein Bild aus der Zwischenablage, leert sie und entfernt das Bild aus dem Verlauf.
        /// </summary>
        public static async Task<Pixels> TakeClipboardImageAsync()
        {
            // With no image, returns null and leaves the clipboard alone; otherwise it clears the
            // clipboard and passes no cutoff for the history removal.
            var pixels = await ReadImageAsync();
            if (pixels == null) return null;
            SelectionGrabber.ClearClipboard();
            ClipboardHistory.RemoveImagesAsync(null);
            return pixels;
        }

        public static bool ClipboardHasImage()
        {
            // Any exception from the clipboard counts as no image.
            try { return Clipboard.ContainsImage(); }
            catch { return false; }
        }

        private static async Task<Pixels> ReadImageAsync()
        {
            // An ExternalException is retried up to 10 times, 40 ms apart (about 400 ms at most);
            // any other exception logs only the type name and gives null.
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    if (!Clipboard.ContainsImage()) return null;
                    // The bitmap is disposed after conversion; ToPixels copies the bytes into a
                    // new array, so the result does not depend on it.
                    using var source = Clipboard.GetImage() as Bitmap;
                    return source == null ? null : ToPixels(source);
                }
                catch (ExternalException) { await Task.Delay(40); }
                catch (Exception e) { Log.Write("Bild aus Zwischenablage: " + e.GetType().Name); return null; }
            }
            return null;
        }

        internal static Pixels ToPixels(Bitmap bmp)
        {
            int w = bmp.Width, h = bmp.Height;
            // Asking for Format32bppArgb converts any source format; in memory each pixel lies as
            // B, G, R, A.
            var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                var bgra = new byte[w * h * 4];
                for (int y = 0; y < h; y++)
                    Marshal.Copy(data.Scan0 + y * data.Stride, bgra, y * w * 4, w * 4);
                return new Pixels(w, h, bgra);
            }
            finally { bmp.UnlockBits(data); }
        }

        /// <summary>
        /// Sucht im Screenshots-Ordner Bilddateien, die seit <paramref name="since"/> angelegt wurden.
        /// </summary>
        public static List<string> FindSavedSnips(DateTime since)
        {
            var found = new List<string>();
            try
            {
                // A non-zero result or a missing folder gives an empty list.
                if (SHGetKnownFolderPath(new Guid("b7bede81-df94-4682-a7d8-57a52620b86f"), 0, IntPtr.Zero, out string dir) != 0 || !Directory.Exists(dir)) return found;
                found.AddRange(new DirectoryInfo(dir).EnumerateFiles()
                    .Where(f => f.CreationTime >= since.AddSeconds(-1)
                        && f.Extension.ToLowerInvariant() is ".png" or ".jpg" or ".jpeg" or ".gif")
                    .Select(f => f.FullName));
            }
            catch (Exception e) { Log.Write("Screenshots-Ordner: " + e.Message); }
            return found;
        }
    }

    /// <summary>
    /// Sichert gängige Formate der Zwischenablage und stellt sie wieder her.
    /// </summary>
    internal sealed class ClipboardSnapshot : IDisposable
    {
        /// <summary>
        /// Image values are stored as new Bitmap copies, and Dispose frees them.
        /// </summary>
        private readonly List<(string Format, object Value)> _items = new();

        public static ClipboardSnapshot Take()
        {
            var snapshot = new ClipboardSnapshot();
            try
            {
                var data = Clipboard.GetDataObject();
                if (data == null) return snapshot;
                // Each format has its own try, so one unreadable format is skipped while the
                // others are kept; passing false reads only data stored in that exact format, with
                // no conversion.
                foreach (string f in Formats)
                {
                    try
                    {
                        if (!data.GetDataPresent(f, false)) continue;
                        object value = data.GetData(f, false);
                        if (value != null)
                            snapshot._items.Add((f, value is Image img ? new Bitmap(img) : value));
                    }
                    catch { }
                }
            }
            catch { }
            return snapshot;
        }

        private static readonly string[] Formats =
        {
            DataFormats.UnicodeText, DataFormats.Rtf, DataFormats.Html,
            DataFormats.FileDrop, DataFormats.Bitmap
        };

        public void Restore()
        {
            try
            {
                // An empty snapshot clears the clipboard instead of leaving the capture there.
                if (_items.Count == 0) { SelectionGrabber.ClearClipboard(); return; }
                var data = new DataObject();
                foreach (var (format, value) in _items)
                    data.SetData(format, false, value);
                // Nicht in Verlauf oder Cloud-Zwischenablage übernehmen.
                data.SetData("CanIncludeInClipboardHistory", new MemoryStream(new byte[4]));
                data.SetData("CanUploadToCloudClipboard", new MemoryStream(new byte[4]));
                // copy true keeps the data after the process exits; setting is retried 5 times, 50
                // ms apart.
                Clipboard.SetDataObject(data, true, 5, 50);
            }
            catch (Exception e)
            {
                // On failure, the clipboard is cleared so the captured image does not stay on it.
                Log.Write("Zwischenablage nicht wiederhergestellt: " + e.GetType().Name);
                SelectionGrabber.ClearClipboard();
            }
        }

        public void Dispose()
        {
            // Only IDisposable values, such as the stored Bitmaps, are disposed; a Restore after
            // this call finds no items and clears the clipboard.
            foreach (var (_, value) in _items) (value as IDisposable)?.Dispose();
            _items.Clear();
        }
    }

    /// <summary>Rohpixel (32bpp, Zeile von oben, BGRA).</summary>
    internal sealed class Pixels
    {
        /// <summary>
        /// Bgra holds Width*Height*4 bytes with packed rows, first row at index 0.
        /// </summary>
        public int Width, Height;
        public byte[] Bgra;           // straight alpha, top-down
        public Pixels(int w, int h, byte[] bgra) { Width = w; Height = h; Bgra = bgra; }
        /// <summary>
        /// Zeroes the buffer in place; Width and Height keep their values.
        /// </summary>
        public void Wipe()
        {
            if (Bgra != null) Array.Clear(Bgra, 0, Bgra.Length);
        }
    }
}
