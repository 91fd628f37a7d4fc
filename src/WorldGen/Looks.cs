using System;
using System.Collections.Generic;
using UnityEngine;

namespace Bretaheim.WorldGen;

/// <summary>
/// How a placed base piece is dressed. A piece keeps its shape and its place; the look changes how it reads:
///
/// <list type="bullet">
/// <item><c>white_marble</c> — every material turns a plain marble white (water excepted).</item>
/// <item><c>fountain</c> — the fire, fuel and seating parts go, the top is trimmed and whitened, and touching it fills stamina.</item>
/// <item><c>passable</c> — the colliders move to the non-solid piece layer.</item>
/// <item><c>rune</c> — the materials get a tinted, faintly emissive twin that shows while the player is near.</item>
/// <item><c>bare_stand</c> — only what hangs under the stand's attach point stays drawn.</item>
/// <item><c>see_through</c> — the materials are faded to a shared translucent copy and cast no shadows.</item>
/// <item><c>magic_lock</c> — the materials glow blue and a breathing blue light sits beside it.</item>
/// <item><c>bloody</c> — flat stains lie on top of it.</item>
/// <item><c>ghost</c> — every collider is switched off.</item>
/// </list>
///
/// Derived materials and meshes are cached per source and shared between pieces.
/// </summary>
public static partial class Looks
{
    private static readonly Color MarbleWhite = new(0.93f, 0.92f, 0.88f);
    private static readonly Dictionary<Material, Material> whitened = new();
    private static readonly Dictionary<Mesh, Mesh> trimmed = new();
    private static readonly Dictionary<Mesh, Mesh> unwrapped = new();
    private static readonly Dictionary<(Material cloth, int tile), Material> printed = new();
    private static readonly Dictionary<Material, Material> glowing = new();
    private static readonly Color MagicBlue = new(0.15f, 0.95f, 1f);

    /// <summary>The translucent copies made for <c>see_through</c>, one per source material.</summary>
    private static readonly Dictionary<Material, Material> faded = new();

    private static readonly Color RuneTint = new(0.88f, 0.9f, 0.96f);
    private static readonly Color RuneGlow = new(0.012f, 0.02f, 0.05f);
    private static readonly Dictionary<Material, Material> runed = new();

    /// <summary>
    /// Dresses one placed piece by look name. An unknown name that neither Furnishings nor the
    /// prefixes below claim leaves the piece undressed, but still marked.
    /// </summary>
    public static void Apply(GameObject go, string look)
    {
        // Once per instance.
        if (go.GetComponent<U5Look>() != null) return;
        // The marker goes on before dressing, so a second call on the same instance returns early
        // even if this one ends partway.
        go.AddComponent<U5Look>();

        switch (look)
        {
            case "white_marble": Whiten(go.transform); break;
            case "fountain": Fountain(go); break;
            case "passable": Passable(go); break;
            case "rune": Rune(go); break;
            case "bare_stand": BareStand(go); break;
            case "see_through": SeeThrough(go); break;
            case "magic_lock": MagicLock(go); break;
            case "bloody": Bloody(go); break;
            case "portcullis": go.AddComponent<Portcullis>(); break;
            case "harpsichord": go.AddComponent<Harpsichord>(); break;
            case "stump": go.AddComponent<SearchableStump>(); break;
            case "tune": go.AddComponent<TuneWall>(); break;
            case "ghost": foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) c.enabled = false; break;
            default:
                // Furnishings gets the first claim on any name not listed above. The prefixed
                // looks are only tried when it declines.
                if (!Furnishings.Apply(go, look))
                {
                    // "icon:" is followed by a hex tile number, so "icon:1f" gives tile 31. Text
                    // that is not hex throws here.
                    if (look.StartsWith("icon:")) Icon(go, Convert.ToInt32(look[5..], 16));
                    else if (look.StartsWith("drawbridge:")) Drawbridge.Add(go, look[11..]);
                }
                break;
        }
    }

    private static void Passable(GameObject go)
    {
        // Colliders keep their shape and their enabled state. Only the layer changes, so the piece
        // can still be hit by queries on that layer.
        int nonSolid = LayerMask.NameToLayer("piece_nonsolid");
        foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
            c.gameObject.layer = nonSolid;
    }
}
