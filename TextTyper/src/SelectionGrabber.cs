/*
 * Reads the text selected in another program's focused control and also offers small clipboard
 * helpers. GrabAsync waits for the hotkey's modifier keys to be released. It then tries UI
 * Automation on a worker thread and falls back to sending a copy keystroke. The fallback saves the
 * earlier clipboard content, detects the copy through the clipboard sequence number, reads the
 * result, then restores or clears the clipboard and asks the clipboard history to drop the copied
 * text.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using Forms = System.Windows.Forms;

namespace TextTyper;

/// <summary>
/// Marked text from any program, via text (UI automation), or if that fails,
/// via a copy of the selection.
/// </summary>
internal static class SelectionGrabber
{
    /// <summary>The selection currently in the focused control, or null
    /// when nothing could be read.</summary>
    public static async Task<string?> GrabAsync()
    {
        // the keys are still held for a moment when the hotkey fires; a copy
        // would then get Ctrl+Alt+Shift+C faked into it
        if (!await Task.Run(() => KeyboardTyper.WaitForModifierRelease(2000)))
            return null;

        // UI Automation gets 1.5 seconds; a timeout, null or empty text sends control to the
        // clipboard path, and a timed-out task keeps running with its result ignored.
        var uia = Task.Run(TryUiAutomation);
        if (await Task.WhenAny(uia, Task.Delay(1500)) == uia && !string.IsNullOrEmpty(uia.Result))
            return uia.Result;

        return await CopyViaClipboardAsync();
    }

    /// <summary>The currently selected text through the accessibility API –
    /// without touching the clipboard. Needs a focused control.</summary>
    private static string? TryUiAutomation()
    {
        try
        {
            var el = AutomationElement.FocusedElement;
            // No focused element, or a control without the text pattern, gives null so the caller
            // falls back to copying.
            if (el == null || !el.TryGetCurrentPattern(TextPattern.Pattern, out var p))
                return null;
            var sb = new StringBuilder();
            // A selection can span several ranges; each range's full text (-1 means no length
            // limit) is joined with no separator.
            foreach (var r in ((TextPattern)p).GetSelection())
                sb.Append(r.GetText(-1));
            return sb.ToString();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Copies the selection with Ctrl+C and restores the previous
    /// clipboard content right away. The copy is visible in clipboard managers,
    /// marked private, until the restore. Returns what the copy left in the
    /// clipboard, or null if no new copy happened.</summary>
    private static async Task<string?> CopyViaClipboardAsync()
    {
        string? previous = null;
        ClipboardSnapshot? other = null;   // content without text, such as an image
        try { if (Forms.Clipboard.ContainsText()) previous = Forms.Clipboard.GetText(); else other = ClipboardSnapshot.Take(); }
        catch { return null; }   // unreadable earlier content must not be overwritten by the copy

        // The sequence number changes on every clipboard write, so comparing against this snapshot
        // shows whether the copy produced new content even when the text is identical.
        uint seq0 = Native.GetClipboardSequenceNumber();
        if (!await Task.Run(KeyboardTyper.SendCopy))  // blocking i/o off the ui thread
            return null;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (Native.GetClipboardSequenceNumber() == seq0)
        {
            if (sw.ElapsedMilliseconds > 1000) return null;   // the copy failed
            await Task.Delay(20);
        }
        await Task.Delay(30);                                 // let the copy settle

        string? text = null;
        // The source program can briefly lock the clipboard, so up to ten reads are tried 30 ms
        // apart; non-text content yields "" rather than null, which also ends the loop.
        for (int i = 0; i < 10 && text == null; i++)
        {
            try { text = Forms.Clipboard.ContainsText() ? Forms.Clipboard.GetText() : ""; }
            catch (ExternalException) { await Task.Delay(30); }
        }

        // When the copied text equals the earlier text, nothing needs restoring, so no extra write
        // happens.
        // Without earlier text the snapshot puts the other content back, or clears the clipboard
        // when the copy replaced empty content.
        if (previous == null) using (other) other?.Restore();
        else if (previous != text) SetTextPrivate(previous);
        // The history removal is started without being awaited, so its outcome never delays or
        // fails the grab.
        if (!string.IsNullOrEmpty(text))
            _ = ClipboardHistory.RemoveAsync(text);   // strip win+v's snapshot too
        return text;
    }

    /// <summary>Sets the clipboard text with fields that tell clipboard
    /// managers to leave it alone and that keep it off other devices.
    /// Automatic exclusion depends on the manager honoring the convention;
    /// plain pastes are unaffected.</summary>
    public static bool SetTextPrivate(string text)
    {
        try
        {
            var data = new Forms.DataObject();
            data.SetText(text);
            data.SetData("CanIncludeInClipboardHistory", new System.IO.MemoryStream(new byte[4])); // DWORD 0
            data.SetData("CanUploadToCloudClipboard", new System.IO.MemoryStream(new byte[4]));
            Forms.Clipboard.SetDataObject(data, copy: true, retryTimes: 5, retryDelay: 50);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>The clipboard as text, or null when it holds other content.</summary>
    public static string? GetClipboardText()
    {
        try { return Forms.Clipboard.ContainsText() ? Forms.Clipboard.GetText() : null; }
        catch { return null; }
    }

    /// <summary>Empties the clipboard (used by auto-clear, opt-in).</summary>
    public static void ClearClipboard()
    {
        try { Forms.Clipboard.Clear(); }
        catch { }
    }
}
