using System;

namespace Quavilia.Libs
{
    // Thrown when a download can't proceed for a recognised, user-facing reason. Carries a short code
    // the UI maps to a localized message.
    internal sealed class DownloadLockedException : Exception
    {
        public string Code { get; }
        /// <summary>
        /// Code is kept apart from Message so the UI can choose its text by code.
        /// </summary>
        public DownloadLockedException(string code, string message) : base(message) { Code = code; }
    }
}

namespace Quavilia.Libs
{
    // Thrown when the update server can't be reached.
    internal sealed class ManifestUnavailableException : Exception
    {
        /// <summary>
        /// Fixed message, with no inner exception kept.
        /// </summary>
        public ManifestUnavailableException()
            : base("Couldn't reach the update server. Try again in a moment.")
        {
        }
    }
}
