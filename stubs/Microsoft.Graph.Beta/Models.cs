// Stand-in for the Graph beta SDK's models: the v1.0 models, created under the beta names.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Kiota.Abstractions.Serialization;

namespace Microsoft.Graph.Beta.Models
{
    public class User : Graph.Models.User
    {
        /// <summary>
        /// The parse node is ignored, so a null one still gives an object here, while the SDK's
        /// generated factory throws ArgumentNullException.
        /// </summary>
        public static new User CreateFromDiscriminatorValue(IParseNode parseNode) => new();
    }

    public class Presence : Graph.Models.Presence
    {
        public static new Presence CreateFromDiscriminatorValue(IParseNode parseNode) => new();
    }

    public class TenantInformation : Graph.Models.TenantInformation
    {
        public static new TenantInformation CreateFromDiscriminatorValue(IParseNode parseNode) => new();
    }

    public class UserCollectionResponse : Graph.Models.BaseCollectionPaginationCountResponse
    {
        public List<User> Value { get; set; }

        public static new UserCollectionResponse CreateFromDiscriminatorValue(IParseNode parseNode) => new();

        public override IDictionary<string, Action<IParseNode>> GetFieldDeserializers() =>
            new Dictionary<string, Action<IParseNode>>(base.GetFieldDeserializers())
            {
                { "value", n => Value = n.GetCollectionOfObjectValues(User.CreateFromDiscriminatorValue)?.ToList() }
            };
    }
}
