using System.Collections.Generic;
using UnityEngine;

namespace Bretaheim.WorldGen;

/// <summary>
/// Shows a piece's marked materials while the local player is within reach, and its plain ones otherwise.
/// </summary>
public class RuneNear : MonoBehaviour
{
    private readonly List<(Renderer r, Material[] plain, Material[] marked)> parts = new();
    private bool showing;
    private float checkAt;
    private const float Within = 5f;
    private const float CheckEvery = 0.3f;

    public void Add(Renderer r, Material[] plain, Material[] marked) => parts.Add((r, plain, marked));

    private void Update()
    {
        if (Time.time < checkAt) return;
        // Adding up to 0.1 s of random delay keeps many rune pieces from all checking on the same
        // frame.
        checkAt = Time.time + CheckEvery + Random.value * 0.1f; // spread the checks across frames
        var hero = Player.m_localPlayer;
        // With no local player, the piece counts as far and shows its plain set.
        bool near = hero != null && Vector3.Distance(hero.transform.position, transform.position) < Within;
        // Materials are only swapped when the state changes, not on every check.
        if (near == showing) return;
        showing = near;
        foreach (var (r, plain, marked) in parts)
            if (r != null) r.sharedMaterials = near ? marked : plain;
    }
}
