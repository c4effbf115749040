using System.Collections.Generic;

namespace Quavilia.Libs
{
    /// <summary>
    /// The text of the Terms &amp; Data Notice (TermsWindow): what the launcher collects, sends and
    /// keeps, as its code does it. Each body is one paragraph with no line breaks, so the window's
    /// wrapping is all layout. Keep it in step with the code when what is collected changes.
    /// </summary>
    internal static class Terms
    {
        public static IReadOnlyList<(string Title, string Body)> Sections { get; } = new[]
        {
            ("Your account",
             "Creating an account sends the game's server your username, password, e-mail address, birth date and, if you name one, the player who referred you. " +
             "Signing in sends your username and password and a name for this device. The server sees the IP address you connect from."),
            ("Hardware identifiers and ban marks",
             "To enforce bans, the launcher reads identifiers from this PC: the Windows machine id and product id, the system volume serial, the board, BIOS, CPU and disk serials, and network adapter (MAC) addresses. " +
             "They are hashed and sent with sign-in and anti-cheat reports; the machine id and the active adapter's MAC are also sent as they are. " +
             "If a device is banned, the server may have the launcher store a mark on it, which is then sent the same way."),
            ("Anti-cheat and virtual machines",
             "While the game runs, its anti-cheat module passes reports of suspicious activity to the launcher, which sends them to the server together with a heartbeat and the hardware identifiers. " +
             "The launcher also tells the server when it appears to run in a virtual machine or under Wine."),
            ("Crash and problem reports",
             "When the launcher crashes or a download or launch fails, it sends the error, the launcher and Windows versions, and your username when it is known."),
            ("Discord",
             "Linking Discord stores your Discord id and name with your account, so the server can check your roles. " +
             "Rich Presence shows the character you play on your Discord profile; turn it off in Settings."),
            ("Kept on this PC",
             "If you ask to be remembered, your username and password are kept in files beside the launcher, encrypted by Windows for your Windows user; recovery codes and trusted-device tokens are kept the same way. " +
             "Settings and the daily logs stay on this PC and are not sent anywhere."),
        };
    }
}
