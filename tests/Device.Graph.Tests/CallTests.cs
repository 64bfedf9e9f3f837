/*
 * Posts call events to the running endpoint and checks how the loaded device shows them as calls.
 * Event builds each event, and Send subscribes to CallChanged before posting so no reply is
 * missed. All tests share the session in Session.Ann, so call ids differ between tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UC.Common.Device;
using UC.Common.Device.Features;
using Xunit;

namespace Device.Graph.Tests
{
    public class CallTests
    {
        private const string Bob = "b0000000-0000-0000-0000-00000000000b";

        /// <summary>
        /// The defaults make the signed-in user the callee, with no participants and no thread. A
        /// null method drops botData, and a thread adds chatInfo.
        /// </summary>
        private static object Event(string id, string state, string method = "Callee", string otherSide = "4:+442079460123", object[] participants = null,
            string thread = null, string endpointType = "default") => new
        {
            eventName = "CallUpdated",
            call = new
            {
                id,
                resource = new { state, source = new { endpointType }, chatInfo = thread == null ? null : new { threadId = thread } },
                botData = method == null ? null : new { user = new { participationMethod = method }, otherSideUser = new { id = otherSide } },
                participants = participants ?? new object[0]
            }
        };

        /// <summary>
        /// Waits for the call with this id and, when change is given, for only that kind of change.
        /// It times out after 20 seconds.
        /// </summary>
        private static async Task<Call> Send(object callEvent, string id, string change = null)
        {
            var telephony = (await Session.Ann.Value).Telephony;
            var seen = Session.Wait<(string Change, Call Call)>(h => telephony.CallHub.CallChanged += (c, call) => h((c, call)),
                e => e.Call.Id == id && (change == null || e.Change == change));
            await Session.Post(callEvent);
            return (await seen).Call;
        }

        [Fact]
        public async Task StartsAndRefusesAnEmptyOrChangedAccount()
        {
            var session = await Session.Ann.Value;
            Assert.True(session.Device.IsReady);
            Assert.NotNull(session.Telephony);
            Assert.NotNull(session.Peers);
            await Assert.ThrowsAsync<InvalidOperationException>(() => new GraphDevice(session.Storage).Load(new DeviceLoadInfo { Username = "" }));

            // This session is loaded under another username, so it is expected to be terminated
            // and not ready. Start therefore does not wait for its availability.
            var other = await Session.Start(username: "someone-else");
            Assert.Contains("account has been changed", (await other.Terminated).Message);
            Assert.False(other.Device.IsReady);
        }

        [Fact]
        public async Task ShowsACallRingingThenTalkingThenRemoved()
        {
            // establishing is expected as Ringing, with the caller's number taken from the other
            // side's id after its prefix.
            var call = await Send(Event("life", "establishing"), "life");
            Assert.Equal(CallState.Ringing, call.State);
            Assert.Equal("+442079460123", call.Caller.Info.Tel);
            Assert.Equal("Ann Archer", call.Called.Info.DisplayName);

            Assert.Equal(CallState.Talking, (await Send(Event("life", "established"), "life")).State);
            await Send(Event("life", "terminated"), "life", "removed");
        }

        [Fact]
        public async Task NamesTheOtherSideAndKeepsTheBotRules()
        {
            var user = new { user = new { id = Bob, displayName = "Bob (bot)", tenantId = "11111111-1111-1111-1111-111111111111" } };
            // With method Caller the roles swap. The participant is named from its id, not its
            // display name in the event, and only Hangup is offered.
            var call = (GraphCall)await Send(Event("graph", "established", "Caller", "8:orgid:" + Bob, new object[] { user }), "graph");
            Assert.Equal(("Ann Archer", "Bob Baker"), (call.Caller.Info.DisplayName, call.Called.Info.DisplayName));
            Assert.Equal(CallAction.Hangup, call.Actions);

            // Without bot data the call keeps its bot data and names.
            var botData = call.BotDataDto;
            call = (GraphCall)await Send(Event("graph", "established", null), "graph");
            Assert.Same(botData, call.BotDataDto);
            Assert.Equal("Bob Baker", call.Called.Info.DisplayName);

            var stranger = new { user = new { id = "x", displayName = "X", tenantId = "22222222-2222-2222-2222-222222222222" } };
            call = (GraphCall)await Send(Event("tenant", "established", "Caller", "8:orgid:x", new object[] { stranger }), "tenant");
            Assert.Equal("Fabrikam", call.Called.Info.DisplayName);

            // A chat thread makes an established call a Conference whose participants carry SIP
            // addresses.
            call = (GraphCall)await Send(Event("meeting", "established", "Caller", "", thread: "19:meeting_1@thread.v2"), "meeting");
            Assert.Equal(CallState.Conference, call.State);
            Assert.Equal("Meeting: Ann Archer / Bob Baker", call.Called.Info.DisplayName);
            Assert.Equal(new[] { "sip:ann@contoso.test", "sip:bob@contoso.test" }, call.Participants.Select(p => p.Info.Tel));

            // This event is posted without waiting, since no call should appear. Awaiting the
            // later call relies on in-order handling before checking that this one is absent.
            await Session.Post(Event("sfb", "established", endpointType: "skypeForBusinessVoipPhone"));
            await Send(Event("after-sfb", "established"), "after-sfb");
            Assert.Null((await Session.Ann.Value).Telephony.CallHub.GetCallById("sfb"));
        }

        [Fact]
        public async Task DialsANationalNumberThroughTheTeamsApp()
        {
            var calls = Environment.GetEnvironmentVariable("TEAMS_CALLS");
            await (await Session.Ann.Value).Telephony.MakeCallAsync("020 7946 0123");
            // Polls 50 times at 100 ms, about five seconds, for the national number in
            // international form with + encoded as %2B. An unset variable makes ReadLines throw
            // after the loop.
            for (var i = 0; i < 50 && !(File.Exists(calls) && File.ReadAllText(calls).Contains("4:%2B442079460123")); i++)
                await Task.Delay(100);
            Assert.Equal("msteams:/l/call/0/0?users=4:%2B442079460123", File.ReadLines(calls).Last());
        }
    }
}
