using System;

namespace Quavilia.Libs
{
    /// <summary>
    /// Display policy for a player's name. A handle that is a GUID is never shown to the
    /// player; the placeholder text is shown instead.
    /// </summary>
    internal static class PlayerNames
    {
        public const string NoFamily = "(no family name yet)";

        public static string Display(string nickname, string handle)
        {
            // A non-blank nickname always wins over the handle and is shown trimmed.
            if (!string.IsNullOrWhiteSpace(nickname))
                return nickname.Trim();

            // The account GUID as a fallback: a player reading it gains nothing;
            // the stored value stays the handle.
            if (string.IsNullOrWhiteSpace(handle) || Guid.TryParse(handle, out _))
                return NoFamily;

            return handle.Trim();
        }
    }
}
