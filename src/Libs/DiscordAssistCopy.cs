namespace Quavilia.Libs
{
    // Single source of truth for the Discord-assist prompt + login copy.
    internal static class DiscordAssistCopy
    {
        public const string Why = "Link your Discord account to download and play. It helps keep cheaters out.";
        public const string Channels = "Once you're linked, the community channels in our Discord unlock automatically.";
    }

    /// <summary>
    /// Download is the zero default, so an unset purpose reads as Download.
    /// </summary>
    internal enum DiscordAssistPurpose { Download, Play, Banner }
}
