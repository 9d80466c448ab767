using System;
using UnityEngine;

namespace Entanglement.Data
{
    /// <summary>
    /// A pose as it goes on the wire: 19 bytes, the position as three floats and the rotation in 7;
    /// or 13 bytes in the compact form, the position in millimetres from an origin both ends know.
    /// </summary>
    public struct SimplifiedTransform
    {
        public const int Size = 12 + SimplifiedQuaternion.Size;
        public const int SmallSize = 6 + SimplifiedQuaternion.Size;

        // The compact form holds up to 32.767 m from its origin, to the millimetre.
        private const float SmallScale = 1000f;

        public Vector3 position;
        public SimplifiedQuaternion rotation;

        public SimplifiedTransform(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = new SimplifiedQuaternion(rotation);
        }

        public SimplifiedTransform(Transform transform) : this(transform.position, transform.rotation) { }

        public void Apply(Transform transform)
        {
            transform.position = position;
            transform.rotation = rotation.ExpandQuat();
        }

        public byte[] GetBytes()
        {
            byte[] bytes = new byte[Size];
            int offset = 0;
            WriteTo(bytes, ref offset);
            return bytes;
        }

        public void WriteTo(byte[] bytes, ref int offset)
        {
            WriteFloat(bytes, ref offset, position.x);
            WriteFloat(bytes, ref offset, position.y);
            WriteFloat(bytes, ref offset, position.z);
            rotation.WriteTo(bytes, ref offset);
        }

        public static SimplifiedTransform FromBytes(byte[] bytes)
        {
            return FromBytes(bytes, 0);
        }

        public static SimplifiedTransform FromBytes(byte[] bytes, int offset)
        {
            return new SimplifiedTransform
            {
                position = new Vector3(BitConverter.ToSingle(bytes, offset), BitConverter.ToSingle(bytes, offset + 4), BitConverter.ToSingle(bytes, offset + 8)),
                rotation = SimplifiedQuaternion.FromBytes(bytes, offset + 12)
            };
        }

        public byte[] GetSmallBytes(Vector3 origin)
        {
            byte[] bytes = new byte[SmallSize];
            Vector3 local = (position - origin) * SmallScale;
            int offset = 0;
            WriteShort(bytes, ref offset, local.x);
            WriteShort(bytes, ref offset, local.y);
            WriteShort(bytes, ref offset, local.z);
            rotation.WriteTo(bytes, ref offset);
            return bytes;
        }

        public static SimplifiedTransform FromSmallBytes(byte[] bytes, Vector3 origin)
        {
            Vector3 local = new Vector3(BitConverter.ToInt16(bytes, 0), BitConverter.ToInt16(bytes, 2), BitConverter.ToInt16(bytes, 4));
            return new SimplifiedTransform
            {
                position = origin + local / SmallScale,
                rotation = SimplifiedQuaternion.FromBytes(bytes, 6)
            };
        }

        private static void WriteFloat(byte[] bytes, ref int offset, float value)
        {
            BitConverter.GetBytes(value).CopyTo(bytes, offset);
            offset += 4;
        }

        // Out of range is held at the edge rather than wrapped to the other side.
        private static void WriteShort(byte[] bytes, ref int offset, float value)
        {
            BitConverter.GetBytes((short)Math.Round(Math.Clamp(value, short.MinValue, short.MaxValue))).CopyTo(bytes, offset);
            offset += 2;
        }
    }

    /// <summary>
    /// A rotation in 7 bytes: which component is the largest, then the other three in 16 bits each.
    /// The largest is left out and worked out again, as a unit quaternion's components square to 1.
    /// </summary>
    public struct SimplifiedQuaternion
    {
        public const int Size = 7;

        // Any component but the largest lies within +-1/sqrt(2).
        private const float Range = 0.70710678f;

        public byte largest;
        public short a, b, c;

        public SimplifiedQuaternion(Quaternion rotation)
        {
            // w first, so that the default value is the identity.
            float[] q = { rotation.w, rotation.x, rotation.y, rotation.z };
            float norm = (float)Math.Sqrt(q[0] * q[0] + q[1] * q[1] + q[2] * q[2] + q[3] * q[3]);
            largest = 0;
            for (byte i = 1; i < 4; i++)
                if (Math.Abs(q[i]) > Math.Abs(q[largest])) largest = i;
            // q and -q are the same rotation: the one whose largest component is positive is kept.
            float sign = q[largest] < 0f ? -1f : 1f;
            short[] rest = new short[3];
            for (int i = 0, j = 0; i < 4; i++)
                if (i != largest) rest[j++] = (short)Math.Round(Math.Clamp(sign * q[i] / norm / Range, -1f, 1f) * short.MaxValue);
            a = rest[0];
            b = rest[1];
            c = rest[2];
        }

        public Quaternion ExpandQuat()
        {
            float[] rest = { a * Range / short.MaxValue, b * Range / short.MaxValue, c * Range / short.MaxValue };
            float[] q = new float[4];
            for (int i = 0, j = 0; i < 4; i++)
                if (i != largest) q[i] = rest[j++];
            q[largest] = (float)Math.Sqrt(Math.Max(0f, 1f - rest[0] * rest[0] - rest[1] * rest[1] - rest[2] * rest[2]));
            return new Quaternion(q[1], q[2], q[3], q[0]);
        }

        public void WriteTo(byte[] bytes, ref int offset)
        {
            bytes[offset++] = largest;
            foreach (short part in new[] { a, b, c })
            {
                BitConverter.GetBytes(part).CopyTo(bytes, offset);
                offset += 2;
            }
        }

        public static SimplifiedQuaternion FromBytes(byte[] bytes, int offset)
        {
            return new SimplifiedQuaternion
            {
                largest = bytes[offset],
                a = BitConverter.ToInt16(bytes, offset + 1),
                b = BitConverter.ToInt16(bytes, offset + 3),
                c = BitConverter.ToInt16(bytes, offset + 5)
            };
        }
    }
}
