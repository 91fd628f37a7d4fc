/*
 * Register defers Create until the game's prefabs exist, and Create then builds one persistent
 * stairs prefab per turn in SettlementPlanner.StairTurns. Each prefab combines visual parts with a
 * walkable mesh ramp. Install patches the game's slide so a character standing on any StairRamp
 * collider keeps its footing. U5Stairs handles use by teleporting the local player between floors,
 * relative to the stairs' own transform and turn.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Entities;
using Bretaheim.WorldGen.Core;

namespace Bretaheim.WorldGen;

// Stairs between the annexe's two floors. The walkable ramp is marked, so that
// Character.ApplySlide does not slide the player off it.
public static class Stairs {
	public static void Register() => PrefabManager.OnVanillaPrefabsAvailable += Create;

	/// <summary>
	/// Both field refs are bound before the patch is applied, so if either lookup throws, the
	/// prefix is never installed and never sees them null.
	/// </summary>
	static AccessTools.FieldRef<Character, Collider> lastGround;
	static AccessTools.FieldRef<Character, float> slippage;

	public static void Install(Harmony harmony) {
		try {
			lastGround = AccessTools.FieldRefAccess<Character, Collider>("m_lastGroundCollider");
			slippage = AccessTools.FieldRefAccess<Character, float>("m_slippage");
			var apply = AccessTools.Method(typeof(Character), "ApplySlide")
				?? throw new MissingMethodException(nameof(Character), "ApplySlide");
			harmony.Patch(apply, prefix: new HarmonyMethod(typeof(Stairs), nameof(ApplySlide_Prefix)));
		}
		catch (Exception e) { Plugin.Log.LogWarning($"Stairs: players will slide on them ({e.Message})"); }
	}

	static bool ApplySlide_Prefix(Character __instance) {
		var ground = lastGround.Invoke(__instance);
		// Returning false skips the game's ApplySlide entirely. Any other ground, or none, runs it
		// as usual.
		if (ground == null || ground.GetComponent<StairRamp>() == null) return true;
		slippage.Invoke(__instance) = 0f;
		return false;
	}

	static void Create() {
		// Unsubscribing first means the prefabs are built only once, even if the event fires
		// again.
		PrefabManager.OnVanillaPrefabsAvailable -= Create;
		var root = new GameObject("Bretaheim_Stairs");
		// Children of an inactive root stay inactive, so the templates' components do not start
		// while they are held here.
		root.SetActive(false);
		UnityEngine.Object.DontDestroyOnLoad(root);
		int piece = LayerMask.NameToLayer("piece");
		foreach (int turn in SettlementPlanner.StairTurns) {
			var go = new GameObject(SettlementPlanner.StairsPrefab(turn));
			go.transform.SetParent(root.transform, false);
			go.AddComponent<ZNetView>().m_persistent = true;
			go.AddComponent<U5Stairs>().Turn = turn;

			// The visible parts; only the first keeps its colliders.
			bool first = true;
			foreach (var (name, x, y, z, ry, sx, sy, sz) in SettlementPlanner.StairParts(turn)) {
				var part = Ladders.Visual(name);
				if (part == null) { Plugin.Log.LogError($"Stairs: no {name}"); continue; }
				// The colliders of every part except the first one created are removed. A missing
				// part does not clear first, so the next part found keeps its colliders instead.
				if (!first) foreach (var c in part.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
				first = false;
				part.transform.SetParent(go.transform, false);
				part.transform.localPosition = new Vector3(x, y, z);
				part.transform.localRotation = Quaternion.Euler(0f, ry, 0f);
				part.transform.localScale = new Vector3(sx, sy, sz);
			}

			// The surface the avatar walks on
			var (verts, tris) = SettlementPlanner.StairRamp(turn);
			// verts is a flat list of x, y, z triples; for example, 12 floats become 4 points.
			var points = new Vector3[verts.Length / 3];
			for (int i = 0; i < points.Length; i++) points[i] = new Vector3(verts[3 * i], verts[3 * i + 1], verts[3 * i + 2]);
			var mesh = new Mesh { name = $"u5_stairs_ramp_{turn}", vertices = points, triangles = tris };
			mesh.RecalculateNormals(); mesh.RecalculateBounds();
			var ramp = new GameObject("ramp") { layer = piece };
			ramp.transform.SetParent(go.transform, false);
			ramp.AddComponent<MeshCollider>().sharedMesh = mesh;
			ramp.AddComponent<StairRamp>();
			PrefabManager.Instance.AddPrefab(new CustomPrefab(go, false));
		}
	}
}

public class StairRamp : MonoBehaviour { }

// Using the stairs moves the player to the landing on the other floor.
public class U5Stairs : MonoBehaviour, Hoverable, Interactable {
	public int Turn = 540;

	const float Landing = 1.6f;   // m out along the run

	/// <summary>
	/// The player counts as below when their height in the stairs' local frame is under 2.
	/// </summary>
	bool Below(Player p) => transform.InverseTransformPoint(p.transform.position).y < 2f;

	public string GetHoverText() {
		if (Player.m_localPlayer == null) return "";
		return Localization.instance.Localize("Stairs\n[<color=yellow><b>$KEY_Use</b></color>] "
			+ (Below(Player.m_localPlayer) ? "Climb up" : "Climb down"));
	}

	public string GetHoverName() => "Stairs";
	public float GetHoverOffset() => 0.5f;
	public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

	public bool Interact(Humanoid user, bool hold, bool alt) {
		if (hold || !(user is Player p) || p != Player.m_localPlayer) return false;
		// From below, the player lands 4.2 up and 1.6 out along the direction rotated by Turn
		// degrees; Turn 540 gives sin 0 and cos -1, so (0, 4.2, -1.6). From above, they land on
		// the lower floor 1.6 forward.
		Vector3 local = Below(p)
			? new Vector3((float)(Landing * Math.Sin(Turn * Math.PI / 180)), 4.2f,
				(float)(Landing * Math.Cos(Turn * Math.PI / 180)))
			: new Vector3(0f, 0.2f, Landing);
		var at = transform.TransformPoint(local);
		var body = p.GetComponent<Rigidbody>();
		p.transform.position = at;
		// The rigidbody is moved and its velocity cleared as well, so momentum from before the
		// move does not carry over to the landing.
		if (body != null) { body.position = at; body.linearVelocity = Vector3.zero; }
		return true;
	}
}
