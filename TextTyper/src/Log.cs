/*
 * Appends time-stamped lines to the app's log file in the data folder. Writing never throws, so a
 * locked or missing folder only costs the log line.
 */
using System.IO;
using System.Text;

namespace TextTyper;

internal static class Log
{
    public static string FilePath => Path.Combine(Paths.DataDir, "TextTyper.log");

    private static readonly object Gate = new();

    public static void Write(string text)
    {
        try
        {
            // Hintergrund-Threads schreiben auch (Update, Fehlerberichte) – eine Zeile nach der anderen.
            lock (Gate)
            {
                Directory.CreateDirectory(Paths.DataDir);
                File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch { }
    }
}
