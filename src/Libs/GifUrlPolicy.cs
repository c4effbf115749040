using System;

namespace Quavilia.Libs
{
    /// <summary>
    /// Which links may be shown and opened as a chat GIF: https links to giphy.com or tenor.com
    /// (or their subdomains), nothing else. Checked when a message renders and again on click.
    /// </summary>
    internal static class GifUrlPolicy
    {
        private static readonly string[] Hosts = { "giphy.com", "tenor.com" };

        public static bool IsAllowed(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
            // A user-info part ("https://giphy.com@evil.example/") is how look-alike links hide the real host.
            if (uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo) || !uri.IsDefaultPort) return false;
            var host = uri.IdnHost.ToLowerInvariant();
            foreach (var h in Hosts)
                if (host == h || host.EndsWith("." + h, StringComparison.Ordinal)) return true;
            return false;
        }
    }
}
