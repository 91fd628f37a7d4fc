using System.Globalization;
using UnityEngine;

namespace Bretaheim.WorldGen;

/// <summary>
/// A bridge that swings up about its hinge at night and lies down by day. The hinge is given as an
/// "x,z" offset from the piece; the bridge turns about the horizontal axis across that offset.
/// </summary>
public class Drawbridge : MonoBehaviour
{
    private const float Raised = 80f;
    private const float DegreesPerSecond = 15f;
    private Vector3 hinge;
    private Vector3 axis;
    private Vector3 homePos;
    private Quaternion homeRot;
    private float angle;
    private bool ready;
    private Vector3 toHinge;

    public static void Add(GameObject go, string offset)
    {
        string[] parts = offset.Split(',');
        if (parts.Length != 2) return;
        // Parse uses the invariant culture, so "1.5,-2" reads the same everywhere. Text that is
        // not a number throws.
        Vector3 hingeOffset = new(float.Parse(parts[0], CultureInfo.InvariantCulture), 0f, float.Parse(parts[1], CultureInfo.InvariantCulture));
        go.AddComponent<Drawbridge>().toHinge = hingeOffset;
    }

    private void Start()
    {
        homePos = transform.position;
        homeRot = transform.rotation;
        hinge = homePos + toHinge;
        // The axis is horizontal and perpendicular to the hinge offset. A zero offset gives a zero
        // vector, which is caught below.
        axis = Vector3.Cross(-toHinge, Vector3.up).normalized;
        // No offset, no axis to turn about.
        if (axis.sqrMagnitude < 0.5f)
        {
            enabled = false;
            return;
        }
        // The bridge starts at its time-of-day pose, so it does not swing on load.
        angle = EnvMan.IsNight() ? Raised : 0f;
        ready = true;
        Pose();
    }

    private void Update()
    {
        if (!ready) return;
        float target = EnvMan.IsNight() ? Raised : 0f;
        if (Mathf.Approximately(angle, target)) return;

        angle = Mathf.MoveTowards(angle, target, DegreesPerSecond * Time.deltaTime);
        Pose();
    }

    private void Pose()
    {
        Quaternion turn = Quaternion.AngleAxis(angle, axis);
        // Each pose is worked out from the saved home pose, never from the last one, so rounding
        // does not pile up.
        transform.SetPositionAndRotation(hinge + turn * (homePos - hinge), turn * homeRot);
    }
}
