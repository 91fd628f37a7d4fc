using UnityEngine;

namespace Bretaheim.WorldGen;

/// <summary>
/// A gate that stands raised by day and drops at night, moving at a steady pace between the two.
/// Fully raised it is not drawn; below one meter its colliders block the way.
/// </summary>
public class Portcullis : MonoBehaviour
{
    private const float Lift = 3.0f;
    private const float Speed = 1.0f;  // meters per second
    private Vector3 down;
    private float lift;
    /// <summary>Set once Start has read the level.</summary>
    private bool ready;
    private Renderer[] renderers;
    private Collider[] colliders;
    private Rigidbody body;

    private void Start()
    {
        // All later poses are offsets from this point, so the piece must already be placed when
        // Start runs.
        down = transform.position; // where the piece was placed
        body = GetComponent<Rigidbody>();
        renderers = GetComponentsInChildren<Renderer>(true);
        colliders = GetComponentsInChildren<Collider>(true);
        // The gate starts at its time-of-day height without animating.
        lift = EnvMan.IsNight() ? 0f : Lift;
        ready = true;
        Pose();
    }

    private void Update()
    {
        if (!ready) return;
        // Read each frame so the gate follows day and night.
        float target = EnvMan.IsNight() ? 0f : Lift;
        if (Mathf.Approximately(lift, target)) return;

        // At 1 m/s, travelling the full 3 m takes three seconds.
        lift = Mathf.MoveTowards(lift, target, Speed * Time.deltaTime);
        Pose();
    }

    private void Pose()
    {
        transform.position = down + Vector3.up * lift;
        // The rigidbody is moved too, so physics does not pull the piece back to its old position.
        if (body != null) body.position = transform.position;
        bool visible = lift < Lift - 0.01f;
        if (visible != shown) // drawn unless fully raised; the 1cm slack is for rounding
        {
            shown = visible;
            foreach (Renderer r in renderers) if (r != null) r.enabled = visible;
        }
        // Colliders are on only while the lift is under a meter. A raised gate lets things pass.
        bool clear = lift < 1f;
        foreach (Collider c in colliders) if (c != null && c.enabled != clear) c.enabled = clear;
    }

    /// <summary>Whether the gate is down.</summary>
    public bool IsDown => lift < 1f;

    /// <summary>
    /// This starts true because every renderer begins enabled. The first Pose then hides them if
    /// the gate is fully raised.
    /// </summary>
    private bool shown = true;
}
