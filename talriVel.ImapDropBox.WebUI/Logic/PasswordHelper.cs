/*
 * Checks a login against the AdminUsername and AdminPassword app settings, comparing the username
 * without regard to case and the password exactly.
 */
using System;
using System.Configuration;
using System.Security.Cryptography;

namespace talriVel.ImapDropBox.WebUI.Logic
{
    class PasswordHelper
    {
        internal static bool AreAdminCredentialsCorrect(string username, string password)
        {
            var adminUsername = ConfigurationManager.AppSettings["AdminUsername"];
            var adminPassword = ConfigurationManager.AppSettings["AdminPassword"];
            // A null username or a missing setting makes ToLowerInvariant throw a
            // NullReferenceException instead of returning false.
            if (username.ToLowerInvariant() == adminUsername.ToLowerInvariant() && password == adminPassword)
            {
                return true;
            }
            return false;
        }

    }
}
