/*
 * Names the places the app uses: the data folder for settings, update source and log, which the
 * setup keeps through updates and removes on /purge, and the running executable.
 */
using System.IO;

namespace TextTyper;

internal static class Paths
{
    /// <summary>
    /// %LocalAppData%\ALNOLIATextTyper (the setup's Options.DefaultData), or DKGTEXTTYPER_DATADIR
    /// when set. Read on every call, because App sets the variable for the self tests.
    /// </summary>
    public static string DataDir
    {
        get
        {
            var dir = Environment.GetEnvironmentVariable("DKGTEXTTYPER_DATADIR");
            return !string.IsNullOrEmpty(dir) ? dir
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ALNOLIATextTyper");
        }
    }

    /// <summary>Die laufende Programmdatei (Autostart-Eintrag, Neustart).</summary>
    public static string Exe => Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "ALNOLIATextTyper.exe");
}
