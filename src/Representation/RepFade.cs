/*
 * Fades renderers in or out by swapping their materials for transparent copies and scaling each
 * copy's color alpha over time. Start builds a fade, swaps the materials and applies the starting
 * alpha. The caller then calls Step each frame until it returns false, and Stop restores the
 * original materials and destroys the copies. FadeAway uses this once: it turns off physics on the
 * given objects, fades their visible renderers out and destroys the objects at the end.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnhollowerBaseLib;
using UnityEngine;

namespace Entanglement.Representation
{
    public sealed class RepFade
    {
        /// <summary>
        /// 2999 sits just below Unity's Transparent queue of 3000, so a part's depth-only pass
        /// draws before its faded pass.
        /// </summary>
        const int DepthQueue = 2999;
        const int FadeQueue = 3000;

        readonly bool fadingIn;
        readonly float seconds;
        readonly float from;
        readonly float started;
        readonly List<Part> parts = new List<Part>();
        bool done;

        public float Alpha { get; private set; }
        public bool FadingIn => fadingIn;

        RepFade(bool fadingIn, float seconds, float from)
        {
            this.fadingIn = fadingIn;
            // The 0.05-second floor keeps Step's division by seconds away from zero.
            this.seconds = Mathf.Max(0.05f, seconds);
            this.from = Mathf.Clamp01(from);
            started = Time.realtimeSinceStartup;
            Alpha = this.from;
        }

        public static RepFade Start(List<Renderer> renderers, bool fadeIn, float seconds, float from)
        {
            var fade = new RepFade(fadeIn, seconds, from);
            if (renderers != null)
                for (int ri = 0; ri < renderers.Count; ri++)
                    fade.Add(renderers[ri]);
            // Applying the starting alpha at once stops the first frame from showing the copies at
            // their full original alpha.
            fade.Apply(fade.from);
            return fade;
        }

        static Shader fallbackShader;
        static bool fallbackLooked;

        void Add(Renderer renderer)
        {
            try
            {
                if (!renderer) return;
                var originals = renderer.sharedMaterials;
                if (originals == null || originals.Length == 0) return;
                // A renderer with one material gets a separate depth pass, because its faded
                // material writes no depth. With several materials, each faded material keeps
                // depth writing on instead.
                bool single = originals.Length == 1;
                var part = new Part
                {
                    renderer = renderer,
                    original = new Material[originals.Length],
                    faded = new Material[originals.Length],
                    colorProperty = new string[originals.Length],
                    color = new Color[originals.Length]
                };
                for (int i = 0; i < originals.Length; i++)
                {
                    var src = originals[i];
                    part.original[i] = src;
                    // faded starts as the original. A material that cannot be made transparent is
                    // therefore shown unchanged with colorProperty null, so Apply skips it and
                    // Stop leaves it alone.
                    part.faded[i] = src;
                    if (!src) continue;

                    var mat = FadeableCopy(src, out string prop);
                    if (mat)
                    {
                        SetDepthWrite(mat, !single);
                        mat.renderQueue = FadeQueue;
                        part.faded[i] = mat;
                        part.colorProperty[i] = prop;
                        part.color[i] = mat.GetColor(prop);
                        if (single)
                        {
                            // The depth copy is the same transparent material with alpha 0 and
                            // depth writing on. It draws nothing visible but fills the depth
                            // buffer, so the faded pass shows only the mesh's nearest surface
                            // instead of layered inner surfaces.
                            var depth = new Material(mat);
                            SetDepthWrite(depth, true);
                            depth.renderQueue = DepthQueue;
                            Color clear = part.color[i];
                            clear.a = 0f;
                            depth.SetColor(prop, clear);
                            part.depth = depth;
                        }
                    }
                }
                var shown = part.faded;
                // Unity renders the last submesh again for each material beyond the submesh count,
                // so the second entry draws the same mesh with the depth material.
                if (part.depth) shown = new Material[] { part.faded[0], part.depth };
                renderer.sharedMaterials = new Il2CppReferenceArray<Material>(shown);
                parts.Add(part);
            }
            catch (Exception e) { EntangleLogger.Debug("[Rep] A part could not be faded: " + e.Message); }
        }

        static Material FadeableCopy(Material source, out string property)
        {
            // Tries the material's own shader first. If that has no known color property or no
            // blend properties, it retries with a fallback shader, but only when the source has a
            // _MainTex. When neither works it destroys any copy it made and returns null with
            // property null.
            property = ColorProperty(source);
            Material copy = null;
            try
            {
                if (property != null)
                {
                    copy = new Material(source);
                    if (SeeThrough(copy)) return copy;
                    UnityEngine.Object.Destroy(copy);
                    copy = null;
                }

                var shader = FallbackShader();
                if (!shader || !source.HasProperty("_MainTex")) return null;
                copy = new Material(source);
                copy.shader = shader;
                property = ColorProperty(copy);
                if (property != null && SeeThrough(copy)) return copy;
            }
            catch { }
            if (copy) UnityEngine.Object.Destroy(copy);
            property = null;
            return null;
        }

        static Shader FallbackShader()
        {
            // The search runs once, and a failed search is remembered as a null shader.
            if (fallbackLooked) return fallbackShader;
            fallbackLooked = true;
            string[] names = { "Valve/vr_standard", "Standard" };
            for (int i = 0; i < names.Length; i++)
            {
                try
                {
                    var shader = Shader.Find(names[i]);
                    if (shader) { fallbackShader = shader; EntangleLogger.Debug("[Rep] Parts that can't fade themselves fade with " + names[i]); break; }
                }
                catch { }
            }
            return fallbackShader;
        }

        static void SetDepthWrite(Material material, bool on)
        {
            if (material.HasProperty("_ZWrite")) material.SetInt("_ZWrite", on ? 1 : 0);
        }

        /// <summary>
        /// Checked in this order, so a material with both _Color and _BaseColor fades through
        /// _Color.
        /// </summary>
        static readonly string[] ColorProperties = { "_Color", "_BaseColor", "_TintColor", "_MainColor" };

        static string ColorProperty(Material material)
        {
            for (int i = 0; i < ColorProperties.Length; i++)
                if (material.HasProperty(ColorProperties[i])) return ColorProperties[i];
            return null;
        }

        static bool SeeThrough(Material material)
        {
            // Only shaders exposing blend factors can be switched to alpha blending. _Mode 2 and
            // the keywords match the Standard shader's Fade setup.
            if (!material.HasProperty("_SrcBlend") || !material.HasProperty("_DstBlend")) return false;
            if (material.HasProperty("_Mode")) material.SetFloat("_Mode", 2f);
            material.SetInt("_SrcBlend", 5);    // SrcAlpha
            material.SetInt("_DstBlend", 10);   // OneMinusSrcAlpha
            if (material.HasProperty("_ZWrite")) material.SetInt("_ZWrite", 0);
            material.DisableKeyword("_ALPHATEST_ON");
            material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            material.EnableKeyword("_ALPHABLEND_ON");
            material.SetOverrideTag("RenderType", "Transparent");
            material.renderQueue = FadeQueue;
            return true;
        }

        void Apply(float alpha)
        {
            Alpha = alpha;
            for (int p = 0; p < parts.Count; p++)
            {
                var part = parts[p];
                for (int i = 0; i < part.faded.Length; i++)
                {
                    string prop = part.colorProperty[i];
                    if (prop == null) continue;
                    try
                    {
                        var material = part.faded[i];
                        if (!material) continue;
                        Color c = part.color[i];
                        // The alpha scales the color the material started with: a material at
                        // alpha 0.8 is at 0.4 when alpha is 0.5.
                        c.a *= alpha;
                        material.SetColor(prop, c);
                    }
                    catch { }
                }
            }
        }

        public bool Step()
        {
            if (done) return false;
            // Real time ignores Time.timeScale, and p is a smoothstep. With seconds 2 and 0.5 s
            // elapsed, t is 0.25, p is 0.15625, and a fade-out from 1 gives alpha 0.84375.
            float t = Mathf.Clamp01((Time.realtimeSinceStartup - started) / seconds);
            float p = t * t * (3f - 2f * t);
            float alpha = fadingIn ? Mathf.Lerp(from, 1f, p) : Mathf.Lerp(from, 0f, p);
            Apply(alpha);

            if (t < 1f) return true;

            // Renderers are hidden before Stop restores their opaque materials, so a finished
            // fade-out does not flash back into view. A fade-in just ends on the originals.
            if (!fadingIn)
            {
                for (int i = 0; i < parts.Count; i++)
                {
                    try { if (parts[i].renderer) parts[i].renderer.enabled = false; }
                    catch { }
                }
            }
            Stop();
            return false;
        }

        public void Stop()
        {
            // done makes Stop run only once, whether Step or a caller invokes it, and afterwards
            // Step returns false.
            if (done) return;
            done = true;
            for (int p = 0; p < parts.Count; p++)
            {
                var part = parts[p];
                try { if (part.renderer) part.renderer.sharedMaterials = new Il2CppReferenceArray<Material>(part.original); }
                catch { }
                for (int i = 0; i < part.faded.Length; i++)
                {
                    try
                    {
                        // Only copies are destroyed. An entry equal to its original, or one with
                        // no color property, is the renderer's own material.
                        if (part.faded[i] && !ReferenceEquals(part.faded[i], part.original[i]) && part.colorProperty[i] != null)
                            UnityEngine.Object.Destroy(part.faded[i]);
                    }
                    catch { }
                }
                try { if (part.depth) UnityEngine.Object.Destroy(part.depth); }
                catch { }
            }
            parts.Clear();
        }

        public static void FadeAway(float seconds, params GameObject[] roots)
        {
            var renderers = new List<Renderer>();
            for (int i = 0; i < roots.Length; i++)
            {
                var root = roots[i];
                if (!root) continue;
                try
                {
                    // Colliders and collision detection are turned off on inactive children too,
                    // but only active, enabled renderers join the fade.
                    foreach (var collider in root.GetComponentsInChildren<Collider>(true))
                        if (collider) collider.enabled = false;
                    foreach (var body in root.GetComponentsInChildren<Rigidbody>(true))
                        if (body) body.detectCollisions = false;
                    foreach (var renderer in root.GetComponentsInChildren<Renderer>(false))
                        if (renderer && renderer.enabled) renderers.Add(renderer);
                }
                catch { }
            }
            var fade = Start(renderers, false, seconds, 1f);
            MelonCoroutines.Start(CoFadeAway(fade, roots));
        }

        static System.Collections.IEnumerator CoFadeAway(RepFade fade, GameObject[] roots)
        {
            while (true)
            {
                bool more;
                // A Step that throws ends the loop, and the roots are destroyed anyway.
                try { more = fade.Step(); }
                catch { more = false; }
                if (!more) break;
                yield return null;
            }
            for (int i = 0; i < roots.Length; i++)
            {
                try { if (roots[i]) UnityEngine.Object.Destroy(roots[i]); }
                catch { }
            }
        }

        /// <summary>
        /// Per-renderer state: parallel arrays indexed by material slot, plus the depth material of
        /// a single-material renderer.
        /// </summary>
        class Part
        {
            public Renderer renderer;
            public Material[] original;
            public Material[] faded;
            public string[] colorProperty;
            public Color[] color;
            public Material depth;
        }
    }
}
