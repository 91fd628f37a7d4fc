using System.Linq;
using BepInEx.Configuration;
using Bretaheim.WorldGen.Core;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Bretaheim.WorldGen
{
    /// <summary>
    /// The magic carpet. Lay it down and someone can stand on it; the piece runs no game physics,
    /// so the carpet answers to the world's own map: over land it hangs a hand's breadth overhead,
    /// over water it keeps the traveller dry, and the Mountains will not carry it. Laid from the
    /// inventory, and rolled back up into it again.
    /// </summary>
    public class MagicCarpet : MonoBehaviour, Interactable, Hoverable, IDoodadController
    {
        public const string PrefabName = "u5_magic_carpet";
        private const string RiderKey = "u5_rider";

        // Hand's breadth — and over the deep, a breath more.
        private const float Hover = 0.5f, WaterHover = 0.8f;
        // Walking pace, a good run, a gentle climb, and how slowly it swings round.
        private const float Walk = 7f, Run = 12f, Climb = 6f, TurnRate = 120f;
        /// <summary>
        /// Map tile value that counts as the Mountains; Lay refuses to put the carpet down on it
        /// and Blocked stops it 1.5 units short of one.
        /// </summary>
        private const byte Mountains = 12;

        private ZNetView nview;
        private Transform seat;
        private Vector3 moveDir, lookDir;
        private bool run;

        private static int mask;

        public static void Register() => PrefabManager.OnVanillaPrefabsAvailable += Create;

        private static void Create()
        {
            // Unhooked on first call so a second firing of the event cannot clone the prefab twice
            // under the same name.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
            GameObject go = PrefabManager.Instance.CreateClonedPrefab(PrefabName, "jute_carpet");
            if (go == null)
            {
                Plugin.Log.LogError("Magic carpet: no jute_carpet to make it of");
                return;
            }

            // Not a carpet that can rot or be built on: sat in the world it is one they may
            // stand on and nothing else.
            foreach (WearNTear wear in go.GetComponents<WearNTear>()) Object.DestroyImmediate(wear);
            // With no Piece left the carpet cannot be taken down by the hammer, so rolling it up
            // through Interact is the only way back into the inventory.
            foreach (Piece piece in go.GetComponents<Piece>()) Object.DestroyImmediate(piece);

            // Everyone's position is every player's — and owned by whoever rides it, or two
            // riders on the two sides of the world would tear it in half.
            ZSyncTransform sync = go.GetComponent<ZSyncTransform>() ?? go.AddComponent<ZSyncTransform>();
            // Both flags are needed because Update writes position and rotation only on the owner;
            // everyone else sees the carpet move through this sync.
            sync.m_syncPosition = sync.m_syncRotation = true;

            var seat = new GameObject("seat");
            seat.transform.SetParent(go.transform, false);
            seat.transform.localPosition = new Vector3(0f, 0.05f, 0f);   // cross-legged in the middle

            go.AddComponent<MagicCarpet>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(go, false));
        }

        private void Awake()
        {
            nview = GetComponent<ZNetView>();
            // Falls back to the carpet's own transform if the child is missing, so Board always
            // has something to attach to.
            seat = transform.Find("seat") ?? transform;
        }

        // ----- Rolling out, rolling up -----

        /// <summary>
        /// The carpet comes out of the pouch at full length, under its thrower's feet, pointing
        /// whichever way they were facing. Not on a ship, not while already seated on something,
        /// not underground, and never onto the Mountains.
        /// </summary>
        public static string Lay(Player p, Inventory inv, ItemDrop.ItemData item)
        {
            Vector3 at = p.transform.position;
            if (p.IsAttachedToShip() || p.GetControlledShip() != null) return Say(18642);
            // Checked before any item is removed, so a refusal costs the player nothing.
            if (p.IsAttached() || p.IsRiding()) return Say(18660);   // one thing under a body at a time

            BritanniaShape map = Britannia.Active == null ? null : Britannia.ShapeAt(at);
            // A null shape means no Britannia map here, and the carpet is refused rather than laid
            // on unknown ground.
            if (map == null || UseItems.Underground(at) || map.TileAt(at.x, at.z) == Mountains)
                return Say(18675);

            GameObject prefab = ZNetScene.instance?.GetPrefab(PrefabName);
            if (prefab == null) return Say(18675);

            // The item is taken only once the prefab is known to exist; from here on the lay
            // cannot fail.
            inv.RemoveItem(item, 1);
            InventoryGui.instance?.Hide();

            GameObject carpet = Object.Instantiate(prefab,
                new Vector3(at.x, Height(at), at.z),
                Quaternion.Euler(0f, p.transform.eulerAngles.y, 0f));
            carpet.GetComponent<MagicCarpet>().Board(p);

            Plugin.Log.LogInfo($"{p.GetPlayerName()} lays a magic carpet at {at}");
            return Say(18632);   // it comes out open, and they are on it
        }

        /// <summary>The carpet floats a hand's breadth above the ground, or just above the water where the ground lies below it.</summary>
        private static float Height(Vector3 at)
        {
            float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : at.y;
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // Whichever surface is higher wins. With ground at 28 and water at 30 the carpet sits
            // at 30.8, over the water; with ground at 35 it sits at 35.5.
            return ground > water ? ground + Hover : water + WaterHover;
        }

        private long Rider => nview != null && nview.GetZDO() != null
            ? nview.GetZDO().GetLong(RiderKey, 0L)
            : 0L;

        /// <summary>
        /// A rider ID left behind by a player who has left or died does not count, so the carpet
        /// can be boarded again without anyone clearing the key.
        /// </summary>
        private bool Ridden => Rider != 0L && Player.GetAllPlayers().Any(p => p != null && p.GetPlayerID() == Rider && !p.IsDead());

        private bool MineToRide(Player p) => p != null && p.GetDoodadController() as MagicCarpet == this;

        /// <summary>Stand someone on it — how the control piece gets a seat.</summary>
        private void Board(Player p)
        {
            // Guards the direct call from Lay; Interact already refuses players who are attached.
            if (p.IsAttached()) return;

            // Ownership must come before the ZDO write, or the rider key would be set on a ZDO
            // this client does not own.
            nview.ClaimOwnership();   // Their hands turn it. Everyone else is simply shown it.
            nview.GetZDO().Set(RiderKey, p.GetPlayerID());
            p.AttachStart(seat, base.gameObject, false, false, false, "attach_chair",
                new Vector3(0f, 0.6f, 1.6f), null);
            p.StartDoodadControl(this);
            moveDir = Vector3.zero;
            lookDir = base.transform.forward;
        }

        private void RollUp(Player p)
        {
            GameObject item = ObjectDB.instance?.GetItemPrefab(ItemPrefab);
            // Checked before the carpet is destroyed, so a full inventory leaves the carpet where
            // it is.
            if (item == null || !p.GetInventory().CanAddItem(item, 1))
            {
                p.Message(MessageHud.MessageType.Center, "Thou canst not carry any more!");
                return;
            }
            p.GetInventory().AddItem(item, 1);
            // Claimed because only the owner may destroy a networked object.
            nview.ClaimOwnership();
            ZNetScene.instance.Destroy(base.gameObject);
            p.Message(MessageHud.MessageType.Center, "Thou dost roll up the magic carpet.");
        }

        private static string ItemPrefab => UltimaItems.Map.Special("Magic Carpet")?.Prefab;

        private static string Say(int dg) => Plugin.U5.Ovl.CStr(dg).Replace("\n", " ").Trim();

        // ----- Interact / Hoverable / IDoodadController -----

        public bool Interact(Humanoid user, bool repeat, bool alt)
        {
            // Only the local player's own press counts, and a held key must not toggle boarding on
            // and off every frame.
            if (repeat || !(user is Player p) || p != Player.m_localPlayer || nview == null || !nview.IsValid()) return false;

            // Dismounting comes first, so the rider always gets off even though Ridden would also
            // be true for them.
            if (MineToRide(p))
            {
                p.StopDoodadControl();   // X-it
                return true;
            }
            // Also blocks rolling it up from under someone who is riding it.
            if (Ridden) { p.Message(MessageHud.MessageType.Center, "Someone rides it."); return false; }

            if (alt) { RollUp(p); return true; }

            if (p.IsAttached() || p.IsRiding()) { p.Message(MessageHud.MessageType.Center, Say(18660)); return false; }

            Board(p);
            p.Message(MessageHud.MessageType.Center, Say(18632));
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        public string GetHoverName() => "Magic Carpet";
        public float GetHoverOffset() => 0.3f;

        public string GetHoverText()
        {
            Player p = Player.m_localPlayer;
            if (MineToRide(p)) return Localization.instance.Localize("Magic Carpet\n[<color=yellow><b>$KEY_Use</b></color>] X-it");
            if (Ridden) return "Magic Carpet";
            return Localization.instance.Localize(
                "Magic Carpet\n[<color=yellow><b>$KEY_Use</b></color>] Board" +
                "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Roll it up");
        }

        public void OnUseStop(Player player)
        {
            player.AttachStop();
            // Only the owner clears the key; anyone else relies on Ridden ignoring riders who are
            // absent or dead.
            if (nview != null && nview.IsValid() && nview.IsOwner())
                nview.GetZDO().Set(RiderKey, 0L);
            moveDir = Vector3.zero;
        }

        public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
        {
            // Autorun keeps any sideways input and forces full forward.
            this.moveDir = autoRun ? new Vector3(moveDir.x, 0f, 1f) : moveDir;   // autorun: straight ahead
            this.lookDir = lookDir;
            this.run = run;
        }

        public Component GetControlledComponent() => this;
        public Vector3 GetPosition() => base.transform.position;
        public bool IsValid() => this != null && nview != null && nview.IsValid();

        // ----- Flying -----

        /// <summary>
        /// Move it where its rider steers — never into the Mountains or through anything solid.
        /// </summary>
        private void Update()
        {
            Player p = Player.m_localPlayer;
            if (p == null || nview == null || !nview.IsValid() || !nview.IsOwner()) return;   // only the one holding it
            // Ownership alone is not enough: someone who claimed it without riding must not drive
            // it.
            if (Rider != p.GetPlayerID()) return;

            if (!MineToRide(p) || p.IsDead())
            {
                // Turned out anyway, or killed under it — and a dead man's carpet is everyone's piece again.
                nview.GetZDO().Set(RiderKey, 0L);
                return;
            }

            float dt = Time.deltaTime;

            Vector3 fwd = Vector3.ProjectOnPlane(lookDir, Vector3.up);
            // Looking straight up or down leaves almost no flat direction, so it steers by the
            // carpet's own heading instead.
            if (fwd.sqrMagnitude < 0.01f) fwd = base.transform.forward;
            fwd.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, fwd);

            Vector3 v = (fwd * Mathf.Clamp(moveDir.z, -1f, 1f) + right * Mathf.Clamp(moveDir.x, -1f, 1f));
            // Caps diagonal input at full speed: forward plus sideways at (1,1) is about 1.41
            // before this line, 1 after it.
            if (v.sqrMagnitude > 1f) v.Normalize();
            v *= run ? Run : Walk;

            Vector3 pos = base.transform.position;
            if (v.sqrMagnitude > 0.01f)
            {
                Vector3 next = pos + v * dt;
                // A blocked move still lets the carpet turn and settle to its height below; it
                // just does not advance.
                if (!Blocked(pos, v, p)) pos = next;

                base.transform.rotation = Quaternion.RotateTowards(
                    base.transform.rotation, Quaternion.LookRotation(fwd), TurnRate * dt);
            }

            // Over land it is a hand's breadth; over the sea it is wetted a little; up a cliff it climbs.
            pos.y = Mathf.MoveTowards(pos.y, Height(pos), Climb * dt);
            base.transform.position = pos;
        }

        /// <summary>Mountains just ahead, or anything solid in its path that is neither the carpet, its rider, nor a body.</summary>
        private bool Blocked(Vector3 pos, Vector3 velocity, Player rider)
        {
            Vector3 dir = velocity.normalized;
            Vector3 ahead = pos + dir * 1.5f;
            if (Britannia.Active != null && Britannia.Active.TileAt(ahead.x, ahead.z) == Mountains) return true;

            // This frame's travel plus a 1.2 margin. At Run, 12 and dt 0.02 give 0.24 + 1.2 =
            // 1.44.
            float reach = velocity.magnitude * Time.deltaTime + 1.2f;
            // The sphere is cast at about knee height, 0.9 up, so low ground clutter under the
            // carpet does not stop it.
            foreach (RaycastHit hit in Physics.SphereCastAll(pos + Vector3.up * 0.9f, 0.5f, dir, reach, Mask,
                QueryTriggerInteraction.Ignore))
            {
                if (hit.collider == null) continue;
                Transform t = hit.collider.transform;
                if (t.IsChildOf(base.transform) || t.IsChildOf(rider.transform)) continue;
                if (t.GetComponentInParent<Character>() != null) continue;   // never stop against a body
                return true;
            }
            return false;
        }

        /// <summary>
        /// Cached on first use; 0 marks "not yet computed", since none of these layers yields an
        /// empty mask.
        /// </summary>
        private static int Mask => mask == 0
            ? (mask = LayerMask.GetMask("Default", "static_solid", "piece", "Default_small"))
            : mask;
    }
}
