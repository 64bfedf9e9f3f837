// Signs in and loads the device as example/Program.cs does, against the running stand-ins.
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Device.Graph;
using Newtonsoft.Json;
using UC.Common;
using UC.Common.Core;
using UC.Common.Device;
using UC.Common.Device.Features;
using UC.Common.Licensing;
using UC.Common.Storage;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Device.Graph.Tests
{
    /// <summary>
    /// Holds one signed-in user with its provider, credentials, profile and loaded device. Each
    /// instance gets a fresh storage folder under the temp path.
    /// </summary>
    public class Session
    {
        public FileKeyValueStorageFactory Storage = new(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
        public GraphProvider Provider;
        public LoginCredentials Credentials;
        public UserProfile Profile;
        public GraphDevice Device;
        public Task<Exception> Terminated;
        /// <summary>
        /// Started once, on first use, and shared by the tests. Test parallelization is disabled
        /// for the assembly, so tests never use it, or the process-wide LOGIN_HINT variable, at the
        /// same time.
        /// </summary>
        public static readonly Lazy<Task<Session>> Ann = new(() => Start());
        public TelephonyFeature<GraphDevice> Telephony => (TelephonyFeature<GraphDevice>)Device.GetFeature(FeatureType.Audio);
        public PeerFeature<GraphDevice> Peers => (PeerFeature<GraphDevice>)Device.GetFeature(FeatureType.Availability);

        public static async Task<Session> SignIn(string loginHint = null, Session session = null)
        {
            session ??= new Session();
            // A null hint removes the variable, so no hint from an earlier sign-in carries over.
            Environment.SetEnvironmentVariable("LOGIN_HINT", loginHint);
            session.Provider = new GraphProvider(session.Storage);
            session.Credentials = await session.Provider.ProvideCredentials(new LoginCredentials(), "GraphProvider", false);
            session.Profile = await session.Provider.GetUserProfile(session.Credentials);
            return session;
        }

        public static async Task<Session> Start(string loginHint = null, string username = null)
        {
            var session = await SignIn(loginHint);
            session.Device = new GraphDevice(session.Storage);
            // Both waits are attached before Load so that neither the first availability push nor
            // an early termination is missed. This needs GetFeature to answer before Load.
            var first = Wait<AvailabilityPair>(h => session.Peers.MyAvailabilityChanged += h);
            session.Terminated = Wait<Exception>(h => session.Device.Terminated += h);
            await session.Device.Load(new DeviceLoadInfo
            {
                Username = username ?? session.Credentials.Username, AccessToken = session.Credentials.AccessToken,
                OwnerName = session.Profile.Name, ExternalTel = session.Profile.ExternalTel
            });
            // Only a load under the signed-in account waits for that first availability.
            if (username == null)
                await first;
            return session;
        }

        public static Task<T> Wait<T>(Action<Action<T>> subscribe, Func<T, bool> match = null)
        {
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            // With no match, match?.Invoke gives null, and null != false is true, so any value
            // completes the task. TrySetResult ignores later values.
            subscribe(value => { if (match?.Invoke(value) != false) done.TrySetResult(value); });
            // Continuations run asynchronously, not on the thread raising the event. After 20
            // seconds the task fails with TimeoutException.
            return done.Task.WaitAsync(TimeSpan.FromSeconds(20));
        }

        public static async Task Post(object callEvent)
        {
            using var http = new HttpClient();
            var response = await http.PostAsync("https://127.0.0.1:5443/bot/calls", new StringContent(JsonConvert.SerializeObject(callEvent)));
            // Any non-success status throws HttpRequestException, which fails the test at once.
            response.EnsureSuccessStatusCode();
        }
    }
}
