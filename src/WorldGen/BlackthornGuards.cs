using System.Linq;
using UnityEngine;

namespace Bretaheim.WorldGen
{
    /// <summary>
    /// The palace's guards challenge the local player who comes within reach of one of them on the palace's ground: without the badge that is
    /// a crime at once; with it, the guard asks for the password, and only a wrong answer is a crime.
    /// </summary>
    /// <remarks>
    /// A refusal is <see cref="Crime.Commit"/> against the palace. Once the password has been given, the guards leave the player alone until
    /// they leave the palace's ground.
    /// </remarks>
    public class BlackthornGuards : MonoBehaviour
    {
        const float Reach = 3f;
        const float Again = 30f;

        float checkAt;
        float askedAt = -999f;
        bool passed;

        void Update()
        {
            if (Time.time < checkAt) return;
            checkAt = Time.time + 0.5f;

            var me = Player.m_localPlayer;
            var palace = Settlements.Get(BlackthornCapture.Palace);
            if (me == null || me.IsDead() || palace == null || Britannia.Active == null) return;

            // the palace's own ground, together with the blend it wears into its surroundings
            var p = me.transform.position;
            // The check uses a square around the palace origin (half its side plus the blend
            // width), not a circle.
            bool here = Mathf.Max(Mathf.Abs(p.x - palace.Origin.x), Mathf.Abs(p.z - palace.Origin.z)) < palace.Site.Half + palace.Site.Blend;
            if (!here)
            {
                // Leaving the ground clears the password, so it is asked for again on every
                // return.
                passed = false;
                return;
            }
            // There is no challenge while wanted or hostile, while a talk is open, or within 30
            // seconds of the last one.
            if (passed || TalkPanel.IsOpen || Crime.WantedBy(me) != Crime.None || Crime.HostileTo(me) != Crime.None || Time.time - askedAt < Again) return;

            foreach (var c in Character.GetAllCharacters())
            {
                var g = TownsfolkPatches.NpcOf(c);
                if (g == null || !g.IsGuard || g.IsDead || g.Location != BlackthornCapture.Palace || Vector3.Distance(c.transform.position, p) > Reach) continue;

                // anchored first: everything that runs before an exception here would otherwise retry every half second until one of it came out
                askedAt = Time.time;
                Challenge(me, g, palace);
                return;
            }
        }

        void Challenge(Player me, TownNpc guard, Settlements.Built palace)
        {
            var ovl = Plugin.U5.Ovl;
            // Bit 8 of the worn effects is taken as the badge.
            var badge = (WornEffects.Bits(me) & WornEffects.Badge) != 0;
            Plugin.Log.LogInfo($"Blackthorn's guard challenges {me.GetPlayerName()} (badge {badge})");

            if (!badge)
            {
                Crime.Commit(me, palace);
                return;
            }

            var question = "\"" + ovl.CStr(37116).Replace("\n", " ").Trim() + "\"";
            TalkPanel.AskTyped(guard, guard.GetHoverName(), question, "Your response", (string answer) =>
            {
                if (Data.ItemUse.PasswordMatches(ovl, answer))
                {
                    passed = true;
                    // Only a correct answer stops further challenges until the player leaves the
                    // ground.
                    TalkPanel.Tell("\"" + ovl.CStr(37178).Trim() + "\"");
                    Plugin.Log.LogInfo($"{me.GetPlayerName()} gave Blackthorn's password");
                }
                else
                {
                    // The panel is closed before the crime is committed, so the refusal does not
                    // leave the question open.
                    TalkPanel.Close();
                    Crime.Commit(me, palace);
                }
            });
        }
    }
}
