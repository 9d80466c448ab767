/*
 * Shared helpers: PhysicsData turns two position or rotation samples into linear or angular
 * velocity, ChecksumTool MD5-hashes the mod's assembly into a static field, and SteamworksEmbed
 * makes Steamworks.NET loadable. The resolve handler only acts once HookResolve has run; it then
 * serves Steamworks.NET from the copy written to MelonLoader/Managed, or from the embedded bytes,
 * caching the first successful load.
 */
using System;
using System.IO.Compression;
using System.Linq;
using UnityEngine;
using System.Security.Cryptography;
using System.IO;
using System.Runtime.Serialization;
using System.Resources;
using System.Reflection;
using MelonLoader;

using Entanglement.Player;

namespace Entanglement.Data
{
    public static class PhysicsData
    {
        // This Constant Isn't Inside Of Unity.Mathmatics Or System.Math, So I Had To Make It :(
        public const float Deg2Rad = 0.017453292f;

        // Returns A Velocity Given The Target, The Previous Target, And The Time It Took To Go Between Both
        public static Vector3 GetVelocity(Vector3 current, Vector3 last, float time)
        {
            // Velocity Equation
            return (current - last) / time;
        }

        // Returns A Velocity Given The Target, The Previous Target, And A Deltatime / Timeframe
        public static Vector3 GetVelocity(Vector3 current, Vector3 last)
        {
            // Uses the last frame's duration, so both samples should be one frame apart. Moving
            // from (0,0,0) to (0.1,0,0) with a deltaTime of 0.02 gives (5,0,0); a deltaTime of
            // zero makes the component division infinite or NaN.
            return GetVelocity(current, last, Time.deltaTime);
        }

        // Returns The Angular Displacement Between Two Rotations
        public static Vector3 GetAngularDisplacement(Quaternion from, Quaternion to)
        {
            // Get Their Angular Displacement
            var q = to * Quaternion.Inverse(from); 

            // Checks
            if (q.w < 0f) 
            {
                // q and -q are the same rotation; flipping to w >= 0 makes ToAngleAxis report at
                // most 180 degrees, so the result takes the shorter way round.
                q.x = -q.x;
                q.y = -q.y;
                q.z = -q.z;
                q.w = -q.w;
            }

            // This Stuff Confuses Me, Heavy Math lol
            q.ToAngleAxis(out var angle, out var axis);
            // ToAngleAxis gives degrees, so the unit axis is scaled by Deg2Rad and then by the
            // angle, giving a rotation vector in radians whose length is the turn. A 90 degree
            // turn about Y gives about (0, 1.5708, 0).
            axis.Normalize();
            axis *= Deg2Rad;
            axis *= angle;

            // Return
            return axis;
        }

        // Returns An Angular Velocity Given Two Rotations And The Time It Took To Go Between Both
        public static Vector3 GetAngularVelocity(Quaternion from, Quaternion to, float time)
        {
            // Get Their Angular Displacement
            var displacement = GetAngularDisplacement(from, to);

            // Return
            return displacement / time;
        }

        /// <summary>
        /// Divides by Time.deltaTime: with a deltaTime of 0.02, a 1.8 degree turn about Y gives
        /// about (0, 1.57, 0) rad/s.
        /// </summary>
        public static Vector3 GetAngularVelocity(Quaternion from, Quaternion to)
        {
            return GetAngularVelocity(from, to, Time.deltaTime);
        }
    }

    // Pretty Secure, But Really Just Don't Touch Your .dll / .melon :)
    public class Checksum
    {
        // Byte Checksum
        public byte[] hash;

        // Checksum To Base64
        public string base64;

        /// <summary>
        /// Keeps the raw digest next to its Base64 text; a 16-byte MD5 digest becomes 24
        /// characters.
        /// </summary>
        public Checksum(byte[] hash)
        {
            this.hash = hash;
            this.base64 = Convert.ToBase64String(hash);
        }
    }

    public static class ChecksumTool
    {
        public static Checksum current;

        public static Checksum Calculate(byte[] data)
        {
            using (var md5 = MD5.Create())
                return new Checksum(md5.ComputeHash(data));
        }

        public static void CalculateMod()
        {
            using (var md5 = MD5.Create())
            {
                // The path is relative to the process working directory, not the mod's location.
                // File.ReadAllBytes throws if the file is absent, and current then keeps its
                // previous value.
                current = Calculate(File.ReadAllBytes(Directory.GetCurrentDirectory() + "/Mods/Entanglement.dll"));
            }

            EntangleLogger.Log("Hash Base64: " + current.base64, System.ConsoleColor.DarkCyan);
        }
    }

    [Serializable]
    public class DataCorruptionException : Exception
    {
        public DataCorruptionException(string message) : base(message) { }
        public DataCorruptionException(string message, Exception inner) : base(message, inner) { }
        protected DataCorruptionException(
        System.Runtime.Serialization.SerializationInfo info,
        System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

    public static class SteamworksEmbed
    {
        public const string SteamworksResource = "Entanglement.resources.Steamworks.NET.dll";
        public const string SteamApiResource   = "Entanglement.resources.steam_api64.dll";

        private static Assembly steamworksAssembly;
        private static bool resolveHooked;

        public static void HookResolve()
        {
            // The flag makes repeat calls return early, so the handler is subscribed only once.
            if (resolveHooked)
                return;

            resolveHooked = true;
            AppDomain.CurrentDomain.AssemblyResolve += OnResolve;

            EnsureSteamworksOnDisk();
        }

        private static Assembly OnResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                // args.Name is a full display name such as "Steamworks.NET, Version=...,
                // Culture=neutral", so only the simple name is compared. Other assemblies and
                // unparsable names get null, leaving them to other handlers or the normal load
                // failure.
                var asmName = new AssemblyName(args.Name);
                if (asmName.Name != "Steamworks.NET")
                    return null;
            }
            catch
            {
                return null;
            }

            if (steamworksAssembly != null)
                return steamworksAssembly;

            // A failed load returns null and leaves the cache empty, so the next request tries
            // again.
            steamworksAssembly = LoadSteamworks();
            return steamworksAssembly;
        }

        // Drops Steamworks.NET.dll into MelonLoader/Managed next to the game's other managed
        // assemblies.
        public static void EnsureSteamworksOnDisk()
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                // Without a non-empty embedded copy nothing is written and an error is logged.
                var steamworksBytes = EmbeddedResource.LoadFromAssembly(asm, SteamworksResource);
                if (steamworksBytes == null || steamworksBytes.Length == 0)
                {
                    MelonLogger.Error("[Entanglement] Embedded Steamworks.NET.dll is missing from this build.");
                    return;
                }

                string root = ResolveGameDirectory();
                if (string.IsNullOrEmpty(root))
                {
                    MelonLogger.Warning("[Entanglement] Could not work out the game directory yet; Steamworks.NET.dll will be extracted on the next start.");
                    return;
                }

                // This is the path LoadSteamworks checks first.
                string steamworksDst = Path.Combine(root, "MelonLoader", "Managed", "Steamworks.NET.dll");
                WriteIfMissingOrStale(steamworksDst, steamworksBytes);
            }
            catch (Exception ex)
            {
                // Failures are logged, not rethrown, so HookResolve still completes with the
                // handler in place.
                MelonLogger.Warning("[Entanglement] Could not extract Steamworks.NET.dll: " + ex.Message);
            }
        }

        /// <summary>
        /// Tries MelonLoader's game directory, then the app domain base directory only if it holds
        /// a MelonLoader folder; each probe swallows its own exception, and null means neither
        /// worked.
        /// </summary>
        private static string ResolveGameDirectory()
        {
            try
            {
                string root = MelonUtils.GameDirectory;
                if (!string.IsNullOrEmpty(root) && Directory.Exists(root))
                    return root;
            }
            catch { }

            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                if (!string.IsNullOrEmpty(baseDir) &&
                    Directory.Exists(Path.Combine(baseDir, "MelonLoader")))
                    return baseDir;
            }
            catch { }

            return null;
        }

        // Loads Steamworks.NET from the copy in MelonLoader/Managed
        // when possible; otherwise fall back to our embedded resource.
        public static Assembly LoadSteamworks()
        {
            try
            {
                // If the game directory lookup throws or the file is absent, control falls through
                // to the embedded copy.
                string root = MelonUtils.GameDirectory;
                string diskPath = Path.Combine(root, "MelonLoader", "Managed", "Steamworks.NET.dll");
                if (File.Exists(diskPath))
                {
                    steamworksAssembly = Assembly.LoadFrom(diskPath);
                    if (steamworksAssembly != null)
                        return steamworksAssembly;
                }
            }
            catch { }

            try
            {
                var asm = Assembly.GetExecutingAssembly();
                var bytes = EmbeddedResource.LoadFromAssembly(asm, SteamworksResource);
                if (bytes != null && bytes.Length > 0)
                {
                    // The fallback loads straight from bytes; errors are logged and null is
                    // returned.
                    steamworksAssembly = Assembly.Load(bytes);
                    return steamworksAssembly;
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Error("[Entanglement] Failed loading embedded Steamworks.NET.dll: " + ex.Message);
            }

            return null;
        }

        private static void WriteIfMissingOrStale(string path, byte[] bytes)
        {
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                if (File.Exists(path))
                {
                    var info = new FileInfo(path);
                    // An existing file with the same byte length is left alone; any other length
                    // is overwritten.
                    if (info.Length == bytes.Length)
                        return;
                }

                File.WriteAllBytes(path, bytes);
                MelonLogger.Msg("[Entanglement] Extracted Steamworks.NET.dll to " + path);
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[Entanglement] Could not write " + path + ": " + ex.Message);
            }
        }
    }
}
