using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Bretaheim.WorldGen.Core;

namespace Bretaheim.WorldGen;

/// <summary>
/// The materials, lights and fields of the dungeons, built from the game's own prefabs.
/// </summary>
public static class DungeonLooks
{
    /// <summary>A material from the game's own pieces, if it is loaded.</summary>
    private static Material From(string prefab, Color? tint = null)
    {
        // Searches inactive children too, and takes the first renderer that has a material; null
        // when the prefab is not loaded or has none.
        var renderer = Structures.Template(prefab)?.GetComponentsInChildren<MeshRenderer>(true)
            .FirstOrDefault(x => x.sharedMaterial != null);
        if (renderer == null)
        {
            return null;
        }

        // With no tint the game's own material is shared as it is, so it must never be changed
        // here.
        if (tint == null)
        {
            return renderer.sharedMaterial;
        }

        // A tint gets its own copy, so the game's pieces keep their colour.
        var m = new Material(renderer.sharedMaterial)
        {
            name = renderer.sharedMaterial.name + " (dungeon)",
        };

        // Shaders without a main colour keep the copy untinted.
        if (m.HasProperty("_Color"))
        {
            m.color = tint.Value;
        }

        return m;
    }

    private static readonly Dictionary<DungeonStyle, Material[]> materials = new();

    /// <summary>The materials of a dungeon's tiles, tinted by its style; made once per style.</summary>
    public static Material[] Materials(DungeonStyle style)
    {
        // The array is built once per style and shared by every caller; its entries may be null
        // where a prefab or shader was missing.
        if (materials.TryGetValue(style, out var cached))
        {
            return cached;
        }

        // the game's own stone pieces, tinted to the style, so that what is made in a dungeon
        // looks like a dungeon
        var tint = style switch
        {
            DungeonStyle.Crypt => Color.white,
            DungeonStyle.Mine => new Color(0.75f, 0.68f, 0.6f),
            _ => new Color(0.62f, 0.58f, 0.55f),
        };

        // The order is the index of each tile's material, so new entries go at the end.
        cached =
        [
            From("stone_floor_2x2", tint),
            From("stone_floor_2x2", new Color(0.55f, 0.45f, 0.33f)),
            From("wood_floor"),
            Flat(new Color(0.1f, 0.25f, 0.45f, 1)),
            Flat(new Color(1f, 0.38f, 0.05f, 1)),
            From("stone_wall_2x1", tint),
            From("stone_wall_2x1", tint * 0.7f),      // a secret door
        ];

        materials[style] = cached;
        return cached;
    }

    /// <summary>An unlit surface of one colour, or null if the shader is missing.</summary>
    private static Material Flat(Color c)
    {
        // Shader.Find only finds shaders that are loaded or included in the build.
        var flat = Shader.Find("Sprites/Default");
        if (flat == null)
        {
            return null;
        }
        return new Material(flat) { color = c };
    }

    /// <summary>Lights a sconce: turns on its burning parts and, if it has no light of its own,
    /// gives it a warm one.</summary>
    public static void Burn(GameObject go)
    {
        // Includes inactive children, since the burning parts start switched off.
        foreach (var t in go.GetComponentsInChildren<Transform>(true))
        {
            if (t.name.IndexOf("enabled", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                t.gameObject.SetActive(true);
            }
        }

        // A sconce that already carries a light keeps it unchanged.
        if (go.GetComponentInChildren<Light>() == null)
        {
            var l = new GameObject("light").AddComponent<Light>();
            l.transform.SetParent(go.transform, false);
            l.transform.localPosition = Vector3.up * 0.6f;
            l.type = LightType.Point;
            l.color = new Color(1f, 0.62f, 0.3f);
            l.range = 9f;
            l.intensity = 1.3f;
        }
    }

    /// <summary>A field: a faint see-through box coloured by its kind, with a light of that
    /// colour.</summary>
    public static void Field(Transform parent, Vector3 at, Vector3 size, FieldKind kind)
    {
        var c = kind switch
        {
            FieldKind.Fire => new Color(1f, 0.3f, 0.1f),
            FieldKind.Poison => new Color(0.3f, 1f, 0.3f),
            FieldKind.Sleep => new Color(0.3f, 0.4f, 1f),
            _ => new Color(0.9f, 0.9f, 1f),
        };

        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // The field is only seen, never walked into, so its collider is removed.
        Object.Destroy(go.GetComponent<Collider>());
        go.name = "field";
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        go.transform.localScale = size;
        // Alpha 0.16 keeps the box faint; without the shader it keeps the cube's default material.
        if (Flat(new Color(c.r, c.g, c.b, 0.16f)) is { } m)
        {
            go.GetComponent<Renderer>().sharedMaterial = m;
        }

        // the light is on a child, so it does not take the cube's scale as its own range
        var l = new GameObject("light").AddComponent<Light>();
        l.transform.SetParent(go.transform, false);
        l.type = LightType.Point;
        l.color = c;
        // The light reaches at least 6, or the field's width if wider; a 10 wide field lights 10
        // around.
        l.range = Mathf.Max(size.x, 6f);
        l.intensity = 1.2f;
    }
}
