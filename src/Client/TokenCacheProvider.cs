/*
 * Keeps an MSAL token cache under one key of a key-value store, GraphTokenCache unless another key
 * is given. Bind hooks the cache so each access first loads the stored bytes, and the bytes are
 * written back only when MSAL reports a change. Erase deletes the stored key.
 */
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using UC.Common.Storage;

namespace Device.Graph.Client
{
    public class TokenCacheProvider
    {
        private readonly IKeyValueStorage _storage;
        private readonly string _storageKey;

        public TokenCacheProvider(IKeyValueStorage storage, string storageKey = null)
        {
            _storage = storage;
            _storageKey = storageKey ?? "GraphTokenCache";
        }

        public void Bind(ITokenCache cache)
        {
            cache.SetBeforeAccessAsync(async args => args.TokenCache.DeserializeMsalV3(await _storage.Get(_storageKey)));
            cache.SetAfterAccessAsync(async args =>
            {
                if (args.HasStateChanged)
                    await _storage.Set(_storageKey, args.TokenCache.SerializeMsalV3());
            });
        }

        public Task Erase()
        {
            return _storage.Remove(_storageKey);
        }
    }
}
