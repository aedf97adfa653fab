/*
 * Types text into the foreground window as real keyboard input through SendInput. In scancode
 * mode each character goes as the scan codes of its keystrokes on the target layout (the chosen
 * table, else the table of the target window's own layout), with Shift and AltGr pressed around
 * it; a character that layout lacks goes as a Unicode character and is counted. In Unicode mode
 * every character goes as a Unicode character. Line breaks press Enter and a tab presses Tab.
 * Before every character the run stops when the token is cancelled, Esc is down or another window
 * has come to the front. It also offers the small input helpers the grab and hotkeys need.
 */
using static TextTyper.Native;

namespace TextTyper;

/// <summary>Wie getippt wird; <paramref name="Layout"/> null = Layout des Zielfensters.</summary>
internal sealed record TypeOptions(bool Scancodes, int DelayMs, bool PressEnter, LayoutTable? Layout);

/// <summary>Vom Tipp-Thread gefüllt, nach dem Lauf gelesen.</summary>
internal sealed class TypeStats
{
    public int UnicodeFallbacks;
}

internal enum TypeResult { Done, Cancelled, FocusChanged, ModifiersHeld, Blocked }

internal static class KeyboardTyper
{
    private const int VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12, VK_LWIN = 0x5B, VK_RWIN = 0x5C;
    private const ushort SC_ENTER = 0x1C, SC_TAB = 0x0F, SC_LSHIFT = 0x2A, SC_LCTRL = 0x1D, SC_ALT = 0x38;
    /// <summary>Eine unbelegte virtuelle Taste – sie verdeckt das Loslassen von Alt.</summary>
    private const ushort VK_MASK = 0xE8;

    private static readonly int InputSize = System.Runtime.InteropServices.Marshal.SizeOf<INPUT>();
    private static readonly INPUT[] Enter = Stroke(new KeyStroke(SC_ENTER, false, false));

    public static TypeResult Type(string text, IntPtr target, TypeOptions options, CancellationToken token, TypeStats stats)
    {
        if (ModifiersDown())
            return TypeResult.ModifiersHeld;
        var table = options.Scancodes ? options.Layout ?? LayoutTable.ForWindow(target) : null;
        for (int i = 0; i < text.Length; i++)
        {
            if (token.IsCancellationRequested || IsKeyDown(VK_ESCAPE))
                return TypeResult.Cancelled;
            if (GetForegroundWindow() != target)
                return TypeResult.FocusChanged;
            char c = text[i];
            // "\r\n" ist ein einziger Zeilenumbruch.
            if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                i++;
            bool sent = c switch
            {
                '\r' or '\n' => Send(Enter),
                '\t' => Send(Stroke(new KeyStroke(SC_TAB, false, false))),
                _ => SendChar(c, table, stats),
            };
            if (!sent)
                return TypeResult.Blocked;
            if (options.DelayMs > 0 && token.WaitHandle.WaitOne(options.DelayMs))
                return TypeResult.Cancelled;
        }
        if (options.PressEnter && !Send(Enter))
            return TypeResult.Blocked;
        return TypeResult.Done;
    }

    /// <summary>True sobald Strg, Alt, Shift und Win los sind; false nach <paramref name="ms"/>.</summary>
    public static bool WaitForModifierRelease(int ms)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (ModifiersDown())
        {
            if (sw.ElapsedMilliseconds > ms)
                return false;
            Thread.Sleep(15);
        }
        return true;
    }

    /// <summary>Strg+C ins fokussierte Fenster.</summary>
    public static bool SendCopy() => Send(
    [
        Vk(VK_CONTROL, false), Vk('C', false), Vk('C', true), Vk(VK_CONTROL, true),
    ]);

    /// <summary>
    /// While Alt is still held from the hotkey, a tap of an unassigned key makes its release no
    /// lone Alt, which would otherwise open the target window's menu.
    /// </summary>
    public static void MaskAltRelease()
    {
        if (IsKeyDown(VK_MENU))
            Send([Vk(VK_MASK, false), Vk(VK_MASK, true)]);
    }

    private static bool ModifiersDown() =>
        IsKeyDown(VK_SHIFT) || IsKeyDown(VK_CONTROL) || IsKeyDown(VK_MENU) || IsKeyDown(VK_LWIN) || IsKeyDown(VK_RWIN);

    private static bool SendChar(char c, LayoutTable? table, TypeStats stats)
    {
        if (table is not null && table.TryGet(c, out var strokes))
            return Send(strokes.SelectMany(Stroke).ToArray());
        if (table is not null)
            stats.UnicodeFallbacks++;
        return Send([Unicode(c, false), Unicode(c, true)]);
    }

    /// <summary>One keystroke: Shift and AltGr (Ctrl + right Alt) around the key, released in reverse.</summary>
    private static INPUT[] Stroke(KeyStroke k)
    {
        var list = new List<INPUT>();
        if (k.Shift) list.Add(Scan(SC_LSHIFT, false));
        if (k.AltGr) { list.Add(Scan(SC_LCTRL, false)); list.Add(Scan(SC_ALT, false, extended: true)); }
        list.Add(Scan(k.Scan, false));
        list.Add(Scan(k.Scan, true));
        if (k.AltGr) { list.Add(Scan(SC_ALT, true, extended: true)); list.Add(Scan(SC_LCTRL, true)); }
        if (k.Shift) list.Add(Scan(SC_LSHIFT, true));
        return list.ToArray();
    }

    /// <summary>False when Windows took fewer events than sent (UIPI: the target runs elevated).</summary>
    private static bool Send(INPUT[] inputs) => SendInput((uint)inputs.Length, inputs, InputSize) == inputs.Length;

    private static INPUT Key(ushort vk, ushort scan, uint flags) => new()
    {
        Type = INPUT_KEYBOARD,
        U = new InputUnion { Keyboard = new KEYBDINPUT { Vk = vk, Scan = scan, Flags = flags } },
    };

    private static INPUT Scan(ushort scan, bool up, bool extended = false) =>
        Key(0, scan, KEYEVENTF_SCANCODE | (up ? KEYEVENTF_KEYUP : 0) | (extended ? KEYEVENTF_EXTENDEDKEY : 0));

    private static INPUT Unicode(char c, bool up) => Key(0, c, KEYEVENTF_UNICODE | (up ? KEYEVENTF_KEYUP : 0));

    private static INPUT Vk(ushort vk, bool up) => Key(vk, 0, up ? KEYEVENTF_KEYUP : 0);
}
