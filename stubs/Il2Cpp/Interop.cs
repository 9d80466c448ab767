// Stand-in for the IL2CPP runtime calls (UnhollowerBaseLib.IL2CPP and its helpers) and the game's
// collections and nullables (Il2CppSystem). There is no native game here: the runtime calls say so
// by throwing, which callers catch, and the collections are managed ones.
using System;
using System.Reflection;

namespace UnhollowerBaseLib
{
    public static unsafe class IL2CPP
    {
        private static Exception None(string call) { return new NotSupportedException(call + ": the stand-in has no native runtime"); }

        /// <summary>
        /// The game's heap in use; here the managed one.
        /// </summary>
        public static long il2cpp_gc_get_used_size() { return GC.GetTotalMemory(false); }
        public static IntPtr GetIl2CppField(IntPtr klass, string name) { throw None("GetIl2CppField"); }
        public static uint il2cpp_field_get_offset(IntPtr field) { throw None("il2cpp_field_get_offset"); }
        public static int il2cpp_class_value_size(IntPtr klass, ref uint align) { throw None("il2cpp_class_value_size"); }
        public static IntPtr il2cpp_object_get_virtual_method(IntPtr obj, IntPtr method) { throw None("il2cpp_object_get_virtual_method"); }
        public static IntPtr il2cpp_runtime_invoke(IntPtr method, IntPtr obj, void** args, ref IntPtr exc) { throw None("il2cpp_runtime_invoke"); }
    }

    /// <summary>
    /// The game class of a wrapper type; zero, as no native class exists.
    /// </summary>
    public static class Il2CppClassPointerStore<T>
    {
        public static IntPtr NativeClassPtr;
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
        public static FieldInfo GetIl2CppMethodInfoPointerFieldForGeneratedMethod(MethodBase method) { throw new NotSupportedException("no generated method info in the stand-in"); }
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
    public static class UnityVersionHandler
    {
        public static IntPtr CopyMethodInfoStruct(IntPtr methodInfo) { throw new NotSupportedException("no method info in the stand-in"); }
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
