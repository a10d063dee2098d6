/*
 * Gives a renderer per-source material copies for preview drawing, plus a property block whose
 * unity_LODFade is forced to (1, 1, 0, 0). The copies are cached by source material and refreshed
 * from it at most once per frame, with the LOD crossfade keywords disabled. They are
 * HideAndDontSave, and Clear destroys them and empties both caches.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimBuildCamera
{
    internal static class GridPreviewMaterials
    {
        static readonly Dictionary<Material, Material> Copies = new Dictionary<Material, Material>();
        static readonly Dictionary<Material, int> Frames = new Dictionary<Material, int>();

        internal static void GetMaterials(Renderer renderer, List<Material> materials)
        {
            renderer.GetSharedMaterials(materials);
            for (int index = 0; index < materials.Count; index++)
            {
                Material source = materials[index];
                // Null entries stay in the list untouched.
                if (!source) continue;

                Material copy;
                // A copy is created again when it is absent or has been destroyed, and frame -1
                // forces its first refresh.
                if (!Copies.TryGetValue(source, out copy) || !copy)
                {
                    copy = new Material(source);
                    copy.hideFlags = HideFlags.HideAndDontSave;
                    Copies[source] = copy;
                    Frames[source] = -1;
                }

                // Re-copies the shader and properties so changes to the source show up, but only
                // once per frame however many renderers share that source.
                if (Frames[source] != Time.frameCount)
                {
                    copy.shader = source.shader;
                    copy.CopyPropertiesFromMaterial(source);
                    copy.DisableKeyword("LOD_FADE_CROSSFADE");
                    copy.DisableKeyword("LOD_FADE_PERCENTAGE");
                    Frames[source] = Time.frameCount;
                }
                materials[index] = copy;
            }
        }

        internal static void GetProperties(Renderer renderer, MaterialPropertyBlock properties)
        {
            renderer.GetPropertyBlock(properties);
            properties.SetVector("unity_LODFade", new Vector4(1f, 1f, 0f, 0f));
        }

        internal static void Clear()
        {
            foreach (Material copy in Copies.Values) if (copy) Object.Destroy(copy);
            Copies.Clear();
            Frames.Clear();
        }
    }
}
