using Bretaheim.Data;
using UnityEngine;

namespace Bretaheim.WorldGen;

/// <summary>
/// A mirror is glass and may break. The standing one draws its own
/// reflection: a mirrored camera aimed before each culling pass,
/// rendering into a render texture that a quad on the glass shows,
/// for the local player only, and only while near and in front.
///
/// Breaking destroys the reflection, dims the mirror's own
/// materials, and stores the broken state on the ZDO, so other
/// players' mirrors notice it and show it broken too.
/// </summary>
public class MirrorGlass : MonoBehaviour, Hoverable, Interactable
{
    public const string BrokenKey = "u5_broken";

    /// <summary>
    /// Beyond 9 m the reflection camera stays off.
    /// </summary>
    private const float Near = 9f;                 // spared the camera copy if the player is far
    private const int Width = 256, Height = 512;

    private ZNetView nview;
    private Camera eye;
    private RenderTexture texture;
    private GameObject glass;
    private bool broken;
    private float checkAt;

    // Glass plane on the mirror's own -z side, its face at z -0.16:
    // the reflection stays inside these edges.
    private const float X0 = -0.49f, X1 = 0.51f;
    private const float Y0 = 0.014f, Y1 = 1.014f;
    private const float Face = -0.16f;

    private void Awake() => nview = GetComponent<ZNetView>();

    private void Start()
    {
        // With no ZDO the mirror starts whole.
        broken = nview?.GetZDO()?.GetBool(BrokenKey) ?? false;
        if (broken) ShowBroken();
        else if (Recolour.Draws) Build();
    }

    private void OnDestroy()
    {
        if (texture != null) texture.Release();
        // The eye is not parented to the mirror, so it must be destroyed by hand.
        if (eye != null) UnityEngine.Object.Destroy(eye.gameObject);
    }

    private void Build()
    {
        // The render texture has a 16-bit depth buffer.
        texture = new RenderTexture(Width, Height, 16) { name = "u5_mirror" };

        var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Texture");
        // With no shader there is no glass and no eye, and Update stops before drawing.
        if (shader == null) return;

        // The glass, in the mirror's own space: its child so the
        // mirror's standing becomes the glass's.
        glass = new GameObject("u5_mirror_glass");
        glass.transform.SetParent(transform, false);
        var mesh = new Mesh { name = "u5_mirror_quad" };
        mesh.vertices = new[] {
            new Vector3(X0, Y0, Face), new Vector3(X1, Y0, Face),
            new Vector3(X0, Y1, Face), new Vector3(X1, Y1, Face) };
        mesh.uv = new[] {  // the render, mirrored: toward the mirror's right is away from its own
            new Vector2(1, 0), new Vector2(0, 0), new Vector2(1, 1), new Vector2(0, 1) };
        // Wound clockwise as seen from the -z side, so the quad faces a viewer in front of the
        // mirror.
        mesh.triangles = new[] { 0, 2, 1, 1, 2, 3 };
        mesh.RecalculateNormals();
        glass.AddComponent<MeshFilter>().sharedMesh = mesh;

        var quad = glass.AddComponent<MeshRenderer>();
        quad.sharedMaterial = new Material(shader) { mainTexture = texture };
        quad.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

        // The eye: mirrored about the glass's plane, looking along the
        // mirror's back - what is in front of the glass is what it shows.
        var holder = new GameObject("u5_mirror_eye");
        eye = holder.AddComponent<Camera>();
        // The eye is enabled only by Update, and only while the main camera is near and in front.
        eye.enabled = false;
        eye.targetTexture = texture;
        holder.AddComponent<MirrorEye>().Mirror = this;

        glass.SetActive(false);   // hidden until the eye is on
    }

    private void Update()
    {
        if (Time.time >= checkAt)
        {
            checkAt = Time.time + 1f;
            // The ZDO is polled once a second, so a break on another client shows here within a
            // second.
            if (!broken && nview?.GetZDO()?.GetBool(BrokenKey) == true)
            {
                broken = true;
                ShowBroken();
            }
        }
        if (eye == null || broken) return;     // a shattered glass is a wall, not a window

        var cam = Utils.GetMainCamera();
        bool near = cam != null && Vector3.Distance(cam.transform.position, transform.position) < Near
            && transform.InverseTransformPoint(cam.transform.position).z < Face;
        if (near)
        {
            // Only while the player is near and in front of the glass:
            // the reflection camera is expensive, and only the one who
            // can see it pays for it.
            eye.CopyFrom(cam);
            eye.targetTexture = texture;
            // It renders just before the main camera, so the texture is fresh when the glass is
            // drawn.
            eye.depth = cam.depth - 1f;
        }
        eye.enabled = near;     // the glass hidden with it: no black holes
        glass.SetActive(near);
    }

    /// <summary>
    /// The eye's aim and frustum, set just before it culls: the main
    /// camera mirrored across the glass's plane, its frustum cut to
    /// the glass's edges.
    /// </summary>
    public void Aim()
    {
        var cam = Utils.GetMainCamera();
        if (cam == null || eye == null) return;
        var t = transform;

        // Its place: the reflection across the glass's plane,
        // facing the mirror's own back.
        var from = t.InverseTransformPoint(cam.transform.position);
        // Reflected in local z about z = Face: a camera at z -2.0 becomes an eye at 1.68.
        var behind = new Vector3(from.x, from.y, 2f * Face - from.z);   // across the glass's plane, same height
        var place = t.TransformPoint(behind);
        var forward = t.TransformDirection(Vector3.back).normalized;
        var up = t.TransformDirection(Vector3.up).normalized;
        eye.transform.SetPositionAndRotation(place, Quaternion.LookRotation(forward, up));

        // Its window: the glass's edges in its own space.
        var toGlassR = eye.transform.InverseTransformPoint(t.TransformPoint(new Vector3(X1, Y0, Face)));
        var toGlassT = eye.transform.InverseTransformPoint(t.TransformPoint(new Vector3(X0, Y1, Face)));
        // The eye looks straight down the mirror's back, so z is the glass's distance from it.
        float near = toGlassR.z;   // the glass's distance along the eye's view
        if (near < 0.02f) return;  // too close to the glass
        float clip = near * 0.999f;

        // The real camera's far plane: nothing of the world the player
        // cannot see anyway is drawn into the glass.
        float far = cam.farClipPlane;

        // The edges are scaled to the near plane, so the frustum passes exactly through the
        // glass's edges.
        float s = clip / near;  // the near plane ~0.1% before the glass
        eye.projectionMatrix = Matrix4x4.Frustum(
            Mathf.Min(toGlassR.x, toGlassT.x) * s, Mathf.Max(toGlassR.x, toGlassT.x) * s,
            Mathf.Min(toGlassR.y, toGlassT.y) * s, Mathf.Max(toGlassR.y, toGlassT.y) * s,
            clip, far);
    }

    /// <summary>Sits on the mirror's own camera and aims it before each cull.</summary>
    private class MirrorEye : MonoBehaviour
    {
        public MirrorGlass Mirror;
        private void OnPreCull() => Mirror?.Aim();
    }

    /// <summary>Shattered: the glass falls out, and the one who did it is told.</summary>
    public void Break(Player by)
    {
        // Breaks only once, and not at all without a ZDO.
        if (broken || nview?.GetZDO() == null) return;
        broken = true;
        nview.ClaimOwnership();          // own the ZDO before writing it
        // Written to the ZDO so other clients pick up the break in Update.
        nview.GetZDO().Set(BrokenKey, true);
        ShowBroken();

        var sfx = ZNetScene.instance?.GetPrefab("sfx_crystal_destroyed")
               ?? ZNetScene.instance?.GetPrefab("fx_crystal_destruction");
        if (sfx != null)
            UnityEngine.Object.Instantiate(sfx, transform.position + Vector3.up, Quaternion.identity);
        // Only a local attacker is told.
        if (by != null && by == Player.m_localPlayer)
            Furnishings.Tell(by, Furnishings.Say(9970));
    }

    /// <summary>The broken look: the glass and its eye go, and the mirror's own materials dim.</summary>
    private void ShowBroken()
    {
        if (eye != null) UnityEngine.Object.Destroy(eye.gameObject);
        if (glass != null) UnityEngine.Object.Destroy(glass);
        if (!Recolour.Draws) return;
        foreach (var r in GetComponentsInChildren<Renderer>(true))
        {
            var mats = r.materials;   // copies: the prefab's own colours are not ours to dim
            foreach (var m in mats)
                if (m.HasProperty("_Color")) m.SetColor("_Color", m.GetColor("_Color") * new Color(0.35f, 0.35f, 0.38f));
            r.materials = mats;
        }
    }

    /// <summary>
    /// The broken and whole names come from different tile entries, and use of a whole mirror reads
    /// a third.
    /// </summary>
    private string Name => Plugin.U5.TileNames[broken ? 159 : 157];
    public string GetHoverText() => Name;
    public string GetHoverName() => Name;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public float GetHoverOffset() => 0.5f;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Breaking it takes a blow; use just reads what it is.
        if (hold || (!(user is Player p)) || p != Player.m_localPlayer) return false;
        Furnishings.Tell(p, broken ? Name : Plugin.U5.TileNames[158]);
        return true;
    }
}
