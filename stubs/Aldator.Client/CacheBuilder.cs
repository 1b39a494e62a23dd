// Stand-in for the Aldator grid client (CacheBuilder), which cannot be had here.
using System;
using System.IO;
using Aldator.Client.KeyEncoding;

namespace Aldator.Client
{
    /// <summary>
    /// Builds a <see cref="Cache{TKey, TValue}"/> over one named cache of a grid connection.
    /// </summary>
    /// <typeparam name="TKey">The key type.</typeparam>
    /// <typeparam name="TValue">The value type.</typeparam>
    public sealed class CacheBuilder<TKey, TValue>
    {
        private readonly string _cacheName;
        private readonly GridConnection _connection;
        private Action<TValue, Stream> _serializer;
        private Func<Stream, TValue> _deserializer;
        private LegacyStringKeyEncoder _keyEncoder;

        /// <summary>
        /// Starts a cache over the cache (namespace) <paramref name="cacheName"/> of <paramref name="connection"/>.
        /// </summary>
        /// <param name="cacheName">The cache name.</param>
        /// <param name="connection">The grid connection.</param>
        public CacheBuilder(string cacheName, GridConnection connection)
        {
            _cacheName = cacheName;
            _connection = connection;
        }

        /// <summary>
        /// Sets how values are written to and read from the grid.
        /// </summary>
        /// <param name="serializer">Writes a value to a stream.</param>
        /// <param name="deserializer">Reads a value from a stream.</param>
        /// <returns>This builder.</returns>
        public CacheBuilder<TKey, TValue> SetSerialization(Action<TValue, Stream> serializer, Func<Stream, TValue> deserializer)
        {
            _serializer = serializer;
            _deserializer = deserializer;
            return this;
        }

        /// <summary>
        /// Sets how keys are turned into grid keys.
        /// </summary>
        /// <param name="keyEncoder">The key encoder.</param>
        /// <returns>This builder.</returns>
        public CacheBuilder<TKey, TValue> SetKeyEncoder(LegacyStringKeyEncoder keyEncoder)
        {
            _keyEncoder = keyEncoder;
            return this;
        }

        /// <summary>
        /// Builds the cache. Without a serialization set, only byte array values can be kept (stored as they are).
        /// </summary>
        /// <returns>The cache.</returns>
        public Cache<TKey, TValue> Build()
        {
            if (_serializer == null)
            {
                _serializer = (value, stream) => stream.Write((byte[])(object)value);
                _deserializer = stream =>
                {
                    var buffer = new MemoryStream();
                    stream.CopyTo(buffer);
                    return (TValue)(object)buffer.ToArray();
                };
            }

            return new Cache<TKey, TValue>(_cacheName, _connection, _serializer, _deserializer, _keyEncoder);
        }
    }
}
