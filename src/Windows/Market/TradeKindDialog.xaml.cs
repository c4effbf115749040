using Quavilia.Libs;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Quavilia.Windows.Market
{
    /// <summary>
    /// Picks the kind of trade to open with a partner:
    ///   • Live   — real-time session, requires the partner to be online (shows
    ///              their live online state so the choice is informed)
    ///   • Propose — deferred offer for the partner
    /// </summary>
    public partial class TradeKindDialog : Window
    {
        /// <summary>
        /// Cancel stays first so the default value of Choice means cancel, which is also what
        /// Result holds before any button is pressed.
        /// </summary>
        public enum Choice { Cancel, Live, Propose }

        public Choice Result { get; private set; }

        /// <param name="partnerDisplay">partner's character name, for the sub-line (may be empty)</param>
        /// <param name="partnerOnline">whether the partner is currently online — decides
        ///   whether "Live" is enabled and which hint the dialog leads with</param>
        public TradeKindDialog(string partnerDisplay, bool partnerOnline)
        {
            InitializeComponent();
            // A null or empty name leaves the sub-line blank instead of showing a bare "with".
            TBPartner.Text = string.IsNullOrEmpty(partnerDisplay) ? "" : "with " + partnerDisplay;

            // Availability banner (green = online, amber = offline).
            if (partnerOnline)
            {
                LiveHintPill.Background = Res("GreenSoft");
                LiveHintPill.BorderBrush = Res("Green55");
                LiveHintDot.Fill = Res("GreenBright");
                TBLiveHint.Foreground = Res("GreenBright");
                // The name is upper-cased along with the suffix. With no name, the pill reads just
                // ONLINE.
                TBLiveHint.Text = string.IsNullOrEmpty(partnerDisplay) ? "ONLINE" : (partnerDisplay + " IS ONLINE").ToUpperInvariant();
            }
            else
            {
                LiveHintPill.Background = Res("AmberSoft");
                LiveHintPill.BorderBrush = Res("Amber55");
                LiveHintDot.Fill = Res("AmberBright");
                TBLiveHint.Foreground = Res("AmberBright");
                TBLiveHint.Text = "OFFLINE · LIVE UNAVAILABLE";
                // A live session needs the partner on the other end — disable it so
                // you can't open one that just sits there.
                BtnLive.IsEnabled = false;
                TBLiveCta.Foreground = Res("TextFaint");
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            VisualTreeUtil.TitleBarDrag(this, e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Escape records Cancel but leaves DialogResult unset, so callers should read Result
            // rather than rely on the dialog's return value alone.
            if (e.Key == Key.Escape) { Result = Choice.Cancel; Close(); }
            base.OnKeyDown(e);
        }

        private void BtnLive_Click(object sender, RoutedEventArgs e)
        {
            Result = Choice.Live;
            DialogResult = true;
            Close();
        }

        private void BtnPropose_Click(object sender, RoutedEventArgs e)
        {
            Result = Choice.Propose;
            DialogResult = true;
            Close();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Result = Choice.Cancel;
            DialogResult = false;
            Close();
        }

        private Brush Res(string key)
        {
            // Looks only in application-level resources and casts to Brush. A missing key or a
            // non-brush resource throws.
            return (Brush)Application.Current.FindResource(key);
        }
    }
}
