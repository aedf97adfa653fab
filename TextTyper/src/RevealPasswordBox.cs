/*
 * Combines a PasswordBox and a TextBox in one grid cell with a toggle button laid over their right
 * edge, so only one of the two fields shows at a time. Checking the toggle copies the password
 * into the TextBox and shows it. Unchecking it, or hiding the whole control, copies any edits back
 * and empties the TextBox. The _sync flag is set around every copy the code makes, so the change
 * handlers neither echo it back nor raise PasswordChanged for it. The public members read from or
 * focus whichever field is showing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

namespace TextTyper
{
    // Passwortfeld mit 👁-Knopf zum Ein- und Ausblenden des Klartexts.
    internal class RevealPasswordBox : UserControl
    {
        /// <summary>
        /// EyeWidth and EyeInset set both the button's size and margin and the extra right padding
        /// of the inner fields, so text ends before the button.
        /// </summary>
        private const double EyeWidth = 30;
        private const double EyeInset = 3;
        private readonly PasswordBox _pb = new() { VerticalContentAlignment = VerticalAlignment.Center };
        private readonly TextBox _tb = new() { Visibility = Visibility.Collapsed, VerticalContentAlignment = VerticalAlignment.Center };
        private readonly ToggleButton _eye;
        private readonly TextBlock _glyph;
        /// <summary>
        /// True only while code copies text between the fields; the change handlers return early
        /// then.
        /// </summary>
        private bool _sync;
        /// <summary>
        /// Set once the inner padding has been computed. Loaded can fire more than once, and
        /// without this flag each run would widen the already widened padding again.
        /// </summary>
        private bool _padSet;

        internal bool Revealed
        {
            get => _eye.IsChecked == true;
            set => _eye.IsChecked = value;
        }

        // Knopf ohne eigene Kante bei transparentem Grund, Hover nur als leichter Ton.
        // Template einmal geparst, alle Instanzen teilen es.
        private static readonly ControlTemplate EyeTemplate = (ControlTemplate)XamlReader.Parse(
            "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
            "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='ToggleButton'>" +
            "<Border x:Name='Bd' Background='Transparent' CornerRadius='3'>" +
            "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border>" +
            "<ControlTemplate.Triggers>" +
            "<Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Bd' Property='Background' Value='#1F808080'/></Trigger>" +
            "<Trigger Property='IsPressed' Value='True'><Setter TargetName='Bd' Property='Background' Value='#33808080'/></Trigger>" +
            "</ControlTemplate.Triggers></ControlTemplate>");

        public RevealPasswordBox()
        {
            _eye = new ToggleButton
            {
                Width = EyeWidth,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Stretch,
                Margin = new Thickness(0, EyeInset, EyeInset, EyeInset),
                Focusable = false, IsTabStop = false,
                Cursor = System.Windows.Input.Cursors.Arrow,
                ToolTip = Lang.T("Text anzeigen"),
                Template = EyeTemplate
            };
            _glyph = new TextBlock { Text = "\uE890", FontSize = 14, Opacity = 0.75, VerticalAlignment = VerticalAlignment.Center };
            _glyph.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");
            _eye.Content = _glyph;

            var grid = new Grid();
            grid.Children.Add(_pb);
            grid.Children.Add(_tb);
            grid.Children.Add(_eye);
            Content = grid;
            // Tastaturfokus nicht auf den Wrapper; das Innenfeld nimmt ihn an.
            IsTabStop = false;
            // A template holding only a ContentPresenter, so the wrapper adds no chrome of its own
            // around the grid.
            Template = new ControlTemplate(typeof(RevealPasswordBox)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) };

            // Ohne eigens gesetztes Padding das Innenfeld-Padding um den Knopf erweitern.
            Loaded += delegate { if (!_padSet) SetInnerPadding(_pb.Padding); };

            // A password edit raises the wrapper's event only when the edit did not come from a
            // copy between the fields.
            _pb.PasswordChanged += delegate (object s, RoutedEventArgs e) { if (!_sync) PasswordChanged?.Invoke(this, e); };
            _tb.TextChanged += delegate
            {
                if (_eye.IsChecked != true || _sync) return;
                // Typed text is mirrored into the PasswordBox at once, so SecurePassword and a
                // later hide see the current value.
                _sync = true; _pb.Password = _tb.Text; _sync = false;
                PasswordChanged?.Invoke(this, new RoutedEventArgs());
            };
            _eye.Checked += delegate
            {
                // The copy runs under _sync so the TextBox change it causes is not treated as a
                // user edit.
                _sync = true; _tb.Text = _pb.Password; _sync = false;
                _tb.Visibility = Visibility.Visible; _pb.Visibility = Visibility.Collapsed;
                _glyph.Text = "\uED1A";  // durchgestrichenes Auge
                _eye.ToolTip = Lang.T("Text verbergen");
                // The caret goes to the end so typing continues after the revealed text.
                _tb.Focus(); _tb.CaretIndex = _tb.Text.Length;
            };
            _eye.Unchecked += delegate { Hide(); };
            // Beim Verbergen des Controls keinen Klartext in der TextBox belassen.
            IsVisibleChanged += delegate { if (!IsVisible) Hide(); };
        }

        private void SetInnerPadding(Thickness p)
        {
            _padSet = true;
            // The right padding grows by 33 (30 + 3); for example, a right padding of 4 becomes
            // 37.
            var padding = new Thickness(p.Left, p.Top, p.Right + EyeWidth + EyeInset, p.Bottom);
            _pb.Padding = _tb.Padding = padding;
        }

        private void Hide()
        {
            // Copies back only when the TextBox was showing; when it was already collapsed, the
            // PasswordBox keeps its own value.
            if (_tb.Visibility == Visibility.Visible) { _sync = true; _pb.Password = _tb.Text; _sync = false; }
            _sync = true; _tb.Text = string.Empty; _sync = false;
            _tb.Visibility = Visibility.Collapsed; _pb.Visibility = Visibility.Visible;
            _glyph.Text = "\uE890";
            _eye.ToolTip = Lang.T("Text anzeigen");
            // When called from Unchecked, IsChecked is already false and nothing more happens.
            // From other paths, this raises Unchecked, which calls Hide again; that second run
            // finds the TextBox collapsed and only resets what is already reset.
            if (_eye.IsChecked == true) _eye.IsChecked = false;
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // Padding set on the wrapper goes to both inner fields, widened for the button, and
            // marks _padSet so Loaded no longer applies the default.
            if (ReferenceEquals(e.Property, PaddingProperty))
                SetInnerPadding(Padding);
        }

        // Delegiert an das gerade sichtbare Innenfeld.
        public string Password { get => _eye.IsChecked == true ? _tb.Text : _pb.Password; set { _sync = true; _pb.Password = value ?? ""; if (_eye.IsChecked == true) _tb.Text = value ?? ""; _sync = false; } }
        public System.Security.SecureString SecurePassword
        {
            get
            {
                // Sichtbaren Text zuerst ins Passwortfeld übernehmen.
                if (_eye.IsChecked == true) { _sync = true; _pb.Password = _tb.Text; _sync = false; }
                return _pb.SecurePassword;
            }
        }
        /// <summary>
        /// Both fields are emptied under _sync, so Clear raises no PasswordChanged, and Hide then
        /// returns to the masked field.
        /// </summary>
        public void Clear() { _sync = true; _pb.Clear(); _tb.Clear(); _sync = false; Hide(); }
        /// <summary>
        /// Hides UserControl.Focus and sends focus to the visible inner field, because the wrapper
        /// itself is not a tab stop; it applies only through a RevealPasswordBox-typed reference.
        /// </summary>
        public new bool Focus() => _eye.IsChecked == true ? _tb.Focus() : _pb.Focus();
        public event RoutedEventHandler PasswordChanged;
    }
}
