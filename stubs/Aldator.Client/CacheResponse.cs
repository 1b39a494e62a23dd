// Stand-in for the Aldator grid client (CacheResponse), which cannot be had here.
namespace Aldator.Client
{
    /// <summary>
    /// The outcome of a cache operation.
    /// </summary>
    /// <typeparam name="TKey">The key type.</typeparam>
    /// <typeparam name="TValue">The value type.</typeparam>
    public sealed class CacheResponse<TKey, TValue>
    {
        internal CacheResponse(ServerResult result, TValue value)
        {
            Result = result;
            Value = value;
        }

        /// <summary>
        /// What the grid did.
        /// </summary>
        public ServerResult Result { get; }

        /// <summary>
        /// The value read; the default value when nothing was retrieved.
        /// </summary>
        public TValue Value { get; }
    }
}
