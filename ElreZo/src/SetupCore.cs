/*
 * Installs, updates and removes the program for the current user, working only in the user's own
 * profile and HKEY_CURRENT_USER. Install unpacks the embedded payload.zip into a "<dir>.new"
 * staging folder and writes installed.json there. It then stops running copies and swaps the
 * staging folder in, keeping "<dir>.old" as a backup until the swap succeeds. Shortcuts, autostart
 * and the uninstall entry follow. Uninstall needs installed.json, stops copies, removes shortcuts
 * and registry values, then deletes files, handing its own folder to a delayed cmd.exe when the
 * setup runs from inside it. Most side steps log their failures instead of throwing, so only a
 * missing payload, failed stop or failed swap aborts an install.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;

namespace ElreZo
{
    public static class SetupCore
    {
        /// <summary>
        /// Publisher, Contact and Url feed the Windows uninstall entry written by WriteRegistry;
        /// Product is stored in installed.json.
        /// </summary>
        public const string Product = "IT SB TextTyper", Publisher = "Example Software",
            Author = "Jane Doe", Contact = "support@texttyper.example", Url = "https://www.texttyper.example";
        /// <summary>
        /// Re-translated through Localization.T on every read, so it follows a language switch made
        /// after startup.
        /// </summary>
        public static string Tagline { get { return Localization.T("Text als Tastatureingabe – für RDP, Konsolen und iLO"); } }

        public static string OldVersionName { get { return Localization.T("TextTyper (alte Version)"); } }

        // Vollwertige AGB-Seite im Setup, Sprachen wie die der Homepage.
        const string SetupTermsUrlDe = "https://www.texttyper.example/agb.html";
        const string SetupTermsUrlEn = "https://www.texttyper.example/en/agb.html";
        /// <summary>
        /// Only the language code "en" selects the English page; every other language gets the
        /// German one.
        /// </summary>
        public static string TermsUrl
        {
            get { return Localization.Code == "en" && SetupTermsUrlEn.Length > 0 ? SetupTermsUrlEn : SetupTermsUrlDe; }
        }
        public static string Copyright
        {
            get
            {
                var a = (AssemblyCopyrightAttribute)Attribute.GetCustomAttribute(
                    Assembly.GetExecutingAssembly(), typeof(AssemblyCopyrightAttribute));
                return a != null && a.Copyright.Length > 0
                    ? a.Copyright
                    : "© " + DateTime.Now.Year + " Example Software, Jane Doe · support@texttyper.example · https://www.texttyper.example";
            }
        }
        /// <summary>
        /// Breaks at the first ", " and at every " · ". For example, "A, B · C" becomes "A\nB\nC".
        /// With no ", " or one at position 0, only the " · " breaks apply.
        /// </summary>
        public static string CopyrightLines(string c)
        {
            int i = c.IndexOf(", ", StringComparison.Ordinal);
            return (i > 0 ? c.Substring(0, i) + "\n" + c.Substring(i + 2) : c).Replace(" · ", "\n");
        }

        /// <summary>
        /// Per-user uninstall entry, so no administrator rights are needed; Uninstall deletes this
        /// whole key tree.
        /// </summary>
        public const string RegKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ALNOLIATextTyper";
        /// <summary>
        /// Relative to the install folder; shortcuts, the Run value and LaunchApp all build the
        /// executable path from it.
        /// </summary>
        public const string AppExeRel = @"app\ALNOLIATextTyper.exe";
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// SetAutostart deletes this value whichever way autostart is set, so a leftover entry
        /// under this key never outlives a rewrite.
        /// </summary>
        const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
        const string RunValue = "IT SB TextTyper";

        // Eindeutiger Name je Installationsordner, passend zur EXE
        static string ExitEventName(string dir)
        {
            // Hashes the lower-cased "<dir>\app" path with trimmed trailing backslashes, so case
            // or a trailing slash does not change the name. Each character is XORed in, then the
            // value is multiplied with 32-bit wrap-around. If this scheme changes, CloseRunning no
            // longer finds the event and falls back to waiting and killing.
            uint h = 2166136261;
            foreach (char c in Path.Combine(dir, "app").TrimEnd('\\').ToLowerInvariant())
            { h ^= c; h *= 16777619; }
            // The Local\ prefix puts the event in the current session's namespace; the hash is
            // written as exactly eight lower-case hex digits.
            return @"Local\ALNOLIATextTyper.Exit." + h.ToString("x8");
        }
        // Symbol, vorzugsweise das aktuelle (Dateiname mit dem Buildstempel)
        static string IconPath(string dir)
        {
            try
            {
                // Longest file name first, then newest write time, so a build-stamped icon wins
                // over the plain one.
                var f = new DirectoryInfo(dir).GetFiles("alvarel_texttyper*.ico")
                    .OrderByDescending(x => x.Name.Length).ThenByDescending(x => x.LastWriteTimeUtc).FirstOrDefault();
                if (f != null) return f.FullName;
            }
            catch { }
            // Returned even if absent; Shortcut only sets the icon when the file exists.
            return Path.Combine(dir, "alvarel_texttyper.ico");
        }
        // Nach Aenderungen an Verknuepfungen dem Explorer mitteilen (Symbol-Cache)
        [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern void SHChangeNotify(int eventId, uint flags, string item1, IntPtr item2);
        const int SHCNE_UPDATEITEM = 0x2000, SHCNE_ASSOCCHANGED = 0x08000000;
        const uint SHCNF_IDLIST = 0x0000, SHCNF_PATHW = 0x0005;
        /// <summary>
        /// Tells Explorer about each shortcut that exists, then sends one global association-change
        /// notice. Any failure is only logged.
        /// </summary>
        static void RefreshShell(IEnumerable<string> files)
        {
            try
            {
                foreach (var f in files)
                    if (File.Exists(f)) SHChangeNotify(SHCNE_UPDATEITEM, SHCNF_PATHW, f, IntPtr.Zero);
                SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, null, IntPtr.Zero);
            }
            catch (Exception e) { Log.Write("Explorer-Aktualisierung: " + e.Message); }
        }

        public static string Version
        {
            get
            {
                var asm = Assembly.GetExecutingAssembly();
                // Der SDK-Build haengt +<commit> an; fuer die Anzeige ohne Hash.
                string v = ((AssemblyInformationalVersionAttribute)Attribute.GetCustomAttribute(
                    asm, typeof(AssemblyInformationalVersionAttribute)))?.InformationalVersion
                    ?? asm.GetName().Version.ToString(3);
                // Cuts a "+suffix" only when '+' is not the first character. Example: "2.3.1+abc"
                // becomes "2.3.1". Without the informational attribute, the three-part assembly
                // version is used.
                int p = v.IndexOf('+');
                return p > 0 ? v.Substring(0, p) : v;
            }
        }
        /// <summary>
        /// Install refuses to run without this embedded resource.
        /// </summary>
        public static bool HasPayload
        { get { return Assembly.GetExecutingAssembly().GetManifestResourceInfo("payload.zip") != null; } }

        // ---------------- installed.json ----------------
        public static Dictionary<string, object> ReadInstalled(string dir)
        {
            string p = Path.Combine(dir, "installed.json");
            // Null means "not installed"; Install and Uninstall both key off this.
            if (!File.Exists(p)) return null;
            // Unparsable JSON yields an empty dictionary rather than null. Install then still
            // counts it as an update, and Uninstall still proceeds.
            try { return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(p)); }
            catch { return new Dictionary<string, object>(); }
        }
        /// <summary>
        /// Returns "" for a null dictionary, a missing key or a null value, so callers can store or
        /// compare the result without null checks.
        /// </summary>
        static string Get(Dictionary<string, object> d, string k) { object v; return d != null && d.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : ""; }

        // ---------------- laufende Instanzen ----------------
        static List<System.Diagnostics.Process> Instances(string dir)
        {
            var l = new List<System.Diagnostics.Process>();
            // The trailing backslash keeps "C:\X" from matching a process under "C:\XY".
            string d = dir.TrimEnd('\\') + "\\";
            // Processes whose MainModule cannot be read are skipped silently, so they are neither
            // waited for nor killed.
            foreach (var p in System.Diagnostics.Process.GetProcessesByName("ALNOLIATextTyper"))
                try { if (p.MainModule.FileName.StartsWith(d, StringComparison.OrdinalIgnoreCase)) l.Add(p); } catch { }
            // Die alte Version laeuft als TextTyper.exe; im Setup-Selbsttest nicht mitgezaehlt.
            if (Environment.GetEnvironmentVariable("DKGTEXTTYPER_SETUP_TEST") != "1")
                l.AddRange(System.Diagnostics.Process.GetProcessesByName("TextTyper"));
            return l;
        }
        public static List<string> RunningInstances(string dir)
        {
            // Labels each process for display; old-version processes get the localized
            // OldVersionName.
            return Instances(dir).Select(p => (p.ProcessName == "TextTyper" ? OldVersionName : "IT SB TextTyper") + " (PID " + p.Id + ")").ToList();
        }
        public static bool IsRunning(string dir) { return Instances(dir).Count > 0; }

        // Zuerst freundlich (Exit-Ereignis), nur notfalls hart.
        // Liefert die, die am Ende noch laufen.
        public static List<string> CloseRunning(string dir, int seconds, bool force, Action<string> status)
        {
            // Returns an empty list without signalling or logging when nothing runs.
            if (!IsRunning(dir)) return new List<string>();
            if (status != null) status(force ? Localization.F("Beende {0} …", "IT SB TextTyper") : Localization.F("Schliesse {0} …", "IT SB TextTyper"));
            try
            {
                // Signals the exit event named from the folder. A missing event only means no
                // current-version instance of this folder is listening, so it is not logged.
                using (var ev = System.Threading.EventWaitHandle.OpenExisting(ExitEventName(dir)))
                    ev.Set();
            }
            catch (System.Threading.WaitHandleCannotBeOpenedException) { /* alte Version oder fremder Ordner */ }
            catch (Exception e) { Log.Write("Beenden-Ereignis: " + e.Message); }
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Polls every 200 ms for up to "seconds" seconds; with zero or less, it does not wait
            // at all.
            while (sw.Elapsed.TotalSeconds < seconds)
            {
                // Laeuft nur noch die alte Version (TextTyper.exe), nicht weiter warten
                var now = Instances(dir);
                try { if (now.All(p => p.ProcessName == "TextTyper")) break; }
                finally { now.ForEach(p => p.Dispose()); }
                // Sends the same waiting text on each 200 ms poll, so status callbacks must be
                // cheap.
                if (status != null) status(Localization.F("Warte, bis {0} geschlossen ist …", "IT SB TextTyper")); System.Threading.Thread.Sleep(200);
            }
            // Only with force are the remaining processes killed, each given up to 5 seconds to
            // exit. The old-version processes that ended the wait early are included.
            if (force)
                foreach (var p in Instances(dir))
                    try { Log.Write("Beenden erzwungen: " + p.ProcessName + " (PID " + p.Id + ")"); p.Kill(); p.WaitForExit(5000); }
                    catch (Exception e) { Log.Write("Nicht beendet: PID " + p.Id + " – " + e.Message); }
            // Recomputed after the kills, so an empty list means everything is really gone.
            return RunningInstances(dir);
        }
        // ---------------- Installation ----------------
        // Laeuft eine Instanz, wird sie zuerst freundlich geschlossen und erst
        // danach (notfalls) zwangsweise beendet.
        public static void StopInstances(string dir, int seconds, Action<string> status)
        {
            if (!IsRunning(dir)) return;
            // Waits at least 2 seconds for a friendly exit before killing, even when seconds is
            // smaller.
            var left = CloseRunning(dir, Math.Max(2, seconds), true, status);
            // Aborts the caller before any files are touched, since the swap cannot replace files
            // held by a running copy.
            if (left.Count > 0) throw new InvalidOperationException(Localization.F("{0} konnte nicht beendet werden. Bitte über das Symbol im Infobereich beenden und erneut versuchen.", "IT SB TextTyper"));
        }

        public static void Install(Options o, Action<double, string> progress)
        {
            Log.Write("Installation " + Version + " nach " + o.Dir);
            if (!HasPayload) throw new InvalidOperationException(Localization.T("Dieses Setup enthält kein Programmpaket (payload.zip fehlt beim Bauen)."));
            // The prior installed.json decides update versus fresh install and provides the
            // previous UpdateSource and Version.
            var old = ReadInstalled(o.Dir);
            bool isUpdate = old != null;
            // An explicit Source option overrides; otherwise the previously stored UpdateSource is
            // carried over ("" on a fresh install).
            string src = o.Source.Length > 0 ? o.Source : Get(old, "UpdateSource");

            // Any leftover staging folder from an aborted run is deleted first, so the stage holds
            // only this payload.
            string stage = o.Dir + ".new";
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
            Directory.CreateDirectory(stage);
            // The trailing backslash makes the later prefix test reject paths that merely start
            // with the same folder name.
            string stageFull = Path.GetFullPath(stage).TrimEnd('\\') + "\\";
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
            using (var zip = new ZipArchive(s, ZipArchiveMode.Read))
            {
                // i counts every entry, directories included, so progress runs from 0.05 to 0.75.
                // Example: entry 50 of 100 reports 0.05 + 0.7·50/100 = 0.40. An empty archive
                // skips the loop, so there is no division by zero.
                int i = 0, n = zip.Entries.Count;
                foreach (var e in zip.Entries)
                {
                    i++;
                    // GetFullPath resolves ".." segments, so the prefix test below sees the real
                    // destination.
                    string dst = Path.GetFullPath(Path.Combine(stage, e.FullName));
                    // Eintraege duerfen nicht aus dem Staging-Ordner herausfuehren
                    if (!dst.StartsWith(stageFull, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException(Localization.F("Ungültiger Pfad im Paket: {0}", e.FullName));
                    // Entries with an empty Name are directory entries.
                    if (string.IsNullOrEmpty(e.Name)) Directory.CreateDirectory(dst);
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(dst));
                        using (var inz = e.Open()) using (var outz = File.Create(dst)) inz.CopyTo(outz);
                        // Reports only on every 25th entry and the last one, and only when that
                        // entry is a file.
                        if (i % 25 == 0 || i == n) progress(0.05 + 0.7 * i / n, Localization.F("Entpacke {0} von {1} Dateien …", i, n));
                    }
                }
            }
            // Deinstallationsprogramm ins Programmverzeichnis kopieren
            File.Copy(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName,
                Path.Combine(stage, "uninstall.exe"), true);

            // Written into the staging folder, so it only becomes current together with the new
            // files during the swap.
            var info = new Dictionary<string, object> {
                { "Product", Product }, { "Version", Version },
                { "InstalledAt", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") },
                { "InstallDir", o.Dir }, { "UpdateSource", src },
                { "PreviousVersion", Get(old, "Version") }
            };
            // UTF-8 without a byte order mark.
            File.WriteAllText(Path.Combine(stage, "installed.json"),
                new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(info), new System.Text.UTF8Encoding(false));

            // Running copies are stopped only after unpacking, which keeps the downtime down to
            // the swap itself.
            StopInstances(o.Dir, o.WaitSeconds, t => progress(0.78, t));
            progress(0.82, Localization.T("Übernehme neue Programmdateien …"));
            // If an earlier backup cannot be deleted, a timestamped name is used instead, because
            // Directory.Move fails when the target exists.
            string oldDir = o.Dir + ".old";
            // Directory.Move needs the parent of the target folder to exist.
            Directory.CreateDirectory(Path.GetDirectoryName(o.Dir));
            if (Directory.Exists(oldDir)) { try { Directory.Delete(oldDir, true); } catch (Exception e) { Log.Write("Alter Sicherungsordner nicht löschbar: " + e.Message); oldDir = o.Dir + ".old" + DateTime.Now.ToString("yyyyMMddHHmmss"); } }
            bool movedOld = false;
            // While the old folder has not yet moved, each failure is retried after 500 ms, up to
            // 5 attempts in all. Once the old folder is moved, the first failure goes straight to
            // the rollback handler.
            for (int attempt = 1; ; attempt++)
                try
                {
                    // Der alte Stand bleibt als Sicherung liegen und geht erst,
                    // wenn der neue an seinem Platz ist
                    if (Directory.Exists(o.Dir)) { Directory.Move(o.Dir, oldDir); movedOld = true; }
                    Directory.Move(stage, o.Dir);
                    break;
                }
                catch (Exception e) when (attempt < 5 && !movedOld)
                {
                    // Logged and retried; the loop continues with the next attempt.
                    Log.Write("Tausch, Versuch " + attempt + ": " + e.Message);
                    System.Threading.Thread.Sleep(500);
                }
                catch (Exception e)
                {
                    Log.Write("Tausch fehlgeschlagen: " + e.Message);
                    // Moves the backup back only if it was moved and nothing now occupies the
                    // install folder; a failed restore is logged and the original error is still
                    // thrown.
                    if (movedOld && !Directory.Exists(o.Dir)) try { Directory.Move(oldDir, o.Dir); } catch (Exception r) { Log.Write("Rücksicherung fehlgeschlagen: " + r.Message); }
                    throw new InvalidOperationException(Localization.T("Die Programmdateien konnten nicht ersetzt werden (Datei in Benutzung?). Der bisherige Stand bleibt erhalten.")
                        + "\n\n" + e.Message);
                }
            // Deletes the backup only after the new folder is in place; if that fails, the backup
            // is just left behind.
            if (movedOld) try { Directory.Delete(oldDir, true); } catch (Exception e) { Log.Write("Alter Stand bleibt liegen: " + oldDir + " – " + e.Message); }
            // Ensures the settings folder exists.
            Directory.CreateDirectory(Options.DefaultData);

            progress(0.93, Localization.T("Lege Verknüpfungen an …"));
            CreateShortcuts(o, isUpdate);
            if (o.Registry)
            {
                // On an update without an explicit autostart choice, the current Run value is kept
                // as it is. Example: an update with no autostart option and an existing Run value
                // rewrites that value to the new path.
                SetAutostart(o.Dir, isUpdate && !o.AutostartGiven ? AutostartPresent() : o.Autostart);
                WriteRegistry(o);
            }
            // Runs even when o.Registry is false, since the shortcuts may have changed.
            RefreshShell(ShortcutFiles(o));
            progress(1, Localization.T("Fertig."));
            Log.Write("Installation abgeschlossen: " + o.Dir);
        }

        static string DesktopDir(Options o)
        {
            // A non-empty ShortcutDir replaces both the desktop and the Start-menu location, with
            // "Desktop" and "Startmenu\IT SB" below it.
            return o.ShortcutDir.Length > 0 ? Path.Combine(o.ShortcutDir, "Desktop")
                : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        }
        static string StartMenuDir(Options o)
        {
            return o.ShortcutDir.Length > 0 ? Path.Combine(o.ShortcutDir, "Startmenu", "IT SB")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "IT SB");
        }
        static string[] ShortcutFiles(Options o)
        {
            // The indexes are fixed: 0 is the desktop shortcut, 1 the Start-menu shortcut, 2 the
            // uninstall shortcut in the current language. CreateShortcuts relies on this order.
            return new[] { Path.Combine(DesktopDir(o), "IT SB TextTyper.lnk"),
                Path.Combine(StartMenuDir(o), "IT SB TextTyper.lnk"),
                Path.Combine(StartMenuDir(o), Localization.F("{0} deinstallieren", "IT SB TextTyper") + ".lnk") };
        }
        // Feste Namen der Deinstallations-Verknuepfung, auch der englische
        static string[] UninstallShortcuts(Options o)
        {
            // Uninstall removes both names, so a shortcut made in either language is cleaned up.
            return new[] { Path.Combine(StartMenuDir(o), "IT SB TextTyper deinstallieren.lnk"),
                Path.Combine(StartMenuDir(o), "Uninstall IT SB TextTyper.lnk") };
        }

        static void CreateShortcuts(Options o, bool isUpdate)
        {
            string target = Path.Combine(o.Dir, AppExeRel), deinst = Path.Combine(o.Dir, "uninstall.exe"), icon = IconPath(o.Dir);
            var files = ShortcutFiles(o);
            // A fresh install follows the options. An update only rewrites a chosen shortcut that
            // still exists and points into this folder or at a missing target, so shortcuts the
            // user deleted stay deleted.
            bool Want(int i, bool chosen) { return !isUpdate ? chosen : chosen && File.Exists(files[i]) && ShortcutBelongs(files[i], o.Dir, true); }
            // Set when an uninstall shortcut under a different fixed name was removed, so it can
            // be replaced by the current-language one below.
            bool legacyRemoved = false;
            foreach (var lnk in UninstallShortcuts(o))
                if (!string.Equals(lnk, files[2], StringComparison.OrdinalIgnoreCase) && File.Exists(lnk) && ShortcutBelongs(lnk, o.Dir, true))
                    try { File.Delete(lnk); legacyRemoved = true; } catch (Exception e) { Log.Write("Verknüpfung nicht gelöscht: " + e.Message); }
            if (Want(0, o.Desktop)) Shortcut(files[0], target, Path.GetDirectoryName(target), icon, Tagline);
            if (Want(1, o.StartMenu)) Shortcut(files[1], target, Path.GetDirectoryName(target), icon, Tagline);
            // On an update, the removed uninstall shortcut is replaced under the current name even
            // if that file did not exist before.
            if (Want(2, o.StartMenu) || (isUpdate && o.StartMenu && legacyRemoved))
                Shortcut(files[2], deinst, o.Dir, icon, Localization.F("{0} entfernen (Einstellungen bleiben erhalten)", "IT SB TextTyper"));
        }

        // Liest das Ziel einer .lnk (TargetPath). Leer, wenn nicht lesbar.
        static string ShortcutTarget(string lnk)
        {
            try
            {
                // Reads the link through the WScript.Shell COM object; both COM objects are
                // released explicitly before returning.
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                dynamic sc = shell.CreateShortcut(lnk);
                string t = sc.TargetPath ?? "";
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(sc);
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
                return t;
            }
            catch (Exception e) { Log.Write("Verknüpfung nicht lesbar (" + lnk + "): " + e.Message); return ""; }
        }
        // True: die Verknüpfung zeigt in unseren Installationsordner oder,
        // mit repairBroken, auf ein nicht mehr vorhandenes Ziel.
        static bool ShortcutBelongs(string lnk, string dir, bool repairBroken)
        {
            // An unreadable shortcut counts as foreign and is never changed or deleted.
            string t = ShortcutTarget(lnk);
            if (t.Length == 0) return false;
            // With repairBroken, a link whose target no longer exists also counts as ours. Install
            // passes true and Uninstall false, so Uninstall only deletes links that point into the
            // folder.
            bool ours = t.StartsWith(dir.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase) || (repairBroken && !File.Exists(t));
            if (!ours) Log.Write("Verknüpfung gehört zu einer anderen Installation, bleibt unverändert: " + lnk + " -> " + t);
            return ours;
        }
        static void Shortcut(string lnk, string target, string workDir, string icon, string desc)
        {
            try
            {
                // Creates the Start-menu subfolder on first use.
                Directory.CreateDirectory(Path.GetDirectoryName(lnk));
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                dynamic sc = shell.CreateShortcut(lnk);
                sc.TargetPath = target; sc.WorkingDirectory = workDir; sc.Description = desc;
                // ",0" selects the first icon in the file.
                if (File.Exists(icon)) sc.IconLocation = icon + ",0";
                // Save overwrites an existing shortcut; errors are logged, not thrown, so a failed
                // shortcut does not abort the install.
                sc.Save();
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(sc);
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
                Log.Write("Verknüpfung: " + lnk);
            }
            catch (Exception e) { Log.Write("Verknüpfung fehlgeschlagen (" + lnk + "): " + e.Message); }
        }

        // ---------------- Autostart ----------------
        public static bool AutostartPresent()
        {
            // True only if the Run value exists and is a string.
            try { using (var k = Registry.CurrentUser.OpenSubKey(RunKey)) return k != null && k.GetValue(RunValue) is string; }
            catch { return false; }
        }
        static void SetAutostart(string dir, bool on)
        {
            try
            {
                // The value quotes the executable path and adds --tray. Turning autostart off
                // deletes the value and does not throw when it is absent.
                using (var k = Registry.CurrentUser.CreateSubKey(RunKey))
                    if (on) k.SetValue(RunValue, "\"" + Path.Combine(dir, AppExeRel) + "\" --tray");
                    else k.DeleteValue(RunValue, false);
                // Opened writable and only if present; a missing key is not created.
                using (var k = Registry.CurrentUser.OpenSubKey(ApprovedKey, true))
                    if (k != null) k.DeleteValue(RunValue, false);
                Log.Write("Autostart " + (on ? "ein" : "aus"));
            }
            catch (Exception e) { Log.Write("Autostart nicht gesetzt: " + e.Message); }
        }

        // ---------------- Windows-Eintrag ----------------
        static void WriteRegistry(Options o)
        {
            try
            {
                // Any failure is only logged, so the install completes without an entry in the
                // Windows program list.
                using (var k = Registry.CurrentUser.CreateSubKey(RegKey))
                {
                    k.SetValue("DisplayName", "IT SB TextTyper");
                    k.SetValue("DisplayVersion", Version);
                    k.SetValue("Publisher", Publisher);
                    k.SetValue("DisplayIcon", IconPath(o.Dir));
                    k.SetValue("InstallLocation", o.Dir);
                    // The uninstaller is the copy of this setup placed as uninstall.exe and
                    // started with /uninstall; the quiet variant adds /silent.
                    k.SetValue("UninstallString", "\"" + Path.Combine(o.Dir, "uninstall.exe") + "\" /uninstall");
                    k.SetValue("QuietUninstallString", "\"" + Path.Combine(o.Dir, "uninstall.exe") + "\" /uninstall /silent");
                    k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                    // Measured after the swap, so it reflects the new files, in kilobytes as a
                    // DWORD. Example: 5,242,880 bytes gives 5120.
                    k.SetValue("EstimatedSize", (int)(DirSize(o.Dir) / 1024), RegistryValueKind.DWord);
                    // Marks the entry as offering neither modify nor repair.
                    k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    k.SetValue("Comments", Tagline + ". " + Copyright);
                    k.SetValue("Contact", Contact);
                    k.SetValue("HelpLink", Url);
                    k.SetValue("URLInfoAbout", Url);
                }
            }
            catch (Exception e) { Log.Write("Registry-Eintrag fehlgeschlagen: " + e.Message); }
        }
        static long DirSize(string d)
        {
            // Any error during enumeration yields 0 rather than a partial sum.
            try { return new DirectoryInfo(d).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length); }
            catch { return 0; }
        }

        // ---------------- Deinstallation ----------------
        public static void Uninstall(Options o, Action<double, string> progress)
        {
            Log.Write("Deinstallation " + o.Dir + " (Daten behalten=" + o.KeepData + ")");
            // Only a missing installed.json blocks uninstalling; an unreadable one does not.
            if (ReadInstalled(o.Dir) == null) throw new InvalidOperationException(Localization.F("Im Ordner {0} ist keine Installation (installed.json fehlt).", o.Dir));
            // Throws if a copy cannot be stopped, before anything is removed.
            StopInstances(o.Dir, o.WaitSeconds, t => progress(0.1, t));

            progress(0.2, Localization.T("Entferne Verknüpfungen und Autostart …"));
            // Distinct removes the overlap between the current-language uninstall name and the
            // fixed names. Shortcuts are removed before the files, so their targets can still be
            // checked.
            foreach (var lnk in ShortcutFiles(o).Concat(UninstallShortcuts(o)).Distinct(StringComparer.OrdinalIgnoreCase))
                try { if (File.Exists(lnk) && ShortcutBelongs(lnk, o.Dir, false)) File.Delete(lnk); } catch { }
            // Deletes the Start-menu folder only when empty, leaving other entries there alone.
            try { if (Directory.Exists(StartMenuDir(o)) && !Directory.EnumerateFileSystemEntries(StartMenuDir(o)).Any()) Directory.Delete(StartMenuDir(o)); } catch { }
            // Autostart and the uninstall entry are removed only when o.Registry is set, mirroring
            // Install.
            if (o.Registry)
            {
                SetAutostart(o.Dir, false);
                try { Registry.CurrentUser.DeleteSubKeyTree(RegKey, false); } catch { }
            }

            progress(0.5, Localization.T("Entferne Programmdateien …"));
            string self = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
            // A running executable cannot delete itself, so when this process lives inside the
            // install folder its own file is skipped.
            bool leaveSelf = self.StartsWith(o.Dir.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
            // Attributes are reset first so read-only files can be deleted; failures are logged
            // and the loop continues.
            foreach (var f in Directory.GetFiles(o.Dir, "*", SearchOption.AllDirectories))
                if (!leaveSelf || !string.Equals(f, self, StringComparison.OrdinalIgnoreCase))
                    try { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); } catch (Exception e) { Log.Write("Nicht löschbar: " + f + " – " + e.Message); }
            // Longest paths first, so child folders go before their parents; non-recursive deletes
            // remove only folders that are already empty.
            foreach (var d in Directory.GetDirectories(o.Dir, "*", SearchOption.AllDirectories).OrderByDescending(x => x.Length))
                try { Directory.Delete(d, false); } catch { }
            if (leaveSelf)
            {
                // ping -n 3 delays cmd.exe about two seconds, letting this process exit before
                // rmdir removes the folder with the uninstaller in it. The process is not awaited.
                var psi = new System.Diagnostics.ProcessStartInfo("cmd.exe",
                    "/c ping -n 3 127.0.0.1 >nul & rmdir /s /q \"%SETUP_UNINSTALL_DIR%\"")
                { CreateNoWindow = true, UseShellExecute = false, WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden };
                // The folder reaches cmd.exe through an environment variable, which keeps the path
                // out of the command string.
                psi.EnvironmentVariables["SETUP_UNINSTALL_DIR"] = o.Dir;
                System.Diagnostics.Process.Start(psi);
            }
            else { try { Directory.Delete(o.Dir, true); } catch { } }

            // Settings and log are removed unless KeepData is set.
            if (!o.KeepData && Directory.Exists(Options.DefaultData))
            {
                progress(0.8, Localization.T("Entferne Einstellungen und Protokoll …"));
                try { Directory.Delete(Options.DefaultData, true); } catch (Exception e) { Log.Write("Datenordner nicht löschbar: " + e.Message); }
            }
            progress(1, Localization.T("Fertig."));
            Log.Write("Deinstallation abgeschlossen.");
        }

        // ---------------- Start ----------------
        public static void LaunchApp(Options o, bool tray = false)
        {
            string exe = Path.Combine(o.Dir, AppExeRel);
            // Returns silently if the executable is missing, for example after a failed swap.
            if (!File.Exists(exe)) return;
            // With tray, the app is started with --tray, as from autostart; the working directory
            // is the app folder.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, tray ? "--tray" : "")
            { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) });
            Log.Write("Gestartet: " + exe + (tray ? " --tray" : ""));
        }
    }
}
