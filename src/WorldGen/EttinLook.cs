/*
 * Gives an Ettin's renderers hue-turned copies of their materials on machines with a graphics
 * device, and logs how its second head is drawn once per process. Awake reddens every renderer
 * under the object. Start then finds or adds the second head and reddens its renderers too, which
 * covers a head added after Awake. Copies and their turned textures are cached in a static
 * dictionary keyed by source material, so Ettins that share a material also share one copy.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Bretaheim.WorldGen
{
    // Recolours the Ettin and its second head, and logs once per session how
    // the second head is drawn.
    public class EttinLook : MonoBehaviour
    {
        // Fraction of the hue wheel the shade is turned by.
        private const float HueTurn = 0.4f;

        /// <summary>
        /// Maps each source material to its turned copy and is shared by all instances; this class
        /// never removes entries.
        /// </summary>
        private static readonly Dictionary<Material, Material> reddened = [];
        /// <summary>
        /// Static, so the second-head report is written by the first Ettin to reach it and by no
        /// other in the process.
        /// </summary>
        private static bool reported;

        /// <summary>
        /// False when Unity runs with no graphics device, as in batch mode without graphics, where
        /// there is nothing to recolour.
        /// </summary>
        private static bool Draws => SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;

        private void Start()
        {
            // Searches inactive children too. FirstOrDefault gives a plain null when no child has
            // the name, so ?? falls through to Ettin.AddHead, whose result is checked for null
            // below.
            Transform head = GetComponentsInChildren<Transform>(true)
                                 .FirstOrDefault(t => t.name == "u5_second_head") ?? Ettin.AddHead(gameObject);
            if (!Draws)
                return;
            // Materials already turned in Awake end in "(ettin)", so Redden leaves them alone and
            // only the renderers of a newly added head change here.
            if (head != null)
                foreach (Renderer skin in head.GetComponentsInChildren<Renderer>(true))
                    Redden(skin);
            // The flag is set before the null check, so a missing head is warned about once and no
            // later Ettin reports its head.
            if (reported)
                return;
            reported = true;
            if (head == null)
            {
                Plugin.Log.LogWarning($"Ettin: {name} has no second head");
                return;
            }
            foreach (var renderer in head.GetComponentsInChildren<Renderer>(true))
            {
                var filter = renderer.GetComponent<MeshFilter>();
                Mesh mesh = filter?.sharedMesh;
                // The position is measured in the Ettin root's local space, through the root
                // transform rather than the renderer's.
                Plugin.Log.LogInfo($"Ettin: drawn second head {renderer.name}: active {renderer.gameObject.activeInHierarchy}, enabled {renderer.enabled}, mesh {(mesh != null ? $"{mesh.name} {mesh.vertexCount} vertices, bounds {mesh.bounds.size}" : "none")}, world size {renderer.bounds.size}, at {transform.InverseTransformPoint(renderer.bounds.center)}, lossy scale {renderer.transform.lossyScale}, shader {renderer.sharedMaterial?.shader?.name}, layer {LayerMask.LayerToName(renderer.gameObject.layer)}");
            }
            // Each LOD is shown as its transition height to three decimals and its renderer count.
            foreach (var group in head.GetComponentsInChildren<LODGroup>(true))
                Plugin.Log.LogInfo($"Ettin: second head LOD group {group.name}: size {group.size}, lods {string.Join(", ", group.GetLODs().Select(l => $"{l.screenRelativeTransitionHeight:0.000}: {l.renderers.Length}"))}");
        }

        private void Awake()
        {
            // Only where something is drawn.
            if (!Draws)
                return;
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
                Redden(renderer);
        }

        // Swaps every material of the renderer for a hue-turned copy, once per
        // source material. Particle renderers are left alone.
        private static void Redden(Renderer renderer)
        {
            if (renderer.GetType().Name == "ParticleSystemRenderer")
                return;
            // The sharedMaterials getter returns a copy of the array, so the edited array has to
            // be assigned back at the end for the swap to take effect.
            Material[] materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
                if (materials[i] != null && !materials[i].name.EndsWith("(ettin)"))
                    materials[i] = Red(materials[i]);
            renderer.sharedMaterials = materials;
        }

        private static Material Red(Material source)
        {
            if (reddened.TryGetValue(source, out Material red))
                return red;
            // The " (ettin)" suffix is what the EndsWith check in Redden looks for.
            red = new Material(source) { name = source.name + " (ettin)" };
            if (source.HasProperty("_MainTex") && source.mainTexture is Texture2D texture)
            {
                Texture2D turned = HueTurned(texture);
                if (turned != null)
                    red.mainTexture = turned;
            }
            // Cached even when the texture could not be turned, so a failing texture is tried only
            // once per material.
            return reddened[source] = red;
        }

        private static Texture2D HueTurned(Texture2D texture)
        {
            // Blitting into a temporary render texture and reading it back allows textures that
            // are not CPU-readable to be processed.
            RenderTexture pixels = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // ReadPixels reads from RenderTexture.active, so the previous target is saved here and
            // restored in finally.
            RenderTexture previous = RenderTexture.active;
            try
            {
                Graphics.Blit(texture, pixels);
                RenderTexture.active = pixels;
                // Created with mipmaps, which Apply(true) rebuilds from the edited top level.
                var turned = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, true) { name = texture.name + " (ettin)" };
                turned.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0);
                Color32[] data = turned.GetPixels32();
                for (int i = 0; i < data.Length; i++)
                {
                    Color.RGBToHSV(data[i], out float hue, out float saturation, out float value);
                    // For example, hue 0.8 becomes (0.8 + 0.4) % 1 = 0.2, and saturation 0.9
                    // becomes 1.035, which is clamped to 1.
                    Color shade = Color.HSVToRGB((hue + HueTurn) % 1f, Mathf.Min(1f, saturation * 1.15f), value);
                    // The cast truncates, so a channel of 0.5 becomes 127. Alpha is kept from the
                    // source pixel.
                    data[i] = new Color32((byte)(shade.r * 255f), (byte)(shade.g * 255f), (byte)(shade.b * 255f), data[i].a);
                }
                turned.SetPixels32(data);
                turned.Apply(true);
                return turned;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"Ettin: could not redden {texture.name}: {e.Message}");
                // Returning null makes Red keep the source's texture on the copy.
                return null;
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(pixels);
            }
        }
    }
}
