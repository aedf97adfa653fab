/*
 * Starts the application by installing handlers that log and report unhandled exceptions from the
 * UI thread, other threads and unobserved tasks, then reads the command line. The self-test
 * switches --layouttest, --render and --ocrtest load settings, language and theme, run their test
 * and shut down with its exit code before any single-instance check. Otherwise a named mutex
 * admits one instance per session, and a later one asks the running instance to show itself and
 * quits. The surviving instance creates the main window, corrects the autostart entry when
 * installed, and waits on a named event through which a new setup can close it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace TextTyper;

public partial class App : Application
{
    public const string Product = "ALNOLIA TextTyper";

    Mutex? _single;
    EventWaitHandle? _exitEvent;

    public static string Copyright
    {
        get
        {
            string? c = typeof(App).Assembly.GetCustomAttribute<System.Reflection.AssemblyCopyrightAttribute>()?.Copyright;
            return string.IsNullOrEmpty(c)
                ? $"© {DateTime.Now.Year} {Installer.Publisher}, Max Muster · max.muster@mail.example · https://www.texttyper.example"
                : c;
        }
    }

    /// Die Urheberzeile in nebeneinander passende Teile — Umbruch erst zwischen den ganzen Einträgen, nie mitten in einer Adresse.
    public static string[] CopyrightLines(string c)
    {
        // Only the first ", " becomes a separator, and only after index 0, so "A, B · C" turns
        // into "A · B · C" and splits into A, B and C; without a comma the string is split on " ·
        // " alone.
        int komma = c.IndexOf(", ", StringComparison.Ordinal);
        return (komma > 0 ? c[..komma] + " · " + c[(komma + 2)..] : c).Split(" · ");
    }

    /// Pro Installationsordner eigener Name — so bemerkt eine auf dem alten Pfad laufende Instanz das Setup am neuen Ort.
    public static string ExitEventName
    {
        get
        {
            // eigener FNV-1a-Hash — string.GetHashCode ist je Prozessstart verschieden, der Name muss beständig sein
            uint h = 2166136261;
            // The trailing backslash is trimmed and case is folded, so the same folder spelled
            // differently yields the same name; the product wraps modulo 2^32 in unchecked uint
            // arithmetic.
            foreach (char ch in AppContext.BaseDirectory.TrimEnd('\\').ToLowerInvariant())
            {
                h = (h ^ ch) * 16777619;
            }
            // The "x8" format always gives eight hex digits, and the Local\ prefix confines the
            // event to the current session.
            return @"Local\ALNOLIATextTyper.Exit." + h.ToString("x8");
        }
    }

    internal static Settings Settings { get; private set; }

    public static string Version
    {
        get
        {
            Version? v = typeof(App).Assembly.GetName().Version;
            return v is null ? "" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    /// <summary>
    /// Because this is async void, exceptions after an await are posted to the dispatcher and reach
    /// OnUnhandled instead of a caller.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        TextQuality.Register();
        // The handlers are hooked before settings are loaded, so failures during loading are
        // logged and reported too.
        DispatcherUnhandledException += OnUnhandled;
        AppDomain.CurrentDomain.UnhandledException += (_, a) =>
        {
            Log.Write("Unbehandelt: " + a.ExceptionObject);
            ErrorReport.Crash(a.ExceptionObject as Exception, "Programm");
        };
        TaskScheduler.UnobservedTaskException += (_, a) =>
        {
            Log.Write("Task: " + a.Exception);
            ErrorReport.Error(a.Exception?.InnerException ?? a.Exception, "Hintergrund");
            // Marking the exception observed keeps an unobserved task failure from escalating
            // after it has been reported.
            a.SetObserved();
        };

        // --tray starts without showing the window and also suppresses the show request to an
        // already running instance.
        bool quiet = e.Args.Contains("--tray", StringComparer.OrdinalIgnoreCase);

        // --render <Ordner>:  Selbsttest ohne Oberfläche  — --ocrtest <Bild>: OCR prüfen, mit Zeitmessung
        int renderAt = Array.FindIndex(e.Args, a => a.Equals("--render", StringComparison.OrdinalIgnoreCase));
        // A switch given as the last argument has no value and is ignored, so "--render" alone
        // leaves renderDir null.
        string? renderDir = renderAt >= 0 && renderAt + 1 < e.Args.Length ? e.Args[renderAt + 1] : null;
        int ocrAt = Array.FindIndex(e.Args, a => a.Equals("--ocrtest", StringComparison.OrdinalIgnoreCase));
        string? ocrImage = ocrAt >= 0 && ocrAt + 1 < e.Args.Length ? e.Args[ocrAt + 1] : null;
        // When both switches are given, the --render folder decides the data location; for
        // --ocrtest it is the image's folder.
        string? root = renderDir ?? (ocrImage is null ? null : Path.GetDirectoryName(Path.GetFullPath(ocrImage)));
        if (root is not null)
        {
            // das Programm wird von einem anderen Ordner aus gestartet — die Daten am Produktpfad suchen
            Environment.SetEnvironmentVariable("DKGTEXTTYPER_DATADIR", Path.Combine(Path.GetFullPath(root), "data"));
        }

        Settings = Settings.Load();
        Lang.Init(Settings.Language);
        ApplyTheme(Settings.Theme);

        // The self tests all return before the mutex is taken, so they can run next to a normal
        // instance.
        int layoutAt = Array.FindIndex(e.Args, a => a.Equals("--layouttest", StringComparison.OrdinalIgnoreCase));
        if (layoutAt >= 0 && layoutAt + 1 < e.Args.Length)
        {
            Shutdown(SelfTest.LayoutTest(e.Args[layoutAt + 1]));
            return;
        }
        if (renderDir is not null)
        {
            Shutdown(await SelfTest.Render(renderDir));
            return;
        }
        if (ocrImage is not null)
        {
            Shutdown(await SelfTest.OcrTest(ocrImage));
            return;
        }

        // Einzelinstanz. --restart aus einer sterbenden Vorgängerinstanz muss warten, bis sie den Mutex freigibt.
        _single = new Mutex(true, @"Local\RaltaVo.SingleInstance", out bool first);
        if (!first && e.Args.Contains("--restart", StringComparer.OrdinalIgnoreCase))
        {
            // Waits at most 15 seconds; an abandoned mutex still grants ownership to this thread,
            // so it counts as acquired.
            try { first = _single.WaitOne(TimeSpan.FromSeconds(15)); }
            catch (AbandonedMutexException) { first = true; }
        }
        if (!first)
        {
            // The broadcast reaches all top-level windows, including those of the running
            // instance.
            if (!quiet) Native.PostMessage(Native.HWND_BROADCAST, Native.WM_SHOWME, IntPtr.Zero, IntPtr.Zero);
            Shutdown();
            return;
        }

        Log.Write("Start " + Product + " " + Version + (quiet ? " (Infobereich)" : ""));
        ErrorReport.Init(Updater.ServerUrl + "/report.php", "alnolia-texttyper", Version, Paths.DataDir,
            () => Settings.SendErrorReports);
        // Only an installed copy touches the Run entry; a copy started from elsewhere leaves it
        // alone.
        if (Updater.IsInstalled) Autostart.Repair();

        var main = new MainWindow();
        MainWindow = main;
        main.Start(showWindow: !quiet);
        // The watcher starts only after the window exists, because its thread calls main.ExitApp.
        WatchExitEvent(main);

        SessionEnding += (_, _) => main.ExitApp(); // Abmelden / Herunterfahren
    }

    /// Ein von der Neuinstallation gesetztes Ereignis beendet diese Instanz — diejenige aus der Datei, die gerade ersetzt wird.
    void WatchExitEvent(MainWindow main)
    {
        // The event is auto-reset and initially unsignalled; opening it by name joins the same
        // kernel event that the setup signals.
        _exitEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ExitEventName);
        // The thread blocks until signalled and then marshals ExitApp to the UI thread; as a
        // background thread it never keeps the process alive, and any error ends it silently.
        new Thread(() => { try { _exitEvent.WaitOne(); Log.Write("Beenden auf Anforderung des Setups"); Dispatcher.BeginInvoke(main.ExitApp); } catch { } })
        { IsBackground = true, Name = "ExitEvent" }.Start();
    }

    public static void ApplyTheme(string theme)
    {
        // Any value other than "Light" or "Dark", including an empty one, follows the system
        // theme.
        Application.Current.ThemeMode = theme switch
        {
            "Light" => ThemeMode.Light,
            "Dark" => ThemeMode.Dark,
            _ => ThemeMode.System
        };
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // ReleaseMutex throws if this thread does not own the mutex, which the try absorbs.
        try { _single?.ReleaseMutex(); } catch { }
        _single?.Dispose();
        base.OnExit(e);
    }

    void OnUnhandled(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Write("Fehler: " + e.Exception);
        ErrorReport.Crash(e.Exception, "Oberfläche");
        // Marking the exception handled keeps the application running after it has been logged and
        // reported.
        e.Handled = true;
    }
}
