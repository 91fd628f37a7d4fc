using System;
using System.Collections.Generic;
using UnityEngine;

namespace Bretaheim.WorldGen;

public static partial class Looks
{
    private static Material blood;
    private const float SeeThroughAlpha = 0.45f;

    private static void Bloody(GameObject go)
    {
        // One material is shared by every bloody piece. If the sprite shader is missing, the piece
        // is left unstained, and the next call tries again.
        if (blood == null)
        {
            Shader flat = Shader.Find("Sprites/Default");
            if (flat == null) return;
            blood = new Material(flat) { name = "u5_blood", mainTexture = BloodTexture() };
        }
        // There are four fixed stains in local x and z, with size in local units and spin in
        // degrees. Every bloody piece gets the same pattern.
        foreach ((float X, float Z, float Size, float Spin) in new[] {
            (-0.35f, 0.05f, 0.75f, 20f), (0.35f, -0.22f, 0.45f, 140f), (0.80f, 0.30f, 0.30f, 260f), (-0.95f, -0.30f, 0.25f, 75f) })
        {
            GameObject spot = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // The quad's own collider would make each stain solid. DestroyImmediate removes it
            // within this call, before the piece is used.
            UnityEngine.Object.DestroyImmediate(spot.GetComponent<Collider>());
            spot.name = "u5_blood";
            spot.transform.SetParent(go.transform, false);
            // The stains sit at a fixed local height of 0.82. This assumes a surface near that
            // height.
            spot.transform.localPosition = new Vector3(X, 0.82f, Z);
            // Tilting 90° about x lays the quad flat facing up, and the spin then turns it about
            // the vertical.
            spot.transform.localRotation = Quaternion.Euler(90f, Spin, 0f);
            spot.transform.localScale = new Vector3(Size, Size, 1f);
            Renderer r = spot.GetComponent<Renderer>();
            r.sharedMaterial = blood;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
    }

    /// <summary>
    /// A ragged pool: one large seed disc, a few mid-sized lobes near the centre and small drops
    /// scattered around the rim, each edge jiggled by its angle; alpha rises steeply inside the edge.
    /// </summary>
    private static Texture2D BloodTexture()
    {
        Color32[] pixels = new Color32[128 * 128];
        // A fixed seed makes every run draw the same pool.
        System.Random rng = new(1349);
        List<(float x, float y, float r)> seeds = new() { (0.5f, 0.5f, 0.26f) };
        for (int i = 0; i < 7; i++)
            seeds.Add((0.5f + (float)(rng.NextDouble() - 0.5) * 0.4f, 0.5f + (float)(rng.NextDouble() - 0.5) * 0.4f,
                0.08f + (float)rng.NextDouble() * 0.10f));
        for (int i = 0; i < 26; i++)
        {
            // Drops land on a ring 0.30 to 0.47 from the centre, near the rim of the 0..1 texture.
            double a = rng.NextDouble() * Math.PI * 2, d = 0.30 + rng.NextDouble() * 0.17;
            seeds.Add((0.5f + (float)(Math.Cos(a) * d), 0.5f + (float)(Math.Sin(a) * d), 0.008f + (float)rng.NextDouble() * 0.022f));
        }

        for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++)
        {
            float u = (x + 0.5f) / 128, w = (y + 0.5f) / 128, d = 0f;
            foreach ((float sx, float sy, float sr) in seeds)
            {
                float dx = u - sx, dy = w - sy;
                // The rim wobbles ±18% with seven lobes around each seed. The sx term offsets the
                // lobes so seeds do not line up.
                float jiggle = 1f + 0.18f * Mathf.Sin(Mathf.Atan2(dy, dx) * 7f + sx * 40f);
                // d is 1 at the nearest seed's centre, 0 at its jiggled edge, and below 0 outside
                // it. The largest value over all seeds wins.
                d = Mathf.Max(d, 1f - Mathf.Sqrt(dx * dx + dy * dy) / (sr * jiggle));
            }
            // The factor of 6 makes alpha saturate at 215 once d reaches 1/6. For example, d = 0.1
            // gives 129, so edges are soft but the inside is solid.
            byte a = d <= 0 ? (byte)0 : (byte)(Mathf.Clamp(d * 6f, 0f, 1f) * 215f);
            // Red darkens toward the middle: 110 at the edge, 70 at the centre.
            byte shade = (byte)(70f + 40f * Mathf.Clamp01(1f - d));
            pixels[y * 128 + x] = new Color32(shade, 4, 6, a);
        }

        Texture2D t = new(128, 128, TextureFormat.RGBA32, false) { name = "u5_blood" };
        // Clamp keeps the transparent border from bleeding in at the quad's edges.
        t.wrapMode = TextureWrapMode.Clamp;
        t.SetPixels32(pixels);
        t.Apply();
        return t;
    }

    /// <summary>
    /// The <c>magic_lock</c>: every material (particles aside) gets a blue-glowing copy, and a
    /// breathing blue point light is added beside the piece.
    /// </summary>
    private static void MagicLock(GameObject go)
    {
        foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
        {
            // The type is compared by name, so particle renderers keep their own materials.
            if (r.GetType().Name == "ParticleSystemRenderer") continue;
            Material[] worn = r.sharedMaterials;
            for (int i = 0; i < worn.Length; i++)
            {
                Material m = worn[i];
                if (m == null) continue;
                // Glowing copies are shared by source material, so many locks add only one copy
                // per material.
                if (!glowing.TryGetValue(m, out Material lit))
                {
                    lit = new Material(m) { name = m.name + " (magic lock)" };
                    if (lit.HasProperty("_EmissionColor"))
                    {
                        lit.EnableKeyword("_EMISSION");
                        lit.SetColor("_EmissionColor", MagicBlue * 0.25f);
                    }
                    // The colour is multiplied, which only lowers red slightly, so the texture
                    // still reads.
                    if (lit.HasProperty("_Color")) lit.SetColor("_Color", lit.GetColor("_Color") * new Color(0.92f, 1f, 1f));
                    glowing[m] = lit;
                }
                worn[i] = lit;
            }
            r.sharedMaterials = worn;
        }
        // A light of its own.
        GameObject lamp = new("u5_magic_glow");
        lamp.transform.SetParent(go.transform, false);
        // Door prefabs get the lamp low and centred. Everything else gets it one unit to the side
        // and 1.5 up.
        lamp.transform.localPosition = Utils.GetPrefabName(go).StartsWith("wood_door") ? new Vector3(0, 0.5f, 0) : new Vector3(-1, 1.5f, 0);
        Light l = lamp.AddComponent<Light>();
        l.type = LightType.Point;
        l.color = MagicBlue;
        l.range = 5f;
        l.intensity = 1.2f;
        l.shadows = LightShadows.None;
        lamp.AddComponent<Breathe>();
    }

    /// <summary>
    /// The <c>see_through</c>: every blendable material is swapped for a faded, translucent copy,
    /// and the renderers stop casting shadows.
    /// </summary>
    private static void SeeThrough(GameObject go)
    {
        foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
        {
            Material[] parts = r.sharedMaterials;
            for (int i = 0; i < parts.Length; i++)
            {
                Material m = parts[i];
                if (m == null) continue;
                // Only shaders that expose blend settings can be faded. Others keep their opaque
                // material.
                if (!m.HasProperty("_SrcBlend")) continue;
                if (!faded.TryGetValue(m, out Material thin))
                {
                    thin = new Material(m) { name = m.name + " (see-through)" };
                    // Standard's fade mode: transparent, blending, no depth writes.
                    thin.SetFloat("_Mode", 2);
                    thin.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                    thin.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                    thin.SetInt("_ZWrite", 0);
                    thin.DisableKeyword("_ALPHATEST_ON");
                    thin.EnableKeyword("_ALPHABLEND_ON");
                    thin.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                    // The material must render in the transparent queue after opaque geometry, or
                    // the blend shows nothing behind it.
                    thin.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
                    if (thin.HasProperty("_Color"))
                    {
                        Color c = thin.GetColor("_Color");
                        c.a = SeeThroughAlpha;
                        thin.SetColor("_Color", c);
                    }
                    faded[m] = thin;
                }
                parts[i] = thin;
            }
            r.sharedMaterials = parts;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
    }

    /// <summary>
    /// The <c>bare_stand</c>: only renderers under the stand's attach point stay drawn.
    /// </summary>
    private static void BareStand(GameObject go)
    {
        // With no stand or no attach point, every renderer is hidden.
        Transform posing = go.GetComponent<ItemStand>()?.m_attachOther;
        foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            if (posing == null || !r.transform.IsChildOf(posing)) r.enabled = false;
    }

    /// <summary>
    /// The <c>rune</c>: each material gets a tinted, faintly emissive copy, and <see cref="RuneNear"/>
    /// swaps between the plain and the marked set as the player comes and goes.
    /// </summary>
    private static void Rune(GameObject go)
    {
        RuneNear near = go.AddComponent<RuneNear>();
        foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
        {
            // Slots with a null material stay null in the marked set too.
            Material[] plain = r.sharedMaterials, ink = new Material[plain.Length];
            for (int i = 0; i < plain.Length; i++)
            {
                Material m = plain[i];
                if (m == null) continue;
                if (!runed.TryGetValue(m, out Material letters))
                {
                    letters = new Material(m) { name = m.name + " (rune)" };
                    if (letters.HasProperty("_Color")) letters.SetColor("_Color", letters.GetColor("_Color") * RuneTint);
                    if (letters.HasProperty("_EmissionColor"))
                    {
                        letters.EnableKeyword("_EMISSION");
                        letters.SetColor("_EmissionColor", RuneGlow);
                    }
                    runed[m] = letters;
                }
                ink[i] = letters;
            }
            // The renderer keeps its plain materials until RuneNear first finds the player near.
            near.Add(r, plain, ink);
        }
    }

    /// <summary>
    /// The <c>fountain</c>: the fuel, seating, fire and steam parts are switched off, the basin
    /// assembly stays on, the "high" mesh is trimmed and whitened, and the piece becomes a
    /// <see cref="FountainDrink"/>.
    /// </summary>
    private static void Fountain(GameObject go)
    {
        void Off(string path)
        {
            Transform t = go.transform.Find(path);
            if (t != null) t.gameObject.SetActive(false);
        }
        // No fuel hover.
        foreach (Smelter s in go.GetComponents<Smelter>()) UnityEngine.Object.DestroyImmediate(s);
        // Child paths are matched exactly. A missing child is skipped silently.
        Off("add_fuel");
        Off("SitPoints");
        Off("colliders (1)/bottom (2)");
        Off("colliders (1)/bottom (3)");
        Off("colliders (1)/bottom (4)");
        Off("_Enabled/fire");
        Off("_Enabled/vfx_bath_mist");
        Off("_Enabled/vfx_planes");
        Off("_Enabled/WarmAndCozy");
        Transform assembly = go.transform.Find("_Enabled");
        // The switches above are inside "_Enabled", so the parent itself is turned back on.
        if (assembly != null) assembly.gameObject.SetActive(true);
        Transform top = go.transform.Find("New");
        if (top != null)
        {
            MeshFilter head = top.Find("high")?.GetComponent<MeshFilter>();
            Mesh fitted = head != null && head.sharedMesh != null ? WithoutStove(head.sharedMesh) : null;
            // When the mesh is unreadable, WithoutStove hands back the same mesh, and nothing is
            // swapped.
            if (fitted != null && fitted != head.sharedMesh)
                foreach (MeshFilter f in top.GetComponentsInChildren<MeshFilter>(true)) f.sharedMesh = fitted;
            Whiten(top);
        }
        go.AddComponent<FountainDrink>();
    }

    /// <summary>
    /// The mesh with the stove taken out: vertices are clamped at z = -1.6 and triangles whose centre
    /// lies above y = 1.25 are dropped. Unreadable meshes stay as they are. Cached per source mesh.
    /// </summary>
    private static Mesh WithoutStove(Mesh mesh)
    {
        if (trimmed.TryGetValue(mesh, out Mesh cached)) return cached;
        // Unreadable meshes are cached as themselves, so the check is not repeated.
        if (!mesh.isReadable) return trimmed[mesh] = mesh;
        Mesh trim = UnityEngine.Object.Instantiate(mesh);
        Vector3[] verts = trim.vertices;
        for (int i = 0; i < verts.Length; i++)
            if (verts[i].z < -1.6f) verts[i].z = -1.6f;
        trim.vertices = verts;
        for (int m = 0; m < trim.subMeshCount; m++)
        {
            int[] tris = trim.GetTriangles(m);
            List<int> kept = new(tris.Length);
            for (int i = 0; i < tris.Length; i += 3)
                if ((verts[tris[i]].y + verts[tris[i + 1]].y + verts[tris[i + 2]].y) / 3 <= 1.25f)
                {
                    kept.Add(tris[i]);
                    kept.Add(tris[i + 1]);
                    kept.Add(tris[i + 2]);
                }
            trim.SetTriangles(kept, m);
        }
        trim.RecalculateBounds();
        return trimmed[mesh] = trim;
    }

    /// <summary>
    /// The <c>icon:</c> look: every thin panel of the piece (beams aside) is unwrapped across its face
    /// and wears the given tile as a banner.
    /// </summary>
    private static void Icon(GameObject go, int tile)
    {
        // Without loaded tile data, no banner can be drawn and the piece stays as it is.
        Bretaheim.Data.TileSet tiles = Plugin.U5?.Tiles;
        if (tiles == null) return;
        foreach (MeshFilter filter in go.GetComponentsInChildren<MeshFilter>(true))
        {
            Renderer r = filter.GetComponent<Renderer>();
            if (filter.sharedMesh == null || r == null || filter.name.IndexOf("beam", StringComparison.OrdinalIgnoreCase) >= 0) continue;
            Mesh flat = Unwrapped(filter.sharedMesh);
            if (flat == null) continue;
            filter.sharedMesh = flat;
            Material[] cloths = r.sharedMaterials;
            for (int i = 0; i < cloths.Length; i++)
                if (cloths[i] != null) cloths[i] = Printed(cloths[i], tiles, tile);
            r.sharedMaterials = cloths;
        }
    }

    /// <summary>
    /// A thin upright panel (flat along x) with its UVs laid over the z-y face, so one texture covers
    /// it once. Anything else, or an unreadable mesh, gets null. Cached per source mesh.
    /// </summary>
    private static Mesh Unwrapped(Mesh mesh)
    {
        if (unwrapped.TryGetValue(mesh, out Mesh cached)) return cached;
        Bounds b = mesh.bounds;
        // The panel must be thinner than 0.05 in x, and at least 0.5 tall and 0.3 wide. A null is
        // cached too, so a rejected mesh is not measured again.
        if (!mesh.isReadable || b.size.x > 0.05f || b.size.y < 0.5f || b.size.z < 0.3f) return unwrapped[mesh] = null;
        Mesh flat = UnityEngine.Object.Instantiate(mesh);
        Vector3[] verts = flat.vertices;
        Vector2[] uv = new Vector2[verts.Length];
        for (int i = 0; i < verts.Length; i++)
            uv[i] = new Vector2((verts[i].z - b.min.z) / b.size.z, (verts[i].y - b.min.y) / b.size.y);
        flat.uv = uv;
        return unwrapped[mesh] = flat;
    }

    /// <summary>A copy of the cloth wearing the tile's 40x100 banner art, point-filtered. Cached per cloth and tile.</summary>
    private static Material Printed(Material cloth, Bretaheim.Data.TileSet tiles, int tile)
    {
        if (printed.TryGetValue((cloth, tile), out Material cached)) return cached;
        // Render is expected to return at least 40×100×4 bytes in RGBA order.
        byte[] rgba = Core.BannerArt.Render(tiles, tile);
        Texture2D art = new(40, 100, TextureFormat.RGBA32, false) { name = $"u5_banner_{tile:x2}" };
        art.filterMode = FilterMode.Point;
        art.wrapMode = TextureWrapMode.Clamp;
        Color32[] pixels = new Color32[40 * 100];
        // The art runs top row first, the texture bottom row first.
        for (int y = 0; y < 100; y++) for (int x = 0; x < 40; x++)
        {
            int at = (y * 40 + x) * 4;
            // Row y of the art goes to texture row 99 - y.
            pixels[(99 - y) * 40 + x] = new Color32(rgba[at], rgba[at + 1], rgba[at + 2], rgba[at + 3]);
        }
        art.SetPixels32(pixels);
        // The second argument frees the CPU copy, so the texture cannot be read back afterwards.
        art.Apply(false, true);
        Material printedCloth = new(cloth) { name = $"{cloth.name}_u5icon_{tile:x2}", mainTexture = art };
        // White keeps the cloth's own tint from colouring the art.
        printedCloth.SetColor("_Color", Color.white);
        return printed[(cloth, tile)] = printedCloth;
    }

    /// <summary>Every material under the root, water aside, swapped for a plain marble-white copy.</summary>
    private static void Whiten(Transform root)
    {
        foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
        {
            Material[] mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
            {
                // Water keeps its own shader and look.
                if (mats[i] == null || mats[i].shader.name == "Custom/Water") continue;
                if (!whitened.TryGetValue(mats[i], out Material white))
                {
                    white = new Material(mats[i]) { name = mats[i].name + "_u5white" };
                    if (white.HasProperty("_MainTex")) white.SetTexture("_MainTex", Texture2D.whiteTexture);
                    if (white.HasProperty("_Color")) white.SetColor("_Color", MarbleWhite);
                    whitened[mats[i]] = white;
                }
                mats[i] = white;
            }
            r.sharedMaterials = mats;
        }
    }
}
