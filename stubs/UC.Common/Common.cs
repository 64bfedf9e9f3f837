// Stand-in for the client SDK's common pieces: availability, contacts, branding, phone areas, locks,
// exceptions and images.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Nito.AsyncEx;
using PhoneNumbers;
using UC.Common.Extensions;
using UC.Common.Logging;

namespace UC.Common
{
    public enum Availability
    {
        Undefined, Available, AvailableIdle, Away, BeRightBack, Busy, BusyIdle, DoNotDisturb, InCall, InConference,
        InMeeting, InSystem, Offline, BusyOrOor, Presenting, InMotion, UrgentInterruptionsOnly, Unavailable
    }

    public record AvailabilityPair(Availability Availability, string Text)
    {
        public static AvailabilityPair None { get; } = new(Availability.Undefined, null);
    }
}

namespace UC.Common.Contacts
{
    public class ContactInfo
    {
        public ContactInfo() { }

        public ContactInfo(string tel, string displayName, string id)
        {
            Tel = tel;
            DisplayName = displayName;
            Id = id;
        }

        public string Tel { get; set; }
        public string DisplayName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Id { get; set; }
        public InternalContactInfo InternalInfo { get; set; }
        public ExternalContactInfo ExternalInfo { get; set; }

        public class InternalContactInfo
        {
            public string Department { get; set; }
            public string Email { get; set; }
            public string Location { get; set; }
            public string ImAddress { get; set; }
        }

        public class ExternalContactInfo { }
    }

    public class Contact(ContactInfo info)
    {
        public ContactInfo Info { get; } = info;

        public override string ToString() => Info.DisplayName.IsNullOrEmpty() ? Info.Tel : $"{Info.DisplayName} <{Info.Tel ?? Info.Id}>";
    }

    public class ExternalContact(ContactInfo info, Localization.AreaNumber number) : Contact(info)
    {
        public Localization.AreaNumber Number { get; } = number;
    }
}

namespace UC.Common.Localization
{
    public record AreaNumber(string Area, string Tel, bool IsValid);

    public class AreaProvider
    {
        private readonly PhoneNumberUtil _util = PhoneNumberUtil.GetInstance();

        public static AreaProvider Default { get; } = new();

        // Area is the region of an international number; anything that isn't one has no area.
        public AreaNumber Parse(string tel) => CreateNumber(tel, null);

        public AreaNumber CreateNumber(string dialString, string area)
        {
            try
            {
                var number = _util.Parse(dialString, area);
                return new AreaNumber(_util.GetRegionCodeForNumber(number), _util.Format(number, PhoneNumberFormat.E164).TrimStart('+'), _util.IsValidNumber(number));
            }
            catch (NumberParseException)
            {
                return new AreaNumber(null, dialString, false);
            }
        }
    }
}

namespace UC.Common.Branding
{
    public class BrandingSettings
    {
        private readonly Lazy<Dictionary<string, string>> _values = new(() =>
        {
            var path = Path.Combine(AppContext.BaseDirectory, "branding.json");
            return File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) : new();
        });

        public string TryGetStringOrDefault(string key, string defaultValue = null) => _values.Value.GetValueOrDefault(key, defaultValue);

        public string GetString(string key) => _values.Value[key];
    }

    public class GraphSettings
    {
        private static Lazy<string> Setting(string key, string defaultValue = null) => new(() => Branding.Current.TryGetStringOrDefault(key, defaultValue));

        public Lazy<string> ClientId { get; } = Setting("GraphClientIdString");
        public Lazy<string> ClientSecret { get; } = Setting("GraphClientSecretString");
        public Lazy<string> Scope { get; } = Setting("GraphScopeString", "https://graph.microsoft.com/.default");
        public Lazy<string> SessionId { get; } = Setting("GraphSessionIdString");
        public Lazy<bool> UseBeta { get; } = new(() => Branding.Current.TryGetStringOrDefault("GraphUseBetaBoolean").ToSafe(true));
        public Lazy<string> GraphUrl { get; } = Setting("GraphUrlString", "https://graph.microsoft.com");
        public Lazy<string> LoginUrl { get; } = Setting("GraphLoginUrlString", "https://login.microsoftonline.com");
    }

    public static class Branding
    {
        public static BrandingSettings Current { get; } = new();
        public static GraphSettings Graph { get; } = new();
    }
}

namespace UC.Common.Exceptions
{
    public class TerminateKeepAliveException(string message, Exception innerException) : Exception(message, innerException);
}

namespace UC.Common.Graphics
{
    public record RawImage(byte[] Data);
}

namespace UC.Common.Misc
{
    public class AsyncLocked<T>
    {
        private readonly AsyncReaderWriterLock _lock = new();
        private T _object;

        public async Task UpdateObject(Func<T, Task<T>> update)
        {
            using (await _lock.WriterLockAsync())
                _object = await update(_object);
        }

        public Task ReaderLock(Func<T, Task> action) => ReaderLockForResult(async o => { await action(o); return true; });

        public async Task<TResult> ReaderLockForResult<TResult>(Func<T, Task<TResult>> func, bool useCache = false, bool suppressErrors = false)
        {
            try
            {
                if (useCache)
                    return await func(_object);
                using (await _lock.ReaderLockAsync())
                    return await func(_object);
            }
            catch (Exception e) when (suppressErrors)
            {
                Logger.Exception(e);
                return default;
            }
        }
    }
}

namespace UC.Common.Utils
{
    public static class TaskUtils
    {
        public static async Task WaitSilent(Func<Task> action)
        {
            try
            {
                await action();
            }
            catch (Exception e)
            {
                Logger.Exception(e);
            }
        }
    }

    public class AsyncDuplicateLock
    {
        private readonly ConcurrentDictionary<object, AsyncLock> _locks = new();

        public AwaitableDisposable<IDisposable> LockAsync(object key) => _locks.GetOrAdd(key, _ => new AsyncLock()).LockAsync();
    }
}
