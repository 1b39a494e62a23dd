// Stand-in for the Aldator grid client (GridConnection), which cannot be had here: an in-process
// grid whose store lives as long as the process.
using System;
using System.Collections.Concurrent;

namespace Aldator.Client
{
    /// <summary>
    /// A connection to the in-process grid. Connections made with the same connection string share
    /// the same stored objects.
    /// </summary>
    public sealed class GridConnection
    {
        /// <summary>
        /// Every object in the process, keyed by connection string, cache name and encoded key,
        /// held as the bytes its cache's serializer wrote.
        /// </summary>
        private static readonly ConcurrentDictionary<(string ConnectionString, string CacheName, string Key), byte[]> _store = new ConcurrentDictionary<(string, string, string), byte[]>();

        private readonly string _connectionString;

        private GridConnection(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Connects to the grid named by <paramref name="connectionString"/>.
        /// </summary>
        /// <param name="connectionString">The grid's connection string.</param>
        /// <returns>The connection.</returns>
        public static GridConnection Connect(string connectionString)
        {
            return new GridConnection(connectionString);
        }

        internal void Store(string cacheName, string key, byte[] value)
        {
            _store[(_connectionString, cacheName, key)] = value;
        }

        internal bool TryLoad(string cacheName, string key, out byte[] value)
        {
            return _store.TryGetValue((_connectionString, cacheName, key), out value);
        }
    }
}
