// Stand-in for the mod loader (MelonLoader): the mod base class with its lifecycle, logging to
// standard output, preferences saved to UserData/MelonPreferences.cfg, folders, coroutines and native hooks.
// What the loader itself does (finding, creating and ticking mods) is the host example's part.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace MelonLoader
{
    /// <summary>
    /// Names the mod class of an assembly; the loader reads it to find the class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }

        /// <summary>
        /// The download link is dropped, while MelonLoader's attribute keeps it as DownloadLink.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }
    }

    public abstract class MelonMod
    {
        public MelonInfoAttribute Info => (MelonInfoAttribute)Attribute.GetCustomAttribute(GetType().Assembly, typeof(MelonInfoAttribute));
        public MelonLogger.Instance LoggerInstance { get; }
        public HarmonyLib.Harmony HarmonyInstance { get; }

        protected MelonMod()
        {
            // Lines are tagged with the assembly's name, while MelonLoader tags a mod's lines with
            // the name from its MelonInfo.
            LoggerInstance = new MelonLogger.Instance(GetType().Assembly.GetName().Name);
            HarmonyInstance = new HarmonyLib.Harmony(GetType().Assembly.FullName);
        }

        public virtual void OnApplicationStart() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnApplicationQuit() { }
    }

    public static class MelonHandler
    {
        /// <summary>
        /// The loaded mods; whoever loads one adds it here.
        /// </summary>
        public static readonly List<MelonMod> Mods = new List<MelonMod>();
    }

    /// <summary>
    /// Marks a MonoBehaviour the loader registers with the game's runtime; here every type is usable.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterTypeInIl2Cpp : Attribute { }

    public static class MelonLogger
    {
        private static readonly object gate = new object();

        private static void Write(string section, ConsoleColor color, string kind, string text)
        {
            // The color argument is never used, so every line is written to standard output
            // uncoloured, unlike MelonLoader, which colours its console.
            lock (gate)
                Console.WriteLine("[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] " + (section != null ? "[" + section + "] " : "") + kind + text);
        }

        public static void Msg(string txt) { Write(null, ConsoleColor.Gray, "", txt); }
        public static void Msg(ConsoleColor color, string txt) { Write(null, color, "", txt); }
        public static void Msg(object obj) { Msg(obj?.ToString()); }
        public static void Warning(string txt) { Write(null, ConsoleColor.Yellow, "[Warning] ", txt); }
        public static void Warning(object obj) { Warning(obj?.ToString()); }
        public static void Error(string txt) { Write(null, ConsoleColor.Red, "[Error] ", txt); }
        public static void Error(object obj) { Error(obj?.ToString()); }

        /// <summary>
        /// A mod's own logger, which tags each line with the mod's name.
        /// </summary>
        public class Instance
        {
            private readonly string section;

            public Instance(string section) { this.section = section; }

            public void Msg(string txt) { Write(section, ConsoleColor.Gray, "", txt); }
            public void Msg(ConsoleColor color, string txt) { Write(section, color, "", txt); }
            public void Msg(ConsoleColor color, object obj) { Write(section, color, "", obj?.ToString()); }
            public void Msg(object obj) { Msg(obj?.ToString()); }
            public void Warning(string txt) { Write(section, ConsoleColor.Yellow, "[Warning] ", txt); }
            public void Warning(object obj) { Warning(obj?.ToString()); }
            public void Error(string txt) { Write(section, ConsoleColor.Red, "[Error] ", txt); }
            public void Error(object obj) { Error(obj?.ToString()); }
        }
    }

    public static class MelonUtils
    {
        /// <summary>
        /// Set by whoever lays out the game folder; the working directory until then.
        /// </summary>
        public static string GameDirectory { get; set; } = Directory.GetCurrentDirectory();
        public static string UserDataDirectory => Path.Combine(GameDirectory, "UserData");

        /// <summary>
        /// Hooks the function *target holds: its calls reach the detour from now on, and *target is
        /// given a trampoline that runs the original. A stand-in function is a cell holding its code
        /// (see stubs/Il2Cpp/Interop.cs), so the cell is rewritten where a detour rewrites code.
        /// </summary>
        public static unsafe void NativeHookAttach(IntPtr target, IntPtr detour)
        {
            IntPtr* function = *(IntPtr**)target;
            var trampoline = (IntPtr*)System.Runtime.InteropServices.Marshal.AllocHGlobal(IntPtr.Size);
            *trampoline = *function;
            *function = detour;
            *(IntPtr**)target = trampoline;
        }
    }

    public static class MelonCoroutines
    {
        public static object Start(IEnumerator routine) { return UnityEngine.FrameLoop.Start(routine, null); }

        public static void Stop(object coroutine)
        {
            if (coroutine is UnityEngine.Coroutine co) co.owner?.StopCoroutine(co);
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; internal set; }
        public string DisplayName { get; internal set; }
        public string Description { get; internal set; }
        internal abstract string Text { get; }
        internal abstract void Parse(string text);
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }
        public T DefaultValue { get; internal set; }

        internal override string Text
        {
            get
            {
                object v = Value;
                if (v is string s) return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
                if (v is bool b) return b ? "true" : "false";
                if (v is Enum) return "\"" + v + "\"";
                return Convert.ToString(v, CultureInfo.InvariantCulture);
            }
        }

        internal override void Parse(string text)
        {
            try
            {
                if (text.Length >= 2 && text[0] == '"') text = text.Substring(1, text.Length - 2).Replace("\\\"", "\"").Replace("\\\\", "\\");
                if (typeof(T).IsEnum) Value = (T)Enum.Parse(typeof(T), text);
                else Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception) { Value = DefaultValue; }
        }
    }

    public class MelonPreferences_Category
    {
        public string Identifier { get; }
        internal readonly List<MelonPreferences_Entry> entries = new List<MelonPreferences_Entry>();

        internal MelonPreferences_Category(string identifier) { Identifier = identifier; }

        /// <summary>
        /// An entry with the value saved in the file, or the default when the file has none.
        /// </summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
        {
            var entry = entries.OfType<MelonPreferences_Entry<T>>().FirstOrDefault(e => e.Identifier == identifier);
            if (entry != null) return entry;
            entry = new MelonPreferences_Entry<T> { Identifier = identifier, DefaultValue = default_value, Value = default_value, DisplayName = display_name, Description = description };
            if (MelonPreferences.Saved(Identifier, identifier) is string text) entry.Parse(text);
            entries.Add(entry);
            return entry;
        }
    }

    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> categories = new List<MelonPreferences_Category>();

        private static string FilePath => Path.Combine(MelonUtils.UserDataDirectory, "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            var category = categories.FirstOrDefault(c => c.Identifier == identifier);
            if (category == null) categories.Add(category = new MelonPreferences_Category(identifier));
            return category;
        }

        /// <summary>
        /// Writes every category to the file, keeping the saved categories this run did not create.
        /// </summary>
        public static void Save()
        {
            var all = Read();
            foreach (var c in categories)
            {
                if (!all.TryGetValue(c.Identifier, out var values)) all[c.Identifier] = values = new Dictionary<string, string>();
                foreach (var e in c.entries) values[e.Identifier] = e.Text;
            }
            var lines = new List<string>();
            foreach (var pair in all)
            {
                lines.Add("[" + pair.Key + "]");
                foreach (var v in pair.Value) lines.Add(v.Key + " = " + v.Value);
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, lines);
        }

        internal static string Saved(string category, string identifier)
        {
            return Read().TryGetValue(category, out var values) && values.TryGetValue(identifier, out var text) ? text : null;
        }

        /// <summary>
        /// MelonLoader reads this file as TOML, but here only [category] headers and key = value
        /// lines count, and any other line is skipped.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> Read()
        {
            var all = new Dictionary<string, Dictionary<string, string>>();
            if (!File.Exists(FilePath)) return all;
            Dictionary<string, string> current = null;
            foreach (var raw in File.ReadAllLines(FilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) all[line.Substring(1, line.Length - 2)] = current = new Dictionary<string, string>();
                else if (current != null && line.IndexOf('=') > 0) current[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
            return all;
        }
    }
}
