// Stand-in for the IL2CPP interop (UnhollowerBaseLib, UnhollowerRuntimeLib, Il2CppSystem): managed objects
// with a native-looking pointer that maps back to them, the casts the mod makes between wrapper types, game
// arrays and game types.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnhollowerBaseLib
{
    /// <summary>
    /// Every game and engine object. Pointer is unique per object and maps back to it.
    /// </summary>
    public class Il2CppObjectBase
    {
        private static long nextPointer = 0x10000;
        private static readonly Dictionary<IntPtr, WeakReference<Il2CppObjectBase>> live = new Dictionary<IntPtr, WeakReference<Il2CppObjectBase>>();

        public IntPtr Pointer { get; private set; }

        public Il2CppObjectBase() : this(IntPtr.Zero) { }

        /// <summary>
        /// A wrapper made for a pointer reads the object the pointer is, as the game's do: it takes its
        /// pointer and a copy of its fields. For no live object it is a fresh object of its own.
        /// </summary>
        public Il2CppObjectBase(IntPtr pointer)
        {
            var obj = FromPointer(pointer);
            if (obj == null)
            {
                Pointer = new IntPtr(Interlocked.Add(ref nextPointer, 0x10));
                lock (live) live[Pointer] = new WeakReference<Il2CppObjectBase>(this);
                return;
            }
            for (var type = GetType(); type != null; type = type.BaseType)
                if (type.IsInstanceOfType(obj))
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        field.SetValue(this, field.GetValue(obj));
        }

        /// <summary>
        /// The live object behind a pointer, or null.
        /// </summary>
        public static Il2CppObjectBase FromPointer(IntPtr pointer)
        {
            lock (live)
                return live.TryGetValue(pointer, out var weak) && weak.TryGetTarget(out var obj) ? obj : null;
        }

        public T Cast<T>() where T : Il2CppObjectBase
        {
            return this as T ?? throw new InvalidCastException("Can't cast " + GetType().Name + " to " + typeof(T).Name);
        }

        public T TryCast<T>() where T : Il2CppObjectBase
        {
            return this as T;
        }
    }

    /// <summary>
    /// A game array of objects; it reads back as the managed array it was made from.
    /// </summary>
    public class Il2CppReferenceArray<T> : Il2CppObjectBase where T : Il2CppObjectBase
    {
        private readonly T[] items;

        public Il2CppReferenceArray(T[] items) { this.items = items; }
        public Il2CppReferenceArray(long size) { items = new T[size]; }

        public static implicit operator T[](Il2CppReferenceArray<T> array) { return array?.items; }
        public int Length => items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }
    }
}

namespace UnhollowerRuntimeLib
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() { return new Il2CppSystem.Type(typeof(T)); }
    }
}

namespace Il2CppSystem
{
    /// <summary>
    /// The root of the game's object wrappers.
    /// </summary>
    public class Object : UnhollowerBaseLib.Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }
    }

    /// <summary>
    /// The game's view of a type.
    /// </summary>
    public class Type : Object
    {
        internal readonly System.Type type;

        public Type(System.Type type) { this.type = type; }
    }
}
