// Stand-in for the Microsoft Graph beta SDK, which no registry serves: the few request builders that
// Device.Graph calls, sent for real through the v1.0 SDK's request adapter.
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Graph.Beta.Models;
using Microsoft.Graph.Beta.TenantRelationships.FindTenantInformationByTenantIdWithTenantId;
using Microsoft.Graph.Beta.Users.Item;
using Microsoft.Graph.Beta.Users.Item.Photo.Value;
using Microsoft.Graph.Models.ODataErrors;
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Authentication;
using Microsoft.Kiota.Abstractions.Serialization;
using Microsoft.Kiota.Serialization.Json;
using Parameters = System.Collections.Generic.Dictionary<string, object>;

namespace Microsoft.Graph.Beta
{
    public class BaseGraphServiceClient : BaseRequestBuilder
    {
        public BaseGraphServiceClient(IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}", new Parameters())
        {
            ApiClientBuilder.RegisterDefaultDeserializer<JsonParseNodeFactory>();
        }

        /// <summary>
        /// Me returns a user item builder here, while the beta SDK has a separate Me request
        /// builder type; both address /me.
        /// </summary>
        public UserItemRequestBuilder Me => new(RequestAdapter, UrlTemplate + "/me", PathParameters);
        public UsersRequestBuilder Users => new(RequestAdapter, UrlTemplate + "/users", PathParameters);
        public ChatsRequestBuilder Chats => new(RequestAdapter, UrlTemplate + "/chats", PathParameters);
        public TenantRelationshipsRequestBuilder TenantRelationships => new(RequestAdapter, UrlTemplate + "/tenantRelationships", PathParameters);
    }

    public class GraphServiceClient(HttpClient httpClient, IAuthenticationProvider authenticationProvider, string baseUrl = "https://graph.microsoft.com/beta")
        : BaseGraphServiceClient(new BaseGraphRequestAdapter(authenticationProvider, httpClient: httpClient) { BaseUrl = baseUrl });

    public class GetRequestBuilder<T>(IRequestAdapter requestAdapter, string urlTemplate, Parameters pathParameters, ParsableFactory<T> factory)
        : BaseRequestBuilder(requestAdapter, urlTemplate, pathParameters) where T : IParsable
    {
        internal static readonly Dictionary<string, ParsableFactory<IParsable>> Errors = new() { { "XXX", ODataError.CreateFromDiscriminatorValue } };

        /// <summary>
        /// GetAsync takes no request configuration or cancellation token, unlike the SDK's, so no
        /// query options or headers can be added.
        /// </summary>
        public Task<T> GetAsync() => RequestAdapter.SendAsync(new RequestInformation(Method.GET, UrlTemplate, PathParameters), factory, Errors);
    }

    public class UsersRequestBuilder(IRequestAdapter requestAdapter, string urlTemplate, Parameters pathParameters)
        : GetRequestBuilder<UserCollectionResponse>(requestAdapter, urlTemplate, pathParameters, UserCollectionResponse.CreateFromDiscriminatorValue)
    {
        public UserItemRequestBuilder this[string id] => new(RequestAdapter, UrlTemplate + "/{user%2Did}", new(PathParameters) { ["user%2Did"] = id });
    }

    public class ChatsRequestBuilder(IRequestAdapter requestAdapter, string urlTemplate, Parameters pathParameters)
        : BaseRequestBuilder(requestAdapter, urlTemplate, pathParameters)
    {
        public ChatItemRequestBuilder this[string id] => new(RequestAdapter, UrlTemplate + "/{chat%2Did}", new(PathParameters) { ["chat%2Did"] = id });
    }

    public class ChatItemRequestBuilder(IRequestAdapter requestAdapter, string urlTemplate, Parameters pathParameters)
        : BaseRequestBuilder(requestAdapter, urlTemplate, pathParameters)
    {
        /// <summary>
        /// Members yields v1.0 conversation member models, where the beta SDK returns its own beta
        /// models.
        /// </summary>
        public GetRequestBuilder<Graph.Models.ConversationMemberCollectionResponse> Members =>
            new(RequestAdapter, UrlTemplate + "/members", PathParameters, Graph.Models.ConversationMemberCollectionResponse.CreateFromDiscriminatorValue);
    }

    public class TenantRelationshipsRequestBuilder(IRequestAdapter requestAdapter, string urlTemplate, Parameters pathParameters)
        : BaseRequestBuilder(requestAdapter, urlTemplate, pathParameters)
    {
        public FindTenantInformationByTenantIdWithTenantIdRequestBuilder FindTenantInformationByTenantIdWithTenantId(string tenantId) =>
            new(RequestAdapter, UrlTemplate + "/findTenantInformationByTenantId(tenantId='{tenantId}')", new(PathParameters) { ["tenantId"] = tenantId });
    }
}

namespace Microsoft.Graph.Beta.TenantRelationships.FindTenantInformationByTenantIdWithTenantId
{
    public class FindTenantInformationByTenantIdWithTenantIdRequestBuilder(IRequestAdapter requestAdapter, string urlTemplate, Parameters pathParameters)
        : GetRequestBuilder<TenantInformation>(requestAdapter, urlTemplate, pathParameters, TenantInformation.CreateFromDiscriminatorValue);
}

namespace Microsoft.Graph.Beta.Users.Item
{
    public class UserItemRequestBuilder(IRequestAdapter requestAdapter, string urlTemplate, Parameters pathParameters)
        : GetRequestBuilder<User>(requestAdapter, urlTemplate, pathParameters, User.CreateFromDiscriminatorValue)
    {
        public GetRequestBuilder<Presence> Presence => new(RequestAdapter, UrlTemplate + "/presence", PathParameters, Models.Presence.CreateFromDiscriminatorValue);
        public PhotoRequestBuilder Photo => new(RequestAdapter, UrlTemplate + "/photo", PathParameters);
    }

    public class PhotoRequestBuilder(IRequestAdapter requestAdapter, string urlTemplate, Parameters pathParameters)
        : BaseRequestBuilder(requestAdapter, urlTemplate, pathParameters)
    {
        public ContentRequestBuilder Content => new(RequestAdapter, UrlTemplate + "/$value", PathParameters);
    }
}

namespace Microsoft.Graph.Beta.Users.Item.Photo.Value
{
    public class ContentRequestBuilder(IRequestAdapter requestAdapter, string urlTemplate, Parameters pathParameters)
        : BaseRequestBuilder(requestAdapter, urlTemplate, pathParameters)
    {
        public Task<Stream> GetAsync() =>
            RequestAdapter.SendPrimitiveAsync<Stream>(new RequestInformation(Method.GET, UrlTemplate, PathParameters), GetRequestBuilder<User>.Errors);
    }
}
