/*
 * Saves and loads named username/password pairs in the Windows Credential Manager through the
 * CredentialManagement library, keyed by a target name. A pair stored by StoreCredential under a
 * name is read back by RetrieveCredential as a SecureCredential.
 */
using System;
using CredentialManagement;

namespace talriVel.VertecOfficeConnector.ExchangeSync.SecureCredentials
{
    public class CredentialManager
    {
        public void StoreCredential(string credentialname, string username, System.Security.SecureString password)
        {
            var c = new Credential()
            {
                Target = credentialname,
                Username = username,
                SecurePassword = password,
                PersistanceType = PersistanceType.LocalComputer,
                Type = CredentialType.Generic
            };
            // Saved as a generic credential that persists beyond the current logon session on this
            // machine.
            c.Save();
        }

        public SecureCredential RetrieveCredential(string credentialname)
        {
            var c = new Credential()
            {
                Target = credentialname
            };

            //The Load method actually retrieves the saved credential
            if (c.Load())
            {
                var sc = new SecureCredential()
                {
                    username = c.Username,
                    password = c.SecurePassword

                };
                return sc;
            }
            else
            {
                // A missing target is an exception rather than a null result, so callers must
                // handle it.
                throw new Exception("Secure credentials for target '" + credentialname + "' not found.");
            }
        }

    }

    public class SecureCredential
    {
        public string username;
        public System.Security.SecureString password;

    }
}
