/*
 * Obtains Microsoft Graph tokens through an MSAL public client whose cache is persisted by
 * TokenCacheProvider, and also acts as the Kiota authentication provider. GetAuth first tries the
 * first cached account silently and falls back to browser sign-in when MSAL asks for user
 * interaction; the result is stored in _auth. PeekAuth reuses that stored result without checking
 * expiry, while every authenticated request calls GetAuth again.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Authentication;
using UC.Common.Branding;

namespace Device.Graph.Client
{
    public class TokenService : IAuthenticationProvider
    {
        private readonly IPublicClientApplication _app;
        private readonly string[] _scopes = { Branding.Graph.Scope.Value };

        public AuthenticationResult _auth;

        public TokenService(TokenCacheProvider tokenCacheProvider)
        {
            _app = PublicClientApplicationBuilder.Create(Branding.Graph.ClientId.Value)
                .WithAuthority($"{Branding.Graph.LoginUrl.Value}/organizations")
                .WithInstanceDiscovery(false)
                .WithRedirectUri("http://localhost")
                .Build();
            tokenCacheProvider.Bind(_app.UserTokenCache);
        }

        public async Task<AuthenticationResult> GetAuth()
        {
            try
            {
                var account = (await _app.GetAccountsAsync()).FirstOrDefault();
                _auth = await _app.AcquireTokenSilent(_scopes, account).ExecuteAsync();
            }
            catch (MsalUiRequiredException)
            {
                _auth = await _app.AcquireTokenInteractive(_scopes).WithUseEmbeddedWebView(false).ExecuteAsync();
            }

            return _auth;
        }

        public async Task<AuthenticationResult> PeekAuth()
        {
            return _auth ?? await GetAuth();
        }

        public async Task AuthenticateRequestAsync(RequestInformation request, Dictionary<string, object> additionalAuthenticationContext = null, CancellationToken cancellationToken = default)
        {
            request.Headers.Add("Authorization", "Bearer " + (await GetAuth()).AccessToken);
        }
    }
}
