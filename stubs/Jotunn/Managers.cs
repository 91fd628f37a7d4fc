// Stand-in for the Jotunn library's managers (Jotunn.Managers: PrefabManager with its Cache, ItemManager,
// GUIManager): cloning the game's prefabs, registering prefabs in ZNetScene and items and status effects in
// ObjectDB once the game has loaded them, and building the panels' objects.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        /// <summary>Raised once ZNetScene and ObjectDB hold the game's own prefabs.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        private GameObject container;

        // Prefabs live under an inactive holder so they never wake.
        private Transform Container
        {
            get
            {
                if (container == null)
                {
                    container = new GameObject("Prefabs");
                    container.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(container);
                }

                return container.transform;
            }
        }

        public GameObject GetPrefab(string name) =>
            prefabs.TryGetValue(name, out var p) && p != null ? p : Cache.GetPrefab<GameObject>(name);

        public GameObject CreateClonedPrefab(string name, string baseName) => CreateClonedPrefab(name, GetPrefab(baseName));

        public GameObject CreateClonedPrefab(string name, GameObject original)
        {
            if (original == null)
            {
                return null;
            }

            var copy = UnityEngine.Object.Instantiate(original, Container);
            copy.name = name;
            return copy;
        }

        public void AddPrefab(CustomPrefab customPrefab)
        {
            var prefab = customPrefab.Prefab;
            prefabs[prefab.name] = prefab;
            ZNetScene.instance?.AddPrefab(prefab);
        }

        /// <summary>Hands the custom prefabs to the game's scene and tells the mods that its prefabs are there.</summary>
        internal static void VanillaPrefabsAvailable(ZNetScene scene)
        {
            foreach (var p in Instance.prefabs.Values)
            {
                scene.AddPrefab(p);
            }

            OnVanillaPrefabsAvailable?.Invoke();
        }

        /// <summary>The game's own objects by name: prefabs of the scene, items and effects of the database.</summary>
        public static class Cache
        {
            public static T GetPrefab<T>(string name) where T : UnityEngine.Object
            {
                if (typeof(T) == typeof(GameObject) && ZNetScene.instance?.GetPrefab(name) is GameObject g)
                {
                    return g as T;
                }

                if (typeof(StatusEffect).IsAssignableFrom(typeof(T)) && ObjectDB.instance != null)
                {
                    return ObjectDB.instance.m_StatusEffects.OfType<T>().FirstOrDefault(s => s.name == name);
                }

                return UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault(o => o.name == name);
            }
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        /// <summary>Raised once the custom items and effects are in ObjectDB.</summary>
        public static event Action OnItemsRegistered;

        private readonly List<CustomItem> items = new List<CustomItem>();
        private readonly List<CustomStatusEffect> effects = new List<CustomStatusEffect>();

        public bool AddItem(CustomItem customItem)
        {
            if (customItem.ItemPrefab == null || items.Any(i => i.ItemPrefab.name == customItem.ItemPrefab.name))
            {
                return false;
            }

            items.Add(customItem);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(customItem.ItemPrefab, false));
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            if (effects.Any(e => e.StatusEffect.name == customStatusEffect.StatusEffect.name))
            {
                return false;
            }

            effects.Add(customStatusEffect);
            return true;
        }

        /// <summary>Puts the custom items and effects into the game's item database.</summary>
        internal static void RegisterIn(ObjectDB db)
        {
            foreach (var i in Instance.items.Where(i => !db.m_items.Contains(i.ItemPrefab)))
            {
                db.m_items.Add(i.ItemPrefab);
            }

            foreach (var e in Instance.effects.Where(e => !db.m_StatusEffects.Contains(e.StatusEffect)))
            {
                db.m_StatusEffects.Add(e.StatusEffect);
            }

            OnItemsRegistered?.Invoke();
        }
    }

    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();
        private static GameObject front;

        /// <summary>The canvas that custom panels go on, in front of the game's own.</summary>
        public static GameObject CustomGUIFront => front != null ? front : front = new GameObject("CustomGUIFront", typeof(RectTransform));

        public static bool InputBlocked { get; private set; }

        public static void BlockInput(bool block) => InputBlocked = block;

        public Font AveriaSerifBold { get; } = new Font { name = "AveriaSerifLibre-Bold" };
        public Font Norse { get; } = new Font { name = "Norse" };
        public Color ValheimOrange { get; } = new Color(1f, 0.631f, 0.235f);

        private static GameObject Make(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.anchoredPosition = position;
            rt.sizeDelta = new Vector2(width, height);
            return go;
        }

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font,
            int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            var go = Make("Text", parent, anchorMin, anchorMax, position, width, height);
            var t = go.AddComponent<Text>();
            t.text = text;
            t.font = font;
            t.fontSize = fontSize;
            t.color = color;
            if (outline)
            {
                go.AddComponent<Outline>().effectColor = outlineColor;
            }

            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var go = Make("Button", parent, anchorMin, anchorMax, position, width, height);
            go.AddComponent<Image>();
            go.AddComponent<Button>();
            CreateText(text, go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, 16, ValheimOrange, true, Color.black, width, height, false);
            return go;
        }

        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            InputField.ContentType contentType, string placeholderText, int fontSize, float width, float height)
        {
            var go = Make("InputField", parent, anchorMin, anchorMax, position, width, height);
            go.AddComponent<Image>();
            var field = go.AddComponent<InputField>();
            field.contentType = contentType;
            field.textComponent = CreateText("", go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, fontSize, Color.white, false, Color.black, width, height, false).GetComponent<Text>();
            field.placeholder = CreateText(placeholderText, go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, fontSize, Color.white, false, Color.black, width, height, false).GetComponent<Text>();
            return go;
        }

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, bool draggable)
        {
            var go = Make("Woodpanel", parent, anchorMin, anchorMax, position, width, height);
            go.AddComponent<Image>();
            return go;
        }
    }
}
