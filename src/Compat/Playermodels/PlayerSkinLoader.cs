using System.Collections.Generic;
using System.IO;
using Entanglement.Representation;
using PlayerModels;
using UnityEngine;

namespace Entanglement.Compat.Playermodels
{
    /// <summary>
    /// Puts a player's model on his rep, as part of its body, through the player-model mod.
    /// </summary>
    public static class PlayerSkinLoader
    {
        /// <summary>
        /// The model each rep wears, by player.
        /// </summary>
        private static readonly Dictionary<long, GameObject> skins = new Dictionary<long, GameObject>();

        /// <summary>
        /// The rep wears the model in that file instead of the one it wore.
        /// </summary>
        public static void ApplyPlayermodel(PlayerRepresentation rep, string fullPath)
        {
            ClearPlayermodel(rep);
            skins[rep.playerId] = PlayerModelLoader.BuildBody(fullPath, rep.repFord.transform);
            rep.isCustomSkinned = true;
            rep.currentSkinPath = fullPath;
            EntangleLogger.Log("[Playermodels] " + rep.playerName + " wears " + Path.GetFileName(fullPath));
        }

        public static void ClearPlayermodel(PlayerRepresentation rep)
        {
            if (skins.TryGetValue(rep.playerId, out GameObject skin))
            {
                Object.Destroy(skin);
                skins.Remove(rep.playerId);
            }
            rep.isCustomSkinned = false;
            rep.currentSkinPath = null;
        }
    }
}
