using System.IO;
using System.Reflection;

namespace Entanglement.Player
{
    /// <summary>
    /// Reads resources built into an assembly.
    /// </summary>
    public static class EmbeddedResource
    {
        /// <summary>
        /// The resource's bytes, or null when the assembly has no resource of that name.
        /// </summary>
        public static byte[] LoadFromAssembly(Assembly assembly, string name)
        {
            using (Stream stream = assembly.GetManifestResourceStream(name))
            {
                if (stream == null) return null;
                using (var memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    return memory.ToArray();
                }
            }
        }
    }
}
