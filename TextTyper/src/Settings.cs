/*
 * Holds the user's options as JSON-serialized properties with defaults, loads them from the data
 * folder or a legacy location, and saves them back. Keys missing from the file keep the
 * initializer defaults shown here. Load and Save log their errors and never throw, so a broken
 * file only costs the user their settings.
 */
using System.IO;
using System.Text.Json;

namespace TextTyper;

/// <summary>Persisted user settings (%LocalAppData%\ALNOLIATextTyper\settings.json).</summary>
internal sealed class Settings
{
    /// <summary>"auto" follows the system language; otherwise a supported code.</summary>
    public string Language { get; set; } = "auto";
    /// <summary>Anonymous crash reports (no content) – on by default, can be turned off.</summary>
    public bool SendErrorReports { get; set; } = true;
    /// <summary>
    /// Hotkeys are stored as text in the same modifier+key form as these defaults.
    /// </summary>
    public string HotkeyGrab { get; set; } = "Ctrl+Alt+Shift+C";
    public string HotkeyType { get; set; } = "Ctrl+Alt+Shift+V";
    public string HotkeyOcr { get; set; } = "Ctrl+Alt+Shift+T";

    /// <summary>Hardware scancodes (like a keyboard) vs. virtual keys.
    /// Scancode needs DirectInput applications (games); virtual key works almost everywhere.</summary>
    public bool UseScancodes { get; set; } = true;
    /// <summary>Delay between keystrokes in ms (5..250). Input is fast since v1.1; raise it if the target program misses characters.</summary>
    public int CharDelayMs { get; set; } = 20;
    /// <summary>Countdown (1..10 seconds) between triggering and typing – time to switch windows.</summary>
    public int CountdownSeconds { get; set; } = 5;
    /// <summary>Clear the clipboard this many seconds after typing (30..600). Off by default.</summary>
    public bool ClearAfterTyping { get; set; } = false;
    /// <summary>
    /// Seconds for the clear described above; the default of 120 lies inside the stated 30..600
    /// range.
    /// </summary>
    public int AutoClearSeconds { get; set; } = 120;
    /// <summary>Strip leading/trailing whitespace before typing, so stray spaces in the source don't break the target.</summary>
    public bool TrimWhitespace { get; set; } = true;
    /// <summary>Keyboard layout of the target (e.g. "de-CH"); empty = keyboard
    /// layout of the thread that owns the target window (switches Swiss German
    /// when the window is in Swiss German). Typing converts the text into this
    /// layout's physical keys – otherwise "," or _ come out wrong on a
    /// foreign layout.</summary>
    public string TargetLayout { get; set; } = "";
    /// <summary>Theme: System (Windows personalization), Dark or Light.</summary>
    public string Theme { get; set; } = "System";
    /// <summary>Enter after typing.</summary>
    public bool PressEnter { get; set; } = false;
    /// <summary>Window stays above all other windows.</summary>
    public bool TopMost { get; set; } = false;
    /// <summary>Remove all spaces when pasting OCR text. Off by default.</summary>
    public bool OcrRemoveSpaces { get; set; } = false;
    /// <summary>Advanced settings expander open/closed.</summary>
    public bool SettingsExpanded { get; set; } = false;
    /// <summary>Tooltip about the tray icon shown at least once.</summary>
    public bool TrayHintShown { get; set; } = false;

    /// <summary>
    /// New settings are always written here; the legacy path is only read, so an older file is used
    /// until the first Save creates this one.
    /// </summary>
    private static string FilePath => Path.Combine(Paths.DataDir, "settings.json");
    private static readonly string LegacyFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TextTyper", "settings.json");     // ALVARELTextTyper (migration)

    public static Settings Load()
    {
        // the own file first, then the one from ALVARELTextTyper (%AppData%\TextTyper)
        foreach (var file in new[] { FilePath, LegacyFile })
        {
            try
            {
                // The first existing file wins; an unreadable one is logged and the next candidate
                // is tried, so a corrupt current file falls back to the legacy file and then to
                // defaults, and a JSON null also gives defaults.
                if (File.Exists(file))
                    return JsonSerializer.Deserialize<Settings>(File.ReadAllText(file)) ?? new();
            }
            catch (Exception ex)
            {
                Log.Write("Einstellungen unlesbar (" + file + "): " + ex.Message);
            }
        }
        return new();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Paths.DataDir);
            // Writing a .tmp file and then moving it over the target means an interrupted write
            // leaves the previous settings file intact instead of a truncated one.
            File.WriteAllText(FilePath + ".tmp",
                JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(FilePath + ".tmp", FilePath, overwrite: true);
        }
        catch (Exception ex)
        {
            // settings best-effort; never break the app over this
            Log.Write("Einstellungen nicht gespeichert: " + ex.Message);
        }
    }
}
