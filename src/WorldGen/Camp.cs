using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Bretaheim.WorldGen
{
    // A camp pitched where the player stands: a lean-to ahead of them and a fire pit beyond it, one
    // camp per player.
    public static class Camp
    {
        public const string LeanToName = "u5_leanto";
        public const string FirePrefab = "fire_pit";
        public const string CampKey = "u5_camp";
        // How far ahead of the camper the lean-to and the fire go.
        private const float LeanToAhead = 1.5f;
        /// <summary>
        /// The fire sits 2.7 m beyond the lean-to, clear of the roof.
        /// </summary>
        private const float FireAhead = 4.2f;
        /// <summary>
        /// Both spots must stand at least 0.3 m above sea level.
        /// </summary>
        private const float Off = 0.3f;
        private const int SHoleUp = 41666;
        private const int SCamp = 41734;

        public static void Register() => Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += Create;

        private static void Create()
        {
            // Unsubscribed at once, so the prefab is made only once even if the event fires again.
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable -= Create;
            var piece = Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(LeanToName, "wood_roof_45");
            var post = Jotunn.Managers.PrefabManager.Instance.GetPrefab("wood_pole2");
            if (piece == null || post == null) { Plugin.Log.LogError("Camp: no wood_roof_45/wood_pole2 to make a lean-to of"); return; }
            var named = piece.GetComponent<Piece>();
            if (named != null) named.m_name = "Lean-to";
            // Posts under the two eaves, so the roof doesn't hang off one pole alone.
            foreach (var x in new[] { -0.9f, 0.9f })
            {
                var v = Visual(post);
                v.transform.SetParent(piece.transform, false);
                v.transform.localPosition = new Vector3(x, 0, -0.85f);
            }
            // The point a sleeper lies at.
            var attach = new GameObject("attach");
            attach.transform.SetParent(piece.transform, false);
            attach.transform.localPosition = new Vector3(0, -0.8f, 0.1f);
            attach.transform.localRotation = Quaternion.Euler(0, 180, 0);
            piece.AddComponent<LeanTo>();
            // The clone stays inactive until it is registered, so its scripts do not run on the
            // template.
            Jotunn.Managers.PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(piece, false));
        }

        // The meshes of a vanilla piece without its scripts and rigidbodies.
        private static GameObject Visual(GameObject prefab)
        {
            // The source may be active; an inactive holder keeps the strip from firing between its steps.
            var holder = new GameObject("u5_camp_holder");
            holder.SetActive(false);
            var v = UnityEngine.Object.Instantiate(prefab, holder.transform);
            // The strip runs four passes, since components that another one depends on may not go
            // on the first pass.
            for (var d = 0; d < 4; d++)
                foreach (var c in v.GetComponentsInChildren<Component>(true))
                    if (c is MonoBehaviour || c is Rigidbody) UnityEngine.Object.DestroyImmediate(c);
            // It is moved off the holder before the holder is destroyed, so the stripped copy
            // outlives it.
            v.transform.SetParent(null, false);
            UnityEngine.Object.Destroy(holder);
            v.SetActive(true);
            return v;
        }

        // Whether any lean-to stands within the given distance of a point, allowing for its offset.
        public static bool Near(Vector3 at, float within) =>
            LeanTo.All.Any(l => l != null && Vector3.Distance(l.transform.position, at) < within + LeanToAhead);

        // Called from a key: pitch right here, where the player stands.
        public static void Pitch(Player me)
        {
            if (Britannia.Active == null || me == null || me.IsDead() || ZoneSystem.instance == null) return;
            var at = me.transform.position;
            var forward = Vector3.ProjectOnPlane(me.transform.forward, Vector3.up).normalized;
            // When the player faces straight up or down, the flattened forward is near zero, so
            // world forward is used.
            if (forward.sqrMagnitude < 0.5f) forward = Vector3.forward;
            // Not inside a town's ground.
            var inTown = Settlements.All.Any(b => Mathf.Max(Mathf.Abs(at.x - b.Origin.x), Mathf.Abs(at.z - b.Origin.z)) < b.Site.Half + b.Site.Blend);
            var campAt = at + forward * LeanToAhead;
            var fireAt = at + forward * FireAhead;
            var campGround = ZoneSystem.instance.GetGroundHeight(campAt);
            var fireGround = ZoneSystem.instance.GetGroundHeight(fireAt);
            // The ground under the two spots may differ by 2 m at most, so the camp is not pitched
            // across a steep slope.
            if (inTown || me.IsSwimming() || me.IsAttached() || campGround < Britannia.SeaLevel + Off || fireGround < Britannia.SeaLevel + Off || Mathf.Abs(campGround - fireGround) > 2f)
            {
                me.Message(MessageHud.MessageType.Center, "Not here!");
                Plugin.Log.LogInfo($"Camp refused at {at}: town {inTown}, swimming {me.IsSwimming()}, attached {me.IsAttached()}, ground {campGround:0.0}/{fireGround:0.0} (sea {Britannia.SeaLevel:0.0})");
                return;
            }
            // The old camp comes down only once the new spot has passed every check.
            Strike(me);
            campAt.y = campGround;
            fireAt.y = fireGround;
            // The lean-to faces the camper.
            var rot = Quaternion.LookRotation(-forward);
            // It is raised 1.05 m, which the attach point's -0.8 m offset in Create allows for.
            var lean = Place(LeanToName, campAt + Vector3.up * 1.05f, rot, me);
            var fire = Place(FirePrefab, fireAt, Quaternion.identity, me);
            // If either prefab is missing, the old camp is gone but no new camp is recorded.
            if (lean == null || fire == null) return;
            // The ids are stored as "user:id;user:id", the format Strike parses.
            me.m_customData[CampKey] = Id(lean) + ";" + Id(fire);
            me.Message(MessageHud.MessageType.Center, (Plugin.U5.Ovl.CStr(SHoleUp) + Plugin.U5.Ovl.CStr(SCamp)).Replace("\n", " ").Trim());
            Plugin.Log.LogInfo($"{me.GetPlayerName()} pitches camp at {at}");
        }

        private static GameObject Place(string prefabName, Vector3 at, Quaternion rot, Player owner)
        {
            var prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null) { Plugin.Log.LogWarning("Camp: no " + prefabName); return null; }
            var go = UnityEngine.Object.Instantiate(prefab, at, rot);
            var zdo = go.GetComponent<ZNetView>()?.GetZDO();
            if (zdo != null)
            {
                zdo.Set("u5_fixed", true);
                zdo.Set(CampKey, owner.GetPlayerID());
                var wear = go.GetComponent<WearNTear>();
                if (wear != null) FixedPieces.Apply(wear, zdo);
            }
            return go;
        }

        private static string Id(GameObject go)
        {
            var id = go.GetComponent<ZNetView>()?.GetZDO()?.m_uid ?? ZDOID.None;
            return id.UserID + ":" + id.ID;
        }

        // Takes down the player's earlier camp: each piece breaks with the game's destroyed effect and
        // fragments, and one no longer loaded is dropped from the world data.
        private static void Strike(Player me)
        {
            // A player with no recorded camp has nothing to take down.
            if (!me.m_customData.TryGetValue(CampKey, out var ids)) return;
            foreach (var one in ids.Split(';'))
            {
                var ns = one.Split(':');
                // Malformed entries are skipped instead of stopping the rest.
                if (ns.Length != 2 || !long.TryParse(ns[0], out var user) || !uint.TryParse(ns[1], out var id)) continue;
                var zdo = ZDOMan.instance.GetZDO(new ZDOID(user, id));
                if (zdo == null) continue;
                var it = ZNetScene.instance.FindInstance(zdo);
                // Taking ownership first lets this client destroy the object or its ZDO.
                zdo.SetOwner(ZDOMan.GetSessionID());
                if (it != null)
                {
                    var wear = it.GetComponent<WearNTear>();
                    if (wear != null)
                    {
                        wear.m_destroyedEffect?.Create(it.transform.position, it.transform.rotation);
                        it.InvokeRPC(ZNetView.Everybody, "RPC_CreateFragments");
                    }
                    ZNetScene.instance.Destroy(it.gameObject);
                }
                else ZDOMan.instance.DestroyZDO(zdo);
            }
            // The record is removed even when some pieces were already gone.
            me.m_customData.Remove(CampKey);
        }

        // H pitches a camp, unless a chat, menu or panel is open.
        public class Keys : MonoBehaviour
        {
            private void Update()
            {
                // The true flag allows key-down to be read while UI is up; Busy then filters it.
                if (!ZInput.GetKeyDown(KeyCode.H, true) || Britannia.Active == null) return;
                var me = Player.m_localPlayer;
                if (me == null || Busy()) return;
                Camp.Pitch(me);
            }

            private static bool Busy() => (Chat.instance != null && Chat.instance.HasFocus())
                || Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()
                || InventoryGui.IsVisible() || Minimap.IsOpen() || TalkPanel.IsOpen
                || StoreGui.IsVisible() || GameCamera.InFreeFly();
        }
    }

    // The lean-to piece: using it asks how many hours to sleep, then lies the player down at its
    // sleeping spot.
    public class LeanTo : MonoBehaviour, Hoverable, Interactable, ITalker
    {
        private const int SHowManyHours = 41772;
        public static readonly List<LeanTo> All = new List<LeanTo>();
        private Transform spot;

        private void Awake()
        {
            All.Add(this);
            // Without an attach child, the piece itself is used as the sleeping spot.
            spot = transform.Find("attach") ?? transform;
        }

        private void OnDestroy() => All.Remove(this);

        // Offers one to nine hours; the choice puts the player to sleep under the roof.
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only the local player's own tap counts, so one click opens just one panel.
            if (hold || user is not Player me || me != Player.m_localPlayer || me.IsAttached()) return false;
            var choices = Enumerable.Range(1, 9).Select(h => (h.ToString(), (Action)(() =>
            {
                // The player may have died or sat down before choosing, so this is checked again.
                if (me == null || me.IsDead() || me.IsAttached()) return;
                // The hours are set before lying down, so the sleep uses this choice.
                Sleep.SetHours(me, h);
                Sleep.LieDown(me, spot, gameObject);
            }))).ToArray();
            TalkPanel.Ask(this, "Lean-to", Plugin.U5.Ovl.CStr(SHowManyHours).Trim(), choices);
            return true;
        }

        // A lean-to has no conversation of its own.
        int ITalker.Location => 0;
        int ITalker.Slot => 0;
        Bretaheim.Data.TlkScript ITalker.Script => null;
        GameObject ITalker.gameObject => base.gameObject;
        Transform ITalker.transform => base.transform;
        public void EndTalk() { }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        public string GetHoverText() => Localization.instance.Localize("Lean-to\n[<color=yellow><b>$KEY_Use</b></color>] Sleep");
        public string GetHoverName() => "Lean-to";
        public float GetHoverOffset() => 0;
    }
}
