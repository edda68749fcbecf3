// Stand-in for the CredentialManagement package (the Windows Credential Manager), which is not served here:
// only the members that part 024 calls. Credentials are kept per user in a JSON file under LocalApplicationData,
// the password protected with ProtectedData for the current user.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace CredentialManagement
{
    public enum PersistanceType { Session = 1, LocalComputer = 2, Enterprise = 3 }

    public enum CredentialType { Generic = 1, DomainPassword = 2 }

    public class Credential
    {
        public string Target { get; set; }
        public string Username { get; set; }
        public SecureString SecurePassword { get; set; }
        public PersistanceType PersistanceType { get; set; }
        public CredentialType Type { get; set; }

        static string StorePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CredentialManagement", "credentials.json");

        static Dictionary<string, string[]> ReadStore() => File.Exists(StorePath)
            ? JsonConvert.DeserializeObject<Dictionary<string, string[]>>(File.ReadAllText(StorePath))
            : new Dictionary<string, string[]>();

        /// <summary>Stores user name and password under Target, replacing an entry of the same target.</summary>
        public bool Save()
        {
            var store = ReadStore();
            var bstr = Marshal.SecureStringToBSTR(SecurePassword ?? new SecureString());
            try
            {
                var secret = ProtectedData.Protect(Encoding.UTF8.GetBytes(Marshal.PtrToStringBSTR(bstr)), null, DataProtectionScope.CurrentUser);
                store[Target] = new[] { Username, Convert.ToBase64String(secret) };
            }
            finally
            {
                Marshal.ZeroFreeBSTR(bstr);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath));
            File.WriteAllText(StorePath, JsonConvert.SerializeObject(store, Formatting.Indented));
            return true;
        }

        /// <summary>Reads the entry of Target; false when there is none.</summary>
        public bool Load()
        {
            if (!ReadStore().TryGetValue(Target, out var entry))
                return false;
            Username = entry[0];
            SecurePassword = new SecureString();
            foreach (var c in Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(entry[1]), null, DataProtectionScope.CurrentUser)))
                SecurePassword.AppendChar(c);
            return true;
        }
    }
}
