using System.Collections.Concurrent;

namespace DalbeNia.Emvvm.Binders
{
    /// <summary>
    /// Process-wide shared instances, one per type.
    /// </summary>
    public static class ElementCache
    {
        /// <summary>
        /// The shared <typeparamref name="T"/>, created on first use.
        /// </summary>
        public static T GetSharedOrStoreNewElement<T>() where T : class, new()
        {
            return ElementCache<T>.GetSharedElement() ?? ElementCache<T>.StoreSharedElement(new T());
        }
    }

    /// <summary>
    /// The shared instance of <typeparamref name="T"/>.
    /// </summary>
    public static class ElementCache<T> where T : class
    {
        private static T element;

        /// <summary>
        /// The shared instance, or null when none is stored.
        /// </summary>
        public static T GetSharedElement() => element;

        /// <summary>
        /// Stores the shared instance (null clears it).
        /// </summary>
        /// <returns>The stored value.</returns>
        public static T StoreSharedElement(T value) => element = value;
    }

    /// <summary>
    /// Shared instances of <typeparamref name="TValue"/>, by key.
    /// </summary>
    public static class ElementCacheDict<TKey, TValue> where TValue : class
    {
        private static readonly ConcurrentDictionary<TKey, TValue> elements = new();

        /// <summary>
        /// The instance stored under the key, or null.
        /// </summary>
        public static TValue GetSharedElement(TKey key) => elements.TryGetValue(key, out var value) ? value : null;

        /// <summary>
        /// Stores the instance under the key; null clears the entry.
        /// </summary>
        /// <returns>The stored value.</returns>
        public static TValue StoreSharedElement(TKey key, TValue value)
        {
            if (value == null)
                elements.TryRemove(key, out _);
            else
                elements[key] = value;
            return value;
        }
    }
}
