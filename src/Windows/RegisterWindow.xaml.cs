/*
 * Drives a registration form: it checks username, email, password, confirmation and birth date
 * locally, sends them with an optional referrer code to ApiHandler.RegisterAsync, and on success
 * stores and shows the returned recovery code before closing with DialogResult true. Each password
 * has a masked PasswordBox and a plain TextBox twin, kept equal by guarded change handlers, and an
 * eye button chooses which twin is visible. A four-segment meter rescores the main password on
 * every edit. Errors are shown through ShowFieldError and reset together by ClearErrors, so after
 * a submit at most one field is marked. Callers read CreatedUserId and CreatedPassword only after
 * the dialog returns true.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Quavilia.Libs;

namespace Quavilia.Windows
{
    public partial class RegisterWindow : Window
    {
        // Show-password state for the main & confirm password boxes. The eye toggle
        // swaps the PasswordBox for a plain TextBox.
        private bool _passShown;
        private bool _confirmShown;
        // Two-way sync guards — set true while we're programmatically mirroring one box
        // into the other so the resulting TextChanged/PasswordChanged handlers don't ping-pong.
        private bool _syncingPass;
        private bool _syncingConfirm;

        public RegisterWindow()
        {
            InitializeComponent();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => VisualTreeUtil.TitleBarDrag(this, e);

        /// <summary>
        /// Both stay null unless registration succeeds. They are set just before DialogResult
        /// becomes true, and the password is the untrimmed value that was sent to the server.
        /// </summary>
        public string CreatedUserId { get; private set; }
        public string CreatedPassword { get; private set; }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Like the DialogResult set in BtnRegister_Click, this only works when the window was
            // shown with ShowDialog.
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Resets all six fields to the neutral stroke, muted icon and hidden message, whichever
        /// field is currently marked. It runs before each submit and on every edit, so any
        /// keystroke removes a stale error.
        /// </summary>
        private void ClearErrors()
        {
            foreach (var (b, icon, tb) in new[]
                     {
                         (FieldUser, IconUser, ErrorUser),
                         (FieldEmail, IconEmail, ErrorEmail),
                         (FieldPass, IconPass, ErrorPass),
                         (FieldConfirm, IconConfirm, ErrorConfirm),
                         (FieldBirth, IconBirth, ErrorBirth),
                         (FieldReferrer, IconReferrer, ErrorReferrer)
                     })
            {
                b.BorderBrush = Res("StrokeSoft");
                icon.Stroke   = Res("TextMuted");
                tb.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Marks one field in red and shows its message. It leaves the other fields as they are, so
        /// callers rely on ClearErrors having run first.
        /// </summary>
        private void ShowFieldError(Border border, System.Windows.Shapes.Path icon, TextBlock errorTb, string msg)
        {
            border.BorderBrush = Res("RedBrush");
            icon.Stroke        = Res("RedBrush");
            errorTb.Text       = msg;
            errorTb.Visibility = Visibility.Visible;
        }

        private void Field_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => ClearErrors();

        // ---------------- Password sync (masked ⇄ shown) ----------------
        private void PBPassword_Changed(object sender, RoutedEventArgs e)
        {
            if (_syncingPass) return;
            _syncingPass = true;
            try { TBPasswordShown.Text = PBPassword.Password ?? string.Empty; }
            finally { _syncingPass = false; }
            // The meter update and error reset sit outside the guard, so they run once per user
            // edit. The mirrored echo from the twin box returns early at the guard.
            UpdateStrengthMeter(PBPassword.Password ?? string.Empty);
            ClearErrors();
        }

        private void TBPasswordShown_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_syncingPass) return;
            _syncingPass = true;
            try { PBPassword.Password = TBPasswordShown.Text ?? string.Empty; }
            finally { _syncingPass = false; }
            UpdateStrengthMeter(TBPasswordShown.Text ?? string.Empty);
            ClearErrors();
        }

        private void PBConfirm_Changed(object sender, RoutedEventArgs e)
        {
            if (_syncingConfirm) return;
            _syncingConfirm = true;
            try { TBConfirmShown.Text = PBConfirm.Password ?? string.Empty; }
            finally { _syncingConfirm = false; }
            // The confirm box has no strength meter, so only the errors are cleared here.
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

        // Segmented meter — four bars fill & colour by score.
        private void UpdateStrengthMeter(string pwd)
        {
            // An empty password hides the whole meter row instead of showing score 0.
            if (string.IsNullOrEmpty(pwd)) { StrengthRow.Visibility = Visibility.Collapsed; return; }
            StrengthRow.Visibility = Visibility.Visible;

            // Up to two points come from length (at least 6, at least 10), and one each from mixed
            // case, a digit and a symbol. The raw maximum of 5 is capped to 4 to match the four
            // segments. Example: "Abc123!" has length 7 (1), upper and lower (2), a digit (3) and
            // a symbol (4), so it shows all four bars as Excellent. "abcdef" scores only 1, which
            // is Weak.
            int score = 0;
            if (pwd.Length >= 6)  score++;
            if (pwd.Length >= 10) score++;
            bool hasUpper = false, hasLower = false, hasDigit = false, hasSym = false;
            foreach (char c in pwd)
            {
                // The else-if chain puts each character in one class only. Letters that are
                // neither upper nor lower case match no branch, since the symbol test excludes
                // letters and digits.
                if      (char.IsUpper(c)) hasUpper = true;
                else if (char.IsLower(c)) hasLower = true;
                else if (char.IsDigit(c)) hasDigit = true;
                else if (!char.IsLetterOrDigit(c)) hasSym = true;
            }
            if (hasUpper && hasLower) score++;
            if (hasDigit) score++;
            if (hasSym)   score++;
            if (score > 4) score = 4;

            // Score 0 can occur with a non-empty password such as "abc", which shows the dash
            // label with every segment in the empty colour.
            var (colorKey, text) = score switch
            {
                0 => ("White08",    "—"),
                1 => ("RedBrush",   "Weak"),
                2 => ("AmberBright","Okay"),
                3 => ("GreenBright","Strong"),
                _ => ("GoldBrush",  "Excellent"),
            };
            Brush color = Res(colorKey);

            // Segments up to the score take that score's colour and the rest keep the empty
            // colour. For example, score 2 fills Seg1 and Seg2 amber.
            Seg1.Background = score >= 1 ? color : Res("White08");
            Seg2.Background = score >= 2 ? color : Res("White08");
            Seg3.Background = score >= 3 ? color : Res("White08");
            Seg4.Background = score >= 4 ? color : Res("White08");
            TBStrengthLabel.Text = text;
            TBStrengthLabel.Foreground = color;
        }

        // ---------------- Eye toggles ----------------
        private void BtnEyePass_Click(object sender, RoutedEventArgs e)
        {
            // Before visibility is swapped, the control about to be shown is loaded from the one
            // being hidden, so the text carries over from whichever box the user typed in last.
            // The icon geometry and tooltip follow the new state.
            _passShown = !_passShown;
            if (_passShown)
            {
                TBPasswordShown.Text   = PBPassword.Password ?? string.Empty;
                PBPassword.Visibility  = Visibility.Collapsed;
                TBPasswordShown.Visibility = Visibility.Visible;
                IconEyePass.Data       = Geometry.Parse("M2,12 C5,6 9,4 12,4 C15,4 19,6 22,12 C19,18 15,20 12,20 C9,20 5,18 2,12 Z M3,3 L21,21");
                BtnEyePass.ToolTip     = "Hide password";
            }
            else
            {
                PBPassword.Password    = TBPasswordShown.Text ?? string.Empty;
                TBPasswordShown.Visibility = Visibility.Collapsed;
                PBPassword.Visibility  = Visibility.Visible;
                IconEyePass.Data       = Geometry.Parse("M2,12 C5,6 9,4 12,4 C15,4 19,6 22,12 C19,18 15,20 12,20 C9,20 5,18 2,12 Z M12,9 A3,3 0 1 1 12,15 A3,3 0 1 1 12,9 Z");
                BtnEyePass.ToolTip     = "Show password";
            }
        }

        /// <summary>
        /// Same toggle as for the main password, applied to the confirm pair. It uses its own flag,
        /// so the two eye buttons switch independently.
        /// </summary>
        private void BtnEyeConfirm_Click(object sender, RoutedEventArgs e)
        {
            _confirmShown = !_confirmShown;
            if (_confirmShown)
            {
                TBConfirmShown.Text    = PBConfirm.Password ?? string.Empty;
                PBConfirm.Visibility   = Visibility.Collapsed;
                TBConfirmShown.Visibility = Visibility.Visible;
                IconEyeConfirm.Data    = Geometry.Parse("M2,12 C5,6 9,4 12,4 C15,4 19,6 22,12 C19,18 15,20 12,20 C9,20 5,18 2,12 Z M3,3 L21,21");
                BtnEyeConfirm.ToolTip  = "Hide password";
            }
            else
            {
                PBConfirm.Password     = TBConfirmShown.Text ?? string.Empty;
                TBConfirmShown.Visibility = Visibility.Collapsed;
                PBConfirm.Visibility   = Visibility.Visible;
                IconEyeConfirm.Data    = Geometry.Parse("M2,12 C5,6 9,4 12,4 C15,4 19,6 22,12 C19,18 15,20 12,20 C9,20 5,18 2,12 Z M12,9 A3,3 0 1 1 12,15 A3,3 0 1 1 12,9 Z");
                BtnEyeConfirm.ToolTip  = "Show password";
            }
        }

        // ---------------- Optional referral section ----------------
        private void BtnExpandReferral_Click(object sender, RoutedEventArgs e)
        {
            BtnExpandReferral.Visibility = Visibility.Collapsed;
            ReferralCard.Visibility      = Visibility.Visible;
            // Focus is deferred to Loaded priority because the card has only just been made
            // visible. The call then runs after the layout pass that shows the text box.
            Dispatcher.BeginInvoke(new Action(() => TBReferrer.Focus()),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void BtnCollapseReferral_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the text means a later submit sends a null referrer, because blank referrer
            // text is turned into null there.
            TBReferrer.Text            = string.Empty;
            ReferralCard.Visibility    = Visibility.Collapsed;
            BtnExpandReferral.Visibility = Visibility.Visible;
        }

        // ---------------- Submit ----------------
        private async void BtnRegister_Click(object sender, RoutedEventArgs e)
        {
            ClearErrors();

            // If the eye toggle is currently showing, sync the shown text back into the real box first.
            if (_passShown)    PBPassword.Password = TBPasswordShown.Text ?? string.Empty;
            if (_confirmShown) PBConfirm.Password  = TBConfirmShown.Text ?? string.Empty;

            // Username, email and birth date are trimmed before they are checked and sent. Both
            // passwords are used exactly as typed, spaces included.
            string user     = TBUsername.Text?.Trim();
            string email    = TBEmail.Text?.Trim();
            string password = PBPassword.Password ?? string.Empty;
            string confirm  = PBConfirm.Password ?? string.Empty;
            string birth    = TBBirth.Text?.Trim();

            // Checks run in form order and stop at the first failure, so only the topmost bad
            // field is marked. For example, a two-letter username hides any email problem until it
            // is fixed.
            if (string.IsNullOrWhiteSpace(user) || user.Length < 3)
            { ShowFieldError(FieldUser, IconUser, ErrorUser, "Username must be at least 3 characters."); return; }

            if (string.IsNullOrWhiteSpace(email) || !email.Contains("@") || email.Length < 5)
            { ShowFieldError(FieldEmail, IconEmail, ErrorEmail, "Enter a valid email address."); return; }

            if (password.Length < 6)
            { ShowFieldError(FieldPass, IconPass, ErrorPass, "Password must be at least 6 characters."); return; }

            if (password != confirm)
            { ShowFieldError(FieldConfirm, IconConfirm, ErrorConfirm, "Passwords don't match."); return; }

            // The date must match yyyy-MM-dd exactly and be a real calendar date, so "2001-2-3"
            // and "2001-02-30" both fail. The parsed value is discarded, and the trimmed text is
            // what gets sent.
            if (!DateTime.TryParseExact(birth, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            { ShowFieldError(FieldBirth, IconBirth, ErrorBirth, "Birth date must be in YYYY-MM-DD format."); return; }

            // The button stays disabled while the request is awaited, so further clicks can't
            // start a second registration. The finally block restores it on every exit path.
            BtnRegister.IsEnabled = false;
            BtnRegister.Content   = "Creating…";

            try
            {
                string referrer = string.IsNullOrWhiteSpace(TBReferrer.Text) ? null : TBReferrer.Text.Trim();

                var result = await ApiHandler.RegisterAsync(user, password, email, birth, referrer);

                if (!result.Success)
                {
                    // Route the error to the correct field so the user knows which
                    // input to fix.
                    string msg = result.Message ?? "Registration failed.";
                    // A referrer error is matched by the server's Field value, while other errors
                    // are routed by their message text. Any message containing "email", in any
                    // case, marks the email field, and everything else lands on the username. For
                    // example, "Email already in use" goes to the email field.
                    if (result.Field == "referrer")
                    {
                        ShowFieldError(FieldReferrer, IconReferrer, ErrorReferrer, msg);
                        return;
                    }
                    if (msg.IndexOf("email", StringComparison.OrdinalIgnoreCase) >= 0)
                        ShowFieldError(FieldEmail, IconEmail, ErrorEmail, msg);
                    else
                        ShowFieldError(FieldUser, IconUser, ErrorUser, msg);
                    return;
                }

                // Persist locally and require the user to acknowledge (copy/save) the code
                // before we tear down the window.
                RecoveryCodeStore.Save(result.UserId, result.RecoveryCode);
                var codeDialog = new RecoveryCodeDialog(result.RecoveryCode,
                                                        "Save your recovery code",
                                                        "You'll need this to reset your password. We can't recover it for you.")
                {
                    Owner = this
                };
                // ShowDialog blocks this handler until the recovery dialog closes. The account
                // details are published and the window closed only after the user dismisses it.
                codeDialog.ShowDialog();

                CreatedUserId   = result.UserId;
                CreatedPassword = password;
                DialogResult    = true;
                Close();
            }
            catch (Exception ex)
            {
                // Any exception from the request or the recovery-code steps is logged and reported
                // as a generic error on the username field. The window stays open for another try.
                Logger.Error("Register click failed", ex);
                ShowFieldError(FieldUser, IconUser, ErrorUser, "Unexpected error during registration.");
            }
            finally
            {
                // Runs after every outcome of the request, including server errors, exceptions and
                // the successful Close, so the button is not left disabled.
                BtnRegister.IsEnabled = true;
                BtnRegister.Content   = "CREATE ACCOUNT";
            }
        }

        /// <summary>
        /// Looks up an application resource by key. FindResource throws if the key is missing, and
        /// the cast throws if the resource is not a Brush, so every key passed here must name a
        /// Brush resource.
        /// </summary>
        private Brush Res(string key) => (Brush)Application.Current.FindResource(key);
    }
}
