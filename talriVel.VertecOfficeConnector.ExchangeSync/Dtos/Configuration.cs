using talriVel.VertecOfficeConnector.ExchangeSync.Config;
using talriVel.VertecOfficeConnector.ExchangeSync.Logging;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Identity.Client;
using System.Collections.Generic;
using System.Linq;

namespace talriVel.VertecOfficeConnector.ExchangeSync.Dtos
{
    /// <summary>
    /// configuration
    /// </summary>
    public class Configuration
    {
        /// <summary>
        /// settings for connecting to VertecOfficeConnector
        /// </summary>
        public VertecCredentials VertecCredentials;
        /// <summary>
        /// settings for connecting to Microsoft Exchange
        /// </summary>
        public ExchangeCredentials ExchangeCredentials;

        /// <summary> 
        /// Sttings
        /// </summary>
        public SyncOptions SyncOptions;
        /// <summary>
        /// Stored minutes between runs; it is not read by the code here.
        /// </summary>
        public int SyncEveryMins;

        /// <summary>
        /// Initialized so a config without this section still gives a non-null object with sync
        /// from Vertec switched off.
        /// </summary>
        public SyncFromVertec SyncFromVertec = new SyncFromVertec { };

        /// <summary>
        /// a list of Vertec <-> Microsoft Exchange combinations for syncing
        /// </summary>
        public List<SyncConfig> SyncConfigs = new List<SyncConfig>();

    }

    public abstract class CredentialsBase
    {
        /// <summary>
        /// true if the application is trying to get credentials from the credential manager by the username below
        /// </summary>
        public bool RetrieveCredentialsFromCredentialManager;
        /// <summary>
        /// username for connecting
        /// </summary>
        public string Username;
    }

    /// <summary>
    /// credentials for connecting to vertec office connector
    /// </summary>
    public class VertecCredentials : CredentialsBase
    {
        /// <summary>
        /// Url for connecting the VertecOfficeConnector web api
        /// </summary>
        public string VertecOfficeConnectorUrl;
        public bool AcceptSelfSignedCerts;
        public string Password;
    }

    /// <summary>
    /// credentinals for connecting microsoft exchange
    /// </summary>
    public class ExchangeCredentials : CredentialsBase
    {
        public bool UseServiceAccount;
        /// <summary>
        /// used to connect to Microsoft Exchange web api
        /// </summary>
        public string ExchangeEwsApiUrl;

        public bool IsExchangeOnline;

        public string Password;

        public string TenantId;

        public string AuthenticationMethod;

        /// <summary>
        /// Exchange Online only: the Microsoft Graph service root and the sign-in host; today's hosts when absent.
        /// </summary>
        public string GraphApiUrl;
        public string AuthorityHost;
    }
}
