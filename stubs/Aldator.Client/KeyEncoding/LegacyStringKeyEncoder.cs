// Stand-in for the Aldator grid client (KeyEncoding.LegacyStringKeyEncoder), which cannot be had here.
using System;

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
        /// <param name="key">The key; it must be a string.</param>
        /// <returns>The grid key.</returns>
        /// <exception cref="ArgumentNullException">The key is null.</exception>
        /// <exception cref="ArgumentException">The key is not a string.</exception>
        internal string Encode<TKey>(TKey key)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            return (object)key as string ?? throw new ArgumentException($"The legacy string key encoder encodes string keys only, not {typeof(TKey)}.", nameof(key));
        }
    }
}
