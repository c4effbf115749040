using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace Quavilia.Controls
{
    /// <summary>
    /// Guided-tour overlay for the main window: dims everything but one control, rings it, and
    /// floats a callout beside it. Reusable; the window drives the script.
    /// </summary>
    public sealed class SpotlightOverlay : Grid
    {
        private const double CalloutWidth = 370;
        private const double Gap = 14;
        private const double Edge = 14;
        /// <summary>
        /// Shared by the hole cutout and the ring, so their corners line up.
        /// </summary>
        private const double HoleRadius = 9;

        private static readonly FontFamily Display = new FontFamily(
            new Uri("pack://application:,,,/" + typeof(SpotlightOverlay).Assembly.GetName().Name + ";component/"),
            "./Assets/Fonts/#Marcellus");

        /// <summary>
        /// Built once per process. The hover brush is resolved at that moment and falls back to
        /// white if the resource is absent.
        /// </summary>
        private static readonly ControlTemplate QuietTemplate = BuildQuietTemplate();

        private readonly Path    _dim;
        private readonly Canvas  _canvas;
        private readonly Rectangle _holeBlock;
        private readonly Border  _ring;
        private readonly Border  _pointer;
        private readonly Border  _callout;

        private FrameworkElement _target;
        private double           _inflate;
        private Rect             _lastHole = Rect.Empty;
        private Size             _lastSize;
        private Window           _host;

        public double AnchorTop { get; set; } = 70;

        /// <summary>
        /// Radius the dim's outer rectangle should match, so the overlay sits flush on the window.
        /// Set by the window; leave 0 for a square cut.
        /// </summary>
        public double OuterCornerRadius { get; set; }

        /// <summary>
        /// Host viewport whose scroll position <see cref="AnchorTop"/> refers to. Set this AND
        /// <see cref="ScrollAnchor"/> or the spotlight path does not scroll the host.
        /// </summary>
        public ScrollViewer ScrollHost { get; set; }

        /// <summary>
        /// Element whose top is scrolled to <see cref="AnchorTop"/> within <see cref="ScrollHost"/>.
        /// </summary>
        public FrameworkElement ScrollAnchor { get; set; }

        /// <summary>
        /// Raised when Esc is pressed while the overlay is showing.
        /// </summary>
        public event EventHandler Dismissed;

        public SpotlightOverlay()
        {
            Visibility       = Visibility.Collapsed;
            // Lets Show put keyboard focus here when there is no control to operate.
            Focusable        = true;
            FocusVisualStyle = null;    // keyboard focus is just how keys reach us here

            _dim = new Path
            {
                Fill = new SolidColorBrush(Color.FromArgb(0xC8, 0x03, 0x05, 0x07)),
            };
            // Clicks on the dim are absorbed by the path and only flash the ring.
            _dim.MouseLeftButtonDown += (_, __) => Nudge();
            Children.Add(_dim);

            _canvas = new Canvas();
            Children.Add(_canvas);

            // Shown only for non-clickable steps, where it covers the hole so the control
            // underneath cannot be clicked.
            _holeBlock = new Rectangle
            {
                Fill       = Brushes.Transparent,   // transparent, not null, so the hole still takes hits
                Visibility = Visibility.Collapsed,
            };
            _canvas.Children.Add(_holeBlock);

            // If "Blurple" is missing or not a solid brush, the ring has no border brush and its
            // glow falls back to SlateBlue.
            var accent = Res("Blurple") as SolidColorBrush;
            _ring = new Border
            {
                BorderBrush     = accent,
                BorderThickness = new Thickness(2),
                CornerRadius    = new CornerRadius(HoleRadius),
                IsHitTestVisible = false,
                Effect = new DropShadowEffect
                {
                    Color = accent?.Color ?? Colors.SlateBlue,
                    BlurRadius = 22, ShadowDepth = 0, Opacity = 0.95,
                },
            };
            _canvas.Children.Add(_ring);

            var surface = new SolidColorBrush(Color.FromRgb(0x15, 0x1C, 0x22));
            var border  = new SolidColorBrush(Color.FromArgb(0x99, 0x58, 0x65, 0xF2));

            // Rotating the 14 px square 45° about its centre (7,7) makes a diamond that reads as
            // an arrow.
            _pointer = new Border
            {
                Width = 14, Height = 14,
                Background      = surface,
                BorderBrush     = border,
                BorderThickness = new Thickness(1),
                RenderTransform = new RotateTransform(45, 7, 7),
                IsHitTestVisible = false,
            };
            _canvas.Children.Add(_pointer);

            _callout = new Border
            {
                Width           = CalloutWidth,
                Background      = surface,
                BorderBrush     = border,
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(10),
                Padding         = new Thickness(16, 14, 16, 14),
                Effect = new DropShadowEffect
                {
                    Color = Colors.Black, BlurRadius = 30, ShadowDepth = 6, Opacity = 0.6,
                },
            };
            _canvas.Children.Add(_callout);

            // Window size, DPI changes and the callout growing to fit new copy all land here.
            LayoutUpdated += (_, __) => { if (Visibility == Visibility.Visible) Place(); };
        }

        public bool IsShowing => Visibility == Visibility.Visible;

        /// <param name="targetClickable">
        /// True if the user works the highlighted control. The hole then lets clicks through to it.
        /// </param>
        public void Show(FrameworkElement target, UIElement callout, bool targetClickable, double inflate = 6)
        {
            _target  = target;
            _inflate = inflate;
            _callout.Child = callout;
            _holeBlock.Visibility = targetClickable ? Visibility.Collapsed : Visibility.Visible;
            // Forces Place to rebuild the dim, ring and hole block for the new step, even when its
            // bounds match the previous step's.
            _lastHole = Rect.Empty;

            // Hook and Pulse run only on the hidden-to-visible transition, so stepping between
            // targets never subscribes the key and wheel handlers twice.
            if (Visibility != Visibility.Visible)
            {
                Visibility = Visibility.Visible;
                Hook();
                Pulse();
            }

            // Place may return early while the target or the callout is not yet laid out;
            // LayoutUpdated calls it again.
            Place();

            // Keyboard moves to the control you are meant to operate; when there is none, to us.
            if (!targetClickable || !target.Focus())
                Focus();
        }

        public void Hide()
        {
            if (Visibility != Visibility.Visible)
                return;

            Visibility = Visibility.Collapsed;
            Unhook();
            // Null removes the animation, so opacity returns to its base value.
            _ring.BeginAnimation(OpacityProperty, null);
            _target = null;
            _callout.Child = null;
        }

        /// <summary>
        /// Geometry of the current step, recomputed rather than cached — the window is resizable.
        /// </summary>
        public void Place()
        {
            // A target that is not displayed must not park the spotlight on stale coordinates.
            if (_target == null
                || !IsDisplayed(_target)
                || ActualWidth <= 0 || ActualHeight <= 0)
                return;

            // Scroll the viewport first; the hole is measured once it has settled.
            if (ScrollHost != null && ScrollAnchor != null && IsDisplayed(ScrollAnchor)
                && BoundsOf(ScrollAnchor) is Rect anchorInHost)
            {
                // anchorInHost is in overlay coordinates. With offset 200, anchor top 500 and
                // AnchorTop 70, the target is 200 + 500 - 70 = 630, clamped to [0,
                // ScrollableHeight].
                double target = Math.Max(0, Math.Min(ScrollHost.ScrollableHeight,
                    ScrollHost.VerticalOffset + anchorInHost.Top - AnchorTop));
                // The 1 px tolerance stops sub-pixel differences from scrolling on every pass. A
                // real scroll returns early and the next LayoutUpdated measures the hole.
                if (Math.Abs(target - ScrollHost.VerticalOffset) > 1)
                {
                    ScrollHost.ScrollToVerticalOffset(target);
                    return;   // LayoutUpdated will fire again once the viewport has moved
                }
            }

            if (!(BoundsOf(_target) is Rect hole))
                return;

            // An inflate of 6 turns a 100 × 30 button into a 112 × 42 hole.
            hole.Inflate(_inflate, _inflate);
            var size = new Size(ActualWidth, ActualHeight);

            // Geometry only changes when the target or the window does — rebuild only then.
            if (hole != _lastHole || size != _lastSize)
            {
                _lastHole = hole;
                _lastSize = size;

                // The outer rect minus the hole is the whole dim.
                _dim.Data = new CombinedGeometry(
                    GeometryCombineMode.Exclude,
                    new RectangleGeometry(new Rect(size), OuterCornerRadius, OuterCornerRadius),
                    new RectangleGeometry(hole, HoleRadius, HoleRadius));

                PlaceBox(_ring, hole);
                PlaceBox(_holeBlock, hole);
            }

            // New callout content is not measured on the first pass; the next LayoutUpdated places
            // it.
            if (_callout.ActualHeight <= 0)
                return;

            // Below unless that clips it off-screen and there is room above.
            bool below = hole.Bottom + Gap + _callout.ActualHeight <= size.Height - Edge
                      || hole.Top - Gap - _callout.ActualHeight < Edge;

            // With a 600-high window, a hole from 370 to 400 and a 200-high callout: 400 + 14 +
            // 200 = 614 > 586 and 370 - 14 - 200 = 156 ≥ 14, so it goes above at y = 156.
            double y = below
                ? hole.Bottom + Gap
                : hole.Top - Gap - _callout.ActualHeight;

            // Right-align under the target, clamped inside the window.
            double x = Clamp(hole.Right + 8 - CalloutWidth, Edge, size.Width - Edge - CalloutWidth);

            // The callout's right edge sits 8 px past the hole's. A hole ending at 500 gives x =
            // 500 + 8 - 370 = 138.
            SetPos(_callout, x, y);

            // Arrow tip pokes out of the side facing the target, at its centre (clamped onto the card).
            double tipX = Clamp(hole.Left + hole.Width / 2, x + 20, x + CalloutWidth - 20);
            // The 14 px diamond is centred on tipX and straddles the card edge facing the hole.
            // The 20 px inset keeps it off the card's rounded corners.
            SetPos(_pointer, tipX - 7, below ? y - 7 : y + _callout.ActualHeight - 7);
        }

        private static bool IsDisplayed(FrameworkElement e)
        {
            if (e.ActualWidth <= 0 || e.ActualHeight <= 0)
                return false;

            // Any Hidden or Collapsed ancestor hides the element, even when its own Visibility is
            // Visible.
            for (DependencyObject d = e; d != null; d = VisualTreeHelper.GetParent(d))
                if (d is UIElement u && u.Visibility != Visibility.Visible)
                    return false;

            return true;
        }

        private Rect? BoundsOf(FrameworkElement e)
        {
            try
            {
                // The result is in this overlay's space, which the canvas and the dim path share
                // since both fill the grid from its origin.
                return e.TransformToVisual(this).TransformBounds(new Rect(e.RenderSize));
            }
            catch (InvalidOperationException)
            {
                return null;    // not in the same visual tree
            }
        }

        private static void PlaceBox(FrameworkElement e, Rect r)
        {
            SetPos(e, r.Left, r.Top);
            e.Width  = r.Width;
            e.Height = r.Height;
        }

        private static void SetPos(UIElement e, double x, double y)
        {
            // Writes only on change, so an unchanged position does not invalidate layout and
            // retrigger LayoutUpdated.
            if (Canvas.GetLeft(e) != x) Canvas.SetLeft(e, x);
            if (Canvas.GetTop(e) != y)  Canvas.SetTop(e, y);
        }

        /// <summary>
        /// When hi &lt; lo, lo wins. A 380-wide window gives hi = 380 - 14 - 370 = -4, so the
        /// callout pins at x = 14.
        /// </summary>
        private static double Clamp(double v, double lo, double hi) =>
            hi < lo ? lo : Math.Max(lo, Math.Min(hi, v));

        // ------------------------------------------------------------------ input gating

        private void Hook()
        {
            // Keeps the window that was subscribed, so Unhook detaches from that same window.
            _host = Window.GetWindow(this);
            if (_host != null)
                _host.PreviewKeyDown += Host_PreviewKeyDown;

            if (ScrollHost != null)
                ScrollHost.PreviewMouseWheel += ScrollHost_PreviewMouseWheel;
        }

        private void Unhook()
        {
            if (_host != null)
                _host.PreviewKeyDown -= Host_PreviewKeyDown;
            _host = null;

            if (ScrollHost != null)
                ScrollHost.PreviewMouseWheel -= ScrollHost_PreviewMouseWheel;
        }

        private void Host_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Tab must not move focus to controls under the dim; Esc asks to dismiss.
            if (e.Key == Key.Tab)
                e.Handled = true;
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                // The overlay does not hide itself; the subscriber decides.
                Dismissed?.Invoke(this, EventArgs.Empty);
            }
        }

        private void ScrollHost_PreviewMouseWheel(object sender, MouseWheelEventArgs e) =>
            e.Handled = true;   // the host stays where the current step scrolled it

        // --------------------------------------------------------------- copy + bits

        /// <summary>
        /// Endless opacity pulse on the ring.
        /// </summary>
        private void Pulse()
        {
            // Fades 0.45 → 1.0 over 0.9 s and back, a full cycle every 1.8 s.
            _ring.BeginAnimation(OpacityProperty, new DoubleAnimation(0.45, 1.0, TimeSpan.FromSeconds(0.9))
            {
                AutoReverse    = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
            });
        }

        /// <summary>A stray click on the dim flashes the ring, then the pulse resumes.</summary>
        private void Nudge()
        {
            // 0.14 s each way, repeated three times: about 0.84 s of flashing before Completed
            // fires.
            var back = new DoubleAnimation(0.1, 1.0, TimeSpan.FromSeconds(0.14))
            {
                AutoReverse = true, RepeatBehavior = new RepeatBehavior(3),
            };
            // Pulses only if still showing, so a Hide during the flash is not undone.
            back.Completed += (_, __) => { if (IsShowing) Pulse(); };
            _ring.BeginAnimation(OpacityProperty, back);
        }

        // --------------------------------------------------------------- callout helpers

        private static object Res(string key) => Application.Current?.TryFindResource(key);
        /// <summary>
        /// A missing key or a non-brush resource falls back to white.
        /// </summary>
        private static Brush  Brush(string key) => Res(key) as Brush ?? Brushes.White;

        public static TextBlock Eyebrow(string text) => new TextBlock
        {
            Text = text, Foreground = Brush("GoldBrush"),
            FontSize = 10, FontWeight = FontWeights.Bold,
        };

        public static TextBlock Heading(string text) => new TextBlock
        {
            Text = text, Foreground = Brush("TextMain"), FontFamily = Display,
            FontSize = 17, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 0),
        };

        public static TextBlock Text(string text, string brushKey = "Text2") => new TextBlock
        {
            Text = text, Foreground = Brush(brushKey), FontSize = 11.5,
            LineHeight = 17, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0),
        };

        /// <summary>Instruction line in the accent colour.</summary>
        public static TextBlock Instruction(string text) => new TextBlock
        {
            Text = text, Foreground = Brush("Blurple"), FontSize = 12,
            FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0),
        };

        public static Button Button(string text, string styleKey, RoutedEventHandler click)
        {
            var b = new Button
            {
                Content = text,
                Style   = Res(styleKey) as Style,
                Padding = new Thickness(12, 6, 12, 6),
            };
            b.Click += click;
            return b;
        }

        /// <summary>Text-only callout action; lightens on hover.</summary>
        public static Button QuietLink(string text, RoutedEventHandler click)
        {
            var b = new Button
            {
                Content = text,
                Cursor = Cursors.Hand,
                FontSize = 11.5,
                Foreground = Brush("Text4"),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                FocusVisualStyle = null,
            };
            b.Template = QuietTemplate;
            b.Click += click;
            return b;
        }

        private static ControlTemplate BuildQuietTemplate()
        {
            var t = new ControlTemplate(typeof(Button));
            // A bare ContentPresenter draws no chrome or background, only the content.
            t.VisualTree = new FrameworkElementFactory(typeof(ContentPresenter));
            // One shared template; the trigger reads the host button's hover state.
            var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Control.ForegroundProperty, Brush("Text2")));
            t.Triggers.Add(hover);
            return t;
        }

        public static StackPanel Row(double top, params UIElement[] items)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, top, 0, 0) };
            for (int i = 0; i < items.Length; i++)
            {
                // Items after the first get an 8 px left gap unless they already carry a left
                // margin. The caller's element is modified in place.
                if (i > 0 && items[i] is FrameworkElement f && f.Margin.Left == 0)
                    f.Margin = new Thickness(8, f.Margin.Top, f.Margin.Right, f.Margin.Bottom);
                row.Children.Add(items[i]);
            }
            return row;
        }

        public static FrameworkElement Spinner(double size = 14)
        {
            var rt = new RotateTransform();
            // For size 14 the arc runs from (7,1.5) with radius 5.5 to (1.5,7): a three-quarter
            // circle, open at the top-left.
            var arc = new Path
            {
                Data                  = Geometry.Parse(FormattableString.Invariant($"M {size / 2},1.5 A {size / 2 - 1.5},{size / 2 - 1.5} 0 1 1 1.5,{size / 2}")),
                Width                 = size,
                Height                = size,
                Stretch               = Stretch.None,
                Stroke                = Brush("Blurple"),
                StrokeThickness       = 2,
                StrokeStartLineCap    = PenLineCap.Round,
                StrokeEndLineCap      = PenLineCap.Round,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform       = rt,
                VerticalAlignment     = VerticalAlignment.Center,
            };
            rt.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever });
            return arc;
        }
    }
}
