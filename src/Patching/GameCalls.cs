/*
 * Calls the game's pooled-object methods OnSpawn and Despawn directly through the IL2CPP runtime,
 * building each Nullable argument by hand in a stack buffer. Method infos and Nullable layouts are
 * looked up on first use and kept in static fields. NullableLayout reads each Nullable type's size
 * and field offsets from the runtime. The wrappers then write the value and set the has_value byte
 * at those offsets, and pass pointers to the buffers to Invoke.
 */
using System;
using StressLevelZero.Pool;
using UnhollowerBaseLib;
using UnityEngine;

namespace Entanglement.Patching
{
    public static class GameCalls
    {
        static NullableLayout vector3Layout;
        static NullableLayout boolLayout;
        static NullableLayout colorLayout;
        static IntPtr onSpawnInfo;
        static IntPtr despawnInfo;

        /// <summary>
        /// Returns a field's offset inside the unboxed value. IL2CPP offsets count from the start
        /// of a boxed object, whose header is two pointers, so 16 is subtracted on 64-bit. Returns
        /// -1 when the field is missing or the lookup throws, and callers treat that as failure.
        /// </summary>
        public static int FieldOffset(IntPtr klass, string field)
        {
            try
            {
                IntPtr info = IL2CPP.GetIl2CppField(klass, field);
                if (info == IntPtr.Zero) return -1;
                return (int)IL2CPP.il2cpp_field_get_offset(info) - (IntPtr.Size * 2);
            }
            catch { return -1; }
        }

        /// <summary>
        /// Reads the static method-info pointer kept by the generated wrapper for the named method.
        /// On any exception, such as GetMethod finding several overloads, it logs and returns zero.
        /// </summary>
        static IntPtr MethodInfoOf(Type type, string name)
        {
            try
            {
                return (IntPtr)UnhollowerUtils
                    .GetIl2CppMethodInfoPointerFieldForGeneratedMethod(type.GetMethod(name))
                    .GetValue(null);
            }
            catch (Exception e)
            {
                EntangleLogger.Warn($"[GameCalls] No method info for {type.Name}.{name}: {e.Message}");
                return IntPtr.Zero;
            }
        }

        /// <summary>Poolee.OnSpawn(Nullable&lt;Vector3&gt;), by method info.</summary>
        public static unsafe bool PooleeOnSpawn(Poolee poolee, Vector3 scale)
        {
            if (poolee == null) return false;
            // A zero method info is looked up again on the next call. A layout is cached even when
            // it failed, so a bad layout is never reread.
            if (onSpawnInfo == IntPtr.Zero)
                onSpawnInfo = MethodInfoOf(typeof(Poolee), "OnSpawn");
            if (vector3Layout == null)
                vector3Layout = NullableLayout.Of(Il2CppClassPointerStore<Il2CppSystem.Nullable<UnityEngine.Vector3>>.NativeClassPtr);
            if (onSpawnInfo == IntPtr.Zero || !vector3Layout.ok) return false;

            // The buffer holds the unboxed Nullable, at most 64 bytes. For example, if value sits
            // at 0 and has_value at 12 in a 16-byte layout, the scale fills bytes 0 to 11 and byte
            // 12 becomes 1.
            var boxed = stackalloc byte[vector3Layout.size];
            // Zeroing first leaves padding and unwritten bytes at zero, however stackalloc leaves
            // memory.
            Clear(boxed, vector3Layout.size);
            *(UnityEngine.Vector3*)(boxed + vector3Layout.value) = scale;
            boxed[vector3Layout.hasValue] = 1;
            // il2cpp_runtime_invoke takes an array of pointers, and a value-type argument is
            // passed as a pointer to its unboxed data.
            var args = stackalloc IntPtr[1];
            *args = new IntPtr(boxed);
            return Invoke(onSpawnInfo, poolee.Pointer, args, "Poolee.OnSpawn");
        }

        /// <summary>Poolee.Despawn(Nullable&lt;bool&gt; playVFX, Nullable&lt;Color&gt;).</summary>
        public static unsafe bool PooleeDespawn(Poolee poolee, bool playVFX, UnityEngine.Color color)
        {
            if (poolee == null) return false;
            if (despawnInfo == IntPtr.Zero)
                despawnInfo = MethodInfoOf(typeof(Poolee), "Despawn");
            if (boolLayout == null)
                boolLayout = NullableLayout.Of(Il2CppClassPointerStore<Il2CppSystem.Nullable<bool>>.NativeClassPtr);
            if (colorLayout == null)
                colorLayout = NullableLayout.Of(Il2CppClassPointerStore<Il2CppSystem.Nullable<UnityEngine.Color>>.NativeClassPtr);
            if (despawnInfo == IntPtr.Zero || !boolLayout.ok || !colorLayout.ok) return false;

            var boolBox = stackalloc byte[boolLayout.size];
            Clear(boolBox, boolLayout.size);
            boolBox[boolLayout.value] = (byte)(playVFX ? 1 : 0);
            boolBox[boolLayout.hasValue] = 1;
            var colorBox = stackalloc byte[colorLayout.size];
            Clear(colorBox, colorLayout.size);
            *(UnityEngine.Color*)(colorBox + colorLayout.value) = color;
            colorBox[colorLayout.hasValue] = 1;

            var args = stackalloc IntPtr[2];
            args[0] = new IntPtr(boolBox);
            args[1] = new IntPtr(colorBox);
            return Invoke(despawnInfo, poolee.Pointer, args, "Poolee.Despawn");
        }

        static unsafe void Clear(byte* buffer, int size)
        {
            for (int i = 0; i < size; i++) buffer[i] = 0;
        }

        /// <summary>
        /// Calls the override the object actually uses, falling back to the
        /// method itself when there is none.
        /// </summary>
        static unsafe bool Invoke(IntPtr method, IntPtr instance, IntPtr* args, string name)
        {
            // Returns false only for a zero instance. Once the call is made it returns true even
            // when the game's method threw; that exception is reported through PatchGuard instead
            // of propagating.
            if (instance == IntPtr.Zero) return false;
            IntPtr target = IL2CPP.il2cpp_object_get_virtual_method(instance, method);
            if (target == IntPtr.Zero) target = method;
            IntPtr exc = IntPtr.Zero;
            IL2CPP.il2cpp_runtime_invoke(target, instance, (void**)args, ref exc);
            if (exc != IntPtr.Zero)
            {
                try { PatchGuard.Report(name + " (the game's own)", new Il2CppException(exc)); }
                catch { }
            }
            return true;
        }

        /// <summary>
        /// Holds a Nullable's total unboxed size and the offsets of its value and has_value fields.
        /// ok is true only when the size is 1 to 64 bytes and has_value lies after value and inside
        /// the size.
        /// </summary>
        sealed class NullableLayout
        {
            public int size;
            public int value;
            public int hasValue;
            public bool ok;

            public static NullableLayout Of(IntPtr klass)
            {
                var layout = new NullableLayout();
                try
                {
                    uint align = 0;
                    // il2cpp_class_value_size gives the size without the object header, matching
                    // the stack buffers the wrappers allocate.
                    layout.size = IL2CPP.il2cpp_class_value_size(klass, ref align);
                    int header = IntPtr.Size * 2;
                    layout.value = (int)IL2CPP.il2cpp_field_get_offset(IL2CPP.GetIl2CppField(klass, "value")) - header;
                    layout.hasValue = (int)IL2CPP.il2cpp_field_get_offset(IL2CPP.GetIl2CppField(klass, "has_value")) - header;
                    layout.ok = layout.size > 0 && layout.size <= 64
                        && layout.value >= 0 && layout.hasValue > layout.value && layout.hasValue < layout.size;
                }
                catch { layout.ok = false; }
                if (!layout.ok) EntangleLogger.Warn("[GameCalls] Could not read a Nullable layout");
                return layout;
            }
        }
    }
}
