// Stand-in for the game's creatures (Character, Humanoid, Player, their AI, taming and saddles, status effects,
// skills, hits, equipment looks): health, names, factions, inventories and effects as plain fields; the methods
// the plug-in calls or patches with simple bodies (a hit takes health, one on a player first lessened by the body
// armour: its damages but poison lose the armour's worth between them, a quarter at least kept; its poison gives
// the Poison status, which takes a point a second until that much is taken; status effects run out after their
// time, each frame; death, checked each frame, removes the creature; a character's body walks along its move
// direction at its walk, run or jog speed, as its status effects' speed modifiers change it; a creature's AI, each
// physics step, takes the nearest enemy (of another faction, a tame one on the players' side) it sees (within its
// view range, 20 m unless set, or at any range a player it hunts, nothing solid between) or hears (within 10 m),
// is alerted while it has one, walks to it and swings within its weapon's reach, and flees it when low on
// health; a creature's weapon is its own attack unless it holds one; an attached player
// is kept at the attach point, what the player controls gets their controls and is told when they let go, a
// creature that starts tamed is tame, a saddle seats its rider, whose controls steer the mount, a swing of the
// weapon in hand strikes the character before the attacker within its reach with the weapon's damages, and the
// piece, tree or rock there; an attack with a projectile fires it, a secondary one throws the weapon; a player
// lies in bed (in its ZDO), sleeps and wakes, and eats food only if CanEat lets them; each frame the item in hand
// wears by its drain, a torch burns down, and the local player finds what they look at
// and uses it at the Use button).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash of the text that is the same on every run and machine.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h1 = 5381, h2 = h1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0')
                {
                    break;
                }

                h2 = ((h2 << 5) + h2) ^ str[i + 1];
            }

            return h1 + h2 * 1566083941;
        }
    }
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public float m_health = 10f;
    public float m_walkSpeed = 1f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public bool m_aiSkipTarget;
    public Action m_onDeath;
    public EffectList m_deathEffects = new EffectList();
    public Transform m_eye;
    protected ZNetView m_nview;
    protected HitData m_lastHit;
    protected Collider m_lastGroundCollider;
    protected float m_slippage;
    private float health = -1f, maxHealth = -1f;
    private int level = 1;
    private bool tamed, dead, flying, walk, run;
    private readonly SEMan seman;
    private Vector3 moveDir, lookDir;

    public Character() => seman = new SEMan(this);

    public static List<Character> GetAllCharacters() => s_characters;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_characters.Add(this);
        SetupMaxHealth();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDestroy() => s_characters.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void SetupMaxHealth() => SetMaxHealth(m_health * level);

    public ZDOID GetZDOID() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().m_uid : ZDOID.None;
    public SEMan GetSEMan() => seman;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    public Faction GetFaction() => m_faction;
    public bool IsPlayer() => this is Player;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public Vector3 GetEyePoint() => m_eye != null ? m_eye.position : transform.position + Vector3.up * 1.6f;
    public float GetRadius() => 0.5f;
    public float GetHealth() => health < 0f ? GetMaxHealth() : health;
    public void SetHealth(float value) => health = Mathf.Clamp(value, 0f, GetMaxHealth());
    public float GetMaxHealth() => maxHealth < 0f ? m_health : maxHealth;
    public virtual void SetMaxHealth(float value) => maxHealth = value;
    public void SetLevel(int value) => level = value;
    public int GetLevel() => level;
    public void Heal(float hp, bool showText = true) => SetHealth(GetHealth() + hp);
    public bool IsTamed() => tamed;
    public void SetTamed(bool value) => tamed = value;
    public bool IsFlying() => flying;
    public void Land() => flying = false;
    public bool InWater() => transform.position.y < 30f;
    public bool IsSwimming() => InWater() && transform.position.y < 28.5f;
    public virtual bool IsAttached() => false;
    public void SetMoveDir(Vector3 dir) => moveDir = dir;
    public void SetLookDir(Vector3 dir) => lookDir = dir;
    public void SetWalk(bool walk) => this.walk = walk;
    public void SetRun(bool run) => this.run = run;
    public void Stagger(Vector3 forceDirection) { }
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsDead() => dead;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    /// <summary>
    /// A hit on a player is first lessened by the body armour; its poison gives the Poison status, which takes it over
    /// time; the rest takes health at once; death follows at the character's next check (its Update).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        m_lastHit = hit;
        if (this is Player player)
        {
            hit.m_damage.ApplyArmor(player.GetBodyArmor());
        }

        float poison = hit.m_damage.m_poison;
        SetHealth(GetHealth() - (hit.GetTotalDamage() - poison));
        if (poison > 0f && seman.AddStatusEffect(SEMan.s_statusEffectPoison) is SE_Poison se)
        {
            se.AddDamage(poison);
        }
    }

    /// <summary>
    /// Each physics step a character not attached sets its body's velocity along its move direction at its speed, as its
    /// status effects change it.
    /// </summary>
    protected virtual void FixedUpdate()
    {
        var body = GetComponent<Rigidbody>();
        if (body != null && !IsAttached())
        {
            float speed = run ? m_runSpeed : walk ? m_walkSpeed : m_speed;
            seman.ApplyStatusEffectSpeedMods(ref speed);
            var v = moveDir * speed;
            body.linearVelocity = new Vector3(v.x, body.linearVelocity.y, v.z);
        }
    }

    /// <summary>As in the game, the status effects are updated and death is checked every frame, not only when hit.</summary>
    protected virtual void Update()
    {
        seman.Update(Time.deltaTime);
        CheckDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckDeath()
    {
        if (!dead && GetHealth() <= 0f)
        {
            OnDeath();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        dead = true;
        m_deathEffects.Create(transform.position, transform.rotation);
        m_onDeath?.Invoke();
        ZNetScene.instance?.Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverText() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverName() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplySlide(float dt) => m_slippage = 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private float GetSlideAngle() => 50f;
}

public class Humanoid : Character
{
    public class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public ItemDrop m_unarmedWeapon;
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    private ItemDrop.ItemData rightItem;
    private float attackEnd;

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => rightItem ?? m_unarmedWeapon?.m_itemData;
    public bool InAttack() => Time.time < attackEnd;

    /// <summary>Each frame, after the death check, the item in hand wears if it is one that does (a torch burns).</summary>
    protected override void Update()
    {
        base.Update();
        if (rightItem != null && rightItem.m_shared.m_useDurability)
        {
            DrainEquipedItemDurability(rightItem, Time.deltaTime);
        }
    }

    /// <summary>
    /// Swings the weapon in hand (a second's swing, none while one lasts): it strikes the target (the AI's) or else the
    /// nearest other character before the attacker, if within the weapon's reach, and the nearest piece, tree, rock or
    /// other destructible in that reach before it, with the weapon's damages. An attack with a projectile fires it
    /// instead, at the target or along the facing; a secondary attack throws the weapon itself (a spear), which
    /// leaves the hand.
    /// </summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        var weapon = GetCurrentWeapon();
        if (weapon == null || InAttack() || secondaryAttack && !weapon.HaveSecondaryAttack())
        {
            return false;
        }

        attackEnd = Time.time + 1f;
        var attack = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (attack.m_attackProjectile != null)
        {
            Fire(weapon, attack, target, secondaryAttack);
            return true;
        }

        float reach = Mathf.Max(weapon.m_shared.m_aiAttackRange, attack.m_attackRange) + GetRadius();
        var struck = target ?? GetAllCharacters().Where(c => c != this && Vector3.Dot(c.transform.position - transform.position, transform.forward) > 0f)
            .OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault();
        if (struck != null && Vector3.Distance(struck.transform.position, transform.position) <= reach + struck.GetRadius())
        {
            struck.Damage(Hit(weapon, struck.GetCenterPoint(), (struck.transform.position - transform.position).normalized));
        }

        var swept = Physics.SphereCastAll(GetCenterPoint(), 0.2f, transform.forward, reach, -1, QueryTriggerInteraction.Ignore)
            .FirstOrDefault(h => h.collider.GetComponentInParent<Character>() == null && h.collider.GetComponentInParent<IDestructible>() != null);
        swept.collider?.GetComponentInParent<IDestructible>().Damage(Hit(weapon, swept.point, transform.forward));
        return true;
    }

    /// <summary>A hit of the weapon's damages by this attacker.</summary>
    private HitData Hit(ItemDrop.ItemData weapon, Vector3 point, Vector3 dir)
    {
        var hit = new HitData { m_damage = weapon.m_shared.m_damages, m_point = point, m_skill = weapon.m_shared.m_skillType, m_dir = dir };
        hit.SetAttacker(this);
        return hit;
    }

    /// <summary>Fires the attack's projectile from the eyes with the weapon's hit; a thrown weapon goes with it, out of the inventory.</summary>
    private void Fire(ItemDrop.ItemData weapon, Attack attack, Character target, bool thrown)
    {
        var from = GetEyePoint() + transform.forward * 0.5f;
        var dir = target != null ? (target.GetCenterPoint() - from).normalized : transform.forward;
        var shot = Instantiate(attack.m_attackProjectile, from, Quaternion.LookRotation(dir)).GetComponent<Projectile>();
        var item = thrown ? weapon.Clone() : null;
        if (thrown)
        {
            item.m_stack = 1;
            UnequipItem(weapon);
            m_inventory.RemoveOneItem(weapon);
        }

        var hit = Hit(weapon, from, dir);
        hit.m_ranged = true;
        shot?.Setup(this, dir * attack.m_projectileVel, 10f, hit, item, null);
    }

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        item.m_equipped = true;
        if (item.IsWeapon())
        {
            rightItem = item;
        }

        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        item.m_equipped = false;
        if (rightItem == item)
        {
            rightItem = null;
        }
    }

    /// <summary>A consumable is eaten (a player eats food only if they can), an equipable item put on or off.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            if (item.m_shared.m_food > 0f && this is Player player && !player.CanEat(item, true))
            {
                return;
            }

            (inventory ?? m_inventory).RemoveOneItem(item);
        }
        else if (item.IsEquipable())
        {
            if (item.m_equipped)
            {
                UnequipItem(item);
            }
            else
            {
                EquipItem(item);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (!inventory.RemoveItem(item, amount))
        {
            return false;
        }

        ItemDrop.DropItem(item, amount, transform.position + transform.forward, transform.rotation);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropInvalidItems() { }

    /// <summary>The item wears by its drain; worn out, it breaks and is put away.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DrainEquipedItemDurability(ItemDrop.ItemData item, float dt)
    {
        item.m_durability = Mathf.Max(0f, item.m_durability - item.m_shared.m_durabilityDrain * dt * Game.m_durabilityRate);
        if (item.m_durability <= 0f)
        {
            Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize("$msg_broke", item.m_shared.m_name), 0, item.GetIcon());
            UnequipItem(item);
        }
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public SoftReferenceableAssets.SoftReference<GameObject> m_valkyrie;
    private readonly Dictionary<string, string> uniques = new Dictionary<string, string>();
    private string playerName = "Stranger";
    private long playerId;
    private float stamina = 100f;
    private bool m_sleeping, teleporting;
    private double m_wakeupTime;
    private Vector3 m_skinColor = Vector3.one, m_hairColor = Vector3.one;
    private int m_modelIndex;
    private IDoodadController doodad;
    private Transform attachPoint;

    public float m_baseHP = 25f;
    public float m_maxInteractDistance = 5f;
    private GameObject m_hovering;
    private Character m_hoveringCreature;

    public static List<Player> GetAllPlayers() => s_players;

    public static Player GetClosestPlayer(Vector3 point, float maxRange) =>
        s_players.Where(p => Vector3.Distance(p.transform.position, point) < maxRange)
            .OrderBy(p => Vector3.Distance(p.transform.position, point)).FirstOrDefault();

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players) =>
        players.AddRange(s_players.Where(p => Vector3.Distance(p.transform.position, point) < range));

    public static bool IsPlayerInRange(Vector3 point, float range) =>
        s_players.Any(p => Vector3.Distance(p.transform.position, point) < range);

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    /// <summary>
    /// Each frame the local player's maximum health is set anew, as the game does from its base health and food, what
    /// they look at is found, and the Use button uses it.
    /// </summary>
    protected override void Update()
    {
        base.Update();
        if (this == m_localPlayer)
        {
            SetMaxHealth(m_baseHP, true);
            FindHoverObject(out m_hovering, out m_hoveringCreature);
            if (m_hovering != null && ZInput.GetButtonDown("Use"))
            {
                m_hovering.GetComponentInParent<Interactable>()?.Interact(this, false, false);
            }
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    public GameObject GetHoverObject() => m_hovering;
    public string GetPlayerName() => playerName;
    public long GetPlayerID() => playerId;
    public int GetPlayerModel() => m_modelIndex;
    public Vector3 GetHairColor() => m_hairColor;
    public bool TryGetUniqueKeyValue(string key, out string value) => uniques.TryGetValue(key, out value);
    public float GetMaxStamina() => 100f;
    public void AddStamina(float v) => stamina = Mathf.Min(GetMaxStamina(), stamina + v);
    public bool IsSleeping() => m_sleeping;
    public bool InBed() => m_nview.GetZDO()?.GetBool(ZDOVars.s_inBed) ?? false;
    public bool InInterior() => transform.position.y > 3000f;
    public bool IsTeleporting() => teleporting;
    public bool IsRiding() => doodad is Sadle;
    public bool IsAttachedToShip() => attachPoint != null && attachPoint.GetComponentInParent<Ship>() != null;
    public Ship GetControlledShip() => doodad?.GetControlledComponent() as Ship;
    public IDoodadController GetDoodadController() => doodad;
    public void StartDoodadControl(IDoodadController shipControl) => doodad = shipControl;
    public override bool IsAttached() => attachPoint != null;

    /// <summary>Lets go of what the player controls, which is told so (and detaches them).</summary>
    public void StopDoodadControl()
    {
        if (doodad != null)
        {
            doodad.OnUseStop(this);
            doodad = null;
        }
    }

    /// <summary>
    /// The player's controls for a step, as the game's controller gives them from the input (forward is where the
    /// player faces): to what the player controls, else the player walks that way.
    /// </summary>
    public void SetControls(Vector3 movedir, bool run, bool autoRun)
    {
        if (doodad != null)
        {
            doodad.ApplyControlls(movedir, transform.forward, run, autoRun, false);
        }
        else
        {
            SetMoveDir(transform.rotation * movedir);
        }
    }

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip,
        string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        this.attachPoint = attachPoint;
        m_nview.GetZDO()?.Set(ZDOVars.s_inBed, isBed);
    }

    /// <summary>While attached, the player is kept at the attach point, turned as it is.</summary>
    private void LateUpdate()
    {
        if (attachPoint != null)
        {
            transform.SetPositionAndRotation(attachPoint.position, attachPoint.rotation);
        }
    }

    public void AttachStop()
    {
        attachPoint = null;
        m_nview.GetZDO()?.Set(ZDOVars.s_inBed, false);
    }

    /// <summary>Moves the player at once (the game moves a distant teleport after loading the area).</summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer)
        {
            MessageHud.instance?.ShowMessage(type, msg, amount, icon);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void SetMaxHealth(float health) => SetMaxHealth(health, true);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMaxHealth(float health, bool flashBar) => base.SetMaxHealth(health);

    /// <summary>Falls asleep or wakes (the time noted).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSleeping(bool sleep)
    {
        if (m_sleeping && !sleep)
        {
            m_wakeupTime = ZNet.instance.GetTimeSeconds();
        }

        m_sleeping = sleep;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie) => teleporting = false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_UseStamina(long sender, float v) => stamina = Mathf.Max(0f, stamina - v);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateTombStone() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath()
    {
        CreateTombStone();
        base.OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void EdgeOfWorldKill(float dt) { }

    /// <summary>
    /// What the player looks at: the first solid thing, not the player, that a ray from the camera along its look meets
    /// within ten metres, the hover if within reach of the eyes, and the creature it is.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FindHoverObject(out GameObject hover, out Character hoverCreature)
    {
        hover = null;
        hoverCreature = null;
        var eye = GameCamera.instance?.transform;
        if (eye == null)
        {
            return;
        }

        foreach (var hit in Physics.RaycastAll(eye.position, eye.forward, 10f))
        {
            if (!hit.collider.isTrigger && hit.collider.GetComponentInParent<Player>() != this)
            {
                hoverCreature = hit.collider.GetComponentInParent<Character>();
                hover = Vector3.Distance(GetEyePoint(), hit.point) < m_maxInteractDistance ? hit.collider.gameObject : null;
                return;
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetBodyArmor() => m_inventory.GetEquippedItems().Sum(i => i.m_shared.m_armor);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanEat(ItemDrop.ItemData item, bool showMessages) => item.m_shared.m_food > 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TryPlacePiece(Piece piece) => piece != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetInventorySize() { }

    /// <summary>The recipes of the database this player can craft (here: all of them).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAvailableRecipes(ref List<Recipe> available) => available.AddRange(ObjectDB.instance?.m_recipes ?? new List<Recipe>());
}

public class BaseAI : MonoBehaviour
{
    /// <summary>What stands between eyes and target: the world's solid layers.</summary>
    private static readonly int SightMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");

    /// <summary>How far a character is heard (the noise it makes, plainly).</summary>
    private const float Noise = 10f;

    public float m_viewRange = 20f;
    public float m_hearRange = 9999f;
    protected Character m_targetCreature;
    protected Character m_character;
    protected bool m_huntPlayer;
    private bool alerted, moving;

    /// <summary>
    /// Enemies are of other factions; a tame creature is on the players' side.
    /// </summary>
    public static bool IsEnemy(Character a, Character b) => a != b && Side(a) != Side(b);

    private static Character.Faction Side(Character c) => c.IsTamed() ? Character.Faction.Players : c.GetFaction();

    public bool IsAlerted() => alerted;
    protected void SetAlerted(bool alert) => alerted = alert;
    public Character GetTargetCreature() => m_targetCreature;
    public void SetHuntPlayer(bool hunt) => m_huntPlayer = hunt;

    public void StopMoving()
    {
        moving = false;
        GetComponent<Character>()?.SetMoveDir(Vector3.zero);
    }

    protected virtual void Awake() => m_character = GetComponent<Character>();

    /// <summary>Each physics step the creature thinks (its UpdateAI).</summary>
    private void FixedUpdate()
    {
        if (m_character != null && !m_character.IsDead())
        {
            UpdateAI(Time.deltaTime);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual bool UpdateAI(float dt) => true;

    /// <summary>Seen: within its view range (any range for a player it hunts), nothing solid between eyes and target.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanSeeTarget(Character target)
    {
        if (target == null)
        {
            return false;
        }

        Vector3 eye = m_character != null ? m_character.GetEyePoint() : transform.position, to = target.GetCenterPoint() - eye;
        return (to.magnitude < m_viewRange || m_huntPlayer && target.IsPlayer())
            && !Physics.RaycastAll(eye, to, to.magnitude, SightMask).Any(h => h.collider.GetComponentInParent<Character>() == null);
    }

    /// <summary>Heard: within the noise it makes and the creature's hearing range.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanHearTarget(Character target) =>
        target != null && Vector3.Distance(target.transform.position, transform.position) < Mathf.Min(Noise, m_hearRange);

    /// <summary>Walks towards the point, facing it.</summary>
    protected void MoveTowards(Vector3 point)
    {
        moving = true;
        m_character.SetMoveDir(LookAt(point));
    }

    /// <summary>Turns to face the point (level); gives that way.</summary>
    protected Vector3 LookAt(Vector3 point)
    {
        var dir = Vector3.ProjectOnPlane(point - transform.position, Vector3.up).normalized;
        m_character.SetLookDir(dir);
        if (dir.sqrMagnitude > 0f)
        {
            transform.rotation = Quaternion.LookRotation(dir);
        }

        return dir;
    }

    /// <summary>Walks away from the point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void Flee(float dt, Vector3 from) => MoveTowards(transform.position * 2f - from);

    /// <summary>Stops, once, when it has nothing more to walk to.</summary>
    protected void Idle()
    {
        if (moving)
        {
            StopMoving();
        }
    }
}

public class MonsterAI : BaseAI
{
    /// <summary>How often a creature with no target looks about for one (seconds).</summary>
    private const float LookAbout = 1f;

    public float m_alertRange = 9999f;
    public float m_randomMoveRange = 32f;
    public float m_fleeIfLowHealth;
    public bool m_enableHuntPlayer;
    public bool m_attackPlayerObjects = true;
    private float lookAt;

    /// <summary>
    /// The creature's thinking each physics step: it takes a target (UpdateTarget) and is alerted while it has one; low on
    /// health it flees from it; else it walks to it and, within its weapon's reach, swings.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool UpdateAI(float dt)
    {
        var humanoid = m_character as Humanoid;
        UpdateTarget(humanoid, dt, out bool canHearTarget, out bool canSeeTarget);
        SetAlerted(m_targetCreature != null);
        if (m_targetCreature == null)
        {
            Idle();
            return true;
        }

        var target = m_targetCreature.transform.position;
        if (m_fleeIfLowHealth > 0f && m_character.GetHealth() < m_character.GetMaxHealth() * m_fleeIfLowHealth)
        {
            Flee(dt, target);
            return true;
        }

        var weapon = humanoid?.GetCurrentWeapon();
        float reach = (weapon?.m_shared.m_aiAttackRange ?? 0f) + m_character.GetRadius() + m_targetCreature.GetRadius();
        if (Vector3.Distance(transform.position, target) > reach)
        {
            MoveTowards(target);
            return true;
        }

        StopMoving();
        LookAt(target);
        humanoid?.StartAttack(m_targetCreature, false);
        return true;
    }

    /// <summary>
    /// Keeps the target while it lives and is seen or heard; else, now and then, takes the nearest enemy seen or heard
    /// (a creature that hunts: the nearest player) that the AI does not skip.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        var target = m_targetCreature;
        if (target != null && (target.IsDead() || !IsEnemy(m_character, target)))
        {
            target = null;
        }

        canHearTarget = CanHearTarget(target);
        canSeeTarget = CanSeeTarget(target);
        if (!canHearTarget && !canSeeTarget)
        {
            target = null;
            if (Time.time >= lookAt)
            {
                lookAt = Time.time + LookAbout;
                target = Character.GetAllCharacters()
                    .Where(c => !c.IsDead() && !c.m_aiSkipTarget && (!m_huntPlayer || c.IsPlayer()) && IsEnemy(m_character, c))
                    .OrderBy(c => Vector3.Distance(c.transform.position, transform.position))
                    .FirstOrDefault(c => CanHearTarget(c) || CanSeeTarget(c));
                canHearTarget = CanHearTarget(target);
                canSeeTarget = CanSeeTarget(target);
            }
        }

        m_targetCreature = target;
    }
}

public class Tameable : MonoBehaviour
{
    public Sadle m_saddle;
    public bool m_startsTamed;
    public List<string> m_randomStartingName = new List<string>();

    /// <summary>A creature that starts tamed is tame; its saddle (the prefab's own) shows when its ZDO says it has one.</summary>
    private void Awake()
    {
        if (m_startsTamed)
        {
            GetComponent<Character>()?.SetTamed(true);
        }

        if (m_saddle == null)
        {
            m_saddle = GetComponentInChildren<Sadle>(true);
        }

        var nview = GetComponent<ZNetView>();
        nview?.Register<bool>("SetSaddle", RPC_SetSaddle);
        RPC_SetSaddle(0L, nview?.GetZDO()?.GetBool(ZDOVars.s_haveSaddleHash) ?? false);
    }

    private void RPC_SetSaddle(long sender, bool enabled) => m_saddle?.gameObject.SetActive(enabled);
}

public class Ragdoll : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Vector3 velocity, float hue, float saturation, float value, EffectList dropItems) { }
}

public class VisEquipment : MonoBehaviour
{
    public bool m_isPlayer;
    public Player m_playerComponent;
    private readonly Dictionary<string, int> items = new Dictionary<string, int>();
    private int model;
    private Vector3 skin, hair;

    public int GetModelIndex() => model;
    public void SetModel(int index) => model = index;
    public void SetSkinColor(Vector3 color) => skin = color;
    public void SetHairColor(Vector3 color) => hair = color;
    public void SetHairItem(int hash) => items["hair"] = hash;
    public void SetBeardItem(int hash) => items["beard"] = hash;
    public void SetHelmetItem(int hash) => items["helmet"] = hash;
    public void SetChestItem(int hash) => items["chest"] = hash;
    public void SetLegItem(int hash) => items["legs"] = hash;
    public void SetShoulderItem(int hash, int variant, int itemLevel) => items["shoulder"] = hash;
    public void SetLeftItem(int hash, int variant, int itemLevel) => items["left"] = hash;
    public void SetRightItem(int hash, int itemLevel) => items["right"] = hash;
}

public class ZSyncAnimation : MonoBehaviour
{
    private readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();
    public static int GetHash(string name) => name.GetStableHashCode();
    public void SetBool(int hash, bool value) => bools[hash] = value;
}

public class Talker : MonoBehaviour
{
    public enum Type { Whisper, Normal, Shout, Ping }
}

/// <summary>A mount's saddle: using it seats the player, whose controls then steer the mount.</summary>
public class Sadle : MonoBehaviour, Interactable, IDoodadController
{
    /// <summary>The way the rider asks the mount to go (in the world), from their controls.</summary>
    private Vector3 m_controlDir;
    private bool m_run;

    private Character Mount => GetComponentInParent<Character>();

    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat || !(user is Player p) || p.IsAttached() || Mount == null)
        {
            return false;
        }

        p.AttachStart(transform, Mount.gameObject, false, false, false, "attach_lox", Vector3.right);
        p.StartDoodadControl(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    /// <summary>The rider gets off; the mount stops.</summary>
    public void OnUseStop(Player player)
    {
        player.AttachStop();
        m_controlDir = Vector3.zero;
        Mount?.SetMoveDir(Vector3.zero);
    }

    /// <summary>Forward is where the rider looks, flat; straight ahead when running on by itself.</summary>
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        var forward = Vector3.ProjectOnPlane(lookDir, Vector3.up);
        m_controlDir = forward.sqrMagnitude < 0.01f ? Vector3.zero
            : Quaternion.LookRotation(forward) * (autoRun ? Vector3.forward : moveDir);
        m_run = run;
    }

    public Component GetControlledComponent() => Mount;

    /// <summary>Each physics step the mount goes as its rider asks.</summary>
    private void FixedUpdate() => UpdateRiding(Time.deltaTime);

    /// <summary>While the local player rides it, the mount walks (or runs) the way asked; false when not ridden.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool UpdateRiding(float dt)
    {
        var rider = Player.m_localPlayer;
        if (rider == null || rider.GetDoodadController() as Sadle != this)
        {
            return false;
        }

        Mount.SetMoveDir(m_controlDir);
        Mount.SetRun(m_run);
        return true;
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, ElementalMagic = 9 }

    private readonly Dictionary<SkillType, float> levels = new Dictionary<SkillType, float>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaiseSkill(SkillType skillType, float factor = 1f) =>
        levels[skillType] = Mathf.Min(100f, GetSkillLevel(skillType) + factor);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetSkillLevel(SkillType skillType) => levels.TryGetValue(skillType, out float l) ? l : 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        foreach (var k in levels.Keys.ToList())
        {
            levels[k] *= 0.95f;
        }
    }
}

public class SEMan
{
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();
    public static readonly int s_statusEffectResting = "Resting".GetStableHashCode();
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();
    public static readonly int s_statusEffectCold = "Cold".GetStableHashCode();
    public static readonly int s_statusEffectFreezing = "Freezing".GetStableHashCode();
    public static readonly int s_statusEffectShelter = "Shelter".GetStableHashCode();
    public static readonly int s_statusEffectCampFire = "CampFire".GetStableHashCode();
    public static readonly int s_statusEffectSoftDeath = "SoftDeath".GetStableHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();

    private readonly Character character;
    private readonly List<StatusEffect> effects = new List<StatusEffect>();

    public SEMan(Character character) => this.character = character;

    public bool HaveStatusEffect(int nameHash) => effects.Any(e => e.NameHash() == nameHash);

    /// <summary>Each frame every effect runs its time; those whose time is up are removed.</summary>
    public void Update(float dt)
    {
        foreach (var e in effects.ToList())
        {
            e.UpdateStatusEffect(dt);
            if (e.IsDone())
            {
                RemoveStatusEffect(e.NameHash());
            }
        }
    }

    /// <summary>The speed changed by every stats effect's modifier (-1 stops, 0.5 is half as fast again).</summary>
    public void ApplyStatusEffectSpeedMods(ref float speed)
    {
        float factor = 1f + effects.OfType<SE_Stats>().Sum(e => e.m_speedModifier);
        speed *= Mathf.Max(0f, factor);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short worldLevel = 0) =>
        ObjectDB.instance?.GetStatusEffect(nameHash) is StatusEffect se ? AddStatusEffect(se, resetTime, itemLevel, skillLevel, worldLevel) : null;

    /// <summary>A copy of the effect, set up on this creature (the one already there if it has it, its time restarted if asked).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short worldLevel = 0)
    {
        var had = effects.FirstOrDefault(e => e.NameHash() == statusEffect.NameHash());
        if (had != null)
        {
            if (resetTime)
            {
                had.ResetTime();
            }

            return had;
        }

        var copy = UnityEngine.Object.Instantiate(statusEffect);
        copy.name = statusEffect.name;
        copy.Setup(character);
        effects.Add(copy);
        return copy;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        var e = effects.FirstOrDefault(s => s.NameHash() == nameHash);
        if (e == null)
        {
            return false;
        }

        e.Stop();
        effects.Remove(e);
        return true;
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public string m_startMessage = "";
    public string m_stopMessage = "";
    public EffectList m_startEffects = new EffectList();
    public EffectList m_stopEffects = new EffectList();
    public Character m_character;
    protected float m_time;

    public int NameHash() => name.GetStableHashCode();
    public void ResetTime() => m_time = 0f;

    /// <summary>Its time runs on.</summary>
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;

    /// <summary>Up once its time to live (if it has one) is over.</summary>
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public virtual void Setup(Character character)
    {
        m_character = character;
        m_startEffects.Create(character.transform.position, character.transform.rotation, character.transform);
    }

    public virtual void Stop() => m_stopEffects.Create(m_character.transform.position, m_character.transform.rotation);
}

public class SE_Stats : StatusEffect
{
    public float m_speedModifier;
}

/// <summary>Poison: the damage it was given is taken from the character a part at a time, until none is left.</summary>
public class SE_Poison : StatusEffect
{
    public float m_damageInterval = 1f;
    public float m_damagePerHit = 1f;
    private float damageLeft, timer;

    /// <summary>More poison: more damage to take.</summary>
    public void AddDamage(float damage) => damageLeft += damage;

    /// <summary>Every interval a part of the damage left is taken from the character's health.</summary>
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        timer += dt;
        if (timer >= m_damageInterval && damageLeft > 0f)
        {
            timer = 0f;
            float hit = Mathf.Min(m_damagePerHit, damageLeft);
            damageLeft -= hit;
            m_character.SetHealth(m_character.GetHealth() - hit);
        }
    }

    public override bool IsDone() => damageLeft <= 0f;
}

public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        /// <summary>
        /// Armour lessens a hit: its damages but poison lose the armour's worth between them, each in proportion, yet at
        /// least a quarter of them stays.
        /// </summary>
        public void ApplyArmor(float ac)
        {
            float total = GetTotalDamage() - m_poison;
            if (ac <= 0f || total <= 0f)
            {
                return;
            }

            float f = Mathf.Max(total - ac, total / 4f) / total;
            m_damage *= f;
            m_blunt *= f;
            m_slash *= f;
            m_pierce *= f;
            m_chop *= f;
            m_pickaxe *= f;
            m_fire *= f;
            m_frost *= f;
            m_lightning *= f;
            m_spirit *= f;
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public bool m_dodgeable = true;
    public bool m_blockable = true;
    public bool m_ranged;
    public float m_staggerMultiplier = 1f;
    public short m_toolTier;
    public Skills.SkillType m_skill;
    public HitType m_hitType;
    private Character attacker;

    public Character GetAttacker() => attacker;
    public void SetAttacker(Character character) => attacker = character;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public HitData Clone() => (HitData)MemberwiseClone();
}

namespace SoftReferenceableAssets
{
    /// <summary>An asset loaded on demand (held here from the start).</summary>
    public struct SoftReference<T> where T : UnityEngine.Object
    {
        private int loads;
        public T Asset { get; set; }
        public string Name => Asset?.name ?? "";
        public void Load() => loads++;
        public void Release() => loads--;
    }
}
