/*
 * Drives one settlement inhabitant's body on whichever client owns it. The body reads its home and
 * entry from the network object's stored values, builds a TownWalker over the home's room plan and
 * schedule, and each frame ticks that walker and then steers or places the physics body after it.
 * Duties come from alarms, the fright RPC or the shadowlords' sway; OnDuty retargets the walker
 * before it ticks. Stored floor, pose and death day carry the body's state to every client. A
 * client that is not the owner drops its walker and only shows or hides the body by the death
 * flag.
 */
using System.Collections.Generic;
using System.Linq;
using Bretaheim.Data;
using Bretaheim.WorldGen.Core;
using HarmonyLib;
using UnityEngine;

namespace Bretaheim.WorldGen;

/// A settlement inhabitant: a real humanoid that walks the room plan and
/// holds its schedule.
public class TownNpc : MonoBehaviour, Hoverable, Interactable, ITalker
{
    /// A seated body is raised by how much smaller than full size it is,
    /// times this, so a child's head clears the seat.
    private const float ChildSeatLift = 1.6f;

    /// <summary>
    /// Flat distance under which a standing body stops driving toward the walker, unless the walker
    /// is still moving. It is also the lowest drive speed.
    /// </summary>
    private const float Near = 0.3f;
    /// <summary>
    /// How far the body may trail the walker before the drive speed rises above the walker's pace:
    /// speed = pace + (gap - Lead) * 1.5.
    /// </summary>
    private const float Lead = 0.6f;
    /// <summary>
    /// Beyond this gap, time counts as falling behind even while the body moves.
    /// </summary>
    private const float CatchUp = 4f;
    /// <summary>
    /// Seconds of falling behind before the body is snapped onto the walker and Teleports is
    /// counted.
    /// </summary>
    private const float StuckFor = 2f;
    private const float DoorReach = 2f;
    /// <summary>
    /// A door this body opened is closed only once the body is at least this far from it.
    /// </summary>
    private const float DoorBehind = 3f;

    private ZNetView nview;
    private Humanoid human;
    private Rigidbody body;
    /// <summary>
    /// The constraints the body started with, restored whenever Hold(false) frees it.
    /// </summary>
    private RigidbodyConstraints freeConstraints;
    private ZSyncAnimation zanim;
    /// <summary>
    /// Animator flags that Drive sets from the walker's pose each owner tick.
    /// </summary>
    private static readonly int AttachChair = ZSyncAnimation.GetHash("attach_chair");
    private static readonly int AttachBed = ZSyncAnimation.GetHash("attach_bed");
    private Settlements.Built home;
    private SettlementNpc npc;
    private TownWalker walker;
    /// <summary>
    /// ready is set once Init resolves the home and the entry. equipped is cleared when ownership
    /// is lost, so the next owner outfits the body again.
    /// </summary>
    private bool ready, talking, equipped;
    private string label = "";

    /// A scare arrives as an RPC; the owner sends the body into hiding for a while.
    private const string FrightRpc = "U5_Fright";
    private const float FrightFor = 45f;
    /// <summary>
    /// Time.time at which a fright ends; 0 means no fright is running.
    /// </summary>
    private float frightUntil;

    private Duty duty;

    /// <summary>
    /// Filled lazily by IsPrisoner and cached after the first read.
    /// </summary>
    private bool? prisoner;
    /// <summary>
    /// Only doors this body opened itself; Doors closes them once it is past them.
    /// </summary>
    private readonly List<Door> opened = new();
    private Trader trader, sellTrader;
    /// <summary>
    /// The unadjusted price of each trader item, index-aligned with trader.m_items, so Reprice can
    /// reapply the current intelligence adjustment.
    /// </summary>
    private List<int> basePrices;
    /// <summary>
    /// The floor the physics body was last placed on; when the walker's floor differs, Drive places
    /// the body instead of walking it.
    /// </summary>
    private int bodyFloor;
    /// <summary>
    /// Seconds spent falling behind the walker; reset whenever the body keeps up.
    /// </summary>
    private float behind;
    /// <summary>
    /// Both are cleared at the start of each owner tick and set by Steer, so Drive leaves the
    /// body's movement alone on a tick when a duty moved it directly.
    /// </summary>
    private bool facing, steering;
    /// <summary>
    /// Doors runs at most once every 0.25 s; this is the next time it may.
    /// </summary>
    private float doorsAt;
    /// <summary>
    /// One overlap buffer shared by all bodies; hits past 16 are not seen.
    /// </summary>
    private static readonly Collider[] nearby = new Collider[16];
    /// <summary>
    /// Layers that block the line of sight used by InSight.
    /// </summary>
    private static readonly int SightMask = LayerMask.GetMask("Default",
        "static_solid", "Default_small", "piece", "terrain");
    /// <summary>
    /// The shadowlords' current hold: 0 none, 1 hateful, 2 frightened.
    /// </summary>
    private int sway;
    /// <summary>
    /// hating holds while a swayed body pursues its target. cursed is set once it has struck, and
    /// keeps it hiding until the sway changes.
    /// </summary>
    private bool hating, cursed;

    private Character foe;
    private const float ThrowFrom = 5f;
    private const float ThrowTo = 20f;
    private const float ThrowEvery = 6f;
    /// <summary>
    /// Earliest Time.time for the next spear throw.
    /// </summary>
    private float throwAt;
    private TownBallista operating;
    private const float SameLevel = 1.8f;
    /// <summary>
    /// The edge cell a leaving body heads for; -1 until one is picked.
    /// </summary>
    private int leaveBy = -1;
    /// <summary>
    /// Cached on the first visibility change, inactive children included.
    /// </summary>
    private Renderer[] bodies;
    private Collider[] solids;
    private bool shown = true;

    /// <summary>
    /// Counts catch-up snaps across all bodies.
    /// </summary>
    public static int Teleports;

    public static int Hour() => Calendar.Hour;

    private void Awake()
    {
        // Components are looked up once; the rest of the class assumes they are all present.
        nview = GetComponent<ZNetView>();
        human = GetComponent<Humanoid>();
        body = GetComponent<Rigidbody>();
        freeConstraints = body.constraints;
        zanim = GetComponent<ZSyncAnimation>();
        TownsfolkPatches.Register(human, this);
        // The RPC is registered on every copy, so a fright sent to the owner is handled wherever
        // ownership sits.
        nview.Register(FrightRpc, RPC_Fright);
        // A body whose stored values already name a location initialises at once. Otherwise Init
        // must be called after those values are written.
        if (nview.GetZDO() != null && nview.GetZDO().GetInt("u5_npc_loc") != 0) Init();
    }

    public void Init()
    {
        var zdo = nview.GetZDO();
        // The ready flag makes Init run only once.
        if (zdo == null || ready) return;
        home = Settlements.Get(zdo.GetInt("u5_npc_loc"));
        int slot = zdo.GetInt("u5_npc_slot");
        // Slot 0 and slots of 32 or more are rejected. The slot indexes the location's entry list,
        // and slots under 32 keep the walker's id below unique.
        if (home == null || slot <= 0 || slot >= 32) return;
        home.Watch.Join(this);
        npc = Plugin.U5.NpcsOf(home.Location)[slot];
        // Bodies marked temporary take the plain "Guard" label instead of their entry's.
        label = zdo.GetBool("u5_npc_temp") ? "Guard" : Townsfolk.Label(Plugin.U5, home.Location, npc);
        if (human != null) human.m_name = label;
        // Registered under CreatureType, which reads the temporary flag from the stored values.
        UltimaCreatures.Register(human, CreatureType);
        ready = true;
    }

    /// <summary>
    /// Falls back to 0 when there is no home.
    /// </summary>
    public int Location => home?.Location.Number ?? 0;
    public Settlements.Built Home => home;
    public int Slot => npc?.Slot ?? 0;
    public float Gap { get; private set; }
    /// <summary>
    /// Null until Init has found the entry.
    /// </summary>
    public TlkScript Script => npc == null
        ? null
        : Plugin.U5.ScriptOf(home.Location, npc);
    /// <summary>
    /// Read from the stored pose, so every client sees the same answer. With no stored values this
    /// is false.
    /// </summary>
    private bool Asleep => nview.GetZDO()?.GetInt("u5_npc_pose") == (int)Pose.Lie;

    public bool IsAsleep => Asleep;

    /// A called reinforcement always counts as creature type 12.
    public int CreatureType => IsReinforcement
        ? 12
        : System.Math.Max(0, npc?.CreatureType ?? 4);

    /// Puts on what this body wears, once per ownership.
    private void Outfit()
    {
        // Done once per ownership, because Update clears equipped when the owner changes.
        if (equipped || human == null) return;
        equipped = true;
        // The look may come from another entry when this body was copied from it.
        var (location, source) = LookSource();
        var pack = human.GetInventory();
        foreach (var name in TownsfolkSpawner.Outfit(location, source))
        {
            // Names with no prefab are logged and skipped, so the rest of the outfit is still
            // equipped.
            if (ObjectDB.instance.GetItemPrefab(name) == null)
            {
                Plugin.Log.LogWarning("Townsfolk: no item " + name);
                continue;
            }
            var item = pack.AddItem(name, 1, 1, 0, 0L, "", false, false);
            if (item != null) human.EquipItem(item, false);
        }
        // Health is set from the creature type's stats after the gear is on.
        UltimaCreatures.SetHitPoints(human, UltimaCreatures.Stats(CreatureType));
    }

    /// Cries for the guards and sends every copy of this body into hiding.
    public void Frighten()
    {
        // The cry appears only on the calling client; the RPC carries the fright to the owner.
        Chat.instance?.SetNpcText(gameObject, Vector3.up * 2.1f, 20f, 5f, "", "Guards! Guards!", false);
        nview.InvokeRPC(FrightRpc);
    }

    private void RPC_Fright(long sender)
    {
        // Only the owner acts, and guards and the dead ignore a scare.
        if (!nview.IsOwner() || IsGuard || IsDead) return;
        Duty = Duty.Hide;
        // Live clears the hiding once this time has passed, unless the watch is alarmed.
        frightUntil = Time.time + FrightFor;
    }

    public Duty Duty
    {
        get => duty;
        set
        {
            // Setting the same duty again does nothing, so the walker's chase is not stopped
            // again.
            if (duty == value) return;
            duty = value;
            // Leaving for None, Fight or Arrest drops the walker's old chase target. Hide, Leave
            // and Operate keep it, because OnDuty sets their targets. Fall, Crew and Live write
            // the field directly and skip this.
            if (walker != null && (value == Duty.None || value == Duty.Fight || value == Duty.Arrest))
                walker.StopChase();
        }
    }

    /// <summary>
    /// True only on the owning client of an initialised body.
    /// </summary>
    public bool IsOwned => ready && nview.GetZDO() != null && nview.IsOwner();

    /// <summary>
    /// A guard by its entry, by creature type 12, or by being a reinforcement.
    /// </summary>
    public bool IsGuard => npc != null && (npc.IsGuard || npc.CreatureType == 12 || IsReinforcement);

    /// This body was spawned for an alarm and leaves once it has no duty.
    public bool IsReinforcement => nview.GetZDO()?.GetBool("u5_npc_temp") ?? false;

    /// <summary>
    /// The stored value is the day the body rises again, so any positive value means dead.
    /// </summary>
    public bool IsDead => (nview.GetZDO()?.GetInt("u5_npc_dead") ?? 0) > 0;

    /// <summary>
    /// The walker's floor while there is one, then the stored floor, and 0 with neither.
    /// </summary>
    public int Floor => walker?.Floor ?? nview.GetZDO()?.GetInt("u5_npc_z") ?? 0;
    public int Cell => walker?.Cell ?? 0;
    /// <summary>
    /// Worked out on the first read and cached.
    /// </summary>
    public bool IsPrisoner => prisoner ??= npc != null && home != null
        && TownsfolkSpawner.Prisoner(home.Location, npc);
    /// <summary>
    /// True only once the body has reached its hiding place.
    /// </summary>
    public bool Hidden => duty == Duty.Hide && walker != null && walker.Arrived;
    public float Health => human != null ? human.GetHealth() : 0f;
    public float MaxHealth => human != null ? human.GetMaxHealth() : 1f;

    /// Walks to a cell by the room plan. A prisoner goes only to cells its
    /// confinement allows.
    public void RunTo(int z, int cell)
    {
        // A prisoner's target cell must be marked in the plan's Cells for that floor. A floor
        // missing from Cells refuses the move.
        if (IsPrisoner && !(home.Plan.Cells.TryGetValue(z, out var cells) && cells[cell])) return;
        walker?.Chase(z, cell);
    }

    /// True once the walker stands at the given cell.
    public bool ArrivedAt(int cell) =>
        walker != null && walker.Arrived && walker.Cell == cell;

    /// Walks to where another inhabitant stands now.
    public void RunTo(TownNpc other)
    {
        // Both bodies need walkers. The chase goes to the other's floor and cell as they stand
        // now, and is not updated as the other moves.
        if (walker == null || other.walker == null) return;
        walker.Chase(other.Floor, other.Cell);
    }

    /// Back to full health.
    public void Heal()
    {
        if (human != null) human.SetHealth(human.GetMaxHealth());
    }

    /// Takes health off; a body brought to zero falls.
    public void Hurt(float damage)
    {
        if (human == null || IsDead) return;
        // Health is clamped at zero, and zero health calls Fall.
        human.SetHealth(Mathf.Max(0f, human.GetHealth() - damage));
        if (human.GetHealth() <= 0f) Fall();
    }

    /// Death: plays the death effects, and the body lies out until the next
    /// morning.
    public void Fall()
    {
        var zdo = nview.GetZDO();
        // A body that is already dead is not killed twice.
        if (zdo == null || IsDead) return;
        Plugin.Log.LogInfo(home.Location.Name + ": " + label + " has fallen");
        foreach (var effect in human.m_deathEffects.Create(transform.position,
                     transform.rotation, transform))
        {
            var ragdoll = effect.GetComponent<Ragdoll>();
            // Each ragdoll from the death effects is handed to the humanoid's own ragdoll handler
            // through Harmony's Traverse, as on its ordinary death.
            if (ragdoll != null) Traverse.Create(human).Method("OnRagdollCreated", ragdoll).GetValue();
        }
        // A reinforcement is simply removed; nothing is written for it.
        if (IsReinforcement)
        {
            ZNetScene.instance.Destroy(gameObject);
            return;
        }
        // Stores the next day as the day to rise. Falling on day 7 stores 8, and Live revives the
        // body on day 8 or later from hour 6. With no environment manager it stores 1.
        zdo.Set("u5_npc_dead", (EnvMan.instance?.GetDay() ?? 0) + 1);
        duty = Duty.None;
        // The crowd spot is freed so other walkers may use the cell.
        if (walker != null) home.Crowd.Leave(walker);
        walker = null;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Only the local player's plain press counts; sleeping or dead bodies do not answer.
        if (hold || !ready || user != Player.m_localPlayer || Asleep || IsDead) return false;
        var player = Player.m_localPlayer;
        // A frightened body only pleads; a hateful one hands off to Shadowlords.Begone with the
        // player's position.
        if (sway == 2)
        {
            player.Message(MessageHud.MessageType.Center, Shadowlords.DontHurtMe);
            return true;
        }
        if (sway == 1)
        {
            Shadowlords.Begone(gameObject, player.transform.position);
            return true;
        }
        var shop = npc.IsShopkeeper ? Plugin.U5.Shops.Of(home.Location, npc) : null;
        // A shop outside its keeper's hours answers with its closed message.
        if (shop != null && !Shops.IsOpen(npc, Hour()))
        {
            player.Message(MessageHud.MessageType.Center, Plugin.U5.Shops.Closed(shop));
            return true;
        }
        if (shop == null && Script == null)
        {
            player.Message(MessageHud.MessageType.Center, "No response.");
            return true;
        }
        // Taking ownership makes this client run Live, which holds the body still and turns it to
        // the player while talking is set.
        nview.ClaimOwnership();
        talking = true;
        if (shop != null) TalkPanel.OpenShop(this, shop);
        else TalkPanel.Open(this);
        return true;
    }

    /// A hidden trader that buys from the player in this body's name.
    public Trader SellTrader()
    {
        // Built once as a disabled child Trader and reused on later calls.
        if (sellTrader != null) return sellTrader;
        var holder = new GameObject("u5_shop_sell");
        holder.transform.SetParent(transform, false);
        sellTrader = holder.AddComponent<Trader>();
        sellTrader.enabled = false;
        sellTrader.m_name = label;
        return sellTrader;
    }

    private void Reprice()
    {
        // Prices are rewritten only when the base list still lines up with the items one to one.
        if (trader?.m_items == null || basePrices == null || basePrices.Count != trader.m_items.Count) return;
        for (int i = 0; i < basePrices.Count; i++)
            trader.m_items[i].m_price = Shops.AdjustForIntelligence(basePrices[i], TalkPanel.Intelligence);
    }

    /// The shop's stock as a hidden trader, built once and repriced on reuse.
    public Trader ShopTrader()
    {
        // A built trader is reused and only repriced, so its stock is not rebuilt.
        if (trader != null)
        {
            Reprice();
            return trader;
        }
        var shop = npc != null && npc.IsShopkeeper ? Plugin.U5.Shops.Of(home.Location, npc) : null;
        if (shop == null) return null;
        var items = new List<Trader.TradeItem>();
        foreach (var ware in Plugin.U5.Shops.Stock(shop))
        {
            // Wares with no item mapping or no prefab are skipped.
            var mapped = ShopTrading.Items.Of(ware.Item);
            var prefab = mapped.HasValue
                ? ObjectDB.instance?.GetItemPrefab(mapped.Value.Item1)?.GetComponent<ItemDrop>()
                : null;
            if (prefab == null) continue;
            items.Add(new Trader.TradeItem
            {
                m_prefab = prefab,
                m_stack = ware.Quantity,
                m_price = Shops.AdjustForIntelligence(ware.Price, TalkPanel.Intelligence),
                m_name = ware.Name,
                m_tooltip = "",
                m_requiredGlobalKey = "",
                m_buyKey = "",
                m_incrementKey = "",
                m_buyPlayerEffects = new EffectList(),
            });
        }
        // An empty stock returns null without building anything, so the next call tries again.
        if (items.Count == 0) return null;
        // A second pass over the stock records base prices for the same wares in the same order.
        // For stock A (mapped), B (unmapped), C (mapped), items is [A, C] and basePrices is [price
        // A, price C]. This needs Stock to return the same order both times.
        basePrices = items.Select(_ => 0).ToList();
        int at = 0;
        foreach (var ware in Plugin.U5.Shops.Stock(shop))
        {
            var mapped = ShopTrading.Items.Of(ware.Item);
            if (!mapped.HasValue) continue;
            if (ObjectDB.instance?.GetItemPrefab(mapped.Value.Item1)?.GetComponent<ItemDrop>() != null)
                basePrices[at++] = ware.Price;
        }
        var holder = new GameObject("u5_shop");
        holder.transform.SetParent(transform, false);
        trader = holder.AddComponent<Trader>();
        trader.enabled = false;
        trader.m_name = shop.Keeper;
        trader.m_items = items;
        // The Visit component ties the trading session to this shop.
        holder.AddComponent<ShopTrading.Visit>().Shop = shop;
        return trader;
    }

    public void EndTalk() => talking = false;

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private void Update()
    {
        if (!ready || nview.GetZDO() == null) return;
        // Talking ends once the panel is with another body and neither hidden trader is trading.
        if (talking && TalkPanel.With != this
            && !ShopTrading.IsTrading(trader) && !ShopTrading.IsTrading(sellTrader))
            talking = false;
        if (nview.IsOwner())
        {
            // Only the owner runs the schedule and moves the body.
            Live(Time.deltaTime);
        }
        else if (walker != null)
        {
            // On losing ownership the crowd spot and walker are released and equipped is cleared,
            // so this client rebuilds both if it owns the body again.
            home.Crowd.Leave(walker);
            walker = null;
            equipped = false;
        }
        // Live may despawn the body, which leaves no stored values to read.
        if (nview.GetZDO() == null) return;
        // Every client hides a dead body's renderers and colliders.
        ShowBody(!IsDead);
    }

    /// The owner's tick: schedule, duties and the body that follows the walker.
    private void Live(float dt)
    {
        var zdo = nview.GetZDO();
        Outfit();
        if (walker == null)
        {
            var off = transform.position - home.Origin;
            // The walker starts at the body's position relative to the settlement origin, on the
            // stored floor. Its id is location number * 32 + slot, so location 3, slot 5 gives
            // 101.
            walker = new TownWalker(home.Plan, npc.Schedule, zdo.GetInt("u5_npc_z"), off.x, off.z,
                home.Location.Number * 32 + npc.Slot, home.Crowd);
            if (IsPrisoner)
                walker.Confine = (z, c) => home.Plan.Cells.TryGetValue(z, out var cells) && cells[c];
            bodyFloor = walker.Floor;
        }
        home.Watch.Tick();
        if (IsDead)
        {
            Still();
            var env = EnvMan.instance;
            // A dead body rises on or after its stored day, once the hour is 6 or later. Its
            // walker is dropped, so it is rebuilt from where the body lies.
            if (env != null && env.GetDay() >= zdo.GetInt("u5_npc_dead") && Hour() >= 6)
            {
                zdo.Set("u5_npc_dead", 0);
                Heal();
                if (walker != null) home.Crowd.Leave(walker);
                walker = null;
            }
            return;
        }
        // A reinforcement with nothing to do leaves. This writes the field directly, so the setter
        // does not run.
        if (IsReinforcement && duty == Duty.None) duty = Duty.Leave;
        if (talking)
        {
            human.SetMoveDir(Vector3.zero);
            var player = Player.m_localPlayer;
            // A talking body stands still and turns to face the player, but only while standing.
            if (walker.Pose == Pose.Stand && player != null)
            {
                var look = player.transform.position - transform.position;
                look.y = 0f;
                if (look.sqrMagnitude > 0.01f) human.SetLookDir(look.normalized);
            }
            return;
        }
        // The floor before the tick, so a change can be written out.
        int floor = walker.Floor;
        facing = false;
        steering = false;
        // A fright ends on time, but a body keeps hiding while the watch is alarmed.
        if (frightUntil > 0f && Time.time > frightUntil)
        {
            frightUntil = 0f;
            if (duty == Duty.Hide && !home.Watch.Alarmed) Duty = Duty.None;
        }
        // Sway runs before OnDuty, so a new hold changes the duty on the same tick.
        Sway();
        if (duty != Duty.None) OnDuty();
        // OnDuty may have despawned the body.
        if (nview.GetZDO() == null) return;
        walker.Tick(dt, Hour());
        // Floor and pose are written only when they change, so other clients see sleep and the
        // right floor.
        if (walker.Floor != floor) zdo.Set("u5_npc_z", walker.Floor);
        if (zdo.GetInt("u5_npc_pose") != (int)walker.Pose) zdo.Set("u5_npc_pose", (int)walker.Pose);
        Drive(dt);
    }

    /// Moves the body after the walker: held in place while sitting or lying,
    /// otherwise steered toward the walker and placed there when it falls behind.
    private void Drive(float dt)
    {
        zanim.SetBool(AttachChair, walker.Pose == Pose.Sit);
        zanim.SetBool(AttachBed, walker.Pose == Pose.Lie);
        if (walker.Pose != Pose.Stand)
        {
            // A seated body is lifted by how far it is below full scale. A scale of 0.7 lifts it
            // (1 - 0.7) * 1.6 = 0.48.
            float lift = walker.Pose == Pose.Sit ? (1f - transform.localScale.y) * ChildSeatLift : 0f;
            // Sitting and lying bodies are frozen and set exactly on the rest point.
            Hold(true);
            Place(home.Origin + new Vector3(walker.RestX, walker.RestY + lift, walker.RestZ),
                Quaternion.Euler(0f, walker.RestYaw, 0f));
            human.SetMoveDir(Vector3.zero);
            return;
        }
        Hold(false);
        // A duty moved the body directly this tick, so following the walker and the catch-up timer
        // are skipped.
        if (steering)
        {
            behind = 0f;
            return;
        }
        var target = home.Origin + new Vector3(walker.X, walker.Y, walker.Z);
        // A floor change, or a height gap of more than 2.5, places the body instead of walking it
        // between levels.
        if (walker.Floor != bodyFloor || Mathf.Abs(target.y - transform.position.y) > 2.5f)
        {
            bodyFloor = walker.Floor;
            Place(target, transform.rotation);
        }
        var to = target - transform.position;
        to.y = 0f;
        float dist = to.magnitude;
        Gap = dist;
        // Time builds up while the gap is beyond CatchUp, or beyond 1 while the body is nearly
        // still. Otherwise the timer resets.
        behind = dist > CatchUp || (dist > 1f && body.linearVelocity.magnitude < 0.2f) ? behind + dt : 0f;
        if (behind > StuckFor)
        {
            behind = 0f;
            Teleports++;
            Place(target, transform.rotation);
            dist = 0f;
        }
        // The body moves when the gap is past Near, or when the walker moves and the gap is past
        // 0.05.
        if (dist > Near || walker.Moving && dist > 0.05f)
        {
            var dir = to / dist;
            // With pace 1.5: a gap of 2 gives 1.5 + 1.4 * 1.5 = 3.6, clamped to 3.5. A gap of 0.4
            // gives 1.2.
            float speed = Mathf.Clamp(walker.Pace + (dist - Lead) * 1.5f, Near, walker.Pace + 2f);
            human.m_walkSpeed = human.m_runSpeed = speed;
            // Paces above 2.1 run, so the gait matches the walker.
            bool run = walker.Pace > 2.1f;
            human.SetMoveDir(dir);
            human.SetWalk(!run);
            human.SetRun(run);
            if (!facing) human.SetLookDir(dir);
            Doors(dir);
            return;
        }
        human.SetMoveDir(Vector3.zero);
        // An idle body faces the walker's heading unless a duty already aimed it.
        if (!facing) human.SetLookDir(new Vector3(walker.HeadingX, 0f, walker.HeadingZ));
        Doors(Vector3.zero);
    }

    private void Still()
    {
        human.SetMoveDir(Vector3.zero);
        Hold(true);
    }

    private void Hold(bool held)
    {
        var constraints = held ? RigidbodyConstraints.FreezeAll : freeConstraints;
        // Returns early when nothing changes, so velocity is zeroed only on a change.
        if (body.constraints == constraints) return;
        body.constraints = constraints;
        body.linearVelocity = Vector3.zero;
    }

    private void Place(Vector3 at, Quaternion rot)
    {
        // Both the transform and the rigidbody are set, so physics does not pull the body back to
        // where it was.
        transform.SetPositionAndRotation(at, rot);
        body.position = at;
        body.rotation = rot;
        body.linearVelocity = Vector3.zero;
    }

    /// Closes doors this body opened once it is past them, and opens closed
    /// doors ahead. A prisoner leaves locked doors alone.
    private void Doors(Vector3 dir)
    {
        if (Time.time < doorsAt) return;
        doorsAt = Time.time + 0.25f;
        // Runs backward so RemoveAt does not skip entries.
        for (int i = opened.Count - 1; i >= 0; i--)
        {
            var door = opened[i];
            // Destroyed doors are dropped from the list.
            if (door == null)
            {
                opened.RemoveAt(i);
                continue;
            }
            if (Vector3.Distance(door.transform.position, transform.position) < DoorBehind) continue;
            // Closes the door only if it is still open, then forgets it either way.
            if (DoorOpen(door)) door.Interact(human, false, false);
            opened.RemoveAt(i);
        }
        // A body that is not moving only closes doors and opens none.
        if (dir == Vector3.zero) return;
        // Searches a 1.2 radius sphere one unit ahead of the body.
        int count = Physics.OverlapSphereNonAlloc(transform.position + dir, 1.2f, nearby,
            LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid"));
        for (int i = 0; i < count; i++)
        {
            var door = nearby[i] != null ? nearby[i].GetComponentInParent<Door>() : null;
            // Doors this body did not open are never added, so it never closes them.
            if (door == null || opened.Contains(door) || DoorOpen(door)) continue;
            // A prisoner skips any door with a non-empty stored lock.
            if (IsPrisoner
                && (door.GetComponent<ZNetView>()?.GetZDO()?.GetString("u5_lock")?.Length ?? 0) > 0)
                continue;
            // Only doors ahead of the heading are opened.
            if (Vector3.Dot(door.transform.position - transform.position, dir) <= 0f) continue;
            door.Interact(human, false, false);
            opened.Add(door);
        }
    }

    private static bool DoorOpen(Door door)
    {
        var view = door.GetComponent<ZNetView>();
        // Checks only for a missing reference. A door with no view counts as open, so it is never
        // toggled.
        if ((object)view == null) return true;
        // Any non-zero state, or missing stored values, counts as open.
        return view.GetZDO()?.GetInt(ZDOVars.s_state) != 0;
    }

    public int Swayed => sway;

    /// Follows the shadowlords' hold on this body: a frightened one hides,
    /// a hateful one goes after its target.
    private void Sway()
    {
        // Guards, prisoners, reinforcements and bodies with no entry are never swayed.
        int now = IsGuard || IsPrisoner || IsReinforcement || npc == null
            ? 0
            : Shadowlords.Sway(Location, Slot, npc.Schedule.Times);
        if (now != sway)
        {
            // When the hold changes, any hiding or hate duty is dropped unless the watch is
            // alarmed.
            if (sway != 0 && (duty == Duty.Hide || hating) && !home.Watch.Alarmed)
                Duty = Duty.None;
            sway = now;
            hating = cursed = false;
        }
        // Nothing more happens with no hold, during an alarm, or while a duty is running that hate
        // did not start.
        if (sway == 0 || home.Watch.Alarmed || duty != Duty.None && duty != Duty.Hide && !hating) return;
        // A frightened body, or one that has already struck, hides.
        if (sway == 2 || cursed)
        {
            Duty = Duty.Hide;
            return;
        }
        // A hateful body turns to fighting only once it has a target.
        if (!hating && Shadowlords.HateTarget(this) != null)
        {
            hating = true;
            Duty = Duty.Fight;
        }
    }

    private void Hate()
    {
        var target = Shadowlords.HateTarget(this);
        if (target == null)
        {
            hating = false;
            Duty = Duty.None;
            return;
        }
        var toward = target.transform.position - transform.position;
        // Targets within 1.8 vertically count as on the same level.
        bool sameLevel = Mathf.Abs(toward.y) < SameLevel;
        toward.y = 0f;
        // Within 2.2 on the same level, the body strikes through Shadowlords.Begone, then turns
        // cursed and hides.
        if (sameLevel && toward.magnitude < 2.2f)
        {
            Steer(Vector3.zero);
            human.SetLookDir(toward.normalized);
            Shadowlords.Begone(gameObject, target.transform.position);
            hating = false;
            cursed = true;
            Duty = Duty.Hide;
            return;
        }
        // A visible target on the same level within 6 is approached directly; anything else is
        // left to the walker.
        if (sameLevel && toward.magnitude < 6f && InSight(target))
        {
            Steer(toward.normalized);
            human.SetLookDir(toward.normalized);
            return;
        }
        var real = target.transform.position - home.Origin;
        walker.Chase(FloorOf(target.transform.position), home.Plan.CellAt(real.x, real.z));
    }

    private void OnDuty()
    {
        switch (duty)
        {
            case Duty.Hide:
                // A hiding body sets its chase home once and keeps it, rather than resetting it
                // every tick.
                if (!walker.Chasing)
                {
                    var (z, cell) = TownAlarm.Home(home.Plan, npc.Schedule);
                    walker.Chase(z, cell);
                }
                return;
            case Duty.Fight:
                Guard();
                return;
            case Duty.Arrest:
                Arrest();
                return;
            case Duty.Operate:
                // A destroyed ballista despawns its crew.
                if (operating == null)
                {
                    ZNetScene.instance.Destroy(gameObject);
                    return;
                }
                Steer(Vector3.zero);
                human.SetLookDir(operating.transform.forward);
                return;
            case Duty.Leave:
                // The edge cell is picked once, near where the body stands when it starts to
                // leave.
                if (leaveBy < 0)
                {
                    var off = transform.position - home.Origin;
                    leaveBy = TownAlarm.EdgeNear(home.Plan, off.x, off.z);
                }
                // A body despawns when no edge cell is found or once it reaches one.
                if (leaveBy < 0 || ArrivedAt(leaveBy))
                {
                    ZNetScene.instance.Destroy(gameObject);
                    return;
                }
                walker.Chase(0, leaveBy);
                return;
        }
    }

    /// A guard's standing order: close on the watch's target and strike it,
    /// or throw from range when the held weapon allows.
    private void Guard()
    {
        // A swayed body goes after its own target instead.
        if (hating) { Hate(); return; }

        // The watch picks a target near this body; with none the walker halts.
        foe = home.Watch.Target(transform.position);
        if (foe == null) { walker.Halt(); return; }
        Rearm();

        var toward = foe.transform.position - transform.position;
        bool sameLevel = Mathf.Abs(toward.y) < SameLevel;
        toward.y = 0f;
        var held = human.GetCurrentWeapon()?.m_shared;
        // Reach is the larger of the weapon's AI range and attack range, 2 and 1.5 when none is
        // held, plus both bodies' radii.
        float reach = Mathf.Max(held?.m_aiAttackRange ?? 2f,
            held?.m_attack.m_attackRange ?? 1.5f)
            + human.GetRadius() + foe.GetRadius();
        bool seen = InSight(foe);

        // A foe on another level is never within striking reach.
        if (!sameLevel) toward = toward.normalized * Mathf.Max(toward.magnitude, reach + 1f);
        // A throw needs a seen foe between 5 and 20 away, the cooldown spent, and a throwable
        // spear.
        bool throwable = toward.magnitude >= ThrowFrom && toward.magnitude <= ThrowTo
            && Time.time >= throwAt && CanThrow();
        if (seen && throwable)
        {
            // Stand still and throw, then wait before the next throw.
            throwAt = Time.time + ThrowEvery;
            Steer(Vector3.zero);
            human.SetLookDir((foe.GetCenterPoint() - human.GetEyePoint()).normalized);
            human.StartAttack(foe, true);
        }
        else if (toward.magnitude > reach)
        {
            // A close, visible foe on the same level is run at directly; otherwise the walker
            // chases the foe's floor and cell.
            if (toward.magnitude < 6f && seen && sameLevel)
            {
                Steer(toward.normalized);
                human.SetLookDir(toward.normalized);
            }
            else
            {
                var real = foe.transform.position - home.Origin;
                walker.Chase(FloorOf(foe.transform.position), home.Plan.CellAt(real.x, real.z));
            }
        }
        else
        {
            Steer(Vector3.zero);
            human.SetLookDir(toward.normalized);
            human.StartAttack(foe, false);
        }
    }

    /// Moves the body directly, holding the walker where the body stands.
    private void Steer(Vector3 move)
    {
        steering = true;
        facing = true;
        var off = transform.position - home.Origin;
        // The walker's target is reset to its own cell and its position moved to the body's, so it
        // resumes from here when steering ends.
        walker.Chase(walker.Floor, walker.Cell);
        walker.Follow(off.x, off.z);
        // Direct steering uses fixed speeds and runs whenever it moves.
        human.m_walkSpeed = 2f;
        human.m_runSpeed = 4.5f;
        human.SetMoveDir(move);
        human.SetWalk(false);
        human.SetRun(move != Vector3.zero);
        Doors(move);
    }

    /// Takes over a ballista, off its schedule.
    public void Crew(TownBallista ballista)
    {
        operating = ballista;
        duty = Duty.Operate;
    }

    private void Arrest()
    {
        // This foe shadows the field and is taken from the watch's wanted list.
        var foe = home.Watch.WantedNear(transform.position);
        if (foe == null) { walker.Halt(); return; }
        var toward = foe.transform.position - transform.position;
        bool sameLevel = Mathf.Abs(toward.y) < SameLevel;
        toward.y = 0f;
        // An arrest closes to 1.75 on the same level, then stands and faces the wanted one.
        if (toward.magnitude > 1.75f || !sameLevel)
        {
            if (toward.magnitude < 6f && InSight(foe) && sameLevel)
            {
                Steer(toward.normalized);
                human.SetLookDir(toward.normalized);
            }
            else
            {
                var real = foe.transform.position - home.Origin;
                walker.Chase(FloorOf(foe.transform.position), home.Plan.CellAt(real.x, real.z));
            }
        }
        else { Steer(Vector3.zero); human.SetLookDir(toward.normalized); }
    }

    /// What floor of the room plan is under a world point.
    private int FloorOf(Vector3 world)
    {
        // The point's height above the settlement origin.
        float mine = world.y - home.Origin.y;
        int best = 0;
        float bestY = float.MinValue;
        // A point a little above a level's line still counts as on it.
        foreach (var f in home.Plan.Walk.Keys)
        {
            float y = home.Plan.LevelY(f);
            // Takes the highest level at or below the point plus 0.6. With levels at 0 and 3, a
            // point at 2.5 is on 3 and a point at 2.3 is on 0. Below every level it gives 0.
            if (y <= mine + 0.6f && y > bestY) { best = f; bestY = y; }
        }
        return best;
    }

    /// A held spear with a secondary attack can be thrown.
    private bool CanThrow()
    {
        var weapon = human.GetCurrentWeapon();
        return weapon != null && weapon.m_shared.m_skillType == Skills.SkillType.Spears
            && weapon.HaveSecondaryAttack();
    }

    /// Clear line from the eye to the other's centre.
    private bool InSight(Character c) =>
        !Physics.Linecast(human.GetEyePoint(), c.GetCenterPoint(), SightMask);

    /// An unarmed guard takes a weapon from its pack, or from its outfit when
    /// the pack holds none.
    private void Rearm()
    {
        // A body that holds a real weapon keeps it.
        if (human.GetCurrentWeapon() != null
            && human.GetCurrentWeapon() != human.m_unarmedWeapon?.m_itemData) return;
        // Nothing changes mid-swing, and a new weapon is tried at most every 0.5 s.
        if (human.InAttack() || Time.time < rearmAt) return;
        rearmAt = Time.time + 0.5f;
        var pack = human.GetInventory();
        // The first weapon in the pack comes first.
        var item = pack.GetAllItems().FirstOrDefault(i => i.IsWeapon());
        if (item == null)
        {
            var source = LookSource();
            // Otherwise the first weapon in the outfit list is added to the pack.
            foreach (var name in TownsfolkSpawner.Outfit(source.Item1, source.Item2))
            {
                var prefab = ObjectDB.instance.GetItemPrefab(name)?.GetComponent<ItemDrop>();
                if (prefab == null || !prefab.m_itemData.IsWeapon()) continue;
                item = pack.AddItem(name, 1, 1, 0, 0L, "", false, false);
                break;
            }
        }
        if (item != null) human.EquipItem(item, false);
    }

    private float rearmAt;

    /// Where this body's look comes from: its own entry, or the one it was
    /// copied from.
    private (Data.Location, SettlementNpc) LookSource()
    {
        var zdo = nview.GetZDO();
        // A positive u5_npc_from marks a copy; u5_npc_from_slot picks its entry in that location's
        // list.
        int from = zdo.GetInt("u5_npc_from");
        if (from <= 0) return (home.Location, npc);
        var loc = Plugin.U5.Location(from);
        return (loc, Plugin.U5.NpcsOf(loc)[zdo.GetInt("u5_npc_from_slot")]);
    }

    private void ShowBody(bool show)
    {
        // Acts only on a change, and the body starts shown.
        if (show == shown) return;
        shown = show;
        bodies ??= GetComponentsInChildren<Renderer>(true);
        solids ??= GetComponentsInChildren<Collider>(true);
        foreach (var r in bodies)
            if (r != null) r.enabled = show;
        foreach (var c in solids)
            if (c != null) c.enabled = show;
    }

    private void OnDestroy()
    {
        TownsfolkPatches.Unregister(human);
        UltimaCreatures.Unregister(human);
        // Frees the walker's crowd spot and leaves the home's watch, so neither keeps a destroyed
        // body.
        if (walker != null) home?.Crowd.Leave(walker);
        home?.Watch.Part(this);
    }

    public float Pace => walker?.Pace ?? 0f;
    /// <summary>
    /// True only for ordinary scheduled walking: standing, moving, with no duty or talk, and alive.
    /// </summary>
    public bool Walking =>
        walker != null && walker.Moving && walker.Pose == Pose.Stand && duty == Duty.None
        && !talking && !IsDead;

    /// <summary>
    /// A sleeping body shows no talk prompt.
    /// </summary>
    public string GetHoverText() => Asleep
        ? label + " (asleep)"
        : Localization.instance.Localize(label + "\n[<color=yellow><b>$KEY_Use</b></color>] Talk");

    public string GetHoverName() => label;

    public float GetHoverOffset() => 0f;
}
