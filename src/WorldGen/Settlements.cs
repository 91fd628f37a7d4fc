using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Bretaheim.Data;
using Bretaheim.WorldGen.Core;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Bretaheim.WorldGen;

/// <summary>
/// The towns. Each chosen location is planned on the ground it stands on, and its pieces
/// are spawned zone by zone as the world is generated.
/// </summary>
public static class Settlements {
	// Flag set on the pieces we place, so the game never wears them away.
	public const string FixedKey = "u5_fixed";

	// Climbable pieces: the anchor point and the verb shown for it, kept in the ZDO.
	public const string ClimbKey = "u5_climb";
	public const string ClimbVerbKey = "u5_climb_verb";

	// Scaling: an appearance change, set on a piece after it is instantiated.
	public const string ScaleKey = "u5_scale";

	// Locked doors and containers.
	public const string LockKey = "u5_lock";

	// The look a piece is given, applied by Looks.
	public const string LookKey = "u5_look";

	private static Core.TownTiles tiles;
	private static Core.PieceGeometry geo;

	public static Core.TownTiles Tiles => tiles;
	private static System.Type clearAreaType;

	/// <summary>
	/// Margin added around a town when its area is cleared of the wild world's objects.
	/// </summary>
	private const float ClearMargin = 20f;

	/// <summary>
	/// The smallest gap kept between two towns' edges when the ground asks for more room
	/// than the towns have.
	/// </summary>
	private const float SiteGap = 16f;

	/// <summary>Placed towns, in plan order.</summary>
	public static List<Built> All { get; private set; } = new List<Built>();

	/// <summary>A town's pieces, by the game zone they are spawned into.</summary>
	private static Dictionary<Vector2s, List<(Built Site, Core.Placement Piece)>> byZone = new Dictionary<Vector2s, List<(Built Site, Core.Placement Piece)>>();

	/// <summary>Shell pieces, grouped by location and game zone.</summary>
	private static Dictionary<(int Location, Vector2s Zone), List<Core.Placement>> shells = new Dictionary<(int Location, Vector2s Zone), List<Core.Placement>>();

	public static void Install(Harmony harmony) {
		clearAreaType = AccessTools.Inner(typeof(ZoneSystem), "ClearArea");
		MethodInfo place = AccessTools.Method(typeof(ZoneSystem), "PlaceLocations");
		// If either game member is missing, the postfix is never patched in, and no towns spawn,
		// although they can still be planned.
		if (place == null || clearAreaType == null) {
			Plugin.Log.LogError("Settlements not installed: ZoneSystem.PlaceLocations/ClearArea not found");
			return;
		}
		harmony.Patch(place, postfix: new HarmonyMethod(typeof(Settlements), nameof(PlaceLocations_Postfix)));
	}

	/// <summary>
	/// Plans the towns and the ground each is standing on, and hands the sites to the
	/// overworld's and the underworld's shapes.
	/// </summary>
	public static void Prepare(Core.BritanniaShape shape, Core.BritanniaShape under, List<Core.Poi> pois) {
		All = new List<Built>();
		// All three collections are replaced, not cleared, on every Prepare, so the towns of a
		// previous world do not carry over.
		byZone = new Dictionary<Vector2s, List<(Built, Core.Placement)>>();
		shells = new Dictionary<(int Location, Vector2s Zone), List<Core.Placement>>();
		string list = Plugin.BuildSettlements.Value.Trim();
		bool combineAll = Plugin.CombinedShells.Value.Trim() == "*";
		HashSet<int> combined = combineAll
			? new HashSet<int>()
			: new HashSet<int>(Plugin.CombinedShells.Value.Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).Select(int.Parse));
		HashSet<int> wanted = new HashSet<int>(
			list.Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).Select(int.Parse));
		// When nothing is wanted, both shapes are given an empty site list so no earlier towns are
		// left behind. The collections were already reset above.
		if (wanted.Count == 0) {
			shape.SetSites(new Core.SettlementSite[0]);
			under?.SetSites(new Core.SettlementSite[0]);
			return;
		}
		// The mappings are loaded once and kept for the whole run.
		string dir = Path.Combine(Plugin.PluginDirectory, "mappings");
		// Both mapping files are read only on first use. After that, later calls and Planner reuse
		// the parsed copies.
		tiles = tiles ?? Core.TownTiles.Parse(File.ReadAllText(Path.Combine(dir, "town_tiles.json")));
		geo = geo ?? Core.PieceGeometry.Parse(File.ReadAllText(Path.Combine(dir, "piece_geometry.json")));
		Core.SettlementPlanner planner = new Core.SettlementPlanner(Plugin.U5, tiles, geo);

		PrepareOn(shape, pois.Where(p => !p.Underworld), wanted, combineAll, combined, planner);
		// The underworld's sites are prepared on its own shape.
		if (under != null) PrepareOn(under,
			pois.Where(p => p.Underworld), wanted, combineAll, combined, planner);
	}

	private static void PrepareOn(Core.BritanniaShape shape, IEnumerable<Core.Poi> pois, HashSet<int> wanted,
		bool combineAll, HashSet<int> combined, Core.SettlementPlanner planner) {

		List<Core.SettlementSite> sites = new List<Core.SettlementSite>();
		List<Core.Poi> chosen = pois
			.Where(p => p.Location > 0 && wanted.Contains(p.Location) && Plugin.U5.Location(p.Location).IsSettlement)
			.OrderBy(p => p.Location).ToList();
		// The centres start at the locations' tiles and are moved apart where the towns
		// would otherwise crowd one another.
		List<(float CentreX, float CentreZ, float Half)> desired = chosen.Select(p => {
			Data.Location loc = Plugin.U5.Location(p.Location);
			shape.TileCentre(loc.X, loc.Y, out float x, out float z);
			// Every town is spaced by a default plan's half-size, since the real plan depends on
			// the biome at the moved centre and is only made afterwards.
			return (x, z, new Core.SettlementPlan().HalfSize);
		}).ToList();
		// The moved list matches the chosen list index for index. The loop below relies on this to
		// pair each location with its new centre.
		Core.SiteLayout.Separate(desired, SiteGap, out var moved);
		for (int i = 0; i < chosen.Count; i++) {
			Core.Poi p = chosen[i];
			Data.Location loc = Plugin.U5.Location(p.Location);
			(float cx, float cz) = moved[i];
			if (cx != desired[i].CentreX || cz != desired[i].CentreZ)
				Plugin.Log.LogInfo($"{loc.Name} moved ({cx - desired[i].CentreX:0}, {cz - desired[i].CentreZ:0}) m to make room");
			Core.SettlementPlan plan = planner.Plan(loc, p.Kind, shape.Biome(cx, cz));
			Core.SettlementSite site = new Core.SettlementSite {
				Location = loc.Number, CentreX = cx, CentreZ = cz,
				Half = plan.HalfSize, Tile = plan.Tile, Base = SiteBase(shape, cx, cz, plan, tiles),
				Paint = plan.GroundPaint, Water = plan.Water,
				Basement = plan.HasBasement ? plan.Basement : null, Depth = plan.BasementDepth,
			};
			sites.Add(site);

			// The 30 m lift matches the one added to shape.Height in TrySpawnPoint. Site.Base is
			// measured before that lift.
			Built built = new Built { Location = loc, Plan = plan, Site = site, Origin = new Vector3(cx, Britannia.SeaLevel + site.Base, cz) };
			All.Add(built);
			foreach (Core.Placement t in plan.Pieces) {
				Vector2s zone = ZoneSystem.GetZone(built.Origin + new Vector3(t.X, 0f, t.Z));
				// Shell pieces of a combined town are grouped per zone and spawned as one
				// structure.
				if ((combineAll || combined.Contains(loc.Number)) && Structures.IsShell(t)) {
					if (!shells.TryGetValue((loc.Number, zone), out List<Core.Placement> group)) {
						shells[(loc.Number, zone)] = group = new List<Core.Placement>();
						if (!byZone.TryGetValue(zone, out List<(Built, Core.Placement)> zonePieces))
							byZone[zone] = zonePieces = new List<(Built, Core.Placement)>();
						zonePieces.Add((built, new Core.Placement { Prefab = "u5_structure", X = float.NaN }));
					}
					group.Add(t);
					continue;
				}
				if (!byZone.TryGetValue(zone, out List<(Built, Core.Placement)> pieces))
					byZone[zone] = pieces = new List<(Built, Core.Placement)>();
				pieces.Add((built, t));
			}
			Plugin.Log.LogInfo($"Planned {loc.Name}: {plan.Pieces.Count} pieces on ground {site.Base:0.0} m");
		}
		shape.SetSites(sites);
	}

	/// <summary>
	/// The ground at a town: the natural height averaged over its footprint and clamped,
	/// or the tile's water ground for a town on water. A town with a basement stands at
	/// least a metre above the basement's depth.
	/// </summary>
	private static float SiteBase(Core.BritanniaShape shape, float cx, float cz, Core.SettlementPlan plan,
		Core.TownTiles tiles) {
		// Averaged stepwise over the town's own footprint, on the natural height.
		const float step = 8f;
		double sum = 0; int n = 0;
		// With a half-size of 24 and an 8 m step, this samples 7 by 7 = 49 points from -24 to 24.
		// The loop always runs at least once, so n is never zero as long as the half-size is not
		// negative.
		for (float dz = -plan.HalfSize; dz <= plan.HalfSize; dz += step)
			for (float dx = -plan.HalfSize; dx <= plan.HalfSize; dx += step) {
				sum += shape.NaturalHeight(cx + dx, cz + dz);
				n++;
			}
		float natural = (float)(sum / n);
		// A water town uses the tile's recorded ground, or 1.5 m when the tile has none. A dry
		// town's average is clamped to the 1.5 to 60 m range.
		float ground = plan.HasWater
			? (tiles.WaterGround.TryGetValue(plan.Location.Number, out float tileHeight) ? tileHeight : 1.5f)
			: Mathf.Clamp(natural, 1.5f, 60f);
		// For example, with a ground of 2 m and a basement depth of 4 m, the site base becomes 5
		// m.
		return !plan.HasBasement ? ground : Mathf.Max(ground, plan.BasementDepth + 1f);
	}

	/// <summary>A planner over the loaded mappings.</summary>
	public static Core.SettlementPlanner Planner() {
		string dir = Path.Combine(Plugin.PluginDirectory, "mappings");
		tiles = tiles ?? Core.TownTiles.Parse(File.ReadAllText(Path.Combine(dir, "town_tiles.json")));
		geo = geo ?? Core.PieceGeometry.Parse(File.ReadAllText(Path.Combine(dir, "piece_geometry.json")));
		return new Core.SettlementPlanner(Plugin.U5, tiles, geo);
	}

	/// <summary>Whether a given location has been planned.</summary>
	public static bool IsBuilt(int location) => All.Any(b => b.Location.Number == location);

	public static Built Get(int location) => All.FirstOrDefault(b => b.Location.Number == location);

	/// <summary>The shell pieces of one location that fall in one game zone, if the merge is on for it.</summary>
	public static bool ShellPieces(int location, Vector2s zone, out List<Core.Placement> pieces) =>
		shells.TryGetValue((location, zone), out pieces);

	/// <summary>
	/// Where a new world's first arrival may stand: at the configured spawn town.
	/// </summary>
	public static bool TrySpawnPoint(out Vector3 pos) {
		pos = default;
		int at = Plugin.SpawnLocation.Value;
		Built site = All.FirstOrDefault(b => b.Location.Number == at);
		if (site == null) return false;
		// The point the plan chose for itself.
		if (site.Plan.HasSpawn) {
			pos = site.Origin + new Vector3(site.Plan.SpawnX, 0.3f, site.Plan.SpawnZ);
			return true;
		}
		Core.BritanniaShape shape = Britannia.ShapeAt(site.Site.CentreX, site.Site.CentreZ);
		// Each candidate point sits 60% of the blend band beyond the town's edge.
		float gap = site.Site.Half + site.Site.Blend * 0.6f;
		// Otherwise the dry point just outside the town that is nearest a path, or the
		// southern one when none is dry.
		(float, float)[] compass = { (0f, -gap), (0f, gap), (gap, 0f), (-gap, 0f) };
		// Only points higher than 1 m count as dry. The one closest to a path wins, and if none is
		// dry, the southern point is used.
		Vector3 step = compass.Select(o => new Vector3(site.Site.CentreX + o.Item1, 0f, site.Site.CentreZ + o.Item2))
			.Where(p => shape.Height(p.x, p.z) > 1f).OrderBy(p => shape.PathDistance(p.x, p.z))
			.DefaultIfEmpty(new Vector3(site.Site.CentreX, 0f, site.Site.CentreZ - gap)).First();
		pos = new Vector3(step.x,
			Britannia.SeaLevel + Mathf.Max(shape.Height(step.x, step.z), 0f) + 0.3f, step.z);
		return true;
	}

	private static void PlaceLocations_Postfix(Vector2s zoneID, IList clearAreas,
			ZoneSystem.SpawnMode mode, List<GameObject> spawnedObjects) {

		if (Britannia.Active == null) return;
		// Other spawn modes place nothing here, so no town pieces are duplicated outside full or
		// ghost generation.
		if (mode != ZoneSystem.SpawnMode.Full && mode != ZoneSystem.SpawnMode.Ghost) return;

		Vector3 center = ZoneSystem.GetZonePos(zoneID);

		// Clear an area around each town that could touch this zone, so the wild world's
		// objects do not grow through the walls.
		foreach (Built site in All) {
			float r = site.Site.Half + site.Site.Blend + ClearMargin;
			// The test is on a square, not a circle. The extra 32 m is half a 64 m zone, so any
			// zone whose square overlaps the cleared radius gets the clear area.
			if (Mathf.Abs(center.x - site.Origin.x) < r + 32f && Mathf.Abs(center.z - site.Origin.z) < r + 32f)
				clearAreas.Add(System.Activator.CreateInstance(clearAreaType, site.Origin, r));
		}

		// The people of the towns whose centre lies in this zone.
		foreach (Built site in All) {
			// Townsfolk spawn only with the zone holding the town's centre, so each town spawns
			// them once and not once per zone it covers.
			if (ZoneSystem.GetZone(site.Origin) != zoneID) continue;
			TownsfolkSpawner.Spawn(site, mode, spawnedObjects);
		}

		// The treasure of the towns near this zone, and the land's own.
		foreach (Built site in All)
			if (Mathf.Abs(center.x - site.Origin.x) < site.Site.Half + 64f &&
				Mathf.Abs(center.z - site.Origin.z) < site.Site.Half + 64f)
				Treasure.SpawnSettlement(site, zoneID, mode, spawnedObjects);
		Treasure.SpawnLand(zoneID, mode, spawnedObjects);

		// Clearing, townsfolk and treasure run before this check, so zones with no planned pieces
		// still get them.
		if (!byZone.TryGetValue(zoneID, out List<(Built Site, Core.Placement Piece)> pieces)) return;

		int placed = 0, missing = 0;
		foreach ((Built site, Core.Placement piece) in pieces) {
			GameObject prefab = ZNetScene.instance.GetPrefab(piece.Prefab);
			if (prefab == null) { missing++; continue; }

			// The combined shell structure is laid at the zone's centre.
			bool patch = piece.Prefab == "u5_structure";
			// The combined structure stands at the zone's centre and the town's height, not at a
			// piece offset, because its X is NaN and would yield a NaN position.
			Vector3 worldPos = patch
				? new Vector3(center.x, site.Origin.y, center.z)
				: site.Origin + new Vector3(piece.X, piece.Y, piece.Z);
			// Ghost spawns are bracketed by StartGhostInit and FinishGhostInit, and the object is
			// handed back through spawnedObjects. Full spawns are left in the world as they are.
			if (mode == ZoneSystem.SpawnMode.Ghost) ZNetView.StartGhostInit();
			Quaternion rot = Quaternion.Euler(0f, piece.Yaw, 0f);
			if (piece.Turned) rot = rot * Quaternion.Euler(piece.Tilt, 0f, 0f)
				* Quaternion.Euler(0f, piece.Spin, 0f) * Quaternion.Euler(0f, 0f, piece.Roll);
			// Unity multiplies rotations right to left, so a turned piece gets roll first, then
			// spin, then tilt, all in the piece's own frame, and only then the yaw about the
			// world's up axis. Reordering these factors changes the result for any piece with more
			// than one non-zero angle.
			GameObject go = Object.Instantiate(prefab, worldPos, rot);
			// The scale goes on after instantiating, and is kept in the ZDO.
			Vector3 scale = piece.Scaled ? new Vector3(piece.SX, piece.SY, piece.SZ) : Vector3.zero;
			if (piece.Scaled) go.transform.localScale = scale;
			ZDO zdo = go.GetComponent<ZNetView>()?.GetZDO();
			// A combined structure only records which town and zone it stands for, so its pieces
			// can be looked up again through ShellPieces. It gets none of the per-piece data
			// below, including the fixed flag.
			if (zdo != null && patch) {
				// Which location and zone the combined structure stands for.
				zdo.Set("u5_loc", site.Location.Number);
				zdo.Set("u5_zx", (int)zoneID.x);
				zdo.Set("u5_zy", (int)zoneID.y);
			} else if (zdo != null) {
				zdo.Set(FixedKey, true);
				if (piece.Scaled) zdo.Set(ScaleKey, scale);
				if (piece.Lock != null) zdo.Set(LockKey, piece.Lock);
				if (piece.Look != null) {
					zdo.Set(LookKey, piece.Look);
					Looks.Apply(go, piece.Look);
				}
				// The item a stand holds.
				if (piece.StandItem != null) zdo.Set(ZDOVars.s_item, piece.StandItem.GetStableHashCode());
				if (piece.Secret != 0) zdo.Set("u5_secret", piece.Secret);
				if (piece.Hidden != 0) zdo.Set("u5_hidden", piece.Hidden);
				if (piece.Text != null) zdo.Set(ZDOVars.s_text, piece.Text);
				// A container's initial contents.
				if (piece.Items != null) zdo.Set(ZDOVars.s_items, ContainerBytes(piece.Items));
				// The anchor point of a climbable piece, and its verb.
				if (piece.Climb) {
					zdo.Set(ClimbKey, site.Origin + new Vector3(piece.ClimbX, piece.ClimbY, piece.ClimbZ));
					zdo.Set(ClimbVerbKey, piece.ClimbVerb);
				}
				WearNTear wnt = go.GetComponent<WearNTear>();
				if (wnt != null) FixedPieces.Apply(wnt, zdo);
			}
			if (mode == ZoneSystem.SpawnMode.Ghost) {
				spawnedObjects.Add(go);
				ZNetView.FinishGhostInit();
			}
			placed++;
		}
		Plugin.Log.LogInfo($"Zone {zoneID}: spawned {placed} settlement pieces{(missing > 0 ? $", {missing} with unknown prefabs" : "")}");
	}

	/// <summary>
	/// A container's initial contents, serialised as an inventory.
	/// </summary>
	private static byte[] ContainerBytes(string[] items) {
		// The inventory is 6 by 4, so it holds 24 slots. Item names that ObjectDB does not know
		// are skipped without notice, and each item is added with a count of 1.
		Inventory inventory = new Inventory("u5", null, 6, 4);
		foreach (string name in items) {
			GameObject prefab = ObjectDB.instance?.GetItemPrefab(name);
			if (prefab != null) inventory.AddItem(prefab, 1);
		}
		ZPackage package = new ZPackage();
		inventory.Save(package);
		return package.GetArray();
	}

	/// <summary>A planned town: its location, plan, site and where it stands in the world.</summary>
	public class Built {
		public Data.Location Location;
		public Core.SettlementPlan Plan;
		public Core.SettlementSite Site;
		public Vector3 Origin;
		private TownWatch watch;
		/// <summary>
		/// The watch is created on first access and then kept for the rest of the town's life.
		/// </summary>
		public TownWatch Watch => watch ?? (watch = new TownWatch(this));
		public readonly Core.TownCrowd Crowd = new Core.TownCrowd();
	}
}
