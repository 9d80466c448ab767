using System.Collections.Generic;
using UnityEngine;

namespace Entanglement.Extensions
{
    /// <summary>
    /// Dictionary keys that stand for game objects: two wrappers of one game object are the same
    /// key. Ids serve as they are.
    /// </summary>
    public class UnityComparer : IEqualityComparer<Object>, IEqualityComparer<ushort>
    {
        public bool Equals(Object a, Object b)
        {
            if (ReferenceEquals(a, b))
                return true;
            return !ReferenceEquals(a, null) && !ReferenceEquals(b, null) && a.Pointer == b.Pointer;
        }

        public int GetHashCode(Object obj)
        {
            return obj.Pointer.GetHashCode();
        }

        public bool Equals(ushort a, ushort b)
        {
            return a == b;
        }

        public int GetHashCode(ushort id)
        {
            return id;
        }
    }

    /// <summary>
    /// Components of one type by the game object they sit on, so they are found without a search
    /// of the object, and a component the mod added is found as the very instance that holds its
    /// data.
    /// </summary>
    public class CustomComponentCache<T> where T : Component
    {
        public readonly Dictionary<GameObject, T> m_Cache = new Dictionary<GameObject, T>(new UnityComparer());

        public void Add(GameObject gameObject, T component)
        {
            m_Cache[gameObject] = component;
        }

        /// <summary>
        /// The cached component, or null.
        /// </summary>
        public T Get(GameObject gameObject)
        {
            if (!gameObject || !m_Cache.TryGetValue(gameObject, out T component) || !component)
                return null;
            return component;
        }

        /// <summary>
        /// The cached component, else the one the object carries, which is cached from then on;
        /// null when it carries none. Nothing is added to the object.
        /// </summary>
        public T GetOrAdd(GameObject gameObject)
        {
            T component = Get(gameObject);
            if (component || !gameObject)
                return component;
            component = gameObject.GetComponent<T>();
            if (!component)
                return null;
            Add(gameObject, component);
            return component;
        }

        public void Remove(GameObject gameObject)
        {
            if (!ReferenceEquals(gameObject, null))
                m_Cache.Remove(gameObject);
        }
    }

    public static class ComponentCacheExtensions
    {
        public static readonly CustomComponentCache<Rigidbody> m_RigidbodyCache = new CustomComponentCache<Rigidbody>();
    }
}
