// Stand-in for the helper mod's custom-item loader (ModThatIsNotMod): custom item files (.melon) in
// UserData/CustomItems. Here a file adds one item, titled by the file's name.
using System;
using System.IO;
using MelonLoader;

namespace ModThatIsNotMod
{
    public static class CustomItems
    {
        /// <summary>
        /// The custom item file in UserData/CustomItems that adds the item of that title, or null.
        /// </summary>
        public static string GetItemFile(string title)
        {
            string path = Path.Combine(MelonUtils.UserDataDirectory, "CustomItems", title + ".melon");
            return File.Exists(path) ? path : null;
        }

        /// <summary>
        /// Adds the items of a custom item file to the game.
        /// </summary>
        public static void LoadItemsFromFile(string path)
        {
            Console.WriteLine("[CustomItems] Loaded " + Path.GetFileNameWithoutExtension(path) + " from " + Path.GetFileName(path));
        }
    }
}
