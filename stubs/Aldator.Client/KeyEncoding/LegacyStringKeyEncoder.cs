// Stand-in for the Aldator grid client (KeyEncoding.LegacyStringKeyEncoder), which cannot be had here.

namespace Aldator.Client.KeyEncoding
{
    /// <summary>
    /// Encodes string keys as grid keys; keys are compared by ordinal (case-sensitive) text.
    /// </summary>
    public sealed class LegacyStringKeyEncoder
    {
        /// <summary>
        /// Encodes <paramref name="key"/> as a grid key.
        /// </summary>
        /// <param name="key">The key, a string.</param>
        /// <returns>The grid key.</returns>
        internal string Encode<TKey>(TKey key)
        {
            return (string)(object)key;
        }
    }
}
