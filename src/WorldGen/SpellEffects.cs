/*
 * Turns spell, scroll and potion numbers into effects in the game world. Cast sends each spell
 * number to a handler that finds its targets (creatures near a point, the party, the aimed
 * creature, or the surface under the gaze). The handler deals damage, gives statuses, spawns
 * creatures or changes networked state, and returns Silent, Failed or Succeeded. ReadScroll and
 * Drink wrap Cast and ApplyHere with place checks and messages. Messages build up in one static
 * list through Say until TakeWords drains it. A party effect on another player goes by routed RPC
 * to the peer that owns that player, so RegisterRpc must run first; a timed wind ends only when
 * Tick keeps being called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using BrMagic = Bretaheim.Data.Magic;
using BrUltima = Bretaheim.Data.Ultima;
using BrPotion = Bretaheim.Data.Potion;

namespace Bretaheim.WorldGen
{
    /// <summary>What each spell, scroll and potion does in the world.</summary>
    public static class SpellEffects
    {
        /// <summary>
        /// Kinds of effect ApplyHere can run. The value crosses the RPC as an int and is cast back,
        /// so each side reads a kind by its position in this list.
        /// </summary>
        public enum On { Heal, FullHeal, Cure, Awaken, Sleep, Poison, Status, Wind }
        /// <summary>
        /// Cast's three results: Silent means the handler already queued its own words, Failed
        /// means nothing took, Succeeded means the caller announces success.
        /// </summary>
        public const int Silent = -1;   // cast, but already said what happened
        public const int Failed = 0;
        public const int Succeeded = 1; // caller announces SpellSucceed

        /// <summary>How far a party spell reaches.</summary>
        public const float PartyRange = 32f;

        /// <summary>How near an enemy has to be for the place to count as a fight.</summary>
        public const float CombatRange = 25f;

        /// <summary>How far a missile spell aims.</summary>
        public const float AimRange = 40f;
        /// <summary>
        /// The wind cone reaches this far; with a 30 degree half angle, the whole cone is 60
        /// degrees wide.
        /// </summary>
        public const float WindRange = 24f;
        public const float WindHalfAngle = 30f;

        /// <summary>Radius of a field spell's area.</summary>
        public const float FieldRadius = 2.5f;

        /// <summary>Reach of a touch spell; also the scale between Ultima and Valheim damage.</summary>
        public const float TouchRange = 10f;

        /// <summary>
        /// Indices into the Ovl string table, read through S and queued through Say.
        /// </summary>
        public const int SPoof = 17818;
        public const int SCharmed = 17862;
        public const int SMagicAbsorbed = 17906;
        public const int SNone = 17937;
        public const int SNoEffect = 17944;
        public const int SAbsorbed = 17956;
        public const int SNotHere = 17967;
        public const int SNoneMixed = 17978;
        public const int SMpTooLow = 17991;
        public const int SSuccess = 18006;
        public const int SFailed = 18016;
        public const int SScroll = 18026;
        public const int SLight = 18035;
        public const int SWind = 18043;
        public const int SProtection = 18057;
        public const int SNegateMagic = 18070;
        public const int SView = 18085;
        public const int SSummonDaemon = 18103;
        public const int SResurrection = 18130;
        public const int SNegateTime = 18168;
        public const int SPotion = 18182;
        public const int SHealed = 18190;
        public const int SCured = 18199;
        public const int SPoisoned = 18214;
        public const int SSlept = 18225;
        public const int SPotionPoof = 18233;
        public const int SInvisible = 18240;
        public const int SNoNoticeable = 18252;
        public const int SOops = 38194;
        public const int SNotDead = 38204;
        public const int SDisarmed = 17825;
        public const int SChestOpened = 17836;

        /// <summary>
        /// Hooks filled in from outside. When InDungeon is null, no place counts as a dungeon. When
        /// DungeonLadder or GateTravel is null, the spells that use them say SNotHere instead.
        /// </summary>
        public static Func<Vector3, bool> InDungeon;
        public static Func<Player, int, bool> DungeonLadder;
        public static Func<Player, int, bool> GateTravel;
        /// <summary>
        /// One generator shared by every roll in this class.
        /// </summary>
        private static readonly System.Random random = new System.Random();
        /// <summary>
        /// Messages queued by Say; they stay here until TakeWords returns and clears them.
        /// </summary>
        private static readonly List<string> said = new List<string>();

        private static Bretaheim.Data.DataOvl Ovl => Plugin.U5.Ovl;

        /// <summary>
        /// Fetches a string by index and flattens it to one line, with newlines turned into spaces
        /// and the ends trimmed.
        /// </summary>
        private static string S(int dg) => Ovl.CStr(dg).Replace("\n", " ").Trim();

        /// <summary>
        /// One turn lasts eight seconds, so FightTurns (10) gives 80 seconds.
        /// </summary>
        private static float Turns(int n) => n*8f;

        /// <summary>
        /// Falls back to an 1800 second day when there is no EnvMan.
        /// </summary>
        private static float DayLength => EnvMan.instance!=null ? EnvMan.instance.m_dayLengthSec : 1800f;

        /// <summary>
        /// Joins the non-empty queued messages with newlines and clears the queue. Each message
        /// therefore comes out once, however many times this is called.
        /// </summary>
        public static string TakeWords()
        {
            var words = string.Join("\n", said.Where(w => w.Length > 0));
            said.Clear();
            return words;
        }

        private static void Say(string s) => said.Add(s);
        private static void Say(int dg) => said.Add(S(dg));

        /// <summary>Number of the settlement the point lies in, or 0 outside any of them.</summary>
        public static int LocationAt(Vector3 at)
        {
            // Uses square bounds on x and z only; height is ignored. Example: origin (100, 0,
            // 100), Half 50, point (140, 5, 60) gives max(40, 40) = 40, which is below 50, so the
            // point is inside. The first settlement that matches wins.
            foreach (var built in Settlements.All)
            {
                if (Mathf.Max(Mathf.Abs(at.x - built.Origin.x), Mathf.Abs(at.z - built.Origin.z))
                    < built.Site.Half)
                    return built.Location.Number;
            }
            return 0;
        }

        /// <summary>
        /// The checks run in this order, so an enemy nearby makes the place Combat even inside a
        /// dungeon or a town.
        /// </summary>
        public static Bretaheim.Data.SpellPlace PlaceOf(Player me)
        {
            var at = me.transform.position;
            if (Enemies(at, CombatRange).Any()) return Bretaheim.Data.SpellPlace.Combat;
            if (InDungeon!=null && InDungeon(at)) return Bretaheim.Data.SpellPlace.Dungeon;
            return LocationAt(at)==0 ? Bretaheim.Data.SpellPlace.Overworld : Bretaheim.Data.SpellPlace.Town;
        }

        // ---------------------------------------------------------------- who

        public static IEnumerable<Character> Creatures(Vector3 at, float range)
        {
            // Counts only living non-player characters that have an UltimaCreatures entry, are not
            // town NPCs, and lie within range in 3D distance, inclusive.
            return Character.GetAllCharacters().Where(c => c!=null && !(c is Player)
                && !c.IsDead() && UltimaCreatures.Of(c)!=null
                && c.GetComponent<TownNpc>()==null            // villagers are friends
                && Vector3.Distance(c.transform.position, at)<=range);
        }
        public static IEnumerable<Character> Enemies(Vector3 at, float range)
        {
            // Tamed creatures are dropped; summoned or charmed allies are left out only if they
            // report as tamed.
            return Creatures(at, range).Where(c => !c.IsTamed());
        }

        /// <summary>
        /// Other players within PartyRange, with the caster added if the game's query left them
        /// out.
        /// </summary>
        public static List<Player> Party(Player me)
        {
            var party = new List<Player>();
            Player.GetPlayersInRange(me.transform.position, PartyRange, party);
            if (!party.Contains(me)) party.Add(me);
            return party;
        }

        /// <summary>Where the gaze is: the game camera, else the character's eye, else its body.</summary>
        private static Transform View(Player me)
        {
            if (GameCamera.instance!=null) return GameCamera.instance.transform;
            return me.m_eye!=null ? me.m_eye : me.transform;
        }

        /// <summary>Horizontal facing, for anything projected over the ground rather than shot.</summary>
        private static Vector3 Facing(Player me)
        {
            // When the gaze points almost straight up or down, the flattened vector is near zero.
            // The body's forward is used instead, so the result is never a zero vector.
            var flat = Vector3.ProjectOnPlane(View(me).forward, Vector3.up);
            return flat.sqrMagnitude>0.01f ? flat.normalized : me.transform.forward;
        }

        /// <summary>The creature closest to the middle of the view, within eight degrees and not
        /// behind a wall or the ground.</summary>
        public static Character Aimed(Player me, float range, bool enemiesOnly = false)
        {
            // Angles are measured from the camera, but the pool is gathered around the player's
            // body.
            var view = View(me);
            Character best = null;
            // The threshold starts at eight degrees and drops to each better candidate's angle, so
            // the creature nearest the centre wins. A tie keeps the earlier one, because the test
            // is strict.
            float angle = 8f;
            var pool = enemiesOnly ? Enemies(me.transform.position, range)
                                   : Creatures(me.transform.position, range);
            foreach (var c in pool)
            {
                var direction = c.GetCenterPoint() - view.position;
                float off = Vector3.Angle(view.forward, direction);
                // A ray hit on terrain, static or build layers that is not part of this creature
                // means something solid stands in between.
                if (off>=angle) continue;
                // Not through a wall or the ground.
                if (Physics.Raycast(view.position, direction.normalized, out var hit, direction.magnitude,
                                    LayerMask.GetMask("terrain", "static_solid", "piece"))
                    && hit.collider.GetComponentInParent<Character>()!=c) continue;
                best = c; angle = off;
            }
            return best;
        }

        /// <summary>Where along the aim things are set down: the wall or floor in front, short if
        /// nothing is in the way. A field needs a place, and the place is where the player looked.</summary>
        private static Vector3 AimPoint(Player me, float range)
        {
            // The ray reaches range + TouchRange past the camera, because the camera may sit
            // behind the player. A hit is then accepted only if it lies within range of the
            // player's body.
            var view = View(me);
            if (Physics.Raycast(view.position, view.forward, out var hit, range + TouchRange,
                                LayerMask.GetMask("terrain", "static_solid", "piece", "Default"))
                && Vector3.Distance(hit.point, me.transform.position)<=range)
                return hit.point;
            // Nothing in reach: set it down on the ground ahead.
            var ahead = me.transform.position + Facing(me)*Mathf.Min(range, 12f);
            // Example: range 20 with no hit in reach sets the point down 12 m ahead at ground
            // height.
            ahead.y = ZoneSystem.instance!=null ? ZoneSystem.instance.GetGroundHeight(ahead) : ahead.y;
            return ahead;
        }

        /// <summary>
        /// Picks the party member nearest the crosshair among those within TouchRange metres.
        /// TouchRange also serves as the starting angle limit of 10 degrees, so anyone further
        /// off-centre is ignored.
        /// </summary>
        private static Player Whom(Player me)
        {
            var view = View(me);
            var watched = me;
            float bestAngle = TouchRange;
            foreach (var p in Party(me))
            {
                if (p==me) continue;
                if (Vector3.Distance(p.transform.position, me.transform.position)>TouchRange) continue;
                // The party member nearest the crosshair; the caster when nobody is looked at.
                float off = Vector3.Angle(view.forward, p.GetCenterPoint() - view.position);
                if (off<bestAngle) { watched = p; bestAngle = off; }
            }
            return watched;
        }

        /// <summary>
        /// Reads the avatar from the player's custom data on every call.
        /// </summary>
        private static int CasterIntelligence(Player me)
        {
            return Bretaheim.Data.Avatar.Load(me.m_customData).Intelligence;
        }
        private static bool Evades(Player me, Character c)
        {
            // The roll is 1 to 30 inclusive, since the upper bound of Next is exclusive. A
            // creature without a table entry counts as skill 0.
            return BrMagic.Evades(CasterIntelligence(me), UltimaCreatures.Of(c)?.Skill ?? 0,
                                  random.Next(1, 31));
        }
        /// <summary>
        /// A character that is not a known creature is checked as type -1.
        /// </summary>
        private static bool Immune(Character c) => BrMagic.Immune(UltimaCreatures.Of(c)?.Type ?? -1);

        private static void Flash(Player me, string fx = "vfx_Potion_eitr_minor")
            => SpellStatus.Fx(fx, me.transform.position);

        // ---------------------------------------------------------------- a spell's own hit

        public const Skills.SkillType SpellSkill = Skills.SkillType.ElementalMagic;
        /// <summary>
        /// Marker carried in m_toolTier so RPC_Damage_Prefix can tell that a spell hit ignores
        /// armour.
        /// </summary>
        public const short NoArmour = 77; // more than any armour table - no armour savings

        /// <summary>Spell damage goes through the Ultima damage rule against the target's armour,
        /// unless the hit ignores armour.</summary>
        public static void RPC_Damage_Prefix(Character __instance, HitData hit)
        {
            // Hits from any other skill, and spell hits flagged NoArmour, keep the damage they
            // already carry.
            if (hit==null || hit.m_skill!=SpellSkill || hit.m_toolTier==NoArmour) return;
            var monster = UltimaCreatures.Of(__instance);
            // The target's armour: a creature's from its table, a player's from their gear.
            int armour = monster!=null ? monster.Armour
                       : __instance is Player p && Britannia.Active!=null ? AvatarStats.Defence(p)
                       : 0;
            // Example: a SpellHit built with 5 arrives as 50. It is divided back to 5, run through
            // BrUltima.Damage against the armour, and the result is scaled by 10 again.
            int damage = UnityEngine.Mathf.RoundToInt(hit.m_damage.m_damage/TouchRange);
            hit.m_damage.m_damage = BrUltima.Damage(damage, armour, monster?.Undead==true, true, random)*TouchRange;
        }

        /// <summary>What a spell effect does to one target, through the game's own damage path so
        /// armour, skills and kill credit all count it. Damage arrives in the Ultima scale and
        /// crosses into Valheim's by TouchRange.</summary>
        public static HitData SpellHit(Player me, Character target, int damage, bool armour)
        {
            // With no target, the hit is placed at the caster and points along the caster's
            // forward; Missile builds its projectile's hit this way. Spell hits cannot be dodged
            // or blocked.
            var hit = new HitData { m_point = target!=null ? target.GetCenterPoint() : me.transform.position,
                          m_dir = target!=null ? (target.transform.position-me.transform.position).normalized
                                               : me.transform.forward,
                          m_skill = SpellSkill,
                          m_toolTier = armour ? (short)0 : NoArmour,
                          m_dodgeable = false, m_blockable = false, m_ranged = true };
            hit.m_damage.m_damage = damage*TouchRange;
            hit.SetAttacker(me);
            return hit;
        }

        /// <summary>
        /// Poison adds a fixed 10 poison damage. Stagger raises the stagger multiplier to 100.
        /// </summary>
        private static void Strike(Player me, Character c, int damage, bool armour,
                                   bool poison=false, bool stagger=false)
        {
            var hit = SpellHit(me, c, damage, armour);
            if (poison) hit.m_damage.m_poison = TouchRange;
            if (stagger) hit.m_staggerMultiplier = 100f;
            c.Damage(hit);
        }

        // ---------------------------------------------------------------- on the party

        public const string OnRpc = "U5_SpellOn";

        /// <summary>
        /// The RPC sends a status by its index here, so the order must match on every peer. A name
        /// not in the list gives -1, which ApplyHere rejects.
        /// </summary>
        private static readonly string[] StatusNames = { "U5_Protection", "U5_Quickness", "U5_Light",
                                                         "U5_NegateMagic", "U5_Invisible", "U5_Asleep" };

        /// <summary>Lets a party effect cast by another player be applied on this peer.</summary>
        public static void RegisterRpc()
        {
            // Does nothing if ZRoutedRpc has no instance yet. The handler always applies to this
            // peer's local player, since the sender routes the call to the owner of the target.
            ZRoutedRpc.instance?.Register<int, int, float>(OnRpc, (sender, kind, amount, seconds) =>
            {
                var me = Player.m_localPlayer;
                if (me!=null) ApplyHere(me, (On)kind, amount, seconds);
            });
        }

        /// <summary>Cross-caster application of a party effect - the caster and the target are
        /// usually not the same peer, and the effect has to run on the one that owns the target,
        /// not on whoever cast it.</summary>
        private static bool Apply(Player p, On kind, int amount=0, float seconds=0f)
        {
            // A local target reports whether the effect took. A remote target returns true once
            // the RPC is sent, or even if it could not be, so the cast cannot tell whether, say, a
            // cure found any poison.
            if (p==Player.m_localPlayer) return ApplyHere(p, kind, amount, seconds);
            var zdo = p.GetComponent<ZNetView>()?.GetZDO();
            if (zdo!=null) ZRoutedRpc.instance?.InvokeRoutedRPC(zdo.GetOwner(), OnRpc,
                                                                (int)kind, amount, seconds);
            return true;
        }

        private static bool Status(Player p, string name, float seconds)
            => Apply(p, On.Status, System.Array.IndexOf(StatusNames, name), seconds);

        private static bool ApplyHere(Player p, On kind, int amount, float seconds)
        {
            // Every kind, valid or not, reports failure on a dead player.
            if (p.IsDead()) return false;
            switch (kind)
            {
                case On.Heal:
                    // The amount is on the Ultima scale and is multiplied by 10 into game health.
                    p.Heal(amount*TouchRange);
                    SpellStatus.Fx("vfx_Potion_health_medium", p.transform.position);
                    return true;
                case On.FullHeal:
                    // Heals exactly the missing health.
                    p.Heal(p.GetMaxHealth()-p.GetHealth());
                    SpellStatus.Fx("vfx_Potion_health_medium", p.transform.position);
                    return true;
                case On.Cure:
                    if (!p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectPoison)) return false;
                    p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectPoison, true);
                    return true;
                case On.Awaken:
                    if (!SpellStatus.Has(p, "U5_Asleep")) return false;
                    SpellStatus.Take(p, "U5_Asleep");
                    return true;
                case On.Sleep:
                    // Sleep and poison exclude each other: a poisoned player cannot be put to
                    // sleep, and a sleeping one cannot be poisoned.
                    if (SpellStatus.Has(p, "U5_Asleep") || p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectPoison))
                        return false;
                    SpellStatus.Give(p, "U5_Asleep", seconds);
                    return true;
                case On.Poison:
                {
                    if (p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectPoison)
                        || SpellStatus.Has(p, "U5_Asleep")) return false;
                    // This poison hit has no attacker set, unlike SpellHit.
                    var hit = new HitData { m_point = p.GetCenterPoint() };
                    hit.m_damage.m_poison = TouchRange;
                    p.Damage(hit);
                    return true;
                }
                case On.Status:
                    if (amount<0 || amount>=StatusNames.Length) return false;
                    SpellStatus.Give(p, StatusNames[amount], seconds);
                    return true;
                case On.Wind:
                    EnvMan.instance?.SetDebugWind(amount, 1f); // Ultima direction is degrees, clockwise from north
                    windUntil = Time.time+seconds;
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Below zero means no timed wind is running on this peer.
        /// </summary>
        private static float windUntil = -1f;

        /// <summary>
        /// Must be called regularly; otherwise a wind set by a spell never returns to normal.
        /// </summary>
        public static void Tick()
        {
            if (windUntil>0 && Time.time>windUntil) { windUntil = -1; EnvMan.instance?.ResetDebugWind(); }
        }

        // ---------------------------------------------------------------- spells

        public static int Cast(Player me, int spell, bool fromItem=false)
        {
            // Spell numbers select handlers below. Any number without a case returns Failed.
            var at = me.transform.position;

            switch (spell)
            {
                // ------------------------------------------------------ Healing and protection

                case 0: // light
                case 12:
                {
                    // The value from MinutesToSeconds is passed to Status as the duration in
                    // seconds, scaled against the current day length.
                    float minutes = BrMagic.MinutesToSeconds(BrMagic.LightMinutes(spell, fromItem),
                                                             DayLength);
                    foreach (var p in Party(me)) Status(p, "U5_Light", minutes);
                    Flash(me, "vfx_pick_wisp"); return Succeeded;
                }
                // The three missile spells differ only in the projectile prefab they borrow and
                // the weapon their damage is rolled from.
                case 1:  Missile(me, spell, "DvergerStaffIce_projectile"); return Silent;
                case 13: Missile(me, spell, "DvergerStaffFire_fireball_projectile"); return Silent;
                case 37: Missile(me, spell, "charred_fireball_projectile"); return Silent;

                case 2: // awaken
                    // Success is Silent here, so no success message follows an awakening.
                    return Apply(Whom(me), On.Awaken) ? Silent : Failed;
                case 3: return Apply(Whom(me), On.Cure) ? Succeeded : Failed;
                case 4: return Apply(Whom(me), On.Heal, BrMagic.Healing(random)) ? Succeeded : Failed;
                case 27: // full healing, not in a fight
                    // Refused while enemies are within CombatRange.
                    return PlaceOf(me)==Bretaheim.Data.SpellPlace.Combat ? Failed
                         : Apply(Whom(me), On.FullHeal) ? Succeeded : Failed;
                case 5:  return Dissolve(me);

                // ------------------------------------------------------ Unlocking and fear

                case 6:  return Unlock(me);
                case 7:  Frighten(me, undeadOnly:true); return Silent;
                case 41: Frighten(me, undeadOnly:false); return Silent;

                case 8: // wind
                {
                    var along = Facing(me);
                    // Atan2(x, z) gives the compass angle clockwise from +z. Adding 360 and taking
                    // the remainder keeps it within 0 to 359. Example: facing +x gives 90, facing
                    // -x gives -90 + 360 = 270, and facing +z gives 360 % 360 = 0. The wind lasts
                    // a quarter of a day.
                    int degrees = Mathf.RoundToInt(Mathf.Atan2(along.x, along.z)*Mathf.Rad2Deg+360f)%360;
                    foreach (var p in Party(me)) Apply(p, On.Wind, degrees, DayLength/4f);
                    Flash(me); return Silent;
                }

                case 9: return Locate(me);

                // ------------------------------------------------------ Summoning

                case 10:
                    // One animal of a random kind out of 16, allied to the caster.
                    return Summon(me, BrMagic.SummonedAnimal(random.Next(16)), 1, allied:true)
                        ? Succeeded : Failed;
                case 24:
                    return Summon(me, 31 /* llama */, 4, allied:true) ? Succeeded : Failed;
                case 43: // daemon
                {
                    // The backfire roll only applies when the spell is cast rather than read.
                    bool summoned = fromItem || CasterIntelligence(me) > random.Next(1, 31);
                    if (!Summon(me, 38 /* daemon */, 1, allied:summoned)) return Failed;
                    if (!summoned) { Say(SOops); return Silent; }
                    return Succeeded;
                }

                // ------------------------------------------------------ Food

                case 11: // food in the caster's pack
                {
                    // Fails when the item map has no Food entry or the prefab is missing from
                    // ObjectDB.
                    var food = UltimaItems.Map.Special("Food");
                    var prefab = food!=null ? ObjectDB.instance?.GetItemPrefab(food.Prefab) : null;
                    if (prefab==null) return Failed;
                    int n = BrMagic.CreatedFood(random);
                    if (!me.GetInventory().AddItem(prefab, n))
                        // Full inventory: drop it at their feet.
                        Treasure.DropOnGround(prefab, n, at+Vector3.up);
                    Flash(me, "vfx_lootspawn");
                    return Succeeded;
                }

                // ------------------------------------------------------ Fields

                case 14: case 15: case 16: case 20:
                    // Fields are laid, or dispelled within 6 m, at the point the gaze meets within
                    // 20 m.
                    SpellField.Lay(me, spell, AimPoint(me, 20f)); return Silent;
                case 18: return SpellField.Dispel(AimPoint(me, 20f), 6f)?Succeeded:Failed;

                case 17: return Blink(me);

                // ------------------------------------------------------ Buffs on the party

                case 19: case 29: case 32: // status on the party
                    // The index picks the status: 19 gives Protection, 29 Quickness, 32
                    // NegateMagic. The effect index maps differently: 19 gives vfx_StaffShield, 29
                    // vfx_MeadHasty, 32 vfx_Smoked.
                    foreach (var p in Party(me))
                        Status(p, new[]{"U5_Protection", "U5_Quickness", "U5_NegateMagic"}[spell==29?1:spell==19?0:2],
                               Turns(BrMagic.StatusTurns(spell, fromItem)));
                    Flash(me, new[]{"vfx_StaffShield", "vfx_Smoked", "vfx_MeadHasty"}[spell==29?2:spell==19?0:1]);
                    return Succeeded;
                case 31:
                    // ToList takes a snapshot before any creature is bewitched. Confusion uses the
                    // spell's non-item duration.
                    foreach (var c in Enemies(at, CombatRange).ToList())
                        SpellStatus.Bewitch(c, SpellStatus.Creature.Confuse, Turns(BrMagic.StatusTurns(spell, false)));
                    Flash(me, "vfx_MeadTamer"); return Succeeded;

                // ------------------------------------------------------ Movement

                case 21: case 22: // up and down by ladder
                    // Spell 21 passes -1 and 22 passes +1 to the ladder hook.
                    if (DungeonLadder==null) { Say(SNotHere); return Silent; }
                    return DungeonLadder(me, spell==21 ? -1 : 1) ? Succeeded : Failed;

                case 23:
                    Flash(me); return Silent;

                // ------------------------------------------------------ Seals

                case 25: return Seal(me, seal:true);
                case 26: return Seal(me, seal:false);

                // ------------------------------------------------------ The winds and the rest

                case 28: case 40: case 44: case 45:
                    // These four numbers each map to a WindKind through BrMagic.WindOf.
                    Wind(me, BrMagic.WindOf(spell).Value); return Silent;

                case 30: Earthquake(me); return Silent;
                // Unlike spells 0 and 12, this light lasts a fixed 20 seconds and falls on the
                // caster only.
                case 33: // light
                    Status(me, "U5_Light", 20f); Flash(me, "vfx_Potion_eitr_minor"); return Silent;
                case 34: return Charm(me);
                case 35: return Shrink(me);
                // Invisibility on the caster alone for FightTurns, which is 80 seconds.
                case 36: Status(me, "U5_Invisible", Turns(FightTurns)); Flash(me, "vfx_odin_despawn"); return Succeeded;
                case 38: return Clone(me);
                case 39: // view
                    Minimap.instance?.SetMapMode(Minimap.MapMode.Large); Flash(me); return Silent;
                // Always fails; when cast from an item it also queues SNotDead, and ReadScroll
                // then adds SFailed.
                case 42: // resurrection
                    if (fromItem) Say(SNotDead);
                    return Failed;
                case 46:
                    // A missing hook fails outright, unlike the ladder spells, which return
                    // Silent.
                    if (GateTravel==null) { Say(SNotHere); return Failed; }
                    return GateTravel(me, -1)?Silent:Failed;
                case 47: // stop time
                    return StopTime(me, fromItem);
                default:
                    return Failed;
            }
        }

        /// <summary>Fires a missile at the aimed enemy, or straight ahead.</summary>
        private static void Missile(Player me, int spell, string prefab)
        {
            // Damage comes from BrUltima.WeaponRoll on the attack value of the spell's missile
            // weapon. It is then scaled by 10 in SpellHit.
            var view = View(me);
            var target = Aimed(me, AimRange, enemiesOnly:true);
            var aim = target!=null ? (target.GetCenterPoint()-me.GetCenterPoint()).normalized : view.forward;
            int rolled = BrUltima.WeaponRoll(Ovl.ItemAttack(BrMagic.MissileWeapon(spell)), random);
            // Falls back to the fire projectile prefab when the named one is absent.
            var arrow = ZNetScene.instance?.GetPrefab(prefab)
                     ?? ZNetScene.instance?.GetPrefab("DvergerStaffFire_fireball_projectile");

            // No projectile prefab to borrow: hit the thing the gaze crossed, if any.
            if (arrow==null || arrow.GetComponent<Projectile>()==null)
            {
                if (target!=null) Strike(me, target, rolled, armour:true);
                return;
            }
            // The shot starts 0.9 m along the aim and 0.3 m up from the caster's centre.
            var spawnAt = me.GetCenterPoint()+aim*0.9f+Vector3.up*0.3f;
            var shot = UnityEngine.Object.Instantiate(arrow, spawnAt, Quaternion.LookRotation(aim))
                                         .GetComponent<Projectile>();
            // Spawns on hit, area damage and gravity are stripped, so the shot flies straight and
            // hits one thing. At 35 m/s for 3 seconds it reaches at most about 105 m.
            shot.m_spawnOnHit = null;
            shot.m_randomSpawnOnHit?.Clear();
            shot.m_aoe = 0f;
            shot.m_gravity = 0f;
            shot.m_ttl = 3f;
            shot.Setup(me, aim*35f, 10f, SpellHit(me, null, rolled, armour:true), null, null);
        }

        /// <summary>A wind in front of the caster: sleep, poison, fire or death for every creature
        /// inside the cone.</summary>
        private static void Wind(Player me, Bretaheim.Data.Magic.WindKind kind)
        {
            // Effects play at quarter steps along the facing: 6, 12, 18 and 24 m ahead, 1 m above
            // the caster's height.
            var along = Facing(me);
            string front = kind==Bretaheim.Data.Magic.WindKind.Fire ? "fx_DvergerMage_Fire_hit"
                         : kind==Bretaheim.Data.Magic.WindKind.Poison ? "vfx_BombBlob_explode_poison"
                         : kind==Bretaheim.Data.Magic.WindKind.Sleep ? "vfx_Wet" : "vfx_ghost_death";
            for (int step = 1; step<=4; step++)
                SpellStatus.Fx(front, me.transform.position+along*(WindRange*step/4f)+Vector3.up);

            // Uses Creatures rather than Enemies, so tamed creatures inside the cone are hit as
            // well.
            foreach (var c in Creatures(me.transform.position, WindRange).ToList())
            {
                var offset = c.transform.position-me.transform.position;
                // Only horizontal direction counts, so a creature above or below still falls
                // inside if its bearing is within 30 degrees.
                if (Vector3.Angle(along, Vector3.ProjectOnPlane(offset, Vector3.up))>WindHalfAngle) continue;
                switch (kind)
                {
                    case Bretaheim.Data.Magic.WindKind.Sleep:
                        if (Evades(me, c) || Immune(c)) continue;
                        SpellStatus.Bewitch(c, SpellStatus.Creature.Sleep, Turns(FightTurns));
                        break;
                    case Bretaheim.Data.Magic.WindKind.Poison:
                        // The poison resist roll is 1 to 30; a creature resists when the roll
                        // falls below its dexterity.
                        if (random.Next(1, 31) < (UltimaCreatures.Of(c)?.Dexterity??0)) continue; // poison-proofed
                        Strike(me, c, 0, armour:false, poison:true);
                        break;
                    case Bretaheim.Data.Magic.WindKind.Fire:
                        // Fire rolls 0 to 30 damage. It skips both the evade check and armour.
                        Strike(me, c, random.Next(0, 31), armour:false);
                        break;
                    case Bretaheim.Data.Magic.WindKind.Death:
                    {
                        if (Evades(me, c) || Immune(c)) continue;
                        // 99 becomes 990 in SpellHit, and the NoArmour flag keeps
                        // RPC_Damage_Prefix from reducing it.
                        Strike(me, c, 99, armour:false);
                        break;
                    }
                }
            }
        }

        /// <summary>Shakes the ground; every enemy near takes what Magic.Earthquake rolls against
        /// its dexterity.</summary>
        private static void Earthquake(Player me)
        {
            // The shake reaches AimRange (40 m), but damage reaches only enemies within
            // CombatRange (25 m).
            GameCamera.instance?.AddShake(me.transform.position, AimRange, 3f, false);
            SpellStatus.Fx("fx_eikthyr_stomp", me.transform.position, 4f);
            foreach (var c in Enemies(me.transform.position, CombatRange).ToList())
            {
                int hurt = BrMagic.Earthquake(UltimaCreatures.Of(c)?.Dexterity ?? 0, random);
                // A roll of zero or less skips the hit entirely, so nothing is staggered.
                if (hurt>0) Strike(me, c, hurt, armour:false, stagger:true);
            }
        }

        /// <summary>
        /// Checks run in order: immunity, then the undead filter, then evasion. A creature is only
        /// rolled for if it passes the first two.
        /// </summary>
        private static void Frighten(Player me, bool undeadOnly)
        {
            Flash(me, "vfx_ghost_spawn");
            foreach (var c in Enemies(me.transform.position, CombatRange).ToList())
            {
                if (Immune(c)) continue;
                if (undeadOnly && UltimaCreatures.Of(c)?.Undead!=true) continue;
                if (Evades(me, c)) continue;
                SpellStatus.Bewitch(c, SpellStatus.Creature.Fear, Turns(FightTurns));
            }
        }

        /// <summary>The aimed enemy is charmed unless it is immune or evades.</summary>
        private static int Charm(Player me)
        {
            // With no creature in aim, SNone is queued and the result is Silent rather than
            // Failed.
            var victim = Aimed(me, AimRange, enemiesOnly:true);
            if (victim==null) { Say(SNone); return Silent; }
            if (Immune(victim) || Evades(me, victim)) return Failed;
            SpellStatus.Bewitch(victim, SpellStatus.Creature.Charm, Turns(FightTurns));
            SpellStatus.Fx("vfx_MeadTamer", victim.transform.position);
            // Strips every "!" from the looked-up text and appends one after it, so the line ends
            // with a single "!".
            Say(victim.GetHoverName()+S(SCharmed).Replace("!", "")+"!");
            return Silent;
        }

        /// <summary>Replaces the aimed creature with a small one where it stood.</summary>
        private static int Shrink(Player me)
        {
            // The victim is removed first and creature type 20 spawns where it stood.
            var victim = Aimed(me, AimRange);
            if (victim==null) { Say(SNone); return Silent; }
            if (Immune(victim) || Evades(me, victim)) return Failed;
            var at = victim.transform.position;
            Vanish(victim);
            SpellStatus.Fx("vfx_spawn_small", at);
            return UltimaCreatures.Spawn(20, at) != null ? Succeeded : Failed;
        }

        /// <summary>Spawns a copy of the aimed creature's type beside it.</summary>
        private static int Clone(Player me)
        {
            // Fails when nothing is aimed at or the aimed character has no creature entry.
            var from = Aimed(me, AimRange);
            var monster = from!=null ? UltimaCreatures.Of(from) : null;
            if (monster==null) return Failed;
            var near = Near(from.transform.position, 3f, 6f);
            var copy = UltimaCreatures.Spawn(monster.Type, near);
            if (copy==null) return Failed;
            SpellStatus.Fx("vfx_spawn", near);
            // A tamed original gives a charmed copy.
            if (from.IsTamed()) SpellStatus.Bewitch(copy, SpellStatus.Creature.Charm, Turns(FightTurns));
            return Succeeded;
        }

        /// <summary>Spawns up to count creatures of the type around the caster, allied if asked.</summary>
        private static bool Summon(Player me, int type, int count, bool allied)
        {
            // Stops at the first spawn that fails, so fewer than count may appear. Allied spawns
            // are Summoned for SummonTurns, which is 120 seconds.
            int made = 0;
            for (int i = 0; i<count; i++)
            {
                var at = Near(me.transform.position, 3f, 7f);
                var beast = UltimaCreatures.Spawn(type, at);
                if (beast==null) break;
                SpellStatus.Fx("vfx_spawn", at);
                if (allied) SpellStatus.Bewitch(beast, SpellStatus.Creature.Summoned, Turns(SummonTurns));
                made++;
            }
            return made>0;
        }

        /// <summary>Stops every creature in range, unless a daemon among them absorbs the magic.</summary>
        private static int StopTime(Player me, bool fromItem)
        {
            // When read from a scroll at settlement 29 or 40, only SNoEffect is queued; ReadScroll
            // also skips SNegateTime there.
            var at = me.transform.position;
            int place = LocationAt(at);
            if (fromItem && (place==29 || place==40))
            {
                Say(SNoEffect);
                return Silent;
            }
            // Reaches all creatures within AimRange, tamed ones included. Any creature of type 47
            // among them cancels the whole spell.
            var victims = Creatures(at, AimRange).ToList();
            if (victims.Any(c => UltimaCreatures.Of(c)?.Type==47))
            {
                Say(SMagicAbsorbed);
                return Failed;
            }
            foreach (var victim in victims)
                SpellStatus.Bewitch(victim, SpellStatus.Creature.Stop,
                                    Turns(BrMagic.StatusTurns(47, fromItem)));
            SpellStatus.Fx("fx_DvergerMage_Nova_ring", at);
            return fromItem ? Succeeded : Silent; // the spell announces itself
        }

        /// <summary>
        /// Skips characters without a ZDO. Ownership is claimed before ZNetScene destroys the
        /// character, so the removal goes through the network.
        /// </summary>
        private static void Vanish(Character c)
        {
            // Through the network, so server and client agree.
            var view = c.GetComponent<ZNetView>();
            if (view==null || view.GetZDO()==null) return;
            view.ClaimOwnership();
            ZNetScene.instance.Destroy(c.gameObject);
        }

        /// <summary>
        /// Picks a uniform angle and a distance uniform between from and to. Y snaps to 0.2 m above
        /// the ground when a ZoneSystem exists.
        /// </summary>
        private static Vector3 Near(Vector3 at, float from, float to)
        {
            float angle = (float)(random.NextDouble()*Math.PI*2);
            float range = from+(float)random.NextDouble()*(to-from);
            var spot = at+new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle))*range;
            if (ZoneSystem.instance!=null) spot.y = ZoneSystem.instance.GetGroundHeight(spot)+0.2f;
            return spot;
        }

        /// <summary>
        /// The loop keeps overwriting spot, so the last dry tile outside all settlements wins.
        /// Example: with 8 m tiles, the checks land 8, 16, 24 and 32 m ahead. If only the 16 m tile
        /// qualifies, the caster lands there, 0.3 m above the ground.
        /// </summary>
        private static int Blink(Player me)
        {
            // The farthest of four tiles ahead that is dry and outside every settlement.
            var shape = Britannia.Active; var at = me.transform.position; var along = Facing(me);
            float step = shape==null ? PartyRange : shape.TileMetres;
            Vector3? spot = null;
            for (int i = 1; i<=4; i++)
            {
                var p = at+along*step*i;
                var ground = ZoneSystem.instance.GetGroundHeight(p);
                if (ground<(shape==null ? ZoneSystem.instance.m_waterLevel+0.3f : Britannia.SeaLevel+0.3f)) continue; // under water
                if (LocationAt(p)!=0) continue;
                p.y = ground+0.3f;
                spot = p;
            }
            if (spot==null) return Failed;
            SpellStatus.Fx("vfx_odin_despawn", at);
            me.TeleportTo(spot.Value, me.transform.rotation, false);
            SpellStatus.Fx("vfx_odin_despawn", spot.Value);
            return Succeeded;
        }

        /// <summary>
        /// Negative tiles wrap into range as well: -1 % 256 gives -1, and adding 256 then taking %
        /// 256 gives 255. Likewise 300 becomes 44.
        /// </summary>
        private static int Locate(Player me)
        {
            // The tile position, wrapped to 0-255, said as runes; nothing outside the map.
            var shape = Britannia.Active==null ? null : Britannia.ShapeAt(me.transform.position);
            if (shape==null) return Failed;
            shape.ToTile(me.transform.position.x, me.transform.position.z, out double col, out double row);
            int x = ((int)Math.Floor(col)%256+256)%256, z = ((int)Math.Floor(row)%256+256)%256;
            Say(BrMagic.RunePosition(x, z));
            Flash(me);
            return Silent;
        }

        /// <summary>
        /// The ray reaches 14 m on all layers. It looks for the first of MineRock5, MineRock and
        /// Destructible above the collider, then requires "rock" in the object's name in any case,
        /// no U5Fixed parent, and a ZNetView.
        /// </summary>
        private static int Dissolve(Player me)
        {
            var view = View(me);
            if (!Physics.Raycast(view.position, view.forward, out var hit, 14f)) return Failed;
            // Only rocks that are not part of a fixed build can be dissolved.
            var rock = hit.collider.GetComponentInParent<MineRock5>() ?? (Component)hit.collider.GetComponentInParent<MineRock>()
                    ?? hit.collider.GetComponentInParent<Destructible>();
            if (rock==null) return Failed;
            bool named = rock.gameObject.name.ToLowerInvariant().Contains("rock");
            if (!named || rock.GetComponentInParent<U5Fixed>()!=null) return Failed;
            var netView = rock.GetComponentInParent<ZNetView>();
            if (netView==null) return Failed;
            SpellStatus.Fx("vfx_RockDestroyed", rock.transform.position);
            netView.ClaimOwnership();
            ZNetScene.instance.Destroy(netView.gameObject);
            Say(SPoof);
            return Silent;
        }

        /// <summary>
        /// Doors are tried before chests. A door only counts if it has a ZDO and U5Fixed and its
        /// lock reads "key", so a magic seal is left for spell 26.
        /// </summary>
        private static int Unlock(Player me)
        {
            var view = View(me);
            if (!Physics.Raycast(view.position, view.forward, out var hit, TouchRange)) return Failed;

            // A door locked with a key.
            var door = hit.collider.GetComponentInParent<Door>();
            if (door?.GetComponent<ZNetView>()?.GetZDO() is { } doorZdo
                && door.GetComponent<U5Fixed>()!=null
                && doorZdo.GetString("u5_lock", "")=="key")
            {
                door.GetComponent<ZNetView>().ClaimOwnership();
                doorZdo.Set("u5_lock", "");
                return Succeeded;
            }
            // A trapped chest, disarmed rather than sprung.
            var chest = hit.collider.GetComponentInParent<Container>();
            // Clears only the trap flag on the chest's ZDO, after taking ownership.
            if (chest?.GetComponent<ZNetView>()?.GetZDO() is { } zdo && zdo.GetBool("u5_trap"))
            {
                chest.GetComponent<ZNetView>().ClaimOwnership();
                zdo.Set("u5_trap", false);
                Say(SDisarmed);
                return Succeeded;
            }
            return Failed;
        }

        /// <summary>Seals a fixed door with magic, closing it, or undoes such a seal. Portcullises
        /// are left alone.</summary>
        private static int Seal(Player me, bool seal)
        {
            var view = View(me);
            if (!Physics.Raycast(view.position, view.forward, out var hit, TouchRange)) return Failed;
            var door = hit.collider.GetComponentInParent<Door>();
            if (door?.GetComponent<ZNetView>()?.GetZDO() is not { } zdo) return Failed;
            if (door.GetComponent<U5Fixed>()==null || door.GetComponent<Portcullis>()!=null) return Failed;
            string locked = zdo.GetString("u5_lock", "");
            if (seal ? locked=="magic" : locked!="magic") return Failed;

            door.GetComponent<ZNetView>().ClaimOwnership();
            zdo.Set("u5_lock", seal ? "magic" : "");
            if (seal) zdo.Set(ZDOVars.s_state, 0);
            Flash(me);
            return Succeeded;
        }

        // ---------------------------------------------------------------- scrolls and potions

        /// <summary>Reading a scroll casts its spell as from an item, with the scroll's own words
        /// and the places where it will not work.</summary>
        public static void ReadScroll(Player me, int spell)
        {
            // SScroll always comes first, and each named case adds its own word before casting.
            // SFailed is added only for Failed, not for Silent.
            Say(SScroll);
            var place = PlaceOf(me);
            int result;
            switch (spell)
            {
                case 12: Say(SLight); result = Cast(me, 12, fromItem:true); break;
                // Winds need an open sky.
                case 8:  Say(SWind); result = place==Bretaheim.Data.SpellPlace.Dungeon ? Failed : Cast(me, 8, fromItem:true); break;
                case 19: Say(SProtection); result = Cast(me, 19, fromItem:true); break;
                case 32: Say(SNegateMagic); result = Cast(me, 32, fromItem:true); break;
                case 39: Say(SView);
                    if (place==Bretaheim.Data.SpellPlace.Combat) { Say(SNotHere); result = Silent; }
                    else result = Cast(me, 39, fromItem:true);
                    break;
                case 43: Say(SSummonDaemon);
                    // The daemon scroll is the reverse of View and Resurrection: it works only in
                    // combat.
                    if (place!=Bretaheim.Data.SpellPlace.Combat) { Say(SNotHere); result = Silent; }
                    else result = Cast(me, 43, fromItem:true);
                    break;
                case 42: Say(SResurrection);
                    if (place==Bretaheim.Data.SpellPlace.Combat) { Say(SNotHere); result = Silent; }
                    else result = Cast(me, 42, fromItem:true);
                    break;
                case 47: if (LocationAt(me.transform.position) is not (29 or 40)) Say(SNegateTime);
                    result = Cast(me, 47, fromItem:true); break;
                default: result = Cast(me, spell, fromItem:true); break;
            }
            if (result==Failed) Say(SFailed);
        }

        /// <summary>
        /// Every effect runs through ApplyHere or SpellStatus on the drinker alone, never through
        /// the RPC.
        /// </summary>
        public static void Drink(Player me, int potion)
        {
            Say(SPotion);
            // True whenever PlaceOf reports Combat, meaning an enemy is within CombatRange,
            // whatever the surroundings.
            bool dungeon = PlaceOf(me)==Bretaheim.Data.SpellPlace.Combat;
            SpellStatus.Fx("vfx_MeadSplash", me.transform.position);
            switch (BrMagic.Drunk(potion, random))
            {
                case BrPotion.Effect.SureCure:
                    // Success queues no message; only failure says SFailed.
                    if (!ApplyHere(me, On.Awaken, 0, 0f)) Say(SFailed); break;
                case BrPotion.Effect.Heal:
                    if (ApplyHere(me, On.Heal, BrMagic.Healing(random), 0f)) Say(SHealed);
                    else Say(SFailed); break;
                case BrPotion.Effect.Cure:
                    if (ApplyHere(me, On.Cure, 0, 0f)) Say(SCured); else Say(SFailed); break;
                case BrPotion.Effect.Poison:
                    if (ApplyHere(me, On.Poison, 0, 0f)) Say(SPoisoned); else Say(SFailed); break;
                case BrPotion.Effect.Sleep:
                    // Sleep lasts PlayerSleepTurns, which is 40 seconds.
                    if (ApplyHere(me, On.Sleep, 0, Turns(PlayerSleepTurns))) Say(SSlept);
                    else Say(SFailed); break;
                case BrPotion.Effect.NegateMagic:
                    if (dungeon) { Say(SPotionPoof); break; }
                    Say(SNoNoticeable); break;
                case BrPotion.Effect.Invisible:
                    if (!dungeon) { Say(SNoNoticeable); break; }
                    SpellStatus.Give(me, "U5_Invisible", Turns(FightTurns));
                    Say(SInvisible); break;
                case BrPotion.Effect.Light:
                    // Light works only in a town or outdoors and lasts 20 seconds. Elsewhere it
                    // just says SNoNoticeable.
                    if (PlaceOf(me)!=Bretaheim.Data.SpellPlace.Town && PlaceOf(me)!=Bretaheim.Data.SpellPlace.Overworld)
                    { Say(SNoNoticeable); break; }
                    SpellStatus.Give(me, "U5_Light", 20f); break;
            }
        }

        /// <summary>
        /// Durations in turns, eight seconds each: fight effects last 80 s, summons 120 s and
        /// potion sleep 40 s.
        /// </summary>
        public const int FightTurns = 10;
        public const int SummonTurns = 15;
        public const int PlayerSleepTurns = 5;
    }
}
