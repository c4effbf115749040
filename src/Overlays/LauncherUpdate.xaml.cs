/*
 * Drives a launcher self-update card through three string states, idle, updating and failed, and
 * ApplyState maps each state to header text, icons, callouts and buttons. Show resets the card to
 * idle, tags the header pill by how far the online version is from the installed one, and fades
 * the card in. Clicking update fetches launcher info, downloads either a bundle or a single
 * launcher with progress fed into the bar, and routes any failure to ShowFailed.
 * ApplyDismissPolicy runs after ApplyState because ApplyState makes the close button visible in
 * idle and failed, and only the admin check hides it again. Two storyboard fields hold the looping
 * arrow pulses so they can be stopped or replaced.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Quavilia.Libs;
using static Quavilia.Libs.Newton;

// Pairs with LauncherUpdate.xaml.
namespace Quavilia.Overlays
{
    public partial class LauncherUpdate
    {
        /// <summary>
        /// Holds the hint text the XAML shows at load, read in the constructor, so a failure that
        /// is not about files can put it back after FileFailHint has replaced it.
        /// </summary>
        private readonly string _networkFailHint;
        private const string FileFailHint = "Close any other open launchers and try again. Still stuck? Ask in #launcher-help.";
        private bool _mayDismiss;   // admins only
        /// <summary>
        /// One of "idle", "updating" or "failed"; ApplyState treats any other value as idle, and
        /// ApplyDismissPolicy checks it so it leaves the buttons alone mid-update.
        /// </summary>
        private string _state = "idle";

        public LauncherUpdate()
        {
            InitializeComponent();
            // Must follow InitializeComponent, since TBFailHint exists only once the XAML is
            // loaded.
            _networkFailHint = TBFailHint.Text;
        }

        internal void Show(string currentVersion, string onlineVersion)
        {
            // Each call starts over at idle, even after an earlier failure.
            _state = "idle";
            TBVersionInstalled.Text = currentVersion ?? "—";
            TBVersionAvailable.Text = onlineVersion ?? "—";
            // Runs before ApplyState because the idle case leaves the header pill untouched, so
            // the release-kind pill set here is the one that stays shown.
            ApplyReleaseKindPill(currentVersion, onlineVersion);
            ApplyState();
            ApplyDismissPolicy();
            Visibility = Visibility.Visible;
            // Raised above sibling elements so the card covers the rest of the window.
            Panel.SetZIndex(this, 1000);
            // Starts transparent so the 500 ms fade-in begins from nothing; this overrides the
            // Opacity of 1 that Hide leaves behind.
            Opacity = 0;
            AnimHandler.FadeIn(this, 500);
        }

        // Only admins may dismiss the card; while updating the affordances are left as they are.
        internal void ApplyDismissPolicy()
        {
            bool admin = Session.Current.IsAdmin;
            _mayDismiss = admin;

            // During an update ApplyState has already collapsed the close button, and returning
            // here keeps it collapsed for admins too.
            if (_state == "updating") return;

            BtnHeaderClose.Visibility = admin ? Visibility.Visible : Visibility.Collapsed;
            // The mandatory notice is the inverse of the close button: non-admins see it, admins
            // don't.
            TBMandatory.Visibility = admin ? Visibility.Collapsed : Visibility.Visible;
        }

        // fileProblem: the failure concerns local files, so the hint asks to close other launchers
        // instead of pointing at the network.
        internal void ShowFailed(string message = null, bool fileProblem = false)
        {
            // With no message, the report carries whatever headline is currently shown.
            ApiHandler.ReportLaunchIssue("selfupdate", message ?? TBFailHeadline.Text);
            _state = "failed";
            // A null or empty message keeps the previous headline text.
            if (!string.IsNullOrEmpty(message)) TBFailHeadline.Text = message;
            TBFailHint.Text = fileProblem ? FileFailHint : _networkFailHint;
            ApplyState();
            // Called after ApplyState, which always shows the close button in the failed state, so
            // the card hides it again for non-admins.
            ApplyDismissPolicy();
        }

        private void Hide()
        {
            var fadeOut = new DoubleAnimation
            {
                Duration = TimeSpan.FromMilliseconds(220),
                From = Opacity,
                To = 0
            };
            // On completion the card is hidden and the animation removed; without clearing it, the
            // held end value 0 would mask the Opacity = 1 reset that follows.
            fadeOut.Completed += (s, e) =>
            {
                Visibility = Visibility.Hidden;
                BeginAnimation(OpacityProperty, null);
                Opacity = 1;
            };
            BeginAnimation(OpacityProperty, fadeOut);
        }

        private async void BtnLUpdate_Click(object sender, RoutedEventArgs e)
        {
            // Switching to updating first collapses the update button, so a second click can't
            // start another download until a failure shows the button again.
            _state = "updating";
            ApplyState();
            UpdateProgress(0);

            try
            {
                var info = await ApiHandler.GetLauncherInfoAsync();
                // Fails early when there is no info or neither download URL is set; a bundle URL
                // alone or a launcher URL alone is enough.
                if (info == null || (string.IsNullOrWhiteSpace(info.BundleUrl) && string.IsNullOrWhiteSpace(info.LauncherUrl)))
                {
                    ShowFailed("Couldn't download the update. Try again.");
                    return;
                }

                // Progress reports go through the dispatcher so UpdateProgress touches the bar on
                // the UI thread.
                var progress = new Progress<int>(pct =>
                    Dispatcher.Invoke(() => UpdateProgress(pct)));

                // The bundle path wins whenever its URL is set and passes its own hash and the
                // version; the single launcher download is used only without a bundle URL.
                if (!string.IsNullOrWhiteSpace(info.BundleUrl))
                    await SelfUpdater.DownloadAndSwapBundleAsync(info.BundleUrl, info.BundleSha256, info.LauncherVersion, progress);
                else
                    await SelfUpdater.DownloadAndSwapAsync(info.LauncherUrl, progress, info.LauncherSha256);
            }
            catch (Exception ex)
            {
                Logger.Error("Launcher self-update failed", ex);
                // Messages from the two self-update exception types are shown as they are, and any
                // other exception gets the generic connection text; only the file exception
                // switches the hint to the close-other-launchers advice.
                ShowFailed(
                    ex is SelfUpdateException || ex is Quavilia.Libs.SelfUpdateFileException
                        ? ex.Message
                        : "Couldn't download the update. Check your connection and try again.",
                    ex is Quavilia.Libs.SelfUpdateFileException);
            }
        }

        private void BtnExitGently_Click(object sender, RoutedEventArgs e)
        {
            // Ends the whole application, not just the card.
            Application.Current.Shutdown();
        }

        private void BtnHeaderClose_Click(object sender, RoutedEventArgs e)
        {
            // Admin status is read again at click time, so a session without admin rights cannot
            // close the card even if the button is showing.
            if (!Session.Current.IsAdmin)
            {
                ApplyDismissPolicy();   // restore the affordance if it somehow got shown
                return;
            }
            Hide();
        }

        private void ApplyState()
        {
            // Each case sets every button and callout visibility, so earlier states leave nothing
            // behind there; the updating case collapses the header pill, which the idle case does
            // not show again.
            switch (_state)
            {
                case "updating":
                    TBHeaderTitle.Text = "Updating launcher…";
                    TBHeaderSub.Text = "Downloading the update. Please don't close the launcher.";
                    PHeaderIcon.Data = (Geometry)FindResource("LuArrowR");
                    // StartArrowPulse stops any earlier storyboard in the same slot first, so
                    // repeated updates don't stack animations.
                    StartArrowPulse(PHeaderIcon);
                    StartArrowPulse(PUpdatingArrow);
                    BHeaderPill.Visibility = Visibility.Collapsed;
                    BUpdatingCallout.Visibility = Visibility.Visible;
                    BFailedCallout.Visibility = Visibility.Collapsed;
                    BtnHeaderClose.Visibility = Visibility.Collapsed;
                    BtnExitGently.Visibility = Visibility.Collapsed;
                    BtnLUpdate.Visibility = Visibility.Collapsed;
                    BtnUpdating.Visibility = Visibility.Visible;
                    break;

                case "failed":
                    TBHeaderTitle.Text = "Update failed";
                    TBHeaderSub.Text = "The update didn't finish. Try again or exit.";
                    PHeaderIcon.Data = (Geometry)FindResource("LuSparkGlyph");
                    StopArrowPulse(PHeaderIcon);
                    StopArrowPulse(PUpdatingArrow);
                    SetHeaderPill("Failed", "red");
                    BUpdatingCallout.Visibility = Visibility.Collapsed;
                    BFailedCallout.Visibility = Visibility.Visible;
                    BtnHeaderClose.Visibility = Visibility.Visible;
                    BtnExitGently.Visibility = Visibility.Visible;
                    BtnLUpdate.Visibility = Visibility.Visible;
                    BtnUpdating.Visibility = Visibility.Collapsed;
                    SetPrimaryLabel("RETRY UPDATE", retryGlyph: true);
                    break;

                default:  // idle — new update available
                    TBHeaderTitle.Text = "New launcher version";
                    TBHeaderSub.Text = "A new launcher version is ready. Update to continue.";
                    PHeaderIcon.Data = (Geometry)FindResource("LuSparkGlyph");
                    StopArrowPulse(PHeaderIcon);
                    StopArrowPulse(PUpdatingArrow);
                    BUpdatingCallout.Visibility = Visibility.Collapsed;
                    BFailedCallout.Visibility = Visibility.Collapsed;
                    BtnHeaderClose.Visibility = Visibility.Visible;
                    BtnExitGently.Visibility = Visibility.Visible;
                    BtnLUpdate.Visibility = Visibility.Visible;
                    BtnUpdating.Visibility = Visibility.Collapsed;
                    SetPrimaryLabel("UPDATE NOW", retryGlyph: false);
                    break;
            }
        }

        private void UpdateProgress(int pct)
        {
            // Clamped to 0–100, so a report of 150 shows 100% and -5 shows 0%.
            pct = Math.Max(0, Math.Min(100, pct));
            TBUpdatingPct.Text = pct + "%";
            TBUpdatingLabel.Text = "UPDATING " + pct + "%";

            // The track is the callout width minus 32; with a 432-wide callout at 25%, the fill is
            // 400 × 0.25 = 100. Before layout ActualWidth is 0, the track is negative, and the
            // fill width is left as it was.
            double track = BUpdatingCallout.ActualWidth - 32;
            if (track > 0)
                ProgressFill.Width = track * (pct / 100.0);

            // move the midpoint stops so the shine travels with the fill
            if (UpdatingGradient != null && UpdatingGradient.GradientStops.Count >= 4)
            {
                // Stops 1 and 2 share one offset, which gives a hard edge at the fill fraction,
                // for example 0.4 at 40%; the count check guards the indexing on gradients with
                // fewer than four stops.
                UpdatingGradient.GradientStops[1].Offset = pct / 100.0;
                UpdatingGradient.GradientStops[2].Offset = pct / 100.0;
            }
        }

        // Hotfix (same minor) → red · Minor release (same major) → steel · Major release → gold
        private void ApplyReleaseKindPill(string current, string online)
        {
            // For example, 1.4.2 to 2.0.0 gives Major release and gold, and 1.4.2 to 1.4.3 gives
            // Hotfix and red.
            string kind = KindFromVersionDiff(current, online);
            string tone = kind == "Major release" ? "gold" : kind == "Minor release" ? "steel" : "red";
            SetHeaderPill(kind.ToUpperInvariant(), tone);
        }

        // Hotfix: same minor · Minor release: same major · Major release: major changed
        private static string KindFromVersionDiff(string current, string online)
        {
            try
            {
                // Parts are compared as strings, so "2" and "02" count as different; null versions
                // each become one empty part, compare equal, and yield Hotfix.
                var a = (current ?? string.Empty).Split('.');
                var b = (online ?? string.Empty).Split('.');
                if (a.Length > 0 && b.Length > 0 && a[0] != b[0]) return "Major release";
                // Reached only with equal first parts; a version with no second part, such as "2"
                // against "2.1", falls through to Hotfix.
                if (a.Length > 1 && b.Length > 1 && a[1] != b[1]) return "Minor release";
                return "Hotfix";
            }
            catch { return "Hotfix"; }
        }

        private void SetHeaderPill(string text, string tone)
        {
            BHeaderPill.Visibility = Visibility.Visible;
            TBHeaderPill.Text = text;

            Brush bg, border, fg;
            // Any tone other than gold or steel gets the red brushes, so the Failed pill and
            // hotfixes look the same.
            switch (tone)
            {
                case "gold":
                    bg = (Brush)FindResource("GoldSoft");
                    border = (Brush)FindResource("Gold55");
                    fg = (Brush)FindResource("GoldBrush");
                    break;

                case "steel":
                    bg = (Brush)FindResource("SteelSoft");
                    border = (Brush)FindResource("Silver55");
                    fg = (Brush)FindResource("SteelBrush");
                    break;

                default: // red
                    bg = (Brush)FindResource("RedSoft");
                    border = (Brush)FindResource("Red55");
                    fg = (Brush)FindResource("RedBrush");
                    break;
            }

            BHeaderPill.Background = bg;
            BHeaderPill.BorderBrush = border;
            TBHeaderPill.Foreground = fg;
        }

        private void SetPrimaryLabel(string label, bool retryGlyph)
        {
            TBPrimaryLabel.Text = label;
            // Retry shows the refresh glyph; otherwise the button shows the same right arrow the
            // header uses while updating.
            PPrimaryIcon.Data = (Geometry)FindResource(retryGlyph ? "LuRefreshGlyph" : "LuArrowR");
        }

        // Arrow nudge: fade and slide in, settle back, then repeat
        private Storyboard _headerPulse;
        private Storyboard _btnPulse;

        private void StartArrowPulse(Path target)
        {
            // Any path other than PHeaderIcon uses the button slot, so at most two pulses are
            // tracked at once.
            var holder = target == PHeaderIcon ? _headerPulse : _btnPulse;
            holder?.Stop();

            // Each child runs 0.6 s forward and 0.6 s back, and the storyboard repeats that 1.2 s
            // cycle forever.
            var sb = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };
            var fade = new DoubleAnimation
            {
                From = 0.55,
                To = 1,
                Duration = TimeSpan.FromSeconds(0.6),
                AutoReverse = true
            };
            Storyboard.SetTarget(fade, target);
            Storyboard.SetTargetProperty(fade, new PropertyPath(OpacityProperty));
            sb.Children.Add(fade);

            var nudge = new DoubleAnimation
            {
                From = -2,
                To = 2,
                Duration = TimeSpan.FromSeconds(0.6),
                AutoReverse = true
            };
            Storyboard.SetTarget(nudge, target);
            // Animates the X of the path's TranslateTransform render transform, moving it between
            // -2 and 2 pixels in step with the fade.
            Storyboard.SetTargetProperty(nudge, new PropertyPath("(UIElement.RenderTransform).(TranslateTransform.X)"));
            sb.Children.Add(nudge);

            sb.Begin();
            // Saved so StopArrowPulse or the next start can stop this storyboard.
            if (target == PHeaderIcon) _headerPulse = sb;
            else _btnPulse = sb;
        }

        private void StopArrowPulse(Path target)
        {
            var holder = target == PHeaderIcon ? _headerPulse : _btnPulse;
            holder?.Stop();
            // Resets opacity and the translate offset so the icon rests fully visible at its
            // original position.
            target.Opacity = 1;
            if (target.RenderTransform is System.Windows.Media.TranslateTransform tt)
                tt.X = 0;
            // Clearing the slot turns a later stop into a no-op through the null check.
            if (target == PHeaderIcon) _headerPulse = null;
            else _btnPulse = null;
        }
    }
}
