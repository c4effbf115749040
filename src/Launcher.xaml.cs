using System.Windows;
using System.Windows.Input;
using Quavilia.Libs;
using Quavilia.Windows;

namespace Quavilia
{
    /// <summary>
    /// The main window, which App.xaml starts. Every other window and overlay reaches it through
    /// Statics.mainWindow, so that is set before anything can call back.
    /// </summary>
    public partial class Launcher : Window
    {
        public Launcher()
        {
            Statics.mainWindow = this;
            InitializeComponent();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        private void BtnMinimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        // Community windows: vote, news (patch notes) and boss alerts.
        private void BtnVote_Click(object sender, RoutedEventArgs e) => new VoteWindow { Owner = this }.ShowDialog();

        private void BtnNews_Click(object sender, RoutedEventArgs e) => new PatchNotesWindow { Owner = this }.ShowDialog();

        private void BtnMarket_Click(object sender, RoutedEventArgs e) => MarketWindow.OpenOrFocus(this);

        /// <summary>Boss alert subscriptions; Settings' "Configure boss alerts" closes itself and lands here.</summary>
        public void OpenBossAlerts() => new BossAlertsWindow { Owner = this }.ShowDialog();
    }
}
