// Stand-in for the game's own assembly (global namespace): localization, HUD messages, chat/console, input, utilities, skills, animation, packages.
using System.Collections.Generic;
using UnityEngine;
public class Localization
{
    public static Localization instance { get; set; } = new();
    // No language is loaded: texts stay as they are.
    public string Localize(string text) => text;
}
public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance { get; private set; }
    public readonly List<(MessageType type, string text)> m_messages = new();
    void Awake() => instance = this;
    /// <summary>
    /// Messages are only recorded in m_messages, with " x" and the amount added when it is above
    /// one; nothing is shown on screen as the game's HUD does.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) => m_messages.Add((type, amount > 1 ? text + " x" + amount : text));
}
/// <summary>
/// Focus is a plain flag the host sets, tied to no input field.
/// </summary>
public abstract class Terminal : MonoBehaviour { public bool m_focused; }
public class Chat : Terminal { public static Chat instance { get; private set; } void Awake() => instance = this; public bool HasFocus() => m_focused; }
public class Console : Terminal { public static Console instance { get; private set; } void Awake() => instance = this; public static bool IsVisible() => instance && instance.m_focused; }
public static class ZInput
{
    public static readonly Dictionary<string, KeyCode> m_buttons = new();
    public static bool GetButtonDown(string name) => m_buttons.TryGetValue(name, out var key) && Input.GetKeyDown(key);
}
public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) { string n = gameObject.name; int i = n.IndexOf("(Clone)"); return i < 0 ? n : n.Substring(0, i); }
}
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str) { unchecked { int h = (int)2166136261; foreach (char c in str) h = (h ^ c) * 16777619; return h; } }
}
public class Skills : MonoBehaviour
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows, Jump, Sneak, Run, Swim, Fishing, Cooking, Farming, Crafting, Dodge, Ride }
    Dictionary<SkillType, float> m_levels = new(), m_accumulators = new();
    void Awake() { m_levels = new(); m_accumulators = new(); }
    public float GetSkillLevel(SkillType skillType) => m_levels.GetValueOrDefault(skillType);
    public void SetSkillLevel(SkillType skillType, float level) => m_levels[skillType] = Mathf.Clamp(level, 0, 100);
    // Level n needs n + 1 points of raise factor to reach n + 1.
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return; float a = m_accumulators.GetValueOrDefault(skillType) + factor; int l = (int)GetSkillLevel(skillType);
        while (l < 100 && a >= l + 1) a -= ++l; if (l > (int)GetSkillLevel(skillType)) m_levels[skillType] = l; m_accumulators[skillType] = a;
    }
}
/// <summary>
/// Only remembers the last trigger name; no animator is driven and nothing is synced.
/// </summary>
public class ZSyncAnimation : MonoBehaviour { public string m_lastTrigger; public void SetTrigger(string name) => m_lastTrigger = name; }
/// <summary>
/// Only OnUseStop, with an empty default body; the game's interface has more members.
/// </summary>
public interface IDoodadController { void OnUseStop(Player player) { } }
public struct PlatformUserID { }
public class ZPackage
{
    readonly List<object> m_data = new();
    /// <summary>
    /// Writes only collect the values in a list; nothing is serialized to bytes and nothing can be
    /// read back.
    /// </summary>
    public void Write(string data) => m_data.Add(data); public void Write(int data) => m_data.Add(data); public void Write(long data) => m_data.Add(data);
}
