using System.Collections.Generic;
using UnityEngine;
using Bretaheim.Data;

namespace Bretaheim.WorldGen
{
    /// <summary>A spot on the Ultima floor that holds loot: a jar, an urn or
    /// a pile.  What it holds is written into its ZDO when it is placed; one
    /// use takes it.</summary>
    public class LootSpot : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// The spot's state lives in its ZDO, so every peer reads the same kind, value and count,
        /// and this component keeps no copy of them.
        /// </summary>
        private ZNetView nview;
        private bool shown;

        private void Awake()
        {
            nview = GetComponent<ZNetView>();
            if (nview?.GetZDO() != null)
                Show();
        }

        /// <summary>Builds the spot's look once, as soon as its ZDO holds a
        /// kind.  The placer calls this once the values are written.</summary>
        public void Show()
        {
            ZDO z = nview?.GetZDO();
            // A kind of 0 means nothing is written yet; Show returns and can be called again once
            // the placer has set the values.
            if (shown || z == null || z.GetInt("u5_loot_kind", 0) == 0) return;
            shown = true;
            // On a bed spot the collider is switched off, so the spot no longer blocks or takes
            // hits on its own.
            if (z.GetBool("u5_loot_bed", false))
            {
                BoxCollider oneMetre = GetComponent<BoxCollider>();
                if (oneMetre != null) oneMetre.enabled = false;
            }
            if (z.GetBool("u5_loot_cover", false))
            {
                /* A covered spot gets a larger handle. */
                BoxCollider handle = GetComponent<BoxCollider>();
                if (handle != null)
                {
                    // Twice the 1.3 centre height, so the box rests on the ground and reaches 2.6
                    // m up.
                    handle.size = new Vector3(1.98f, 2.6f, 1.98f);
                    handle.center = new Vector3(0f, 1.3f, 0f);
                }
            }
            /* Appearance: a mound shows as a mud pile, an open spot as the
             * first thing it holds. */
            if (!Recolour.Draws) return;
            GameObject look = null;
            if (z.GetBool("u5_loot_mound", false)) look = Visual("mudpile", 0.35f);
            else if (!z.GetBool("u5_loot_hidden", false))
            {
                // Only the first prefab held gives the look, and with nothing held no look is
                // built.
                List<(string, int)> held = UltimaItems.Map.Prefabs(Loot());
                if (held.Count > 0) look = Visual(held[0].Item1, 1f);
            }
            if (look == null) return;
            look.transform.SetParent(transform, false);
            look.transform.localPosition = Vector3.zero;
        }

        private Loot Loot()
        {
            ZDO z = nview.GetZDO();
            return new Loot((LootKind)z.GetInt("u5_loot_kind", 0),
                z.GetInt("u5_loot_value", 0), z.GetInt("u5_loot_count", 0));
        }

        /// <summary>A copy of a prefab with its behaviours and its physics
        /// taken off: only the look of it is left.</summary>
        private static GameObject Visual(string prefabName, float scale)
        {
            GameObject prefab = ObjectDB.instance?.GetItemPrefab(prefabName)
                ?? ZNetScene.instance?.GetPrefab(prefabName);
            if (prefab == null) return null;
            GameObject holder = new GameObject("u5_loot_holder");
            // The holder is made inactive first, so the copy's Awake and OnEnable never run while
            // its behaviours are still on it.
            holder.SetActive(false);
            GameObject copy = Instantiate(prefab, holder.transform);
            /* Several passes: a component that another one requires can only
             * be removed once that one is gone. */
            for (int pass = 0; pass < 4; pass++)
                foreach (Component c in copy.GetComponentsInChildren<Component>(true))
                    if (c is MonoBehaviour || c is Rigidbody || c is Collider)
                        Object.DestroyImmediate(c);
            // With scale 0.35 a prefab of unit scale ends up at 0.35, because the copy keeps its
            // own local scale once it is unparented.
            copy.transform.SetParent(null, false);
            copy.transform.localScale *= scale;
            Object.Destroy(holder);
            copy.SetActive(true);
            return copy;
        }

        /// <summary>
        /// With no ZDO the spot counts as hidden.
        /// </summary>
        private bool Hidden => nview?.GetZDO()?.GetBool("u5_loot_hidden", false) ?? true;

        /// <summary>
        /// This needs a valid view as well; with no view it reads false, where the private form
        /// reads true.
        /// </summary>
        public bool IsHidden => nview != null && nview.IsValid() && Hidden;

        public string GetHoverText() =>
            nview?.GetZDO() == null ? ""
            : (Hidden ? Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] Search")
                      : Localization.instance.Localize(GetHoverName()
                            + "\n[<color=yellow><b>$KEY_Use</b></color>] Take"));

        public string GetHoverName()
        {
            if (nview?.GetZDO() == null || Hidden) return "";
            List<(string, int)> held = UltimaItems.Map.Prefabs(Loot());
            return held.Count > 0 ? (UltimaItems.Map.Get(held[0].Item1)?.Name ?? held[0].Item1) : "";
        }

        public float GetHoverOffset() => 0f;

        /// <summary>One use takes the lot; a hidden spot over furniture is
        /// searched instead.</summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only the local player's plain press counts; a held key or any other humanoid does
            // nothing.
            if (hold || !(user is Player player) || player != Player.m_localPlayer
                || nview == null || !nview.IsValid()) return false;
            if (Hidden)
            {
                // A hidden spot over a grave or furniture is searched in place, and otherwise it
                // is taken like an open spot.
                int furniture = Searching.FurnitureAt(transform.position);
                if (furniture != 0) Searching.Search(transform.position, 0.1f, furniture, player);
                else Treasure.Take(this, player, null);
            }
            else Treasure.Take(this, player, null);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
