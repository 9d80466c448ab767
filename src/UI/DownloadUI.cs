/*
 * Shows a pie-shaped progress meter with a two-line text label beside the player's hand while file
 * transfers or Thunderstore downloads are waiting for consent or running. Update checks both
 * sources and hides the meter when neither has work. Otherwise it builds the meter on demand
 * through EnsureBuilt, moves it with FollowWrist, then chooses a fill, colour and text and passes
 * them to Paint and the label. The ring is one mesh of separate wedge quads, and Paint shows
 * progress by rewriting their vertex colours. OnSceneWasInitialized drops the per-scene references
 * so the next Update builds a fresh meter.
 */
using System;
using System.IO;
using Entanglement.Data;
using Entanglement.Sync;
using StressLevelZero.Interaction;
using TMPro;
using UnhollowerBaseLib;
using UnityEngine;

namespace Entanglement.UI
{
    public static class DownloadUI
    {
        /// <summary>
        /// Distances from the palm: x along the hand's right axis, y straight up, z horizontally
        /// toward the head, all in world units.
        /// </summary>
        private static readonly Vector3 Offset = new Vector3(0.020f, 0.070f, 0.040f);

        /// <summary>
        /// Fraction of the remaining distance and rotation covered on each FollowWrist call after
        /// the first placement, so 0.35 closes about 35% of the gap per call.
        /// </summary>
        private const float Smooth = 0.35f;
        private const float Tau = 6.2831855f;
        private const float HalfPi = 1.5707964f;
        /// <summary>
        /// Each wedge stands for 1/16 of the progress, 6.25%.
        /// </summary>
        private const int Wedges = 16;
        /// <summary>
        /// The inner and outer radii of the ring in the meter's local units.
        /// </summary>
        private const float Inner = 0.016f;
        private const float Outer = 0.078f;
        /// <summary>
        /// Angular gap in radians between neighbouring wedges; each wedge gives up half of it at
        /// each end.
        /// </summary>
        private const float Gap = 0.045f;

        private static GameObject root;
        private static MeshRenderer ringRenderer;
        private static Mesh ringMesh;
        /// <summary>
        /// A managed copy of the mesh's vertex colours, four per wedge, which Paint edits and then
        /// assigns back as a whole.
        /// </summary>
        private static Color32[] colors;
        private static TextMeshProUGUI label;
        /// <summary>
        /// Once a build throws, this stays true until the next scene reset, so a failing build is
        /// not retried on every Update.
        /// </summary>
        private static bool buildFailed;
        /// <summary>
        /// While false, the next FollowWrist places the meter directly instead of easing it from
        /// its old pose.
        /// </summary>
        private static bool snapped;
        /// <summary>
        /// Not cleared on scene load, so the same white texture is reused by later builds.
        /// </summary>
        private static Texture2D whiteTex;

        /// <summary>
        /// Clears every per-scene reference and the failure flag so the meter is built again after
        /// a scene load; whiteTex is kept.
        /// </summary>
        public static void OnSceneWasInitialized()
        {
            label = null;
            ringRenderer = null;
            ringMesh = null;
            colors = null;
            root = null;
            snapped = false;
            buildFailed = false;
        }

        public static void Update()
        {
            // When something needs consent and something is also downloading, the consent branch
            // wins and the meter shows yellow.
            bool wantPending = FileTransferManager.HasPendingConsent || Thunderstore.HasPending;
            bool wantActive = FileTransferManager.HasActiveDownloads || Thunderstore.IsBusy;
            if (!wantPending && !wantActive)
            {
                if (root != null && root.activeSelf) root.SetActive(false);
                // Resetting this makes the meter jump straight to the hand the next time it
                // appears, rather than sliding in from its last position.
                snapped = false;
                return;
            }

            // EnsureBuilt returns false when no hand or rig is available yet, and the build is
            // tried again on a later Update.
            if (!EnsureBuilt()) return;
            if (!root.activeSelf) root.SetActive(true);
            FollowWrist();

            float progress;
            Color color;
            string text;

            if (wantPending)
            {
                FileTransfer file = FileTransferManager.LargestPendingConsent();
                // Without a known size the ring shows a fixed 15% fill. With 3,000,000 of
                // 12,000,000 bytes received, progress is 0.25, which fills 4 of the 16 wedges.
                progress = file != null && file.totalBytes > 0
                    ? Mathf.Clamp01(file.receivedBytes / (float)file.totalBytes)
                    : 0.15f;
                color = new Color(1.0f, 0.78f, 0.15f, 1f);
                if (file != null)
                    text = SizeLine(Path.GetFileNameWithoutExtension(file.fileName),
                        file.receivedBytes / 1048576f, file.totalBytes / 1048576f);
                else
                {
                    // With no pending file transfer, the text names the first pending Thunderstore
                    // item, or gives a general notice, and points to the circle menu's Downloads.
                    var pending = Thunderstore.GetPending();
                    text = pending.Count > 0 ? "Download " + pending[0].label + "\nCircle, Downloads" : "Permission needed\nCircle, Downloads";
                }
            }
            else
            {
                if (Thunderstore.TryGetProgress(out string tsLabel, out float tsDone, out float tsTotal, out float tsProgress))
                {
                    progress = tsProgress;
                    color = new Color(0.35f, 0.90f, 1.0f, 1f);
                    // When the total is unknown, the label reads 0.0/0.0 MB, but the ring still
                    // uses tsProgress.
                    text = tsTotal > 0 ? SizeLine(tsLabel, tsDone, tsTotal) : SizeLine(tsLabel, 0, 0);
                }
                else
                {
                    // Fallback to file transfers. If no single largest download is found, the
                    // overall fraction is printed against 1, so 0.4 reads "Downloading" over
                    // "0.4/1.0 MB".
                    progress = FileTransferManager.TotalDownloadProgress();
                    color = new Color(0.35f, 0.90f, 1.0f, 1f);
                    FileTransfer file = FileTransferManager.LargestActiveDownload();
                    text = file == null
                        ? SizeLine("Downloading", progress, 1f)
                        : SizeLine(Path.GetFileNameWithoutExtension(file.fileName),
                            file.receivedBytes / 1048576f, file.totalBytes / 1048576f);
                }
            }

            Paint(progress, color);
            if (label != null) label.text = text;
        }

        /// <summary>
        /// Returns true once root exists. A build needs a hand with a palm transform and a player
        /// rig. An exception logs a warning, sets buildFailed and destroys any partly built root.
        /// </summary>
        private static bool EnsureBuilt()
        {
            if (root != null) return true;
            if (buildFailed) return false;
            if (Wrist() == null || !PlayerScripts.playerRig) return false;
            try
            {
                // root has to exist before BuildRing and BuildLabel, because both parent their
                // objects under it.
                root = new GameObject("EntanglementDownloadPie");
                BuildRing();
                BuildLabel();
                snapped = false;
                return true;
            }
            catch (Exception ex)
            {
                EntangleLogger.Warn("[DownloadUI] Failed to build the pie meter: " + ex.Message);
                buildFailed = true;
                if (root != null) UnityEngine.Object.Destroy(root);
                root = null;
                return false;
            }
        }

        /// <summary>
        /// Each wedge is a quad of four vertices (inner start, outer start, outer end, inner end)
        /// split into triangles 0-1-2 and 0-2-3, giving 64 vertices and 96 indices. Wedges share no
        /// vertices, so each one can take its own flat colour.
        /// </summary>
        private static void BuildRing()
        {
            var vertices = new Vector3[Wedges * 4];
            var triangles = new int[Wedges * 6];
            colors = new Color32[Wedges * 4];

            for (int i = 0; i < Wedges; i++)
            {
                // Wedge 0 starts at -π/2 on the local negative Y axis, and the angle grows with i.
                // With the gap, a0 = -1.5483 and a1 ≈ -1.2006, so each wedge spans about 0.348 rad
                // of its 0.393 rad share.
                float a0 = i / (float)Wedges * Tau - HalfPi + Gap * 0.5f;
                float a1 = (i + 1) / (float)Wedges * Tau - HalfPi - Gap * 0.5f;

                int v = i * 4;
                vertices[v + 0] = Polar(a0, Inner);
                vertices[v + 1] = Polar(a0, Outer);
                vertices[v + 2] = Polar(a1, Outer);
                vertices[v + 3] = Polar(a1, Inner);

                int t = i * 6;
                triangles[t + 0] = v + 0;
                triangles[t + 1] = v + 1;
                triangles[t + 2] = v + 2;
                triangles[t + 3] = v + 0;
                triangles[t + 4] = v + 2;
                triangles[t + 5] = v + 3;
            }

            ringMesh = new Mesh();
            // The managed arrays are wrapped in Il2CppStructArray so they can be assigned to the
            // IL2CPP Mesh properties.
            ringMesh.vertices = new Il2CppStructArray<Vector3>(vertices);
            ringMesh.triangles = new Il2CppStructArray<int>(triangles);
            ringMesh.colors32 = new Il2CppStructArray<Color32>(colors);
            // Bounds are recalculated from the new vertices so culling uses the ring's real
            // extent.
            ringMesh.RecalculateBounds();

            var go = new GameObject("Ring");
            go.transform.SetParent(root.transform, false);
            var filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = ringMesh;
            ringRenderer = go.AddComponent<MeshRenderer>();
            ringRenderer.sharedMaterial = RingMaterial();
            ringRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ringRenderer.receiveShadows = false;
        }

        /// <summary>
        /// Names longer than 18 characters are cut to 17 plus "...", and a null or empty name
        /// becomes "Download". For example, ("AvatarPack", 2.5, 10) gives "AvatarPack" over
        /// "2.5/10.0 MB".
        /// </summary>
        private static string SizeLine(string name, float doneMb, float totalMb)
        {
            if (string.IsNullOrEmpty(name)) name = "Download";
            if (name.Length > 18) name = name.Substring(0, 17) + "...";
            return string.Format("{0}\n{1:0.0}/{2:0.0} MB", name, doneMb, totalMb);
        }

        /// <summary>
        /// The angle is in radians, measured from local +X toward +Y. z is 0, so the ring lies flat
        /// in the root's XY plane.
        /// </summary>
        private static Vector3 Polar(float angle, float radius)
        {
            return new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, 0f);
        }

        /// <summary>
        /// Tries three built-in shaders in turn. Culling is turned off where the shader exposes
        /// _Cull, so both faces draw. Render queue 4000 is Unity's overlay range, after transparent
        /// geometry.
        /// </summary>
        private static Material RingMaterial()
        {
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null) shader = Shader.Find("UI/Default");
            if (shader == null) shader = Shader.Find("Unlit/Transparent");

            var mat = new Material(shader);
            mat.mainTexture = WhiteTex();
            mat.color = Color.white;
            if (mat.HasProperty("_Cull")) mat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            mat.renderQueue = 4000;
            return mat;
        }

        /// <summary>
        /// Creates a 1×1 white texture on first use and reuses it afterwards.
        /// </summary>
        private static Texture2D WhiteTex()
        {
            if (whiteTex != null) return whiteTex;
            whiteTex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            whiteTex.SetPixel(0, 0, Color.white);
            whiteTex.Apply();
            return whiteTex;
        }

        /// <summary>
        /// The label sits slightly above the ring and on the head side of it, because the root's +Z
        /// points away from the head. The 180° turn and the negative X scale make the text read
        /// correctly from that side. At scale 0.0008, the 520×180 rect is about 0.416×0.144 world
        /// units.
        /// </summary>
        private static void BuildLabel()
        {
            var go = new GameObject("Label");
            go.transform.SetParent(root.transform, false);
            go.transform.localPosition = new Vector3(0f, 0.012f, -0.020f);
            go.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            go.transform.localScale = new Vector3(-0.0008f, 0.0008f, 0.0008f);

            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.sortingOrder = 500;

            label = go.AddComponent<TextMeshProUGUI>();
            // If TextMeshPro assigned no font, one is borrowed from any TextMeshProUGUI under the
            // rig, inactive ones included.
            if (label.font == null && PlayerScripts.playerRig)
            {
                var src = PlayerScripts.playerRig.GetComponentInChildren<TextMeshProUGUI>(true);
                if (src != null && src.font != null) label.font = src.font;
            }
            label.alignment = TextAlignmentOptions.Center;
            label.enableWordWrapping = false;
            label.overflowMode = TextOverflowModes.Overflow;
            label.color = Color.white;
            label.fontSize = 48f;
            label.rectTransform.sizeDelta = new Vector2(520f, 180f);
            // Placeholder text, replaced by Update on the same call that built the meter.
            label.text = "test download\n0.0/10.0 MB";
        }

        /// <summary>
        /// Returns without moving the meter if the hand, its palm transform or the head is missing.
        /// </summary>
        private static void FollowWrist()
        {
            Hand wrist = Wrist();
            Transform head = Head();
            if (wrist == null || head == null || wrist.palmPositionTransform == null) return;

            Vector3 palm = wrist.palmPositionTransform.position;

            Vector3 toHead = head.position - palm;
            toHead.y = 0f;
            // If the head is almost directly above the palm (horizontal distance under 0.01
            // units), the head's backward direction is used, to avoid normalising a near-zero
            // vector.
            if (toHead.sqrMagnitude < 0.0001f) toHead = -head.forward;
            toHead.Normalize();

            Vector3 pos = palm + Vector3.up * Offset.y
                               + wrist.transform.right * Offset.x
                               + toHead * Offset.z;

            // The meter's forward axis points from the head toward it, so its local -Z faces the
            // viewer.
            Quaternion desired = Quaternion.LookRotation(pos - head.position, Vector3.up);

            if (!snapped)
            {
                root.transform.SetPositionAndRotation(pos, desired);
                snapped = true;
            }
            else
            {
                root.transform.position = Vector3.Lerp(root.transform.position, pos, Smooth);
                root.transform.rotation = Quaternion.Slerp(root.transform.rotation, desired, Smooth);
            }
        }

        /// <summary>
        /// filled = progress × 16, and wedge i blends from the dark colour toward the given colour
        /// by clamp(filled − i). For progress 0.30, filled is 4.8: wedges 0–3 are full, wedge 4 is
        /// 80% blended, and the rest stay dark.
        /// </summary>
        private static void Paint(float progress, Color color)
        {
            if (ringMesh == null || colors == null) return;

            float filled = Mathf.Clamp01(progress) * Wedges;
            Color32 empty = new Color32(28, 30, 36, 230);
            Color32 full = color;

            for (int i = 0; i < Wedges; i++)
            {
                float f = Mathf.Clamp01(filled - i);
                Color32 c = Color32.Lerp(empty, full, f);
                int v = i * 4;
                colors[v + 0] = c;
                colors[v + 1] = c;
                colors[v + 2] = c;
                colors[v + 3] = c;
            }
            // The edited array is assigned again, because the mesh keeps its own copy of the
            // colours.
            ringMesh.colors32 = new Il2CppStructArray<Color32>(colors);
        }

        /// <summary>
        /// Prefers the left hand and falls back to the right; a hand counts only if it has a palm
        /// transform.
        /// </summary>
        private static Hand Wrist()
        {
            Hand left = PlayerScripts.playerLeftHand;
            if (left != null && left.palmPositionTransform != null) return left;
            Hand right = PlayerScripts.playerRightHand;
            if (right != null && right.palmPositionTransform != null) return right;
            return null;
        }

        /// <summary>
        /// Uses the physics rig's head, then the main camera, and returns null when there is no
        /// rig.
        /// </summary>
        private static Transform Head()
        {
            if (!PlayerScripts.playerRig) return null;
            Transform t = PlayerScripts.playerRig.transform.Find("[PhysicsRig]/Head");
            if (t != null) return t;
            if (Camera.main != null) return Camera.main.transform;
            return null;
        }
    }
}
