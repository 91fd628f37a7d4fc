using System;
using System.Collections.Generic;
using System.Linq;
using Bretaheim.Data;
using Bretaheim.WorldGen;
using Bretaheim.WorldGen.Core;
using UnityEngine;

namespace Bretaheim.WorldGen
{
    /// <summary>
    /// Pirates: a ship sent out at sea with a crew aboard, each crewman tagged with the ship's id.
    /// Once the crew in reach is gone, the nearest player takes the ship.
    /// </summary>
    public static class Pirates
    {
        public const string CrewOfKey = "u5_crew_of";
        public const int CrewType = 1;
        static readonly string[] CrewBodies = { "GoblinArcher", "Goblin" };

        /// <summary>Sends a pirate ship out: keel, crew aboard, the word.</summary>
        public static string Spawn(Vector3 at, System.Random random)
        {
            BritanniaShape land = Britannia.Active;
            if (land == null || !Docks.Floats(land, at.x, at.z)) return null;
            GameObject ship = Vessels.Spawn(true, at, random.Next(360));
            if (ship == null) return null;
            var nv = ship.GetComponent<ZNetView>();
            nv.GetZDO().Set("u5_pirate", true);
            ship.GetComponent<VesselState>()?.Refresh();
            int crew = Encounters.Count(UltimaCreatures.Stats(CrewType), random);
            long id = ShipId(nv.GetZDO());
            int spawned = 0;
            for (int i = 0; i < crew; i++)
            {
                // Crew stand in two files, alternating port and starboard, moving 2.5 units
                // aft-to-fore every second man from 5 units astern.
                var deckSpot = new Vector3((i % 2 == 0 ? -1f : 1f) * 1.2f, 1.6f, -5f + (i / 2) * 2.5f);
                Character who = UltimaCreatures.Spawn(CrewType, ship.transform.TransformPoint(deckSpot), true,
                    CrewBodies[random.Next(CrewBodies.Length)]);
                if (who == null) continue;
                who.GetComponent<ZNetView>().GetZDO().Set(CrewOfKey, id);
                spawned++;
            }
            nv.GetZDO().Set("u5_crew", spawned);
            Plugin.Log.LogInfo($"Pirates: a pirate ship with {spawned} aboard at ({at.x:0}, {at.z:0})");
            return $"a pirate ship with {spawned} pirates";
        }

        /// <summary>The key a ship's crew wears: its net id.</summary>
        public static long ShipId(ZDO zdo) => zdo == null ? 0L : zdo.m_uid.ID ^ zdo.m_uid.UserID << 20;

        /// <summary>The pirates that belong to a ship, alive and in reach.</summary>
        public static List<Character> Crew(ZDO ship, Vector3 at, float range)
        {
            long id = ShipId(ship);
            return Character.GetAllCharacters().Where(c => c != null && !c.IsDead() && Vector3.Distance(
                    c.transform.position, at) < range
                && (c.GetComponent<ZNetView>()?.GetZDO()?.GetLong(CrewOfKey, 0L) ?? 0L) == id).ToList();
        }
    }

    /// <summary>
    /// A pirate ship's helm: steers toward the nearest player, is taken by a player nearby once
    /// her crew is gone, and is removed when no one has been near for a while.
    /// </summary>
    public class PirateShip : MonoBehaviour
    {
        const float Hunt = 160f, Keep = 18f, Speed = 4.5f, Turn = 25f;
        const float CaptureRange = 40f, Gone = 260f, GoneAfter = 30f;

        ZNetView nview;
        Rigidbody body;
        float alone, check;
        bool crewSeen;

        void Awake()
        {
            nview = GetComponent<ZNetView>();
            body = GetComponent<Rigidbody>();
        }

        /// <summary>Turns toward the nearest player in range and sails on while the water ahead is deep.</summary>
        public void Sail(float dt)
        {
            if (nview == null || !nview.IsValid() || !nview.IsOwner() || body == null
                || !nview.GetZDO().GetBool("u5_pirate", false)) return;
            Player prey = Player.GetClosestPlayer(transform.position, Hunt);
            if (prey == null) return;
            Vector3 d = prey.transform.position - transform.position;
            d.y = 0f;
            float gap = d.magnitude;
            // A player almost on top of the helm gives no direction to turn to; the ship holds its
            // course.
            if (gap < 0.1f) return;
            Vector3 want = d / gap;
            Quaternion r = Quaternion.RotateTowards(body.rotation, Quaternion.LookRotation(want, Vector3.up), Turn * dt);
            // Only the yaw is steered; roll and pitch are kept so the water's motion on the hull
            // stays.
            body.MoveRotation(Quaternion.Euler(body.rotation.eulerAngles.x, r.eulerAngles.y, body.rotation.eulerAngles.z));
            BritanniaShape land = Britannia.Active;
            var ahead = transform.position + transform.forward * 14f;
            bool water = land == null || land.Height(ahead.x, ahead.z) < -2f;
            Vector3 v = body.linearVelocity;
            // She stops within Keep of her prey or when the point 14 ahead is not at least 2 below
            // sea level.
            Vector3 sail = gap > Keep && water ? transform.forward * Speed : Vector3.zero;
            body.linearVelocity = new Vector3(sail.x, v.y, sail.z);
        }

        /// <summary>The last pirate is gone: the ship is the captor's, for keeps.</summary>
        public void Capture(long player, string name)
        {
            ZDO zdo = nview.GetZDO();
            zdo.Set("u5_pirate", false);
            zdo.Set("u5_vessel_owner", player);
            zdo.Set("u5_vessel_owner_name", name);
            var wear = GetComponent<WearNTear>();
            if (wear != null) zdo.Set(ZDOVars.s_health, zdo.GetFloat(ZDOVars.s_health, wear.m_health)); // keep what she had
            MessageHud.instance?.MessageAll(MessageHud.MessageType.Center, "The pirate ship is captured!");
            Plugin.Log.LogInfo($"Pirates: {name} captured a pirate ship at {transform.position}");
            GetComponent<VesselState>()?.Refresh();
        }

        void Update()
        {
            if (nview == null || !nview.IsValid() || !nview.IsOwner() || Time.time < check) return;
            check = Time.time + 2f;
            ZDO zdo = nview.GetZDO();
            if (!zdo.GetBool("u5_pirate", false)) { Destroy(this); return; }
            List<Character> crew = Pirates.Crew(zdo, transform.position, CaptureRange);
            if (crew.Count > 0) crewSeen = true;
            Player near = Player.GetClosestPlayer(transform.position, CaptureRange);
            // A ship whose crew was never seen in reach is only taken if it was spawned with no
            // crew, so a crew still out of reach on arrival does not hand it over.
            if (crew.Count == 0 && (crewSeen || zdo.GetInt("u5_crew", 0) == 0) && near != null)
            { Capture(near.GetPlayerID(), near.GetPlayerName()); return; } // won
            // Update runs every two seconds, so alone counts seconds in steps of 2 and any player
            // within Gone resets it.
            alone = Player.IsPlayerInRange(transform.position, Gone) ? 0f : alone + 2f;
            if (alone > GoneAfter) ZNetScene.instance.Destroy(gameObject);
        }
    }
}
