/*
 * JSON-filled holders for a call event's bot data, reached through CallDto: a user's
 * ParticipationMethod string and the other side user's Id.
 */
namespace Device.Graph.Telephony
{
    public class BotDataDto
    {
        public BotUserDto User { get; set; }
        public BotOtherSideUserDto OtherSideUser { get; set; }
    }

    public class BotUserDto
    {
        public string ParticipationMethod { get; set; }
    }

    public class BotOtherSideUserDto
    {
        public string Id { get; set; }
    }
}
