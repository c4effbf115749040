/*
 * Enumerates the possible results of a login attempt, including two-factor outcomes.
 */
namespace Quavilia.Libs
{
    internal enum LoginOutcome
    {
        Success,
        InvalidCredentials,
        AccountLocked,
        NotLinked,
        NetworkError,
        ServerError,
        TwoFactorRequired,
        TwoFactorFailed,
    }
}
