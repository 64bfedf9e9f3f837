// Stand-in for the client SDK's device model: the keep-alive loop, ready state and profiles that the
// client hands to a device plug-in.
using System;
using System.Threading;
using System.Threading.Tasks;
using UC.Common.Contacts;
using UC.Common.Core;
using UC.Common.Exceptions;
using UC.Common.Localization;
using UC.Common.Logging;

namespace UC.Common.Device
{
    public enum DeviceType { GraphDevice, TeamsDesktop }

    public enum DeviceClass { Supernode }

    public enum HookState { On, Off, Held }

    public enum FeatureType { Audio, Availability }

    public interface IFeature { }

    [AttributeUsage(AttributeTargets.Class)]
    public class DeviceDescriptionAttribute : Attribute
    {
        public DeviceDescriptionAttribute(string name) { }

        public DeviceType DeviceType { get; set; }
    }

    public class DeviceLoadInfo
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Domain { get; set; }
        public string Host { get; set; }
        public AccessToken AccessToken { get; set; }
        public string OwnerName { get; set; }
        public string ExternalTel { get; set; }
    }

    public class KeepAliveState
    {
        public object InitialState { get; set; }
        public int NextIterationDelay { get; set; }
    }

    public record DialingEndpointInfo(string Id, string Name, string Description, DeviceClass DeviceClass, bool IsDefault);

    public record DeviceProfile(string Tag)
    {
        public string Username { get; set; }
        public string Server { get; set; }
        public DialingEndpointInfo[] DialingEndpoints { get; set; }
        public AccessToken AccessToken { get; set; }
        public DeviceClass DeviceClass { get; set; }
        public DeviceType DeviceType { get; set; }
    }

    public abstract class DeviceBase
    {
        private CancellationTokenSource _stop;
        private Task _loop = Task.CompletedTask;

        protected DeviceBase(DeviceType deviceType)
        {
            DeviceType = deviceType;
        }

        public DeviceType DeviceType { get; }
        public DeviceLoadInfo LoadInfo { get; private set; }
        public bool IsReady { get; protected set; }
        public Contact OwnerContactExt { get; protected set; }

        public event Action<bool> ReadyChanged;
        public event Action<Exception> Terminated;

        public abstract IFeature GetFeature(FeatureType type);
        protected abstract Task<object> InnerLoad(DeviceLoadInfo cfg);
        protected abstract Task InnerUnload(bool reset);
        protected abstract Task KeepAliveProc(KeepAliveState arg);

        public async Task Load(DeviceLoadInfo info)
        {
            LoadInfo = info;
            var state = new KeepAliveState { InitialState = await InnerLoad(info) };
            _stop = new CancellationTokenSource();
            _loop = Task.Run(() => KeepAlive(state, _stop.Token));
        }

        private async Task KeepAlive(KeepAliveState state, CancellationToken stop)
        {
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    await KeepAliveProc(state);
                }
                catch (TerminateKeepAliveException e)
                {
                    Logger.Exception(e);
                    Terminated?.Invoke(e);
                    return;
                }
                catch (Exception e)
                {
                    Logger.Exception(e);
                }
                await Task.WhenAny(Task.Delay(state.NextIterationDelay, stop));
            }
        }

        public async Task Unload(bool reset)
        {
            _stop?.Cancel();
            await _loop;
            await InnerUnload(reset);
        }

        // The client hears of it on the thread pool, as it hears of every device event.
        protected void ReadyState(bool ready)
        {
            IsReady = ready;
            Task.Run(() => ReadyChanged?.Invoke(ready));
        }

        public Contact CreateContact(ContactInfo info) =>
            info.InternalInfo != null ? new Contact(info) : new ExternalContact(info, AreaProvider.Default.Parse(info.Tel));
    }
}
