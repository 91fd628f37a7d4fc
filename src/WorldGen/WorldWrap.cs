using System.Reflection;
using Bretaheim.WorldGen.Core;
using HarmonyLib;
using UnityEngine;

namespace Bretaheim.WorldGen
{
    /// <summary>
    /// Walking out at one edge of the map brings the player back in at the
    /// other. A ship owns the walk: it is moved by its owner and carries the
    /// player with it.
    ///
    /// A tile past the edge the destination's zones are loaded ahead; at eight
    /// tiles the crossing is made once they are loaded, and at thirteen it is
    /// made anyway, with the ship held still until its destination has loaded.
    /// </summary>
    public class WorldWrap : MonoBehaviour
    {
        private const float PrewarmTiles = 1f;
        private const float TriggerTiles = 8f;
        private const float ForceTiles = 13f;
        private static MethodInfo createLocalZones;
        private Ship lastShip;
        private Vector3 lastShipPos;
        private Rigidbody heldShip;
        private Vector3 heldAt;

        private void Update()
        {
            var player = Player.m_localPlayer;
            // A held ship is checked before any early return, so it is still released while the
            // player is dead or the scenario is gone.
            ReleaseHeldShip();
            if (Britannia.Active == null || player == null || player.IsDead() || ZoneSystem.instance == null)
                return;

            var ship = Ship.GetLocalShip();
            // A ship that just jumped has carried the player; nothing else is done that frame.
            if (ship != null && FollowShipJump(player, ship)) return;

            // While the Underworld is moving the player, no wrap is made.
            if (Underworld.Transferring) return;

            var owner = ship != null && IsOwner(ship);
            var pos = ship != null ? ship.transform.position : player.transform.position;
            if (pos.y > FarJump)
            {
                // High up there is no ground to follow.
                return;
            }

            // Prewarming starts one tile out, while the crossing is decided by the trigger and
            // force distances below.
            var wrap = WrapDelta(Britannia.ShapeAt(pos), pos, PrewarmTiles, out var beyond);
            if (wrap == Vector3.zero) return;

            var dest = pos + wrap;
            Prewarm(dest);
            if (beyond < TriggerTiles) return;

            var ready = DestinationReady(dest);
            if (!ready && beyond < ForceTiles) return;
            // Only the ship's owner moves a ship; other passengers wait to be carried by it.
            if (ship != null && !owner) return;

            if (ship != null)
            {
                MoveBody(ship.transform, ship.GetComponent<Rigidbody>(), wrap);
                if (!ready) Hold(ship.GetComponent<Rigidbody>());
                lastShip = ship;
                // Recorded after the move so the next frame's jump check does not treat this wrap
                // as a foreign jump.
                lastShipPos = ship.transform.position;
            }

            MoveBody(player.transform, player.GetComponent<Rigidbody>(), wrap);
            Plugin.Log.LogInfo($"Wrapped {(ship != null ? "ship and player" : "player")} by {wrap} (destination {(ready ? "ready" : "not ready, holding")})");
        }

        /// <summary>
        /// Returns the shift in metres that brings a body past one edge of the
        /// 256-tile square in at the other, and how many tiles past the edge it
        /// is, or zero when it is less than <paramref name="from"/> tiles out.
        /// </summary>
        private static Vector3 WrapDelta(BritanniaShape shape, Vector3 p, float from, out float beyond)
        {
            shape.ToTile(p.x, p.z, out var tx, out var tz);
            var shift = shape.WrapMetres;
            int core = 256;
            var delta = Vector3.zero;
            beyond = 0f;
            // Distance past the core square in tiles on each axis, zero while inside; a tile x of
            // 261 is 5 past.
            var ex = tx > core ? tx - core : tx < 0 ? -tx : 0.0;
            var ez = tz > core ? tz - core : tz < 0 ? -tz : 0.0;
            if (ex >= from)
            {
                // The z sign is flipped against x, so tile z runs the opposite way to world z.
                delta.x = tx > core ? -shift : shift;
                beyond = (float) ex;
            }

            if (ez >= from)
            {
                delta.z = tz > core ? shift : -shift;
                // Past a corner both axes shift at once, and beyond is the greater distance.
                beyond = Mathf.Max(beyond, (float) ez);
            }

            return delta;
        }

        private const float FarJump = 1000f;

        /// <summary>
        /// When the ship has jumped more than a kilometre since the last frame,
        /// the player aboard is moved along with it.
        /// </summary>
        private bool FollowShipJump(Player player, Ship ship)
        {
            var pos = ship.transform.position;
            var step = false;
            if (ship == lastShip)
            {
                var jump = pos - lastShipPos;
                // Only a jump of more than a kilometre on one axis counts, which ordinary sailing
                // never reaches in one frame.
                if (Mathf.Abs(jump.x) > FarJump || Mathf.Abs(jump.z) > FarJump)
                {
                    var shift = jump;
                    // The player moves only if that brings them nearer the ship, so a player who
                    // already crossed is not moved twice.
                    if ((player.transform.position + shift - pos).sqrMagnitude <
                        (player.transform.position - pos).sqrMagnitude)
                    {
                        player.transform.position += shift;
                        var body = player.GetComponent<Rigidbody>();
                        if (body != null) body.position += shift;
                        Plugin.Log.LogInfo($"Followed my ship across the edge by {shift}");
                        step = true;
                    }
                }
            }

            lastShip = ship;
            lastShipPos = pos;
            return step;
        }

        internal static bool IsOwner(Ship ship)
        {
            var view = ship.GetComponent<ZNetView>();
            return view != null && view.IsValid() && view.IsOwner();
        }

        internal static void MoveBody(Transform t, Rigidbody body, Vector3 delta)
        {
            t.position += delta;
            if (body != null) body.position += delta;
        }

        /// <summary>
        /// Loads the zones around the destination ahead of the crossing.
        /// </summary>
        internal static void Prewarm(Vector3 dest)
        {
            createLocalZones = createLocalZones
                               ?? AccessTools.Method(typeof(ZoneSystem), "CreateLocalZones");
            // If the method is missing the lookup is null and no zones are prewarmed;
            // DestinationReady then waits until the force distance.
            createLocalZones?.Invoke(ZoneSystem.instance, new object[] {dest});
        }

        /// <summary>
        /// True when the three-by-three of zones around the destination is loaded.
        /// </summary>
        internal static bool DestinationReady(Vector3 dest)
        {
            var center = ZoneSystem.GetZone(dest);
            for (var dz = -1; dz <= 1; dz++)
            {
                for (var dx = -1; dx <= 1; dx++)
                {
                    if (!ZoneSystem.instance.IsZoneLoaded(new Vector2s(center.x + dx, center.y + dz)))
                        return false;
                }
            }

            return true;
        }

        private void Hold(Rigidbody body)
        {
            if (body == null) return;
            heldShip = body;
            heldAt = body.position;
            // The body is made kinematic so physics cannot move it before the ground beneath
            // exists.
            body.isKinematic = true;
        }

        private void ReleaseHeldShip()
        {
            // The held ship is let go once the zones around it have loaded.
            if (heldShip == null) return;
            // Without a zone system the ship is released at once rather than held forever.
            if (ZoneSystem.instance != null && !DestinationReady(heldAt)) return;
            heldShip.isKinematic = false;
            heldShip = null;
        }
    }
}
