/*
 * Installs class-wide handlers so that every Window, ContextMenu and ToolTip gets its text
 * formatting mode and ClearType hint set when it loads, opens or changes DPI. Each handler funnels
 * into Apply, which picks the mode through ModeFor. Register must run before the windows it should
 * affect are loaded, since a window that has already loaded gets nothing until its DPI changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TextTyper;

/// <summary>Sets the text rendering options of every WPF window and
/// popup to suit the monitor's scale.</summary>
/// <remarks>
/// Two things are set, nothing else is overridden: (1) Display text
/// formatting below 124% scale, Ideal from there up; (2) ClearType
/// enabled.
/// </remarks>
internal static class TextQuality
{
    /// <summary>UI font.</summary>
    public const string Font = "Segoe UI";

    /// <summary>
    /// Class handlers are process-wide and cannot be removed, so a second call adds duplicate
    /// handlers that apply the same settings again.
    /// </summary>
    public static void Register()
    {
        // Every window, as soon as it has loaded.
        EventManager.RegisterClassHandler(typeof(Window),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler((s, _) => Apply((Visual)s)));

        // DPI can change without the window being recreated (window
        // dragged to another monitor), so the decision is made again.
        EventManager.RegisterClassHandler(typeof(Window),
            Window.DpiChangedEvent,
            new DpiChangedEventHandler((s, e) => Apply((Visual)s, e.NewDpi)));

        // ContextMenu / ToolTip live in their own popups; apply the
        // options whenever they open.
        EventManager.RegisterClassHandler(typeof(ContextMenu),
            ContextMenu.OpenedEvent,
            new RoutedEventHandler((s, _) => Apply((Visual)s)));
        EventManager.RegisterClassHandler(typeof(ToolTip),
            ToolTip.OpenedEvent,
            new RoutedEventHandler((s, _) => Apply((Visual)s)));
    }

    /// <summary>Display mode below 124% scale, so glyphs snap to the
    /// pixel grid; Ideal mode at higher scales.</summary>
    public static TextFormattingMode ModeFor(DpiScale dpi) =>
        dpi.DpiScaleX < 1.24 ? TextFormattingMode.Display : TextFormattingMode.Ideal;

    public static void Apply(Visual v, DpiScale? dpi = null)
    {
        if (v is not DependencyObject d) return;
        // When no DPI is passed, the visual's current DPI is read. For example, at 150% scale
        // DpiScaleX is 1.5, which is not below 1.24, so Ideal is chosen; at 100% it is 1.0, so
        // Display.
        TextOptions.SetTextFormattingMode(d,
            ModeFor(dpi ?? VisualTreeHelper.GetDpi(v)));
        RenderOptions.SetClearTypeHint(d, ClearTypeHint.Enabled);
    }
}
