using System;
using System.IO;
using System.Reflection;
using IniParser;
using IniParser.Model;

namespace Quavilia.Libs
{
    /// <summary>
    /// Writes User.ini for "Remember me": [ACCOUNT] USERNAME and PASSWORD, each EncryptionHelper
    /// output, beside the entry assembly, which is where LoginForm reads it back at start.
    /// </summary>
    internal sealed class LoadConfig
    {
        public void SaveUser(string username, string password)
        {
            try
            {
                string dir = Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location) ?? string.Empty;
                var data = new IniData();
                data["ACCOUNT"]["USERNAME"] = EncryptionHelper.Encrypt(username ?? string.Empty);
                data["ACCOUNT"]["PASSWORD"] = EncryptionHelper.Encrypt(password ?? string.Empty);
                new FileIniDataParser().WriteFile(Path.Combine(dir, "User.ini"), data);
            }
            catch (Exception ex) { Logger.Warn("Failed to save User.ini", ex); }
        }
    }
}
