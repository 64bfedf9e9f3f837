/*
 * Checks availability and colleague lookups through the peer feature of the shared session, plus
 * one extra session signed in under a second account. Hook state changes are expected to show up
 * in the user's own availability. The tests set the hook back On so the shared session is left as
 * found.
 */
using System.Linq;
using System.Threading.Tasks;
using UC.Common;
using UC.Common.Device;
using UC.Common.Device.Features;
using Xunit;

namespace Device.Graph.Tests
{
    public class PeerTests
    {
        /// <summary>
        /// Only the address is filled, as both IM and e-mail address. Monitoring and unmonitoring
        /// therefore match peers by address, not by instance.
        /// </summary>
        private static Peer PeerOf(Session session, string address) => new(session.Peers, null, null, address, address, false, null);

        [Fact]
        public async Task MarksOwnAvailabilityOutOfOffice()
        {
            var bob = await Session.Start("bob@contoso.test");
            Assert.Equal(new AvailabilityPair(Availability.BusyOrOor, "Out of office"), await bob.Peers.FetchMyAvailability());
            // Off hook is expected to put in-call first while keeping the out-of-office text.
            await bob.Device.UpdateHookState(HookState.Off);
            Assert.Equal(new AvailabilityPair(Availability.InCall, "In a call, Out of office"), await bob.Peers.FetchMyAvailability());
            await bob.Device.UpdateHookState(HookState.On);
            await bob.Device.Unload(false);
        }

        [Fact]
        public async Task SetsPresenceFromTheHookState()
        {
            var ann = await Session.Ann.Value;
            // Held is expected to count as in a call too. The wait is set up before the change.
            var changed = Session.Wait<AvailabilityPair>(h => ann.Peers.MyAvailabilityChanged += h, a => a.Availability == Availability.InCall);
            await ann.Device.UpdateHookState(HookState.Held);
            Assert.Equal("In a call", (await changed).Text);
            await ann.Device.UpdateHookState(HookState.On);
            Assert.Equal(new AvailabilityPair(Availability.Available, "Available"), await ann.Peers.FetchMyAvailability());
        }

        [Fact]
        public async Task ListsColleaguesWithAMailAddress()
        {
            var peers = await (await Session.Ann.Value).Peers.FetchPeers();
            Assert.Equal(new[] { "ann@contoso.test", "bob@contoso.test", "cara@contoso.test" }, peers.Select(p => p.EmailAddress));
        }

        [Fact]
        public async Task MonitorsAColleagueUntilUnmonitored()
        {
            var ann = await Session.Ann.Value;
            var cara = await ann.Peers.MonitorPeer(PeerOf(ann, "cara@contoso.test"));
            var info = await Session.Wait<PeerInfo>(h => cara.Info.Updated += h);
            // The first update for this colleague is expected to carry an unlisted status as
            // Undefined with its raw text, and to show the colleague online.
            Assert.Equal((new AvailabilityPair(Availability.Undefined, "FocusTime"), true), (info.Values["Availability"], info.Values["IsOnline"]));

            // Monitoring one's own address lets the hook change reach this peer's info as well.
            var self = await ann.Peers.MonitorPeer(PeerOf(ann, "ann@contoso.test"));
            var inCall = Session.Wait<PeerInfo>(h => self.Info.Updated += h, i => ((AvailabilityPair)i.Values["Availability"]).Availability == Availability.InCall);
            await ann.Device.UpdateHookState(HookState.Off);
            await inCall;
            await ann.Device.UpdateHookState(HookState.On);

            await ann.Peers.UnmonitorPeer(PeerOf(ann, "cara@contoso.test"));
            await ann.Peers.UnmonitorPeer(PeerOf(ann, "ann@contoso.test"));
            Assert.Empty(ann.Peers.GetMonitoredPeers(true));
        }

        [Fact]
        public async Task FetchesProfilesWithAndWithoutPhoto()
        {
            var ann = await Session.Ann.Value;
            var mine = await ann.Peers.FetchMyProfile();
            // 70 is the expected photo's byte length. The second profile is expected to have no
            // photo, so Photo is null.
            Assert.Equal(("Ann Archer", "Account manager", 70), (mine.Fullname, mine.Description, mine.Photo.Data.Length));
            var bob = await ann.Peers.FetchPeerProfile(PeerOf(ann, "bob@contoso.test"));
            Assert.Equal(("Bob Baker", "Engineer", null), (bob.Fullname, bob.Description, bob.Photo));
        }
    }
}
