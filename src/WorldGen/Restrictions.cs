using HarmonyLib;
using UnityEngine;

namespace Bretaheim.WorldGen;

/// <summary>Inside Britannia there are no trees to fell, no rock to break, no
/// terrain to reshape, and the tools belong in the chest of Iolo's hut.</summary>
public static class Restrictions
{
   /// <summary>Iolo's hut.</summary>
   public const int Hut = 13;

   /// <summary>Distance beyond the hut's edge that still counts as the hut.</summary>
   private const float Margin = 4f;

   public static readonly string[] Tools = { "Hammer", "Hoe", "Cultivator" };

   private static bool Active => Britannia.Active != null;

   private static float sayAt;

   private static void Say(Character who, string what)
   {
      // Messages reach only the local player, and at most once every 1.5 seconds so repeated hits
      // don't flood the screen.
      if (who != Player.m_localPlayer || Time.time < sayAt) return;
      sayAt = Time.time + 1.5f;
      who.Message(MessageHud.MessageType.Center, what);
   }

   public static bool AroundHut(Vector3 p)
   {
      var hut = Settlements.Get(Hut);
      if (hut == null) return false;
      // The square uses the larger of the x and z distances, so the hut counts as a square of
      // half-width Half plus 4, not a circle.
      return Mathf.Max(Mathf.Abs(p.x - hut.Origin.x), Mathf.Abs(p.z - hut.Origin.z)) <= hut.Site.Half + Margin;
   }

   public static bool IsTool(ItemDrop.ItemData item) =>
      item?.m_dropPrefab != null && System.Linq.Enumerable.Contains(Tools, item.m_dropPrefab.name);

   public static void Install(Harmony harmony)
   {
      Prefix(harmony, typeof(TreeBase), "Damage", nameof(Chop_Prefix));
      Prefix(harmony, typeof(TreeLog), "Damage", nameof(Chop_Prefix));
      Prefix(harmony, typeof(MineRock), "Damage", nameof(Mine_Prefix));
      Prefix(harmony, typeof(MineRock5), "Damage", nameof(Mine_Prefix));
      Prefix(harmony, typeof(Destructible), "Damage", nameof(Destructible_Prefix));
      Prefix(harmony, typeof(TerrainOp), "Awake", nameof(TerrainOp_Prefix));
      Prefix(harmony, typeof(Player), "TryPlacePiece", nameof(TryPlacePiece_Prefix));
      Prefix(harmony, typeof(InventoryGui), "DoCrafting", nameof(DoCrafting_Prefix));
      Prefix(harmony, typeof(Fermenter), "Interact", nameof(Brew_Prefix));
      Prefix(harmony, typeof(Fermenter), "UseItem", nameof(BrewItem_Prefix));
      Prefix(harmony, typeof(Fermenter), "GetHoverText", nameof(BarrelHover_Prefix));
      Prefix(harmony, typeof(Fermenter), "GetHoverName", nameof(BarrelName_Prefix));
      Prefix(harmony, typeof(CookingStation), "Interact", nameof(Brew_Prefix));
      Prefix(harmony, typeof(CookingStation), "UseItem", nameof(BrewItem_Prefix));
      Prefix(harmony, typeof(Humanoid), "DropItem", nameof(DropItem_Prefix));

      var get = AccessTools.Method(typeof(Player), "GetAvailableRecipes");
      if (get != null)
         harmony.Patch(get, postfix: new HarmonyMethod(typeof(Restrictions), nameof(GetAvailableRecipes_Postfix)));

      var update = AccessTools.Method(typeof(PieceTable), "UpdateAvailable");
      if (update != null)
         harmony.Patch(update, postfix: new HarmonyMethod(typeof(Restrictions), nameof(UpdateAvailable_Postfix)));

      var pick = AccessTools.Method(typeof(Pickable), "Awake");
      if (pick != null)
         harmony.Patch(pick, postfix: new HarmonyMethod(typeof(Restrictions), nameof(PickableAwake_Postfix)));
   }

   private static void Prefix(Harmony h, System.Type t, string m, string prefix)
   {
      var method = AccessTools.Method(t, m);
      if (method == null) { Plugin.Log.LogWarning($"Restrictions: {t.Name}.{m} not found"); return; }
      h.Patch(method, prefix: new HarmonyMethod(typeof(Restrictions), prefix));
   }

   /// <summary>
   /// Returning false cancels the damage only when the attacker is a player; damage from creatures
   /// and other sources still goes through.
   /// </summary>
   private static bool Chop_Prefix(HitData hit) => !(Active && hit?.GetAttacker() is Player me && Punish(me));

   private static bool Punish(Player me)
   {
      Say(me, "Thou shalt not fell the trees of Britannia.");
      return true;
   }

   private static bool Mine_Prefix(HitData hit) => !(Active && hit?.GetAttacker() is Player me && MinePunish(me));

   private static bool MinePunish(Player me)
   {
      Say(me, "Thou canst not break the rocks of Britannia.");
      return true;
   }

   private static bool Destructible_Prefix(Destructible __instance, HitData hit)
   {
      if (!Active || hit?.GetAttacker() is not Player me) return true;
      // Name checks catch rock destructibles that carry no MineRock component.
      string n = __instance.name.ToLowerInvariant();
      if (__instance.GetDestructibleType() == DestructibleType.Tree)
      { Say(me, "Thou shalt not fell the trees of Britannia."); return false; }
      if (n.StartsWith("rock") || n.Contains("_rock") || __instance.GetComponent<MineRock>() != null)
      { Say(me, "Thou canst not break the rocks of Britannia."); return false; }
      return true;
   }

   private static bool Reshapes(TerrainOp op)
   {
      var s = op.m_settings;
      // Only levelling, raising or smoothing count as reshaping; other terrain operations are
      // allowed.
      return s.m_level || s.m_raise || s.m_smooth;
   }

   private static bool TerrainOp_Prefix(TerrainOp __instance)
   {
      if (!Active || !Reshapes(__instance)) return true;
      var me = Player.m_localPlayer;
      // The message is shown only within 12 units, but the operation is destroyed wherever it
      // happens, even when nobody is near.
      if (me != null && Vector3.Distance(me.transform.position, __instance.transform.position) < 12f)
         Say(me, "The land of Britannia is not thine to reshape.");
      // The operation's object is destroyed before its Awake runs, so it never alters the terrain.
      Object.Destroy(__instance.gameObject);
      return false;
   }

   /// <summary>A reason the piece may not be built, or null if it is permitted.
   /// Crafting stations and terrain reshaping are blocked; garlic and ginseng
   /// are the only plantable crops.</summary>
   private static string Banned(Piece piece)
   {
      // The child check catches pieces whose crafting station sits on a nested object.
      if (piece.GetComponent<CraftingStation>() != null || piece.GetComponentInChildren<CraftingStation>() != null)
         return "No crafting table is built in Britannia.";
      var terrain = piece.GetComponent<TerrainOp>();
      if (terrain != null && Reshapes(terrain))
         return "The land of Britannia is not thine to reshape.";
      var plant = piece.GetComponent<Plant>();
      if (plant != null && !PlantsReagent(plant))
         return "Only garlic and ginseng are planted in Britannia.";
      return null;
   }

   /// <summary>The reason the piece may not be built where the ghost is, or
   /// null if it may: building is allowed only around Iolo's hut.</summary>
   private static string Forbidden(Piece piece, Vector3 at)
   {
      // A banned piece gets its own reason even inside the hut; the hut check comes after it.
      string reason = Banned(piece);
      return reason != null ? reason
         : !AroundHut(at) ? "Thou mayest build only to keep Iolo's hut."
         : null;
   }

   /// <summary>Only a plant whose every growth yields a garden reagent reads
   /// as planting.</summary>
   private static bool PlantsReagent(Plant plant) =>
      plant.m_grownPrefabs.Length > 0
         && System.Array.TrueForAll(plant.m_grownPrefabs, g => g != null
            && g.GetComponent<Pickable>()?.m_itemPrefab != null
            && Reagents.ContainsKey(g.GetComponent<Pickable>().m_itemPrefab.name));

   private static bool TryPlacePiece_Prefix(Player __instance, Piece piece, ref bool __result)
   {
      if (!Active || piece == null) return true;
      var ghost = Traverse.Create(__instance).Field("m_placementGhost").GetValue<GameObject>();
      // The ghost's position is used because that is where the piece will land; the player's own
      // position is the fallback when there is no ghost.
      var at = ghost != null ? ghost.transform.position : __instance.transform.position;
      string reason = Forbidden(piece, at);
      if (reason == null) return true;
      Say(__instance, reason);
      __result = false;
      return false;
   }

   /// <summary>The build menu still lists pieces the player carries materials for,
   /// so restricted pieces are also struck from availability.</summary>
   private static void UpdateAvailable_Postfix(PieceTable __instance)
   {
      static bool Gone(Piece p) => p == null || Banned(p) != null;
      if (!Active) return;
      // Both the set and the per-category lists are pruned; if only one were pruned, the menu and
      // the availability checks would disagree.
      __instance.m_availablePieces.RemoveWhere(Gone);
      var byCategory = Traverse.Create(__instance)
         .Field("m_availablePiecesByCategory").GetValue<System.Collections.Generic.List<System.Collections.Generic.List<Piece>>>();
      if (byCategory != null) foreach (var list in byCategory) list.RemoveAll(Gone);
   }

   private static void GetAvailableRecipes_Postfix(ref System.Collections.Generic.List<Recipe> available)
   {
      // Clearing the list leaves the crafting panel empty; DoCrafting_Prefix also refuses the
      // craft itself.
      if (Active) available?.Clear();
   }

   /// <summary>Nothing is crafted in Britannia: the vanilla crafting panel is
   /// refused.</summary>
   private static bool DoCrafting_Prefix(Player player)
   {
      if (!Active) return true;
      Say(player, "Nothing is crafted in Britannia: arms, potions and torches are bought, found or won.");
      return false;
   }

   /// <summary>A barrel ferments nothing in Britannia: using one searches it
   /// instead.</summary>
   private static bool Brew_Prefix(MonoBehaviour __instance, Humanoid user, bool hold, ref bool __result)
   {
      if (!Active) return true;
      // Only a press, not a hold, starts the search, and only for the local player, so it fires
      // once per use.
      if (!hold && user is Player me && me == Player.m_localPlayer)
         Searching.Search(__instance.transform.position, Searching.TileReach, Searching.SInTheBarrel, me);
      // The interaction reports success, so the game treats the use as handled.
      __result = true;
      return false;
   }

   private static bool BrewItem_Prefix(ref bool __result)
   {
      if (!Active) return true;
      __result = false;
      return false;
   }

   private static bool BarrelHover_Prefix(ref string __result)
   {
      if (!Active) return true;
      __result = Searching.SearchHover("Barrel");
      return false;
   }

   private static bool BarrelName_Prefix(ref string __result)
   {
      if (!Active) return true;
      __result = "Barrel";
      return false;
   }

   /// <summary>Tools a player may only put down in Iolo's hut: dropping one
   /// outside is refused.</summary>
   private static bool DropItem_Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
   {
      // Tools may be dropped freely inside the hut area; everything else may be dropped anywhere.
      if (!Active || __instance is not Player me || !IsTool(item) || AroundHut(me.transform.position)) return true;
      Say(me, "The tools belong in the chest of Iolo's hut.");
      __result = false;
      return false;
   }

   /// <summary>Puts the player back inside the hut if they walk out carrying tools.
   /// Only the local player, and only while inside Britannia.</summary>
   public class ToolWatch : MonoBehaviour
   {
      private Vector3 lastInside;
      private bool haveInside;
      private float checkAt;

      private void Update()
      {
         // Checks at most every 0.2 seconds.
         if (Time.time < checkAt) return;
         checkAt = Time.time + 0.2f;
         var me = Player.m_localPlayer;
         if (me == null || !Active || me.IsDead() || me.IsTeleporting() || Settlements.Get(Hut) == null)
         {
            // With no usable state, the remembered inside point is dropped, so after death or
            // teleport the player is never pulled back to a stale spot.
            haveInside = false;
            return;
         }

         var here = me.transform.position;
         if (AroundHut(here)) { lastInside = here; haveInside = true; return; }
         // A player never seen inside the hut is not pulled back, and neither is a player carrying
         // no tools.
         if (!haveInside || !System.Linq.Enumerable.Any(me.GetInventory().GetAllItems(), IsTool)) return;

         var body = me.GetComponent<Rigidbody>();
         // Velocity is zeroed before the move so the player doesn't carry momentum past the edge
         // again.
         if (body != null) body.velocity = Vector3.zero;
         me.transform.position = lastInside;
         Say(me, "Put the tools away in the chest of Iolo's hut before thou leavest.");
      }
   }

   /// <summary>The carrot and turnip gardened in Britannia stand for reagents.</summary>
   private static readonly System.Collections.Generic.Dictionary<string, int> Reagents = new()
   {
      { "Carrot", 1 },
      { "Turnip", 2 },
   };

   /// <summary>Britannia's wild reagents: a thistle is blood moss and a mushroom
   /// is spider silk.</summary>
   private static readonly System.Collections.Generic.Dictionary<string, int> WildReagents = new()
   {
      { "Thistle", BloodMoss },
      { "Mushroom", SpiderSilk },
      { "MushroomYellow", SpiderSilk },
      { "MushroomBlue", SpiderSilk },
      { "MushroomMagecap", SpiderSilk },
      { "MushroomJotunPuffs", SpiderSilk },
   };

   /// <summary>Wild reagents (see WildReagents).</summary>
   private const int SpiderSilk = 3;
   /// <summary>
   /// The reagent numbers are keys passed to UltimaItems.Map.Reagent.
   /// </summary>
   private const int BloodMoss = 4;

   /// <summary>The colour given to the lights and particles of a growth that
   /// stands for blood moss.</summary>
   private static readonly Color BloodGlow = new(0.32f, 0.01f, 0.01f);

   /// <summary>Makes a gathered reagent plant yield the Britannia drop it stands
   /// for.</summary>
   private static void PickableAwake_Postfix(Pickable __instance)
   {
      if (!Active || __instance.m_itemPrefab == null) return;
      string source = __instance.m_itemPrefab.name;
      if (!Reagents.TryGetValue(source, out int reagent)
         && !WildReagents.TryGetValue(source, out reagent)) return;
      var item = UltimaItems.Map?.Reagent(reagent);
      var prefab = item == null ? null : ObjectDB.instance?.GetItemPrefab(item.Prefab);
      // If no matching prefab is found, the original drop stays.
      if (prefab != null) __instance.m_itemPrefab = prefab;
      // Only wild growths change their look, and only when Recolour.Draws is set; garden crops
      // keep their vanilla look.
      if (WildReagents.ContainsKey(source) && Recolour.Draws) WildLook(__instance, reagent);
   }

   /// <summary>Wild growths pass for what they stand for: one standing for
   /// spider silk is hidden and drawn anew, and one standing for blood moss
   /// is given a red glow.</summary>
   private static void WildLook(Pickable p, int reagent)
   {
      if (reagent == SpiderSilk)
      {
         var looks = p.transform.Find("visual") ?? p.transform;
         // Hidden renderers and lights are included, so nothing of the original growth shows
         // through the new visual.
         foreach (var renderer in p.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
         foreach (var light in p.GetComponentsInChildren<Light>(true)) light.enabled = false;
         Furnishings.Visual("BoneFragments", 1f, looks);
      }
      else if (reagent == BloodMoss)
      {
         foreach (var light in p.GetComponentsInChildren<Light>(true)) light.color = BloodGlow;
         foreach (var system in p.GetComponentsInChildren<ParticleSystem>(true))
         {
            var main = system.main;
            main.startColor = BloodGlow;
            var renderer = system.GetComponent<ParticleSystemRenderer>();
            if (renderer == null) continue;
            // Reading .material makes a per-renderer copy, so the recolour affects only this
            // growth.
            var material = renderer.material;
            foreach (string property in new[] { "_Color", "_TintColor", "_EmissionColor" })
               if (material.HasProperty(property)) material.SetColor(property, BloodGlow);
         }
      }
   }

}
