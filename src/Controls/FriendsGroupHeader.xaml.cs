/*
 * Draws a section header for a grouped list. Its label, count, accent brush and open state are
 * dependency properties, and each one's change callback writes the value straight into the named
 * XAML parts LblText, CountText and Chevron. Change callbacks do not fire for default values, so
 * the constructor applies the accent and chevron once by hand. A click bubbles a Toggled routed
 * event only while the header is collapsible. The header never flips IsOpen itself, so whoever
 * handles Toggled must set it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Quavilia.Controls
{
    /// <summary>
    /// Small section header for the grouped friends list. Accent-colored label + count chip +
    /// optional collapse chevron. Clicking the header (Button.Click) raises the bubbling <see cref="ToggledEvent"/>.
    /// </summary>
    public partial class FriendsGroupHeader : UserControl
    {
        // Open chevron (points down).
        private static readonly Geometry ChevronDown  = Geometry.Parse("M6 9l6 6 6-6");
        // Closed chevron (points right).
        private static readonly Geometry ChevronRight = Geometry.Parse("M9 6l6 6-6 6");

        /// <summary>Raised when the user clicks a collapsible header. Sender is this header.</summary>
        public static readonly RoutedEvent ToggledEvent =
            EventManager.RegisterRoutedEvent("Toggled", RoutingStrategy.Bubble,
                typeof(RoutedEventHandler), typeof(FriendsGroupHeader));

        public event RoutedEventHandler Toggled
        {
            // Routes += and -= to the routed-event store, so handlers attached here and handlers
            // attached on ancestors through bubbling share one mechanism.
            add    { AddHandler(ToggledEvent, value); }
            remove { RemoveHandler(ToggledEvent, value); }
        }

        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register(nameof(Label), typeof(string), typeof(FriendsGroupHeader),
                new PropertyMetadata(string.Empty, (d, e) => ((FriendsGroupHeader)d).ApplyLabel()));

        public string Label
        {
            get { return (string)GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        public static readonly DependencyProperty CountProperty =
            DependencyProperty.Register(nameof(Count), typeof(string), typeof(FriendsGroupHeader),
                new PropertyMetadata(string.Empty, (d, e) => ((FriendsGroupHeader)d).ApplyCount()));

        /// <summary>
        /// Count is a string and is shown exactly as given, so the caller formats it, for example
        /// "12" or "3/12".
        /// </summary>
        public string Count
        {
            get { return (string)GetValue(CountProperty); }
            set { SetValue(CountProperty, value); }
        }

        public static readonly DependencyProperty AccentProperty =
            DependencyProperty.Register(nameof(Accent), typeof(Brush), typeof(FriendsGroupHeader),
                new PropertyMetadata(null, (d, e) => ((FriendsGroupHeader)d).ApplyAccent()));

        public Brush Accent
        {
            get { return (Brush)GetValue(AccentProperty); }
            set { SetValue(AccentProperty, value); }
        }

        public static readonly DependencyProperty IsOpenProperty =
            DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(FriendsGroupHeader),
                new PropertyMetadata(true, (d, e) => ((FriendsGroupHeader)d).ApplyOpen()));

        public bool IsOpen
        {
            get { return (bool)GetValue(IsOpenProperty); }
            set { SetValue(IsOpenProperty, value); }
        }

        /// <summary>When false, the chevron always shows open and clicks don't raise <see cref="ToggledEvent"/>.</summary>
        public static readonly DependencyProperty CollapsibleProperty =
            DependencyProperty.Register(nameof(Collapsible), typeof(bool), typeof(FriendsGroupHeader),
                new PropertyMetadata(true, (d, e) => ((FriendsGroupHeader)d).ApplyOpen()));

        public bool Collapsible
        {
            get { return (bool)GetValue(CollapsibleProperty); }
            set { SetValue(CollapsibleProperty, value); }
        }

        public FriendsGroupHeader()
        {
            // Must run first, because every Apply method writes to the named elements that this
            // call creates.
            InitializeComponent();
            ApplyAccent();
            ApplyOpen();
        }

        /// <summary>
        /// Null shows as empty, and the invariant upper-casing keeps results culture-independent,
        /// so "Online" always shows as "ONLINE".
        /// </summary>
        private void ApplyLabel() => LblText.Text = (Label ?? string.Empty).ToUpperInvariant();
        private void ApplyCount() => CountText.Text = Count ?? string.Empty;

        private void ApplyAccent()
        {
            // An explicit Accent wins. Otherwise the TextMuted resource is looked up from this
            // element outward, and TryFindResource gives null when that key is absent, so gray is
            // the last resort.
            Brush brush = Accent
                ?? (Brush)TryFindResource("TextMuted")
                ?? Brushes.Gray;
            Chevron.Stroke   = brush;
            LblText.Foreground  = brush;
        }

        private void ApplyOpen()
            => Chevron.Data = (IsOpen || !Collapsible) ? ChevronDown : ChevronRight;

        private void Root_Click(object sender, RoutedEventArgs e)
        {
            // Non-collapsible group = no toggle; the header's just a section label.
            if (!Collapsible) { return; }
            // The header is set as the source, so an ancestor handling the bubbled event can tell
            // which group was clicked.
            RaiseEvent(new RoutedEventArgs(ToggledEvent, this));
        }
    }
}
