// Stand-in for the client SDK's infrastructure: logging, HTTP helpers, file storage and extensions.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using UC.Common.Logging;

namespace UC.Common.Logging
{
    public enum DataDirection { TX, RX }

    // Writes to the file that UC_LOG names, else to device-graph.log in the temp folder.
    public static class Logger
    {
        private static readonly string LogPath = Environment.GetEnvironmentVariable("UC_LOG") ?? Path.Combine(Path.GetTempPath(), "device-graph.log");

        public static void Write(string line)
        {
            lock (LogPath)
                File.AppendAllText(LogPath, $"{DateTime.Now:HH:mm:ss.fff} {line}{Environment.NewLine}");
        }

        public static void Warning(string message) => Write("WARN " + message);

        public static void Exception(Exception e) => Write("ERROR " + e);
    }

    public static class DataLogger
    {
        public static void Log(string tag, DataDirection direction, object data) => Logger.Write($"{tag} {direction} {data}");
    }
}

namespace UC.Common.Networking
{
    public class HttpClientFactory
    {
        public static HttpClientFactory Default { get; } = new();

        public HttpClient CreateHttpClient(Func<HttpMessageHandler, HttpMessageHandler> wrap) => new(wrap(new HttpClientHandler()));
    }

    public class HttpClientLoggingHandler2(HttpMessageHandler innerHandler, Action<HttpRequestMessage> requestLogger, Action<HttpResponseMessage> responseLogger)
        : DelegatingHandler(innerHandler)
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            requestLogger(request);
            var response = await base.SendAsync(request, cancellationToken);
            responseLogger(response);
            return response;
        }
    }

    public static class HttpClientExtensions
    {
        public static async Task<string> PostContentForResultAsString(this HttpClient client, string url, HttpContent content, Dictionary<string, string> headers = null)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
            foreach (var header in headers ?? new())
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            using var response = await client.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"{(int)response.StatusCode} {response.ReasonPhrase}: {body}", null, response.StatusCode);
            return body;
        }

        public static Task<string> PostJsonForResultAsString(this HttpClient client, string url, object body, Dictionary<string, string> headers) =>
            client.PostContentForResultAsString(url, new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"), headers);
    }
}

namespace UC.Common.Storage
{
    public interface IKeyValueStorage
    {
        Task<byte[]> Get(string key);
        Task Set(string key, byte[] value);
        Task Remove(string key);
    }

    public interface IKeyValueStorageFactory
    {
        IKeyValueStorage GetCommonStorage();
    }

    // One file a key, in a folder of the client's storage.
    public class FileKeyValueStorage(string folder) : IKeyValueStorage
    {
        private string PathOf(string key) => Path.Combine(Directory.CreateDirectory(folder).FullName, Uri.EscapeDataString(key));

        public async Task<byte[]> Get(string key) => File.Exists(PathOf(key)) ? await File.ReadAllBytesAsync(PathOf(key)) : null;

        public Task Set(string key, byte[] value) => File.WriteAllBytesAsync(PathOf(key), value);

        public Task Remove(string key)
        {
            File.Delete(PathOf(key));
            return Task.CompletedTask;
        }
    }

    public class FileKeyValueStorageFactory(string folder) : IKeyValueStorageFactory
    {
        public IKeyValueStorage GetCommonStorage() => new FileKeyValueStorage(Path.Combine(folder, "common"));
    }
}

namespace UC.Common.Extensions
{
    public static class Extensions
    {
        public static bool IsNullOrEmpty(this string s) => string.IsNullOrEmpty(s);

        // The text before the first separator, or all of it when there is none.
        public static string SplitLeft(this string s, string separator)
        {
            var i = s.IndexOf(separator, StringComparison.Ordinal);
            return i < 0 ? s : s.Substring(0, i);
        }

        // The text after the first separator, or all of it when there is none.
        public static string SplitRight(this string s, string separator)
        {
            var i = s.IndexOf(separator, StringComparison.Ordinal);
            return i < 0 ? s : s.Substring(i + separator.Length);
        }

        // A substring clamped to the string's bounds.
        public static string SafeSubstring(this string s, int start, int length) =>
            start >= s.Length ? "" : s.Substring(start, Math.Min(length, s.Length - start));

        public static bool ToSafe(this string s, bool defaultValue) => bool.TryParse(s, out var value) ? value : defaultValue;

        public static T Cast<T>(this object o) => (T)o;

        public static TResult IfNull<T, TResult>(this T o, Func<TResult> whenNull, Func<T, TResult> whenNotNull) => o == null ? whenNull() : whenNotNull(o);

        public static IEnumerable<T> ToEnumerableWithNullCheck<T>(this IEnumerable<T> items) => items ?? Enumerable.Empty<T>();

        public static void RemoveWhere<TKey, TValue>(this ConcurrentDictionary<TKey, TValue> dictionary, Func<KeyValuePair<TKey, TValue>, bool> predicate)
        {
            foreach (var pair in dictionary.Where(predicate))
                dictionary.TryRemove(pair.Key, out _);
        }

        public static async Task<byte[]> ReadFullyAsync(this Stream stream)
        {
            using var memory = new MemoryStream();
            await stream.CopyToAsync(memory);
            return memory.ToArray();
        }
    }
}
