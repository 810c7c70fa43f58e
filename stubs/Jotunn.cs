// Stand-in for Jotunn (Jotunn, .Managers, .Configs, .Entities, .Utils, .Extensions): skills, cloned items, plain UI helpers.
using System;
using System.Collections.Generic;
using System.Reflection;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.UI;
namespace Jotunn
{
    public static class Logger
    {
        static readonly BepInEx.Logging.ManualLogSource log = new("Jotunn");
        public static void LogInfo(object data) => log.LogInfo(data);
        public static void LogWarning(object data) => log.LogWarning(data);
        public static void LogError(object data) => log.LogError(data);
    }
}
namespace Jotunn.Managers
{
    public class GUIManager
    {
        public static GUIManager Instance { get; } = new();
        Font font;
        /// <summary>
        /// A new empty Font that carries only the name; no font asset is loaded.
        /// </summary>
        public Font AveriaSerif => font ? font : font = new Font { name = "AveriaSerifLibre-Regular" };
        public static bool InputBlocked { get; private set; }
        public static bool IsHeadless() => ZNet.instance && ZNet.instance.IsDedicated();
        /// <summary>
        /// Only sets the flag; nothing in the game's input is blocked.
        /// </summary>
        public static void BlockInput(bool state) => InputBlocked = state;
        /// <summary>
        /// The outline, outline colour and content size fitter arguments are ignored, where Jotunn
        /// adds an Outline and a ContentSizeFitter when asked.
        /// </summary>
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            var g = new GameObject("Text", typeof(RectTransform), typeof(Text)); var r = (RectTransform)g.transform; r.SetParent(parent, false);
            r.anchorMin = anchorMin; r.anchorMax = anchorMax; r.anchoredPosition = position; r.sizeDelta = new Vector2(width, height);
            var t = g.GetComponent<Text>(); t.text = text; t.font = font; t.fontSize = fontSize; t.color = color; return g;
        }
    }
    public class SkillManager
    {
        public static SkillManager Instance { get; } = new();
        /// <summary>
        /// Returns the identifier's hash as the skill type but registers nothing, so name,
        /// description and increase step go unused.
        /// </summary>
        public Skills.SkillType AddSkill(SkillConfig skillConfig) => (Skills.SkillType)skillConfig.Identifier.GetStableHashCode();
    }
    public class ItemManager
    {
        public static ItemManager Instance { get; } = new();
        public static event Action OnVanillaItemsAvailable;
        readonly List<CustomItem> items = new();
        public bool AddItem(CustomItem customItem) { if (items.Exists(i => i.name == customItem.name)) return false; items.Add(customItem); return true; }
        // Host-facing: the game's ObjectDB is ready; the items added so far join ObjectDB and ZNetScene (rebuilt from their base prefab after a StandInEngine.Clear).
        public void InvokeVanillaItemsAvailable()
        {
            OnVanillaItemsAvailable?.Invoke();
            foreach (var i in items)
            {
                if (!i.ItemPrefab) i.Revive();
                if (!ObjectDB.instance.m_items.Contains(i.ItemPrefab)) ObjectDB.instance.m_items.Add(i.ItemPrefab);
                if (!ZNetScene.instance.m_prefabs.Contains(i.ItemPrefab)) ZNetScene.instance.m_prefabs.Add(i.ItemPrefab);
            }
        }
    }
}
namespace Jotunn.Configs
{
    public class SkillConfig { public string Identifier { get; set; } public string Name { get; set; } public string Description { get; set; } public float IncreaseStep { get; set; } }
    public class ItemConfig { public string Name { get; set; } public string Description { get; set; } public string CraftingStation { get; set; } public int MinStationLevel { get; set; } public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0]; }
    public class RequirementConfig
    {
        public RequirementConfig(string item, int amount) { Item = item; Amount = amount; }
        public string Item { get; set; } public int Amount { get; set; }
    }
}
namespace Jotunn.Entities
{
    // Clones the base prefab (own copies of its item data), renames it, and applies the config's name.
    public class CustomItem
    {
        internal readonly string name, basePrefabName;
        /// <summary>
        /// Only the config's name is applied; description, crafting station and requirements are
        /// not, and no recipe is made.
        /// </summary>
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig) { this.name = name; this.basePrefabName = basePrefabName; ItemConfig = itemConfig; Make(); if (itemConfig.Name != null) ItemDrop.m_itemData.m_shared.m_name = itemConfig.Name; }
        public GameObject ItemPrefab { get; private set; }
        public ItemDrop ItemDrop { get; private set; }
        public ItemConfig ItemConfig { get; }
        static T Copy<T>(T o) => (T)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, null);
        void Make()
        {
            var b = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(basePrefabName) : null;
            if (!b) b = ZNetScene.instance ? ZNetScene.instance.GetPrefab(basePrefabName) : null;
            if (!b) throw new InvalidOperationException("Base prefab not found: " + basePrefabName);
            ItemPrefab = UnityEngine.Object.Instantiate(b, Vector3.zero, Quaternion.identity); ItemPrefab.name = name; ItemPrefab.SetActive(false);
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>(); ItemDrop.m_itemData = Copy(ItemDrop.m_itemData); ItemDrop.m_itemData.m_shared = Copy(ItemDrop.m_itemData.m_shared); ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
        }
        internal void Revive() { var data = ItemDrop.m_itemData; Make(); ItemDrop.m_itemData = data; data.m_dropPrefab = ItemPrefab; }
    }
}
namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are ignored; no version check runs when peers connect.
        /// </summary>
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion) { }
    }
}
namespace Jotunn.Extensions { internal static class ObjectExtensions { } }
