/*
 * Runs a coroutine that looks up entries in the UltimaItems map and logs what the game holds for
 * each, as lines that start with "items self-test". It first reads shared item data for six
 * inventory indices and a fixed list of named specials. Then it checks that two status effects are
 * registered and logs the night sky, sextant and watch texts computed from the current date and
 * clock. Next it yields the caller's generate delegate to build areas where it places a carpet
 * outdoors and tries a cell door in Yew with keys and with a Skull Key. The door's "u5_lock" value
 * is put back each time, and the Player created for this is destroyed at the end.
 */
using System.Collections;
using System.Linq;
using Bretaheim.WorldGen;
using UnityEngine;

namespace Bretaheim.DevTools
{
    public static class ItemsSelfTest
    {
        private static void Log(string s) => Plugin.Log.LogInfo("items self-test " + s);

        public static IEnumerator Run(System.Func<Vector3, IEnumerator> generate)
        {
            Data.ItemMap map = UltimaItems.Map;

            // The pieces tried on.
            foreach (int i in Enumerable.Range(42, 6))
            {
                // Enumerable.Range(42, 6) gives the indices 42 to 47.
                Data.ItemDef def = map.Inventory(i);
                // The null-conditional chain leaves s null when the prefab or its ItemDrop is
                // missing, and the log then shows empty fields.
                ItemDrop.ItemData.SharedData s = ObjectDB.instance.GetItemPrefab(def.Prefab)?.GetComponent<ItemDrop>()?.m_itemData.m_shared;
                // Defence comes from Ovl by the same index as the map entry.
                Log($"worn: {def.Name} ({def.Prefab}) type {s?.m_itemType}, equip effect {(s?.m_equipStatusEffect != null ? s.m_equipStatusEffect.name + " \"" + s.m_equipStatusEffect.m_name + "\"" : "none")}, adrenaline {s?.m_maxAdrenaline}, defence {Plugin.U5.Ovl.ItemDefense(i)}: {s?.m_description}");
            }

            foreach (string name in new[] { "Crown of Lord British", "Amulet of Lord British", "Sceptre of Lord British", "Black Badge", "Sextant", "Pocket Watch", "Spyglass", "Grapple", "Gem", "Magic Carpet", "Key", "Skull Key" })
            {
                Data.ItemDef def = map.Special(name);
                ItemDrop.ItemData.SharedData s = ObjectDB.instance.GetItemPrefab(def.Prefab)?.GetComponent<ItemDrop>()?.m_itemData.m_shared;
                Log($"item: {name} ({def.Prefab} from {def.Base}) type {s?.m_itemType}, stack {s?.m_maxStackSize}, equip effect {s?.m_equipStatusEffect?.name ?? "none"}: {s?.m_description}");
            }

            // The party effects of the Crown and the Amulet.
            foreach (string name in new[] { "U5_SE_CrownofLordBritish", "U5_SE_AmuletofLordBritish" })
                Log($"party effect {name}: " + (ObjectDB.instance.GetStatusEffect(name.GetStableHashCode()) != null ? "registered" : "MISSING"));

            // What the night sky says.
            (int day, int moon, int year) = UseItems.Date();
            // Date returns day, moon and year, which are logged as year-moon-day.
            Log($"night sky of {year}-{moon}-{day}: {string.Join("; ", Data.ItemUse.NightSky(Plugin.U5.Ovl, day, moon, year, UseItems.ShadowlordTowns()))}");

            // The sextant, by tile: outdoors east of Britain, the same place at
            // midnight, and in Britain itself.
            Settlements.Built britain = Settlements.Get(2);
            // The sampled point lies Site.Half + 60 units east along x of Britain's origin; a Half
            // of 40 puts it 100 units out.
            Vector3 outside = britain.Origin + new Vector3(britain.Site.Half + 60f, 0f, 0f);
            (int outX, int outY) = UseItems.Tile(outside);
            (int hour, int minute) = UseItems.Clock();
            // The three readings share the same tile. The first uses the current hour and the
            // outdoor test, the second forces outdoors at hour 0, and the third uses the
            // settlement test at Britain's own origin.
            Log($"sextant east of Britain, tile ({outX},{outY}), outdoors {!UseItems.InSettlement(outside)}, at {hour}:{minute:00}: " +
                $"\"{Data.ItemUse.Sextant(Plugin.U5.Ovl, !UseItems.InSettlement(outside), hour, outX, outY)}\"; " +
                $"at midnight \"{Data.ItemUse.Sextant(Plugin.U5.Ovl, true, 0, outX, outY)}\"; " +
                $"in Britain \"{Data.ItemUse.Sextant(Plugin.U5.Ovl, !UseItems.InSettlement(britain.Origin), 0, outX, outY)}\"");

            Log($"watch: \"{Data.ItemUse.Watch(Plugin.U5.Ovl, hour, minute)}\"");

            // The carpet, laid outdoors.
            yield return generate(outside);
            GameObject carpetPrefab = ZNetScene.instance.GetPrefab("u5_magic_carpet");
            if (carpetPrefab == null)
                Log("carpet: NO PREFAB");
            else
            {
                float ground = ZoneSystem.instance.GetGroundHeight(outside);
                // The carpet is placed 0.5 above the ground, and after a one-second wait the log
                // shows how far it then sits above the ground.
                GameObject carpet = Object.Instantiate(carpetPrefab, new Vector3(outside.x, ground + 0.5f, outside.z), Quaternion.identity);
                yield return new WaitForSeconds(1f);
                Log($"carpet: laid {carpet.transform.position.y - ground:0.00} m over the ground, ZNetView {carpet.GetComponent<ZNetView>()?.GetZDO() != null}, synced {carpet.GetComponent<ZSyncTransform>() != null}, piece {carpet.GetComponent<Piece>() != null}, wear {carpet.GetComponent<WearNTear>() != null}, colliders {carpet.GetComponentsInChildren<Collider>().Length}, hover \"{carpet.GetComponent<MagicCarpet>().GetHoverText().Replace("\n", " | ")}\"");
                ZNetScene.instance.Destroy(carpet);
            }

            // Jimmying the cell door in Yew with keys.
            Settlements.Built yew = Settlements.Get(4);
            // When Yew is missing the run stops before any Player is created.
            if (yew == null) { Log("jimmy: Yew not built"); yield break; }
            yield return generate(yew.Origin);
            (float x, float y, float z) = yew.Plan.TilePos(0, 217);
            Vector3 doorAt = yew.Origin + new Vector3(x, y, z);
            // The door nearest the point for tile (0,217) of Yew's plan is taken, whichever loaded
            // door that turns out to be.
            Door cellDoor = Object.FindObjectsByType<Door>(FindObjectsSortMode.None)
                .OrderBy(d => Vector3.Distance(d.transform.position, doorAt)).FirstOrDefault();
            // The body is placed 1.5 units toward negative z and 0.3 units up from the door point.
            Player body = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), doorAt + Vector3.back * 1.5f + Vector3.up * 0.3f,
                Quaternion.identity).GetComponent<Player>();
            ((Behaviour)body).enabled = false;
            // cd is null when no door was found or the door has no ZNetView or ZDO.
            ZDO cd = ((Component)cellDoor)?.GetComponent<ZNetView>()?.GetZDO();
            if (cd == null)
                Log("jimmy: no cell door");
            else
            {
                GameObject keyItem = ObjectDB.instance.GetItemPrefab(map.Special("Key").Prefab);
                // Thirty keys are given. The count left over shows how many the attempts used,
                // since the body starts with none.
                body.GetInventory().AddItem(keyItem, 30);
                string before = cd.GetString("u5_lock");
                int tries = 0;
                // Each attempt passes the door's current lock string, and the loop stops once the
                // lock is empty or after 30 tries.
                while (cd.GetString("u5_lock").Length > 0 && tries < 30) { TownDoors.TryUnlock(cellDoor, body, cd.GetString("u5_lock")); tries++; }
                int keysLeft = body.GetInventory().GetAllItems().Where(i => i.m_dropPrefab?.name == keyItem.name).Sum(i => i.m_stack);
                // The per-try chance comes from JimmyChance on the avatar's Dexterity and is shown
                // as a whole percentage.
                Log($"jimmy: cell door lock \"{before}\" now \"{cd.GetString("u5_lock")}\" after {tries} tries, {30 - keysLeft} keys broke (dexterity {AvatarStats.Mine.Dexterity}: {Data.ItemUse.JimmyChance(AvatarStats.Mine.Dexterity):P0} a try)");
                cd.Set("u5_lock", before); // close it again, so a rerun tries the real door
            }

            // A sealed door: opened only with a Skull Key.
            Door sealedDoor = Object.FindObjectsByType<Door>(FindObjectsSortMode.None)
                .FirstOrDefault(d => d.GetComponent<ZNetView>()?.GetZDO()?.GetString("u5_lock") == "magic");
            // closed stays null unless the cell door is borrowed, in which case it keeps that
            // door's lock for the restore below.
            string closed = null;
            if (sealedDoor == null && cd != null) // none loaded: seal the cell door for the test
            {
                sealedDoor = cellDoor;
                closed = cd.GetString("u5_lock");
                cd.Set("u5_lock", "magic");
            }
            if (sealedDoor == null)
                Log("skull key: no sealed door loaded");
            else
            {
                ZDO sd = sealedDoor.GetComponent<ZNetView>().GetZDO();
                bool before = TownDoors.TryUnlock(sealedDoor, body, "magic"); // no skull key: must refuse
                // Two Skull Keys are added between the two attempts, so the first call runs
                // without any.
                body.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(map.Special("Skull Key").Prefab), 2);
                bool with = TownDoors.TryUnlock(sealedDoor, body, "magic");
                Log($"skull key: sealed door at {sealedDoor.transform.position}: without a skull key {before}, with one {with}, lock now \"{sd.GetString("u5_lock")}\", skull keys left {body.GetInventory().GetAllItems().Where(i => i.m_dropPrefab?.name == map.Special("Skull Key").Prefab).Sum(i => i.m_stack)}");
                sd.Set("u5_lock", closed ?? "magic"); // put back the lock it had
            }

            // The body is destroyed whether or not a door was found.
            ZNetScene.instance.Destroy(((Component)body).gameObject);
        }
    }
}
