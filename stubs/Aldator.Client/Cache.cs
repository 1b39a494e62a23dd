// Stand-in for the Aldator grid client (Cache), which cannot be had here.
using System;
using System.IO;
using Aldator.Client.KeyEncoding;

namespace Aldator.Client
{
    /// <summary>
    /// One named cache of the grid. Values are kept as the bytes the serializer writes and are
    /// read back through the deserializer.
    /// </summary>
    /// <typeparam name="TKey">The key type.</typeparam>
    /// <typeparam name="TValue">The value type.</typeparam>
    public sealed class Cache<TKey, TValue>
    {
        private readonly string _cacheName;
        private readonly GridConnection _connection;
        private readonly Action<TValue, Stream> _serializer;
        private readonly Func<Stream, TValue> _deserializer;
        private readonly LegacyStringKeyEncoder _keyEncoder;

        internal Cache(string cacheName, GridConnection connection, Action<TValue, Stream> serializer, Func<Stream, TValue> deserializer, LegacyStringKeyEncoder keyEncoder)
        {
            _cacheName = cacheName;
            _connection = connection;
            _serializer = serializer;
            _deserializer = deserializer;
            _keyEncoder = keyEncoder;
        }

        /// <summary>
        /// Stores <paramref name="value"/> under <paramref name="key"/>, replacing any value stored there.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        public void AddOrUpdate(TKey key, TValue value)
        {
            string encodedKey = _keyEncoder.Encode(key);
            using (var stream = new MemoryStream())
            {
                _serializer(value, stream);
                _connection.Store(_cacheName, encodedKey, stream.ToArray());
            }
        }

        /// <summary>
        /// Reads the value stored under <paramref name="key"/>.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns><see cref="ServerResult.Retrieved"/> with the value, or <see cref="ServerResult.ObjectNotFound"/>.</returns>
        public CacheResponse<TKey, TValue> Read(TKey key)
        {
            return Read(key, new ReadOptions());
        }

        /// <summary>
        /// Reads the value stored under <paramref name="key"/>.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="options">The read options.</param>
        /// <returns><see cref="ServerResult.Retrieved"/> with the value, or <see cref="ServerResult.ObjectNotFound"/>.</returns>
        public CacheResponse<TKey, TValue> Read(TKey key, ReadOptions options)
        {
            if (!_connection.TryLoad(_cacheName, _keyEncoder.Encode(key), out byte[] bytes))
            {
                return new CacheResponse<TKey, TValue>(ServerResult.ObjectNotFound, default);
            }

            using (var stream = new MemoryStream(bytes, false))
            {
                return new CacheResponse<TKey, TValue>(ServerResult.Retrieved, _deserializer(stream));
            }
        }
    }
}
