using System;
using System.Diagnostics;

namespace Quavilia.Libs
{
    /// <summary>
    /// The community links the launcher opens in the browser: the website, the Discord and the
    /// wiki. The addresses live in the app settings (Properties.Settings), so a deployment can
    /// change them without a build. Settings' About buttons pass the link's number, the other
    /// windows its name.
    /// </summary>
    internal static class Links
    {
        public enum LinkType { Website = 1, Discord = 2, Wiki = 4, SupportDiscord }

        /// <summary>The community Discord, where the Discord welcome tour sends the player.</summary>
        public const LinkType Discord = LinkType.Discord;

        public static void OpenLink(int which) => OpenLink((LinkType)which);

        public static void OpenLink(LinkType which)
        {
            var s = Properties.Settings.Default;
            string url;
            switch (which)
            {
                case LinkType.Website: url = s.UrlWebsite; break;
                case LinkType.Discord:
                // Purchases and support are handled by staff on the same Discord.
                case LinkType.SupportDiscord: url = s.UrlDiscord; break;
                case LinkType.Wiki: url = s.UrlFAQ; break;
                default: Logger.Warn("No link is set up for " + which); return;
            }

            // A failed launch (no browser registered) is only logged, as the click has nowhere to report it.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { Logger.Warn("Couldn't open " + url, ex); }
        }
    }
}
