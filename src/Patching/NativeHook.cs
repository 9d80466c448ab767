/*
 * Replaces a game method's native code with a managed delegate and keeps a way to call the game's
 * own code. Attach resolves the method info, copies it, hooks through the copy and stores the
 * copy. Invoke runs that copy with il2cpp_runtime_invoke.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using MelonLoader;
using UnhollowerBaseLib;
using UnhollowerBaseLib.Runtime;

namespace Entanglement.Patching
{
    /// <summary>
    /// MelonLoader's own native hook. Harmony cannot patch the game's native
    /// methods - there is no managed body to decorate - so the method is
    /// replaced at its own address.
    /// </summary>
    public sealed class NativeHook
    {
        readonly string name;
        IntPtr original;

        /// <summary>
        /// A delegate handed to native code must stay reachable or the garbage collector may free
        /// it. This shared list keeps every detour alive.
        /// </summary>
        static readonly List<Delegate> detours = new List<Delegate>();

        public NativeHook(string name) => this.name = name;

        public void Attach(Type type, string method, Delegate detour)
        {
            try
            {
                var methodInfo = type.GetMethod(method);
                var field = UnhollowerUtils
                    .GetIl2CppMethodInfoPointerFieldForGeneratedMethod(methodInfo);
                IntPtr methodPointer = (IntPtr)field.GetValue(null);
                // If any step throws, the error is logged and original stays zero.
                if (methodPointer == IntPtr.Zero)
                    throw new InvalidOperationException("no method info");

                IntPtr copy = UnityVersionHandler.CopyMethodInfoStruct(methodPointer);
                original = copy;
                detours.Add(detour);
                MelonUtils.NativeHookAttach(copy, Marshal.GetFunctionPointerForDelegate(detour));
            }
            catch (Exception e)
            {
                EntangleLogger.Error($"[NativeHook] Could not hook {name}: {e.Message}");
            }
        }

        public unsafe IntPtr Invoke(IntPtr instance, IntPtr* args)
        {
            IntPtr exc = IntPtr.Zero;
            // result is the runtime's returned object pointer. An exception from the game's method
            // is reported rather than thrown, and result is returned as it is.
            IntPtr result = IL2CPP.il2cpp_runtime_invoke(original, instance, (void**)args, ref exc);
            if (exc != IntPtr.Zero)
            {
                try { PatchGuard.Report(name + " (the game's own)", new Il2CppException(exc)); }
                catch { }
            }
            return result;
        }
    }
}
