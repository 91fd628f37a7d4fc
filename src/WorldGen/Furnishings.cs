using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using TMPro;
using UnityEngine;
using Bretaheim.Data;
using ItemData = ItemDrop.ItemData;

namespace Bretaheim.WorldGen;

/// <summary>
/// Furnishings that DO things.
///
/// - GRAVE PLOT: a place marked in the ground; dig it once and it
///   holds nothing, bones, buried loot, or remains that rise as an
///   UltimaSkeleton - the same spawn used elsewhere, so cleanup and
///   loot apply untouched.
/// - CRYSTAL SPHERE: gaze into it; Intelligence against a random
///   venture either clouds the crystal (and hurts) or shows the map.
/// - WISHING WELL: a coin, then a spoken wish, read against the
///   settlement the well stands in; a wish for a horse brings one.
/// - GRANDFATHER CLOCK, built on a Sign: its face is the sign's own
///   text widget, rewritten once a second when the minute changes.
///
/// Every use speaks with the island's own voice where the game data
/// has one - the data strings read through Say - and otherwise in
/// plain text.
/// </summary>
public static class Furnishings
{
    /// <summary>
    /// Every furnishing reads its data strings through this one overlay.
    /// </summary>
    private static DataOvl Ovl => Plugin.U5.Ovl;

    /// <summary>The game data's own line at index dg, flattened to one bubble of prose.</summary>
    public static string Say(int dg) => Ovl.CStr(dg).Replace("\n", " ").Trim();

    /// <summary>
    /// Create unhooks itself on its first run, so the prefabs are built only once.
    /// </summary>
    public static void Register() => PrefabManager.OnVanillaPrefabsAvailable += Create;

    /// <summary>
    /// Mirrors can break: a hit on a piece carrying a mirror shatters
    /// it. The patch reads the attacker before WearNTear applies the damage.
    /// </summary>
    public static void Install(Harmony harmony)
    {
        // If the method cannot be found, the game runs on and mirrors only lose the ability to
        // break.
        var hit = AccessTools.Method(typeof(WearNTear), nameof(WearNTear.Damage));
        if (hit != null)
            harmony.Patch(hit,
                prefix: new HarmonyMethod(typeof(Furnishings), nameof(Damage_Prefix)));
        else Plugin.Log.LogWarning("Furnishings: WearNTear.Damage not found (mirrors will not break)");
    }

    private static void Create()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= Create;
        // The holder stays inactive and survives scene loads, so the prefab templates under it
        // never wake as live objects.
        var holder = new GameObject("Bretaheim_Furnishings");
        holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(holder);

        // GRAVE PLOT: a visible mound; the work happens when dug
        var grave = new GameObject("u5_grave_plot");
        grave.transform.SetParent(holder.transform, false);
        // On the item layer and persistent, so the plot's dug flag is saved with the world.
        grave.layer = LayerMask.NameToLayer("item");
        grave.AddComponent<ZNetView>().m_persistent = true;
        var plotCollider = grave.AddComponent<BoxCollider>();
        // A 1.6 x 1.6 box, 0.4 tall, lifted 0.2 so its bottom sits at the plot's pivot.
        plotCollider.size = new Vector3(1.6f, 0.4f, 1.6f);
        plotCollider.center = new Vector3(0f, 0.2f, 0f);
        grave.AddComponent<GravePlot>();
        PrefabManager.Instance.AddPrefab(new CustomPrefab(grave, false));
    }

    /// <summary>
    /// WearNTear.Damage, just before the piece takes the hit:
    /// a piece carrying MirrorGlass shatters.
    /// </summary>
    private static void Damage_Prefix(WearNTear __instance, HitData hit)
    {
        // This runs on every hit to every piece, so a piece with no mirror leaves at once.
        var glass = __instance.GetComponent<MirrorGlass>();
        if (glass == null) return;
        // A hit with no data or from a non-player still breaks the glass; only the message needs a
        // player.
        glass.Break(hit?.GetAttacker() as Player);
    }

    /// <summary>The founded settlement whose site holds a point, or null.</summary>
    public static Settlements.Built SettlementAt(Vector3 at)
        => Settlements.All.FirstOrDefault(b
            => Mathf.Max(Mathf.Abs(at.x - b.Origin.x), Mathf.Abs(at.z - b.Origin.z)) < b.Site.Half + 1f);

    public static void Tell(Player p, string text)
    {
        // The message is trimmed; the log puts it on one line, with " / " for each line break.
        text = text.Trim();
        p.Message(MessageHud.MessageType.Center, text);
        Plugin.Log.LogInfo("Look: " + text.Replace("\n", " / "));
    }

    /// <summary>
    /// One generator shared by every furnishing here.
    /// </summary>
    private static readonly System.Random random = new System.Random();

    private static string Use(string verb) => Localization.instance.Localize(
        "[<color=yellow><b>$KEY_Use</b></color>] " + verb);

    /// <summary>One tint per source material, kept for the session - deep stains share theirs.</summary>
    private static readonly Dictionary<Material, Material> stained = new Dictionary<Material, Material>();

    /// <summary>
    /// The DARK WOOD recolouring, for any furnishing: a tinted copy
    /// of every material with a colour on the object and its children,
    /// shared per source material, so everything stained agrees.
    /// </summary>
    public static void DarkWood(GameObject go)
    {
        // Nothing is recoloured while recolouring does not draw.
        if (!Recolour.Draws) return;
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
        {
            // Particle renderers are left as they are.
            if (r.GetType().Name == "ParticleSystemRenderer") continue;
            // This hands back a copy of the array, so the swaps below take effect only when it is
            // assigned back.
            var mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
            {
                var m = mats[i];
                // Empty slots and materials without a _Color are left alone.
                if (m == null || !m.HasProperty("_Color")) continue;
                if (!stained.TryGetValue(m, out var stain))
                {
                    stain = new Material(m) { name = m.name + " (stained)" };
                    // The colour is multiplied by Stain, so white becomes (0.32, 0.24, 0.18) and
                    // darker colours get darker still.
                    stain.SetColor("_Color", stain.GetColor("_Color") * Stain);
                    stained[m] = stain;                 // deep shared: one stain per template
                }
                mats[i] = stain;
            }
            r.sharedMaterials = mats;           // per slot: a multi-material renderer keeps its own skins
        }
    }

    /// <summary>
    /// An unknown look returns false and adds nothing. The telescope is stained as well as given
    /// its behaviour.
    /// </summary>
    public static bool Apply(GameObject go, string look)
    {
        switch (look)
        {
            case "dark_wood":
                DarkWood(go);
                return true;
            case "telescope":
                DarkWood(go);
                go.AddComponent<TelescopeView>();
                return true;
            case "well":
                go.AddComponent<WishingWell>();
                return true;
            case "clock":
                go.AddComponent<GrandfatherClock>();
                return true;
            case "grave":
                go.AddComponent<GraveMarker>();
                return true;
            case "mirror":
                go.AddComponent<MirrorGlass>();
                return true;
            case "sphere":
                go.AddComponent<CrystalSphere>();
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// A piece of the game's own look, for a contraption's visual:
    /// a copy of the whole prefab, children and all, stripped of any
    /// behaviour, rigidbody and collider that belongs to the vanilla
    /// object (this piece is not that piece), and scaled.
    /// </summary>
    public static GameObject Visual(string prefabName, float scale, Transform parent)
    {
        // Placed pieces are looked up first, then items.
        var prefab = ZNetScene.instance?.GetPrefab(prefabName)
                     ?? ObjectDB.instance?.GetItemPrefab(prefabName);
        if (prefab == null) return null;

        // Instantiate under an INACTIVE parent so Awake never runs: vanilla
        // awakes insist on a ZNetView and would die before the strip below.
        var holder = new GameObject("u5_visual_holder");
        holder.SetActive(false);
        var copy = UnityEngine.Object.Instantiate(prefab, holder.transform);
        // Several passes are made, because a component that another requires cannot be removed
        // until that one is gone.
        for (int pass = 0; pass < 4; pass++)
            foreach (var c in copy.GetComponentsInChildren<Component>(true))
                if (c is MonoBehaviour || c is Rigidbody || c is Collider)
                    UnityEngine.Object.DestroyImmediate(c);

        // The copy must leave the holder before the holder is destroyed, or it would go with it.
        copy.transform.SetParent(parent, false);
        copy.transform.localPosition = Vector3.zero;
        // Scales the prefab's own scale rather than replacing it.
        copy.transform.localScale *= scale;
        UnityEngine.Object.Destroy(holder);
        copy.SetActive(true);                    // strip done: now it may awake properly
        return copy;
    }

    private static readonly Color Stain = new Color(0.32f, 0.24f, 0.18f);

    /// <summary>
    /// The telescope: looking through it is using it. At night it
    /// shows the sky for today's date; by day it hurts and shows nothing.
    /// </summary>
    public class TelescopeView : MonoBehaviour, Hoverable, Interactable
    {
        public string GetHoverText() => "Telescope\n" + Furnishings.Use("Look through");
        public string GetHoverName() => "Telescope";
        public bool UseItem(Humanoid user, ItemData item) => false;
        public float GetHoverOffset() => 0.5f;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || (!(user is Player p)) || p != Player.m_localPlayer) return false;
            // Any hour the telescope rule does not call night counts as day.
            if (!ItemUse.TelescopeNight(Calendar.Hour))
            {
                // By day: hurt, nothing seen
                Furnishings.Tell(p, Furnishings.Say(29980) + " " + Furnishings.Say(29424));
                // Looking by day costs one point of harm and shows nothing.
                Dungeons.Hurt(p, 1);
                return true;
            }

            var (day, month, year) = UseItems.Date();
            var sky = ItemUse.NightSky(Furnishings.Ovl, day, month, year, UseItems.ShadowlordTowns());
            Plugin.Log.LogInfo($"Telescope: the sky of {year}-{month}-{day}: {string.Join("; ", sky)}");
            SkyPanel.Show(sky, Furnishings.Say(29434));
            return true;
        }
    }

    /// <summary>
    /// The wishing well: a coin for a wish. What the wisher types is
    /// read against the settlement the well stands in; a wish for a
    /// horse brings one.
    /// </summary>
    public class WishingWell : MonoBehaviour, Hoverable, Interactable, TextReceiver
    {
        private static int Coins(Player p)
            => p?.GetInventory()?.CountItems("$item_coins") ?? 0;

        public string GetHoverText()
        {
            var named = Plugin.U5.TileNames[161];
            return Coins(Player.m_localPlayer) > 0
                ? named + "\n" + Furnishings.Use("Drop a coin")
                : named;
        }
        public string GetHoverName() => Plugin.U5.TileNames[161];
        public bool UseItem(Humanoid user, ItemData item) => false;
        public float GetHoverOffset() => 0.5f;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || (!(user is Player p)) || p != Player.m_localPlayer) return false;
            if (Coins(p) == 0)
            {
                // A wish takes its coin: without one, just the well's name
                Furnishings.Tell(p, Plugin.U5.TileNames[161]);
                return true;
            }

            // The coin is spent as the prompt opens, before any wish is typed.
            p.GetInventory().RemoveItem("$item_coins", 1);
            Furnishings.Tell(p, Furnishings.Say(29222));
            // A wish is at most 12 characters.
            TextInput.instance?.RequestText(this, Furnishings.Say(29228), 12);
            return true;
        }

        /// <summary>
        /// The prompt always opens blank.
        /// </summary>
        public string GetText() => "";
        public void SetText(string text)
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            // A well outside every settlement reads the wish with granter 0.
            int granter = Furnishings.SettlementAt(transform.position)?.Location.Number ?? 0;
            var wish = FurnishingRules.Wish(Furnishings.Ovl, text, granter);
            Furnishings.Tell(player, FurnishingRules.WishWords(Furnishings.Ovl, wish));

            // A horse wish: a tamed Lox beside the well
            if (wish != FurnishingRules.WishResult.Horse) return;
            var lox = ZNetScene.instance?.GetPrefab("Lox");
            if (lox == null) return;
            // The horse stands 3 m along world x from the well, facing a random yaw from 0 to 359
            // degrees.
            var at = transform.position + Vector3.right * 3f;
            var horse = UnityEngine.Object.Instantiate(lox, at, Quaternion.Euler(0f, random.Next(360), 0f));
            // Tamed as soon as it appears.
            horse.GetComponent<Character>()?.SetTamed(true);
            var vfx = ZNetScene.instance.GetPrefab("vfx_spawn");
            if (vfx != null) UnityEngine.Object.Instantiate(vfx, at, Quaternion.identity);
            Plugin.Log.LogInfo($"Wishing well: a horse at {at}");
        }
    }

    /// <summary>
    /// The grandfather clock: a Sign underneath, its own text
    /// widget for a face, minute by minute. The sign itself goes -
    /// the clock takes over its interaction - and what it shows is
    /// the time.
    /// </summary>
    public class GrandfatherClock : MonoBehaviour, Hoverable, Interactable
    {
        private TMP_Text face;
        private int shown = -1;
        private float nextAt;

        private void Start()
        {
            // With no Sign there is no face, and Update never draws.
            var sign = GetComponent<Sign>();
            if (sign != null)
            {
                face = sign.m_textWidget;
                UnityEngine.Object.Destroy(sign);    // the clock keeps the widget, not the sign's behaviour
            }
        }

        private void Update()
        {
            if (face == null || Time.time < nextAt) return;
            // The calendar is read at most once a second.
            nextAt = Time.time + 1f;

            // Minute of the day, 0 to 1439; shown starts at -1 so the first check always draws.
            int minute = Calendar.Hour * 60 + Calendar.Minute;
            if (minute == shown) return;             // the face moves only when the minute changes
            shown = minute;
            // A 12-hour face: hour 0 shows 12, and 13:05 shows 1:05.
            int h = Calendar.Hour % 12;
            face.text = $"{(h == 0 ? 12 : h)}:{Calendar.Minute:00}";
        }

        /// <summary>
        /// Hover and use give the data's worded time, not the digits on the face.
        /// </summary>
        private string Text() => FurnishingRules.ClockText(
            Furnishings.Ovl, Plugin.U5.TileNames, 250, Calendar.Hour, Calendar.Minute);

        public string GetHoverText() => Text();
        public string GetHoverName() => "Clock";
        public bool UseItem(Humanoid user, ItemData item) => false;
        public float GetHoverOffset() => 0.5f;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || (!(user is Player p)) || p != Player.m_localPlayer) return false;
            Furnishings.Tell(p, Text());
            return true;
        }
    }

    /// <summary>
    /// A grave marker the mason carved: its eulogy is read off its
    /// ZDO like a sign's words.
    /// </summary>
    public class GraveMarker : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// An object with no view or ZDO reads as an empty eulogy.
        /// </summary>
        private string Eulogy() => GetComponent<ZNetView>()?.GetZDO()
            ?.GetString(ZDOVars.s_text, "") ?? "";

        public string GetHoverText()
        {
            string text = Eulogy();
            // An empty eulogy gives a plain name with no Read prompt.
            return text.Length > 0 ? "\"" + text.Replace("\n", " ") + "\"\n" + Furnishings.Use("Read") : "A grave";
        }
        public string GetHoverName() => "Grave";
        public bool UseItem(Humanoid user, ItemData item) => false;
        public float GetHoverOffset() => 0.5f;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || (!(user is Player p)) || p != Player.m_localPlayer) return false;
            string text = Eulogy();
            Furnishings.Tell(p, text.Length > 0 ? text
                : "A grave, its words worn away.");
            return true;
        }
    }

    /// <summary>
    /// A place marked in the ground. Each plot is dug once, and the
    /// dig decides its fate: empty earth, bones, remains that rise as
    /// an UltimaSkeleton - the same spawn used elsewhere, so cleanup
    /// and loot apply untouched - or loot buried with the dead.
    /// </summary>
    public class GravePlot : MonoBehaviour, Hoverable, Interactable
    {
        public const string DugKey = "u5_dug";
        public const int SkeletonType = 33;

        /// <summary>The vanilla prefab the unearthed remains stand up as.</summary>
        public const string RisenBody = "Draugr";

        private ZNetView nview;
        private GameObject mound;

        private void Awake()
        {
            nview = GetComponent<ZNetView>();
            if (Recolour.Draws) mound = Furnishings.Visual("mudpile", 0.4f, transform);  // the mound only while recolouring draws
        }

        /// <summary>
        /// With no view or ZDO the plot counts as dug, so it cannot be dug.
        /// </summary>
        private bool Dug => nview?.GetZDO()?.GetBool(DugKey) ?? true;

        public string GetHoverText()
            => Dug
                ? "Disturbed earth"
                : "The earth of a grave\n" + Furnishings.Use("Dig");
        public string GetHoverName() => "Grave";
        public bool UseItem(Humanoid user, ItemData item) => false;
        public float GetHoverOffset() => 0.5f;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // No view, or one not yet valid, refuses the dig without a message.
            if (hold || (!(user is Player p)) || p != Player.m_localPlayer || nview == null || !nview.IsValid())
                return false;
            if (Dug)
            {
                Furnishings.Tell(p, "This grave has been dug already.");
                return true;
            }
            nview.ClaimOwnership();          // own the ZDO before writing it
            // Set before the outcome is rolled, so each plot gives exactly one result.
            nview.GetZDO().Set(DugKey, true);

            var at = transform.position;
            // The roll is 0 to 99, and DigUp maps it to an outcome.
            var find = FurnishingRules.DigUp(Furnishings.random.Next(100));
            Plugin.Log.LogInfo($"Grave at {at}: {find}");
            switch (find)
            {
                case FurnishingRules.Dig.Dirt:
                    Furnishings.Tell(p, "Naught but earth.");
                    break;
                case FurnishingRules.Dig.Risen:
                case FurnishingRules.Dig.Body:
                    // Two to four bone fragments, dropped a metre above the plot, for both a body
                    // and a rising.
                    Drop("BoneFragments", Furnishings.random.Next(2, 5), at);
                    if (find == FurnishingRules.Dig.Body)
                        Furnishings.Tell(p, "Thou hast unearthed a body!");
                    else
                    {
                        Furnishings.Tell(p, "Thou hast unearthed a body!\nThe dead rise!");
                        // Spawned 0.3 above the plot and turned to face the digger.
                        var risen = UltimaCreatures.Spawn(SkeletonType, at + Vector3.up * 0.3f, false, RisenBody);
                        if (risen != null)
                            risen.transform.rotation = Quaternion.LookRotation(p.transform.position - at);
                    }
                    break;
                default:                                 // buried with the dead: a chest's worth of loot
                    var found = new List<string>();
                    // A chest's worth of loot at level 8, each item given to the digger or placed
                    // at the plot.
                    foreach (var loot in LootTables.Chest(Furnishings.Ovl, 8, Furnishings.random))
                        found.Add(Treasure.Give(p.GetInventory(), loot, at));
                    // Entries that produced nothing are dropped, and an empty find reads as plain
                    // earth.
                    found.RemoveAll(s => s.Length == 0);
                    Furnishings.Tell(p, found.Count > 0
                        ? "Buried with the dead: " + string.Join(", ", found) + "!" : "Naught but earth.");
                    break;
            }
            return true;
        }

        private static void Drop(string prefabName, int count, Vector3 at)
        {
            var prefab = ObjectDB.instance?.GetItemPrefab(prefabName)?.GetComponent<ItemDrop>();
            if (prefab != null) Treasure.DropOnGround(prefab.gameObject, count, at + Vector3.up);
        }
    }

    /// <summary>
    /// The crystal sphere: Intelligence against a random venture, one
    /// reveal a look. A clouded gaze hurts; a clear one shows the map.
    /// </summary>
    public class CrystalSphere : MonoBehaviour, Hoverable, Interactable
    {
        public string GetHoverText()
            => Plugin.U5.TileNames[41] + "\n" + Furnishings.Use("Gaze into");
        public string GetHoverName() => Plugin.U5.TileNames[41];
        public bool UseItem(Humanoid user, ItemData item) => false;
        public float GetHoverOffset() => 0.5f;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || (!(user is Player p)) || p != Player.m_localPlayer) return false;
            // The venture is 1 to 30 inclusive.
            int venture = Furnishings.random.Next(1, 31);
            if (!FurnishingRules.StrangeVision(AvatarStats.Mine.Intelligence, venture))
            {
                Furnishings.Tell(p, Furnishings.Say(29946));
                Dungeons.Hurt(p, 1);
                return true;
            }
            Furnishings.Tell(p, Furnishings.Say(29962));
            UseItems.ShowMap();
            return true;
        }
    }
}
