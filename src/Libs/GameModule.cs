using System;
using System.IO;
using System.Security.Cryptography;

namespace Quavilia.Libs
{
    /// <summary>
    /// The game module (bin64\version.dll): the admin's test build sits at DevPath, and hashes
    /// are lowercase hex SHA-256, the form the server's X-Quavilia-Sha256 header and the
    /// publishers use.
    /// </summary>
    internal static class GameModule
    {
        public static string DevPath =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher", "dev", "version.dll");

        public static string Sha256Hex(byte[] bytes)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }
    }
}
