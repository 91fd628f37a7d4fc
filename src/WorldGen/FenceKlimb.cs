using UnityEngine;

namespace Bretaheim.WorldGen;

/// <summary>
/// A fence that can be climbed: use it and the player is set down
/// on the far side, at the same spot along it (within a metre of
/// its middle), never below where they stood.
/// </summary>
public class FenceKlimb : MonoBehaviour, Hoverable, Interactable
{
    public string GetHoverText() => Localization.instance.Localize(
        "Fence\n[<color=yellow><b>$KEY_Use</b></color>] Klimb over");
    public string GetHoverName() => "Fence";
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public float GetHoverOffset() => 0.5f;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Held use and anyone but the local player are turned away, so only the one climbing
        // moves.
        if (hold || (!(user is Player p)) || p != Player.m_localPlayer) return false;
        var t = transform;

        // Whichever side the player stands on, the other side: up and over.
        float z = t.InverseTransformPoint(p.transform.position).z - 0.15f;
        var from = t.InverseTransformPoint(p.transform.position);
        // The 0.15 offsets the middle of the climb. Standing at local z 1.0 gives z 0.85 and a
        // landing at z -0.75; standing at z -1.0 lands at z 1.05. Along the fence x is held to
        // within a metre of the middle.
        var spot = t.TransformPoint(new Vector3(Mathf.Clamp(from.x, -1f, 1f), 0f,
            0.15f - Mathf.Sign(z) * 0.9f));
        // The landing sits 0.1 above the higher of the spot's own height and the player's, so the
        // player is never set lower than they stood.
        spot.y = Mathf.Max(spot.y, p.transform.position.y) + 0.1f;
        var rb = p.GetComponent<Rigidbody>();
        // Both the transform and the body are moved, so the body does not carry the player back.
        p.transform.position = spot;
        if (rb != null)
        {
            rb.position = spot;
            rb.linearVelocity = Vector3.zero;      // a vault, not a launch
        }
        return true;
    }
}
