using System;
using System.Reflection;

namespace Entanglement.Compat
{
    /// <summary>
    /// Joins the other mods the code works with: each class marked OptionalAssemblyTarget is
    /// started by its Init only when that mod's assembly is there.
    /// </summary>
    public static class OptionalAssemblyPatch
    {
        public static void AttemptPatches()
        {
            foreach (Type type in typeof(OptionalAssemblyPatch).Assembly.GetTypes())
            {
                var target = type.GetCustomAttribute<OptionalAssemblyTarget>();
                if (target == null)
                    continue;
                try
                {
                    Assembly.Load(new AssemblyName(target.targetAssembly));
                }
                catch (Exception)
                {
                    EntangleLogger.Debug("[Compat] " + target.targetAssembly + " is not installed");
                    continue;
                }
                try
                {
                    type.GetMethod("Init").Invoke(null, null);
                    EntangleLogger.Log("[Compat] Working with " + target.targetAssembly);
                }
                catch (Exception e)
                {
                    EntangleLogger.Error("[Compat] " + type.Name + " failed: " + e);
                }
            }
        }
    }
}
