/*
 * Signs in to Microsoft Graph using a token cache kept in common storage, reads the signed-in
 * user, and answers profile requests from what that read stored. ProvideCredentials fills the five
 * string fields that GetUserProfile returns, so profiles asked for before it has run come back
 * with empty values. Device profiles are built only from the credentials passed in, with a single
 * Teams endpoint.
 */
using Device.Graph.Client;
using Device.Graph.Telephony;
using Microsoft.Graph.Beta;
using Microsoft.Identity.Client;
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Authentication;
using System.Threading.Tasks;
using UC.Common;
using UC.Common.Branding;
using UC.Common.Core;
using UC.Common.Device;
using UC.Common.Extensions;
using UC.Common.IO;
using UC.Common.Licensing;
using UC.Common.Logging;
using UC.Common.Misc;
using UC.Common.Networking;
using UC.Common.Storage;

#pragma warning disable 1998
#pragma warning disable CA1801
// ReSharper disable UnusedParameter.Local

namespace Device.Graph
{
    public class GraphProvider : IProfileProvider, ICredentialsProvider
    {
        public const string Tag = "Graph";

        private readonly IKeyValueStorageFactory _storageFactory;

        public string Id => "GraphProvider";
        /// <summary>
        /// Shared between ProvideCredentials, which sets these fields, and GetUserProfile, which
        /// reads them.
        /// </summary>
        private string imAddress = "";
        private string name = "";
        private string department = "";
        private string tel = "";
        private string ddi = "";

        public GraphProvider(IKeyValueStorageFactory storageFactory)
        {
            _storageFactory = storageFactory;
        }

        public Task<UserProfile> GetUserProfile(LoginCredentials credentials)
        {

            return Task.FromResult(new UserProfile
            {
                UserId = imAddress,
                Department = department,
                InternalTel = tel,
                ExternalTel = !ddi.IsNullOrEmpty() ? ddi : Branding.Current.TryGetStringOrDefault("GeneralDefaultCountryCodeString", "+1"),
                Name = name

            });

        }

        public Task<DeviceProfile[]> GetDeviceProfiles(LoginCredentials creds)
        {
            return Task.FromResult(new[]
            {
                new DeviceProfile(Tag)
                {
                    // Username, server and access token are copied from the credentials, so they
                    // reflect whatever ProvideCredentials last wrote into them.
                    Username = creds.Username,
                    Server = creds.Server,
                    DialingEndpoints = new[] { new DialingEndpointInfo("Teams", "Teams", "Teams", DeviceClass.Supernode, true) },
                    AccessToken = creds.AccessToken,
                    DeviceClass = DeviceClass.Supernode,
                    DeviceType = DeviceType.TeamsDesktop
                }
            });
        }

        public Task ChangePassword(LoginCredentials creds, string oldPassword, string newPassword)
        {
            // The method is not async, so the exception is thrown at the call itself rather than
            // stored in a returned task.
            throw new NotSupportedException();
        }

        public async Task<LoginCredentials> ProvideCredentials(LoginCredentials creds, string providerId, bool auto)
        {
            // Each call builds a new token service, HTTP client and Graph client over the same
            // common storage. Every request and response is logged under Tag.
            var tokenCache = new TokenCacheProvider(_storageFactory.GetCommonStorage());
            var authProvider = new TokenService(tokenCache);
            var httpClient = HttpClientFactory.Default.CreateHttpClient(handler =>
                new HttpClientLoggingHandler2(handler,
                    rq => DataLogger.Log(Tag, DataDirection.TX, rq),
                    rp => DataLogger.Log(Tag, DataDirection.RX, rp)));
            var graph = new GraphServiceClient(httpClient, authProvider, GraphDevice.BaseUrl);

            // The token is fetched first because its value is stored in the returned credentials.
            var auth = await authProvider.GetAuth();

            var user = await graph.Me.GetAsync();
            name = user.DisplayName;
            tel = user.BusinessPhones.ToEnumerableWithNullCheck().FirstOrDefault();
            // tel takes the first business phone of any form, while ddi takes the first one
            // starting with "+". When nothing matches, FirstOrDefault gives null and the trimming
            // below is skipped.
            ddi = user.BusinessPhones.ToEnumerableWithNullCheck().FirstOrDefault(f => f.StartsWith("+"));
            if (!ddi.IsNullOrEmpty())
            {
                ddi = ddi.SplitLeft(";");
            }
            // The extension is cut out only when the number contains "ext=". Otherwise tel is kept
            // unchanged.
            if (!tel.IsNullOrEmpty() && tel.Contains("ext="))
            {
                tel = tel.SplitRight("ext=");
            }
            department = user.Department;
            // The IM address is the first entry that contains "@".
            imAddress = user.ImAddresses.ToEnumerableWithNullCheck().FirstOrDefault(f => f.Contains("@"));
            // The incoming credentials are changed in place and returned. Username becomes the
            // Graph user id, and the licensing name becomes the user principal name.
            creds.Username = user.Id;
            creds.LicensingUsername = user.UserPrincipalName;
            creds.AccessToken = AccessToken.Permanent(auth.AccessToken);
            return creds;
    }
    }
}
