/*
 * Looks up a key in any IDictionary and returns a caller-supplied default when the key is absent,
 * instead of throwing.
 */
using System.Collections.Generic;

namespace Taldeno.Extensions {
    public static class IDictionaryGetExtension {
        public static TValue Get<TKey, TValue>(this IDictionary<TKey, TValue> source, TKey key,
                TValue defaultValue) {
            if (source.ContainsKey(key)) {
                return source[key];
            }
            return defaultValue;
        }
    }
}
