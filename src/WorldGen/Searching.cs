/*
 * SearchableStump registers itself in a static list for its lifetime, removes hover text from its
 * model, and when the local player presses E it searches around itself. Search finds the nearest
 * hidden LootSpot within a horizontal reach and 1.5 units of height. It hands that spot to
 * Treasure.Take with a prefix built from two overlay strings, or else shows a nothing-found
 * message. FurnitureAt picks the message id for a spot: a nearby Fermenter counts as a barrel,
 * then a stump, else TownFurniture.At decides.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Bretaheim.WorldGen;

public class SearchableStump : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// Shared by all stumps; entries are added in Awake and removed in OnDestroy.
    /// </summary>
    public static readonly List<SearchableStump> All = new List<SearchableStump>();

    private void Awake()
    {
        All.Add(this);

        // Drop any hover text the model carries.
        foreach (HoverText stale in GetComponentsInChildren<HoverText>(true))
        {
            // Includes inactive children, so no hover text from the model competes with this
            // component's own.
            Destroy(stale);
        }
    }

    private void OnDestroy() => All.Remove(this);

    public string GetHoverText() => Searching.SearchHover("Stump");

    public string GetHoverName() => "Stump";

    public float GetHoverOffset() => 0.5f;

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    /// <summary>E on a stump searches it.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Held presses, non-players and players other than the local one are refused.
        if (hold || !(user is Player player) || player != Player.m_localPlayer)
        {
            return false;
        }

        Searching.Search(transform.position, Searching.TileReach, Searching.SInTheStump, player);
        return true;
    }
}

/// <summary>
/// Searching furniture for whatever the hand-written tables hid in that spot.
/// </summary>
public static class Searching
{
    /// <summary>
    /// Ids of overlay strings passed to Search and used by FurnitureAt.
    /// </summary>
    public const int SUnderTheBed = 35274;
    public const int SInTheBarrel = 35238;
    public const int SInTheStump = 35152;
    private const int SThouDostFind = 35384;
    public const float BedReach = 2.3f;
    public const float TileReach = 1.2f;

    /// <summary>Whether a prefab is a bed.</summary>
    public static bool IsBed(string prefab) => prefab == "bed" || prefab == "piece_bed02";

    private static string Prefix(int where)
    {
        Bretaheim.Data.DataOvl ovl = Plugin.U5.Ovl;
        // Joins the place text and the finding text, turns newlines into spaces, trims, and adds
        // one trailing space so the following text stays separate.
        return (ovl.CStr(where) + ovl.CStr(SThouDostFind)).Replace("\n", " ").Trim() + " ";
    }

    public static void Search(Vector3 at, float reach, int where, Player player)
    {
        // Reach is measured on the ground plane (x and z) with a separate 1.5-unit height limit.
        // The nearest match is then picked by full 3D distance.
        LootSpot found = UnityEngine.Object.FindObjectsByType<LootSpot>(FindObjectsSortMode.None)
                                           .Where(s => s != null && s.IsHidden
                                                       && Mathf.Abs(s.transform.position.y - at.y) < 1.5f
                                                       && new Vector2(s.transform.position.x - at.x,
                                                                      s.transform.position.z - at.z).magnitude < reach)
                                           .OrderBy(s => Vector3.Distance(s.transform.position, at))
                                           .FirstOrDefault();
        if (found != null)
        {
            Treasure.Take(found, player, Prefix(where));
            return;
        }

        // The same prefix is followed by the nothing-of-note text when no hidden spot is in reach.
        player.Message(MessageHud.MessageType.Center, Prefix(where) + Plugin.U5.Ovl.CStr(Treasure.SNothingOfNote).Trim());
    }

    /// <summary>
    /// What furniture stands next to a spot: a barrel, a stump, or else what the town furniture reports.
    /// </summary>
    public static int FurnitureAt(Vector3 at)
    {
        // The same nearness rule as Search, with the fixed tile reach.
        bool near(Component c) => c != null
                                  && new Vector2(c.transform.position.x - at.x,
                                                 c.transform.position.z - at.z).magnitude < TileReach
                                  && Mathf.Abs(c.transform.position.y - at.y) < 1.5f;

        // Barrels are checked first, so a spot near both a fermenter and a stump counts as a
        // barrel.
        if (UnityEngine.Object.FindObjectsByType<Fermenter>(FindObjectsSortMode.None).Any(near))
        {
            return SInTheBarrel;
        }

        if (SearchableStump.All.Any(near))
        {
            return SInTheStump;
        }

        return TownFurniture.At(at);
    }

    /// <summary>The hover text for something that can be searched.</summary>
    public static string SearchHover(string name)
        => Localization.instance.Localize(name + "\n[<color=yellow><b>$KEY_Use</b></color>] Search");
}
