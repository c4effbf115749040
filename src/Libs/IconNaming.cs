/*
 * Reduces an icon path to a canonical lower-case name, then hashes that name with a fixed salt
 * into the object key under which the icon is stored. ObjectKey calls Normalize first, and both
 * return null when no name is left.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Quavilia.Libs
{
    /// <summary>Maps an item's icon path to its content-addressed object key on the CDN.</summary>
    internal static class IconNaming
    {
        public const string Version = "v1";
        private const string Salt = "talviro/icons/v1\n";
        private const string UiTextureRoot = "ui_texture/icon/";

        public static string Normalize(string relPath)
        {
            if (string.IsNullOrWhiteSpace(relPath)) return null;

            var path = relPath.Replace('\\', '/').Trim();
            // Repeats until no doubled slash remains, because one Replace turns "a///b" only into
            // "a//b".
            while (path.IndexOf("//", StringComparison.Ordinal) >= 0)
                path = path.Replace("//", "/");
            // The prefix and suffix checks below are ordinal, so they depend on this lower-casing;
            // "UI_Texture\Icon\Foo.DDS" becomes "ui_texture/icon/foo.dds" and then "foo".
            path = path.Trim('/').ToLowerInvariant();

            if (path.StartsWith(UiTextureRoot, StringComparison.Ordinal))
                path = path.Substring(UiTextureRoot.Length);
            if (path.StartsWith("icon/", StringComparison.Ordinal))
                path = path.Substring("icon/".Length);
            if (path.EndsWith(".dds", StringComparison.Ordinal))
                path = path.Substring(0, path.Length - 4);

            return path.Length == 0 ? null : path;
        }

        public static string ObjectKey(string relPath)
        {
            var name = Normalize(relPath);
            if (name == null) return null;

            string hex;
            using (var sha = SHA256.Create())
            {
                // The salt is prepended to the normalized name, and the SHA-256 input is the UTF-8
                // bytes of the combined string.
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Salt + name));
                var sb = new StringBuilder(20);
                // Only the first 10 hash bytes are kept, giving 20 lower-case hex characters.
                for (int i = 0; i < 10; i++)
                    sb.Append(hash[i].ToString("x2"));
                hex = sb.ToString();
            }
            // The first two hex characters become a subfolder, so hex "ab12…" yields
            // "icons/v1/ab/ab12….png".
            return "icons/" + Version + "/" + hex.Substring(0, 2) + "/" + hex + ".png";
        }
    }
}
