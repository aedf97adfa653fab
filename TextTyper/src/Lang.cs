/*
 * Lang holds the active language code and an ordinal German-to-English dictionary in which the
 * German display texts used in code are the keys. Init picks the code once at start-up: the
 * environment variable wins, then the setting, then the Windows display language read before Init
 * changes the thread culture. It also switches the UI culture. T translates a single string, F
 * formats through T and fixes English singulars, and Apply walks a loaded WPF tree and replaces
 * its display texts in place. Under German every entry point returns or leaves its input
 * unchanged, and Code stays "de" until Init runs.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace TextTyper;

/// <summary>
/// Schlanke Zweisprachigkeit: Die Programmtexte sind Deutsch im Code; für Deutsch wird der Baum
/// unverändert gezeigt, für Englisch tauscht Lang.Apply die Anzeigetexte gegen die Wörterbuch-
/// Einträge aus (Deutsch als Schlüssel) – keine .resx, keine vollständige Ressourcen-Lokalisierung.
/// </summary>
static class Lang
{
    /// <summary>
    /// Reads Code on every call, so it is false before Init and false whenever the resolved
    /// language is German.
    /// </summary>
    public static bool English => Code == "en";
    /// <summary>
    /// Call once at start-up, before any window is built, because T, F and Apply all act on the
    /// Code set here.
    /// </summary>
    public static void Init(string setting)
    {
        // The environment value only overrides when it is exactly "de" or "en", with no trimming
        // and case-sensitive. For example "EN" or " en" is ignored and the setting is used
        // instead, which Resolve then normalizes.
        var env = Environment.GetEnvironmentVariable("DKGTEXTTYPER_LANG");
        // Code is set before the culture switch below, so a fallback to SystemLanguage still sees
        // the language captured in StartUiLanguage, not the culture that Init is about to set.
        Code = Resolve(env is "de" or "en" ? env : setting);
        // Oberflächensprache für den aktuellen und alle neuen Threads setzen. Schlägt das im
        // Einzelfall fehl (exotische Umgebung), bleibt es beim alten Verhalten.
        try
        {
            // Only the UI culture changes: English maps to en-US and German to de-CH.
            // CurrentCulture, which F uses for number and date formatting, is not touched here.
            var culture = CultureInfo.GetCultureInfo(Code == "en" ? "en-US" : "de-CH");
            // DefaultThreadCurrentUICulture covers threads created after this point. The current
            // thread already exists, so the next line sets its culture separately.
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            CultureInfo.CurrentUICulture = culture;
        }
        catch { }
    }
    /// <summary>Einstellungswert → aktive Sprache: bekannte Codes direkt, sonst die
    /// Windows-Anzeigesprache beim Start.</summary>
    public static string Resolve(string? setting) => (setting ?? "").Trim().ToLowerInvariant() switch
    {
        "de" => "de",
        "en" => "en",
        _ => SystemLanguage(),
    };
    /// <summary>Deutsch, wenn Windows beim Start deutsch anzeigte, sonst Englisch.</summary>
    static string SystemLanguage() => StartUiLanguage == "de" ? "de" : "en";
    /// <summary>Übersetzt einen Schlüssel (deutscher Anzeigetext).</summary>
    public static string T(string de)
    {
        // In German mode, or for null or empty input, the key itself is the display text and is
        // returned unchanged.
        if (Code != "en" || string.IsNullOrEmpty(de)) return de;
        // An exact ordinal match is tried first, so keys that carry their own surrounding spaces
        // take precedence over the trimmed lookup below.
        if (En.TryGetValue(de, out var value)) return value;
        // Rand-Leerraum bleibt erhalten, übersetzt wird der Kern
        var core = de.Trim();
        // Only used when the text has leading or trailing whitespace and something is left after
        // trimming. For example "  Bereit " trims to the core "Bereit", which maps to "Ready", and
        // the result is "  Ready ".
        if (core.Length != de.Length && core.Length > 0 && En.TryGetValue(core, out value))
        {
            // The core starts with a non-whitespace character, so its first occurrence lies
            // exactly after the leading whitespace. This gives start = length of that whitespace,
            // and the slices on either side keep the original padding.
            var start = de.IndexOf(core, StringComparison.Ordinal);
            return de[..start] + value + de[(start + core.Length)..];
        }
        // Unknown texts stay in German rather than failing, so a missing dictionary entry shows
        // the German text in the English interface.
        return de;
    }
    /// <summary>String.Format mit übersetztem Muster.</summary>
    public static string F(string de, params object?[] args)
    {
        // The pattern is translated before formatting, so the English value must use the same
        // placeholder indexes as the German key. Arguments are formatted with CurrentCulture, not
        // the UI culture set in Init.
        var text = string.Format(CultureInfo.CurrentCulture, T(de), args);
        // The correction runs on the finished English text, after the numbers are inserted. For
        // example, F("{0} Zeichen eingetippt", 1) first gives "1 characters typed", and the
        // replacement "1 $1" keeps the captured noun without the s, giving "1 character typed".
        // "11 characters" is left alone because there is no word boundary between the two 1s.
        return Code == "en" ? Singular.Replace(text, "1 $1") : text;
    }
    /// <summary>Für Tests: ist ein deutscher Anzeigetext übersetzt – direkt oder ohne
    /// Rand-Leerraum?</summary>
    public static bool Has(string? de) => de is not null && (En.ContainsKey(de) || En.ContainsKey(de.Trim()));
    // „{0} Zeichen" mit 1 ergibt im Englischen ein falsches „1 characters". Betrifft nur den
    // englischen Anzeigetext; F() korrigiert die Einzahl direkt bei der Formatierung.
    static readonly Regex Singular =
        new(@"(?<![\d.,])\b1 (character|file|second|minute|hour|snip)s\b");
    /// <summary>Windows-Anzeigesprache beim Start. Bewusst _vor_ Init gelesen, da Init die
    /// Oberflächensprache des Threads umstellt.</summary>
    static readonly string StartUiLanguage = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

    /// <summary>
    /// The "de" default means that anything translated before Init is shown in German.
    /// </summary>
    public static string Code { get; private set; } = "de";

    /// <summary>
    /// Keys must match exactly, including case, spaces and typographic quotes. That is why
    /// "Automatisch" and "automatisch" are separate entries. Entries are added through the indexer,
    /// so a repeated key would silently keep its last value instead of throwing. Keys with
    /// placeholders are meant for F, and fixed phrases such as "nach 1 Minute" have their own
    /// entries.
    /// </summary>
    static readonly Dictionary<string, string> En = new(StringComparer.Ordinal)
    {
        ["Text als echte Tastatureingabe – für RDP, Konsolen und iLO"] = "Text as real keyboard input – for RDP, consoles and iLO",
        ["Bereit"] = "Ready",
        ["Jetzt aktualisieren"] = "Update now",
        ["Gespeicherter Text"] = "Stored text",
        ["Leerzeichen entfernen"] = "Remove spaces",
        ["Alle Leerzeichen aus dem erkannten Text entfernen (z. B. Kennwort, das in Wörter aufgeteilt wurde). Achtung: „_“ erkennt Windows teils als Leerzeichen"] = "Remove all spaces from the recognized text (e.g. a password that was split into words). Note: Windows sometimes recognizes “_” as a space",
        ["Ziel-Tastatur"] = "Target keyboard",
        ["Tastaturlayout des Systems, in das getippt wird – bei RDP/VM-Konsole/iLO das Layout des Servers"] = "Keyboard layout of the system you are typing into – for RDP, VM consoles or iLO, the server's layout",
        ["Eintippen in 5 s"] = "Type in 5 s",
        ["Text in die Zwischenablage kopieren – ohne Win+V-Verlauf und Cloud, wird nach der eingestellten Zeit wieder geleert"] = "Copy the text to the clipboard – without Win+V history or cloud; cleared again after the set time",
        ["Kopieren"] = "Copy",
        ["Gespeicherten Text löschen"] = "Clear stored text",
        ["Text aus der Zwischenablage übernehmen; die Zwischenablage und der Win+V-Verlauf werden danach geleert"] = "Take the text from the clipboard; the clipboard and the Win+V history are cleared afterwards",
        ["Aus Zwischenablage"] = "From clipboard",
        ["Bildschirmbereich auswählen und den Text darin erkennen (offline, Windows-Texterkennung)"] = "Select a screen area and recognize the text in it (offline, Windows text recognition)",
        ["Bildschirmbereich auswählen und den Text darin erkennen (offline, Windows-Texterkennung) – {0}"] = "Select a screen area and recognize the text in it (offline, Windows text recognition) – {0}",
        ["Vom Bildschirm erkennen"] = "Recognize from screen",
        ["Weitere Möglichkeiten der Texterkennung"] = "More text recognition options",
        ["Bereich auswählen und erkennen"] = "Select area and recognize",
        ["Bild aus Zwischenablage erkennen"] = "Recognize image from clipboard",
        ["So geht's"] = "How it works",
        ["Übernehmen"] = "Capture",
        ["– markierten Text in TextTyper holen"] = "– bring the selected text into TextTyper",
        ["Eintippen"] = "Type",
        ["Markierten Text übernehmen"] = "Capture selected text",
        ["– Countdown, dann Zielfenster anklicken"] = "– countdown, then click the target window",
        ["Erkennen"] = "Recognize",
        ["– Bereich wählen, Text darin übernehmen"] = "– select an area and capture the text in it",
        ["Abbrechen"] = "Cancel",
        ["– auch ein Fensterwechsel stoppt sofort"] = "– switching windows also stops it immediately",
        ["Im Vollbild-RDP gehen Tastenkürzel an die Remote-Sitzung: vorher drücken oder das Symbol im Infobereich verwenden. Ändern unter Einstellungen › Tastenkürzel."] = "In full-screen RDP, shortcuts go to the remote session: press them beforehand or use the icon in the notification area. Change them under Settings › Keyboard shortcuts.",
        ["Einstellungen"] = "Settings",
        ["Eingabeart"] = "Input method",
        ["Tastatur-Scancodes (empfohlen)"] = "Keyboard scan codes (recommended)",
        ["Unicode-Zeichen"] = "Unicode characters",
        ["Pause pro Zeichen"] = "Delay per character",
        ["Automatisch löschen"] = "Clear automatically",
        ["Darstellung"] = "Appearance",
        ["Wie Windows"] = "Same as Windows",
        ["Hell"] = "Light",
        ["Dunkel"] = "Dark",
        ["Sprache"] = "Language",
        ["Leerzeichen und Zeilenumbrüche am Rand entfernen"] = "Trim leading and trailing spaces and line breaks",
        ["Erkannter Text: Leerzeichen entfernen (für Kennwörter)"] = "Recognized text: remove spaces (for passwords)",
        ["Nach dem Eintippen löschen"] = "Clear after typing",
        ["Am Ende Enter drücken"] = "Press Enter at the end",
        ["Fenster immer im Vordergrund"] = "Keep window on top",
        ["Mit Windows starten (läuft im Infobereich)"] = "Start with Windows (runs in the notification area)",
        ["Fehlerberichte anonym an IT SB senden"] = "Send anonymous error reports to IT SB",
        ["Bei einem Programmfehler gehen Fehlertyp, Meldung und Programmstelle an IT SB – ohne Namen, Pfade, Adressen, Gerätekennung und ohne gespeicherten Text."] = "If the program fails, the error type, message and code location are sent to IT SB – without names, paths, addresses, device IDs and without the stored text.",
        ["Tastenkürzel"] = "Keyboard shortcuts",
        ["Feld anklicken und die neue Kombination drücken – mit Strg, Alt oder Win, z. B. Strg+Alt+K. Esc bricht ab."] = "Click a field and press the new combination – with Ctrl, Alt or Win, e.g. Ctrl+Alt+K. Esc cancels.",
        ["Update-Quelle"] = "Update source",
        ["Nach Updates suchen"] = "Check for updates",
        ["Ordner, Freigabe oder HTTPS-Adresse mit version.json (leer = keine Update-Prüfung)"] = "Folder, share or HTTPS address with version.json (empty = no update check)",
        ["Bereit."] = "Ready.",
        ["Gelöscht."] = "Cleared.",
        ["Leerzeichen entfernt – {0} Zeichen."] = "Spaces removed – {0} characters.",
        ["Automatisch (Systemsprache)"] = "Automatic (system language)",
        ["Automatisch (Layout des Zielfensters)"] = "Automatic (layout of the target window)",
        ["Automatisch"] = "Automatic",
        ["automatisch"] = "automatic",
        ["Dieses Tastaturlayout kann nicht gelesen werden – bleibt bei „{0}“."] = "This keyboard layout cannot be read – keeping “{0}”.",
        ["Ziel-Tastatur: automatisch (Layout des Zielfensters)."] = "Target keyboard: automatic (layout of the target window).",
        ["Ziel-Tastatur: {0}."] = "Target keyboard: {0}.",
        ["Ziel-Tastatur: {0}"] = "Target keyboard: {0}",
        ["Eingabeart Unicode: das Tastaturlayout spielt keine Rolle."] = "Unicode input: the keyboard layout doesn't matter.",
        ["Passt für lokale Fenster. Bei RDP, VM-Konsole oder iLO hier das Layout des Zielsystems wählen."] = "Fine for local windows. For RDP, VM consoles or iLO, choose the target system's layout here.",
        ["Tippt so, als wäre am Zielsystem „{0}“ eingestellt – Sonderzeichen werden passend umgesetzt."] = "Types as if “{0}” were set on the target system – special characters are mapped accordingly.",
        ["Nie"] = "Never",
        ["nach {0} Sekunden"] = "after {0} seconds",
        ["nach 1 Minute"] = "after 1 minute",
        ["nach {0} Minuten"] = "after {0} minutes",
        ["nach 1 Stunde"] = "after 1 hour",
        ["Startet ab jetzt mit Windows (im Infobereich)."] = "Now starts with Windows (in the notification area).",
        ["Startet nicht mehr mit Windows."] = "No longer starts with Windows.",
        ["Autostart konnte nicht geändert werden: {0}"] = "Could not change autostart: {0}",
        ["Sprache gespeichert."] = "Language saved.",
        ["Die neue Sprache gilt nach einem Neustart von TextTyper."] = "The new language takes effect after TextTyper restarts.",
        ["Jetzt neu starten"] = "Restart now",
        ["Sprache gespeichert – gilt nach einem Neustart."] = "Language saved – takes effect after a restart.",
        ["Neustart nicht möglich: {0}"] = "Restart not possible: {0}",
        ["Zwischenablage enthält keinen Text."] = "The clipboard contains no text.",
        ["Zwischenablage enthält keinen Text"] = "No text in the clipboard",
        ["{0} Zeichen übernommen, Zwischenablage geleert."] = "{0} characters captured, clipboard cleared.",
        ["{0} Zeichen übernommen"] = "{0} characters captured",
        ["{0} Zeichen übernommen."] = "{0} characters captured.",
        ["Zwischenablage geleert"] = "Clipboard cleared",
        ["{0} Zeichen übernommen, Zwischenablage und Verlauf geleert."] = "{0} characters captured, clipboard and history cleared.",
        ["Keine Markierung gefunden"] = "No selection found",
        ["Keine Markierung gefunden."] = "No selection found.",
        ["Text markieren, dann {0}"] = "Select text, then press {0}",
        ["Eintippen mit {0}"] = "Type it with {0}",
        ["Bereich auswählen … (Esc bricht ab)"] = "Select an area … (Esc cancels)",
        ["Windows-Ausschneiden (Snipping Tool) liess sich nicht starten."] = "Could not start the Windows Snipping Tool.",
        ["Das Ausschneiden von Windows (Snipping Tool) fehlt oder ist gesperrt. Alternativ mit Win+Shift+S einen Bereich kopieren und dann „Bild aus Zwischenablage erkennen“ wählen."] = "The Windows Snipping Tool is missing or blocked. Alternatively, copy an area with Win+Shift+S and then choose “Recognize image from clipboard”.",
        ["Bild erkennen"] = "Recognize image",
        ["Kein Ausschnitt erhalten ({0:0} s) – abgebrochen"] = "No snip received ({0:0} s) – cancelled",
        ["Texterkennung abgebrochen"] = "Text recognition cancelled",
        ["Zwischenablage enthält kein Bild – mit Win+Shift+S einen Bereich kopieren oder „Vom Bildschirm erkennen“ wählen."] = "The clipboard contains no image – copy an area with Win+Shift+S or choose “Recognize from screen”.",
        ["Zwischenablage enthält kein Bild"] = "No image in the clipboard",
        ["Bereich mit Win+Shift+S kopieren"] = "Copy an area with Win+Shift+S",
        ["Bild in der Zwischenablage nicht lesbar."] = "The image in the clipboard cannot be read.",
        ["Erkenne Text …"] = "Recognizing text …",
        ["Texterkennung fehlgeschlagen: {0}"] = "Text recognition failed: {0}",
        ["Kein Text erkannt – Bereich mit gut lesbarer Schrift wählen (ggf. vorher vergrössern)."] = "No text recognized – select an area with clearly legible text (zoom in first if necessary).",
        ["Kein Text erkannt"] = "No text recognized",
        ["Bereich grösser wählen oder vorher heranzoomen"] = "Select a larger area or zoom in first",
        ["{0} Zeichen erkannt – bitte prüfen"] = "{0} characters recognized – please check",
        ["Text erkannt: {0} Zeichen"] = "Text recognized: {0} characters",
        ["Prüfen: {0}"] = "Check: {0}",
        ["Bitte im Fenster prüfen"] = "Please check it in the window",
        ["Texterkennung nicht möglich"] = "Text recognition not possible",
        ["Das Snipping Tool hat den Ausschnitt zusätzlich unter Bilder\\Screenshots gespeichert (1 Datei). Abschalten: Snipping Tool › Einstellungen › „Screenshots automatisch speichern“."] = "The Snipping Tool also saved the snip to Pictures\\Screenshots (1 file). To turn this off: Snipping Tool › Settings › “Automatically save screenshots”.",
        ["Das Snipping Tool hat den Ausschnitt zusätzlich unter Bilder\\Screenshots gespeichert ({0} Dateien). Abschalten: Snipping Tool › Einstellungen › „Screenshots automatisch speichern“."] = "The Snipping Tool also saved the snip to Pictures\\Screenshots ({0} files). To turn this off: Snipping Tool › Settings › “Automatically save screenshots”.",
        ["Löschen"] = "Delete",
        ["Gespeicherter Ausschnitt gelöscht."] = "Saved snip deleted.",
        ["{0} gespeicherte Ausschnitte gelöscht."] = "{0} saved snips deleted.",
        ["Zwischenablage ist belegt – bitte nochmals versuchen."] = "The clipboard is in use – please try again.",
        ["{0} Zeichen kopiert"] = "{0} characters copied",
        ["{0} – nicht im Win+V-Verlauf, Zwischenablage wird {1} geleert."] = "{0} – not in the Win+V history, clipboard will be cleared {1}.",
        ["{0} – nicht im Win+V-Verlauf."] = "{0} – not in the Win+V history.",
        ["Nicht im Win+V-Verlauf · wird {0} geleert"] = "Not in the Win+V history · cleared {0}",
        ["Nicht im Win+V-Verlauf"] = "Not in the Win+V history",
        ["Abgebrochen."] = "Cancelled.",
        ["Countdown abgebrochen"] = "Countdown cancelled",
        ["Kein Text gespeichert."] = "No text stored.",
        ["Kein Text gespeichert"] = "No text stored",
        ["Text markieren und {0} drücken"] = "Select text and press {0}",
        ["Jetzt ins Zielfenster klicken … {0}"] = "Click into the target window now … {0}",
        ["Zielfenster anklicken"] = "Click the target window",
        ["Tippe in {0} s{1} · Esc bricht ab"] = "Typing in {0} s{1} · Esc cancels",
        ["Kein Zielfenster aktiv – während des Countdowns ins Zielfenster klicken."] = "No target window active – click into the target window during the countdown.",
        ["Kein Zielfenster"] = "No target window",
        ["Während des Countdowns ins Zielfenster klicken"] = "Click into the target window during the countdown",
        ["Ziel-Tastatur nicht lesbar"] = "Target keyboard cannot be read",
        ["Nichts getippt – bitte ein anderes Layout wählen"] = "Nothing typed – please choose a different layout",
        ["Ziel-Tastatur nicht lesbar – nichts getippt."] = "Target keyboard cannot be read – nothing typed.",
        ["Tippe … (Esc bricht ab)"] = "Typing … (Esc cancels)",
        ["{0} Zeichen eingetippt"] = "{0} characters typed",
        ["Tippen abgebrochen"] = "Typing cancelled",
        ["Abgebrochen – Fenster gewechselt"] = "Cancelled – window changed",
        ["Es wurde nur ins ursprüngliche Fenster getippt"] = "Only the original window received input",
        ["Abgebrochen – Strg/Alt/Shift/Win noch gedrückt"] = "Cancelled – Ctrl/Alt/Shift/Win still held down",
        ["Eingabe blockiert"] = "Input blocked",
        ["Zielfenster läuft als Administrator? Dann TextTyper ebenfalls als Administrator starten"] = "Is the target window running as administrator? Then run TextTyper as administrator too",
        ["{0} Zeichen gibt es auf „{1}“ nicht – als Unicode gesendet"] = "Not available on “{1}”: {0} characters – sent as Unicode",
        ["{0} Zeichen gibt es auf dem Layout des Fensters nicht – als Unicode gesendet"] = "Not available on the window's layout: {0} characters – sent as Unicode",
        ["Automatisch gelöscht."] = "Cleared automatically.",
        ["Zwischenablage automatisch geleert."] = "Clipboard cleared automatically.",
        ["Abbrechen ({0})"] = "Cancel ({0})",
        ["Eintippen in {0} s"] = "Type in {0} s",
        ["Erkenne …"] = "Recognizing …",
        ["Tippt …"] = "Typing …",
        ["Bereich wählen …"] = "Selecting area …",
        ["Countdown {0} s"] = "Countdown {0} s",
        ["Text bereit"] = "Text ready",
        ["tippt"] = "typing",
        ["tippt in {0} s"] = "typing in {0} s",
        ["{0} Zeichen bereit"] = "{0} characters ready",
        ["kein Text gespeichert"] = "no text stored",
        ["Erkannt – bitte prüfen, leicht verwechselbar: {0}"] = "Recognized – please check, easily confused: {0}",
        ["Erkannt – bitte prüfen."] = "Recognized – please check.",
        ["{0} Zeichen"] = "{0} characters",
        ["Kein Text gespeichert – markieren und {0} drücken oder hier einfügen."] = "No text stored – select text and press {0}, or paste it here.",
        ["Nur im Speicher · wird nicht automatisch gelöscht"] = "In memory only · not cleared automatically",
        ["Nur im Speicher · wird in {0} gelöscht"] = "In memory only · cleared in {0}",
        ["Tastenkürzel belegt (andere Anwendung): {0}. Knöpfe und Infobereich funktionieren trotzdem – oder unter Einstellungen › Tastenkürzel eine andere Kombination wählen."] = "Shortcut already in use (another application): {0}. The buttons and the notification area still work – or choose a different combination under Settings › Keyboard shortcuts.",
        ["Erneut versuchen"] = "Try again",
        ["Tasten drücken …"] = "Press keys …",
        ["Anklicken und die neue Kombination drücken (Esc bricht ab)"] = "Click, then press the new combination (Esc cancels)",
        ["Zurücksetzen"] = "Reset",
        ["Tastenkürzel unverändert."] = "Shortcut unchanged.",
        ["„{0}“ geht nicht – mit Strg, Alt oder Win kombinieren (z. B. Strg+Alt+K)."] = "“{0}” doesn't work – combine it with Ctrl, Alt or Win (e.g. Ctrl+Alt+K).",
        ["{0} ist schon für „{1}“ eingestellt."] = "{0} is already assigned to “{1}”.",
        ["Tastenkürzel „{0}“: {1}."] = "Shortcut “{0}”: {1}.",
        ["Die alte TextTyper-Version läuft noch und belegt die Tastenkürzel."] = "The old TextTyper version is still running and is using the shortcuts.",
        ["Alte Version beenden"] = "Close old version",
        ["Alte Version beendet – Tastenkürzel sind aktiv."] = "Old version closed – shortcuts are active.",
        ["Updates gibt es für die installierte Fassung (Setup)."] = "Updates are only available for the installed version (setup).",
        ["Keine Update-Quelle eingetragen."] = "No update source configured.",
        ["Prüfe …"] = "Checking …",
        ["Version {0} ist verfügbar"] = "Version {0} is available",
        ["Installiert: {0}"] = "Installed: {0}",
        ["Version {0} verfügbar."] = "Version {0} available.",
        ["Update auf {0} verfügbar"] = "Update to {0} available",
        ["Fenster öffnen und „Jetzt aktualisieren“ wählen"] = "Open the window and choose “Update now”",
        ["Aktuell (Version {0}) · geprüft {1:HH:mm}"] = "Up to date (version {0}) · checked {1:HH:mm}",
        ["Kein Update – Version {0} ist die neueste."] = "No update – version {0} is the latest.",
        ["Update-Quelle nicht erreichbar: {0}"] = "Update source not reachable: {0}",
        ["Lade Setup und prüfe die Prüfsumme …"] = "Downloading the setup and verifying the checksum …",
        ["Update wird installiert – TextTyper startet gleich neu."] = "Installing the update – TextTyper will restart shortly.",
        ["Update fehlgeschlagen: {0}"] = "Update failed: {0}",
        ["TextTyper läuft im Infobereich weiter"] = "TextTyper keeps running in the notification area",
        ["Beenden über das Symbol unten rechts (Rechtsklick)"] = "Exit via the icon at the bottom right (right-click)",
        ["Neu: Beispiel-Hinweis aus version.json"] = "New: sample note from version.json",
        ["Eintippen mit Countdown"] = "Type with countdown",
        ["Aus Zwischenablage übernehmen"] = "Take from clipboard",
        ["Text vom Bildschirm erkennen"] = "Recognize text from screen",
        ["Text kopieren"] = "Copy text",
        ["Text löschen"] = "Clear text",
        ["Mit Windows starten"] = "Start with Windows",
        ["Fenster öffnen"] = "Open window",
        ["Beenden"] = "Exit",
        ["Texterkennung abbrechen"] = "Cancel text recognition",
        ["Strg"] = "Ctrl",
        ["Leertaste"] = "Space",
        ["Einfg"] = "Ins",
        ["Entf"] = "Del",
        ["Pos1"] = "Home",
        ["Ende"] = "End",
        ["Bild↑"] = "PgUp",
        ["Bild↓"] = "PgDn",
        ["Rollen"] = "Scroll Lock",
        ["Rück"] = "Backspace",
        ["Keine Sprache für die Texterkennung installiert. Einstellungen › Zeit und Sprache › Sprache und Region › Sprache (z. B. Deutsch) › Sprachoptionen › „Optische Zeichenerkennung“ hinzufügen (bzw. unter Optionale Features)."] = "No language for text recognition is installed. Settings › Time & language › Language & region › a language (e.g. English) › Language options › add “Optical character recognition” (or under Optional features).",
        ["Kein Bild."] = "No image.",
        ["gross/klein {0}"] = "upper/lower case {0}",
        ["version.json nennt kein Setup."] = "version.json does not name a setup.",
        ["Die Prüfsumme des Setups stimmt nicht mit version.json überein – Update abgebrochen."] = "The setup's checksum does not match version.json – update cancelled.",
        ["Das Setup ist nicht vom Hersteller signiert – Update abgebrochen."] = "The setup is not signed by the publisher – update cancelled.",
        ["Text anzeigen"] = "Show text",
        ["Text verbergen"] = "Hide text",
    };

    /// <summary>Wendet die Anzeigesprache auf den geladenen Anzeigebaum an (Window-Titel,
    /// TextBlock-Inlines, Tooltips, Header, Knöpfe, Tabellen-Header, ContextMenus).
    /// Bei Deutsch No-Op – der Quelltext behält die Schreibweise.</summary>
    public static void Apply(DependencyObject? root)
    {
        // Does nothing in German mode or for a null root. The tree is only changed when English is
        // active.
        if (Code != "en" || root is null) return;
        // Each call uses a fresh visited set, so Apply can be run again on another root or on a
        // newly loaded window. Texts already in English are not keys, so T leaves them as they
        // are.
        Walk(root, new HashSet<DependencyObject>());
    }
    /// <summary>
    /// Reaches the same object by several routes (tooltips, context menus, headers, items, Border
    /// children, logical children). Each route handles one kind of element that plain logical-child
    /// traversal may not cover.
    /// </summary>
    static void Walk(DependencyObject? o, HashSet<DependencyObject> seen)
    {
        // HashSet.Add returns false for an object already visited, so each object is translated at
        // most once even when several routes lead to it, and cycles end here.
        if (o is null || !seen.Add(o)) return;
        // Window titles are not Content, so they need their own case. Window content is excluded
        // further down.
        if (o is Window win && win.Title is not null) win.Title = T(win.Title);
        if (o is TextBlock tb)
        {
            // With several inlines, each Run is translated separately so that bold spans and other
            // formatting survive. Setting Text would replace the inlines with a single run. With
            // zero or one inline, Text is translated directly.
            if (tb.Inlines.Count > 1) Inlines(tb.Inlines);
            else if (!string.IsNullOrEmpty(tb.Text)) tb.Text = T(tb.Text);
        }
        // A string tooltip is replaced in place, and an element tooltip is walked like any other
        // part of the tree. The ContextMenu is walked explicitly because this code does not reach
        // it through the element's children.
        if (o is FrameworkElement fe)
        {
            if (fe.ToolTip is string tip) fe.ToolTip = T(tip);
            else if (fe.ToolTip is DependencyObject tipObj) Walk(tipObj, seen);
            if (fe.ContextMenu is not null) Walk(fe.ContextMenu, seen);
        }
        // Covers controls whose header is either a plain string or a nested element, such as a
        // group or tab heading.
        if (o is HeaderedContentControl hc)
        {
            if (hc.Header is string h) hc.Header = T(h);
            else if (hc.Header is DependencyObject hdrObj) Walk(hdrObj, seen);
        }
        // Same header handling for items controls with a header, for example menu items inside a
        // context menu.
        if (o is HeaderedItemsControl hi)
        {
            if (hi.Header is string h) hi.Header = T(h);
            else if (hi.Header is DependencyObject hdrObj) Walk(hdrObj, seen);
        }
        // Only string content is translated here; element content is reached through the logical
        // children. Windows are skipped, so a Window's string Content is never passed to T here.
        if (o is ContentControl cc && o is not Window && cc.Content is string s)
            cc.Content = T(s);
        // Only items that are dependency objects are walked. Plain string items in an ItemsControl
        // are not translated. The list is a snapshot so that enumeration does not run over the
        // live collection while items are being changed.
        if (o is ItemsControl ic)
            foreach (var item in ic.Items.OfType<DependencyObject>().ToList()) Walk(item, seen);
        // The Border child is walked here directly; the seen set stops it from being translated a
        // second time via the logical children.
        if (o is Border b && b.Child is not null) Walk(b.Child, seen);
        // Schaltflächen-Kind, Logischer Baum als Rückfall
        foreach (var child in LogicalTreeHelper.GetChildren(o).OfType<DependencyObject>().ToList())
            Walk(child, seen);
    }
    /// <summary>
    /// Recurses into Span, which covers nested formatting inlines, and translates each Run's text.
    /// Other inline kinds are skipped. Because T keeps surrounding whitespace, a run like " – text"
    /// can match a key written without the padding.
    /// </summary>
    static void Inlines(InlineCollection inlines)
    {
        // Iterates over a copy of the inline collection rather than the live one.
        foreach (var inline in inlines.ToList())
        {
            if (inline is Run run) run.Text = T(run.Text);
            else if (inline is Span span) Inlines(span.Inlines);
        }
    }
}
