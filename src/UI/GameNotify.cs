/*
 * Shows short messages as in-game subtitles. Messages sent in the first 90 Tick calls after a
 * scene loads are queued and delivered in order when the countdown ends. If the subtitle control
 * cannot be found or throws, the message goes to a ModThatIsNotMod notification.
 */
using System;
using System.Collections.Generic;
using ModThatIsNotMod;
using UnityEngine;

namespace Entanglement.UI
{
    public static class GameNotify
    {
        private static UI_Subtitle_Control subtitles;

        /// <summary>
        /// Not cleared on scene load, so messages queued before a reload are still delivered once
        /// the new countdown ends.
        /// </summary>
        private static readonly List<Pending> queued = new List<Pending>();
        private struct Pending { public string text; public float seconds; }
        private static int framesUntilReady;
        private static bool ready;

        public static void OnSceneWasInitialized()
        {
            subtitles = null;
            ready = false;
            framesUntilReady = 90;
        }

        public static void Tick()
        {
            // Counts down once per call and flushes the queue on the call that reaches zero.
            if (ready || framesUntilReady <= 0) return;
            framesUntilReady--;
            if (framesUntilReady > 0) return;
            ready = true;
            for (int i = 0; i < queued.Count; i++)
                Deliver(queued[i].text, queued[i].seconds);
            queued.Clear();
        }

        public static void Show(string text, float seconds = 4f)
        {
            if (string.IsNullOrEmpty(text)) return;
            if (!ready) { queued.Add(new Pending { text = text, seconds = seconds }); return; }
            Deliver(text, seconds);
        }

        private static void Deliver(string text, float seconds)
        {
            // Line breaks become spaces, and lines over 90 characters are cut to 87 plus "...".
            // Subtitles stay up for at least 2 seconds.
            string line = text.Replace("\r", " ").Replace("\n", " ").Trim();
            if (line.Length > 90) line = line.Substring(0, 87) + "...";

            try
            {
                if (subtitles == null)
                    subtitles = UnityEngine.Object.FindObjectOfType<UI_Subtitle_Control>();
                if (subtitles != null)
                {
                    subtitles.AddSubtitles(line, Mathf.Max(2f, seconds), AudioSync.SubtitlePlacement.BOTTOM_LEFT);
                    return;
                }
            }
            catch (Exception ex)
            {
                // Clearing the cached control makes the next message search for it again. The
                // fallback notification receives the original, unshortened text.
                subtitles = null;
                EntangleLogger.Warn("[GameNotify] Subtitle banner unavailable: " + ex.Message);
            }

            try { Notifications.SendNotification(text, seconds); }
            catch { }
        }
    }
}
