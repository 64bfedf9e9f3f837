// The client's part: signs in, loads the Teams device and runs commands typed on stdin.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Device.Graph;
using UC.Common.Contacts;
using UC.Common.Device;
using UC.Common.Device.Features;
using UC.Common.IO;
using UC.Common.Licensing;
using UC.Common.Storage;

// Sign-in and the device share this one storage factory. Its folder is DEVICE_GRAPH_STORAGE when
// that is set, or else a Device.Graph folder under the user's local application data.
var storage = new FileKeyValueStorageFactory(Environment.GetEnvironmentVariable("DEVICE_GRAPH_STORAGE")
    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Device.Graph"));
var provider = new GraphProvider(storage);
var credentials = await ((ICredentialsProvider)provider).ProvideCredentials(new LoginCredentials(), provider.Id, false);
var userProfile = await ((IProfileProvider)provider).GetUserProfile(credentials);
// Single throws unless the account has exactly one device profile, and that unhandled exception
// ends the program before any device is created.
var deviceProfile = (await ((IProfileProvider)provider).GetDeviceProfiles(credentials)).Single();
Console.WriteLine($"Signed in: {credentials.Username} ({credentials.LicensingUsername})");
Console.WriteLine(userProfile);
// DialingEndpoints.Single likewise throws unless the profile has exactly one dialing endpoint.
Console.WriteLine($"Device: {deviceProfile.Tag} {deviceProfile.DeviceType} {deviceProfile.DeviceClass}, dialing through {deviceProfile.DialingEndpoints.Single().Name}");

var device = new GraphDevice(storage);
// The first ready signal or a termination completes this, so the wait below also ends when the
// device stops without ever becoming ready. TrySetResult lets later events pass without throwing.
var ready = new TaskCompletionSource();
// The handlers are attached before Load, so events raised while loading are still seen.
device.ReadyChanged += isReady => { Console.WriteLine(isReady ? "Device ready" : "Device not ready"); if (isReady) ready.TrySetResult(); };
device.Terminated += e => { Console.WriteLine("Device stopped: " + e.Message); ready.TrySetResult(); };
// These casts throw InvalidCastException if the device returns a feature of another type.
var telephony = (TelephonyFeature<GraphDevice>)device.GetFeature(FeatureType.Audio);
var peers = (PeerFeature<GraphDevice>)device.GetFeature(FeatureType.Availability);
telephony.CallHub.CallChanged += (change, call) => Console.WriteLine(
    $"Call {change}: {call.Id} {call.State}, caller {call.Caller}, called {call.Called}, participants [{string.Join(", ", call.Participants.Select(p => p.ToString()))}], actions {call.Actions}");
peers.MyAvailabilityChanged += availability => Console.WriteLine($"My availability: {availability.Availability} \"{availability.Text}\"");
// Load gets the signed-in user's token and the device profile's server. Readiness is awaited
// separately below, not taken from Load.
await device.Load(new DeviceLoadInfo
{
    Username = credentials.Username,
    AccessToken = credentials.AccessToken,
    Host = deviceProfile.Server,
    OwnerName = userProfile.Name,
    ExternalTel = userProfile.ExternalTel
});
await ready.Task;

// Builds a Peer from the typed address alone, passing null or false for every other argument.
Peer PeerOf(string address) => new(peers, null, null, address, address, false, null);
string Describe(PeerProfile p) => $"{p.Fullname}, {p.Description}, " + (p.Photo == null ? "no photo" : $"photo of {p.Photo.Data.Length} bytes");

string line;
while ((line = Console.ReadLine()) != null)
{
    // Splits into at most two parts, the command and the rest of the line, so "call 0123 456"
    // gives the argument "0123 456". An empty line yields no parts, so the command is null and the
    // help text is printed.
    var words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    var argument = words.ElementAtOrDefault(1);
    try
    {
        switch (words.FirstOrDefault())
        {
            case "me":
                var mine = await peers.FetchMyAvailability();
                Console.WriteLine($"Availability: {mine.Availability} \"{mine.Text}\"; profile: {Describe(await peers.FetchMyProfile())}");
                Console.WriteLine($"Supported: {string.Join(", ", peers.SupportedAvailabilities)}; caps: {string.Join(", ", peers.Caps)}");
                break;
            case "peers":
                foreach (var peer in await peers.FetchPeers())
                    Console.WriteLine($"{peer.Id} {peer.Contact} {peer.EmailAddress}");
                break;
            case "profile":
                Console.WriteLine(Describe(await peers.FetchPeerProfile(PeerOf(argument))));
                break;
            case "monitor":
                var monitored = await peers.MonitorPeer(PeerOf(argument));
                if (monitored == null)
                    Console.WriteLine("Cannot monitor " + argument);
                else
                    monitored.Info.Updated += info => Console.WriteLine($"Peer {argument}: {info.Values["Availability"]}, online {info.Values["IsOnline"]}");
                break;
            case "unmonitor":
                await peers.UnmonitorPeer(PeerOf(argument));
                break;
            case "call":
                await telephony.MakeCallAsync(argument);
                break;
            case "hook":
                // Parsing ignores case, so "ON" works. An unknown word throws ArgumentException,
                // which the catch below prints.
                await device.UpdateHookState(Enum.Parse<HookState>(argument, true));
                break;
            case "logout":
                // logout and quit differ only in the flag passed to Unload. Returning here ends
                // the program without reaching the final Unload.
                await device.Unload(true);
                return;
            case "quit":
                await device.Unload(false);
                return;
            default:
                Console.WriteLine("Commands: me, peers, profile ADDR, monitor ADDR, unmonitor ADDR, call NUMBER, hook on|off|held, logout, quit");
                break;
        }
    }
    catch (Exception e)
    {
        // A failing command is reported and the loop keeps reading.
        Console.WriteLine("Failed: " + e.Message);
    }
}
// Reached when standard input ends, because ReadLine then returns null.
await device.Unload(false);
