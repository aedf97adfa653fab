/*
 * One global shortcut: modifier keys plus a key. It converts between the WPF keys recorded in the
 * window, the flags and virtual key that RegisterHotKey takes, the stored text form of the
 * settings ("Ctrl+Alt+Shift+C") and the German key names shown to the user. FromSettings falls back
 * to the default when the stored text does not give a valid shortcut.
 */
using System.Windows.Input;

namespace TextTyper;

/// <summary>Die Aktionen mit eigenem Tastenkürzel; die Zahl ist die Kennung bei RegisterHotKey.</summary>
internal enum HotkeyAction { Grab = 1, Type = 2, Ocr = 3 }

internal sealed class Hotkey
{
    private const uint MOD_NOREPEAT = 0x4000;

    public ModifierKeys Modifiers { get; }
    public Key Key { get; }

    public Hotkey(ModifierKeys modifiers, Key key)
    {
        Modifiers = modifiers;
        Key = key;
    }

    /// <summary>Eine Taste mit Strg, Alt oder Win – Shift allein würde beim Schreiben auslösen.</summary>
    public bool IsValid => Key != Key.None && (Modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows)) != 0;

    /// <summary>
    /// WPF's ModifierKeys have the values of MOD_ALT, MOD_CONTROL, MOD_SHIFT and MOD_WIN; holding
    /// the keys does not repeat the hotkey.
    /// </summary>
    public uint ModFlags => (uint)Modifiers | MOD_NOREPEAT;
    public uint Vk => (uint)KeyInterop.VirtualKeyFromKey(Key);

    /// <summary>Standardkürzel – dieselben wie in den Vorgaben von <see cref="Settings"/>.</summary>
    public static readonly IReadOnlyDictionary<HotkeyAction, string> Defaults = FromStored(new Settings());

    /// <summary>Anzeige je Taste, z. B. „Strg“, „Alt“, „K“.</summary>
    public string[] Parts() => [.. ModifierNames(Lang.T("Strg")), KeyName(Key)];

    public override string ToString() => string.Join("+", Parts());

    /// <summary>Gespeicherte Form, z. B. "Ctrl+Alt+Shift+C".</summary>
    public string ToStorage() => string.Join("+", [.. ModifierNames("Ctrl"), Key.ToString()]);

    /// <summary>Die Modifier in fester Reihenfolge: Strg/Ctrl, Alt, Shift, Win.</summary>
    private IEnumerable<string> ModifierNames(string ctrl)
    {
        if (Modifiers.HasFlag(ModifierKeys.Control)) yield return ctrl;
        if (Modifiers.HasFlag(ModifierKeys.Alt)) yield return "Alt";
        if (Modifiers.HasFlag(ModifierKeys.Shift)) yield return "Shift";
        if (Modifiers.HasFlag(ModifierKeys.Windows)) yield return "Win";
    }

    /// <summary>
    /// Never throws: an unknown key name gives Key.None, which makes the result invalid.
    /// </summary>
    public static Hotkey Parse(string? storage)
    {
        var mods = ModifierKeys.None;
        var key = Key.None;
        foreach (var part in (storage ?? "").Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            switch (part.ToLowerInvariant())
            {
                case "ctrl": case "control": case "strg": mods |= ModifierKeys.Control; break;
                case "alt": mods |= ModifierKeys.Alt; break;
                case "shift": mods |= ModifierKeys.Shift; break;
                case "win": case "windows": mods |= ModifierKeys.Windows; break;
                default: key = Enum.TryParse(part, true, out Key k) ? k : Key.None; break;
            }
        }
        return new Hotkey(mods, key);
    }

    public static Hotkey FromSettings(Settings settings, HotkeyAction action)
    {
        var hk = Parse(FromStored(settings)[action]);
        return hk.IsValid ? hk : Parse(Defaults[action]);
    }

    public static Dictionary<HotkeyAction, Hotkey> All(Settings settings) =>
        Enum.GetValues<HotkeyAction>().ToDictionary(a => a, a => FromSettings(settings, a));

    public static void Save(Settings settings, HotkeyAction action, Hotkey hk)
    {
        switch (action)
        {
            case HotkeyAction.Grab: settings.HotkeyGrab = hk.ToStorage(); break;
            case HotkeyAction.Type: settings.HotkeyType = hk.ToStorage(); break;
            case HotkeyAction.Ocr: settings.HotkeyOcr = hk.ToStorage(); break;
        }
    }

    /// <summary>Bezeichnung der Aktion wie in der Kurzhilfe.</summary>
    public static string Title(HotkeyAction action) => action switch
    {
        HotkeyAction.Grab => Lang.T("Markierten Text übernehmen"),
        HotkeyAction.Type => Lang.T("Eintippen"),
        _ => Lang.T("Vom Bildschirm erkennen"),
    };

    private static Dictionary<HotkeyAction, string> FromStored(Settings s) => new()
    {
        [HotkeyAction.Grab] = s.HotkeyGrab,
        [HotkeyAction.Type] = s.HotkeyType,
        [HotkeyAction.Ocr] = s.HotkeyOcr,
    };

    /// <summary>
    /// Letters, digits and function keys as printed on the key, the keys with German labels through
    /// Lang, the OEM keys as the character they give on the user's own layout.
    /// </summary>
    private static string KeyName(Key key)
    {
        switch (key)
        {
            case >= Key.D0 and <= Key.D9: return ((char)('0' + (key - Key.D0))).ToString();
            case >= Key.NumPad0 and <= Key.NumPad9: return "Num " + (key - Key.NumPad0);
            case Key.Space: return Lang.T("Leertaste");
            case Key.Insert: return Lang.T("Einfg");
            case Key.Delete: return Lang.T("Entf");
            case Key.Home: return Lang.T("Pos1");
            case Key.End: return Lang.T("Ende");
            case Key.PageUp: return Lang.T("Bild↑");
            case Key.PageDown: return Lang.T("Bild↓");
            case Key.Scroll: return Lang.T("Rollen");
            case Key.Back: return Lang.T("Rück");
        }
        if (key.ToString().StartsWith("Oem", StringComparison.Ordinal))
        {
            var ch = Native.MapVirtualKeyEx((uint)KeyInterop.VirtualKeyFromKey(key), 2, Native.GetKeyboardLayout(0)) & 0xFFFF;   // MAPVK_VK_TO_CHAR
            if (ch > ' ') return ((char)ch).ToString();
        }
        return key.ToString();
    }
}
