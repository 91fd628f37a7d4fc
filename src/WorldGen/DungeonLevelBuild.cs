/*
 * Turns one dungeon level's plan into scene objects under a single root placed at the dungeon
 * centre and the level's height. The constructor plans this level and the one above, then builds a
 * merged shell mesh split into one sub-mesh per Sub value. It then instantiates each planned
 * feature and applies the entrance's open doors. Built doors stay listed so Refresh can re-show
 * them from the entrance without rebuilding. Door, climb and fountain components keep dungeon and
 * level indices and call Dungeons or the entrance when used.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Bretaheim.WorldGen.Core;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Bretaheim.WorldGen;

/// <summary>Builds one level of one dungeon as a single parent object.
/// The collision shell is ONE merged mesh whose triangles are grouped by
/// sub-mesh, one per material. The collider lives on the static_solid layer.
/// Decorations are plain copies of standing vanilla pieces with this mod's
/// looks applied at construction.
/// </summary>
public class DungeonLevelBuild
{
	public readonly int D;
	public readonly int Level;
	public readonly DungeonLevelPlan Plan;
	/// <summary>The entrance revision this build came from.</summary>
	public readonly int Revision;

	/// <summary>This build's doors, for the refresh.</summary>
	private readonly List<DungeonDoor> doors = [];
	private readonly GameObject root;
	private const int Margin = 11;

	public DungeonLevelBuild(int d, int level, DungeonEntrance e)
	{
		D = d;
		Level = level;
		Revision = e.Revision;
		Stopwatch sw = Stopwatch.StartNew();
		byte[] cells = e.Cells;
		Dictionary<(int, int, int, int), byte> changes = e.Changes();
		Plan = Dungeons.Planner.Level(d, level, cells, changes);
		// the level above supplies the shaft-holes in this level's ceiling
		DungeonLevelPlan above = level > 0 ? Dungeons.Planner.Level(d, level - 1, cells, changes) : null;
		// A dungeon with no centre is built around the world origin.
		Vector2 c = Dungeons.Centre(d) ?? Vector2.zero;

		root = new GameObject(string.Format("u5_dungeon_{0}_{1}", Dungeons.Name(d), level));
		root.transform.position = new Vector3(c.x, Dungeons.LevelY(level), c.y);
		int tris = BuildMesh(above);
		int objects = BuildFeatures(e);
		Refresh(e);
		Plugin.Log.LogInfo($"Built {Dungeons.Name(d)} level {level} (rev {Revision}): {tris} triangles, {objects} objects in {sw.ElapsedMilliseconds} ms");
	}

	public void Destroy()
	{
		if (root != null)
		{
			Object.Destroy(root);
		}
	}

	/// <summary>Re-applies this entrance's open doors onto this build in
	/// place.</summary>
	public void Refresh(DungeonEntrance e)
	{
		if (doors.Count == 0)
		{
			return;
		}
		// Keys are (level, u, v) with u and v already wrapped when each door was built; doors
		// destroyed since then are skipped by the null check.
		HashSet<(int, int, int)> open = e.OpenDoors();
		foreach (DungeonDoor door in doors)
		{
			if (door != null)
			{
				door.Show(open.Contains((Level, door.U, door.V)));
			}
		}
	}

	/// <summary>
	/// Each member is one sub-mesh and one material slot; Count is only the number of slots.
	/// </summary>
	private enum Sub { Stone, Earth, Planks, Water, Lava, Wall, Ceiling, Count }

	private static Sub FloorOf(DTile c) => c switch
	{
		DTile.Lava => Sub.Lava,
		DTile.Water => Sub.Water,
		DTile.Planks => Sub.Planks,
		DTile.Earth => Sub.Earth,
		_ => Sub.Stone,
	};

	// a tile is 2x2 units

	private static float X(int x) => (x - 44) * 2f;
	/// <summary>
	/// X grows with x and Z shrinks as v grows, both centred on tile 44: x 45 gives 2 and v 45
	/// gives -2, so row v spans Z(v+1) to Z(v).
	/// </summary>
	private static float Z(int v) => (44 - v) * 2f;

	private class MeshParts
	{
		public readonly List<Vector3> V = [];
		public readonly List<Vector3> N = [];
		public readonly List<Vector2> UV = [];
		public readonly List<int>[] T = [.. System.Linq.Enumerable.Range(0, (int)Sub.Count).Select(_ => new List<int>())];

		/// <summary>
		/// Adds four vertices sharing normal n and two triangles to sub-mesh s. Flat faces map UVs
		/// from x and z, faces along x from z and y, the rest from x and y. All are halved so one
		/// texture repeat covers one 2-unit tile.
		/// </summary>
		public void Quad(Sub s, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 n)
		{
			int i = V.Count;
			foreach (Vector3 p in new[] { a, b, c, d })
			{
				V.Add(p);
				N.Add(n);
				UV.Add(Mathf.Abs(n.y) > 0.5f ? new Vector2(p.x / 2f, p.z / 2f) : new Vector2((Mathf.Abs(n.x) > 0.5f ? p.z : p.x) / 2f, p.y / 2f));
			}
			// make the winding agree with the supplied normal either way
			bool keep = Vector3.Dot(Vector3.Cross(b - a, c - a), n) > 0;
			List<int> t = T[(int)s];
			if (keep)
			{
				t.AddRange([i, i + 1, i + 2, i, i + 2, i + 3]);
			}
			else
			{
				t.AddRange([i, i + 2, i + 1, i, i + 3, i + 2]);
			}
		}
	}

	private int BuildMesh(DungeonLevelPlan above)
	{
		// The scan reaches 11 tiles past each side of the plan; Open treats anything beyond that
		// band as closed, so the outermost open tiles always get walls.
		const int Lo = -Margin;
		const int Hi = DungeonLevelPlan.Tiles + Margin;
		// Rooms span 0 to H-2 = 6, floor shafts drop to -2 and ceiling shafts rise to H = 8.
		const float H = 8f;
		MeshParts m = new();

		bool Open(int x, int v) => x >= Lo && v >= Lo && x < Hi && v < Hi && Plan.ClassAt(x, v) != default(DTile);

		for (int v = Lo; v < Hi; v++)
		{
			// floor and ceiling: runs of equal material along the row
			int run = -1;
			Sub runMat = Sub.Stone;
			int ceilingRun = -1;
			// x runs one past the last tile so any run still open is flushed at x == Hi, where
			// openFloor is forced false.
			for (int x = Lo; x <= Hi; x++)
			{
				bool openFloor = x < Hi && Open(x, v);
				bool hasFloor = openFloor && !Plan.FloorHole(x, v);
				Sub mat = hasFloor ? FloorOf(Plan.ClassAt(x, v)) : Sub.Stone;
				// A run closes at the first tile without floor or with another material; Stone at
				// x 3 to 5 then Water at 6 emits one stone quad from X(3) to X(6).
				if (run >= 0 && (!hasFloor || mat != runMat))
				{
					Flat(m, runMat, X(run), X(x), Z(v + 1), Z(v), 0, Vector3.up);
					run = -1;
				}
				if (hasFloor && run < 0)
				{
					run = x;
					runMat = mat;
				}

				// Ceilings follow open tiles regardless of material and break only at ceiling
				// holes, giving one downward quad per unbroken stretch at height 6.
				bool ceilHere = openFloor && !Plan.CeilingHole(x, v);
				if (ceilingRun >= 0 && !ceilHere)
				{
					Flat(m, Sub.Ceiling, X(ceilingRun), X(x), Z(v + 1), Z(v), H - 2, Vector3.down);
					ceilingRun = -1;
				}
				if (ceilHere && ceilingRun < 0)
				{
					ceilingRun = x;
				}
			}

			// cells: walls toward closed neighbours, shafts through floor and ceiling holes
			for (int x = Lo; x < Hi; x++)
			{
				if (!Open(x, v))
				{
					continue;
				}
				float x0 = X(x), x1 = X(x + 1), z0 = Z(v), z1 = Z(v + 1);
				// Each wall sits on the shared edge and faces back into this open tile: neighbour
				// v-1 lies toward +Z, so its wall stands at z0 facing -Z.
				if (!Open(x, v - 1))
				{
					Wall(m, x0, z0, x1, z0, 0, H - 2, Vector3.back);
				}
				if (!Open(x, v + 1))
				{
					Wall(m, x0, z1, x1, z1, 0, H - 2, Vector3.forward);
				}
				if (!Open(x + 1, v))
				{
					Wall(m, x1, z1, x1, z0, 0, H - 2, Vector3.left);
				}
				if (!Open(x - 1, v))
				{
					Wall(m, x0, z1, x0, z0, 0, H - 2, Vector3.right);
				}
				// A floor hole is lined from the floor down 2 units; a ceiling hole is lined from
				// 6 up to 8.
				if (Plan.FloorHole(x, v))
				{
					Shaft(m, x0, x1, z1, z0, -2f, 0);
				}
				if (Plan.CeilingHole(x, v))
				{
					Shaft(m, x0, x1, z1, z0, H - 2, H);
					// The cap sits just under 8 unless the level above has a floor hole on the
					// same tile, which leaves the shaft open upward.
					if (above == null || !above.FloorHole(x, v))
					{
						Flat(m, Sub.Ceiling, x0, x1, z1, z0, H - 0.02f, Vector3.down);
					}
				}
			}
		}

		// 32-bit indices let the merged shell exceed 65,535 vertices.
		Mesh mesh = new() { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
		mesh.SetVertices(m.V);
		mesh.SetNormals(m.N);
		mesh.SetUVs(0, m.UV);
		// Every Sub slot gets a sub-mesh even when empty, so sub-mesh index equals the Sub value
		// that the material array is read against.
		mesh.subMeshCount = (int)Sub.Count;
		int tris = 0;
		for (int s = 0; s < (int)Sub.Count; s++)
		{
			mesh.SetTriangles(m.T[s], s);
			tris += m.T[s].Count / 3;
		}
		mesh.RecalculateBounds();

		GameObject shell = new("shell");
		shell.layer = LayerMask.NameToLayer("static_solid");
		shell.transform.SetParent(root.transform, false);
		MeshFilter mf = shell.AddComponent<MeshFilter>();
		mf.sharedMesh = mesh;
		// The same mesh is drawn and collided against; only the renderer is skipped without a
		// graphics device.
		MeshCollider mc = shell.AddComponent<MeshCollider>();
		mc.sharedMesh = mesh;
		if (!headless)
		{
			MeshRenderer r = shell.AddComponent<MeshRenderer>();
			r.sharedMaterials = DungeonLooks.Materials(Plan.Style);
		}
		return tris;
	}

	/// <summary>
	/// True when Unity reports no graphics device; renderers, fire looks and fields are then left
	/// out.
	/// </summary>
	private static readonly bool headless = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;

	private static void Flat(MeshParts m, Sub s, float x0, float x1, float z0, float z1, float y, Vector3 n)
	{
		m.Quad(s, new(x0, y, z0), new(x0, y, z1), new(x1, y, z1), new(x1, y, z0), n);
	}

	private static void Wall(MeshParts m, float xa, float za, float xb, float zb, float y0, float y1, Vector3 n)
	{
		m.Quad(Sub.Wall, new(xa, y0, za), new(xa, y1, za), new(xb, y1, zb), new(xb, y0, zb), n);
	}

	private static void Shaft(MeshParts m, float x0, float x1, float zs, float zn, float y0, float y1)
	{
		Wall(m, x0, zn, x1, zn, y0, y1, Vector3.back);
		Wall(m, x0, zs, x1, zs, y0, y1, Vector3.forward);
		Wall(m, x1, zs, x1, zn, y0, y1, Vector3.left);
		Wall(m, x0, zs, x0, zn, y0, y1, Vector3.right);
	}

	private Vector3 Local(int u, int v, float y = 0)
	{
		(float lx, float lz) = DungeonLevelPlan.Local(u, v);
		return new(lx, y, lz);
	}

	/// <summary>Copies a standing vanilla piece from its template, or null when it isn't there.</summary>
	private GameObject Copy(string prefab, Vector3 local, Quaternion rot, Vector3 scale, Transform parent = null)
	{
		// Parents to root unless another parent is given, and activates the copy whatever the
		// template's own state. A null return makes the feature cases that depend on it skip that
		// feature uncounted.
		GameObject template = Structures.Template(prefab);
		if (template == null)
		{
			return null;
		}
		GameObject go = Object.Instantiate(template, parent ?? root.transform);
		go.transform.localPosition = local;
		go.transform.localRotation = rot;
		go.transform.localScale = scale;
		go.SetActive(true);
		return go;
	}

	private int BuildFeatures(DungeonEntrance e)
	{
		// n only feeds the build log line.
		int n = 0;
		foreach (DFeature f in Plan.Features)
		{
			switch (f.Kind)
			{
				case DFeatureKind.Prop:
				{
					Placement p = f.Piece;
					Quaternion rot = Quaternion.Euler(0, p.Yaw, 0);
					// Turned pieces apply tilt, spin and roll after the yaw, in that
					// multiplication order.
					if (p.Turned)
					{
						rot *= Quaternion.Euler(p.Tilt, 0, 0) * Quaternion.Euler(0, p.Spin, 0) * Quaternion.Euler(0, 0, p.Roll);
					}
					GameObject go = Copy(p.Prefab, new(p.X, p.Y, p.Z), rot, p.Scaled ? new(p.SX, p.SY, p.SZ) : Vector3.one);
					if (go == null)
					{
						break;
					}
					if (p.Look != null)
					{
						Looks.Apply(go, p.Look);
					}
					if (!headless)
					{
						// A prefab name mentioning a fire source gets burning looks, and only when
						// rendering.
						if (p.Prefab.Contains("torch") || p.Prefab.Contains("brazier") || p.Prefab.Contains("fire_pit") || p.Prefab.Contains("hearth"))
						{
							DungeonLooks.Burn(go);
						}
					}
					n++;
					break;
				}
				case DFeatureKind.LadderUp:
				{
					// At 8.1 units the ladder reaches just past the shaft top at 8, so it shows
					// through the ceiling hole.
					GameObject ld = Ladder(Local(f.U, f.V), 8.1f);
					// Dir -1 climbs up and 1 climbs down; the hover text relies on this sign.
					Climb(ld, f, -1, false, "Climb up");
					n++;
					break;
				}
				// A pit follows the ladder-down path and differs only in its verb.
				case DFeatureKind.LadderDown:
				case DFeatureKind.Pit:
				{
					// an iron grate covers the shaft
					GameObject grate = Copy("iron_grate", Local(f.U, f.V, -0.1f) + new Vector3(0, 0, -0.33333334f), Quaternion.Euler(90, 0, 0), new(1, 0.6666667f, 1));
					if (grate == null)
					{
						break;
					}
					// The grate is laid flat by the 90-degree X turn and carries the climb-down
					// interaction itself.
					Climb(grate, f, 1, false, f.Kind == DFeatureKind.Pit ? "Climb down the pit" : "Climb down");
					n++;
					break;
				}
				case DFeatureKind.Grapple:
				{
					GameObject mast = Copy("wood_pole2", Local(f.U, f.V, 4.5f), Quaternion.identity, new(0.12f, 1.5f, 0.12f));
					if (mast == null)
					{
						break;
					}
					Climb(mast, f, -1, true, "Climb up (grapple)");
					n++;
					break;
				}
				case DFeatureKind.Fountain:
				{
					GameObject fo = new("fountain");
					fo.transform.SetParent(root.transform, false);
					fo.transform.localPosition = Local(f.U, f.V);
					fo.layer = LayerMask.NameToLayer("piece_nonsolid");
					BoxCollider bc = fo.AddComponent<BoxCollider>();
					bc.size = new(2.2f, 2f, 2.2f);
					bc.center = new(0, 1, 0);
					// Only the low four bits pick the fountain's effect, so value 0x13 gives Kind
					// 3, which falls to the random-harm case.
					fo.AddComponent<DungeonFountain>().Kind = f.Value & 15;
					n++;
					break;
				}
				case DFeatureKind.Door:
				{
					GameObject dr = new("door");
					dr.transform.SetParent(root.transform, false);
					// Any yaw other than exactly 90 shuts along 0.
					float shutYaw = f.Yaw == 90 ? 90f : 0;
					Quaternion yaw = Quaternion.Euler(0, shutYaw, 0);
					// the gate pivots on its own X=-1 column
					dr.transform.localPosition = Local(f.U, f.V) + yaw * new Vector3(-1, 0, 0);
					dr.transform.localRotation = yaw;
					// The gate sits +1 along X inside the pivot, cancelling the -1 offset, so at
					// the shut yaw it is centred on the tile while Show rotates the pivot.
					Copy("darkwood_gate", new(1, 0, 0), Quaternion.identity, new(1, 1.4f, 1), dr.transform);
					DungeonDoor door = dr.AddComponent<DungeonDoor>();
					// U and V are wrapped by Mod against Tiles here, so they match the keys
					// Refresh looks up.
					door.Init(D, Level, DungeonLevelPlan.Mod(f.U, DungeonLevelPlan.Tiles), DungeonLevelPlan.Mod(f.V, DungeonLevelPlan.Tiles), f.Lock, shutYaw);
					doors.Add(door);
					n++;
					break;
				}
				case DFeatureKind.Secret:
				{
					Quaternion yaw = Quaternion.Euler(0, f.Yaw, 0);
					// The slab stands one unit ahead along its yaw, at the edge of the 2-unit
					// tile, raised 3 and scaled thin.
					Vector3 pos = Local(f.U, f.V) + yaw * new Vector3(0, 0, 1);
					GameObject w = Copy("stone_wall_4x2", pos + Vector3.up * 3, yaw, new(1.4f, 3f, 0.3f));
					if (w == null)
					{
						break;
					}
					Looks.Apply(w, "rune");
					// The secret keeps the feature's cell and value so a hit can check and rewrite
					// that cell.
					w.AddComponent<DungeonSecret>().Init(D, Level, f.Cell, f.Value);
					n++;
					break;
				}
				case DFeatureKind.Field:
				{
					if (!headless)
					{
						// A value whose high nibble is 0x80 gets a 14-unit field, any other a
						// 2-unit one; fields are counted only when drawn.
						float size = (f.Value & 0xf0) == 0x80 ? 14f : 2f;
						DungeonLooks.Field(root.transform, Local(f.U, f.V, 3f), new(size, 6f, size), DungeonInfo.Field(f.Value));
						n++;
					}
					break;
				}
			}
		}
		return n;
	}

	/// <summary>A ladder pierces the ceiling.</summary>
	private GameObject Ladder(Vector3 at, float height)
	{
		// This local shadows the field, so this.root names the level root.
		GameObject root = new("ladder");
		root.transform.SetParent(this.root.transform, false);
		root.transform.localPosition = at;
		foreach (int side in new[] { -1, 1 })
		{
			Copy("wood_pole2", new(side * 0.45f, height / 2, 0), Quaternion.identity, new(0.25f, height / 2, 0.25f), root.transform);
		}
		// Rungs go every 0.4 from 0.3 while below height minus 0.2; for 8.1 that is about 19
		// rungs.
		for (float y = 0.3f; y < height - 0.2f; y += 0.4f)
		{
			Copy("wood_beam_1", new(0, y, 0), Quaternion.identity, new(0.96f, 0.25f, 0.25f), root.transform);
		}
		Looks.Apply(root, "passable");
		return root;
	}

	private void Climb(GameObject go, DFeature f, int dir, bool grapple, string verb)
	{
		DungeonClimb c = go.AddComponent<DungeonClimb>();
		c.D = D;
		c.Level = Level;
		c.U = f.U;
		c.V = f.V;
		c.Dir = dir;
		c.Grapple = grapple;
		c.Verb = verb;
	}
}

/// <summary>A ladder, a grapple mast or a pit the hero climbs through.</summary>
public class DungeonClimb : MonoBehaviour, Hoverable, Interactable
{
	public int D;
	public int Level;
	public int U;
	public int V;
	public int Dir;
	public bool Grapple;
	public string Verb;

	public bool Interact(Humanoid user, bool hold, bool alt)
	{
		if (hold || user is not Player p || p != Player.m_localPlayer)
		{
			return false;
		}
		Dungeons.Climb(p, D, Level, U, V, Dir, Grapple);
		return true;
	}

	public bool UseItem(Humanoid user, ItemDrop.ItemData item)
	{
		return false;
	}

	/// <summary>
	/// Climbing up from level 0 without a grapple shows Leave and the dungeon name instead of Verb.
	/// </summary>
	public string GetHoverText() => Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] " + (Dir < 0 && Level == 0 && !Grapple ? "Leave " + Dungeons.Name(D) : Verb));
	public string GetHoverName() => Verb;
	public float GetHoverOffset() => 0.5f;
}

/// <summary>A fountain that cures poison, heals, cleanses or hurts.</summary>
public class DungeonFountain : MonoBehaviour, Hoverable, Interactable
{
	public int Kind;
	private static Data.DataOvl Ovl => Plugin.U5.Ovl;

	public bool Interact(Humanoid user, bool hold, bool alt)
	{
		if (hold || user is not Player hero || hero != Player.m_localPlayer)
		{
			return false;
		}
		string sign = Ovl.CStr(30488).Trim();
		switch (Kind)
		{
			// Kind 0 removes poison, 1 heals to full, 2 calls Hurt with no damage and the poison
			// flag, and 3 to 15 deal random harm.
			case 0:
				hero.GetSEMan().RemoveStatusEffect("Poison".GetStableHashCode(), false);
				hero.Message(MessageHud.MessageType.Center, sign + "\n" + Ovl.CStr(30502).Trim(), 0, null);
				break;
			case 1:
				hero.Heal(hero.GetMaxHealth(), true);
				hero.Message(MessageHud.MessageType.Center, sign + "\n" + Ovl.CStr(30510).Trim(), 0, null);
				break;
			case 2:
				Dungeons.Hurt(hero, 0, poison: true, fire: false);
				hero.Message(MessageHud.MessageType.Center, sign + "\n" + Ovl.CStr(30520).Trim(), 0, null);
				break;
			default:
				// Next(0, 8) yields 0 to 7; a roll of 0 hurts nothing but still shows the message.
				int harm = new System.Random().Next(0, 8);
				if (harm > 0)
				{
					Dungeons.Hurt(hero, harm, poison: false, fire: false);
				}
				hero.Message(MessageHud.MessageType.Center, sign + "\n" + Ovl.CStr(30532).Trim(), 0, null);
				break;
		}
		return true;
	}

	public bool UseItem(Humanoid user, ItemDrop.ItemData item)
	{
		return false;
	}

	public string GetHoverText() => Localization.instance.Localize("A fountain\n[<color=yellow><b>$KEY_Use</b></color>] Drink");
	public string GetHoverName() => "A fountain";
	public float GetHoverOffset() => 0.5f;
}
