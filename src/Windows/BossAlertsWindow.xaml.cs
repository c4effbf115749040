using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Quavilia.Libs;
using static Quavilia.Libs.Newton;

namespace Quavilia.Windows
{
    /// <summary>
    /// Boss Alerts — subscribe to desktop notifications before boss spawns.
    ///
    /// A small dialog window with a "5·15·30·60 MIN BEFORE" lead chip row and
    /// a per-row countdown clock. Per-row toggles use the selected lead
    /// (changing the lead button sets the default for *new* toggles and
    /// refreshes the rows that are already on).
    /// </summary>
    public partial class BossAlertsWindow : Window
    {
        /// <summary>The lead time chip currently selected. Updated whenever
        /// the user taps a different chip — new toggles use this value.</summary>
        public int LeadMinutes => _lead;
        private int _lead;

        public BossAlertsWindow() : this(15) { }
        /// <summary>Open the window pre-framed to a specific default lead,
        /// snapped to the nearest available chip.</summary>
        public BossAlertsWindow(int leadMinutes)
        {
            // Snaps to the nearest of 5, 15, 30 or 60. On a tie the earlier chip wins because
            // OrderBy is stable, so 10 becomes 5 and 45 becomes 30. This keeps _lead matching one
            // chip.
            _lead = Normalize(leadMinutes);
            InitializeComponent();
            // The fade starts before the awaited load so the card appears at once. The tick starts
            // only after LoadAsync returns, and LoadAsync swallows its own errors, so the timer
            // starts even when loading fails.
            Loaded += async (_, __) =>
            {
                FadeIn();
                ApplyLeadButtons();
                await LoadAsync();
                StartTick();
            };
            // A running DispatcherTimer keeps firing after the window closes unless it is stopped.
            Closed += (_, __) => _tickTimer?.Stop();
        }

        // ── lead chip clamp ─────────────────────────────────────────────────

        private static int Normalize(int m) =>
            new[] { 5, 15, 30, 60 }.OrderBy(o => Math.Abs(o - m)).First();

        // ── fade-in (150ms) ─────────────────────────────────────────────────

        private void FadeIn()
        {
            RootCard.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(150))));
        }

        // ── brushes ─────────────────────────────────────────────────────────

        private static Brush Res(string key) => (Brush)Application.Current.FindResource(key);

        // ── load + merge (catalog × subs) ───────────────────────────────────

        public sealed class BossVM : INotifyPropertyChanged
        {
            public int BossKey { get; set; }
            public string BossName { get; set; }
            public string Where { get; set; }
            /// <summary>Per-slot next-spawn UTC values for this boss. Cached so
            /// the per-second tick reads a list instead of recomputing
            /// from scheduled-time math on every tick.</summary>
            public List<DateTime> SlotNextUtc { get; set; } = new();
            public string Initial => string.IsNullOrEmpty(BossName) ? "?" : BossName.Substring(0, 1).ToUpperInvariant();

            private DateTime _next;
            public DateTime NextSpawnUtc
            {
                get => _next;
                // There is no equality check here, so every RecomputeNext call raises Countdown.
                // The per-second tick relies on this to refresh the text even when the chosen
                // spawn is unchanged.
                set { _next = value; OnChange(nameof(Countdown)); }
            }
            public string Countdown
            {
                get
                {
                    // A default value means the boss has no slots, so no countdown is shown.
                    if (NextSpawnUtc == default) return "";
                    return FormatCountdown(NextSpawnUtc);
                }
            }
            private bool _on;
            public bool AlertsOn
            {
                get => _on;
                set
                {
                    // This guard drops repeat sets, such as the TwoWay binding and the click
                    // handler writing the same value, so the brush properties are not re-raised.
                    if (_on == value) return;
                    _on = value;
                    OnChange(nameof(AlertsOn));
                    OnChange(nameof(CountdownBrush));
                    OnChange(nameof(RowBg));
                    OnChange(nameof(RowStroke));
                    OnChange(nameof(PortraitOverlay));
                }
            }
            public Brush CountdownBrush => AlertsOn ? Res("GoldBrush") : Res("Text3");
            public Brush RowBg => AlertsOn ? Res("White025") : Brushes.Transparent;
            public Brush RowStroke => AlertsOn ? Res("White06") : Res("White04");
            public Brush PortraitOverlay => AlertsOn ? Res("GoldSoft") : Brushes.Transparent;

            public event PropertyChangedEventHandler? PropertyChanged;
            private void OnChange(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

            /// <summary>Picks the soonest future spawn across this boss's
            /// slots and publishes it as NextSpawnUtc.</summary>
            public void RecomputeNext()
            {
                // An empty slot list publishes default, which Countdown renders as blank.
                if (SlotNextUtc.Count == 0) { NextSpawnUtc = default; return; }
                var now = DateTime.UtcNow;
                // Find the soonest future spawn across this boss's slots; if all
                // slots are already in the past, fall back to the soonest
                // absolute value so the countdown doesn't freeze.
                DateTime best = DateTime.MaxValue;
                foreach (var t in SlotNextUtc)
                {
                    if (t > now && t < best) best = t;
                }
                // FormatCountdown then shows "now" for this past value.
                if (best == DateTime.MaxValue) best = SlotNextUtc.Min();
                NextSpawnUtc = best;
            }
        }

        private List<BossVM> _bosses = new();

        private async System.Threading.Tasks.Task LoadAsync()
        {
            try
            {
                // A null result from either call is treated as an empty list.
                var sched = await ApiHandler.GetBossScheduleAsync() ?? new List<BossScheduleRow>();
                var subs  = await ApiHandler.GetBossAlertsAsync()    ?? new List<BossAlertSub>();
                // Only the presence of a key matters for AlertsOn. A duplicate BossCharacterKey
                // makes ToDictionary throw, and the catch below then leaves the list empty.
                var subMap = subs.ToDictionary(s => s.BossCharacterKey, s => s.LeadTimeMinutes);

                // Keep only rows that pass the real-boss heuristic, which knows only loaded names.
                await BossNames.EnsureLoadedAsync();
                sched = sched.Where(r =>
                    BossNames.IsLikelyRealBoss(r.BossCharacterKey))
                    .ToList();

                // Group multi-slot bosses (one boss can have several spawn rows).
                _bosses = sched
                    .GroupBy(r => r.BossCharacterKey)
                    .Select(g =>
                    {
                        var vm = new BossVM
                        {
                            BossKey      = g.Key,
                            BossName     = BossNames.LookupFull(g.Key),
                            // Multi-slot bosses may carry different event names
                            // per slot, so prefer the first non-blank across the
                            // group.
                            Where        = g.Select(r => r.EventName).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? "",
                            SlotNextUtc  = g.Select(r => r.NextSpawnUtc).ToList(),
                            AlertsOn     = subMap.ContainsKey(g.Key),
                        };
                        // This must run before OrderBy, which sorts on NextSpawnUtc. The order is
                        // set once here, and later ticks never re-sort the rows.
                        vm.RecomputeNext();
                        return vm;
                    })
                    .OrderBy(v => v.NextSpawnUtc)
                    .ToList();
                // This is a plain List, so the rows bound here never change. Only each row's own
                // properties notify.
                ICBosses.ItemsSource = _bosses;
                RefreshChrome();
            }
            catch (Exception ex) { Logger.Warn("BossAlerts load failed", ex); }
        }

        private DispatcherTimer? _tickTimer;
        private void StartTick()
        {
            // One second matches the finest unit FormatCountdown prints.
            _tickTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _tickTimer.Tick += (_, __) =>
            {
                // Recompute the soonest-future spawn per boss on each tick — the
                // per-slot values are static, only the rollover boundary moves,
                // so this is a cheap UI-only update (no API call).
                foreach (var v in _bosses) v.RecomputeNext();
            };
            _tickTimer.Start();
        }

        // ── chrome: counter + Mute/Enable-all toggle ────────────────────────

        private void RefreshChrome()
        {
            var armed = _bosses.Count(b => b.AlertsOn);
            TBHeaderSub.Text = $"{armed} of {_bosses.Count} active · desktop notification before spawn";
            // With no bosses this shows ENABLE ALL, so MUTE ALL appears only when at least one
            // boss exists and all are armed.
            BtnToggleAll.Content = (_bosses.Count > 0 && armed == _bosses.Count) ? "MUTE ALL" : "ENABLE ALL";
        }

        // ── per-row toggle (optimistic UI, reverted on failure) ────────────

        private async void Toggle_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.CheckBox cb) return;
            if (cb.Tag is not int bossKey) return;
            var vm = _bosses.FirstOrDefault(b => b.BossKey == bossKey);
            if (vm == null) return;
            // The TwoWay binding has already written the new check state into AlertsOn before
            // Click fires. The row therefore looks switched before the server answers, and want is
            // that new state.
            var want = cb.IsChecked == true;
            // Disabling the box blocks a second click while the request is in flight.
            cb.IsEnabled = false;
            try
            {
                bool ok = want
                    ? await ApiHandler.SubscribeBossAsync(bossKey, _lead)
                    : await ApiHandler.UnsubscribeBossAsync(bossKey);
                if (!ok) vm.AlertsOn = !want;   // revert on server failure
            }
            catch (Exception ex)
            {
                Logger.Warn("Boss toggle failed", ex);
                // A thrown call is reverted the same way as a false result.
                vm.AlertsOn = !want;
            }
            finally { cb.IsEnabled = true; }
            RefreshChrome();
        }

        // ── lead chip tap: re-frame the window AND refresh active subs ──────

        private async void Lead_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.Button b) return;
            if (b.Tag is not string tag) return;
            if (!int.TryParse(tag, out var m)) return;
            // The Tag value is used as-is without Normalize. The XAML tags are exactly 5, 15, 30
            // and 60.
            _lead = m;
            ApplyLeadButtons();
            // Re-subscribe any active boss at the new lead time.
            foreach (var v in _bosses.Where(v => v.AlertsOn).ToList())
            {
                // Calls run one after another. A failure is only logged, and the row stays on at
                // its previous lead.
                try { await ApiHandler.SubscribeBossAsync(v.BossKey, _lead); }
                catch (Exception ex) { Logger.Debug("Re-lead failed: " + ex.Message); }
            }
        }

        private async void BtnToggleAll_Click(object sender, RoutedEventArgs e)
        {
            // The direction is decided once. Any mixed state counts as enable, so only a fully
            // armed list gets muted.
            bool allOn = _bosses.Count > 0 && _bosses.All(b => b.AlertsOn);
            BtnToggleAll.IsEnabled = false;
            try
            {
                // Each boss is tried separately, so one failure does not stop the rest and leaves
                // that row unchanged.
                foreach (var vm in _bosses.ToList())
                {
                    bool ok;
                    try
                    {
                        if (allOn)
                        {
                            // Short-circuiting skips the API call for rows already off.
                            ok = vm.AlertsOn && await ApiHandler.UnsubscribeBossAsync(vm.BossKey);
                            if (ok) vm.AlertsOn = false;
                        }
                        else
                        {
                            // Rows already on are skipped, so their lead is not changed.
                            ok = !vm.AlertsOn && await ApiHandler.SubscribeBossAsync(vm.BossKey, _lead);
                            if (ok) vm.AlertsOn = true;
                        }
                    }
                    catch (Exception ex) { Logger.Debug("Toggle-all step failed: " + ex.Message); }
                }
            }
            finally { BtnToggleAll.IsEnabled = true; }
            RefreshChrome();
        }

        // ── chrome ──────────────────────────────────────────────────────────

        private void ApplyLeadButtons()
        {
            foreach (var (btn, val) in new[]
            {
                (Lead5,  5),  (Lead15, 15),
                (Lead30, 30), (Lead60, 60),
            })
            {
                bool on = val == _lead;
                btn.Background = on ? Res("GoldSoft") : Brushes.Transparent;
                btn.Foreground = on ? Res("GoldBrush") : Res("Text3");
            }
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => VisualTreeUtil.TitleBarDrag(this, e);
        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
        private void BtnDone_Click(object sender, RoutedEventArgs e) => Close();

        protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Escape) { Close(); }
            base.OnKeyDown(e);
        }

        // ── helpers ─────────────────────────────────────────────────────────

        /// <summary>"2d 3h" for ≥1d, "3h 42m" for ≥1h, "42m 1s" for ≥1m, "42s" under a minute, "now" once passed.</summary>
        private static string FormatCountdown(DateTime utcWhen)
        {
            var diff = utcWhen - DateTime.UtcNow;
            if (diff.TotalSeconds <= 0) return "now";
            // Days are truncated and Hours is the 0–23 remainder. For example, 50 hours gives "2d
            // 2h".
            if (diff.TotalHours >= 24) return $"{(int)diff.TotalDays}d {diff.Hours}h";
            if (diff.TotalMinutes >= 60) return $"{diff.Hours}h {diff.Minutes}m";
            // For example, 90 seconds gives "1m 30s".
            if (diff.TotalSeconds >= 60) return $"{diff.Minutes}m {diff.Seconds}s";
            return $"{diff.Seconds}s";
        }
    }
}
