using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Quavilia.Libs;
using Quavilia.Windows;

namespace Quavilia.Controls
{
    public partial class UserTab : UserControl
    {
        // Distinguishes "click the pill again to close" from "the popup already self-closed on
        // the blur from that same click" — without it those two toggle the popup closed→open in
        // the same spot. Only ever written by the Closed handler.
        private DateTime _popupClosedAt = DateTime.MinValue;

        public UserTab()
        {
            InitializeComponent();
        }

        private void BtnLogin_Click(object sender, RoutedEventArgs e) => Statics.mainWindow._LoginForm.Show();

        public void LogIn(string nicknameOrUserId)
        {
            _Username.Text = nicknameOrUserId;
            SPLoggedIn.Visibility = Visibility.Visible;
            // Hidden, not Collapsed: both panels share one Grid cell, and the hidden one keeps its
            // layout space.
            SPNotLoggedIn.Visibility = Visibility.Hidden;
            RefreshCashBalance(Session.Current.CashBalance);

            // Admin entry point only for staff.
            BtnAdmin.Visibility = Session.Current.IsStaff ? Visibility.Visible : Visibility.Collapsed;
        }

        public void LogOut()
        {
            _Username.Text = string.Empty;
            // "0" matches the XAML default, so the next login starts from the same state as a
            // fresh launch.
            _CashBalance.Text = "0";
            BtnAdmin.Visibility = Visibility.Collapsed;
            SPLoggedIn.Visibility = Visibility.Hidden;
            SPNotLoggedIn.Visibility = Visibility.Visible;
        }

        /// <summary>Keeps the header pill in step after a top-up or any server-side balance change.</summary>
        public void RefreshCashBalance(int balance) =>
            _CashBalance.Text = balance.ToString("N0");

        // --- account switcher (the header name chip) ---

        /// <summary>
        /// Name click = the account switcher. Toggle it open; the popup's own StaysOpen=False
        /// handles the click-away close, so this only has to gate toggling off.
        /// </summary>
        private void NameChip_Click(object sender, RoutedEventArgs e)
        {
            if (!Session.Current.IsLoggedIn)
                return;

            if (AccountPopup.IsOpen)
            {
                AccountPopup.IsOpen = false;
                return;
            }

            // Debounce: that popup-close and this click arrive in the same blink — the user meant
            // "close it", not "close and instantly reopen".
            if ((DateTime.UtcNow - _popupClosedAt).TotalMilliseconds < 250)
                return;

            // Rebuilt on every open so the list reflects forgets and switches made since the last
            // one.
            BuildAccountList();
            AccountPopup.IsOpen = true;
        }

        private void AccountPopup_Closed(object sender, EventArgs e) => _popupClosedAt = DateTime.UtcNow;

        private void BuildAccountList()
        {
            var rows = new List<UIElement>();
            // Coalescing to empty means a saved entry whose id is null is never flagged as current
            // while no user id is set.
            string current = Session.Current.UserId ?? string.Empty;

            foreach (var account in SavedAccounts.List())
            {
                // Ids compare case-insensitively, so "Abc" and "abc" count as the same account.
                bool isCurrent = string.Equals(account.UserId, current, StringComparison.OrdinalIgnoreCase);
                rows.Add(BuildAccountRow(account, isCurrent));
            }

            // With no saved entries, a muted placeholder stands in so the popup is not just the
            // Add button.
            if (rows.Count == 0)
                rows.Add(new TextBlock
                {
                    Text = "No other accounts saved yet.",
                    Foreground = new SolidColorBrush(Color.FromRgb(0x7F, 0x8A, 0x90)),
                    FontSize = 11.5,
                    Margin = new Thickness(8, 2, 8, 6)
                });

            // A fresh list on each build replaces every row rather than patching the old ones.
            AccountList.ItemsSource = rows;
        }

        private UIElement BuildAccountRow(SavedAccounts.Entry account, bool isCurrent)
        {
            var row = new Border
            {
                Padding = new Thickness(8, 6, 8, 6),
                CornerRadius = new CornerRadius(6),
                Cursor = isCurrent ? Cursors.Arrow : Cursors.Hand,
                Background = isCurrent ? new SolidColorBrush(Color.FromArgb(0x18, 0xD5, 0x9E, 0x50)) : Brushes.Transparent
            };

            var stack = new StackPanel { Orientation = Orientation.Horizontal };

            stack.Children.Add(new TextBlock
            {
                Text = account.Display,
                Foreground = new SolidColorBrush(Color.FromRgb(0xEA, 0xEA, 0xEA)),
                FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 150
            });

            // Three states: the current row says "signed in", a row that cannot quick-switch says
            // "password needed", and a quick-switchable row gets no hint.
            string hint = isCurrent ? "signed in" : account.CanQuickSwitch ? null : "password needed";
            if (hint != null)
                stack.Children.Add(new TextBlock
                {
                    Text = hint,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x7F, 0x8A, 0x90)),
                    FontSize = 10.5,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 1, 0, 0)
                });

            // The current account gets no forget button and no hover or click handlers, so it can
            // be neither removed nor re-selected from here.
            if (!isCurrent)
            {
                // Forget = local only.
                var forgetButton = new Button
                {
                    Content = "✕",
                    Width = 20, Height = 20,
                    Padding = new Thickness(0),
                    Margin = new Thickness(10, 0, 0, 0),
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Foreground = new SolidColorBrush(Color.FromRgb(0x7F, 0x8A, 0x90)),
                    Cursor = Cursors.Hand,
                    FontSize = 11,
                    ToolTip = "Forget this account",
                    HorizontalAlignment = HorizontalAlignment.Right
                };

                forgetButton.Click += (s, ev) =>
                {
                    ev.Handled = true;               // don't also switch to the row we're removing
                    SavedAccounts.Forget(account.UserId);
                    Logger.Info("Forgot saved account " + account.UserId);
                    // Rebuilt at once so the forgotten row disappears while the popup stays open.
                    BuildAccountList();
                };

                stack.Children.Add(forgetButton);
            }

            row.Child = stack;
            if (!isCurrent)
            {
                row.MouseEnter += (s, ev) => row.Background = new SolidColorBrush(Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF));
                row.MouseLeave += (s, ev) => row.Background = Brushes.Transparent;
                row.MouseLeftButtonUp += async (s, ev) =>
                {
                    // Closed before the await, so the popup is not left open for the duration of
                    // the switch.
                    AccountPopup.IsOpen = false;
                    await Statics.mainWindow.SwitchAccountAsync(account.UserId);
                };
            }

            return row;
        }

        private void BtnAddAccount_Click(object sender, RoutedEventArgs e)
        {
            AccountPopup.IsOpen = false;
            Statics.mainWindow?.BeginAddAccount();
        }

        private async void BtnLogout_Click(object sender, RoutedEventArgs e)
        {
            // Tell the server to drop this device's session before wiping local state. Best
            // effort: the local wipe goes ahead regardless, e.g. when the API is unreachable.
            try { await ApiHandler.LogoutAsync(); }
            catch { }

            LogOut();
            Session.Current.SignOut();
            Statics.hasLoggedOut = true;
            // The ini sits beside the executable. Deleting it is best effort: a failure is logged
            // and sign-out still completes.
            string iniPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "User.ini");
            try
            {
                if (System.IO.File.Exists(iniPath))
                    System.IO.File.Delete(iniPath);
            }
            catch (Exception ex)
            {
                Logger.Warn("Failed to delete User.ini on logout", ex);
            }

            // The main window is told last, once session, flag and ini are already cleared.
            Statics.mainWindow?.OnUserSignedOut();
        }

        private void BtnAccount_Click(object sender, RoutedEventArgs e)
        {
            if (!Session.Current.IsLoggedIn)
                return;

            // Mid-assist, the account button continues the assist instead of opening a window.
            if (Statics.mainWindow?.ContinueDiscordAssist() == true)
            {
                // The balance is refreshed even when the assist consumed the click.
                RefreshCashBalance(Session.Current.CashBalance);
                return;
            }

            var win = new AccountWindow(Session.Current.UserId) { Owner = Statics.mainWindow };
            win.ShowDialog();
            // ShowDialog blocks until the account window closes, so this reads any balance change
            // made inside it.
            RefreshCashBalance(Session.Current.CashBalance);
        }

        /// <summary>Opens the admin window as a dialog owned by the main window.</summary>
        private void BtnAdmin_Click(object sender, RoutedEventArgs e)
        {
            // The button is hidden for non-staff; this guard covers any other way in.
            if (!Session.Current.IsStaff)
                return;

            var win = new AdminWindow { Owner = Statics.mainWindow };
            win.ShowDialog();
        }

        /// <summary>
        /// The cash pill is a shortcut into the account flow, with the same login and assist
        /// checks.
        /// </summary>
        private void CashPill_Click(object sender, RoutedEventArgs e) => BtnAccount_Click(sender, e);
    }
}
