/*
 * Reads, writes and corrects the per-user Run entry: IsEnabled also consults the StartupApproved
 * key, Set writes or deletes the command and clears any disablement, and Repair rewrites a stale
 * path at start-up.
 */
using System;
using Microsoft.Win32;

namespace TextTyper;

/// Start mit Windows — im Benutzerbereich (HKCU), ohne Administratorrechte.
/// Der Eintrag verweist auf die Datei im Installationsordner —
/// beim Start wird ein abweichender Pfad nachgezogen (<see cref="Repair"/>).
/// Der Eintrag führt <c>--tray</c> mit.
internal static class Autostart
{
    public const string ValueName = "IT SB TextTyper";
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";

    /// <summary>
    /// The path is quoted so that folders with spaces survive.
    /// </summary>
    public static string Command => "\"" + Paths.Exe + "\" --tray";

    public static bool IsEnabled
    {
        get
        {
            try
            {
                using RegistryKey? run = Registry.CurrentUser.OpenSubKey(RunKey);
                // A missing or non-string value counts as off.
                if (run?.GetValue(ValueName) is not string) return false;
                // Windows führt deaktivierte Einträge ebenfalls als Wert — dort steht ein ungerades erstes Byte
                using RegistryKey? approved = Registry.CurrentUser.OpenSubKey(ApprovedKey);
                // Enabled when there is no approval value, an empty one, or an even first byte, so
                // a first byte of 3 means disabled and 2 means enabled.
                return approved?.GetValue(ValueName) is not byte[] b || b.Length == 0 || (b[0] & 1) == 0;
            }
            catch { return false; }
        }
    }

    /// Schreiben kann scheitern (Fremd-Gruppenrichtlinie, gesperrte Registrierung) — dann mit Grund, nicht stumm.
    public static void Set(bool enabled)
    {
        try
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                // Passing false means deleting an absent value does not throw.
                if (enabled) key.SetValue(ValueName, Command);
                else key.DeleteValue(ValueName, false);
            }
            // war der Eintrag zuvor im Windows-Autostart deaktiviert, wird auch diese Sperre entfernt
            using (RegistryKey? approved = Registry.CurrentUser.OpenSubKey(ApprovedKey, writable: true))
                approved?.DeleteValue(ValueName, false);
            Log.Write("Autostart " + (enabled ? "ein: " + Command : "aus"));
        }
        catch (Exception ex)
        {
            Log.Write("Autostart nicht geändert: " + ex.Message);
            // Rethrown so that the caller can show the reason.
            throw;
        }
    }

    /// Vom Kopieren mit verschobener Ordnerstruktur hängt der Eintrag sonst an einem gelöschten Pfad — stumm still.
    public static void Repair()
    {
        try
        {
            using RegistryKey? run = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            // Only an existing entry is rewritten, so a switched-off autostart stays off; paths
            // differing only in case are left as they are.
            if (run?.GetValue(ValueName) is string v && !string.Equals(v, Command, StringComparison.OrdinalIgnoreCase))
            {
                run.SetValue(ValueName, Command);
                Log.Write("Autostart-Pfad korrigiert: " + Command);
            }
        }
        catch { }
    }
}
