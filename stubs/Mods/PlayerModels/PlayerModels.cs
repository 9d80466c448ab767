// Stand-in for the player-model mod: the local player puts on a model file (.body), and a model file
// builds the body it holds. Here that body is a plain object named after the file.
using System.IO;
using System.Runtime.CompilerServices;
using StressLevelZero.Rig;
using UnityEngine;

namespace PlayerModels
{
    public static class PlayerModelLoader
    {
        /// <summary>
        /// The local player puts on the model in that file (the mod's own menu does this).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadPlayermodel(string path)
        {
            var rig = Object.FindObjectOfType<RigManager>();
            BuildBody(path, rig ? rig.transform : null);
        }

        /// <summary>
        /// The body the model file holds, made under parent.
        /// </summary>
        public static GameObject BuildBody(string path, Transform parent)
        {
            var body = new GameObject(Path.GetFileNameWithoutExtension(path) + " (" + new FileInfo(path).Length + " bytes)");
            body.transform.SetParent(parent, false);
            return body;
        }
    }
}
