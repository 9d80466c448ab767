using System;
using System.IO;
using System.Reflection;
using MelonLoader;
using StressLevelZero.Utilities;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    /// <summary>
    /// What the loader and the game do for the mod: the game folder, loading and patching the mod,
    /// its lifecycle calls, levels and frames.
    /// </summary>
    public class GameHost
    {
        public const float FrameTime = 1f / 60f;

        public MelonMod Mod { get; private set; }

        /// <summary>
        /// Lays out the game folder (Mods/Entanglement.dll, UserData/), makes it the working
        /// directory, loads, patches and starts the mod, and loads the first level.
        /// </summary>
        public void Start(string gameDir)
        {
            gameDir = Path.GetFullPath(gameDir);
            Directory.CreateDirectory(Path.Combine(gameDir, "Mods"));
            Directory.CreateDirectory(Path.Combine(gameDir, "UserData"));
            string modPath = Path.Combine(gameDir, "Mods", "Entanglement.dll");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "mod", "Entanglement.dll"), modPath, true);
            string peek = Path.Combine(AppContext.BaseDirectory, "mod", "kernel32.dll.so");
            if (File.Exists(peek)) File.Copy(peek, Path.Combine(gameDir, "Mods", "kernel32.dll.so"), true);
            Directory.SetCurrentDirectory(gameDir);
            MelonUtils.GameDirectory = gameDir;

            Assembly assembly = Assembly.LoadFrom(modPath);
            Mod = (MelonMod)Activator.CreateInstance(assembly.GetCustomAttribute<MelonInfoAttribute>().SystemType);
            MelonHandler.Mods.Add(Mod);
            Mod.HarmonyInstance.PatchAll(assembly);

            SceneManager.sceneLoaded += (scene, mode) =>
            {
                Mod.OnSceneWasLoaded(scene.buildIndex, scene.name);
                Mod.OnSceneWasInitialized(scene.buildIndex, scene.name);
            };
            SceneManager.sceneUnloaded += scene => Mod.OnSceneWasUnloaded(scene.buildIndex, scene.name);

            Mod.OnApplicationStart();
            BoneworksSceneManager.LoadScene(0);
        }

        public void Frame()
        {
            FrameLoop.Step(FrameTime, Mod.OnFixedUpdate, Mod.OnUpdate, Mod.OnLateUpdate);
        }

        public void Quit()
        {
            Mod.OnApplicationQuit();
            MelonPreferences.Save();
        }
    }
}
