using talriVel.VertecOfficeConnector.ExchangeSync.Dtos;
using talriVel.VertecOfficeConnector.ExchangeSync.SecureCredentials;
using Azure.Identity;
using Microsoft.Graph;
using Microsoft.Kiota.Authentication.Azure;
using System;
using System.Net.Http;

namespace talriVel.VertecOfficeConnector.ExchangeSync.GraphAPI
{
    /// <summary>
    /// Builds the Graph client for Exchange Online with the client-credentials flow of the app registration:
    /// the tenant is TenantId, the app id and secret are Username and Password or, when configured, the stored
    /// Exchange credentials (as for EWS OAuth). GraphApiUrl and AuthorityHost default to today's Microsoft hosts.
    /// </summary>
    static class GraphClientBuilder
    {
        internal static GraphServiceClient CreateClient(ExchangeCredentials credentials)
        {
            string appId = credentials.Username;
            string secret = credentials.Password;
            if (credentials.RetrieveCredentialsFromCredentialManager)
            {
                SecureCredential appCredential = new CredentialManager().RetrieveCredential(SecureCredentials.Constants.Credential_TargetName_Exchange);
                var provider = new System.Net.NetworkCredential(appCredential.username, appCredential.password);
                appId = provider.UserName;
                secret = provider.Password;
            }

            var graphApiUrl = credentials.GraphApiUrl ?? "https://graph.microsoft.com/v1.0";
            var credential = new ClientSecretCredential(credentials.TenantId, appId, secret, new ClientSecretCredentialOptions
            {
                AuthorityHost = credentials.AuthorityHost == null ? AzureAuthorityHosts.AzurePublicCloud : new Uri(credentials.AuthorityHost),
                // Another sign-in host is not known to Microsoft's instance discovery.
                DisableInstanceDiscovery = credentials.AuthorityHost != null
            });
            // An own HttpClient: the Graph default handler needs winhttp.dll, which Mono lacks.
            return new GraphServiceClient(new HttpClient(), new AzureIdentityAuthenticationProvider(credential,
                new[] { new Uri(graphApiUrl).Host }, scopes: new[] { "https://graph.microsoft.com/.default" }), graphApiUrl);
        }
    }
}
