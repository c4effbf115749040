/*
 * A modal dialog for choosing how many parallel download workers to use, from 1 to 20. It opens on
 * the saved setting, or on the recommended value if none is saved, and marks the recommended
 * position on the slider. It restyles the use-recommended button to show whether the current value
 * matches. OK saves the rounded value and the prompt choice and closes with a true result. Cancel
 * or the close button returns false without saving.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Quavilia.Libs;

namespace Quavilia
{
    public partial class WorkerChooser : Window
    {
        readonly int _recommended;

        public int SelectedWorkers { get; private set; }
        public bool SuppressPrompt { get; private set; }

        bool _ready;

        public WorkerChooser()
        {
            InitializeComponent();
            // Set before the slider gets its value. RefreshFromValue ignores calls while this flag
            // is false.
            _ready = true;
            // Clamped to the range 1–20, so 32 becomes 20 and 0 becomes 1. If the recommendation
            // throws, 6 is used.
            try { _recommended = Math.Max(1, Math.Min(20, Downloader.RecommendParallelism())); }
            catch { _recommended = 6; }

            var s = SettingsManager.Current;
            // A saved value of 0 or less counts as unset, and the recommendation is used instead.
            int initial = Math.Max(1, Math.Min(20, s.DownloadParallelism > 0 ? s.DownloadParallelism : _recommended));
            SWorkers.Value = initial;
            // The checkbox shows the inverse of ShowWorkerPrompt, and OK saves it inverted again.
            ChkDontShow.IsChecked = !s.ShowWorkerPrompt;

            RunRecValue.Text = _recommended.ToString();
            TBRecTick.Text = $"recommended · {_recommended}";

            SizeChanged += (_, _) => RepositionRecMarker();
            Loaded += (_, _) => { RepositionRecMarker(); RefreshFromValue(); };
            RefreshFromValue();
        }

        private void Titlebar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => VisualTreeUtil.TitleBarDrag(this, e);

        private void BtnClose_Click(object sender, RoutedEventArgs e) => BtnCancel_Click(sender, e);

        private void BtnUseRecommended_Click(object sender, RoutedEventArgs e)
        {
            SWorkers.Value = _recommended;
        }

        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            // The slider holds a double, so it is rounded and then clamped: 7.6 saves as 8.
            SelectedWorkers = (int)Math.Max(1, Math.Min(20, Math.Round(SWorkers.Value)));
            SuppressPrompt = ChkDontShow.IsChecked == true;

            SettingsManager.Current.DownloadParallelism = SelectedWorkers;
            SettingsManager.Current.ShowWorkerPrompt = !SuppressPrompt;
            SettingsManager.Save();

            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void SWorkers_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            RefreshFromValue();
        }

        private void DontShowRow_Click(object sender, MouseButtonEventArgs e)
        {
            // A click on the checkbox itself already toggles it, and toggling again here would
            // undo that click.
            if (e.OriginalSource is FrameworkElement src && IsDescendantOf(src, ChkDontShow)) return;
            ChkDontShow.IsChecked = !(ChkDontShow.IsChecked ?? false);
        }

        void RefreshFromValue()
        {
            if (!_ready) return;

            int value = (int)Math.Max(1, Math.Min(20, Math.Round(SWorkers.Value)));
            TBValue.Text = value.ToString();
            BtnOK.Content = $"OK · use {value}";
            TBRecTick.Foreground = value == _recommended
                ? (Brush)FindResource("GreenBright")
                : (Brush)FindResource("TextFaint");

            if (value == _recommended)
            {
                BtnUseRecommended.Style = (Style)FindResource("MiniUseBtnSecondary");
                TBUseLabel.Text = "Using";
                UseSparkIcon.Visibility = Visibility.Collapsed;
                UseCheckIcon.Visibility = Visibility.Visible;
            }
            else
            {
                BtnUseRecommended.Style = (Style)FindResource("MiniUseBtnPrimary");
                TBUseLabel.Text = "Use";
                UseSparkIcon.Visibility = Visibility.Visible;
                UseCheckIcon.Visibility = Visibility.Collapsed;
            }
        }

        void RepositionRecMarker()
        {
            if (SWorkers == null || RecMarker == null) return;
            double width = SWorkers.ActualWidth;
            // ActualWidth is 0 before layout, which is why the method runs again on Loaded and
            // SizeChanged.
            if (width <= 0) return;

            // If Minimum is 1, Maximum is 20 and the recommended value is 6, the ratio is 5/19 ≈
            // 0.26. On a 190-pixel slider the marker's left margin is then 50 − 0.5 = 49.5 pixels.
            double ratio = (_recommended - SWorkers.Minimum) / (SWorkers.Maximum - SWorkers.Minimum);
            if (ratio < 0) ratio = 0; else if (ratio > 1) ratio = 1;

            RecMarker.Margin = new Thickness(ratio * width - 0.5, 0, 0, 0);
        }

        static bool IsDescendantOf(DependencyObject node, DependencyObject ancestor) =>
            VisualTreeUtil.IsDescendantOf(node, ancestor);
    }
}
