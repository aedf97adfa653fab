/*
 * Deletes recent items from the Windows clipboard history through WinRT: the public methods build
 * a predicate over an item and its position, and a single loop polls the history several times and
 * deletes matching items among the first five.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;

namespace TextTyper;

/// Entfernt eingefügte Texte und Bilder wieder aus dem Zwischenablage-Verlauf (Win+V).
internal static class ClipboardHistory
{
    /// <summary>
    /// The text check comes first, so GetTextAsync only runs on items that carry text, and the
    /// match must be exact.
    /// </summary>
    public static Task<bool> RemoveAsync(string text) => RemoveWhereAsync(async item =>
        item.Content.Contains(StandardDataFormats.Text) && await item.Content.GetTextAsync() == text);

    /// Textbilder: in Zeitstempeln steht die Uhrzeit und im Projektplan der Projektname — das kann den Verlauf füllen.
    public static Task<bool> RemoveImagesAsync(DateTimeOffset? since) =>
        RemoveWhereAsync((item, index) => Task.FromResult(
            item.Content.Contains(StandardDataFormats.Bitmap) && (since.HasValue ? item.Timestamp >= since.Value : index == 0)));

    /// <summary>
    /// Adapts a predicate that ignores the position.
    /// </summary>
    static Task<bool> RemoveWhereAsync(Func<ClipboardHistoryItem, Task<bool>> match)
        => RemoveWhereAsync((i, _) => match(i));

    /// Gibt zurück, ob ein Eintrag gelöscht wurde — geprüft werden die obersten fünf Einträge,
    /// mehrmals, da der Verlauf neue Einträge erst verzögert führt.
    static async Task<bool> RemoveWhereAsync(Func<ClipboardHistoryItem, int, Task<bool>> match)
    {
        try
        {
            if (!Clipboard.IsHistoryEnabled()) return false;
            // Five rounds with waits of 150 ms and then 400 ms four times give about 1.75 s at
            // most.
            for (int wait = 0; wait < 5; wait++)
            {
                await Task.Delay(wait == 0 ? 150 : 400);
                ClipboardHistoryItemsResult history = await Clipboard.GetHistoryItemsAsync();
                // A failed read uses up a round without deleting anything.
                if (history.Status != ClipboardHistoryItemsResultStatus.Success) continue;

                bool removed = false;
                foreach ((ClipboardHistoryItem item, int i) in history.Items.Take(5).Select((x, i) => (x, i)))
                {
                    try
                    {
                        // An error on one item is swallowed, so the remaining items are still
                        // checked.
                        if (await match(item, i) && Clipboard.DeleteItemFromHistory(item)) removed = true;
                    }
                    catch { }
                }
                // Stops after the first round that deleted something; otherwise the next round
                // tries again.
                if (removed) return true;
            }
        }
        catch (Exception ex) { Log.Write("Zwischenablage-Verlauf: " + ex.GetType().Name); }
        // False when history is disabled, nothing matched in any round, or an error occurred.
        return false;
    }
}
