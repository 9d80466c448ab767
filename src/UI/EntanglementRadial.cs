/*
 * Adds an "Entanglement Redux" button to the home page of the game's circle menu. It takes over a
 * free direction slot's existing view and gives it a new PageItem that opens GameRadial. Tick
 * attempts this until added is set, and OnSceneWasInitialized re-arms it for each scene. The
 * Harmony patch on PopUpMenuView.Activate calls EnsureVisible before the menu opens and
 * GameRadial.OnMenuOpened afterwards. added is also set when no slot is free or an exception
 * occurs, which stops Tick but not EnsureVisible.
 */
using Entanglement.Patching;
using HarmonyLib;
using ModThatIsNotMod;
using StressLevelZero.UI;
using StressLevelZero.UI.Radial;
using System;
using UnityEngine;
using Player = Entanglement.Data.PlayerScripts;

namespace Entanglement.UI
{
    public static class EntanglementRadial
    {
        /// <summary>
        /// The same string is the button label and the key used to find existing or duplicate
        /// entries.
        /// </summary>
        private const string ButtonName = "Entanglement Redux";
        private static bool added;

        /// <summary>
        /// Starting at int.MaxValue means Tick only counts down and does not attempt anything until
        /// OnSceneWasInitialized sets this to 0.
        /// </summary>
        private static int framesUntilTry = int.MaxValue;

        /// <summary>
        /// Candidate slots in the order they are tried. The first one whose direction is free and
        /// whose region object has a PageItemView is taken.
        /// </summary>
        private static readonly string[] spareRegions = new[]
        {
            "button_Region_S", "button_Region_SW", "button_Region_W",
            "button_Region_NE", "button_Region_E", "button_Region_SE"
        };

        public static void OnSceneWasInitialized()
        {
            added = false;
            // 0 lets the first Tick after the scene loads try at once.
            framesUntilTry = 0;
        }

        public static void EnsureVisible()
        {
            framesUntilTry = 0;
            // Runs even when added is already set, and re-renders the home page so the button
            // shows in the opening menu.
            TryAdd(refreshPage: true);
        }

        public static void Tick()
        {
            if (added) return;
            if (framesUntilTry > 0) { framesUntilTry--; return; }
            TryAdd();
        }

        private static void TryAdd(bool refreshPage = false)
        {
            try
            {
                GameObject rig = null;
                if (Data.PlayerScripts.playerRig) rig = Data.PlayerScripts.playerRig.gameObject;
                // Falls back to the rig from ModThatIsNotMod when the cached player rig is
                // missing.
                if (!rig) rig = ModThatIsNotMod.Player.GetRigManager();
                if (!rig) return;

                Transform panel = rig.transform.Find("[UIRig]/PLAYERUI/panel_Default");
                if (!panel) return;

                PageView pageView = panel.GetComponent<PageView>();
                // These early returns leave added false, so a later Tick tries again.
                if (pageView == null || pageView.m_HomePage == null || pageView.m_HomePage.items == null) return;

                UnityEngine.Object.FindObjectOfType<PopUpMenuView>();

                // Duplicates are removed before the presence check, so at most one copy of the
                // button remains.
                RemoveExtraEntanglement(pageView);

                if (HasEntanglement(pageView))
                {
                    added = true;
                    if (refreshPage)
                        pageView.Render(pageView.m_HomePage);
                    return;
                }

                foreach (string region in spareRegions)
                {
                    PageItem.Directions dir = DirectionFromRegion(region);
                    if (DirectionTaken(pageView, dir)) continue;

                    Transform donor = panel.Find(region);
                    if (!donor) continue;

                    PageItemView donorView = donor.GetComponent<PageItemView>();
                    if (!donorView) continue;

                    System.Action onClick = () =>
                    {
                        if (GameRadial.Open()) return;
                        EntangleLogger.Warn("[EntanglementRadial] Could not open the Entanglement Redux menu.");
                    };

                    // The managed lambda is cast to Il2CppSystem.Action so the IL2CPP PageItem
                    // constructor can take it. Replacing the donor's m_Data and adding the same
                    // item to the home page ties the slot's view to the new button.
                    donorView.m_Data = new PageItem(ButtonName, dir, (Il2CppSystem.Action)onClick);
                    pageView.m_HomePage.items.Add(donorView.m_Data);
                    added = true;
                    // The page is redrawn when asked to, or when the menu is not currently active.
                    if (refreshPage || !pageView.m_IsActivated)
                        pageView.Render(pageView.m_HomePage);
                    EntangleLogger.Log("[EntanglementRadial] Added Entanglement on " + region, ConsoleColor.White);
                    return;
                }

                EntangleLogger.Warn("[EntanglementRadial] No free circle-menu slot.");
                // Setting added here stops Tick from retrying; the next menu opening still tries
                // again through EnsureVisible.
                added = true;
            }
            catch (Exception ex)
            {
                EntangleLogger.Warn("[EntanglementRadial] Failed to add circle button: " + ex.Message);
                added = true;
            }
        }

        private static bool HasEntanglement(PageView pageView)
        {
            for (int i = 0; i < pageView.m_HomePage.items.Count; i++)
            {
                PageItem item = pageView.m_HomePage.items[i];
                if (item != null && item.name == ButtonName) return true;
            }
            return false;
        }

        /// <summary>
        /// Walks backwards and keeps the first match it meets, so the highest-index copy stays and
        /// earlier copies are removed.
        /// </summary>
        private static void RemoveExtraEntanglement(PageView pageView)
        {
            bool kept = false;
            var items = pageView.m_HomePage.items;
            for (int i = items.Count - 1; i >= 0; i--)
            {
                PageItem item = items[i];
                if (item == null || item.name != ButtonName) continue;
                if (!kept) { kept = true; continue; }
                items.RemoveAt(i);
            }
        }

        private static bool DirectionTaken(PageView pageView, PageItem.Directions direction)
        {
            for (int i = 0; i < pageView.m_HomePage.items.Count; i++)
            {
                PageItem item = pageView.m_HomePage.items[i];
                if (item != null && item.direction == direction) return true;
            }
            return false;
        }

        /// <summary>
        /// Maps a region name's compass suffix to a direction. Any name without a recognised
        /// suffix, such as one ending in "_W", maps to WEST.
        /// </summary>
        private static PageItem.Directions DirectionFromRegion(string region)
        {
            if (region.EndsWith("_NE")) return PageItem.Directions.NORTHEAST;
            if (region.EndsWith("_NW")) return PageItem.Directions.NORTHWEST;
            if (region.EndsWith("_SE")) return PageItem.Directions.SOUTHEAST;
            if (region.EndsWith("_SW")) return PageItem.Directions.SOUTHWEST;
            if (region.EndsWith("_N"))  return PageItem.Directions.NORTH;
            if (region.EndsWith("_S"))  return PageItem.Directions.SOUTH;
            if (region.EndsWith("_E"))  return PageItem.Directions.EAST;
            return PageItem.Directions.WEST;
        }
    }

    [HarmonyPatch(typeof(PopUpMenuView), "Activate")]
    public static class EntanglementRadialOpenPatch
    {
        public static void Prefix()
        {
            EntanglementRadial.EnsureVisible();
        }

        /// <summary>
        /// Exceptions from GameRadial are reported through PatchGuard so they do not escape into
        /// the game's Activate.
        /// </summary>
        public static void Postfix()
        {
            try { GameRadial.OnMenuOpened(); }
            catch (Exception ex) { PatchGuard.Report("EntanglementRadial.OpenPostfix", ex); }
        }
    }
}
