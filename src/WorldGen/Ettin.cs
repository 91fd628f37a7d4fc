using Jotunn.Managers;
using System.Linq;
using UnityEngine;

namespace Bretaheim.WorldGen;

// A Troll with two heads.  The second head is the Frost Troll's trophy,
// mounted on the Troll's Head bone.
public static class Ettin
{
    public const string PrefabName = "Ettin";

    public static void Register()
    {
        // the clone needs the vanilla Troll prefab, so it waits for it
        PrefabManager.OnVanillaPrefabsAvailable += Create;
    }

    private static void Create()
    {
        // The handler is removed first, so a second raise of the event makes no second Ettin.
        PrefabManager.OnVanillaPrefabsAvailable -= Create;
        GameObject go = PrefabManager.Instance.CreateClonedPrefab(PrefabName, "Troll");
        Character character = go != null ? go.GetComponent<Character>() : null;
        if (character == null) { Plugin.Log.LogError("Ettin: no Troll prefab to make it from"); return; }

        character.m_name = PrefabName;
        // EttinLook is per-prefab, not a global MonoBehaviour: clone and instance
        // both carry it, so it never watches somebody else's Troll
        go.AddComponent<EttinLook>();

        // the ragdoll is cloned too, so the dead ettin keeps its look
        foreach (EffectList.EffectData e in character.m_deathEffects.m_effectPrefabs ?? new EffectList.EffectData[0])
        {
            if (e?.m_prefab == null || e.m_prefab.GetComponent<Ragdoll>() == null) continue;
            // Every ragdoll in the death effects gets the same clone name.
            GameObject r = PrefabManager.Instance.CreateClonedPrefab(PrefabName + "_ragdoll", e.m_prefab);
            r.AddComponent<EttinLook>();
            PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(r, false));
            e.m_prefab = r;
        }
        PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(go, false));
    }

    // where the second head sits, in the body's space, off the head bone
    private static readonly Vector3 HeadOffset = new Vector3(1.45f, -.20f, 0.55f);
    private const float HeadScale = 1.2f;

    private const float HeadTurn = 15f;
    private const float HeadLookUp = 60f;

    public static Transform AddHead(GameObject body)
    {
        // The inactive children are searched too, so the bone is found on a prefab that is not yet
        // enabled.
        Transform bone = body.GetComponentsInChildren<Transform>(true).FirstOrDefault(x => x.name == "Head");
        GameObject head = ObjectDB.instance?.GetItemPrefab("TrophyFrostTroll");
        GameObject attach = head != null ? ItemStand.GetAttachPrefab(head) : null;
        if (bone == null || attach == null)
        {
            Plugin.Log.LogWarning("Ettin: " + (bone == null ? "no Head bone in " + body.name : "no trophy to make a head of") + ": one head only");
            return null;
        }

        Transform bodyRoot = body.transform;
        GameObject obj = Object.Instantiate(ItemStand.GetAttachGameObject(attach), bone);
        obj.name = "u5_second_head";
        // a clone of the attach still carries its colliders and rigidbodies,
        // which must not fight the ragdoll joints
        foreach (Collider c in obj.GetComponentsInChildren<Collider>(true))
            Object.Destroy(c);
        foreach (Rigidbody r in obj.GetComponentsInChildren<Rigidbody>(true))
            Object.Destroy(r);

        // The offset is turned and scaled by the body, then added to the bone's world position.
        obj.transform.position = bone.position + bodyRoot.TransformVector(HeadOffset);
        obj.transform.rotation = bodyRoot.rotation * Quaternion.Euler(-HeadLookUp, HeadTurn, 0f);
        Vector3 p = bone.lossyScale;
        // Dividing by the bone's world scale gives the head a world size of 1.2 whatever the bone
        // is scaled to.
        obj.transform.localScale = new Vector3(HeadScale / p.x, HeadScale / p.y, HeadScale / p.z);

        EttinHead part = obj.AddComponent<EttinHead>();
        part.Body = bodyRoot;
        part.RestPitch = HeadLookUp;
        part.RestYaw = HeadTurn;

        // Only a body with AI gets its own head pushed aside, so the ragdoll clone is left alone.
        if (body.GetComponent<BaseAI>() != null)
            body.AddComponent<EttinShoulders>().Head = bone;
        return obj.transform;
    }
}

// The shoulders split here, not in FixedUpdate: LateUpdate is the last writer
// of localPosition on that bone.
public class EttinShoulders : MonoBehaviour
{
    public Transform Head;

    private const float Left = 0.7f;

    private Vector3 rest;
    private bool ready;

    private void LateUpdate()
    {
        if (Head == null || Head.parent == null) return;
        // The rest position is taken on the first frame only, so the 0.7 m shift never piles up
        // from frame to frame.
        if (!ready) { rest = Head.localPosition; ready = true; }

        // the body's own head moves to the left, making room for the second
        Vector3 at = Head.parent.TransformPoint(rest) - transform.right * Left;
        Head.localPosition = Head.parent.InverseTransformPoint(at);
    }
}

// The second head looks at the target while it is near, and glances about
// when there is none.
public class EttinHead : MonoBehaviour
{
    public Transform Body;
    public float RestPitch;
    public float RestYaw;

    private const float MaxYaw = 70f;
    private const float MinPitch = -35f;
    private const float MaxPitch = 45f;
    private const float Turn = 2.2f;
    private const float Watch = 30f;
    private const float NeckTuck = 20f;

    private BaseAI ai;
    private Quaternion current;
    private float yaw, pitch, glanceAt, seed;

    private void Start()
    {
        ai = GetComponentInParent<BaseAI>();
        // Without an AI there is no target to follow, so the head stays at the pose it was placed
        // in.
        if (ai == null) { enabled = false; return; }
        // current starts at the rest pose that AddHead set, so the first slerp does not snap.
        current = Quaternion.Euler(-RestPitch, RestYaw, 0);
        yaw = RestYaw; pitch = RestPitch;
        seed = Random.value * 100f;
    }

    private void LateUpdate()
    {
        if (Body == null) return;
        float t = Time.time;
        Character target = ai != null ? ai.GetTargetCreature() : null;
        if (target != null && Vector3.Distance(target.transform.position, Body.position) < Watch)
        {
            Vector3 d = Body.InverseTransformDirection(target.GetEyePoint() - transform.position);
            yaw = Mathf.Clamp(Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, -MaxYaw, MaxYaw);
            // The pitch adds the 20 degree tuck and then clamps to -15 to 65, not to MinPitch and
            // MaxPitch.
            pitch = Mathf.Clamp(Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg + NeckTuck, -15f, 65f);
            // The glance is held off one second after losing the target, so the head does not jump
            // to a random look at once.
            glanceAt = t + 1f;
        }
        else if (t >= glanceAt)
        {
            glanceAt = t + Random.Range(1.5f, 4.5f);
            yaw = RestYaw + Random.Range(-MaxYaw, MaxYaw) * 0.6f;
            pitch = RestPitch + Random.Range(MinPitch, MaxPitch) * 0.4f;
        }

        // a slow sway on every axis so it never holds quite still
        float sway = Mathf.Sin(t * 0.7f + seed) * 6f;
        float nod = Mathf.Sin(t * 0.43f + seed * 2f) * 4f;
        float tilt = Mathf.Sin(t * 0.31f + seed) * 5f;
        Quaternion desired = Quaternion.Euler(-(pitch + nod), yaw + sway, tilt);
        // The blend is based on frame time. At 60 fps about 3.6% of the gap closes each frame, the
        // same rate as at any frame rate.
        current = Quaternion.Slerp(current, desired, 1f - Mathf.Exp(-Turn * Time.deltaTime));
        transform.rotation = Body.rotation * current;
    }
}
