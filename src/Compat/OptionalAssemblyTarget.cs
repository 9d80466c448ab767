/*
 * Class-only attribute, at most one per class and not inherited, storing the assembly name passed
 * in.
 */
using System;

namespace Entanglement.Compat
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    public sealed class OptionalAssemblyTarget : Attribute
    {
        public readonly string targetAssembly;

        public OptionalAssemblyTarget(string targetAssembly)
        {
            this.targetAssembly = targetAssembly;
        }
    }
}
