/*
 * Runs the tray application's single window, which keeps one secret string in memory and drives
 * every way of filling, using and clearing it. Text arrives from the selection (global hotkey),
 * the clipboard, a screen snip or a clipboard image run through OCR, and every source ends in
 * SetSecret. Typing starts a one-second countdown and then hands the text to KeyboardTyper on a
 * worker thread, aimed at whatever window is in front when the countdown ends. The fields
 * _grabbing, _typing, _snipping, _ocrBusy and the countdown timer's IsEnabled act as shared busy
 * flags that block the other actions, and UpdateUi derives every button and label from them. Start
 * must be called once after construction to create the window handle, register hotkeys and build
 * the tray icon. Closing only hides the window unless ExitApp has set _exit.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Drawing = System.Drawing;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Key = System.Windows.Input.Key;
using MessageBox = System.Windows.MessageBox;
using ProgressBar = System.Windows.Controls.ProgressBar;
using Panel = System.Windows.Controls.Panel;
using Slider = System.Windows.Controls.Slider;

namespace TextTyper;

public partial class MainWindow : Window
{
    /// <summary>
    /// The same Settings instance the App holds; every change is written back through its Save
    /// method.
    /// </summary>
    private readonly Settings _settings = App.Settings;
    private readonly Toast _toast = new();
    /// <summary>
    /// Fires four times a second while the app runs and drives OnTick, which applies auto-clear and
    /// keeps the remaining-time display current.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// One tick per second. Its IsEnabled state also serves as the flag for "countdown running",
    /// read by OcrBlocked, OnTick and UpdateUi.
    /// </summary>
    private readonly DispatcherTimer _countdownTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Periodic update check, started at the end of Start after the first immediate check.
    /// </summary>
    private readonly DispatcherTimer _updateTimer = new() { Interval = TimeSpan.FromHours(6) };

    /// <summary>
    /// The only copy of the text this window keeps. It is never null: SetSecret maps null to the
    /// empty string, and an empty string means no text is stored.
    /// </summary>
    private string _secret = "";
    /// <summary>
    /// WndProc compares the WM_HOTKEY id against these constants, while RegisterHotkeys registers
    /// each action under (int)action, so these ids are taken from the HotkeyAction values.
    /// </summary>
    private const int HotkeyGrab = (int)HotkeyAction.Grab;   // IDs der registrierten Kürzel
    private const int HotkeyType = (int)HotkeyAction.Type;
    private const int HotkeyOcr = (int)HotkeyAction.Ocr;
    /// <summary>
    /// The action whose shortcut is being re-recorded. While it is set, all global hotkeys are
    /// unregistered and OnRecordKey takes the key presses.
    /// </summary>
    private HotkeyAction? _recording;
    private TrayIcon? _tray;
    /// <summary>
    /// Zero until Start runs. The hotkey and screen-position methods return early while it is zero.
    /// </summary>
    private IntPtr _hwnd;
    private HwndSource? _source;
    /// <summary>
    /// Time of the last SetSecret call. The auto-clear delay and the clear progress bar are
    /// measured from here.
    /// </summary>
    private DateTime _setAt;
    /// <summary>
    /// Seconds left in the running countdown. _countdownTotal keeps the starting value so the toast
    /// can show progress.
    /// </summary>
    private int _countdownLeft;
    private int _countdownTotal;
    /// <summary>
    /// Non-null exactly while a typing run is in progress. Cancelling it is how a second press of
    /// the type hotkey, the button or ExitApp aborts typing.
    /// </summary>
    private CancellationTokenSource? _typing;
    /// <summary>
    /// Set while a selection grab is awaiting, so a second grab, OCR or the type hotkey cannot run
    /// at the same time.
    /// </summary>
    private bool _grabbing;
    /// <summary>
    /// True only after ExitApp or ExitAppForTest. OnClosing reads it to tell a real exit from a
    /// close that should only hide the window.
    /// </summary>
    private bool _exit;
    /// <summary>
    /// Suppresses SaveSettings, SetLanguage, the password-changed handler and the layout handler
    /// while controls are filled from code, so programmatic changes are not taken as user edits.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set only by ExitAppForTest. Closing then skips clearing the clipboard and shutting down the
    /// application.
    /// </summary>
    private bool _testOnly;
    /// <summary>
    /// How long a screen selection may stay open before it ends with a timeout; also shown in the
    /// timeout message.
    /// </summary>
    private static readonly TimeSpan SnipTimeout = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Non-null while a snip selection is open. A second RecognizeScreen call cancels it instead of
    /// starting another.
    /// </summary>
    private CancellationTokenSource? _snipping;
    private bool _ocrBusy;
    /// <summary>
    /// True when the current text came from OCR. It keeps the OCR hint bar visible until the text
    /// is replaced from another source or emptied.
    /// </summary>
    private bool _fromOcr;
    /// <summary>
    /// Clipboard sequence number read right after this window wrote its own copy. Zero means no own
    /// copy is pending.
    /// </summary>
    private uint _copySeq;
    /// <summary>
    /// Time of the last own copy. The clipboard auto-clear is measured from here, independently of
    /// _setAt.
    /// </summary>
    private DateTime _copyAt;
    /// <summary>
    /// The newest update found by CheckUpdateAsync that is newer than the running version.
    /// InstallUpdateAsync does nothing while it is null.
    /// </summary>
    private UpdateOffer? _offer;
    /// <summary>
    /// Callback of the single warning bar's button. Each ShowWarning call replaces it.
    /// </summary>
    private Action? _warnAction;
    /// <summary>
    /// Device name of the monitor whose height limit was applied last. OnMoved refits only when
    /// this changes.
    /// </summary>
    private string _screenName = "";

    /// <summary>
    /// Auto-clear options in seconds; 0 means never. LoadSettings adds a stored value that is not
    /// in this list, so custom values stay selectable.
    /// </summary>
    private static readonly int[] AutoClearChoices = [0, 30, 60, 120, 300, 600, 1800, 3600];

    /// <summary>
    /// Built anew on each use so hints and toasts always name the current shortcut, even right
    /// after it was changed.
    /// </summary>
    private string HotkeyGrabText => Hotkey.FromSettings(_settings, HotkeyAction.Grab).ToString();
    private string HotkeyTypeText => Hotkey.FromSettings(_settings, HotkeyAction.Type).ToString();

    /// <summary>
    /// Wires the controls and loads the settings. The window handle, hotkeys and tray icon are only
    /// created later in Start.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        Lang.Apply(this);
        LblVersion.Text = "Version " + App.Version;
        LblVersion.ToolTip = App.Copyright;
        FillAbout();
        // The update section is shown only for the installed setup; CheckUpdateAsync also returns
        // early otherwise.
        UpdatePanel.Visibility = Updater.IsInstalled ? Visibility.Visible : Visibility.Collapsed;
        TxtSource.Text = Updater.Source;
        // Runs before the handlers below are attached. LoadSettings attaches its own control
        // handlers only after filling the controls.
        LoadSettings();

        // Text typed into the box becomes the secret with fromTextBox set, so the box is not
        // rewritten while the user edits it. The _loading check stops the loop when SetSecret
        // itself writes Password.
        TxtSecret.PasswordChanged += (_, _) => { if (!_loading) SetSecret(TxtSecret.Password, true); };
        BtnType.Click += (_, _) => ToggleCountdown();
        BtnClip.Click += (_, _) => TakeFromClipboard();
        BtnClear.Click += (_, _) => ClearSecret(Lang.T("Gelöscht."));
        BtnCopy.Click += (_, _) => CopySecret();
        BtnOcr.Click += (_, _) => RecognizeScreen();
        // A left click on the small arrow button opens its context menu directly below it.
        BtnOcrMore.Click += (_, _) =>
        {
            BtnOcrMore.ContextMenu!.PlacementTarget = BtnOcrMore;
            BtnOcrMore.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            BtnOcrMore.ContextMenu.IsOpen = true;
        };
        MnuOcrSnip.Click += (_, _) => RecognizeScreen();
        MnuOcrClip.Click += (_, _) => RecognizeClipboardImage();
        // Strips spaces from the current text and keeps it marked as OCR text, so the hint bar
        // stays visible.
        BtnOcrSpaces.Click += (_, _) =>
        {
            SetSecret(ScreenOcr.RemoveSpaces(_secret), fromOcr: true);
            SetStatus(Lang.F("Leerzeichen entfernt – {0} Zeichen.", _secret.Length));
        };
        // The async handlers are fire-and-forget. CheckUpdateAsync catches its own exceptions,
        // while InstallUpdateAsync reports its failures in the update bar.
        BtnCheckUpdate.Click += async (_, _) => await CheckUpdateAsync(manual: true);
        BtnUpdate.Click += async (_, _) => await InstallUpdateAsync();
        BtnWarnAction.Click += (_, _) => _warnAction?.Invoke();
        _tick.Tick += (_, _) => OnTick();
        _countdownTimer.Tick += (_, _) => OnCountdownTick();
        _updateTimer.Tick += async (_, _) => await CheckUpdateAsync();
        // OnClosing turns an ordinary close into hiding to the tray.
        Closing += OnClosing;
        // The window sizes its height to its content, so a height change can push it past the
        // screen edge; KeepOnScreen moves it back.
        SizeChanged += (_, e) =>
        {
            if (e.HeightChanged)
                KeepOnScreen();
        };
        LocationChanged += (_, _) => OnMoved();
        // Tunnels every key press to OnRecordKey, which acts only while a shortcut is being
        // recorded.
        PreviewKeyDown += OnRecordKey;
        // Runs here while _tray is still null; Start runs it again so the tray also gets the
        // shortcut texts.
        FillHotkeys();
        UpdateUi();
        SetStatus(Lang.T("Bereit."));
    }

    /// <summary>
    /// Must be called exactly once after construction. EnsureHandle creates the Win32 window even
    /// if the window is never shown, which RegisterHotKey and the WM_HOTKEY hook need.
    /// </summary>
    internal void Start(bool showWindow)
    {
        _hwnd = new WindowInteropHelper(this).EnsureHandle();
        _source = HwndSource.FromHwnd(_hwnd);
        // WndProc receives WM_HOTKEY for the global shortcuts and WM_SHOWME to bring the window
        // forward.
        _source.AddHook(WndProc);
        RegisterHotkeys();

        // The tray menu forwards to the same methods as the buttons, so both paths share the same
        // busy checks.
        _tray = new TrayIcon(LoadTrayIcon());
        _tray.Open += ShowWindow;
        _tray.TypeNow += ToggleCountdown;
        _tray.FromClipboard += TakeFromClipboard;
        _tray.RecognizeScreen += RecognizeScreen;
        _tray.RecognizeClipboard += RecognizeClipboardImage;
        _tray.CopyText += CopySecret;
        _tray.ClearText += () => ClearSecret(Lang.T("Gelöscht."));
        _tray.AutostartChanged += SetAutostart;
        _tray.LayoutChosen += SetTargetLayout;
        _tray.ExitApp += ExitApp;
        // Opens the window with the settings expanded and scrolls the update panel into view once
        // layout has run (Background priority), then runs a manual check.
        _tray.CheckUpdates += async () =>
        {
            ShowWindow();
            ExpSettings.IsExpanded = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => UpdatePanel.BringIntoView()));
            await CheckUpdateAsync(manual: true);
        };
        FillHotkeys();
        _tray.Visible = true;

        // Auto-clear and the remaining-time display only start working from here.
        _tick.Start();
        UpdateUi();
        CheckOldTextTyper();
        if (showWindow)
            ShowWindow();
        // Old downloads are cleaned up before the first check; that check is not awaited, so Start
        // returns at once.
        Updater.CleanupDownloads();
        _ = CheckUpdateAsync();
        _updateTimer.Start();
    }

    /// <summary>
    /// Loads the embedded icon at the system's small-icon size. The stream is disposed on return,
    /// after the Icon constructor has read it.
    /// </summary>
    private static Drawing.Icon LoadTrayIcon()
    {
        using var s = typeof(MainWindow).Assembly.GetManifestResourceStream("TextTyper.app.ico")!;
        var size = System.Windows.Forms.SystemInformation.SmallIconSize;
        return new Drawing.Icon(s, size.Width, size.Height);
    }

    // ---------- Einstellungen ----------

    private void LoadSettings()
    {
        // Keeps the Save-related handlers quiet while the controls get their stored values; most
        // handlers are attached only after it is reset below.
        _loading = true;
        // Index 0 means scancode mode throughout this class (layout, countdown hint, TypeInto);
        // index 1 means Unicode.
        CmbMode.SelectedIndex = _settings.UseScancodes ? 0 : 1;          // 0 = Scancode (Standard), 1 = Unicode
        FillLayouts();
        // Clamped to the slider ranges set in XAML (1–30 s and 0–300 ms), so a stored value
        // outside them cannot break the sliders.
        SldCountdown.Value = Math.Clamp(_settings.CountdownSeconds, 1, 30);
        SldDelay.Value = Math.Clamp(_settings.CharDelayMs, 0, 300);
        var setting = Math.Clamp(_settings.AutoClearSeconds, 0, 86400);
        // A stored value missing from the list is inserted in sorted order. For example, 45 gives
        // [0, 30, 45, 60, …], labelled "after 45 seconds", and index 2 is selected.
        var choices = AutoClearChoices.Contains(setting) ? AutoClearChoices : AutoClearChoices.Append(setting).Order().ToArray();
        foreach (var opt in choices)
            CmbAutoClear.Items.Add(new ComboBoxItem { Content = DurationText(opt), Tag = opt });
        CmbAutoClear.SelectedIndex = Array.IndexOf(choices, setting);
        // Unknown or missing theme names fall back to index 0, which follows the system.
        CmbTheme.SelectedIndex = _settings.Theme switch { "Light" => 1, "Dark" => 2, _ => 0 };
        CmbLanguage.Items.Add(new ComboBoxItem { Content = Lang.T("Automatisch (Systemsprache)"), Tag = "auto" });
        CmbLanguage.Items.Add(new ComboBoxItem { Content = "Deutsch", Tag = "de" });
        CmbLanguage.Items.Add(new ComboBoxItem { Content = "English", Tag = "en" });
        // A null or unrecognised language selects "automatic".
        CmbLanguage.SelectedIndex = (_settings.Language ?? "").ToLowerInvariant() switch { "de" => 1, "en" => 2, _ => 0 };
        ChkTrim.IsChecked = _settings.TrimWhitespace;
        ChkClearAfter.IsChecked = _settings.ClearAfterTyping;
        ChkEnter.IsChecked = _settings.PressEnter;
        ChkOcrSpaces.IsChecked = _settings.OcrRemoveSpaces;
        // Applies the stored topmost state to the window at once, not just to the checkbox.
        ChkTopMost.IsChecked = Topmost = _settings.TopMost;
        // Read from the actual autostart state, not from the settings object.
        ChkAutostart.IsChecked = Autostart.IsEnabled;
        ChkErrorReports.IsChecked = _settings.SendErrorReports;
        // The checkbox is hidden when error reports are unavailable, but its value is still loaded
        // and saved.
        ChkErrorReports.Visibility = ErrorReport.Available ? Visibility.Visible : Visibility.Collapsed;
        ExpSettings.IsExpanded = _settings.SettingsExpanded;
        UpdateSliderLabels();
        _loading = false;

        CmbMode.SelectionChanged += (_, _) => SaveSettings();
        CmbLayout.SelectionChanged += (_, _) =>
        {
            // Ignored while _loading is set, for example during SelectLayoutItem. Separator
            // entries carry no string tag, so they never match the pattern.
            if (!_loading && CmbLayout.SelectedItem is ComboBoxItem { Tag: string klid })
                SetTargetLayout(klid);
        };
        CmbAutoClear.SelectionChanged += (_, _) => SaveSettings();
        // The theme is saved first and then applied from the saved value.
        CmbTheme.SelectionChanged += (_, _) => { SaveSettings(); App.ApplyTheme(_settings.Theme); };
        // The tag of the chosen item, or "auto" when nothing usable is selected.
        CmbLanguage.SelectionChanged += (_, _) => SetLanguage((CmbLanguage.SelectedItem as ComboBoxItem)?.Tag as string ?? "auto");
        SldCountdown.ValueChanged += (_, _) => SaveSettings();
        SldDelay.ValueChanged += (_, _) => SaveSettings();
        // Every checkbox change rewrites all settings through SaveSettings, not just the one that
        // changed.
        foreach (var chk in new[] { ChkTrim, ChkClearAfter, ChkEnter, ChkTopMost, ChkOcrSpaces, ChkErrorReports })
        {
            chk.Checked += (_, _) => SaveSettings();
            chk.Unchecked += (_, _) => SaveSettings();
        }
        // Uses Click rather than Checked, so setting IsChecked from code in SetAutostart does not
        // call SetAutostart again.
        ChkAutostart.Click += (_, _) => SetAutostart(ChkAutostart.IsChecked == true);
        ExpSettings.Expanded += (_, _) => SaveSettings();
        ExpSettings.Collapsed += (_, _) => SaveSettings();
        // The source is saved only when focus leaves and the trimmed text differs from the current
        // source. Save failures are logged and the field keeps its text.
        TxtSource.LostFocus += (_, _) =>
        {
            if (TxtSource.Text.Trim() == Updater.Source)
                return;
            try { Updater.SaveSource(TxtSource.Text); } catch (Exception ex) { Log.Write("Update-Quelle: " + ex.Message); }
        };
    }

    /// <summary>
    /// Versionszeile und die Zeilen aus <see cref="App.CopyrightLines"/> bauen – je Zeile eine; E-Mail- und
    /// Web-Adressen werden anklickbar.
    /// </summary>
    private void FillAbout()
    {
        LblAbout.Inlines.Clear();
        LblAbout.Inlines.Add(new Run("IT SB TextTyper " + App.Version) { FontWeight = FontWeights.SemiBold });
        foreach (var line in App.CopyrightLines(App.Copyright))
        {
            LblAbout.Inlines.Add(new LineBreak());
            var url = line.Contains('@') && !line.Contains(' ') ? "mailto:" + line : line.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? line : null;
            if (url is null)
            {
                LblAbout.Inlines.Add(new Run(line));
                continue;
            }
            Hyperlink link = new(new Run(line)) { NavigateUri = new Uri(url) };
            // Uses a dynamic resource reference so the link colour follows theme changes.
            link.SetResourceReference(TextElement.ForegroundProperty, "AccentTextFillColorPrimaryBrush");
            link.RequestNavigate += (_, e) =>
            {
                // Opens the link through the shell; failures are only logged. Marking the event
                // handled stops any further navigation handling.
                try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); }
                catch (Exception ex) { Log.Write("Link: " + ex.Message); }
                e.Handled = true;
            };
            LblAbout.Inlines.Add(link);
        }
    }

    /// <summary>
    /// Das Ziel-Tastaturlayout-Feld füllen: zuerst „Automatisch“, dann die gängigen Layouts und nach einem
    /// Trenner die übrigen verfügbaren; je mit Name und KLID.
    /// </summary>
    private void FillLayouts()
    {
        // A single separator goes in front of the first layout that is not in LayoutTable.Common.
        // Every later entry, common or not, comes after it, and if all layouts are common no
        // separator appears.
        CmbLayout.Items.Clear();
        CmbLayout.Items.Add(new ComboBoxItem { Content = Lang.T("Automatisch (Layout des Zielfensters)"), Tag = "" });
        var separated = false;
        foreach (var (klid, name) in LayoutTable.Available())
        {
            if (!separated && !LayoutTable.Common.Contains(klid))
            {
                CmbLayout.Items.Add(new Separator());
                separated = true;
            }
            CmbLayout.Items.Add(new ComboBoxItem { Content = name, Tag = klid });
        }
        // Selects the stored layout, or the first entry ("automatic") when that layout is not
        // listed.
        SelectLayoutItem(_settings.TargetLayout);
    }

    private void SelectLayoutItem(string? klid)
    {
        // Saves and restores the caller's _loading value instead of resetting it to false, so a
        // call during LoadSettings leaves loading on. The KLID comparison ignores case, null
        // counts as the empty "automatic" tag, and an unknown KLID falls back to entry 0.
        var loading = _loading;
        _loading = true;
        CmbLayout.SelectedItem = CmbLayout.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => string.Equals(i.Tag as string, klid ?? "", StringComparison.OrdinalIgnoreCase))
            ?? CmbLayout.Items[0];
        _loading = loading;
    }

    /// <summary>Name des gewählten Ziel-Layouts; null bei „Automatisch“.</summary>
    private string? TargetLayoutName => string.IsNullOrEmpty(_settings.TargetLayout) ? null : LayoutTable.NameOf(_settings.TargetLayout);

    /// <summary>
    /// Shared by the layout box and the tray. A non-empty KLID must load before it is stored;
    /// otherwise the status explains and the box returns to the previous choice. The empty string
    /// means the target window's own layout.
    /// </summary>
    private void SetTargetLayout(string? klid)
    {
        klid ??= "";
        if (klid.Length > 0 && LayoutTable.Load(klid) is null)
        {
            SetStatus(Lang.F("Dieses Tastaturlayout kann nicht gelesen werden – bleibt bei „{0}“.", TargetLayoutName ?? Lang.T("Automatisch")));
            SelectLayoutItem(_settings.TargetLayout);
            return;
        }
        _settings.TargetLayout = klid;
        _settings.Save();
        SelectLayoutItem(klid);
        SetStatus(klid.Length == 0
            ? Lang.T("Ziel-Tastatur: automatisch (Layout des Zielfensters).")
            : Lang.F("Ziel-Tastatur: {0}.", TargetLayoutName));
        UpdateUi();
    }

    /// <summary>Untertitel unter dem Layout-Feld: gilt es gerade (Unicode braucht es nicht)?</summary>
    private void UpdateLayoutHint()
    {
        // The layout applies only in scancode mode, so the box is disabled in Unicode mode and the
        // hint says the layout plays no part.
        var scancode = CmbMode.SelectedIndex == 0;
        CmbLayout.IsEnabled = scancode;
        LblLayoutHint.Text = !scancode
            ? Lang.T("Eingabeart Unicode: das Tastaturlayout spielt keine Rolle.")
            : TargetLayoutName == null
                ? Lang.T("Passt für lokale Fenster. Bei RDP, VM-Konsole oder iLO hier das Layout des Zielsystems wählen.")
                : Lang.F("Tippt so, als wäre am Zielsystem „{0}“ eingestellt – Sonderzeichen werden passend umgesetzt.", TargetLayoutName);
    }

    /// <summary>
    /// Examples: 0 gives "never", 45 gives "after 45 seconds", 1800 gives "after 30 minutes", 3600
    /// gives "after 1 hour". 90 is not a whole number of minutes and 7200 is above an hour, so both
    /// fall to the last arm and are shown in seconds.
    /// </summary>
    private static string DurationText(int s) => s switch
    {
        0 => Lang.T("Nie"),
        < 60 => Lang.F("nach {0} Sekunden", s),
        60 => Lang.T("nach 1 Minute"),
        < 3600 when s % 60 == 0 => Lang.F("nach {0} Minuten", s / 60),
        3600 => Lang.T("nach 1 Stunde"),
        _ => Lang.F("nach {0} Sekunden", s),
    };

    private void UpdateSliderLabels()
    {
        // Slider values are truncated to int for display, matching how SaveSettings stores them.
        LblCountdown.Text = $"{(int)SldCountdown.Value} s";
        LblDelay.Text = $"{(int)SldDelay.Value} ms";
    }

    /// <summary>
    /// Reads every control back into the settings object and saves. It does nothing while _loading
    /// is set, so filling controls from code never writes settings.
    /// </summary>
    private void SaveSettings()
    {
        if (_loading)
            return;
        _settings.UseScancodes = CmbMode.SelectedIndex == 0;
        _settings.CountdownSeconds = (int)SldCountdown.Value;
        _settings.CharDelayMs = (int)SldDelay.Value;
        _settings.AutoClearSeconds = AutoClearSeconds;
        // Falls back to "System" when no theme item with a tag is selected.
        _settings.Theme = (CmbTheme.SelectedItem as ComboBoxItem)?.Tag as string ?? "System";
        _settings.TrimWhitespace = ChkTrim.IsChecked == true;
        _settings.ClearAfterTyping = ChkClearAfter.IsChecked == true;
        _settings.PressEnter = ChkEnter.IsChecked == true;
        _settings.OcrRemoveSpaces = ChkOcrSpaces.IsChecked == true;
        // Also applies topmost to the window itself, not just to the settings.
        _settings.TopMost = Topmost = ChkTopMost.IsChecked == true;
        _settings.SendErrorReports = ChkErrorReports.IsChecked == true;
        _settings.SettingsExpanded = ExpSettings.IsExpanded;
        _settings.Save();
        UpdateSliderLabels();
        UpdateUi();
    }

    /// <summary>
    /// 0 when no item with an int tag is selected, which every caller treats as "never clear".
    /// </summary>
    private int AutoClearSeconds => (CmbAutoClear.SelectedItem as ComboBoxItem)?.Tag is int s ? s : 0;
    private int CountdownSeconds => (int)SldCountdown.Value;

    /// <summary>
    /// After the attempt the checkbox shows the real autostart state again, so a failed change
    /// reverts its tick.
    /// </summary>
    private void SetAutostart(bool on)
    {
        try
        {
            Autostart.Set(on);
            SetStatus(on ? Lang.T("Startet ab jetzt mit Windows (im Infobereich).") : Lang.T("Startet nicht mehr mit Windows."));
        }
        catch (Exception ex)
        {
            SetStatus(Lang.F("Autostart konnte nicht geändert werden: {0}", ex.Message));
        }
        ChkAutostart.IsChecked = Autostart.IsEnabled;
        UpdateUi();
    }

    /// <summary>
    /// Saves the choice at once. A restart is offered only when the resolved language differs from
    /// the one currently running; choosing the running language again hides the restart warning if
    /// that is what the bar was showing.
    /// </summary>
    private void SetLanguage(string lang)
    {
        if (_loading)
            return;
        _settings.Language = lang;
        _settings.Save();
        if (Lang.Resolve(lang) == Lang.Code)
        {
            // Delegate equality compares method and target, so this is true only when the bar's
            // action is this window's RestartApp.
            if (_warnAction == new Action(RestartApp))
                WarnBar.Visibility = Visibility.Collapsed;
            SetStatus(Lang.T("Sprache gespeichert."));
            return;
        }
        ShowWarning(Lang.T("Die neue Sprache gilt nach einem Neustart von TextTyper."), Lang.T("Jetzt neu starten"), RestartApp);
        SetStatus(Lang.T("Sprache gespeichert – gilt nach einem Neustart."));
    }

    /// <summary>TextTyper neu starten – so wird eine neue Sprache sofort aktiv.</summary>
    private void RestartApp()
    {
        try
        {
            // Starts a new instance with "--restart" before exiting. If starting fails, this
            // instance keeps running and shows the error.
            Process.Start(new ProcessStartInfo(Paths.Exe, "--restart") { UseShellExecute = false })?.Dispose();
        }
        catch (Exception ex)
        {
            Log.Write("Neustart: " + ex.Message);
            SetStatus(Lang.F("Neustart nicht möglich: {0}", ex.Message));
            return;
        }
        Log.Write("Neustart (Sprache)");
        ExitApp();
    }

    // ---------- Geheimtext ----------

    /// <summary>
    /// Den gepufferten Text setzen und die Anzeige aktualisieren. Kommt der Text aus dem Eingabefeld selbst
    /// (<paramref name="fromTextBox"/>), wird das Feld nicht neu gefüllt.
    /// </summary>
    private void SetSecret(string? text, bool fromTextBox = false, bool fromOcr = false)
    {
        // Every text source ends here; the auto-clear delay restarts from now on each call,
        // including edits in the box.
        _secret = text ?? "";
        _setAt = DateTime.Now;
        // Edits in the box keep the OCR marking; any other source sets or clears it. An empty text
        // always clears it and hides revealed text.
        if (!fromTextBox)
            _fromOcr = fromOcr;
        if (_secret.Length == 0)
        {
            _fromOcr = false;
            TxtSecret.Revealed = false;
        }
        if (!fromTextBox)
        {
            // Writing Password raises PasswordChanged; _loading stops that handler from calling
            // SetSecret again.
            _loading = true;
            TxtSecret.Password = _secret;
            _loading = false;
        }
        UpdateUi();
    }

    /// <summary>
    /// The countdown is stopped first so it cannot fire on text that was just cleared. A null
    /// message leaves the status line as it is, which TypeInto relies on after typing.
    /// </summary>
    private void ClearSecret(string? message)
    {
        StopCountdown();
        SetSecret("");
        if (message != null)
            SetStatus(message);
    }

    /// <summary>
    /// Trims only when the trim option is checked; used for clipboard, selection and OCR text, but
    /// not for text typed into the box.
    /// </summary>
    private string Normalize(string text) => ChkTrim.IsChecked == true ? text.Trim() : text;

    // ---------- Bezug ----------

    private async void TakeFromClipboard()
    {
        // An empty or missing clipboard text changes nothing and only warns.
        var text = SelectionGrabber.GetClipboardText();
        if (string.IsNullOrEmpty(text))
        {
            SetStatus(Lang.T("Zwischenablage enthält keinen Text."));
            _toast.Flash(Lang.T("Zwischenablage enthält keinen Text"), null, ToastKind.Warn, 2.2);
            return;
        }

        // A running countdown is stopped, so it does not type the newly taken text unexpectedly.
        StopCountdown();
        SetSecret(Normalize(text));
        SelectionGrabber.ClearClipboard();
        SetStatus(Lang.F("{0} Zeichen übernommen, Zwischenablage geleert.", _secret.Length));
        // The toast appears only when the window is hidden, as the status line is not visible
        // then.
        if (!IsVisible)
            _toast.Flash(Lang.F("{0} Zeichen übernommen", _secret.Length), Lang.T("Zwischenablage geleert"), ToastKind.Ok, 2.2);
        // Auch den Eintrag im Windows-Zwischenablage-Verlauf entfernen und dann die Meldung ergänzen.
        if (await ClipboardHistory.RemoveAsync(text))
            SetStatus(Lang.F("{0} Zeichen übernommen, Zwischenablage und Verlauf geleert.", _secret.Length));
    }

    /// <summary>Den markierten Text kopieren und übernehmen – auf den Hotkey hin im Hintergrund.</summary>
    private async void GrabSelection()
    {
        // Returns at once while a grab or typing run is in progress, so hotkey repeats cannot
        // start a second one.
        if (_grabbing || _typing != null)
            return;                                   // es läuft schon etwas
        var foreground = Native.GetForegroundWindow();
        if (foreground == _hwnd)
            return;                                   // Kürzel aus dem eigenen Fenster – nichts zu tun
        _grabbing = true;
        try
        {
            // The same call is made before typing from a hotkey and before a snip, each of which
            // follows a hotkey press that may still have Alt down.
            KeyboardTyper.MaskAltRelease();
            var text = await SelectionGrabber.GrabAsync();
            // Text that is empty after optional trimming counts as no selection.
            text = text is null ? null : Normalize(text);
            if (string.IsNullOrEmpty(text))
            {
                _toast.Flash(Lang.T("Keine Markierung gefunden"), Lang.F("Text markieren, dann {0}", HotkeyGrabText), ToastKind.Warn, 2.2);
                SetStatus(Lang.T("Keine Markierung gefunden."));
                return;
            }
            // A running countdown is stopped before the new text replaces the old one.
            StopCountdown();
            SetSecret(text);
            var message = Lang.F("{0} Zeichen übernommen", text.Length);
            _toast.Flash(message, Lang.F("Eintippen mit {0}", HotkeyTypeText), ToastKind.Ok, 2.2);
            SetStatus($"{message}.");
        }
        finally
        {
            // Reset in finally so a failed grab does not block later grabs, OCR or typing.
            _grabbing = false;
        }
    }

    /// <summary>Kein OCR starten, solange ein anderer Bezug läuft – sonst streiten sie sich um Fenster und Zeit.</summary>
    private bool OcrBlocked => _ocrBusy || _typing != null || _countdownTimer.IsEnabled || _grabbing;

    /// <summary>
    /// Einen Bildschirmbereich mit dem Windows-Ausschneiden (Snipping Tool) wählen lassen und den Text darin
    /// erkennen. Ein zweiter Aufruf während der Auswahl bricht sie ab.
    /// </summary>
    private async void RecognizeScreen()
    {
        // Zweiter Druck des Kürzels bricht die laufende Auswahl ab.
        if (_snipping != null)
        {
            // Only signals the pending SnipAsync; the first call's finally block then clears
            // _snipping.
            _snipping.Cancel();
            return;
        }
        // Blocks OCR while typing, a countdown, a grab or another recognition is running.
        if (OcrBlocked)
            return;
        KeyboardTyper.MaskAltRelease();
        // Only checks that an OCR language is available, before the window is hidden; the engine
        // object itself is not kept.
        if (ScreenOcr.CreateEngine() == null)
        {
            OcrFailed(ScreenOcr.NoLanguage);
            return;
        }
        var wasVisible = IsVisible;
        // Files saved by the snip tool are searched from this moment on in CheckSavedSnips.
        var saveCheckSince = DateTime.Now;  // ältere Dateien im Screenshot-Ordner bleiben unberührt
        // Set before UpdateUi so the OCR button turns into its abort state.
        _snipping = new CancellationTokenSource();
        SetStatus(Lang.T("Bereich auswählen … (Esc bricht ab)"));
        UpdateUi();
        // The window is hidden so it does not cover the area to select; the delay gives it time to
        // disappear, and a shorter delay is used when it was already hidden.
        if (wasVisible)
            Hide();
        await Task.Delay(wasVisible ? 250 : 150);
        ScreenCapture.Outcome outcome;
        Pixels? img;
        // A cancel that arrives during the delay yields Cancelled without starting a snip at all.
        try
        {
            (outcome, img) = _snipping.IsCancellationRequested
                ? (ScreenCapture.Outcome.Cancelled, (Pixels?)null)
                : await ScreenCapture.SnipAsync(SnipTimeout, _snipping.Token);
        }
        catch (Exception ex)
        {
            // Any exception from the capture is logged and handled like a cancel.
            Log.Write($"Ausschnitt: {ex.GetType().Name} {ex.Message}");
            (outcome, img) = (ScreenCapture.Outcome.Cancelled, null);
        }
        finally
        {
            // Cleared in finally whatever the outcome, so the next call starts a fresh selection
            // instead of cancelling a dead one.
            _snipping.Dispose();
            _snipping = null;
            UpdateUi();
        }

        switch (outcome)
        {
            case ScreenCapture.Outcome.Ok:
                if (wasVisible)
                    ShowWindow();
                // The window is shown before recognition so the result is visible; RunOcr wipes
                // the image afterwards.
                await RunOcr(img!);
                // Not awaited: the check for saved files runs on its own a few seconds later.
                CheckSavedSnips(saveCheckSince);
                break;
            case ScreenCapture.Outcome.NoSnipTool:
                // Shown even if the window was hidden before, since the warning offers the
                // clipboard-image route as an alternative.
                ShowWindow();
                OcrFailed(Lang.T("Windows-Ausschneiden (Snipping Tool) liess sich nicht starten."));
                ShowWarning(Lang.T("Das Ausschneiden von Windows (Snipping Tool) fehlt oder ist gesperrt. Alternativ mit Win+Shift+S einen Bereich kopieren und dann „Bild aus Zwischenablage erkennen“ wählen."), Lang.T("Bild erkennen"), RecognizeClipboardImage);
                break;
            // Cancelled and Timeout land here; when the app is exiting nothing more is shown.
            default:
                if (_exit)
                    return;
                if (wasVisible)
                    ShowWindow();
                var message = outcome == ScreenCapture.Outcome.Timeout
                    ? Lang.F("Kein Ausschnitt erhalten ({0:0} s) – abgebrochen", SnipTimeout.TotalSeconds)
                    : Lang.T("Texterkennung abgebrochen");
                SetStatus($"{message}.");
                // A toast is used only when the window was hidden before the snip.
                if (!wasVisible)
                    _toast.Flash(message, null, ToastKind.Warn, 2.2);
                break;
        }
    }

    /// <summary>Das in der Zwischenablage liegende Bild (z. B. von Win+Shift+S) lesen und den Text darin erkennen.</summary>
    private async void RecognizeClipboardImage()
    {
        // Does nothing while a snip is open or another action blocks OCR.
        if (_snipping != null || OcrBlocked)
            return;
        if (!ScreenCapture.ClipboardHasImage())
        {
            SetStatus(Lang.T("Zwischenablage enthält kein Bild – mit Win+Shift+S einen Bereich kopieren oder „Vom Bildschirm erkennen“ wählen."));
            _toast.Flash(Lang.T("Zwischenablage enthält kein Bild"), Lang.T("Bereich mit Win+Shift+S kopieren"), ToastKind.Warn, 3);
            return;
        }
        if (ScreenOcr.CreateEngine() == null)
        {
            OcrFailed(ScreenOcr.NoLanguage);
            return;
        }
        // Null means the clipboard claimed to hold an image that could not be read.
        var img = await ScreenCapture.TakeClipboardImageAsync();
        if (img is null)
        {
            OcrFailed(Lang.T("Bild in der Zwischenablage nicht lesbar."));
            return;
        }
        await RunOcr(img);
    }

    /// <summary>
    /// Runs recognition with _ocrBusy set and always wipes the image and clears the flag in
    /// finally. Width and height are kept for the log line, and the log receives only the character
    /// count, never the recognized text.
    /// </summary>
    private async Task RunOcr(Pixels img)
    {
        _ocrBusy = true;
        SetStatus(Lang.T("Erkenne Text …"));
        UpdateUi();
        var width = img.Width;
        var height = img.Height;
        OcrResult result;
        try
        {
            result = await ScreenOcr.RecognizeAsync(img);
        }
        catch (Exception ex)
        {
            // Logs only the exception type and HResult; the message goes into the error text shown
            // to the user.
            Log.Write($"Texterkennung: {ex.GetType().Name} 0x{ex.HResult:X8}");
            result = new OcrResult("", null, null, Lang.F("Texterkennung fehlgeschlagen: {0}", ex.Message));
        }
        finally
        {
            // Bildschirminhalt nicht länger im Speicher halten.
            img.Wipe();
            _ocrBusy = false;
            UpdateUi();
        }
        Log.Write($"Texterkennung: {result.Text?.Length ?? 0} Zeichen aus {width}×{height} px" + (result.Ok ? "" : " (Fehler)"));
        // The app may have started exiting while recognition was awaited.
        if (_exit)
            return;
        if (!result.Ok)
        {
            ShowWindow();
            OcrFailed(result.Error);
            return;
        }
        var text = Normalize(result.Text!);
        // Optional removal of all spaces, applied after trimming.
        if (ChkOcrSpaces.IsChecked == true)
            text = ScreenOcr.RemoveSpaces(text);
        // An empty result after normalizing is reported, and the stored text is left unchanged.
        if (text.Length == 0)
        {
            SetStatus(Lang.T("Kein Text erkannt – Bereich mit gut lesbarer Schrift wählen (ggf. vorher vergrössern)."));
            _toast.Flash(Lang.T("Kein Text erkannt"), Lang.T("Bereich grösser wählen oder vorher heranzoomen"), ToastKind.Warn, 3);
            return;
        }
        // Stops any countdown, stores the text as OCR text, shows the window and reveals the text
        // so it can be checked before use.
        StopCountdown();
        SetSecret(text, fromOcr: true);
        ShowWindow();
        TxtSecret.Revealed = true;
        // Null when the text has no easily confused characters; otherwise the hint is added to
        // status and toast.
        var confusion = ScreenOcr.AmbiguousHint(text);
        var message = Lang.F("{0} Zeichen erkannt – bitte prüfen", text.Length) + (confusion != null ? " (" + confusion + ")." : ".");
        SetStatus(message);
        _toast.Flash(
            Lang.F("Text erkannt: {0} Zeichen", text.Length),
            confusion != null ? Lang.F("Prüfen: {0}", confusion) : Lang.T("Bitte im Fenster prüfen"),
            ToastKind.Ok, 3);
    }

    /// <summary>
    /// The message must not be null. The status shows it in full, while the toast cuts it to 140
    /// characters plus an ellipsis.
    /// </summary>
    private void OcrFailed(string? message)
    {
        SetStatus(message!);
        _toast.Flash(Lang.T("Texterkennung nicht möglich"), message!.Length > 140 ? message[..140] + " …" : message, ToastKind.Error, 5);
    }

    /// <summary>Kurz nach einem Ausschnitt prüfen, ob das Snipping Tool ihn zusätzlich unter Bilder\Screenshots gespeichert hat, und das Löschen anbieten.</summary>
    private async void CheckSavedSnips(DateTime since)
    {
        // Waits 2.5 s, then looks for snip files newer than the moment the snip started and offers
        // to delete them.
        await Task.Delay(2500);
        if (_exit)
            return;
        var files = ScreenCapture.FindSavedSnips(since);
        if (files.Count == 0)
            return;
        Log.Write($"Snipping Tool hat {files.Count} Bild(er) unter Screenshots gespeichert");
        ShowWarning(files.Count == 1
                ? Lang.T("Das Snipping Tool hat den Ausschnitt zusätzlich unter Bilder\\Screenshots gespeichert (1 Datei). Abschalten: Snipping Tool › Einstellungen › „Screenshots automatisch speichern“.")
                : Lang.F("Das Snipping Tool hat den Ausschnitt zusätzlich unter Bilder\\Screenshots gespeichert ({0} Dateien). Abschalten: Snipping Tool › Einstellungen › „Screenshots automatisch speichern“.", files.Count),
            Lang.T("Löschen"), () =>
            {
                // Counts only successful deletions; failures are logged and skipped, so the status
                // shows how many files were really removed.
                var deleted = 0;
                foreach (var file in files)
                    try { File.Delete(file); deleted++; }
                    catch (Exception ex) { Log.Write("Screenshot nicht gelöscht: " + ex.Message); }
                WarnBar.Visibility = Visibility.Collapsed;
                SetStatus(deleted == 1 ? Lang.T("Gespeicherter Ausschnitt gelöscht.") : Lang.F("{0} gespeicherte Ausschnitte gelöscht.", deleted));
            });
    }

    /// <summary>
    /// Den Text in die Zwischenablage legen, ohne dass er im Win+V-Verlauf landet.
    /// <see cref="_copySeq"/> merkt sich die Sequenznummer, damit der Auto-Löschen-Timer oder das Beenden
    /// nicht die Zwischenablage eines anderen Programms leert.
    /// </summary>
    private void CopySecret()
    {
        // Nothing to copy, or typing is running, which must not share the clipboard.
        if (_secret.Length == 0 || _typing != null)
            return;
        // False means the clipboard could not be opened; nothing is recorded and the user is asked
        // to retry.
        if (!SelectionGrabber.SetTextPrivate(_secret))
        {
            SetStatus(Lang.T("Zwischenablage ist belegt – bitte nochmals versuchen."));
            return;
        }
        // Read right after writing, so a later match proves no other program has written since.
        _copySeq = Native.GetClipboardSequenceNumber();
        _copyAt = DateTime.Now;
        // The copy is cleared after the same auto-clear delay as the stored text.
        var clearSeconds = AutoClearSeconds;
        var message = Lang.F("{0} Zeichen kopiert", _secret.Length);
        SetStatus(clearSeconds > 0
            ? Lang.F("{0} – nicht im Win+V-Verlauf, Zwischenablage wird {1} geleert.", message, DurationText(clearSeconds))
            : Lang.F("{0} – nicht im Win+V-Verlauf.", message));
        _toast.Flash(message, clearSeconds > 0 ? Lang.F("Nicht im Win+V-Verlauf · wird {0} geleert", DurationText(clearSeconds)) : Lang.T("Nicht im Win+V-Verlauf"), ToastKind.Ok, 2.2);
    }

    /// <summary>
    /// Clears the clipboard only if its sequence number still equals the one read after the own
    /// copy, then forgets the copy either way.
    /// </summary>
    private void ClearOwnCopy()
    {
        if (_copySeq != 0 && Native.GetClipboardSequenceNumber() == _copySeq)
            SelectionGrabber.ClearClipboard();    // nur die eigene Kopie leeren
        _copySeq = 0;
    }

    /// <summary>Countdown starten – bzw. einen laufenden Countdown oder das Tippen abbrechen.</summary>
    private void ToggleCountdown()
    {
        if (_typing != null)
        {
            _typing.Cancel();
            return;
        }
        if (_countdownTimer.IsEnabled)
        {
            StopCountdown();
            SetStatus(Lang.T("Abgebrochen."));
            _toast.Flash(Lang.T("Countdown abgebrochen"), null, ToastKind.Warn, 2.2);
            return;
        }
        if (_secret.Length == 0)
        {
            SetStatus(Lang.T("Kein Text gespeichert."));
            _toast.Flash(Lang.T("Kein Text gespeichert"), Lang.F("Text markieren und {0} drücken", HotkeyGrabText), ToastKind.Warn, 2.2);
            return;
        }
        // With a value of 3, the ticks show 2, then 1, and the third tick types, so typing starts
        // the chosen number of seconds after the start.
        _countdownTotal = _countdownLeft = CountdownSeconds;
        _countdownTimer.Start();
        ShowCountdown();
    }

    private void ShowCountdown()
    {
        SetStatus(Lang.F("Jetzt ins Zielfenster klicken … {0}", _countdownLeft));
        // The target layout is named only in scancode mode with an explicit layout.
        var at = CmbMode.SelectedIndex == 0 && TargetLayoutName != null
            ? " · " + Lang.F("Ziel-Tastatur: {0}", TargetLayoutName) : "";
        _toast.Countdown(_countdownLeft, _countdownTotal,
            Lang.T("Zielfenster anklicken"),
            Lang.F("Tippe in {0} s{1} · Esc bricht ab", _countdownLeft, at));
        UpdateUi();
    }

    /// <summary>
    /// Stops the timer and refreshes the buttons; the status line is left to the caller.
    /// </summary>
    private void StopCountdown()
    {
        _countdownTimer.Stop();
        UpdateUi();
    }

    private void OnCountdownTick()
    {
        // Escape is checked once per tick, so it aborts only when it is down at a tick.
        if (Native.IsKeyDown(Native.VK_ESCAPE))
        {
            StopCountdown();
            SetStatus(Lang.T("Abgebrochen."));
            _toast.Flash(Lang.T("Countdown abgebrochen"), null, ToastKind.Warn, 2.2);
            return;
        }
        if (--_countdownLeft > 0)
        {
            ShowCountdown();
            return;
        }
        StopCountdown();
        // The target is whatever window is in front when the countdown ends. No window, or one of
        // this app's own windows, aborts without typing.
        var target = Native.GetForegroundWindow();
        if (target == IntPtr.Zero || Native.IsOwnWindow(target))
        {
            SetStatus(Lang.T("Kein Zielfenster aktiv – während des Countdowns ins Zielfenster klicken."));
            _toast.Flash(Lang.T("Kein Zielfenster"), Lang.T("Während des Countdowns ins Zielfenster klicken"), ToastKind.Warn, 3.5);
            return;
        }
        TypeInto(target);
    }

    /// <summary>
    /// The type hotkey is ignored while a grab is running; otherwise it acts like the type button
    /// and can also abort.
    /// </summary>
    private void TypeFromHotkey()
    {
        // Während eine Markierung übernommen wird, nicht gleichzeitig tippen.
        if (_grabbing)
            return;
        KeyboardTyper.MaskAltRelease();   // s. GrabSelection
        ToggleCountdown();
    }

    private async void TypeInto(IntPtr target)
    {
        // The text is taken once here, so clearing or replacing it during the run does not change
        // what is typed.
        var text = _secret;
        // The layout is used only in scancode mode; null stands for the target window's own
        // layout, as the fallback message below says.
        var layout = CmbMode.SelectedIndex == 0 ? LayoutTable.Load(_settings.TargetLayout) : null;
        // An explicit layout that no longer loads stops the run before anything is typed.
        if (layout is null && CmbMode.SelectedIndex == 0 && !string.IsNullOrEmpty(_settings.TargetLayout))
        {
            _toast.Flash(Lang.T("Ziel-Tastatur nicht lesbar"), Lang.T("Nichts getippt – bitte ein anderes Layout wählen"), ToastKind.Error, 4);
            SetStatus(Lang.T("Ziel-Tastatur nicht lesbar – nichts getippt."));
            return;
        }
        var options = new TypeOptions(CmbMode.SelectedIndex == 0, (int)SldDelay.Value, ChkEnter.IsChecked == true, layout);
        var stats = new TypeStats();
        // Set before UpdateUi so the buttons show their abort state during the run.
        _typing = new CancellationTokenSource();
        _toast.HideNow();                 // Anzeige hier fertig, bevor ins Zielfenster getippt wird
        SetStatus(Lang.T("Tippe … (Esc bricht ab)"));
        UpdateUi();
        TypeResult result;
        try
        {
            // The token is copied to a local, so the worker never reads the field that finally
            // sets to null; stats is filled by the worker and read after the await.
            var token = _typing.Token;
            result = await Task.Run(() => KeyboardTyper.Type(text, target, options, token, stats));
        }
        finally
        {
            // Released in finally so a failed run does not leave the window stuck in the typing
            // state.
            _typing.Dispose();
            _typing = null;
        }

        // Maps each result to message, detail and toast kind; any result not listed is reported as
        // blocked input with the administrator hint.
        var (message, detail, kind) = result switch
        {
            TypeResult.Done => (Lang.F("{0} Zeichen eingetippt", text.Length), (string?)null, ToastKind.Ok),
            TypeResult.Cancelled => (Lang.T("Tippen abgebrochen"), (string?)null, ToastKind.Warn),
            TypeResult.FocusChanged => (Lang.T("Abgebrochen – Fenster gewechselt"), Lang.T("Es wurde nur ins ursprüngliche Fenster getippt"), ToastKind.Warn),
            TypeResult.ModifiersHeld => (Lang.T("Abgebrochen – Strg/Alt/Shift/Win noch gedrückt"), (string?)null, ToastKind.Warn),
            _ => (Lang.T("Eingabe blockiert"), Lang.T("Zielfenster läuft als Administrator? Dann TextTyper ebenfalls als Administrator starten"), ToastKind.Error),
        };
        // A complete run that fell back to Unicode characters is reported as a warning with the
        // count.
        if (result == TypeResult.Done && stats.UnicodeFallbacks > 0)
        {
            kind = ToastKind.Warn;
            detail = layout != null
                ? Lang.F("{0} Zeichen gibt es auf „{1}“ nicht – als Unicode gesendet", stats.UnicodeFallbacks, layout.Name)
                : Lang.F("{0} Zeichen gibt es auf dem Layout des Fensters nicht – als Unicode gesendet", stats.UnicodeFallbacks);
        }
        // Toasts with a detail line stay up longer (4 s instead of 2.2 s).
        _toast.Flash(message, detail, kind, detail != null ? 4 : 2.2);
        SetStatus(message + (detail != null ? " – " + detail : "") + ".");
        // Cleared only after a complete run; the null message keeps the typing result in the
        // status line.
        if (result == TypeResult.Done && ChkClearAfter.IsChecked == true)
            ClearSecret(null);
        UpdateUi();
    }

    // ---------- Anzeige ----------

    private void OnTick()
    {
        // Auto-clear waits while typing or a countdown runs. With a delay of 60 s, text set at
        // time t is cleared at the first tick at or after t+60 s, at most 250 ms late.
        var clearSeconds = AutoClearSeconds;
        if (_secret.Length > 0 && clearSeconds > 0 && _typing == null && !_countdownTimer.IsEnabled
            && (DateTime.Now - _setAt).TotalSeconds >= clearSeconds)
            ClearSecret(Lang.T("Automatisch gelöscht."));
        // Die eigene Kopie in der Zwischenablage nach derselben Zeit wieder leeren.
        if (_copySeq != 0 && clearSeconds > 0 && (DateTime.Now - _copyAt).TotalSeconds >= clearSeconds)
        {
            // Read before ClearOwnCopy, which resets _copySeq, so the message appears only when it
            // really was this app's copy that got cleared.
            var stillOurs = Native.GetClipboardSequenceNumber() == _copySeq;
            ClearOwnCopy();
            if (stillOurs)
                SetStatus(Lang.T("Zwischenablage automatisch geleert."));
        }
        // Runs on every tick to keep the remaining time and progress bar current.
        UpdateInfo();
    }

    /// <summary>
    /// Derives every button, label, pill and tray state from the busy flags. The pill's priority is
    /// typing, selecting, recognizing, countdown, no text, then text ready.
    /// </summary>
    private void UpdateUi()
    {
        var hasText = _secret.Length > 0;
        var counting = _countdownTimer.IsEnabled;
        var typingNow = _typing != null;
        var selecting = _snipping != null;
        var recognizing = _ocrBusy;

        LblType.Text = typingNow ? Lang.T("Abbrechen") : counting ? Lang.F("Abbrechen ({0})", _countdownLeft) : Lang.F("Eintippen in {0} s", CountdownSeconds);
        GlyphType.Text = typingNow || counting ? "\uE711" : "\uE765";
        // The type button also stays enabled while typing or counting down, because it then acts
        // as abort.
        BtnType.IsEnabled = hasText || typingNow || counting;
        BtnClear.IsEnabled = hasText;
        // Während des Tippens die Zwischenablage nicht anfassen.
        BtnClip.IsEnabled = !typingNow;
        BtnCopy.IsEnabled = hasText && !typingNow;

        // OCR: während der Bereichsauswahl wird der Knopf zu „Abbrechen“.
        LblOcr.Text = selecting ? Lang.T("Abbrechen") : recognizing ? Lang.T("Erkenne …") : Lang.T("Vom Bildschirm erkennen");
        GlyphOcr.Text = selecting ? "\uE711" : "\uE7A8";
        // The OCR button stays enabled during selection so a click can abort it.
        BtnOcr.IsEnabled = selecting || (!typingNow && !counting && !recognizing);
        BtnOcrMore.IsEnabled = !selecting && !typingNow && !counting && !recognizing;
        UpdateOcrBar();

        StatusPill.Tag = typingNow || selecting || recognizing ? "busy" : counting ? "warn" : !hasText ? "idle" : "ok";
        LblPill.Text = typingNow ? Lang.T("Tippt …") : selecting ? Lang.T("Bereich wählen …") : recognizing ? Lang.T("Erkenne Text …") : counting ? Lang.F("Countdown {0} s", _countdownLeft) : hasText ? Lang.T("Text bereit") : Lang.T("Bereit");
        UpdateLayoutHint();

        // The tray gets the layout, busy state, autostart state and an OCR state (1 while
        // selecting, 2 while recognizing, 0 otherwise).
        _tray?.SetLayout(_settings.TargetLayout);
        _tray?.Update(hasText, typingNow || counting, Autostart.IsEnabled,
            selecting ? 1 : recognizing ? 2 : 0,
            "IT SB TextTyper – " + (typingNow ? Lang.T("tippt") : counting ? Lang.F("tippt in {0} s", _countdownLeft) : hasText ? Lang.F("{0} Zeichen bereit", _secret.Length) : Lang.T("kein Text gespeichert")));
        UpdateInfo();
    }

    /// <summary>Hinweisleiste nach einer Texterkennung: zum Prüfen auffordern und ggf. das Entfernen von Leerzeichen anbieten.</summary>
    private void UpdateOcrBar()
    {
        // Shown only for non-empty OCR text; the space-removal button appears only when the text
        // contains a space.
        var show = _fromOcr && _secret.Length > 0;
        OcrBar.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show)
            return;
        var confusion = ScreenOcr.AmbiguousHint(_secret);
        LblOcrHint.Text = confusion != null
            ? Lang.F("Erkannt – bitte prüfen, leicht verwechselbar: {0}", confusion)
            : Lang.T("Erkannt – bitte prüfen.");
        // Leerzeichen entfernen (z. B. „Aa QhKCp“) nur anbieten, wenn das Ergebnis solche enthält.
        BtnOcrSpaces.Visibility = _secret.Contains(' ') ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Example: a delay of 300 s with 100.4 s passed leaves 199.6 s, rounded up to 200, which is
    /// 120 or more, so it shows (200+59)/60 = 4 min and the bar stands at about 0.665; with 90 s
    /// left it shows "90 s".
    /// </summary>
    private void UpdateInfo()
    {
        LblCount.Text = _secret.Length == 0 ? "" : Lang.F("{0} Zeichen", _secret.Length);
        var clearSeconds = AutoClearSeconds;
        if (_secret.Length == 0)
        {
            LblInfo.Text = Lang.F("Kein Text gespeichert – markieren und {0} drücken oder hier einfügen.", HotkeyGrabText);
            ClearBar.Visibility = Visibility.Collapsed;
            return;
        }
        if (clearSeconds <= 0)
        {
            LblInfo.Text = Lang.T("Nur im Speicher · wird nicht automatisch gelöscht");
            ClearBar.Visibility = Visibility.Collapsed;
            return;
        }
        var left = Math.Max(0, clearSeconds - (DateTime.Now - _setAt).TotalSeconds);
        var seconds = (int)Math.Ceiling(left);
        LblInfo.Text = Lang.F("Nur im Speicher · wird in {0} gelöscht", seconds >= 120 ? $"{(seconds + 59) / 60} min" : $"{seconds} s");
        ClearBar.Value = left / clearSeconds;
        ClearBar.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Only the status line; toasts are shown separately by the callers.
    /// </summary>
    private void SetStatus(string text) => LblStatus.Text = text;

    /// <summary>
    /// There is one warning bar: each call replaces its text and action, and a null action hides
    /// the button.
    /// </summary>
    private void ShowWarning(string text, string? action = null, Action? onAction = null)
    {
        LblWarn.Text = text;
        _warnAction = onAction;
        BtnWarnAction.Content = action;
        BtnWarnAction.Visibility = action != null ? Visibility.Visible : Visibility.Collapsed;
        WarnBar.Visibility = Visibility.Visible;
    }

    // ---------- Tastenkürzel ----------

    private void UnregisterHotkeys()
    {
        // Unregisters every action id; the return values are not checked.
        if (_hwnd == IntPtr.Zero)
            return;
        foreach (var action in Enum.GetValues<HotkeyAction>())
            Native.UnregisterHotKey(_hwnd, (int)action);
    }

    /// <summary>
    /// Unregisters first so this window's own earlier registrations cannot block the new ones.
    /// Combinations that fail are listed in a warning whose button retries, and a full success
    /// hides the warning bar.
    /// </summary>
    private void RegisterHotkeys()
    {
        if (_hwnd == IntPtr.Zero)
            return;
        UnregisterHotkeys();
        var blocked = new List<string>();
        foreach (var (action, hk) in Hotkey.All(_settings))
        {
            if (!Native.RegisterHotKey(_hwnd, (int)action, hk.ModFlags, hk.Vk))
                blocked.Add(hk.ToString());
        }
        if (blocked.Count == 0)
        {
            WarnBar.Visibility = Visibility.Collapsed;
            return;
        }
        Log.Write("Tastenkürzel belegt: " + string.Join(", ", blocked));
        ShowWarning(Lang.F("Tastenkürzel belegt (andere Anwendung): {0}. Knöpfe und Infobereich funktionieren trotzdem – oder unter Einstellungen › Tastenkürzel eine andere Kombination wählen.",
            string.Join(", ", blocked)), Lang.T("Erneut versuchen"), RegisterHotkeys);
    }

    /// <summary>
    /// Rebuilds the key caps in the help card and the whole shortcut grid from scratch on every
    /// call, so it can be called after any change. The row being recorded shows a prompt in the
    /// accent style.
    /// </summary>
    private void FillHotkeys()
    {
        var hotkeys = Hotkey.All(_settings);
        foreach (var (panel, action) in new[]
        {
            (KeysGrab, HotkeyAction.Grab), (KeysType, HotkeyAction.Type), (KeysOcr, HotkeyAction.Ocr),
        })
        {
            panel.Children.Clear();
            var hk = hotkeys[action];
            foreach (var part in hk.Parts())
                panel.Children.Add(new Border { Style = (Style)FindResource("KeyCap"), Child = new TextBlock { Text = part, HorizontalAlignment = System.Windows.HorizontalAlignment.Center } });
        }
        BtnOcr.ToolTip = Lang.F("Bildschirmbereich auswählen und den Text darin erkennen (offline, Windows-Texterkennung) – {0}", hotkeys[HotkeyAction.Ocr]);
        MnuOcrSnip.InputGestureText = hotkeys[HotkeyAction.Ocr].ToString();
        _tray?.SetShortcuts(hotkeys[HotkeyAction.Type].ToString(), hotkeys[HotkeyAction.Ocr].ToString());
        GridHotkeys.Children.Clear();
        GridHotkeys.RowDefinitions.Clear();
        var row = 0;
        foreach (var action in Enum.GetValues<HotkeyAction>())
        {
            GridHotkeys.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var label = new TextBlock { Text = Hotkey.Title(action), Style = (Style)FindResource("OptionLabel") };
            var button = new Button
            {
                Content = _recording == action ? Lang.T("Tasten drücken …") : hotkeys[action].ToString(),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(0, 0, 0, 6),
                ToolTip = Lang.T("Anklicken und die neue Kombination drücken (Esc bricht ab)"),
            };
            if (_recording == action)
                button.Style = (Style)FindResource("AccentButtonStyle");
            var reset = new Button
            {
                Content = Lang.T("Zurücksetzen"),
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(8, 0, 0, 6),
                IsEnabled = hotkeys[action].ToStorage() != Hotkey.Parse(Hotkey.Defaults[action]).ToStorage(),
            };
            // Clicking toggles recording for this row. Starting unregisters all hotkeys so the
            // pressed combination reaches this window instead of firing; stopping registers them
            // again.
            button.Click += (_, _) => { _recording = _recording == action ? null : action; if (_recording != null) UnregisterHotkeys(); else RegisterHotkeys(); FillHotkeys(); };
            reset.Click += (_, _) => SetHotkey(action, Hotkey.Parse(Hotkey.Defaults[action]));
            Grid.SetRow(label, row);
            Grid.SetRow(button, row);
            Grid.SetColumn(button, 1);
            Grid.SetRow(reset, row);
            Grid.SetColumn(reset, 2);
            GridHotkeys.Children.Add(label);
            GridHotkeys.Children.Add(button);
            GridHotkeys.Children.Add(reset);
            row++;
        }
    }

    /// <summary>
    /// Marks every key handled while recording so it does not also act on the focused control.
    /// </summary>
    private void OnRecordKey(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (!_recording.HasValue)
            return;
        var action = _recording.Value;
        e.Handled = true;
        // With Alt down WPF reports Key.System and the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var mods = Keyboard.Modifiers;
        // The Windows key is added from key state.
        if (Keyboard.IsKeyDown(Key.LWin) || Keyboard.IsKeyDown(Key.RWin))
            mods |= System.Windows.Input.ModifierKeys.Windows;
        // Only a bare Escape cancels; Escape with a modifier goes on to the validity check.
        if (key == Key.Escape && mods == System.Windows.Input.ModifierKeys.None)
        {
            _recording = null;
            RegisterHotkeys();
            FillHotkeys();
            SetStatus(Lang.T("Tastenkürzel unverändert."));
            return;
        }
        // Nur Modifier gedrückt – weiter auf die richtige Taste warten
        if (key is Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin
            or Key.ImeProcessed or Key.DeadCharProcessed)
            return;
        var hk = new Hotkey(mods, key);
        // An invalid combination leaves recording on and explains why in the status line.
        if (!hk.IsValid)
        {
            SetStatus(Lang.F("„{0}“ geht nicht – mit Strg, Alt oder Win kombinieren (z. B. Strg+Alt+K).", hk));
            return;
        }
        SetHotkey(action, hk);
    }

    /// <summary>
    /// Ends recording in every case. A combination already used by another action is refused by
    /// comparing storage forms, and hotkeys are registered again without saving.
    /// </summary>
    private void SetHotkey(HotkeyAction action, Hotkey hk)
    {
        _recording = null;
        // Doppelbelegung ablehnen – zwei Aktionen auf derselben Kombination gingen am Zweiten leer aus
        foreach (var (other, otherHk) in Hotkey.All(_settings))
            if (other != action && otherHk.ToStorage() == hk.ToStorage())
            {
                SetStatus(Lang.F("{0} ist schon für „{1}“ eingestellt.", hk, Hotkey.Title(other)));
                RegisterHotkeys();
                FillHotkeys();
                return;
            }
        Hotkey.Save(_settings, action, hk);
        _settings.Save();
        RegisterHotkeys();
        FillHotkeys();
        UpdateInfo();
        // RegisterHotkeys hides the bar on full success, so a visible bar here means registration
        // failed and the success message is skipped.
        if (WarnBar.Visibility != Visibility.Visible)
            SetStatus(Lang.F("Tastenkürzel „{0}“: {1}.", Hotkey.Title(action), hk));
    }

    // ---------- Hinweise ----------

    private void CheckOldTextTyper()
    {
        // Looks for running processes named "TextTyper" and offers to end them.
        var old = Process.GetProcessesByName("TextTyper");
        if (old.Length == 0)
            return;
        Log.Write("Alter TextTyper läuft: " + string.Join(", ", old.Select(p => p.Id)));
        ShowWarning(Lang.T("Die alte TextTyper-Version läuft noch und belegt die Tastenkürzel."),
            Lang.T("Alte Version beenden"), () =>
            {
                // Each process is killed and waited for up to 3 s; failures are logged and the
                // loop continues.
                foreach (var p in Process.GetProcessesByName("TextTyper"))
                    try { p.Kill(); p.WaitForExit(3000); }
                    catch (Exception ex) { Log.Write("Alter TextTyper nicht beendet: " + ex.Message); }
                RegisterHotkeys();
                // Collapsed after RegisterHotkeys means every shortcut could be registered.
                if (WarnBar.Visibility == Visibility.Collapsed)
                    SetStatus(Lang.T("Alte Version beendet – Tastenkürzel sind aktiv."));
            });
    }

    // ---------- Update / Installation ----------

    private async Task CheckUpdateAsync(bool manual = false)
    {
        // A manual check first saves the source field (errors ignored) and disables the button;
        // finally, or the return for an empty source, enables it again. Automatic checks write to
        // the update labels only on success.
        if (!Updater.IsInstalled)
        {
            if (manual)
                LblUpdateState.Text = Lang.T("Updates gibt es für die installierte Fassung (Setup).");
            return;
        }
        if (manual)
        {
            try { Updater.SaveSource(TxtSource.Text); } catch { }
            BtnCheckUpdate.IsEnabled = false;
        }
        var source = Updater.Source;
        if (string.IsNullOrWhiteSpace(source))
        {
            if (manual)
            {
                LblUpdateState.Text = Lang.T("Keine Update-Quelle eingetragen.");
                BtnCheckUpdate.IsEnabled = true;
            }
            return;
        }
        try
        {
            if (manual)
                LblUpdateState.Text = Lang.T("Prüfe …");
            var offer = await Updater.CheckAsync(source!);
            // Only an offer newer than the running version shows the update bar; anything else
            // hides it.
            if (offer != null && Updater.IsNewer(offer.Version, App.Version))
            {
                // The tray toast appears only the first time a given version is found and only
                // while the window is hidden.
                var isNew = _offer?.Version != offer.Version;
                _offer = offer;
                LblUpdate.Text = Lang.F("Version {0} ist verfügbar", offer.Version);
                LblUpdateNotes.Text = string.IsNullOrWhiteSpace(offer.Notes)
                    ? Lang.F("Installiert: {0}", App.Version) : offer.Notes;
                UpdateBar.Visibility = Visibility.Visible;
                LblUpdateState.Text = Lang.F("Version {0} verfügbar.", offer.Version);
                if (isNew && !IsVisible)
                    _toast.Flash(Lang.F("Update auf {0} verfügbar", offer.Version), Lang.T("Fenster öffnen und „Jetzt aktualisieren“ wählen"), ToastKind.Info, 5);
            }
            else
            {
                UpdateBar.Visibility = Visibility.Collapsed;
                LblUpdateState.Text = Lang.F("Aktuell (Version {0}) · geprüft {1:HH:mm}", App.Version, DateTime.Now);
                if (manual)
                    SetStatus(Lang.F("Kein Update – Version {0} ist die neueste.", App.Version));
            }
        }
        catch (Exception ex)
        {
            Log.Write("Update-Prüfung: " + ex.Message);
            if (manual)
                LblUpdateState.Text = Lang.F("Update-Quelle nicht erreichbar: {0}", ex.Message);
        }
        finally
        {
            BtnCheckUpdate.IsEnabled = true;
        }
    }

    /// <summary>
    /// The button stays disabled after the installer starts and is enabled again only on failure,
    /// which is logged and reported.
    /// </summary>
    private async Task InstallUpdateAsync()
    {
        if (_offer == null)
            return;
        BtnUpdate.IsEnabled = false;
        try
        {
            LblUpdateNotes.Text = Lang.T("Lade Setup und prüfe die Prüfsumme …");
            var path = await Updater.FetchAsync(_offer);
            Updater.StartInstaller(path, _offer);
            LblUpdateNotes.Text = Lang.T("Update wird installiert – TextTyper startet gleich neu.");
        }
        catch (Exception ex)
        {
            Log.Write("Update: " + ex);
            ErrorReport.Error(ex, "Update installieren");
            LblUpdateNotes.Text = Lang.F("Update fehlgeschlagen: {0}", ex.Message);
            BtnUpdate.IsEnabled = true;
        }
    }

    // ---------- Fenster ----------

    private void ShowWindow()
    {
        // Vor dem Zeigen die Höhe an den Monitor mit dem Mauszeiger anpassen.
        if (!IsVisible)
            FitHeight(System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position));
        // The height limit is refitted to the monitor under the mouse only when the window was
        // hidden.
        Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        // Position is checked after layout, at Background priority, because the content height is
        // only known then.
        Activate();
        // Nach dem Layout die Position einmal nachprüfen.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(KeepOnScreen));
    }

    /// <summary>
    /// Höchstens so hoch wie der Arbeitsbereich des Monitors, damit das Fenster nicht über den Rand hinauswächst.
    /// </summary>
    private void FitHeight(System.Windows.Forms.Screen screen)
    {
        _screenName = screen.DeviceName;
        // Converts the work area height to device-independent units. For example, 1040 px at 125 %
        // scaling gives 832, minus 16 gives 816; the result never goes below 240.
        MaxHeight = Math.Max(240, screen.WorkingArea.Height / VisualTreeHelper.GetDpi(this).DpiScaleY - 16);
    }

    /// <summary>
    /// Fenster ganz auf den Bildschirm holen – nicht, solange eine Maustaste gedrückt ist (Ziehen oder
    /// Größe ändern), damit die Prüfung nicht in laufende Anpassungen eingreift.
    /// </summary>
    private void KeepOnScreen()
    {
        // Refits the height, then clamps the position in physical pixels. Example: work area
        // 0–1920 and a window 500 wide at left 1700 gives a limit of 1420, so it moves to 1420; a
        // window wider than the area stays at the area's left edge.
        if (_hwnd == IntPtr.Zero || !IsVisible || WindowState != WindowState.Normal)
            return;
        var screen = System.Windows.Forms.Screen.FromHandle(_hwnd);
        FitHeight(screen);
        if (System.Windows.Forms.Control.MouseButtons != System.Windows.Forms.MouseButtons.None
            || !Native.GetWindowRect(_hwnd, out var rect))
            return;
        var area = screen.WorkingArea;
        var left = Math.Clamp(rect.Left, area.Left, Math.Max(area.Left, area.Right - (rect.Right - rect.Left)));
        var top = Math.Clamp(rect.Top, area.Top, Math.Max(area.Top, area.Bottom - (rect.Bottom - rect.Top)));
        if (left != rect.Left || top != rect.Top)
            Native.SetWindowPos(_hwnd, IntPtr.Zero, left, top, 0, 0, Native.SWP_NOSIZE | Native.SWP_NOZORDER | Native.SWP_NOACTIVATE);
    }

    /// <summary>Beim Verschieben auf einen anderen Monitor: dessen Höhen-Grenze gilt gleich.</summary>
    private void OnMoved()
    {
        // Refits the height only when the window crosses to another monitor.
        if (_hwnd == IntPtr.Zero || !IsVisible)
            return;
        var screen = System.Windows.Forms.Screen.FromHandle(_hwnd);
        if (screen.DeviceName != _screenName)
            FitHeight(screen);
    }

    /// <summary>
    /// Cancels running typing or selection, then closes; _exit makes OnClosing do the real
    /// shutdown.
    /// </summary>
    internal void ExitApp()
    {
        _exit = true;
        _typing?.Cancel();
        _snipping?.Cancel();
        Close();
    }

    /// <summary>
    /// Handles only the global hotkeys and WM_SHOWME; other messages pass through unhandled.
    /// </summary>
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == 0x0312)   // WM_HOTKEY
        {
            if ((int)wParam == HotkeyGrab) GrabSelection();
            else if ((int)wParam == HotkeyType) TypeFromHotkey();
            else if ((int)wParam == HotkeyOcr) RecognizeScreen();
            handled = true;
        }
        else if (msg == Native.WM_SHOWME)
        {
            ShowWindow();
            handled = true;
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Without _exit, closing only hides the window and shows the tray hint once ever.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (!_exit)
        {
            e.Cancel = true;
            Hide();
            if (!_settings.TrayHintShown)
            {
                _settings.TrayHintShown = true;
                _settings.Save();
                _toast.Flash(Lang.T("TextTyper läuft im Infobereich weiter"), Lang.T("Beenden über das Symbol unten rechts (Rechtsklick)"), ToastKind.Info, 4);
            }
            return;
        }
        // On a real exit: wipe the text and box, stop all timers, release the hotkeys, clear the
        // own clipboard copy, then remove the tray icon and toast before shutting down.
        _secret = "";
        TxtSecret.Clear();          // Eingabefeld leeren
        _tick.Stop();
        _countdownTimer.Stop();
        _updateTimer.Stop();
        UnregisterHotkeys();
        if (!_testOnly)
            ClearOwnCopy();         // Geheimnis nicht hinter TextTyper zurücklassen
        _tray?.Dispose();
        _toast.Close();
        if (_testOnly)
            return;
        Log.Write("Beendet");
        Application.Current.Shutdown();
    }

    // ---------- Probelauf ----------

    /// <summary>Beispielansicht – es wird nichts getippt.</summary>
    internal void Demo(string secret, bool counting, bool updateBar)
    {
        // Builds a sample view without typing. SetTargetLayout below also saves the settings,
        // including the expanded state set here.
        _settings.SettingsExpanded = ExpSettings.IsExpanded = true;
        UpdatePanel.Visibility = Visibility.Visible;
        SetSecret(secret);
        SetTargetLayout(secret.Length > 0 ? "00000409" : "");   // 00000409 = US
        UpdateUi();
        // Only the labels imitate a countdown; no timer runs.
        if (counting)
        {
            StatusPill.Tag = "warn";
            LblPill.Text = Lang.F("Countdown {0} s", 3);
            LblType.Text = Lang.F("Abbrechen ({0})", 3);
            GlyphType.Text = "\uE711";
        }
        if (updateBar)
        {
            LblUpdate.Text = Lang.F("Version {0} ist verfügbar", "2.1.0");
            LblUpdateNotes.Text = Lang.T("Neu: Beispiel-Hinweis aus version.json");
            UpdateBar.Visibility = Visibility.Visible;
        }
        SetStatus(secret.Length > 0 ? Lang.F("{0} Zeichen übernommen.", secret.Length) : Lang.T("Bereit."));
    }

    /// <summary>Beispielansicht nach einer Texterkennung: Ergebnis mit Prüfhinweis.</summary>
    internal void DemoOcr(string text)
    {
        // Shows a sample OCR result with its check hint and automatic layout; SetTargetLayout also
        // saves the settings.
        _settings.SettingsExpanded = ExpSettings.IsExpanded = true;
        UpdatePanel.Visibility = Visibility.Visible;
        UpdateBar.Visibility = Visibility.Collapsed;
        SetTargetLayout("");
        SetSecret(text, fromOcr: true);
        TxtSecret.Revealed = true;
        var confusion = ScreenOcr.AmbiguousHint(text);
        SetStatus(Lang.F("{0} Zeichen erkannt – bitte prüfen", text.Length) + (confusion != null ? " (" + confusion + ")." : "."));
    }

    /// <summary>Beispielansicht der Einstellungen mit laufender Aufnahme eines Tastenkürzels.</summary>
    internal void DemoSettings()
    {
        // Hides all cards but the settings and changes the grab shortcut in the settings object
        // without saving or registering it; the recording row is shown without unregistering any
        // hotkeys.
        _settings.SettingsExpanded = ExpSettings.IsExpanded = true;
        UpdateBar.Visibility = WarnBar.Visibility = Visibility.Collapsed;
        CardText.Visibility = CardHelp.Visibility = Visibility.Collapsed;   // nur die Einstellungen zeigen
        Hotkey.Save(_settings, HotkeyAction.Grab, Hotkey.Parse("Ctrl+Alt+K"));
        _recording = HotkeyAction.Ocr;
        FillHotkeys();
        SetStatus(Lang.F("Tastenkürzel „{0}“: {1}.", Hotkey.Title(HotkeyAction.Grab), Hotkey.Parse("Ctrl+Alt+K")));
    }

    /// <summary>
    /// Gives outside code direct access to the toast window.
    /// </summary>
    internal Toast ToastWindow => _toast;

    /// <summary>
    /// Closes through the real exit path but keeps the clipboard and does not shut the application
    /// down.
    /// </summary>
    internal void ExitAppForTest()
    {
        _testOnly = _exit = true;
        Close();
    }
}
