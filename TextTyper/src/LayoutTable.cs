/*
 * Tells which keys give which character on a Windows keyboard layout, so that text can be typed as
 * scan codes for the layout of the target system. The list and names come from the layouts that
 * Windows has installed (HKLM ...\Keyboard Layouts). A table is read from Windows itself: every key
 * of the main block in the shift states none, Shift, AltGr and Shift+AltGr goes through
 * ToUnicodeEx, and each dead key is combined with every key that may follow it. A layout that is
 * not loaded in the session is loaded without activating it and unloaded again, so the user's
 * active layout never changes. Tables are kept once read.
 */
using System.Text;
using Microsoft.Win32;

namespace TextTyper;

internal sealed class LayoutTable
{
    /// <summary>Zuerst angezeigte Layouts: US, Deutsch (Schweiz), Deutsch, US-International.</summary>
    public static readonly string[] Common = ["00000409", "00000807", "00000407", "00020409"];

    private const string LayoutsKey = @"SYSTEM\CurrentControlSet\Control\Keyboard Layouts";
    private const uint KLF_NOTELLSHELL = 0x80;
    private const int VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12, VK_SPACE = 0x20;

    /// <summary>
    /// Main block only (the digit row to Space, plus the key left of Y/Z on ISO keyboards): the
    /// numeric keypad, of which 0x37 is the '*', depends on Num Lock and is left out.
    /// </summary>
    private static readonly ushort[] Scans = Enumerable.Range(0x02, 0x38).Where(s => s != 0x37).Select(s => (ushort)s).Append((ushort)0x56).ToArray();

    /// <summary>Die vier Ebenen: ohne, Shift, AltGr, Shift+AltGr.</summary>
    private static readonly (bool Shift, bool AltGr)[] States = [(false, false), (true, false), (false, true), (true, true)];

    private static readonly Dictionary<string, LayoutTable?> Cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object Gate = new();

    private readonly Dictionary<char, KeyStroke[]> _keys = new();

    public string Name { get; }
    public int Count => _keys.Count;

    private LayoutTable(string name) => Name = name;

    public bool TryGet(char c, out KeyStroke[] strokes) => _keys.TryGetValue(c, out strokes!);

    /// <summary>
    /// Installierte Layouts als (KLID, Name): die gängigen zuerst, dann nach Namen. Read once per
    /// run, since the window and the tray menu both list them at start-up.
    /// </summary>
    public static List<(string Klid, string Name)> Available() => Installed.Value;

    private static readonly Lazy<List<(string Klid, string Name)>> Installed = new(ReadInstalled);

    private static List<(string Klid, string Name)> ReadInstalled()
    {
        var all = new List<(string Klid, string Name)>();
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(LayoutsKey);
            foreach (var klid in key?.GetSubKeyNames() ?? [])
                all.Add((klid, NameOf(klid)));
        }
        catch (Exception ex)
        {
            Log.Write("Tastaturlayouts nicht lesbar: " + ex.Message);
        }
        return all.OrderBy(l => Array.FindIndex(Common, c => c.Equals(l.Klid, StringComparison.OrdinalIgnoreCase)) is var i && i >= 0 ? i : Common.Length)
            .ThenBy(l => l.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Anzeigename in der Windows-Sprache, sonst der englische Registry-Text, sonst die KLID.</summary>
    public static string NameOf(string klid)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(LayoutsKey + "\\" + klid);
            if (key?.GetValue("Layout Display Name") is string indirect)
            {
                var buffer = new StringBuilder(256);
                if (Native.SHLoadIndirectString(indirect, buffer, buffer.Capacity, IntPtr.Zero) == 0 && buffer.Length > 0)
                    return buffer.ToString();
            }
            if (key?.GetValue("Layout Text") is string text && text.Length > 0)
                return text;
        }
        catch { }
        return klid;
    }

    /// <summary>Die Tabelle eines Layouts, null wenn Windows es nicht liefert.</summary>
    public static LayoutTable? Load(string? klid)
    {
        if (string.IsNullOrEmpty(klid))
            return null;
        lock (Gate)
        {
            if (Cache.TryGetValue(klid, out var cached))
                return cached;
            LayoutTable? table = null;
            try
            {
                var before = LoadedLayouts();
                // Without KLF_ACTIVATE the layout is only loaded, not switched to.
                var hkl = Native.LoadKeyboardLayout(klid, KLF_NOTELLSHELL);
                // Windows substitutes another layout for one it cannot load; that would be the
                // wrong table, so it counts as unreadable.
                if (hkl != IntPtr.Zero && (hkl.ToInt64() & 0xFFFF) == (Convert.ToInt64(klid, 16) & 0xFFFF))
                    table = Read(hkl, NameOf(klid));
                if (hkl != IntPtr.Zero && !before.Contains(hkl))
                    Native.UnloadKeyboardLayout(hkl);
            }
            catch (Exception ex)
            {
                Log.Write("Tastaturlayout " + klid + " nicht lesbar: " + ex.Message);
            }
            Cache[klid] = table;
            return table;
        }
    }

    /// <summary>Die Tabelle des Layouts, mit dem das Fenster gerade arbeitet.</summary>
    public static LayoutTable? ForWindow(IntPtr hwnd)
    {
        var hkl = Native.GetKeyboardLayout(Native.GetWindowThreadProcessId(hwnd, out _));
        lock (Gate)
        {
            var id = "hkl:" + hkl.ToInt64().ToString("X");
            if (!Cache.TryGetValue(id, out var table))
            {
                try { table = Read(hkl, id); }
                catch (Exception ex) { Log.Write("Tastaturlayout des Fensters nicht lesbar: " + ex.Message); }
                Cache[id] = table;
            }
            return table;
        }
    }

    private static HashSet<IntPtr> LoadedLayouts()
    {
        var list = new IntPtr[Math.Max(1, Native.GetKeyboardLayoutList(0, null))];
        int n = Native.GetKeyboardLayoutList(list.Length, list);
        return list.Take(n).ToHashSet();
    }

    /// <summary>
    /// Single keystrokes win over dead-key pairs, and within each kind the lower shift state and
    /// then the lower scan code win, so 'é' on US-International is AltGr+E rather than ' then E.
    /// </summary>
    private static LayoutTable Read(IntPtr hkl, string name)
    {
        var table = new LayoutTable(name);
        var dead = new List<KeyStroke>();
        foreach (var (shift, altGr) in States)
            foreach (var scan in Scans)
            {
                var stroke = new KeyStroke(scan, shift, altGr);
                var (n, text) = ToChar(hkl, stroke);
                if (n < 0)
                {
                    dead.Add(stroke);
                    Reset(hkl);
                }
                else if (n == 1 && !char.IsControl(text[0]))
                    table._keys.TryAdd(text[0], [stroke]);
            }
        foreach (var first in dead)
            foreach (var (shift, altGr) in States)
                foreach (var scan in Scans)
                {
                    var next = new KeyStroke(scan, shift, altGr);
                    ToChar(hkl, first);
                    var (n, text) = ToChar(hkl, next);
                    // A key that gives nothing leaves the dead key pending; clear it either way.
                    if (n <= 0) Reset(hkl);
                    else if (n == 1 && !char.IsControl(text[0]))
                        table._keys.TryAdd(text[0], [first, next]);
                }
        return table;
    }

    /// <summary>
    /// ToUnicodeEx for one keystroke; a negative count marks a dead key, whose state Windows keeps
    /// for the next call on this thread.
    /// </summary>
    private static (int Count, string Text) ToChar(IntPtr hkl, KeyStroke stroke)
    {
        var state = new byte[256];
        if (stroke.Shift) state[VK_SHIFT] = 0x80;
        if (stroke.AltGr) state[VK_CONTROL] = state[VK_MENU] = 0x80;
        uint vk = Native.MapVirtualKeyEx(stroke.Scan, 1, hkl);   // MAPVK_VSC_TO_VK
        if (vk == 0) return (0, "");
        var buffer = new StringBuilder(8);
        int n = Native.ToUnicodeEx(vk, stroke.Scan, state, buffer, buffer.Capacity, 0, hkl);
        return (n, buffer.ToString());
    }

    /// <summary>Clears a pending dead key by pressing Space until Windows reports no dead key.</summary>
    private static void Reset(IntPtr hkl)
    {
        var buffer = new StringBuilder(8);
        for (int i = 0; i < 3 && Native.ToUnicodeEx(VK_SPACE, 0x39, new byte[256], buffer, buffer.Capacity, 0, hkl) < 0; i++) { }
    }
}
