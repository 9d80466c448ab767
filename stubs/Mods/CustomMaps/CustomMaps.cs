// Stand-in for the custom-maps mod: loads a map file (.bcm) into the level. Here the map is a plain
// object named after the file.
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CustomMaps
{
    public static class MapLoader
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadMap(string path)
        {
            new GameObject(Path.GetFileNameWithoutExtension(path) + " (" + new FileInfo(path).Length + " bytes)");
        }
    }
}
