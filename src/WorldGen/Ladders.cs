using System;
using Bretaheim.WorldGen.Core;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Bretaheim.WorldGen
{
    /// <summary>
    /// Ladders up and down between storeys: two prefabs built from vanilla pieces, stripped down to
    /// their looks.
    /// </summary>
    public static class Ladders
    {
        /// <summary>Register both prefabs for spawning.</summary>
        public static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        private static void Create()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Create;

            GameObject holderRoot = new GameObject("Bretaheim_Ladders");
            // Inactive holder keeps the templates from running or showing; DontDestroyOnLoad keeps
            // them across scene loads.
            holderRoot.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holderRoot);

            foreach (bool up in new[] { true, false })
            {
                GameObject root = new GameObject(up ? "u5_ladder_up" : "u5_ladder_down");
                root.transform.SetParent(holderRoot.transform, false);
                // Persistent, so a placed ladder keeps its ZDO, and the climb target with it,
                // across saves.
                root.AddComponent<ZNetView>().m_persistent = true;
                root.AddComponent<U5Ladder>();

                // The parts are laid out with height 4 in the ladder's own x-y plane, at z 0.
                foreach (var (model, x, y, sx, sy, sz) in SettlementPlanner.LadderParts(up, 4f))
                {
                    GameObject part = Visual(model);
                    // A missing part is logged and skipped; the ladder is still registered without
                    // it.
                    if (part == null) { Plugin.Log.LogError($"Ladders: no {model}"); continue; }

                    part.transform.SetParent(root.transform, false);
                    part.transform.localPosition = new Vector3(x, y, 0f);
                    part.transform.localScale = new Vector3(sx, sy, sz);
                }

                PrefabManager.Instance.AddPrefab(new CustomPrefab(root, false));
            }
        }

        /// <summary>
        /// A copy of a vanilla prefab with only its looks: the worn, broken and wet states, every script
        /// and every rigidbody are removed.
        /// </summary>
        internal static GameObject Visual(string prefabName)
        {
            GameObject source = PrefabManager.Instance.GetPrefab(prefabName);
            if (source == null) return null;

            GameObject holder = new GameObject("u5_ladder_holder");
            // The copy is made under an inactive holder, so its scripts never wake before they are
            // removed.
            holder.SetActive(false);
            GameObject copy = UnityEngine.Object.Instantiate(source, holder.transform);

            WearNTear wear = copy.GetComponent<WearNTear>();
            if (wear != null)
            {
                foreach (GameObject state in new[] { wear.m_worn, wear.m_broken, wear.m_wet })
                {
                    // The states are destroyed unless they are the same object as m_new, which
                    // stays as the only look.
                    if (state != null && state != wear.m_new) UnityEngine.Object.DestroyImmediate(state);
                }
                if (wear.m_new != null) wear.m_new.SetActive(true);
            }

            // Scripts may need each other, so they are removed over a few passes.
            for (int pass = 0; pass < 6; pass++)
            {
                bool removed = false;
                foreach (MonoBehaviour script in copy.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (script == null) continue;
                    try
                    {
                        UnityEngine.Object.DestroyImmediate(script);
                        removed = true;
                    }
                    catch (Exception)
                    {
                    }
                }
                if (!removed) break;
            }

            // Rigidbodies go after the scripts, which may depend on them.
            foreach (Rigidbody body in copy.GetComponentsInChildren<Rigidbody>(true))
            {
                UnityEngine.Object.DestroyImmediate(body);
            }

            // The copy is detached before the holder is destroyed, otherwise it would be destroyed
            // with it.
            copy.transform.SetParent(null, false);
            UnityEngine.Object.Destroy(holder);
            copy.SetActive(true);
            return copy;
        }
    }

    /// <summary>
    /// One of the ladders. Where its ZDO carries a target (u5_climb), it gets a climb point to it.
    /// </summary>
    public class U5Ladder : MonoBehaviour
    {
        private void Start()
        {
            ZDO zdo = GetComponent<ZNetView>()?.GetZDO();
            // A ladder that already has a ClimbPoint does not get a second.
            if (zdo == null || GetComponent<ClimbPoint>() != null) return;

            Vector3 where = zdo.GetVec3("u5_climb", Vector3.zero);
            // Zero means no target, so a climb target exactly at the world origin is never used.
            if (where == Vector3.zero) return;

            ClimbPoint point = gameObject.AddComponent<ClimbPoint>();
            point.Target = where;
            point.Verb = zdo.GetString("u5_climb_verb", "Climb");
        }
    }
}
