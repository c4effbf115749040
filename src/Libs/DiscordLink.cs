using System;
using System.Diagnostics;
using System.Threading.Tasks;
using static Quavilia.Libs.Newton;

namespace Quavilia.Libs
{
    /// <summary>
    /// The launcher side of Discord OAuth linking: ask the backend for the
    /// authorize_url and open it in the user's browser.
    /// </summary>
    internal static class DiscordLink
    {
        // How long a pending link request is treated as valid.
        internal static readonly TimeSpan RequestLifetime = TimeSpan.FromMinutes(10);

        // ─────────────────────────── Start ───────────────────────────

        internal sealed class StartResult
        {
            /// <summary>
            /// Each result sets exactly one of these three.
            /// </summary>
            public bool Opened;      // system browser launched
            public string ManualUrl; // fallback: show for the user to open
            public string Error;     // human-readable failure
        }

        /// <summary>Fetch the authorize URL and open it in the browser.</summary>
        public static async Task<StartResult> StartAsync()
        {
            DiscordStartResult r;
            // A thrown call means the server was unreachable. A reply without success is handled
            // below and carries the server's message.
            try { r = await ApiHandler.DiscordLinkStartAsync(); }
            catch (Exception ex)
            {
                Logger.Warn("Discord link start failed", ex);
                return new StartResult { Error = "Couldn't reach the server. Try again in a moment." };
            }

            // The server's own message is preferred when it sent one.
            if (r == null || !r.Success || string.IsNullOrWhiteSpace(r.AuthorizeUrl))
                return new StartResult { Error = r?.Message ?? "Couldn't start the Discord link. Try again in a moment." };

            // Refuse anything outside discord.com rather than open an
            // arbitrary URL if the API response is ever wrong.
            if (!Uri.TryCreate(r.AuthorizeUrl, UriKind.Absolute, out Uri authorizeUri)
                || authorizeUri.Scheme != Uri.UriSchemeHttps
                || (authorizeUri.Host != "discord.com" && !authorizeUri.Host.EndsWith(".discord.com", StringComparison.OrdinalIgnoreCase)))
            {
                // A host like xdiscord.com fails the check, because the suffix test requires the
                // leading dot.
                Logger.Warn($"Discord link: refused a non-Discord authorize URL: {r.AuthorizeUrl}", null);
                return new StartResult { Error = "Couldn't open the Discord link. Ask an admin on Discord." };
            }

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = authorizeUri.AbsoluteUri,
                    UseShellExecute = true
                });
                return new StartResult { Opened = true };
            }
            catch (Exception ex)
            {
                Logger.Warn("Browser launch failed for Discord OAuth", ex);
                // Reached only when the launch throws. Opened stays false and the user opens the
                // URL by hand.
                return new StartResult { ManualUrl = authorizeUri.AbsoluteUri };
            }
        }

        // ─────────────────────────── Client interpretation ───────────────────────────

        internal enum Progress { Waiting, Linked, Failed }

        /// <summary>
        /// Maps the server's status to progress:
        /// no last use = Waiting, an error = Failed,
        /// not linked = Waiting, otherwise Linked.
        /// </summary>
        public static Progress Read(DiscordStatus s)
        {
            // Order matters. A status never used reads Waiting even if LastError is set, and an
            // error wins over Linked.
            if (s == null || !s.LastUsedAt.HasValue) return Progress.Waiting;
            if (!string.IsNullOrEmpty(s.LastError)) return Progress.Failed;
            if (!s.Linked) return Progress.Waiting;
            return Progress.Linked;
        }
    }
}
