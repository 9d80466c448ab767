// Stand-in for the IL2CPP runtime calls (UnhollowerBaseLib.IL2CPP and its helpers) and the game's
// collections and nullables (Il2CppSystem). A class pointer is a handle on its stand-in type, whose values
// the runtime lays out as the game does (fields in order at their own alignment, objects as pointers). A
// native function is a cell in unmanaged memory holding its code's address: callers call what the cell
// holds, so a hook (MelonUtils.NativeHookAttach) rewrites the cell as a detour rewrites code. A method
// info is a block whose first word is its function and whose second is the invoker that unpacks
// il2cpp_runtime_invoke's arguments for it, as the game's are.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace UnhollowerBaseLib
{
    public static unsafe class IL2CPP
    {
        public static IntPtr GetIl2CppField(IntPtr klass, string name)
        {
            FieldInfo field = Il2CppRuntime.TypeOf(klass).GetField(name, Il2CppRuntime.Instance);
            return field == null ? IntPtr.Zero : GCHandle.ToIntPtr(GCHandle.Alloc(field));
        }

        /// <summary>
        /// As in the game, the offset in the boxed object, after its two-pointer header.
        /// </summary>
        public static uint il2cpp_field_get_offset(IntPtr field)
        {
            var info = (FieldInfo)GCHandle.FromIntPtr(field).Target;
            return (uint)(Il2CppRuntime.Offset(info) + 2 * IntPtr.Size);
        }

        public static int il2cpp_class_value_size(IntPtr klass, ref uint align)
        {
            int size = Il2CppRuntime.Size(Il2CppRuntime.TypeOf(klass), out int a);
            align = (uint)a;
            return size;
        }

        public static IntPtr il2cpp_object_get_virtual_method(IntPtr obj, IntPtr method) { throw new NotSupportedException("il2cpp_object_get_virtual_method: the stand-in has no virtual tables"); }

        /// <summary>
        /// The method's invoker calls its function with the arguments args points at.
        /// </summary>
        public static IntPtr il2cpp_runtime_invoke(IntPtr method, IntPtr obj, void** args, ref IntPtr exc)
        {
            var info = (IntPtr*)method;
            return ((delegate*<IntPtr, IntPtr, IntPtr, void**, IntPtr>)info[1])(info[0], method, obj, args);
        }

        /// <summary>
        /// The game's heap in use; here the managed one.
        /// </summary>
        public static long il2cpp_gc_get_used_size() { return GC.GetTotalMemory(false); }
    }

    /// <summary>
    /// The runtime the game stand-in builds its classes, methods and values from.
    /// </summary>
    internal static unsafe class Il2CppRuntime
    {
        internal const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// A method info's size: its function, its invoker and room for what the game keeps after them.
        /// </summary>
        internal static readonly int MethodInfoSize = 8 * IntPtr.Size;

        internal static IntPtr ClassOf(Type type) { return GCHandle.ToIntPtr(GCHandle.Alloc(type)); }
        internal static Type TypeOf(IntPtr klass) { return (Type)GCHandle.FromIntPtr(klass).Target; }

        /// <summary>
        /// A method info for the code, whose arguments the invoker unpacks.
        /// </summary>
        internal static IntPtr Method(IntPtr code, delegate*<IntPtr, IntPtr, IntPtr, void**, IntPtr> invoker)
        {
            var function = (IntPtr*)Marshal.AllocHGlobal(IntPtr.Size);
            *function = code;
            var info = (IntPtr*)Marshal.AllocHGlobal(MethodInfoSize);
            new Span<byte>(info, MethodInfoSize).Clear();
            info[0] = (IntPtr)function;
            info[1] = (IntPtr)invoker;
            return (IntPtr)info;
        }

        /// <summary>
        /// For code taking (this, a value by address, the method info).
        /// </summary>
        internal static IntPtr InvokeValue(IntPtr function, IntPtr method, IntPtr obj, void** args)
        {
            ((delegate* unmanaged[Cdecl]<IntPtr, IntPtr, IntPtr, void>)*(IntPtr*)function)(obj, (IntPtr)args[0], method);
            return IntPtr.Zero;
        }

        /// <summary>
        /// For code taking (this, a value by address, a float, the method info).
        /// </summary>
        internal static IntPtr InvokeValueFloat(IntPtr function, IntPtr method, IntPtr obj, void** args)
        {
            ((delegate* unmanaged[Cdecl]<IntPtr, IntPtr, float, IntPtr, void>)*(IntPtr*)function)(obj, (IntPtr)args[0], *(float*)args[1], method);
            return IntPtr.Zero;
        }

        /// <summary>
        /// The game calling a method: each argument laid out in memory of its own, passed by address.
        /// </summary>
        internal static void Call(IntPtr method, Il2CppObjectBase self, params object[] values)
        {
            var args = new IntPtr[values.Length];
            try
            {
                for (int i = 0; i < values.Length; i++)
                {
                    args[i] = Marshal.AllocHGlobal(Size(values[i].GetType(), out _));
                    Write(values[i].GetType(), values[i], (byte*)args[i]);
                }
                IntPtr exc = IntPtr.Zero;
                fixed (IntPtr* a = args) IL2CPP.il2cpp_runtime_invoke(method, self.Pointer, (void**)a, ref exc);
            }
            finally
            {
                foreach (IntPtr arg in args) Marshal.FreeHGlobal(arg);
            }
        }

        /// <summary>
        /// Game code run from native code: an exception can't leave it, so it is logged, as the engine does.
        /// </summary>
        internal static void Run(Action code)
        {
            try { code(); }
            catch (Exception e) { UnityEngine.Debug.LogError(e); }
        }

        static IEnumerable<FieldInfo> Fields(Type type) { return type.GetFields(Instance).OrderBy(f => f.MetadataToken); }
        static int Align(int at, int align) { return (at + align - 1) / align * align; }

        internal static int Size(Type type, out int align)
        {
            if (type.IsEnum) type = Enum.GetUnderlyingType(type);
            if (!type.IsValueType) { align = IntPtr.Size; return IntPtr.Size; }
            if (type.IsPrimitive) { align = Buffer.ByteLength(Array.CreateInstance(type, 1)); return align; }
            int size = 0;
            align = 1;
            foreach (FieldInfo field in Fields(type))
            {
                int fieldSize = Size(field.FieldType, out int fieldAlign);
                size = Align(size, fieldAlign) + fieldSize;
                align = Math.Max(align, fieldAlign);
            }
            return Align(size, align);
        }

        internal static int Offset(FieldInfo field)
        {
            int at = 0;
            foreach (FieldInfo f in Fields(field.DeclaringType))
            {
                int size = Size(f.FieldType, out int align);
                at = Align(at, align);
                if (f == field) return at;
                at += size;
            }
            return -1;
        }

        internal static void Write(Type type, object value, byte* at)
        {
            if (type.IsEnum) { type = Enum.GetUnderlyingType(type); value = Convert.ChangeType(value, type); }
            if (!type.IsValueType) *(IntPtr*)at = value is Il2CppObjectBase obj ? obj.Pointer : IntPtr.Zero;
            else if (value is int i) *(int*)at = i;
            else if (value is float f) *(float*)at = f;
            else if (value is bool b) *at = (byte)(b ? 1 : 0);
            else if (type.IsPrimitive) throw new NotSupportedException("no " + type.Name + " values in the stand-in");
            else foreach (FieldInfo field in Fields(type)) Write(field.FieldType, field.GetValue(value), at + Offset(field));
        }

        internal static object Read(Type type, byte* at)
        {
            if (type.IsEnum) return Enum.ToObject(type, Read(Enum.GetUnderlyingType(type), at));
            if (!type.IsValueType) { var obj = Il2CppObjectBase.FromPointer(*(IntPtr*)at); return type.IsInstanceOfType(obj) ? obj : null; }
            if (type == typeof(int)) return *(int*)at;
            if (type == typeof(float)) return *(float*)at;
            if (type == typeof(bool)) return *at != 0;
            if (type.IsPrimitive) throw new NotSupportedException("no " + type.Name + " values in the stand-in");
            object value = Activator.CreateInstance(type);
            foreach (FieldInfo field in Fields(type)) field.SetValue(value, Read(field.FieldType, at + Offset(field)));
            return value;
        }
    }

    /// <summary>
    /// The game class of a wrapper type.
    /// </summary>
    public static class Il2CppClassPointerStore<T>
    {
        public static readonly IntPtr NativeClassPtr = Il2CppRuntime.ClassOf(typeof(T));
    }

    public class Il2CppException : Exception
    {
        public Il2CppException(IntPtr exception) : base("game exception " + exception) { }
    }

    /// <summary>
    /// A wrapper whose game object the game already collected.
    /// </summary>
    public class ObjectCollectedException : Exception
    {
    }

    public static class UnhollowerUtils
    {
        /// <summary>
        /// The static field holding the method's info, named as the generator names it; null if none.
        /// </summary>
        public static FieldInfo GetIl2CppMethodInfoPointerFieldForGeneratedMethod(MethodBase method)
        {
            return method.DeclaringType.GetFields(BindingFlags.Static | BindingFlags.NonPublic)
                .FirstOrDefault(f => f.FieldType == typeof(IntPtr) && f.Name.StartsWith("NativeMethodInfoPtr_" + method.Name + "_"));
        }
    }
}

namespace UnhollowerBaseLib
{
    /// <summary>
    /// A game array of structs: a managed copy.
    /// </summary>
    public class Il2CppStructArray<T> where T : struct
    {
        private readonly T[] items;

        public Il2CppStructArray(T[] items) { this.items = (T[])items.Clone(); }
        public int Length => items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }
    }
}

namespace UnhollowerBaseLib.Runtime
{
    public static unsafe class UnityVersionHandler
    {
        public static IntPtr CopyMethodInfoStruct(IntPtr methodInfo)
        {
            IntPtr copy = Marshal.AllocHGlobal(Il2CppRuntime.MethodInfoSize);
            Buffer.MemoryCopy((void*)methodInfo, (void*)copy, Il2CppRuntime.MethodInfoSize, Il2CppRuntime.MethodInfoSize);
            return copy;
        }
    }
}

namespace Il2CppSystem
{
    public struct Nullable<T> where T : struct
    {
        public T value;
        public bool has_value;
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Object
    {
        private readonly System.Collections.Generic.List<T> items = new System.Collections.Generic.List<T>();

        public int Count => items.Count;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public void Add(T item) { items.Add(item); }
        public bool Remove(T item) { return items.Remove(item); }
        public void RemoveAt(int index) { items.RemoveAt(index); }
        public bool Contains(T item) { return items.Contains(item); }
    }

    public class HashSet<T> : Object
    {
        private readonly System.Collections.Generic.HashSet<T> items = new System.Collections.Generic.HashSet<T>();

        public bool Add(T item) { return items.Add(item); }
        public Enumerator GetEnumerator() { return new Enumerator(items.GetEnumerator()); }

        public class Enumerator
        {
            private System.Collections.Generic.HashSet<T>.Enumerator inner;

            internal Enumerator(System.Collections.Generic.HashSet<T>.Enumerator inner) { this.inner = inner; }
            public bool MoveNext() { return inner.MoveNext(); }
            public T Current => inner.Current;
        }
    }
}

namespace Il2CppSystem
{
    /// <summary>
    /// The game's delegate type, made from a managed one.
    /// </summary>
    public class Action : Object
    {
        private readonly System.Action action;

        private Action(System.Action action) { this.action = action; }
        public static implicit operator Action(System.Action action) { return new Action(action); }
        public void Invoke() { action(); }
    }
}
