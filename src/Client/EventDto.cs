/*
 * Newtonsoft.Json fills these property bags from each text message GraphWsClient receives: an
 * event name and a call, whose resource carries state, source endpoint type, routes and chat
 * thread, alongside bot data and participant identities. Newtonsoft matches JSON names to these
 * properties without regard to case, so camel-cased fields fill them.
 */
using System.Collections.Generic;
using Device.Graph.Telephony;

namespace Device.Graph.Client
{
    public class EventDto
    {
        public string EventName { get; set; }
        public CallDto Call { get; set; }
    }

    public class CallDto
    {
        public string Id { get; set; }
        public CallResourceDto Resource { get; set; }
        public BotDataDto BotData { get; set; }
        public List<IdentityDto> Participants { get; set; }
    }

    public class CallResourceDto
    {
        public string State { get; set; }
        public CallSourceDto Source { get; set; }
        public List<CallRouteDto> CallRoutes { get; set; }
        public ChatInfoDto ChatInfo { get; set; }
    }

    public class CallSourceDto
    {
        public string EndpointType { get; set; }
    }

    public class CallRouteDto
    {
        public IdentityDto Original { get; set; }
    }

    public class ChatInfoDto
    {
        public string ThreadId { get; set; }
    }

    /// <summary>
    /// Phone and User are separate properties, and whichever is absent from the JSON stays null.
    /// </summary>
    public class IdentityDto
    {
        public UserDto Phone { get; set; }
        public UserDto User { get; set; }
    }

    public class UserDto
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string TenantId { get; set; }
    }
}
