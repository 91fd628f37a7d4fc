// Stand-in for the game's placed things and their interfaces (Interactable, Hoverable, TextReceiver,
// IDestructible, IDoodadController; Piece, PieceTable, WearNTear, Door, Container, Bed, Chair, Fireplace,
// CraftingStation, CookingStation, Fermenter, Smelter, ItemStand, Sign, Pickable, Plant, Destructible, rocks
// and trees, Trader, Ship and its helm, Turret, Projectile, portals, drops): fields the plug-in reads and sets,
// and the methods it calls or patches, with simple bodies (doors open and close, damage takes health, a ship runs
// its CustomFixedUpdate at each physics step, floating at the water's surface, knowing who is aboard, driven by its
// sail's force in the wind and turned by its rudder, and its helm seats the player who uses it, whose controls set
// the sail and the rudder; a turret takes the target sent to it and fires its ammo's projectile, which flies by its
// velocity and hits what is in its way, and with m_aoe every character near, for its owner).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public interface IDestructible
{
    void Damage(HitData hit);
    DestructibleType GetDestructibleType();
}

/// <summary>What a player controls while attached to it (a ship's helm, a saddle): it is given the player's controls and told when they let go.</summary>
public interface IDoodadController
{
    void OnUseStop(Player player);
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
    Component GetControlledComponent();
}

public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4, Everything = 7 }

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture }

    public string m_name = "";
    public PieceCategory m_category;
    public bool m_canBeRemoved = true;
}

public class PieceTable : MonoBehaviour
{
    public HashSet<Piece> m_availablePieces = new HashSet<Piece>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost) { }
}

/// <summary>A built piece's health and its looks as it wears.</summary>
public class WearNTear : MonoBehaviour, IDestructible
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble }

    public float m_health = 100f;
    public MaterialType m_materialType;
    public bool m_noRoofWear = true;
    public bool m_noSupportWear = true;
    public GameObject m_new, m_worn, m_broken, m_wet;
    public EffectList m_destroyedEffect = new EffectList();
    public Action m_onDestroyed;
    private float health = -1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => health = m_health;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => ApplyDamage(hit.GetTotalDamage());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ApplyDamage(float damage)
    {
        health -= damage;
        if (health <= 0f)
        {
            Destroy(hit: null, blockDrop: false);
        }

        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Remove() => Destroy(hit: null, blockDrop: false);

    /// <summary>Destroys the piece as damage does: its destroyed effect, m_onDestroyed, then the object is gone (the stand-in drops nothing, so blockDrop changes nothing).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Destroy(HitData hit, bool blockDrop)
    {
        m_destroyedEffect.Create(transform.position, transform.rotation);
        m_onDestroyed?.Invoke();
        ZNetScene.instance?.Destroy(gameObject);
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Default;
    public float GetHealthPercentage() => Mathf.Clamp01((health < 0f ? m_health : health) / m_health);
}

public class Door : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "door";
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    public EffectList m_lockedEffects = new EffectList();

    /// <summary>Opens a closed door away from the user, or closes an open one (the state in the ZDO).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        var zdo = GetComponent<ZNetView>()?.GetZDO();
        if (hold || zdo == null)
        {
            return false;
        }

        int state = zdo.GetInt(ZDOVars.s_state);
        bool forward = Vector3.Dot(transform.forward, character.transform.position - transform.position) < 0f;
        zdo.Set(ZDOVars.s_state, state != 0 ? 0 : forward ? 1 : -1);
        (state != 0 ? m_closeEffects : m_openEffects).Create(transform.position, transform.rotation);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_name);

    public string GetHoverName() => m_name;
}

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_autoDestroyEmpty;
    public DropTable m_defaultItems = new DropTable();
    private Inventory m_inventory;
    private bool inUse;

    public Inventory GetInventory() => m_inventory ??= new Inventory(m_name, null, m_width, m_height);
    public bool IsInUse() => inUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }

        inUse = true;
        InventoryGui.instance?.Show(this);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_name);

    public string GetHoverName() => m_name;
}

/// <summary>What a container or creature drops: the listed items.</summary>
public class DropTable
{
    public List<GameObject> m_drops = new List<GameObject>();
}

public class Bed : MonoBehaviour, Hoverable, Interactable
{
    public Transform m_spawnPoint;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        if (repeat || !(human is Player p))
        {
            return false;
        }

        p.AttachStart(m_spawnPoint != null ? m_spawnPoint : transform, gameObject, true, true, false, "attach_bed", Vector3.up * 0.5f);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(GetHoverName());

    public string GetHoverName() => "$piece_bed";
}

public class Chair : MonoBehaviour
{
    public Transform m_attachPoint;
}

public class Fireplace : MonoBehaviour, Hoverable, Interactable
{
    public float m_maxFuel = 10f;
    public float m_startFuel = 3f;
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    public bool m_disableCoverCheck;
    public float m_coverCheckOffset = 0.5f;
    public float m_checkTerrainOffset = 0.2f;
    public GameObject m_enabledObject;
    public GameObject m_smokeSpawner;

    /// <summary>A fire just placed starts with its start fuel (the owner sets it once on its object).</summary>
    private void Awake()
    {
        var zdo = GetComponent<ZNetView>()?.GetZDO();
        if (zdo != null && zdo.IsOwner() && zdo.GetFloat(ZDOVars.s_fuel, -1f) == -1f)
        {
            zdo.Set(ZDOVars.s_fuel, m_startFuel);
        }
    }

    public bool IsBurning() => m_infiniteFuel || (GetComponent<ZNetView>()?.GetZDO()?.GetFloat("fuel") ?? 0f) > 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize("$piece_fire");

    public string GetHoverName() => "$piece_fire";
}

public class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat || !(user is Player))
        {
            return false;
        }

        InventoryGui.instance?.Show(null);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_name);

    public string GetHoverName() => m_name;
}

public class CookingStation : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Fermenter : MonoBehaviour
{
    public string m_name = "$piece_fermenter";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName() => m_name;
}

public class Smelter : MonoBehaviour
{
}

/// <summary>A stand that shows the item put on it.</summary>
public class ItemStand : MonoBehaviour, Hoverable, Interactable
{
    public enum OrientationType { Horizontal, Vertical }

    public Transform m_attachOther;
    public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();
    public OrientationType m_orientationType;
    public bool m_canBeRemoved = true;
    public string m_name = "$piece_itemstand";

    /// <summary>What of an item prefab is shown on a stand: its "attach" child, else the whole item.</summary>
    public static GameObject GetAttachPrefab(GameObject item) => item.transform.Find("attach")?.gameObject ?? item;

    public static GameObject GetAttachGameObject(GameObject prefab) => prefab;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_name);

    public string GetHoverName() => m_name;
}

public class Sign : MonoBehaviour
{
    public TMP_Text m_textWidget;
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || m_itemPrefab == null || !(character is Player p))
        {
            return false;
        }

        p.GetInventory().AddItem(m_itemPrefab, 1);
        ZNetScene.instance?.Destroy(gameObject);
        return true;
    }
}

public class Plant : MonoBehaviour
{
    public GameObject[] m_grownPrefabs = new GameObject[0];
}

public class Destructible : MonoBehaviour, IDestructible
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f)
        {
            ZNetScene.instance?.Destroy(gameObject);
        }
    }

    public DestructibleType GetDestructibleType() => m_destructibleType;
}

public class MineRock : MonoBehaviour, IDestructible
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { }

    public DestructibleType GetDestructibleType() => DestructibleType.Default;
}

public class MineRock5 : MonoBehaviour, IDestructible
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { }

    public DestructibleType GetDestructibleType() => DestructibleType.Default;
}

public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { }

    public DestructibleType GetDestructibleType() => DestructibleType.Tree;
}

public class TreeLog : MonoBehaviour, IDestructible
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { }

    public DestructibleType GetDestructibleType() => DestructibleType.Tree;
}

public class Trader : MonoBehaviour
{
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 1;
        public string m_name = "";
        public string m_tooltip = "";
        public string m_requiredGlobalKey = "";
        public string m_buyKey = "";
        public string m_incrementKey = "";
        public EffectList m_buyPlayerEffects = new EffectList();
    }

    public string m_name = "";
    public List<TradeItem> m_items = new List<TradeItem>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnBought(TradeItem item) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSold() { }
}

public class Ship : MonoBehaviour
{
    private static readonly List<Ship> ships = new List<Ship>();
    private readonly List<Player> m_players = new List<Player>();
    private WaterVolume m_previousCenter;

    /// <summary>How much sail is set (0, a half or full) and the rudder (-1 hard to port to 1 hard to starboard).</summary>
    internal float sail, rudder;

    public static Ship GetLocalShip() => ships.FirstOrDefault(s => Player.m_localPlayer != null && s.IsPlayerInBoat(Player.m_localPlayer));
    public bool IsPlayerInBoat(Player player) => m_players.Contains(player);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => ships.Add(this);

    private void OnDestroy() => ships.Remove(this);

    /// <summary>What this much sail (0 to 1) draws in EnvMan's wind: all of it with the wind astern, half abeam, none into it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetSailForce(float sailSize, float dt)
    {
        var env = EnvMan.instance;
        float astern = env == null ? 0f : (1f + Vector3.Dot(env.GetWindDir(), transform.forward)) / 2f;
        return transform.forward * (sailSize * astern * (env?.GetWindIntensity() ?? 0f) * 10f);
    }

    /// <summary>The game runs each ship's CustomFixedUpdate at every physics step.</summary>
    private void FixedUpdate() => CustomFixedUpdate(Time.deltaTime);

    /// <summary>
    /// Each physics step: the hull rises or sinks toward the water's surface under it, the water slows it (by half its
    /// speed a second), the sail's force drives it and the rudder turns it by its speed ahead (3° a second at 1 m/s hard
    /// over), the players at its helm or standing on its deck (over its hull's box, up to 2 m above it) are aboard, and
    /// the world's edge pushes it back.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        var body = GetComponent<Rigidbody>();
        float surface = Floating.GetWaterLevel(transform.position, ref m_previousCenter);
        if (body != null && !body.isKinematic && surface > -10000f)
        {
            var v = body.linearVelocity * (1f - 0.5f * fixedDeltaTime) + GetSailForce(sail, fixedDeltaTime) * fixedDeltaTime;
            body.linearVelocity = new Vector3(v.x, surface - transform.position.y, v.z);
            if (rudder != 0f)
            {
                body.MoveRotation(Quaternion.Euler(0f, rudder * Vector3.Dot(v, transform.forward) * 3f * fixedDeltaTime, 0f) * body.rotation);
            }
        }

        m_players.Clear();
        var hull = GetComponentsInChildren<BoxCollider>();
        m_players.AddRange(Player.GetAllPlayers().Where(p => p.GetControlledShip() == this || hull.Any(b => OnTop(b, p.transform.position))));
        ApplyEdgeForce(fixedDeltaTime);
    }

    private static bool OnTop(BoxCollider box, Vector3 point)
    {
        var p = box.transform.InverseTransformPoint(point) - box.center;
        return Mathf.Abs(p.x) <= box.size.x / 2 && Mathf.Abs(p.z) <= box.size.z / 2 && p.y >= -box.size.y / 2 && p.y <= box.size.y / 2 + 2f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyEdgeForce(float dt) { }
}

/// <summary>A ship's helm: using it attaches the player there and gives them the ship's control.</summary>
public class ShipControlls : MonoBehaviour, Hoverable, Interactable, IDoodadController
{
    public Ship m_ship;
    public Transform m_attachPoint;

    /// <summary>The prefab's own ship and the helm's place (this object).</summary>
    private void Awake()
    {
        if (m_ship == null)
        {
            m_ship = GetComponentInParent<Ship>();
        }

        if (m_attachPoint == null)
        {
            m_attachPoint = transform;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !(character is Player p) || m_ship == null || p.IsAttached())
        {
            return false;
        }

        p.AttachStart(m_attachPoint, m_ship.gameObject, false, false, true, "attach_ship", Vector3.up);
        p.StartDoodadControl(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize("$piece_ship_sail");

    public string GetHoverName() => "$piece_ship";

    public void OnUseStop(Player player) => player.AttachStop();

    /// <summary>Forward raises the ship's sail a half, back lowers it a half; sideways sets its rudder.</summary>
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        m_ship.sail = Mathf.Clamp01(m_ship.sail + Math.Sign(moveDir.z) * 0.5f);
        m_ship.rudder = Mathf.Clamp(moveDir.x, -1f, 1f);
    }

    public Component GetControlledComponent() => m_ship;
}

public class Turret : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>An ammo the turret takes and how it shows loaded (a value, as in the game: a missing one reads as empty).</summary>
    public struct AmmoType
    {
        public ItemDrop m_ammo;
        public GameObject m_visual;
    }

    public GameObject m_eye;
    public ItemDrop m_defaultAmmo;
    public List<AmmoType> m_allowedAmmo = new List<AmmoType>();
    public int m_maxAmmo = 10;
    public float m_viewDistance = 10f;
    public float m_horizontalAngle = 25f;
    public bool m_targetPlayers = true;
    public bool m_targetTamed = true;
    private ZNetView m_nview;
    private Character m_target;
    private GameObject m_lastProjectile;
    private float cooldown;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview?.Register<ZDOID>("RPC_SetTarget", RPC_SetTarget);
    }

    /// <summary>Each frame it takes its target and its cooldown runs down.</summary>
    private void Update()
    {
        UpdateTarget(Time.deltaTime);
        cooldown = Mathf.Max(0f, cooldown - Time.deltaTime);
    }

    public bool IsCoolingDown() => cooldown > 0f;

    /// <summary>
    /// Fires the default ammo's attack projectile from its eye, at its target or else along its facing (the turret is
    /// taken as turned to it): a turret's hit, of the ammo's damages.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootProjectile()
    {
        var ammo = m_defaultAmmo?.m_itemData;
        var attack = ammo?.m_shared.m_attack;
        if (attack?.m_attackProjectile == null)
        {
            return;
        }

        var from = m_eye != null ? m_eye.transform.position : transform.position + Vector3.up * 1.5f;
        var dir = m_target != null ? (m_target.GetCenterPoint() - from).normalized : transform.forward;
        m_lastProjectile = Instantiate(attack.m_attackProjectile, from, Quaternion.LookRotation(dir));
        var hit = new HitData { m_damage = ammo.m_shared.m_damages, m_hitType = HitData.HitType.Turret, m_ranged = true };
        m_lastProjectile.GetComponent<Projectile>()?.Setup(null, dir * attack.m_projectileVel, 0f, hit, null, ammo);
        cooldown = 2f;
    }

    /// <summary>Where the game's turret seeks its own target (the plug-in's ballista aims here, through its patch); not stood in for.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTarget(float dt) { }

    /// <summary>The target every peer takes (none for ZDOID.None).</summary>
    private void RPC_SetTarget(long sender, ZDOID character) =>
        m_target = ZNetScene.instance?.FindInstance(character)?.GetComponent<Character>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize("$piece_turret");

    public string GetHoverName() => "$piece_turret";
}

/// <summary>
/// A shot in flight: each frame it moves by its velocity (pulled down by its gravity) and hits the first collider or
/// character in its way, until its time is up.
/// </summary>
public class Projectile : MonoBehaviour
{
    public float m_aoe;
    public float m_gravity;
    public float m_ttl = 4f;
    public bool m_respawnItemOnHit = true;
    public ItemDrop.ItemData m_spawnItem;
    public GameObject m_spawnOnHit;
    public List<GameObject> m_randomSpawnOnHit = new List<GameObject>();
    public EffectList m_hitEffects = new EffectList();
    private Character m_owner;
    private Vector3 velocity;
    private HitData hitData;

    /// <summary>Sets it flying: its owner, velocity and hit, and the item thrown (which lands where it hits).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        this.velocity = velocity;
        this.hitData = hitData;
        m_spawnItem = item;
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        m_ttl -= dt;
        if (hitData == null || m_ttl <= 0f)
        {
            ZNetScene.instance?.Destroy(gameObject);
            return;
        }

        velocity += Vector3.down * m_gravity * dt;
        Vector3 from = transform.position, dir = velocity.normalized;
        float step = velocity.magnitude * dt;
        var wall = Physics.RaycastAll(from, dir, step, -1).FirstOrDefault(h => !h.collider.isTrigger && h.collider.GetComponentInParent<Character>() == null);
        float near = wall.collider != null ? wall.distance : step;
        Collider struck = wall.collider;
        foreach (var c in Character.GetAllCharacters())
        {
            // its body: upright, a metre either side of its centre, as wide as its radius
            var centre = c.GetCenterPoint();
            float along = Mathf.Clamp(Vector3.Dot(centre - from, dir), 0f, step);
            var off = from + dir * along - centre;
            if (c != m_owner && !c.IsDead() && along < near && Mathf.Abs(off.y) <= 1f && new Vector3(off.x, 0f, off.z).magnitude <= c.GetRadius())
            {
                near = along;
                struck = c.GetComponent<Collider>();
            }
        }

        transform.position = from + dir * near;
        if (struck != null)
        {
            OnHit(struck, transform.position, false, -dir);
        }
    }

    /// <summary>
    /// Where it hits: what it struck takes its damage (a character, or a piece, tree or rock), and with m_aoe every other
    /// character within that radius, credited to its owner; its effects and what it spawns are made there, the item it
    /// carries lands there, and the projectile is gone.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        var character = collider?.GetComponentInParent<Character>();
        hitData.m_point = hitPoint;
        hitData.m_dir = -normal;
        hitData.SetAttacker(m_owner);
        if (character != null)
        {
            character.Damage(hitData.Clone());
        }
        else
        {
            collider?.GetComponentInParent<IDestructible>()?.Damage(hitData.Clone());
        }

        foreach (var c in Character.GetAllCharacters().ToList())
        {
            if (m_aoe > 0f && c != character && c != m_owner && Vector3.Distance(c.GetCenterPoint(), hitPoint) <= m_aoe)
            {
                c.Damage(hitData.Clone());
            }
        }

        m_hitEffects.Create(hitPoint, Quaternion.identity);
        if (m_spawnOnHit != null)
        {
            Instantiate(m_spawnOnHit, hitPoint, Quaternion.identity);
        }

        if (m_respawnItemOnHit && m_spawnItem != null)
        {
            ItemDrop.DropItem(m_spawnItem, m_spawnItem.m_stack, hitPoint, transform.rotation);
        }

        ZNetScene.instance?.Destroy(gameObject);
    }
}

public class CircleProjector : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

/// <summary>A portal between two points.</summary>
public class TeleportWorld : MonoBehaviour
{
    public EffectFade m_target_found;
    public MeshRenderer m_model;
    public Color m_colorTargetfound = Color.cyan;
}

public class EffectFade : MonoBehaviour
{
    public void SetActive(bool active) => gameObject.SetActive(active);
}

public class HoverText : MonoBehaviour
{
}

/// <summary>Areas with an effect (heat, fire, ...) around a point.</summary>
public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16 }

    private static readonly List<EffectArea> areas = new List<EffectArea>();
    public Type m_type;

    private void Awake() => areas.Add(this);
    private void OnDestroy() => areas.Remove(this);
    public static List<EffectArea> GetAllAreas() => areas;
}

public class Procreation : MonoBehaviour
{
}

public class CharacterDrop : MonoBehaviour
{
    public class Drop
    {
        public GameObject m_prefab;
    }

    public List<Drop> m_drops = new List<Drop>();
}
