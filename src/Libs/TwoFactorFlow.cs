using System;
using System.Threading.Tasks;
using System.Windows;
using Quavilia.Windows;

namespace Quavilia.Libs
{
    /// <summary>
    /// The code prompt, shared by both 2FA journeys: sign-in and password reset. The dialog is
    /// <see cref="TwoFactorCodeDialog"/> and the network calls live in <see cref="ApiHandler"/>.
    /// </summary>
    internal static class TwoFactorFlow
    {
        /// <summary>Brings a <see cref="LoginOutcome.TwoFactorRequired"/> result to its conclusion.</summary>
        public static async Task<LoginResult> CompleteAsync(Window owner, string loginName, LoginResult first)
        {
            // Null, or any outcome other than TwoFactorRequired, is passed through untouched.
            if (first == null || first.Outcome != LoginOutcome.TwoFactorRequired)
                return first;

            // The user is about to type a code, so any device token still on disk is stale:
            // drop it before the dialog opens.
            if (TrustedDeviceStore.Load(loginName) != null)
                TrustedDeviceStore.Forget(loginName);

            // Both callbacks capture this variable. A newer challenge from verify or resend
            // replaces it for the next call.
            string challenge = first.Challenge;
            // Set only on Success or on a rejected challenge. It stays null when the user cancels.
            LoginResult final = null;

            var dialog = new TwoFactorCodeDialog(
                title:     "Sign-in code",
                intro:     first.Message ?? "We sent a sign-in code to your Discord DMs.",
                rememberDevice: true,
                verify:    async (code, remember) =>
                {
                    var attempt = await ApiHandler.VerifyLoginAsync(challenge, code, remember);
                    switch (attempt.Outcome)
                    {
                        case LoginOutcome.Success:
                            final = attempt;
                            return new TwoFactorCodeDialog.Outcome { Done = true };

                        case LoginOutcome.TwoFactorRequired:
                            // Keeps the current challenge when the server doesn't send a new one.
                            challenge = attempt.Challenge ?? challenge;
                            return new TwoFactorCodeDialog.Outcome { Message = attempt.Message };

                        case LoginOutcome.NetworkError:
                        case LoginOutcome.ServerError:
                            // Server unreachable or an unexpected HTTP status is NOT a wrong
                            // code: say what it actually is.
                            return new TwoFactorCodeDialog.Outcome { Message = attempt.Message };

                        default:
                            // The server rejected the challenge itself.
                            final = attempt;
                            // Dead ends the prompt, and final carries the server's rejection back
                            // to the caller.
                            return new TwoFactorCodeDialog.Outcome { Dead = true, Message = attempt.Message };
                    }
                },
                resend: async () =>
                {
                    var issued = await ApiHandler.ResendLoginCodeAsync(challenge);
                    // No response leaves the challenge unchanged and reports failure with a
                    // message.
                    if (issued == null)
                        return (false, "Couldn't reach the server. Try again in a moment.");

                    if (!string.IsNullOrEmpty(issued.Challenge))
                        challenge = issued.Challenge;

                    return (issued.Success, issued.Message);
                });

            // WPF throws if Owner is set to a window that has never been shown, so fall back to
            // centring on the screen.
            if (owner != null && owner.IsLoaded && owner.IsVisible)
                dialog.Owner = owner;
            else
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            bool? closed = dialog.ShowDialog();

            // Both conditions are needed: the dialog must report success and a successful verify
            // must be recorded.
            if (closed == true && final is { Outcome: LoginOutcome.Success })
            {
                // A token is stored only when the server issued one.
                if (!string.IsNullOrEmpty(final.DeviceToken))
                    TrustedDeviceStore.Save(loginName, final.DeviceToken);
                return final;
            }

            // Cancelled or verified dead: hand back whatever the server last said so the caller
            // can show it (or stay quiet when it was a cancel).
            return final is { Outcome: not LoginOutcome.Success } ? final : null;
        }

        /// <summary>Brings a two-factor reset request to its conclusion.</summary>
        public static async Task<ResetResult> CompleteResetAsync(
            Window owner, string loginName, string recoveryCode, string newPassword, ResetResult first)
        {
            // Null, or a reset that doesn't need a code, is passed through untouched.
            if (first == null || !first.TwoFactorRequired)
                return first;

            string challenge = first.Challenge;
            ResetResult final = null;

            // Reset never offers to remember the device, and the remember flag is ignored in
            // verify.
            var dialog = new TwoFactorCodeDialog(
                title:   "Reset code",
                intro:   first.Message ?? "We sent a code to your Discord DMs.",
                rememberDevice: false,
                verify:  async (code, _) =>
                {
                    // Every attempt resends the recovery code and new password together with the
                    // current challenge and code.
                    var attempt = await ApiHandler.VerifyResetPasswordAsync(
                        loginName, recoveryCode, newPassword, challenge, code);

                    if (attempt.Success)
                    {
                        final = attempt;
                        return new TwoFactorCodeDialog.Outcome { Done = true };
                    }

                    // Here a network error keeps the prompt open like a wrong code, and a new
                    // challenge is picked up if one came back.
                    if (attempt.TwoFactorRequired || attempt.NetworkError)
                    {
                        challenge = attempt.Challenge ?? challenge;
                        return new TwoFactorCodeDialog.Outcome { Message = attempt.Message };
                    }

                    // The server has rejected the challenge.
                    final = attempt;
                    return new TwoFactorCodeDialog.Outcome { Dead = true, Message = attempt.Message };
                },
                resend:  async () =>
                {
                    var issued = await ApiHandler.ResendResetCodeAsync(challenge);
                    if (issued == null)
                        return (false, "Couldn't reach the server. Try again in a moment.");

                    if (!string.IsNullOrEmpty(issued.Challenge))
                        challenge = issued.Challenge;

                    return (issued.Success, issued.Message);
                });

            if (owner != null && owner.IsLoaded && owner.IsVisible)
                dialog.Owner = owner;
            else
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            bool? closed = dialog.ShowDialog();

            // A success is returned only if the dialog also closed with true.
            if (closed == true && final is { Success: true })
                return final;

            // Null means cancelled. A failed result carries the server's last message.
            return final is { Success: false } ? final : null;
        }
    }
}
