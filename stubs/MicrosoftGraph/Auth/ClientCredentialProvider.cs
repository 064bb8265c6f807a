// Stand-in for Microsoft.Graph.Auth (ClientCredentialProvider), which no registry here serves:
// authenticates Graph requests with the token that a confidential client application
// (Microsoft.Identity.Client) acquires for the scope.
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Microsoft.Identity.Client;

namespace Microsoft.Graph.Auth
{
    public class ClientCredentialProvider : IAuthenticationProvider
    {
        public ClientCredentialProvider(IConfidentialClientApplication confidentialClientApplication, string scope = "https://graph.microsoft.com/.default")
        {
            ClientApplication = confidentialClientApplication;
            Scope = scope;
        }

        public IConfidentialClientApplication ClientApplication { get; }
        public string Scope { get; }

        public async Task AuthenticateRequestAsync(HttpRequestMessage request)
        {
            var result = await ClientApplication.AcquireTokenForClient(new[] { Scope }).ExecuteAsync().ConfigureAwait(false);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", result.AccessToken);
        }
    }
}
