using System;
using System.Globalization;
using Entanglement.Data;
using Entanglement.Objects;
using UnityEngine;

namespace Entanglement.Extensions
{
    /// <summary>
    /// Writing message payloads. The numbers are in this machine's byte order, as BitConverter reads
    /// them back.
    /// </summary>
    public static class ByteExtensions
    {
        /// <summary>
        /// Copies src over dst at offset and moves offset past it. The array is returned as it is
        /// when src fits, else a longer copy is.
        /// </summary>
        public static byte[] AddBytes(this byte[] dst, byte[] src, ref int offset)
        {
            if (offset + src.Length > dst.Length)
                Array.Resize(ref dst, offset + src.Length);
            Buffer.BlockCopy(src, 0, dst, offset, src.Length);
            offset += src.Length;
            return dst;
        }

        /// <summary>
        /// The same, for one field at a known place: it overwrites what is there.
        /// </summary>
        public static byte[] AddBytes(this byte[] dst, byte[] src, int offset)
        {
            return dst.AddBytes(src, ref offset);
        }

        public static void WriteUShort(this byte[] bytes, ref int offset, ushort value)
        {
            bytes.AddBytes(BitConverter.GetBytes(value), ref offset);
        }

        public static void WriteFloat(this byte[] bytes, ref int offset, float value)
        {
            bytes.AddBytes(BitConverter.GetBytes(value), ref offset);
        }

        public static SimplifiedTransform FromSmallBytes(this byte[] bytes, Vector3 origin)
        {
            return SimplifiedTransform.FromSmallBytes(bytes, origin);
        }
    }

    /// <summary>
    /// Naming an object so that another machine finds its own copy of it: by the path of names from
    /// the root, by "#id" for a synced object, or by "~name@x,y,z" for an object of that pool name
    /// standing there.
    /// </summary>
    public static class TransformExtensions
    {
        // Place keys carry two decimals, and a copy may have settled a little apart.
        private const float PlaceReach = 0.25f;

        /// <summary>
        /// The names from the root down to the transform, separated by '/'. With rootName the path
        /// starts at the nearest ancestor of that name instead, such as a pooled object's own.
        /// </summary>
        public static string GetFullPath(this Transform transform, string rootName = null)
        {
            string path = transform.name;
            for (Transform walk = transform; walk.name != rootName && walk.parent; walk = walk.parent)
                path = walk.parent.name + "/" + path;
            return path;
        }

        /// <summary>
        /// A world position in the transform's own space, as InverseTransformPoint.
        /// </summary>
        public static Vector3 InverseTransformPosition(this Transform transform, Vector3 position)
        {
            return transform.InverseTransformPoint(position);
        }

        /// <summary>
        /// The active object a path names, or null. A spawn index and time of -1 mean the sender
        /// gave no spawn of a pool to tell copies apart by, and no sender gives one yet.
        /// </summary>
        public static Transform GetFromFullPath(this string path, short spawnIndex = -1, float spawnTime = -1f)
        {
            if (string.IsNullOrEmpty(path))
                return null;
            if (path[0] == '#')
                return ushort.TryParse(path.Substring(1), out ushort id) && ObjectSync.TryGetSyncable(id, out Syncable syncable) && syncable
                    ? syncable.transform : null;
            if (path[0] == '~')
                return FromPlaceKey(path);

            int slash = path.IndexOf('/');
            string head = slash < 0 ? path : path.Substring(0, slash);
            foreach (Transform candidate in UnityEngine.Object.FindObjectsOfType<Transform>())
            {
                if (candidate.name != head)
                    continue;
                Transform found = slash < 0 ? candidate : candidate.Find(path.Substring(slash + 1));
                if (found)
                    return found;
            }
            return null;
        }

        private static Transform FromPlaceKey(string key)
        {
            int at = key.LastIndexOf('@');
            string[] xyz = at < 0 ? new string[0] : key.Substring(at + 1).Split(',');
            if (xyz.Length != 3
                || !float.TryParse(xyz[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(xyz[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
                || !float.TryParse(xyz[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                return null;
            string name = key.Substring(1, at - 1);
            Vector3 place = new Vector3(x, y, z);

            Transform best = null;
            float bestSq = PlaceReach * PlaceReach;
            foreach (Transform candidate in UnityEngine.Object.FindObjectsOfType<Transform>())
            {
                if (candidate.name.PoolBaseName() != name)
                    continue;
                float d = (candidate.position - place).sqrMagnitude;
                if (d <= bestSq)
                {
                    bestSq = d;
                    best = candidate;
                }
            }
            return best;
        }

        /// <summary>
        /// An object's name without what a pool or a copy adds to it: "(Clone)" and a trailing
        /// number in brackets, so "Turret (2)" and "Turret [4]" are both "Turret".
        /// </summary>
        public static string PoolBaseName(this string name)
        {
            string baseName = name.Replace("(Clone)", "").TrimEnd();
            int open = baseName.LastIndexOfAny(new[] { '(', '[' });
            if (open > 0 && baseName.Length - open > 2 && (baseName.EndsWith(")") || baseName.EndsWith("]"))
                && int.TryParse(baseName.Substring(open + 1, baseName.Length - open - 2), out _))
                baseName = baseName.Substring(0, open).TrimEnd();
            return baseName;
        }
    }

    /// <summary>
    /// Vector and quaternion sums written out on their components.
    /// </summary>
    public static class FastMath
    {
        public static Vector3 V(float x, float y, float z)
        {
            Vector3 v;
            v.x = x;
            v.y = y;
            v.z = z;
            return v;
        }

        public static Vector3 Sub(Vector3 a, Vector3 b)
        {
            return V(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static Vector3 Mul(Vector3 a, float f)
        {
            return V(a.x * f, a.y * f, a.z * f);
        }

        public static float SqrMag(this Vector3 a)
        {
            return a.x * a.x + a.y * a.y + a.z * a.z;
        }

        public static float Clamp(float value, float min, float max)
        {
            return value < min ? min : value > max ? max : value;
        }

        public static Quaternion Mul(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
                a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        /// <summary>
        /// The inverse of a unit quaternion, its conjugate.
        /// </summary>
        public static Quaternion Inverse(Quaternion q)
        {
            return new Quaternion(-q.x, -q.y, -q.z, q.w);
        }
    }
}
