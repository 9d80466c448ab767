/*
 * Gives a few fixed player IDs a name color and a small badge image. The ID checks feed
 * GetNameColor and HasFlair. Each Create method builds a centred 36-by-36 RawImage under a parent,
 * using a texture decoded from an embedded resource on first use and then cached. Each resource
 * holds an 8-byte header with width and height, followed by RGBA bytes resampled to 64 by 64.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace Entanglement.Representation
{
    /// <summary>
    /// Things about specific players that don't change how the game plays.
    /// </summary>
    public static class PlayerFlair
    {
        // Steam IDs of the people whose clients may show this.
        public const long OwnerSteamId = 76561199109286022L;
        public const long FriendSteamId = 76561199700863687L;
        public const long CubeSteamId = 76561198099403849L;

        public static readonly Color NameYellow = new Color(1f, 0.92f, 0.10f, 1f);
        public static readonly Color NameLightBlue = new Color(0.45f, 0.82f, 1f, 1f);

        /// <summary>
        /// Every ID in this array gets owner flair and the yellow name.
        /// </summary>
        static readonly long[] ownerIds = { OwnerSteamId, FriendSteamId };

        static Texture2D skullTex;
        static Texture2D cubeTex;
        static Texture2D testerTex;

        public static bool IsOwner(long steamId)
        {
            for (int i = 0; i < ownerIds.Length; i++)
                if (ownerIds[i] == steamId) return true;
            return false;
        }

        public static bool IsCube(long steamId) => steamId == CubeSteamId;

        public static bool IsTester(long steamId) => steamId == PlayerRepresentation.DummyId;

        public static bool HasFlair(long steamId) => IsOwner(steamId) || IsCube(steamId) || IsTester(steamId);

        public static readonly Color NameTesterBlue = NameLightBlue;

        /// <summary>
        /// Checks run in order, so an ID in several groups takes the owner color first. Any other
        /// ID gets white.
        /// </summary>
        public static Color GetNameColor(long steamId)
        {
            if (IsOwner(steamId)) return NameYellow;
            if (IsCube(steamId)) return NameLightBlue;
            if (IsTester(steamId)) return NameTesterBlue;
            return Color.white;
        }

        public static Transform CreateSkull(Transform parent) => CreateBadge(parent, "Skull", SkullTexture());
        public static Transform CreateCube(Transform parent) => CreateBadge(parent, "Cube", CubeTexture());
        public static Transform CreateTester(Transform parent) => CreateBadge(parent, "Tester", TesterTexture());

        static Transform CreateBadge(Transform parent, string name, Texture2D tex)
        {
            // Returns null without a parent or when the texture failed to load, so callers must
            // handle a missing badge.
            if (!parent || tex == null) return null;
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var raw = go.AddComponent<RawImage>();
            raw.texture = tex;
            raw.color = Color.white;
            // The badge is not a raycast target, so it does not catch UI pointer hits.
            raw.raycastTarget = false;
            var rt = raw.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(36f, 36f);
            return go.transform;
        }

        static Texture2D SkullTexture()
        {
            // A failed load leaves the field null, so the resource is read again on the next call.
            if (skullTex != null) return skullTex;
            skullTex = LoadRgbaTexture("Entanglement.resources.skull.rgba");
            return skullTex;
        }

        static Texture2D CubeTexture()
        {
            if (cubeTex != null) return cubeTex;
            cubeTex = LoadRgbaTexture("Entanglement.resources.cube.rgba");
            return cubeTex;
        }

        static Texture2D TesterTexture()
        {
            if (testerTex != null) return testerTex;
            testerTex = LoadRgbaTexture("Entanglement.resources.tester.rgba");
            return testerTex;
        }

        static Texture2D LoadRgbaTexture(string resourceName, bool flipY = false)
        {
            byte[] data = ReadEmbedded(resourceName);
            // Twelve bytes is a header plus one pixel. The next check requires width times height
            // times 4 bytes after the header.
            if (data == null || data.Length < 12) return null;

            int srcW = BitConverter.ToInt32(data, 0);
            int srcH = BitConverter.ToInt32(data, 4);
            if (srcW < 1 || srcH < 1 || data.Length < 8 + srcW * srcH * 4) return null;

            int w = 64;
            int h = 64;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < h; y++)
            {
                // Sampling uses integer scaling: with a 128-pixel-high source, y 10 reads row 20;
                // with a 32-pixel source it reads row 5. Without flipY, source row 0 lands on
                // texture row 0, which Unity draws at the bottom.
                int srcY = (flipY ? h - 1 - y : y) * srcH / h;
                for (int x = 0; x < w; x++)
                {
                    int srcX = x * srcW / w;
                    // Each pixel is four bytes after the 8-byte header, in R, G, B, A order.
                    int p = 8 + (srcY * srcW + srcX) * 4;
                    tex.SetPixel(x, y, new Color(data[p] / 255f, data[p + 1] / 255f, data[p + 2] / 255f, data[p + 3] / 255f));
                }
            }
            tex.Apply(false, false);
            return tex;
        }

        internal static byte[] ReadEmbedded(string name)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (stream == null) return null;
                var data = new byte[stream.Length];
                int offset = 0;
                // Read may return fewer bytes than asked, so it loops. If the stream ends early,
                // the rest of the array stays zero.
                while (offset < data.Length)
                {
                    int read = stream.Read(data, offset, data.Length - offset);
                    if (read <= 0) break;
                    offset += read;
                }
                return data;
            }
        }
    }
}
