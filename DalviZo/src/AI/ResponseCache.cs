/*
 * Keeps model responses in memory, limited both by age and by entry count, with the least recently
 * used entry evicted first. The dictionary holds the entries while the linked list keeps their
 * keys in use order, oldest first. Every read, write and eviction updates both under one lock.
 * Keys are SHA-256 hashes of provider, model, prompt text and token limit, so other request
 * settings such as temperature play no part in lookup.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace DalviZo.AI
{
    public class ResponseCache
    {
        private readonly int _maxEntries;
        private readonly TimeSpan _ttl;
        private readonly Dictionary<string, CachedEntry> _cache = new Dictionary<string, CachedEntry>(StringComparer.Ordinal);
        private readonly LinkedList<string> _lru = new LinkedList<string>();
        private readonly object _lock = new object();

        public ResponseCache(int maxEntries = 100, TimeSpan? ttl = null)
        {
            // A capacity below one is raised to one. With no lifetime given, entries last 60
            // minutes.
            _maxEntries = Math.Max(1, maxEntries);
            _ttl = ttl ?? TimeSpan.FromMinutes(60);
        }

        public LLMResponse TryGet(ProviderId provider, string model, string sanitizedPrompt, int maxTokens)
        {
            var key = ComputeKey(provider, model, sanitizedPrompt, maxTokens);
            lock (_lock)
            {
                if (!_cache.TryGetValue(key, out var entry)) return null;
                // Age is checked only here, on lookup. An expired entry stays stored, and keeps
                // using space, until it is looked up or evicted.
                if (DateTime.UtcNow - entry.StoredAt > _ttl)
                {
                    _cache.Remove(key);
                    _lru.Remove(key);
                    return null;
                }
                // A hit moves its key to the tail, marking it most recently used.
                _lru.Remove(key);
                _lru.AddLast(key);
                return entry.Response;
            }
        }

        public void Set(ProviderId provider, string model, string sanitizedPrompt, int maxTokens, LLMResponse response)
        {
            if (response == null) return;
            var key = ComputeKey(provider, model, sanitizedPrompt, maxTokens);
            lock (_lock)
            {
                // Replacing an existing key resets its storage time and moves it to the tail
                // without evicting anything, since the count does not grow.
                if (_cache.ContainsKey(key))
                {
                    _cache[key] = new CachedEntry(response);
                    _lru.Remove(key);
                    _lru.AddLast(key);
                    return;
                }
                // Evicts from the head, the least recently used entry, until one slot is free.
                // With capacity 2 holding keys A and B, adding C removes A.
                while (_cache.Count >= _maxEntries && _lru.First != null)
                {
                    var oldest = _lru.First.Value;
                    _cache.Remove(oldest);
                    _lru.RemoveFirst();
                }
                _cache[key] = new CachedEntry(response);
                _lru.AddLast(key);
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                _cache.Clear();
                _lru.Clear();
            }
        }

        public int Count
        {
            get { lock (_lock) { return _cache.Count; } }
        }

        public static string ComputeKey(ProviderId provider, string model, string sanitizedPrompt, int maxTokens)
        {
            // "||" separates the parts before hashing. A null model joins as an empty string, so a
            // null model and an empty model share a key. The result is 64 lowercase hex
            // characters.
            var raw = provider.ToString() + "||" + model + "||" + sanitizedPrompt + "||" + maxTokens.ToString();
            using (var sha = SHA256.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(raw);
                var hash = sha.ComputeHash(bytes);
                var sb = new StringBuilder(hash.Length * 2);
                foreach (var b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        private class CachedEntry
        {
            public LLMResponse Response { get; }
            public DateTime StoredAt { get; }

            public CachedEntry(LLMResponse response)
            {
                Response = response;
                StoredAt = DateTime.UtcNow;
            }
        }
    }
}
