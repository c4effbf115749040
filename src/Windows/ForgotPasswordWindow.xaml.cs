/*
 * Validates a username, a recovery code and a matching new password on the client, then sends the
 * reset through ApiHandler.ResetPasswordAsync. If the server asks for two-factor, the reset is
 * finished through TwoFactorFlow.CompleteResetAsync. On success it saves the returned code on this
 * PC, forgets the trusted-device entry, shows the code in a RecoveryCodeDialog and closes with
 * DialogResult true. Each password field is a PasswordBox paired with a plain TextBox; change
 * handlers copy text both ways, and per-field flags stop them from re-triggering each other. The
 * eye buttons toggle which control of a pair is visible, and any edit clears every field error.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Quavilia.Libs;

namespace Quavilia.Windows
{
    /// <summary>
    /// Self-service password reset window. On success it shows the new recovery code
    /// in a RecoveryCodeDialog before closing.
    /// </summary>
    public partial class ForgotPasswordWindow : Window
    {
        /// <summary>
        /// Tracks whether the plain TextBox (true) or the PasswordBox (false) of each pair is
        /// currently visible; BtnReset_Click reads these flags before it collects the values.
        /// </summary>
        bool _newShown, _confirmShown;
        /// <summary>
        /// Re-entrancy guards: while one handler writes to its mirror, the mirror's change event
        /// fires, sees the flag and returns at once, so the two controls don't keep updating each
        /// other.
        /// </summary>
        bool _syncingNew, _syncingConfirm;

        public ForgotPasswordWindow()
        {
            InitializeComponent();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
            => VisualTreeUtil.TitleBarDrag(this, e);

        /// <summary>
        /// Resets all four fields to neutral styling and hides their messages; it runs on every
        /// edit and at the start of each reset attempt, so a stale error never stays on screen.
        /// </summary>
        private void ClearErrors()
        {
            foreach (var (border, icon, error) in new[]
            {
                (FieldUser, IconUser, ErrorUser),
                (FieldCode, IconCode, ErrorCode),
                (FieldNew, IconNew, ErrorNew),
                (FieldConfirm, IconConfirm, ErrorConfirm),
            })
            {
                border.BorderBrush = Res("StrokeSoft");
                icon.Stroke = Res("TextMuted");
                error.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Highlights one field in red and shows its message; it serves both local validation and
        /// server-side failures.
        /// </summary>
        private void ShowFieldError(System.Windows.Controls.Border border, System.Windows.Shapes.Path icon, System.Windows.Controls.TextBlock errorTb, string msg)
        {
            border.BorderBrush = Res("RedBrush");
            icon.Stroke = Res("RedBrush");
            errorTb.Text = msg;
            errorTb.Visibility = Visibility.Visible;
        }

        private void Field_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => ClearErrors();

        /// <summary>
        /// Example: typing "a" raises this handler, which sets _syncingNew and writes "a" into
        /// TBNewShown. That raises TBNewShown_Changed, which returns at the flag, and finally
        /// clears the flag.
        /// </summary>
        private void PBNew_Changed(object sender, RoutedEventArgs e)
        {
            if (_syncingNew) return;
            _syncingNew = true;
            try { TBNewShown.Text = PBNewPassword.Password ?? string.Empty; }
            finally { _syncingNew = false; }
            // Clearing errors sits outside the guarded block, so it runs once for each user edit
            // and not for the mirrored write.
            ClearErrors();
        }

        /// <summary>
        /// Mirror of PBNew_Changed in the opposite direction, for edits made while the password is
        /// revealed.
        /// </summary>
        private void TBNewShown_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_syncingNew) return;
            _syncingNew = true;
            try { PBNewPassword.Password = TBNewShown.Text ?? string.Empty; }
            finally { _syncingNew = false; }
            ClearErrors();
        }

        /// <summary>
        /// Same two-way sync for the confirmation pair, guarded by its own flag so both pairs stay
        /// independent.
        /// </summary>
        private void PBConfirm_Changed(object sender, RoutedEventArgs e)
        {
            if (_syncingConfirm) return;
            _syncingConfirm = true;
            try { TBConfirmShown.Text = PBConfirm.Password ?? string.Empty; }
            finally { _syncingConfirm = false; }
            ClearErrors();
        }

        private void TBConfirmShown_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_syncingConfirm) return;
            _syncingConfirm = true;
            try { PBConfirm.Password = TBConfirmShown.Text ?? string.Empty; }
            finally { _syncingConfirm = false; }
            ClearErrors();
        }

        private void BtnEyeNew_Click(object sender, RoutedEventArgs e)
        {
            // The value is copied into the control that is about to appear before it is shown;
            // this write passes through the guarded handlers, which copy the same text back
            // without looping.
            _newShown = !_newShown;
            if (_newShown)
            {
                TBNewShown.Text = PBNewPassword.Password ?? string.Empty;
                PBNewPassword.Visibility = Visibility.Collapsed;
                TBNewShown.Visibility = Visibility.Visible;
                // Swaps the icon geometry and the tooltip to match the revealed state.
                IconEyeNew.Data = Geometry.Parse("M2,12 C5,6 9,4 12,4 C15,4 19,6 22,12 C19,18 15,20 12,20 C9,20 5,18 2,12 Z M3,3 L21,21");
                BtnEyeNew.ToolTip = "Hide password";
            }
            else
            {
                // Returning to masked mode pushes the TextBox text back into the PasswordBox
                // first, so nothing typed while revealed is lost.
                PBNewPassword.Password = TBNewShown.Text ?? string.Empty;
                TBNewShown.Visibility = Visibility.Collapsed;
                PBNewPassword.Visibility = Visibility.Visible;
                IconEyeNew.Data = Geometry.Parse("M2,12 C5,6 9,4 12,4 C15,4 19,6 22,12 C19,18 15,20 12,20 C9,20 5,18 2,12 Z M12,9 A3,3 0 1 1 12,15 A3,3 0 1 1 12,9 Z");
                BtnEyeNew.ToolTip = "Show password";
            }
        }

        private void BtnEyeConfirm_Click(object sender, RoutedEventArgs e)
        {
            _confirmShown = !_confirmShown;
            if (_confirmShown)
            {
                TBConfirmShown.Text = PBConfirm.Password ?? string.Empty;
                PBConfirm.Visibility = Visibility.Collapsed;
                TBConfirmShown.Visibility = Visibility.Visible;
                IconEyeConfirm.Data = Geometry.Parse("M2,12 C5,6 9,4 12,4 C15,4 19,6 22,12 C19,18 15,20 12,20 C9,20 5,18 2,12 Z M3,3 L21,21");
                BtnEyeConfirm.ToolTip = "Hide password";
            }
            else
            {
                PBConfirm.Password = TBConfirmShown.Text ?? string.Empty;
                TBConfirmShown.Visibility = Visibility.Collapsed;
                PBConfirm.Visibility = Visibility.Visible;
                IconEyeConfirm.Data = Geometry.Parse("M2,12 C5,6 9,4 12,4 C15,4 19,6 22,12 C19,18 15,20 12,20 C9,20 5,18 2,12 Z M12,9 A3,3 0 1 1 12,15 A3,3 0 1 1 12,9 Z");
                BtnEyeConfirm.ToolTip = "Show password";
            }
        }

        private async void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            ClearErrors();

            // Makes sure the PasswordBoxes hold the latest text in either mode, since the values
            // below are read only from them.
            if (_newShown) PBNewPassword.Password = TBNewShown.Text ?? string.Empty;
            if (_confirmShown) PBConfirm.Password = TBConfirmShown.Text ?? string.Empty;

            // Only the username is trimmed; the code and both passwords are used exactly as typed.
            // Null username text stays null and is caught by the next check.
            string username = TBUsername.Text?.Trim();
            string code = TBCode.Text ?? string.Empty;
            string newPassword = PBNewPassword.Password ?? string.Empty;
            string confirm = PBConfirm.Password ?? string.Empty;

            // Checks run in field order and stop at the first failure, so an empty username plus a
            // short password flags only the username. The length check counts raw characters,
            // spaces included: "abc12" (5) fails and "abc123" passes.
            if (string.IsNullOrWhiteSpace(username)) { ShowFieldError(FieldUser, IconUser, ErrorUser, "Enter your username."); return; }
            if (string.IsNullOrWhiteSpace(code)) { ShowFieldError(FieldCode, IconCode, ErrorCode, "Enter your recovery code."); return; }
            if (newPassword.Length < 6) { ShowFieldError(FieldNew, IconNew, ErrorNew, "New password must be at least 6 characters."); return; }
            if (newPassword != confirm) { ShowFieldError(FieldConfirm, IconConfirm, ErrorConfirm, "Passwords don't match."); return; }

            // The button is disabled while awaiting to block a second submit; the finally block
            // re-enables it on every exit path, early returns included.
            BtnReset.IsEnabled = false;
            BtnReset.Content = "Resetting…";

            try
            {
                var result = await ApiHandler.ResetPasswordAsync(username!, code, newPassword);

                // Account has 2FA — finish the reset through the two-factor flow instead of
                // falling back to saying the reset failed.
                if (result.TwoFactorRequired)
                {
                    // The flow receives the first result and may replace it; a null or failed
                    // outcome returns here without showing any error in this window.
                    result = await TwoFactorFlow.CompleteResetAsync(this, username!, code, newPassword, result);
                    if (result == null || !result.Success) return;
                }

                // Account blocked from 2FA reset — show the server's message rather than
                // confusing them with "code invalid" when the code was actually fine.
                if (!result.Success && result.TwoFactorBlocked)
                {
                    ThemedDialog.Show(this, result.Message!, "Reset code", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (!result.Success)
                {
                    // Routing rule: a message containing "code" in any case, such as "Invalid
                    // Code", goes under the code field. Anything else, including the default
                    // "Reset failed.", goes under the username field.
                    string msg = result.Message ?? "Reset failed.";
                    if (msg.IndexOf("code", StringComparison.OrdinalIgnoreCase) >= 0)
                        ShowFieldError(FieldCode, IconCode, ErrorCode, msg);
                    else
                        ShowFieldError(FieldUser, IconUser, ErrorUser, msg);
                    return;
                }

                // Remember the fresh code on this PC.
                if (!string.IsNullOrWhiteSpace(result.RecoveryCode))
                    RecoveryCodeStore.Save(username!, result.RecoveryCode);

                // Drop this PC's trusted-device entry for the account after the reset.
                TrustedDeviceStore.Forget(username!);

                // Show the user their new recovery code before letting them go.
                var dialog = new RecoveryCodeDialog(
                    result.RecoveryCode,
                    header: "Your new recovery code",
                    body: "Save this somewhere safe. Your previous recovery code is no longer valid.")
                { Owner = this };
                // ShowDialog blocks until the user dismisses the code, so this window closes only
                // after that; the dialog opens even if RecoveryCode was blank and so was not
                // saved.
                dialog.ShowDialog();

                // Reports success to the caller that opened this window.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // Any exception from the API, the two-factor flow, the stores or the dialog lands
                // here and is shown under the username field; the window stays open for another
                // attempt.
                Logger.Error("Forgot-password click failed", ex);
                ShowFieldError(FieldUser, IconUser, ErrorUser, "Unexpected error during password reset.");
            }
            finally
            {
                // This runs after every attempt, including after a successful Close().
                BtnReset.IsEnabled = true;
                // Content holds a plain string while the reset is in flight, so rebuild
                // the label here (which would otherwise lose the arrow icon).
                if (BtnReset.Content is string)
                {
                    // The label is rebuilt in code as a horizontal panel holding the caption and
                    // an arrow Path.
                    var panel = new System.Windows.Controls.StackPanel
                    {
                        Orientation = System.Windows.Controls.Orientation.Horizontal,
                    };
                    panel.Children.Add(new System.Windows.Controls.TextBlock
                    {
                        Text = "RESET PASSWORD",
                        VerticalAlignment = System.Windows.VerticalAlignment.Center,
                        Margin = new System.Windows.Thickness(0, 0, 6, 0),
                    });
                    // The arrow uses a fixed RGB stroke rather than a theme resource.
                    panel.Children.Add(new System.Windows.Shapes.Path
                    {
                        Data = System.Windows.Media.Geometry.Parse("M5,12 L19,12 M13,6 L19,12 L13,18"),
                        Stroke = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(0x0E, 0x14, 0x18)),
                        StrokeThickness = 1.7,
                        StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                        StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                        Width = 12,
                        Height = 12,
                        Stretch = System.Windows.Media.Stretch.Uniform,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    });
                    BtnReset.Content = panel;
                }
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel reports false to the caller.
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Resources are looked up by key at call time; FindResource throws if the key is missing,
        /// and the cast throws if the resource is not a Brush.
        /// </summary>
        private Brush Res(string key) => (Brush)Application.Current.FindResource(key);
    }
}
