// Stand-in for the client SDK's features: telephony with its call hub, and peers with their
// availability.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UC.Common.Contacts;
using UC.Common.Graphics;

namespace UC.Common.Device.Features
{
    public enum CallState { Incoming, Dialing, Ringing, Talking, Conference, Terminated }

    public enum CallDirection { Incoming, Outgoing }

    public enum UpdateCallAction { None }

    public enum UpdateResult { Unchanged, Changed }

    [Flags]
    public enum CallAction
    {
        None = 0, Answer = 1, Hangup = 2, Mute = 4, UnMute = 8, Hold = 16, Resume = 32, SendDigits = 64,
        PictureInPicture = 128, Forward = 256, Transfer = 512, Conference = 1024
    }

    public interface ITelephonyFeature : IFeature
    {
        CallHub CallHub { get; }
    }

    public record PreparedNumber(string DialString);

    public class DialingEndpoint { }

    public class CallUpdateInfo(string id, CallState state)
    {
        public string Id { get; } = id;
        public CallState State { get; } = state;
        public Contact Caller { get; set; }
        public Contact Called { get; set; }
        public Contact[] Participants { get; set; }
        public CallDirection? Direction { get; set; }
        public object Data { get; set; }
    }

    public class Call
    {
        protected Call(ITelephonyFeature parent, CallUpdateInfo info)
        {
            Id = info.Id;
            Apply(info);
        }

        public string Id { get; }
        public CallState State { get; private set; }
        public Contact Caller { get; private set; }
        public Contact Called { get; private set; }
        public Contact[] Participants { get; private set; } = Array.Empty<Contact>();
        public CallDirection Direction { get; private set; }
        public object Data { get; private set; }

        public virtual CallAction Actions => State switch
        {
            CallState.Ringing => CallAction.Answer | CallAction.Hangup | CallAction.Forward,
            CallState.Dialing => CallAction.Hangup,
            CallState.Talking or CallState.Conference => CallAction.Hangup | CallAction.Mute | CallAction.UnMute | CallAction.Hold |
                CallAction.SendDigits | CallAction.PictureInPicture | CallAction.Transfer | CallAction.Conference,
            _ => CallAction.None
        };

        public virtual UpdateResult Update(CallUpdateInfo info)
        {
            var changed = info.State != State;
            Apply(info);
            return changed ? UpdateResult.Changed : UpdateResult.Unchanged;
        }

        private void Apply(CallUpdateInfo info)
        {
            State = info.State;
            Caller = info.Caller ?? Caller;
            Called = info.Called ?? Called;
            Participants = info.Participants ?? Participants;
            Direction = info.Direction ?? Direction;
            Data = info.Data ?? Data;
        }
    }

    public class CallHub(Func<CallUpdateInfo, Call> createCall)
    {
        private readonly ConcurrentDictionary<string, Call> _calls = new();

        public event Action<string, Call> CallChanged;

        public Call GetCallById(string id) => _calls.GetValueOrDefault(id);

        public void UpdateCall(CallUpdateInfo info, UpdateCallAction action)
        {
            var added = false;
            var call = _calls.GetOrAdd(info.Id, _ => { added = true; return createCall(info); });
            if (!added)
                call.Update(info);
            CallChanged?.Invoke(added ? "added" : "changed", call);
        }

        public void RemoveCallByHostId(string id, bool notify)
        {
            if (_calls.TryRemove(id, out var call) && notify)
                CallChanged?.Invoke("removed", call);
        }
    }

    public abstract class TelephonyFeature<T> : ITelephonyFeature where T : DeviceBase
    {
        protected TelephonyFeature(T device)
        {
            Device = device;
            CallHub = new CallHub(CreateCall);
        }

        public T Device { get; }
        public CallHub CallHub { get; }

        public abstract Call CreateCall(CallUpdateInfo info);

        public Task<Call> MakeCallAsync(string number) => InnerMakeCallAsync(new PreparedNumber(number), null);

        protected abstract Task<Call> InnerMakeCallAsync(PreparedNumber destination, DialingEndpoint dialingEndpoint, string origin = null);
    }

    [Flags]
    public enum PeerFeatureCap { Profile = 1, Availability = 2, MonitorAgents = 4 }

    public record MonitorResult(int Code, string Text)
    {
        public static MonitorResult Valid { get; } = new(0, "Valid");
        public static MonitorResult Invalid { get; } = new(2, "Invalid address");
        public static MonitorResult Detached { get; } = new(3, "Not connected");
    }

    public class PeerProfile
    {
        public string Fullname { get; set; }
        public string Description { get; set; }
        public RawImage Photo { get; set; }
    }

    // The stand-in keeps only what the plug-in and the example read.
#pragma warning disable CS9113
    public class Peer(IFeature feature, string id, Contact contact, string imAddress, string emailAddress, bool isOnline, AvailabilityPair availability)
    {
        public string Id { get; } = id;
        public Contact Contact { get; } = contact;
        public string ImAddress { get; } = imAddress;
        public string EmailAddress { get; } = emailAddress;

        public bool TryGetImAddress(out string addr) => !string.IsNullOrEmpty(addr = ImAddress);

        public bool TryGetEmailAddress(out string addr) => !string.IsNullOrEmpty(addr = EmailAddress);
    }
#pragma warning restore CS9113

    public class PeerInfo
    {
        public Dictionary<string, object> Values { get; } = new();

        public event Action<PeerInfo> Updated;

        public void UpdateFrom(Dictionary<string, object> values)
        {
            foreach (var pair in values)
                Values[pair.Key] = pair.Value;
            Updated?.Invoke(this);
        }
    }

    public class MonitoredPeer(Peer peer)
    {
        public PeerInfo Info { get; } = new();

        public Peer ToPeer(IFeature feature) => peer;
    }

    public abstract class PeerFeature<T>(T device) : IFeature, IDisposable where T : DeviceBase
    {
        private readonly ConcurrentDictionary<string, MonitoredPeer> _monitored = new(StringComparer.OrdinalIgnoreCase);

        public T Device { get; } = device;

        public abstract Availability[] SupportedAvailabilities { get; }
        public abstract PeerFeatureCap[] Caps { get; }

        public event Action<AvailabilityPair> MyAvailabilityChanged;

        public abstract Task<AvailabilityPair> FetchMyAvailability();
        public abstract Task<Peer[]> FetchPeers();
        public abstract Task<PeerProfile> FetchMyProfile();
        public abstract Task<PeerProfile> FetchPeerProfile(Peer peer);
        protected abstract Task<MonitorResult> InnerMonitorPeer(Peer peer);
        protected abstract Task InnerUnmonitorPeer(Peer peer);

        protected void OnMyAvailabilityChanged(AvailabilityPair availability) => MyAvailabilityChanged?.Invoke(availability);

        public async Task<MonitoredPeer> MonitorPeer(Peer peer)
        {
            var result = await InnerMonitorPeer(peer);
            return result == MonitorResult.Valid ? _monitored[Key(peer)] = new MonitoredPeer(peer) : null;
        }

        public async Task UnmonitorPeer(Peer peer)
        {
            await InnerUnmonitorPeer(peer);
            _monitored.TryRemove(Key(peer), out _);
        }

        public MonitoredPeer[] GetMonitoredPeers(bool includeOffline) => _monitored.Values.ToArray();

        public void Dispose() => _monitored.Clear();

        private static string Key(Peer peer) => peer.EmailAddress ?? peer.ImAddress;
    }
}
