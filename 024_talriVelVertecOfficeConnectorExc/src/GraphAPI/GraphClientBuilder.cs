using talriVel.VertecOfficeConnector.ExchangeSync.Dtos;
using talriVel.VertecOfficeConnector.ExchangeSync.SecureCredentials;
using Microsoft.Graph;
using Microsoft.Identity.Client;
using Microsoft.Kiota.Abstractions.Authentication;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace talriVel.VertecOfficeConnector.ExchangeSync.GraphAPI
{
    /// <summary>
    /// Builds the Graph client for Exchange Online with the client-credentials flow of the app registration:
    /// the tenant is TenantId, the app id and secret are Username and Password or, when configured, the stored
    /// Exchange credentials (as for EWS OAuth).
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

            var app = ConfidentialClientApplicationBuilder.Create(appId)
                .WithClientSecret(secret)
                .WithAuthority(new Uri(new Uri(credentials.AuthorityHost ?? "https://login.microsoftonline.com/"), credentials.TenantId))
                .Build();
            // An own HttpClient: the Graph default handler needs winhttp.dll, which Mono lacks.
            return new GraphServiceClient(new HttpClient(), new BaseBearerTokenAuthenticationProvider(new ClientCredentialsTokenProvider(app)),
                credentials.GraphApiUrl ?? "https://graph.microsoft.com/v1.0");
        }

        private class ClientCredentialsTokenProvider : IAccessTokenProvider
        {
            private readonly IConfidentialClientApplication _app;

            public ClientCredentialsTokenProvider(IConfidentialClientApplication app)
            {
                _app = app;
            }

            public AllowedHostsValidator AllowedHostsValidator { get; } = new AllowedHostsValidator();

            public async Task<string> GetAuthorizationTokenAsync(Uri uri, Dictionary<string, object> additionalAuthenticationContext = null, CancellationToken cancellationToken = default)
            {
                var result = await _app.AcquireTokenForClient(new[] { "https://graph.microsoft.com/.default" }).ExecuteAsync(cancellationToken);
                return result.AccessToken;
            }
        }
    }
}
