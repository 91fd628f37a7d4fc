using System;
using System.Linq;
using Bretaheim.Data;
using Bretaheim.WorldGen.Core;   // the client's own plan of every settlement
using UnityEngine;

namespace Bretaheim.WorldGen {
  /// <summary>
  /// A night's lodging: renting a room records the settlement and the next
  /// morning on the player. A bed may then be slept in only if it lies in that
  /// settlement's inn rooms and the night has not yet ended; the settlement's
  /// plan is read on the client, and every refusal is explained.
  /// </summary>
  public static class Inns {
    private const string InnKey = "u5_inn";

    /// <summary>Take a room until the next morning.</summary>
    public static void Rent(Player p, ShopInfo s) {
      if (p == null || ZNet.instance == null || EnvMan.instance == null) return;
      // The record reads "settlement|morning seconds". The invariant culture keeps the decimal
      // point the same everywhere, for the parse in MayRest.
      p.m_customData[InnKey] = s.Location.Number + "|" +
          NextMorning().ToString(System.Globalization.CultureInfo.InvariantCulture);
      Plugin.Log.LogInfo(p.GetPlayerName() + " takes a room at " + s.Name + " (" + s.Location.Name + ")");
    }

    private static double NextMorning() {
      double now = ZNet.instance.GetTimeSeconds();
      double day = EnvMan.instance.m_dayLengthSec;
      // 0.2666... of a day is 6.4/24, which is 06:24 in game time.
      double morning = 0.2666666666666666;   // the part of the day at which the night paid for ends
      double t = Math.Floor(now / day) * day + morning * day;
      while (t < now + day * 6d / 24d) t += day;   // a morning less than 6 h away is already past
      return t;
    }

    /// <summary>
    /// Whether the player may sleep in this bed; the other overload also
    /// tells why not.
    /// </summary>
    public static bool MayRest(Player p, Bed bed) => MayRest(p, bed, out _);

    public static bool MayRest(Player p, Bed bed, out string why) {
      why = null;
      // With no record the bed is refused and why stays null, unlike the other refusals.
      if (p == null || bed == null || !p.m_customData.TryGetValue(InnKey, out var rec)) return false;
      var parts = rec.Split('|');
      if (parts.Length != 2 || !int.TryParse(parts[0], out int town) ||
          !double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double until)) {
        why = "record \"" + rec + "\" unreadable";
        return false;
      }
      double now = ZNet.instance.GetTimeSeconds();
      if (now > until) {          // the night paid for is over
        // A record whose night is over is removed, so later checks fail at once for having no
        // record.
        why = $"the night paid for ended (at {until:0}, now {now:0})"; p.m_customData.Remove(InnKey); return false; }
      var built = Settlements.Get(town);   // the client's own generation of the place
      if (built == null) { why = $"settlement {town} not built"; return false; }
      var delta = bed.transform.position - built.Origin;
      int cell = built.Plan.CellAt(delta.x, delta.z);
      foreach (var room in built.Plan.InnRooms)   // every level's; the bed's own storey only
        if (cell >= 0 && room.Value[cell] && Mathf.Abs(delta.y - built.Plan.LevelY(room.Key)) < 2f) return true;
      why = $"the bed at {delta} (tile {cell % SettlementPlan.Size},{cell / SettlementPlan.Size}) is not one of {built.Location.Name}'s inn's (rooms on storeys {string.Join(",", built.Plan.InnRooms.Keys)})";
      return false;
    }

    // the settlement's innkeeper, if it has one
    public static ShopInfo InnOf(Settlements.Built town) =>
        Plugin.U5.NpcsOf(town.Location)
            .Where(n => n.Exists && n.IsShopkeeper && n.Trade == ShopTrade.Inn)
            .Select(n => Plugin.U5.Shops.Of(town.Location, n))
            .FirstOrDefault();

    // the inn's bed: the plan's seat that is a bed at the inn's tile
    public static Vector3? InnBedAt(Settlements.Built town, ShopInfo inn) {
      var (x, y) = Plugin.U5.Shops.InnBed(inn);
      // Tiles are numbered by row: row times 32 plus column, the same layout the tile message in
      // MayRest decodes.
      int tile = y * SettlementPlan.Size + x;
      foreach (var seat in town.Plan.Seats)
        if (seat.Key.Item2 == tile && seat.Value.Bed)
          return town.Origin + new Vector3(seat.Value.X, seat.Value.Y, seat.Value.Z);
      return null;
    }
  }
}
