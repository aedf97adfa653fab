/*
 * Shows one reusable status card window near the bottom-right corner of the working area of the
 * monitor under the mouse cursor. Callers use Flash for a one-off message or Countdown for a
 * numbered tick. Both go through Set, which fills the badge, texts and progress strip, and then
 * Present, which makes the window fully opaque, shows it, positions it and restarts the hide
 * timer. When the timer fires, the window fades out over 220 ms and hides; HideNow hides it at
 * once. Extended window styles are added as soon as the native handle exists.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace TextTyper;

/// <summary>Quiet, non-activating status card pinned above the
/// tray.</summary>
/// <remarks>
/// A topmost, click-through window that never takes focus and is kept
/// out of the taskbar and alt-tab.
/// </remarks>
internal sealed class Toast : Window
{
    /// <summary>
    /// Raw extended-style bits, OR-ed into the window's existing style in the SourceInitialized
    /// handler together with those taken from Native.
    /// </summary>
    private const long WS_EX_TOPMOST = 0x8;
    private const long WS_EX_TRANSPARENT = 0x20;

    /// <summary>
    /// Badge colour for Info and for any kind not matched in Set.
    /// </summary>
    private static readonly Color InfoColor = Color.FromRgb(0x34, 0x56, 0x6b);

    /// <summary>Segoe Fluent Icons first, MDL2 as the pre-Win11
    /// fallback.</summary>
    private static readonly FontFamily IconFont = new(
        "Segoe Fluent Icons, Segoe MDL2 Assets");
    /// <summary>
    /// Round badge on the left; it holds _icon and _big in one cell, and Set keeps exactly one of
    /// them visible.
    /// </summary>
    private readonly Border _badge;
    private readonly TextBlock _big;
    private readonly Image _icon;
    private readonly TextBlock _title, _sub;
    private readonly Border _track;
    private readonly Rectangle _bar;
    private readonly ScaleTransform _barScale;
    private readonly DispatcherTimer _hide;
    private readonly Border _card;

    internal FrameworkElement Card => _card;

    public Toast()
    {
        _badge = new Border
        {
            Width = 40, Height = 40, CornerRadius = new CornerRadius(20),
            Margin = new Thickness(0, 0, 14, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Shows either the countdown number or the kind's glyph; Set switches its font and size to
        // match.
        _big = new TextBlock
        {
            Foreground = Brushes.White, FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Keyboard picture for neutral toasts; the other kinds show a
        // glyph on a coloured badge.
        _icon = new Image { Width = 24, Height = 24 };
        _title = new TextBlock
        {
            Foreground = Brushes.White, FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap, MaxWidth = 330,
        };
        _sub = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)),
            FontSize = 12, TextWrapping = TextWrapping.Wrap,
            MaxWidth = 330, Margin = new Thickness(0, 2, 0, 0),
        };
        _track = new Border
        {
            Height = 3, CornerRadius = new CornerRadius(1.5),
            Background = new SolidColorBrush(
                Color.FromArgb(0x33, 0xff, 0xff, 0xff)),
            Margin = new Thickness(0, 10, 0, 0),
        };
        _bar = new Rectangle
        {
            Height = 3, RadiusX = 1.5, RadiusY = 1.5,
            Fill = new SolidColorBrush(Color.FromRgb(0x7f, 0xa3, 0xbb)),
        };
        // ScaleX between 0 and 1 is the filled share of the strip; with the default origin the bar
        // shrinks toward its left end.
        _barScale = new ScaleTransform(1, 1);
        _bar.RenderTransform = _barScale;
        _track.Child = _bar;

        // Initial interval only; Present overwrites it on every call, and Tick stops the timer
        // before starting the fade.
        _hide = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2200) };
        _hide.Tick += (_, _) => { _hide.Stop(); FadeOut(); };

        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        Focusable = false;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // With a Manual startup location the window opens at these coordinates, outside any
        // monitor, and stays there until PlaceOnScreen moves it, which it skips while Offscreen is
        // set.
        Left = -32000; Top = -32000;
        FontFamily = new FontFamily(TextQuality.Font);
        UseLayoutRounding = true;
        _icon.Source = LoadKeyboard();
        RenderOptions.SetBitmapScalingMode(_icon, BitmapScalingMode.HighQuality);
        // Both children share the single Grid cell and overlap.
        var badgeContent = new Grid();
        badgeContent.Children.Add(_icon);
        badgeContent.Children.Add(_big);
        _badge.Child = badgeContent;
        var texts = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 220,
        };
        texts.Children.Add(_title);
        texts.Children.Add(_sub);
        texts.Children.Add(_track);
        // The last child of a DockPanel fills the remaining space by default, so the texts take
        // everything right of the badge.
        var inner = new DockPanel();
        DockPanel.SetDock(_badge, Dock.Left);
        inner.Children.Add(_badge);
        inner.Children.Add(texts);
        _card = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xff, 0x20, 0x22, 0x21)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x40, 0xff, 0xff, 0xff)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 12, 18, 12),
            Margin = new Thickness(16),
            Child = inner,
        };
        // A copy of the card's background and shape carries the drop shadow beneath the card, so
        // the card itself, with its text, has no effect applied.
        var shadowLayer = new Border
        {
            Background = _card.Background, CornerRadius = _card.CornerRadius,
            Margin = _card.Margin,
            Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 3, Opacity = 0.35 },
        };
        var root = new Grid();
        root.Children.Add(shadowLayer);
        root.Children.Add(_card);
        Content = root;
        // Runs once the native handle exists, the earliest point at which its extended style can
        // be read and changed.
        SourceInitialized += (_, _) =>
        {
            IntPtr h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            long ex = Native.GetWindowLongPtr(h, Native.GWL_EXSTYLE).ToInt64();
            // Click-through, never activated, topmost, and kept out of
            // the taskbar and alt-tab.
            ex |= Native.WS_EX_TOOLWINDOW | Native.WS_EX_NOACTIVATE
                | WS_EX_TRANSPARENT | WS_EX_TOPMOST;
            Native.SetWindowLongPtr(h, Native.GWL_EXSTYLE, new IntPtr(ex));
        };
        // Re-pin above the tray whenever the card changes size.
        SizeChanged += (_, _) => PlaceOnScreen();
    }

    // Loaded from the application's resources; null if unavailable.
    private static BitmapImage? LoadKeyboard()
    {
        // Any exception while creating the image becomes null, leaving the badge as a plain
        // coloured circle for Info.
        try
        {
            return new BitmapImage(
                new Uri("pack://application:,,,/Assets/keyboard.png"));
        }
        catch { return null; }
    }

    /// <summary>
    /// seconds is how long the card stays fully opaque before the fade begins. No number and no
    /// strip are passed, so the badge shows the kind's glyph, or the keyboard picture for Info.
    /// </summary>
    public void Flash(string title, string? sub = null,
        ToastKind kind = ToastKind.Info, double seconds = 2.2)
    {
        Set(title, sub, kind, null, null, null);
        Present(seconds);
    }

    /// <summary>Big number plus a strip that animates from this
    /// tick's share of the total to the next one's.</summary>
    public void Countdown(int left, int total, string title, string sub)
    {
        // total is floored at 1 to avoid dividing by zero. For example, left 3 of total 5 animates
        // the strip from 0.6 to 0.4 over one second; left 0 gives 0 to 0, and values outside 0..1
        // are clamped.
        double n = Math.Max(1, total);
        Set(title, sub, ToastKind.Info, left.ToString(),
            Math.Clamp(left / n, 0, 1),
            Math.Clamp((left - 1) / n, 0, 1));
        // Each call restarts the 1.6 s hide timer, so the card stays up as long as the next tick
        // arrives within that time.
        Present(1.6);
    }

    /// <summary>
    /// Null from means no progress strip; a null big lets the kind decide the badge content.
    /// </summary>
    private void Set(string title, string? sub, ToastKind kind,
        string? big, double? from, double? to)
    {
        _title.Text = title;
        _sub.Text = sub ?? "";
        _sub.Visibility = string.IsNullOrEmpty(sub)
            ? Visibility.Collapsed : Visibility.Visible;
        // Neutral (Info) uses the keyboard icon; coloured badges keep
        // the check / warning / error glyphs.
        var c = kind switch
        {
            ToastKind.Ok => Color.FromRgb(0x3f, 0xa3, 0x4d),
            ToastKind.Warn => Color.FromRgb(0xe0, 0x82, 0x00),
            ToastKind.Error => Color.FromRgb(0xd9, 0x3f, 0x44),
            _ => InfoColor,
        };
        _badge.Background = new SolidColorBrush(c);
        string? glyph = kind switch
        {
            ToastKind.Ok => "\uE73E", ToastKind.Warn => "\uE7BA",
            ToastKind.Error => "\uE711", _ => null,
        };
        // The countdown number wins over the glyph. A number uses the window's own font at size
        // 20, a glyph the icon font at 18.
        _big.Text = big ?? glyph ?? "";
        _big.FontFamily = big != null ? FontFamily : IconFont;
        _big.FontSize = big != null ? 20 : 18;
        _big.Visibility = (big != null || glyph != null)
            ? Visibility.Visible : Visibility.Collapsed;
        // Info without a number leaves _big collapsed, so the keyboard picture shows instead.
        _icon.Visibility = _big.Visibility == Visibility.Visible
            ? Visibility.Collapsed : Visibility.Visible;
        _track.Visibility = from != null ? Visibility.Visible : Visibility.Collapsed;
        // Starting a new ScaleX animation replaces one still running from the previous tick; a
        // null to holds the bar still at from.
        if (from != null)
            _barScale.BeginAnimation(ScaleTransform.ScaleXProperty,
                new DoubleAnimation(from.Value, to ?? from.Value,
                    TimeSpan.FromSeconds(1)));
    }

    private void Present(double seconds)
    {
        // Removing the opacity animation cancels any fade in progress; otherwise the animated
        // value would override the local Opacity set next.
        BeginAnimation(OpacityProperty, null);
        Opacity = 1;
        if (!IsVisible) Show();
        // Forces layout so ActualWidth and ActualHeight reflect the new text before PlaceOnScreen
        // measures them.
        UpdateLayout();
        PlaceOnScreen();
        _hide.Interval = TimeSpan.FromSeconds(seconds);
        // Stopping first makes Start count the full interval again even if the timer was already
        // running.
        _hide.Stop();
        _hide.Start();
    }

    public void HideNow()
    {
        // Hides at once with no fade; the window object is kept, so the next Flash or Countdown
        // shows it again.
        _hide.Stop();
        if (IsVisible) Hide();
    }

    private void FadeOut()
    {
        var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(220));
        // Hiding only near zero opacity leaves the window shown if Present has restored it to 1 in
        // the meantime.
        fade.Completed += (_, _) => { if (Opacity < 0.01) Hide(); };
        BeginAnimation(OpacityProperty, fade);
    }

    /// <summary>
    /// Converts the card's size to physical pixels, because Screen and SetWindowPos work in pixels
    /// while ActualWidth is in device-independent units.
    /// </summary>
    private void PlaceOnScreen()
    {
        IntPtr h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // Returns early before the handle exists or while the window is hidden; the SizeChanged
        // handler can call this at those times.
        if (h == IntPtr.Zero || !IsVisible || Offscreen) return;
        var wa = System.Windows.Forms.Screen
            .FromPoint(System.Windows.Forms.Cursor.Position).WorkingArea;
        var src = PresentationSource.FromVisual(this);
        // M11 and M22 are the horizontal and vertical device scale factors; without a presentation
        // source, 1.0 is assumed.
        double scaleX = src?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
        double scaleY = src?.CompositionTarget?.TransformToDevice.M22 ?? 1.0;
        // At 150% a 300 × 100 card becomes 450 × 150 pixels, and the 8-unit gap below becomes 12
        // pixels.
        int w = (int)Math.Ceiling(ActualWidth * scaleX), ht = (int)Math.Ceiling(ActualHeight * scaleY);
        // SWP_NOSIZE keeps the size WPF chose through SizeToContent, so the zero width and height
        // are ignored. HWND_TOPMOST reasserts topmost order on every placement, and SWP_NOACTIVATE
        // leaves focus where it was.
        Native.SetWindowPos(h, Native.HWND_TOPMOST,
            wa.Right - w - (int)(8 * scaleX), wa.Bottom - ht - (int)(8 * scaleY), 0, 0,
            Native.SWP_NOACTIVATE | Native.SWP_NOSIZE
            | Native.SWP_SHOWWINDOW);
    }

    /// <summary>While set, the toast is not positioned on screen.</summary>
    internal static bool Offscreen;
}
