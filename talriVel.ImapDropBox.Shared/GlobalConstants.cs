/*
 * Shared compile-time constants: the error folder name, the email text size limit, the license
 * setting key and the product version.
 */
namespace talriVel.ImapDropBox.Shared
{
    public class GlobalConstants
    {
        public const string ImapErrorFolderName = "Fehlerhaft";

        public const int MaxSizeOfEmailTextInBytes = 8191;

        public const string LicenseSettingKey = "License";

        public const string ProductVersion = "2026-1";
    }
}
