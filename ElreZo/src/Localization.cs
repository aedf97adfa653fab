/*
 * Picks the setup's display language, turns the command line into an Options object, and then
 * sends control to one of three paths: uninstall, silent install or update, or a setup window.
 * Localization.Init runs first, before options are parsed, so even an invalid-command-line message
 * is already translated; T and F read the language code it sets. After parsing, Main may still
 * force uninstall mode and its folder based on the executable's own file name. Every path records
 * progress and errors through Log. The exit code is 0 on success, 1 on any error and 2 when the
 * user cancels an uninstall.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;

namespace ElreZo
{
    // ================================================================
    // Mehrsprachigkeit: Deutsch ist der Entwickler-Text und zugleich das
    // Wörterbuch-Schlüsselwort; Englisch gilt, wenn Windows nicht auf
    // Deutsch läuft. Bei einem fehlenden Eintrag bleibt der deutsche
    // Text stehen, niemals ein Fehlerhinweis.
    // ================================================================
    internal static class Localization
    {
        /// <summary>
        /// Holds "de" or "en" once Init has run; before that it is "de", so T and F return German
        /// texts unchanged.
        /// </summary>
        public static string Code { get; private set; } = "de";

        /// <summary>
        /// Turns "1 files" into "1 file" after English formatting, e.g. "Extracting 1 of 1 files …"
        /// becomes "Extracting 1 of 1 file …". The look-behind and word boundary keep "11 files" or
        /// "2.1 files" untouched.
        /// </summary>
        private static readonly Regex Singular = new Regex(@"(?<![\d.,])\b1 (file)s\b");

        /// <summary>
        /// Keys are looked up ordinally, so they must match the German argument character for
        /// character, including typographic quotes, dashes, the ellipsis and line breaks; any
        /// mismatch silently shows German. Placeholders must keep the same indices in both
        /// languages, because F formats the translation with the caller's arguments.
        /// </summary>
        private static readonly Dictionary<string, string> En = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Mit Windows starten (läuft unauffällig im Infobereich)"] = "Start with Windows (runs discreetly in the notification area)",
            ["Symbol auf dem Desktop"] = "Desktop icon",
            ["Eintrag im Startmenü (Ordner „IT SB“)"] = "Start menu entry (“IT SB” folder)",
            ["Nach der Installation starten"] = "Launch after installation",
            ["Aktualisieren"] = "Update",
            ["Installieren"] = "Install",
            ["Übernimmt markierten Text und tippt ihn als echte Tastatureingabe ab – für Kennwörter in RDP-Sitzungen, Hyper-V/VMware-Konsolen und iLO, ganz ohne Zwischenablage."] = "Takes selected text and types it as real keyboard input – for passwords in RDP sessions, Hyper-V/VMware consoles and iLO, without using the clipboard.",
            ["Version {0} ist bereits installiert – wird neu installiert (Einstellungen bleiben erhalten)."] = "Version {0} is already installed – it will be reinstalled (settings are kept).",
            ["Installiert ist Version {0} – wird auf {1} aktualisiert (Einstellungen bleiben erhalten)."] = "Version {0} is installed – it will be updated to {1} (settings are kept).",
            ["Installiert ist die neuere Version {0} – sie wird durch die ältere Version {1} ersetzt (Einstellungen bleiben erhalten)."] = "The newer version {0} is installed – it will be replaced by the older version {1} (settings are kept).",
            ["Installationsordner"] = "Installation folder",
            ["Ordner für das Programm wählen"] = "Choose the folder for the program",
            ["Nur für Ihr Benutzerkonto, keine Administratorrechte nötig. Einstellungen und Protokoll liegen getrennt in {0} und bleiben bei Updates und Deinstallation erhalten."] = "For your user account only, no administrator rights needed. Settings and log are stored separately in {0} and are kept during updates and uninstallation.",
            ["Programm schliessen"] = "Close program",
            ["Abbrechen"] = "Cancel",
            ["Mit der Installation akzeptieren Sie die {0} von {1}."] = "By installing, you accept the {0} of {1}.",
            ["AGB"] = "terms and conditions",
            ["Dieses Setup enthält kein Programmpaket."] = "This setup contains no program package.",
            ["Die alte TextTyper-Version läuft noch. Sie wird beendet und ersetzt – ihre Einstellungen werden übernommen."] = "The old TextTyper version is still running. It will be closed and replaced – its settings are carried over.",
            ["{0} ist geöffnet (Infobereich). Zum Aktualisieren wird das Programm kurz beendet – Einstellungen bleiben erhalten."] = "{0} is open (notification area). It will be closed briefly for the update – settings are kept.",
            ["{0} ist geöffnet (Infobereich). Für die Installation wird das Programm kurz beendet – Einstellungen bleiben erhalten."] = "{0} is open (notification area). It will be closed briefly for the installation – settings are kept.",
            ["Programm wird geschlossen …"] = "Closing the program …",
            ["Die alte TextTyper-Version lässt sich nicht geordnet schliessen."] = "The old TextTyper version cannot be closed properly.",
            ["{0} hat sich nicht geschlossen."] = "{0} did not close.",
            ["Beenden erzwingen? Ein gespeicherter Text liegt nur im Speicher und geht dabei verloren; Einstellungen bleiben erhalten."] = "Force it to close? Any stored text exists only in memory and will be lost; settings are kept.",
            ["Bitte das Programm über das Symbol im Infobereich beenden (Rechtsklick › Beenden) und dann erneut versuchen."] = "Please exit the program via its icon in the notification area (right-click › Exit) and then try again.",
            ["Programm geschlossen."] = "Program closed.",
            ["Noch aktiv: {0}"] = "Still running: {0}",
            ["Ungültiger Ordner: {0}"] = "Invalid folder: {0}",
            ["Installation abgeschlossen."] = "Installation complete.",
            ["Das Symbol liegt auf dem Desktop."] = "The icon is on the desktop.",
            ["{0} startet ab jetzt mit Windows im Infobereich."] = "{0} now starts with Windows in the notification area.",
            ["Starten"] = "Launch",
            ["Fertig"] = "Finish",
            ["Schliessen"] = "Close",
            ["Fehler: {0}  (Protokoll: {1})"] = "Error: {0}  (log: {1})",
            ["Ungültige Befehlszeile: {0}"] = "Invalid command line: {0}",
            ["Das Update auf Version {0} ist fehlgeschlagen. Die bisherige Version bleibt installiert."] = "The update to version {0} failed. The previous version remains installed.",
            ["Protokoll: {0}"] = "Log: {0}",
            ["{0} von diesem Computer entfernen?"] = "Remove {0} from this computer?",
            ["Einstellungen und Protokoll behalten?\n\nJa = behalten (empfohlen; bei einer späteren Installation wieder verfügbar)\nNein = ebenfalls löschen"] = "Keep settings and log?\n\nYes = keep (recommended; available again after a later installation)\nNo = delete them as well",
            ["Ordner: {0}"] = "Folder: {0}",
            ["{0} wurde entfernt."] = "{0} has been removed.",
            ["Einstellungen und Protokoll sind erhalten geblieben."] = "Settings and log have been kept.",
            ["Text als Tastatureingabe – für RDP, Konsolen und iLO"] = "Text as keyboard input – for RDP, consoles and iLO",
            ["TextTyper (alte Version)"] = "TextTyper (old version)",
            ["Beende {0} …"] = "Terminating {0} …",
            ["Schliesse {0} …"] = "Closing {0} …",
            ["Warte, bis {0} geschlossen ist …"] = "Waiting for {0} to close …",
            ["{0} konnte nicht beendet werden. Bitte über das Symbol im Infobereich beenden und erneut versuchen."] = "{0} could not be closed. Please exit it via its icon in the notification area and try again.",
            ["Dieses Setup enthält kein Programmpaket (payload.zip fehlt beim Bauen)."] = "This setup contains no program package (payload.zip was missing at build time).",
            ["Ungültiger Pfad im Paket: {0}"] = "Invalid path in the package: {0}",
            ["Entpacke {0} von {1} Dateien …"] = "Extracting {0} of {1} files …",
            ["Übernehme neue Programmdateien …"] = "Applying the new program files …",
            ["Die Programmdateien konnten nicht ersetzt werden (Datei in Benutzung?). Der bisherige Stand bleibt erhalten."] = "The program files could not be replaced (file in use?). The previous version remains in place.",
            ["Lege Verknüpfungen an …"] = "Creating shortcuts …",
            ["Fertig."] = "Done.",
            ["{0} deinstallieren"] = "Uninstall {0}",
            ["{0} entfernen (Einstellungen bleiben erhalten)"] = "Remove {0} (settings are kept)",
            ["Im Ordner {0} ist keine Installation (installed.json fehlt)."] = "There is no installation in the folder {0} (installed.json is missing).",
            ["Entferne Verknüpfungen und Autostart …"] = "Removing shortcuts and autostart …",
            ["Entferne Programmdateien …"] = "Removing program files …",
            ["Entferne Einstellungen und Protokoll …"] = "Removing settings and log …",
        };

        public static void Init(string[] args)
        {
            // Arguments are trimmed and outer quotes stripped; the first one starting with /lang=
            // wins, and Substring(6) takes what follows "/lang=", so "/lang=EN" gives "en". Any
            // value other than de or en is ignored.
            var forced = args.Select(a => a.Trim().Trim('"')).FirstOrDefault(a => a.StartsWith("/lang=", StringComparison.OrdinalIgnoreCase))?.Substring(6).Trim().ToLowerInvariant();
            // Without a valid forced value, only a German Windows UI gives German; French or any
            // other UI language gives English.
            Code = forced == "de" || forced == "en" ? forced : (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" ? "de" : "en");
            try
            {
                // Sets the UI culture for this thread and as the default for threads created
                // later. A failure is ignored, and Code stays set either way. F formats with
                // CurrentCulture, not the UI culture, so number formatting still follows the
                // user's regional settings.
                var culture = CultureInfo.GetCultureInfo(Code == "en" ? "en-US" : "de-CH");
                CultureInfo.DefaultThreadCurrentUICulture = culture;
                System.Threading.Thread.CurrentThread.CurrentUICulture = culture;
            }
            catch { }
        }

        /// <summary>
        /// Returns the German text for German mode, for null or empty input, and for any text
        /// missing from the dictionary.
        /// </summary>
        public static string T(string de)
        {
            if (Code != "en" || string.IsNullOrEmpty(de)) return de;
            string en; return En.TryGetValue(de, out en) ? en : de;
        }

        /// <summary>
        /// Translates first and then formats, so the dictionary key is always the unformatted
        /// template. string.Format throws if the template uses an index beyond the supplied
        /// arguments.
        /// </summary>
        public static string F(string de, params object[] args)
        {
            var s = string.Format(CultureInfo.CurrentCulture, T(de), args);
            // The singular fix applies only to English output, since German templates never
            // produce the "1 files" pattern.
            return Code == "en" ? Singular.Replace(s, "1 $1") : s;
        }
    }

    public static class Program
    {
        /// <summary>
        /// WPF windows and MessageBox need a single-threaded apartment thread.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // Failure to change the working directory is ignored. Parse later resolves a relative
            // /dir= against this directory.
            try { System.IO.Directory.SetCurrentDirectory(System.IO.Path.GetTempPath()); } catch { }
            Localization.Init(args);
            // Computed from the raw arguments so that a failing Parse can still honour silent
            // switches. The match is exact and untrimmed, and /update is not included, although
            // Parse treats it as silent.
            bool earlySilent = args.Any(a => new[] { "/silent", "/s", "/quiet" }.Contains(a.ToLowerInvariant()));
            Options opt;
            List<string> unknown;
            // Parse throws when Path.GetFullPath rejects the folder, for example an empty "/dir="
            // or a path with invalid characters. The run then ends with exit code 1.
            try { opt = Options.Parse(args, out unknown); }
            catch (Exception ex)
            {
                Log.Write("FEHLER Optionen: " + string.Join(" ", args) + " – " + ex.Message);
                if (!earlySilent) MessageBox.Show(Localization.F("Ungültige Befehlszeile: {0}", ex.Message) + "\n\n" + string.Join(" ", args), "IT SB TextTyper – Setup", MessageBoxButton.OK, MessageBoxImage.Error);
                return 1;
            }
            // Wird die Datei als uninstall.exe gestartet (Deinstallations-
            // eintrag, Startmenü), gilt das automatisch als /uninstall.
            string self = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
            // The comparison ignores case, so "Uninstall.EXE" also forces uninstall mode. The
            // folder defaults to the executable's own folder unless /dir= was given explicitly.
            if (string.Equals(Path.GetFileName(self), "uninstall.exe", StringComparison.OrdinalIgnoreCase))
            {
                opt.Uninstall = true;
                if (!args.Any(a => a.StartsWith("/dir=", StringComparison.OrdinalIgnoreCase)))
                    opt.Dir = Path.GetDirectoryName(self);
            }

            // Each run appends a start line with the executable name, the setup version and the
            // raw arguments.
            Log.Write("Start " + Path.GetFileName(self) + " " + SetupCore.Version + " " + string.Join(" ", args));
            // Unknown switches are only logged and never abort the run.
            if (unknown.Count > 0) Log.Write("Unbekannte Optionen: " + string.Join(" ", unknown));

            try
            {
                // Uninstall takes priority, even when /update or /silent are also present.
                if (opt.Uninstall) return RunUninstall(opt);

                if (opt.Silent)
                {
                    // The progress callback is discarded in silent mode. The filter catches only
                    // update failures, which show a warning even though the run is silent; other
                    // silent failures reach the outer catch, which shows nothing.
                    try { SetupCore.Install(opt, (p, t) => { }); }
                    catch (Exception ex) when (opt.Update)
                    {
                        Log.Write("FEHLER Update: " + ex);
                        MessageBox.Show(Localization.F("Das Update auf Version {0} ist fehlgeschlagen. Die bisherige Version bleibt installiert.", SetupCore.Version) + "\n\n" + ex.Message + "\n\n" + Localization.F("Protokoll: {0}", Log.FilePath),
                            "IT SB TextTyper – Update", MessageBoxButton.OK, MessageBoxImage.Warning);
                        // After a failed update the app is still launched when /nolaunch was not
                        // given, and the exit code is 1.
                        if (opt.Launch) SetupCore.LaunchApp(opt, true);
                        return 1;
                    }
                    // The flag passed is true for a plain silent install and false for an update.
                    if (opt.Launch) SetupCore.LaunchApp(opt, !opt.Update);
                    return 0;
                }

                // WPF-Fenster
                var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
                // The value after "/render=" has its quotes removed. When present,
                // SetupWindow.Render replaces app.Run, and its result becomes the exit code.
                var render = args.FirstOrDefault(a => a.StartsWith("/render=", StringComparison.OrdinalIgnoreCase))?.Substring(8).Trim('"');
                if (render != null) return SetupWindow.Render(new SetupWindow(opt), render);
                // With ShutdownMode.OnMainWindowClose, Run returns once the setup window closes,
                // and its result becomes the process exit code.
                return app.Run(new SetupWindow(opt));
            }
            catch (Exception ex)
            {
                // Logs the full exception, including the stack trace. A message box is shown only
                // in interactive mode.
                Log.Write("FEHLER: " + ex);
                if (!opt.Silent) MessageBox.Show(ex.Message, "IT SB TextTyper – Setup", MessageBoxButton.OK, MessageBoxImage.Error);
                return 1;
            }
        }

        /// <summary>
        /// Returns 2 when the user declines either question and 0 after a completed uninstall.
        /// Exceptions from SetupCore.Uninstall reach Main's catch and become exit code 1. In silent
        /// mode no question is asked, and KeepData stays true unless /purge was given.
        /// </summary>
        static int RunUninstall(Options o)
        {
            if (!o.Silent)
            {
                var r = MessageBox.Show(Localization.F("{0} von diesem Computer entfernen?", "IT SB TextTyper") + "\n\n" + o.Dir,
                    "IT SB TextTyper", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (r != MessageBoxResult.Yes) return 2;
                // Yes keeps the data, No deletes it too, and Cancel aborts. The folder shown is
                // always DefaultData, whatever /dir= says.
                var keep = MessageBox.Show(Localization.T("Einstellungen und Protokoll behalten?\n\nJa = behalten (empfohlen; bei einer späteren Installation wieder verfügbar)\nNein = ebenfalls löschen")
                    + "\n\n" + Localization.F("Ordner: {0}", Options.DefaultData),
                    "IT SB TextTyper", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (keep == MessageBoxResult.Cancel) return 2;
                o.KeepData = keep == MessageBoxResult.Yes;
            }
            SetupCore.Uninstall(o, (p, t) => { });
            // The line about kept data is added only when KeepData is true.
            if (!o.Silent)
                MessageBox.Show(Localization.F("{0} wurde entfernt.", "IT SB TextTyper") + (o.KeepData ? "\n" + Localization.T("Einstellungen und Protokoll sind erhalten geblieben.") : ""),
                    "IT SB TextTyper", MessageBoxButton.OK, MessageBoxImage.Information);
            return 0;
        }
    }

    /// <summary>
    /// Plain mutable fields whose defaults describe an interactive per-user install with every
    /// option turned on. Main may change Uninstall and Dir after parsing, and RunUninstall may
    /// change KeepData.
    /// </summary>
    public sealed class Options
    {
        /// <summary>
        /// Both defaults are under the user's local application data, so no administrator rights
        /// are needed. Data lives apart from the program folder.
        /// </summary>
        public static readonly string DefaultDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "IT SB TextTyper");
        public static readonly string DefaultData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ALNOLIATextTyper");

        public string Dir = DefaultDir;
        public bool Desktop = true;
        public bool StartMenu = true;
        public bool Autostart = true;
        /// <summary>
        /// Records whether /autostart or /noautostart appeared at all, so an explicit choice can be
        /// told apart from the default true.
        /// </summary>
        public bool AutostartGiven;
        public string ShortcutDir = "";          // /shortcutdir=
        public bool Registry = true;             // /noregistry
        public bool Silent;
        public bool Update;
        public bool Uninstall;
        public string Source = "";
        public bool KeepData = true;
        public bool Launch = true;
        /// <summary>
        /// Set only by /wait=; a value that does not parse becomes 0, not 15.
        /// </summary>
        public int WaitSeconds = 15;

        public static Options Parse(string[] args, out List<string> unknown)
        {
            var o = new Options();
            unknown = new List<string>();
            foreach (var raw in args)
            {
                var a = raw.Trim();
                // The argument is split at the first '='. Requiring eq > 0 keeps an argument that
                // starts with '=' whole as its key. For example `/Dir="D:\Apps"` gives key "/Dir"
                // and value D:\Apps; the key keeps its case but is compared in lower case.
                var key = a; var val = "";
                int eq = a.IndexOf('=');
                if (eq > 0) { key = a.Substring(0, eq); val = a.Substring(eq + 1).Trim('"'); }
                switch (key.ToLowerInvariant())
                {
                    // /render and /lang are read directly from the raw arguments by Main and
                    // Localization.Init; listing them here keeps them out of the unknown list.
                    case "/render": break;
                    case "/lang": break;
                    // Flag switches ignore any value, so "/silent=no" still turns silent mode on.
                    case "/silent": case "/quiet": case "/s": o.Silent = true; break;
                    // /update always implies silent mode, whatever else the command line says.
                    case "/update": o.Update = true; o.Silent = true; break;
                    case "/source": o.Source = val; break;
                    case "/uninstall": o.Uninstall = true; break;
                    case "/dir": o.Dir = val; break;
                    case "/nodesktop": o.Desktop = false; break;
                    case "/nostartmenu": o.StartMenu = false; break;
                    // When both autostart switches appear, the later one wins.
                    case "/autostart": o.Autostart = true; o.AutostartGiven = true; break;
                    case "/noautostart": o.Autostart = false; o.AutostartGiven = true; break;
                    case "/shortcutdir": o.ShortcutDir = val; break;
                    case "/noregistry": o.Registry = false; break;
                    case "/nolaunch": o.Launch = false; break;
                    case "/purge": o.KeepData = false; break;
                    case "/wait": int.TryParse(val, out o.WaitSeconds); break;
                    // The trimmed argument, value included, is kept for the log.
                    default: unknown.Add(a); break;
                }
            }
            // Expands %VARIABLES% and makes the folder absolute against the current directory,
            // which Main has set to the temp folder. Trailing backslashes are removed, so
            // "C:\Tools\" becomes "C:\Tools"; a drive root "C:\" keeps its backslash.
            o.Dir = FullDir(Environment.ExpandEnvironmentVariables(o.Dir));
            return o;
        }

        /// <summary>
        /// The absolute folder without trailing backslashes, except a drive root such as "C:\",
        /// which keeps its backslash. Parse and the setup window's folder field share this rule.
        /// </summary>
        public static string FullDir(string dir)
        {
            dir = Path.GetFullPath(dir);
            return dir == Path.GetPathRoot(dir) ? dir : dir.TrimEnd('\\');
        }
    }

    public static class Log
    {
        /// <summary>
        /// One shared file in the temp folder; every run appends to it and it is never truncated
        /// here.
        /// </summary>
        public static readonly string FilePath = Path.Combine(Path.GetTempPath(), "GarnoNor.log");
        public static void Write(string t)
        {
            // Each line starts with the local time. Any write failure is swallowed, so logging can
            // never stop the setup.
            try { File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + t + Environment.NewLine, Encoding.UTF8); }
            catch { }
        }
    }
}
