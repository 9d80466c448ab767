/*
 * Sends the mod's log output through the mod instance's MelonLoader logger when it is available,
 * and otherwise through the static MelonLogger with an "[Entanglement] " prefix. Each call looks
 * the logger up again, so messages logged before the mod instance exists still print.
 */
using System;
using MelonLoader;

namespace Entanglement
{
    public static class EntangleLogger
    {
        /// <summary>
        /// The debug layer. Log()/Warn()/Error() always print; Debug() prints only while verbose is on.
        /// </summary>
        public static bool verbose = false;

        private static MelonLogger.Instance Logger
        {
            get
            {
                // Any exception here yields null, so callers use the static fallback instead of
                // failing.
                try { return EntanglementMod.Instance?.LoggerInstance; } catch { return null; }
            }
        }

        public static void Log(string txt, ConsoleColor txt_color = ConsoleColor.White)
        {
            var log = Logger;
            if (log != null) log.Msg(txt_color, txt);
            else MelonLogger.Msg(txt_color, "[Entanglement] " + txt);
        }

        public static void Log(object obj, ConsoleColor txt_color = ConsoleColor.White)
        {
            var log = Logger;
            if (log != null) log.Msg(txt_color, obj);
            else MelonLogger.Msg(txt_color, "[Entanglement] " + obj?.ToString());
        }

        public static void Debug(string txt, ConsoleColor txt_color = ConsoleColor.White)
        {
            // verbose is read on every call, so changing the flag takes effect at once.
            if (verbose) Log(txt, txt_color);
        }

        public static void Warn(string txt)
        {
            var log = Logger;
            if (log != null) log.Warning(txt);
            else MelonLogger.Warning("[Entanglement] " + txt);
        }

        public static void Warn(object obj)
        {
            var log = Logger;
            if (log != null) log.Warning(obj);
            else MelonLogger.Warning("[Entanglement] " + obj?.ToString());
        }

        public static void Error(string txt)
        {
            var log = Logger;
            if (log != null) log.Error(txt);
            else MelonLogger.Error("[Entanglement] " + txt);
        }

        public static void Error(object obj)
        {
            var log = Logger;
            if (log != null) log.Error(obj);
            else MelonLogger.Error("[Entanglement] " + obj?.ToString());
        }
    }
}
