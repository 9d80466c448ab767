using System;

namespace Entanglement
{
    public struct EntanglementVersion
    {
        public const byte versionMajor = 2;
        public const byte versionMinor = 1;
        public const short versionPatch = 0;
        public const byte minVersionMajorSupported = 2;
        public const byte minVersionMinorSupported = 1;
        public const byte protocolRevision = 19;

        /// <summary>
        /// Zero means not computed yet.
        /// </summary>
        private static ulong buildId;
        /// <summary>
        /// Identity of this exact build, from the assembly's module version id.
        /// </summary>
        public static ulong BuildId
        {
            get
            {
                // A computed id of 0 can't be cached and is recomputed on every read. The fallback
                // of 1 is nonzero, so it stays cached.
                if (buildId == 0) buildId = ComputeBuildId();
                return buildId;
            }
        }

        private static ulong ComputeBuildId()
        {
            try
            {
                // The first 8 bytes of the module version id, read in machine byte order.
                return BitConverter.ToUInt64(typeof(EntanglementMod).Module.ModuleVersionId.ToByteArray(), 0);
            }
            catch
            {
                return 1;
            }
        }

        /// <summary>
        /// Protocol revision plus build id as one human-readable tag.
        /// </summary>
        public static string BuildTag
        {
            // Zero-padded to 16 lowercase hex digits, e.g. revision 19 and build 0x2a give
            // "19:000000000000002a".
            get { return protocolRevision.ToString() + ":" + BuildId.ToString("x16"); }
        }

        /// <summary>
        /// The protocol revision and build of a BuildTag string, or false if it doesn't parse.
        /// </summary>
        public static bool TryParseBuildTag(string tag, out byte revision, out ulong build)
        {
            revision = 0;
            build = 0;
            if (string.IsNullOrEmpty(tag)) return false;
            int colon = tag.IndexOf(':');
            // Rejects a missing colon and an empty revision part.
            if (colon <= 0) return false;
            // The revision must fit 0-255. The build is bare hex with no "0x". If only the build
            // fails, revision keeps its parsed value.
            return byte.TryParse(tag.Substring(0, colon), out revision)
                && ulong.TryParse(tag.Substring(colon + 1),
                    System.Globalization.NumberStyles.HexNumber, null, out build);
        }
    }
}
