using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Bretaheim.WorldGen;

// A stage for a scene to be played in: the camera and input held, the world darkened, and
// lights, figures and props set out without their game behaviour.
public static class Stage {
	/// <summary>
	/// Forced as an environment only after Void has appended it to EnvMan's list, so a world
	/// without it falls back to the empty name.
	/// </summary>
	const string VoidEnv = "U5_Void";

	public static bool Held;                // the camera and TakeInput belong to the stage
	public static Vector3 CameraAt;
	public static Vector3 LookAt;
	public static float Fov;                // 0 holds the field of view where it is
	public static Vector3? SafeSpot;        // the logout point while set

	static float fovWas;
	static CameraClearFlags clearFlags;     // held while Darkness is in force and given back when it goes
	static Color background;
	static float farClip;
	static bool cameraHeld;

	public static void Install(Harmony harmony) {
		MethodInfo take = AccessTools.Method(typeof(PlayerController), "TakeInput");
		if (take != null)
			harmony.Patch(take, prefix: new HarmonyMethod(typeof(Stage), nameof(TakeInput_Prefix)));
		else Plugin.Log.LogWarning("Stage: PlayerController.TakeInput not found");

		MethodInfo look = AccessTools.Method(typeof(GameCamera), "LateUpdate");
		if (look != null)
			harmony.Patch(look, postfix: new HarmonyMethod(typeof(Stage), nameof(CameraLateUpdate_Postfix)));
		else Plugin.Log.LogWarning("Stage: GameCamera.LateUpdate not found");

		MethodInfo logout = AccessTools.Method(typeof(PlayerProfile), "SetLogoutPoint");
		if (logout != null)
			harmony.Patch(logout, prefix: new HarmonyMethod(typeof(Stage), nameof(SetLogoutPoint_Prefix)));
		else Plugin.Log.LogWarning("Stage: PlayerProfile.SetLogoutPoint not found");
	}

	/// <summary>
	/// A prefix rewrites the point before the game stores it, so a logout during a scene comes back
	/// at the safe spot and not inside the stage.
	/// </summary>
	static void SetLogoutPoint_Prefix(ref Vector3 point) {
		if (SafeSpot.HasValue) point = SafeSpot.Value;
	}

	// A postfix, so the stage's placement overrides the game camera's every frame.
	static void CameraLateUpdate_Postfix(GameCamera __instance) {
		Camera cam = __instance.GetComponent<Camera>();
		if (!Held) {
			// Gives back the field of view saved when the stage first set its own, once, on the
			// first frame after the hold ends; 0 means nothing is saved.
			if (fovWas > 0 && cam != null) { cam.fieldOfView = fovWas; fovWas = 0; }
			return;
		}
		__instance.transform.position = CameraAt;
		Vector3 dir = LookAt - CameraAt;
		// LookRotation needs a non-zero direction; with the look point on the camera the rotation
		// stays as the game left it.
		if (dir.sqrMagnitude > 0.0001f)
			__instance.transform.rotation = Quaternion.LookRotation(dir);
		if (Fov > 0 && cam != null) {
			// Saved only while nothing is saved yet, so a scene that changes Fov mid-hold still
			// restores the game's own value and not an earlier stage value.
			if (fovWas == 0) fovWas = cam.fieldOfView;
			cam.fieldOfView = Fov;
		}
	}

	/// <summary>
	/// While held, the player controller reports no input and its own body is skipped, so the
	/// avatar stands still through a scene.
	/// </summary>
	static bool TakeInput_Prefix(ref bool __result) {
		if (!Held) return true;
		__result = false;
		return false;
	}

	// Facing yaw, flattened so a mesh that is taller than it is wide does not pitch
	public static Quaternion Face(Vector3 from, Vector3 to) {
		Vector3 d = to - from;
		d.y = 0;
		// A target straight above or below, or on the same spot, gives no yaw; identity is used
		// then.
		return d.sqrMagnitude > 0.001f ? Quaternion.LookRotation(d) : Quaternion.identity;
	}

	// A prefab's own effect, spawned with ZNetView init held off while it runs.
	public static GameObject Effect(string prefab, Vector3 at, Transform parent = null) {
		var p = ZNetScene.instance?.GetPrefab(prefab);
		if (p == null) return null;
		// Set around Instantiate so the copy's ZNetView does not register with the network; the
		// finally clears the flag even when Instantiate throws, or every later spawn would be held
		// off.
		ZNetView.m_forceDisableInit = true;
		try { return Object.Instantiate(p, at, Quaternion.identity, parent); }
		finally { ZNetView.m_forceDisableInit = false; }
	}

	// A floor collider under the avatar, on the static_solid layer.
	public static GameObject Floor(Vector3 at, float size = 30f) {
		var go = new GameObject("u5_void_floor") {
			layer = LayerMask.NameToLayer("static_solid"),
			transform = { position = at - Vector3.up * 0.5f }
		};
		go.AddComponent<BoxCollider>().size = new Vector3(size, 1f, size);
		return go;
	}

	// A cone to mark what a scene is about.
	public static GameObject Spot(Vector3 from, Vector3 onto, Color colour, float intensity, float range,
			float angle = 45f, Transform parent = null) {
		var go = new GameObject("u5_void_spot");
		go.transform.SetParent(parent, false);
		go.transform.position = from;
		go.transform.rotation = Quaternion.LookRotation(onto - from);
		var l = go.AddComponent<Light>();
		l.type = LightType.Spot; l.spotAngle = angle;
		l.color = colour; l.intensity = intensity; l.range = range;
		return go;
	}

	// A single omnidirectional source, for a candle or a torch.
	public static GameObject Glow(Vector3 at, Color colour, float intensity, float range, Transform parent = null) {
		var go = new GameObject("u5_void_light");
		go.transform.SetParent(parent, false);
		go.transform.position = at;
		var l = go.AddComponent<Light>();
		l.type = LightType.Point;
		l.color = colour; l.intensity = intensity; l.range = range;
		return go;
	}

	// A copy of the Player prefab with its physics and behaviour stripped, keeping only its
	// equipment visuals. Built under an inactive holder so nothing runs before it is stripped.
	public static GameObject Figure(Vector3 at, Quaternion facing, string[] items, Transform parent = null) {
		var playerPrefab = ZNetScene.instance?.GetPrefab("Player");
		if (playerPrefab == null) return null;
		var holder = new GameObject("u5_figure_holder");
		holder.SetActive(false);
		var go = Object.Instantiate(playerPrefab, at, facing, holder.transform);
		go.name = "u5_stage_figure";
		// Several passes, since a component that another one requires cannot be destroyed until
		// that one is gone; each pass clears one more layer of dependencies.
		for (int pass = 0; pass < 4; pass++) {
			foreach (var c in go.GetComponentsInChildren<Component>(true)) {
				if (c == null) continue;
				// VisEquipment draws the worn items, ZNetView is kept with init held off below,
				// and LODGroup is kept in the test alongside them.
				if (c is Rigidbody || c is Collider
				    || (c is MonoBehaviour && !(c is VisEquipment) && !(c is ZNetView) && !(c is LODGroup)))
					Object.DestroyImmediate(c);
			}
		}
		var vis = go.GetComponent<VisEquipment>();
		// Treated as a non-player figure, so its equipment is not driven from the local player's
		// state.
		if (vis != null) vis.m_isPlayer = false;

		ZNetView.m_forceDisableInit = true;
		// Reparented with world position kept, then woken with ZNetView init held off, so Awake
		// runs only on what survived the stripping.
		try { go.transform.SetParent(parent, true); go.SetActive(true); }
		finally { ZNetView.m_forceDisableInit = false; }
		if (vis != null) Dress(vis, items);
		// The holder is empty by now; only the inactive shell is removed.
		Object.Destroy(holder);
		return go;
	}

	// Each item goes to its own slot: shields to the left hand, anything else held to the right.
	public static void Dress(VisEquipment vis, string[] items) {
		foreach (var prefab in items) {
			var item = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
			if (item == null) continue;
			// VisEquipment takes items by the stable hash of their prefab name.
			int id = StringExtensionMethods.GetStableHashCode(prefab);
			switch (item.m_itemData.m_shared.m_itemType) {
				case ItemDrop.ItemData.ItemType.Helmet:   vis.SetHelmetItem(id); break;
				case ItemDrop.ItemData.ItemType.Chest:    vis.SetChestItem(id); break;
				case ItemDrop.ItemData.ItemType.Legs:     vis.SetLegItem(id); break;
				case ItemDrop.ItemData.ItemType.Shoulder: vis.SetShoulderItem(id, 0, 1); break;
				case ItemDrop.ItemData.ItemType.Shield:   vis.SetLeftItem(id, 0, 1); break;
				default: vis.SetRightItem(id, 1); break;
			}
		}
	}

	// A player's looks on a figure: model, skin, hair colour, hair and beard.
	public static void Likeness(GameObject figure, Player like) {
		var vis = figure != null ? figure.GetComponent<VisEquipment>() : null;
		if (vis == null || like == null) return;
		// Skin colour and hair and beard names are private fields of Player, read by reflection.
		var t = Traverse.Create(like);
		vis.SetModel(like.GetPlayerModel());
		vis.SetSkinColor(t.Field<Vector3>("m_skinColor").Value);
		vis.SetHairColor(like.GetHairColor());
		string hair = t.Field<string>("m_hairItem").Value, beard = t.Field<string>("m_beardItem").Value;
		if (!string.IsNullOrEmpty(hair)) vis.SetHairItem(hair.GetStableHashCode());
		if (!string.IsNullOrEmpty(beard)) vis.SetBeardItem(beard.GetStableHashCode());
	}

	// A prop: the prefab stripped of its physics and behaviour, scaled, with its animators'
	// speed set to the tempo.
	public static GameObject Still(GameObject prefab, Vector3 at, Quaternion facing, float scale,
			float tempo = 1, Transform parent = null) {
		var holder = new GameObject("u5_still_holder");
		holder.SetActive(false);
		var go = Object.Instantiate(prefab, at, facing, holder.transform);
		go.name = "u5_stage_" + prefab.name;
		// An item's own particle effects are hidden.
		if (prefab.GetComponent<ItemDrop>() != null)
			foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true)) {
				// A system on the root is only hidden at its renderer, since deactivating the root
				// would hide the whole prop.
				if (ps.gameObject != go) ps.gameObject.SetActive(false);
				else ps.GetComponent<ParticleSystemRenderer>().enabled = false;
			}
		for (int pass = 0; pass < 4; pass++)
			foreach (var c in go.GetComponentsInChildren<Component>(true)) {
				if (c == null) continue;
				// Unlike Figure, no behaviour is kept but LODGroup: a prop has no equipment and
				// keeps no ZNetView in the test.
				if (c is Rigidbody || c is Collider || (c is MonoBehaviour && !(c is LODGroup)))
					Object.DestroyImmediate(c);
			}
		go.transform.localScale *= scale;
		// Animators are left alone at tempo 1.
		if (tempo != 1f)
			foreach (var anim in go.GetComponentsInChildren<Animator>(true)) anim.speed = tempo;

		ZNetView.m_forceDisableInit = true;
		try { go.transform.SetParent(parent, true); go.SetActive(true); }
		finally { ZNetView.m_forceDisableInit = false; }
		Object.Destroy(holder);
		return go;
	}

	// Triggers an emote on the figure's animator
	public static void Pose(GameObject figure, string emote) {
		var anim = figure != null ? figure.GetComponentInChildren<Animator>() : null;
		if (anim == null) return;
		// Clears a pending stop so the new emote is not ended on the frame it starts.
		anim.ResetTrigger("emote_stop");
		anim.SetTrigger("emote_" + emote);
	}

	// A world with no sky in it: EnvMan.SetForceEnvironment("") puts the game back, and the
	// camera's clear flags, background and far clip go back with it.
	public static void Darkness(bool on, Color? sky = null, float far = 60, string env = null) {
		var e = EnvMan.instance;
		var cam = Utils.GetMainCamera();
		if (!on) {
			// The empty name lifts the forced environment and lets the game choose again.
			e?.SetForceEnvironment("");
			// Restored only if Darkness saved them, so turning it off twice, or before it was on,
			// leaves the camera as it is.
			if (cameraHeld && cam != null) {
				cam.clearFlags = clearFlags;
				cam.backgroundColor = background;
				cam.farClipPlane = farClip;
			}
			cameraHeld = false;
			return;
		}
		// An explicit env wins; otherwise the void environment is forced if it exists or could be
		// made, else the force is lifted.
		if (e != null) e.SetForceEnvironment(env ?? (Void(e) != null ? VoidEnv : ""));
		if (cam != null) {
			// Saved only on the first call, so calling Darkness on repeatedly keeps the game's
			// values and not the stage's.
			if (!cameraHeld) { clearFlags = cam.clearFlags; background = cam.backgroundColor; farClip = cam.farClipPlane; }
			cam.clearFlags = CameraClearFlags.SolidColor;
			cam.backgroundColor = sky ?? Color.black;
			cam.farClipPlane = far;
			cameraHeld = true;
		}
	}

	// The sound of lightning - fx_Lightning's own AudioSource clip, played above the given point
	public static void Thunder(Vector3 at, float volume = 1f) {
		var lightning = ZNetScene.instance?.GetPrefab("fx_Lightning");
		var src = lightning != null ? lightning.GetComponentInChildren<AudioSource>(true) : null;
		// Five metres up, so the sound comes from above the point.
		if (src?.clip != null) AudioSource.PlayClipAtPoint(src.clip, at + Vector3.up * 5f, volume);
	}

	// Near-black with a little blue so the figures and the candle can be seen.
	public static EnvSetup Void(EnvMan env) =>
		Environment(env, VoidEnv, new Color(0.14f, 0.14f, 0.16f), Color.black, 0.08f);

	// An environment cloned from another one (or the underworld's), darkened, and appended once
	// under its name.
	public static EnvSetup Environment(EnvMan env, string name, Color ambient, Color fog, float density,
			string like = null) {
		// Found by name first, so repeated calls append the environment only once.
		foreach (var x in env.m_environments) if (x.m_name == name) return x;
		// A named template not found falls through to the underworld's; with neither there is
		// nothing to clone and the caller gets null.
		var template = (like != null ? env.m_environments.Find(s => s.m_name == like) : null) ?? Underworld.Environment(env);
		if (template == null) return null;
		var e = template.Clone();
		e.m_name = name; e.m_default = false; e.m_alwaysDark = true;
		e.m_ambColorDay = e.m_ambColorNight = ambient;
		e.m_fogColorDay = e.m_fogColorNight = e.m_fogColorMorning = e.m_fogColorEvening = fog;
		e.m_fogColorSunDay = e.m_fogColorSunNight = e.m_fogColorSunMorning = e.m_fogColorSunEvening = fog;
		e.m_fogDensityDay = e.m_fogDensityNight = e.m_fogDensityMorning = e.m_fogDensityEvening = density;
		e.m_sunColorDay = e.m_sunColorNight = e.m_sunColorMorning = e.m_sunColorEvening = Color.black;
		// Brightness comes only from ambient, fog and the stage's own lights.
		e.m_lightIntensityDay = e.m_lightIntensityNight = 0;
		e.m_windMin = e.m_windMax = 0;
		env.AppendEnvironment(e);
		return e;
	}
}
