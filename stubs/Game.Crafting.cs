// Stand-in for the game's own assembly (global namespace): gathering, inventories, crafting, cooking, fermenting and fishing.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
// Gives m_amount of its item when picked; grows back m_respawnTimeMinutes of server time after m_pickedTime (DateTime ticks).
public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab; public int m_amount = 1; public float m_respawnTimeMinutes = 60; public Skills.SkillType m_pickRaiseSkill; long m_pickedTime; bool m_picked;
    public bool CanBePicked() => !m_picked && m_itemPrefab;
    public bool GetPicked() => m_picked;
    public string GetHoverText() => Utils.GetPrefabName(gameObject) + (m_picked ? "" : "\n[E] Pick");
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (!CanBePicked()) return false; m_picked = true; m_pickedTime = ZNet.instance.GetTime().Ticks;
        // The item goes straight into the picker's inventory here. In the game, a picked item is
        // dropped into the world beside the pickable.
        character.GetInventory().AddItem(Inventory.Copy(m_itemPrefab.GetComponent<ItemDrop>().m_itemData, m_amount)); (character as Player)?.RaiseSkill(m_pickRaiseSkill); return true;
    }
    void Update() { if (m_picked && (ZNet.instance.GetTime() - new System.DateTime(m_pickedTime)).TotalMinutes >= m_respawnTimeMinutes) m_picked = false; }
}
// Gathering targets: each takes the damage its tool deals and breaks at 0 health; melee swings hit them as IDestructible.
public interface IDestructible { void Damage(HitData hit); }
/// <summary>
/// Breaking here only removes the object. Unlike the game, there is no tool-tier check, no item
/// drops and, for trees, no falling log.
/// </summary>
public class TreeBase : MonoBehaviour, IDestructible { public float m_health = 100; public void Damage(HitData hit) { if ((m_health -= hit.m_damage.m_chop) <= 0) Destroy(gameObject); } }
public class TreeLog : MonoBehaviour, IDestructible { public float m_health = 60; public void Damage(HitData hit) { if ((m_health -= hit.m_damage.m_chop) <= 0) Destroy(hit); } void Destroy(HitData hitData) => Destroy(gameObject); }
public class MineRock : MonoBehaviour, IDestructible { public float m_health = 100; public void Damage(HitData hit) { if ((m_health -= hit.m_damage.m_pickaxe) <= 0) Destroy(hit); } void Destroy(HitData hit) => Destroy(gameObject); }
public class MineRock5 : MonoBehaviour, IDestructible { public float m_health = 100; public void Damage(HitData hit) { if ((m_health -= hit.m_damage.m_pickaxe) <= 0) Destroy(gameObject); } }
public class Destructible : MonoBehaviour, IDestructible { public float m_health = 20; public void Damage(HitData hit) { if ((m_health -= hit.GetTotalDamage() + hit.m_damage.m_chop + hit.m_damage.m_pickaxe) <= 0) Destroy(hit); } void Destroy(HitData hit) => Destroy(gameObject); }
public class WearNTear : MonoBehaviour, IDestructible { public float m_health = 100; public void Damage(HitData hit) { if ((m_health -= hit.GetTotalDamage() + hit.m_damage.m_chop + hit.m_damage.m_pickaxe) <= 0) Destroy(gameObject); } }
// Crafts m_craftRecipe for the local player once m_craftDuration has passed.
public class InventoryGui : MonoBehaviour
{
    public float m_craftDuration = 2; public Recipe m_craftRecipe; float m_craftTimer;
    void Update() { if (Player.m_localPlayer) UpdateRecipe(Player.m_localPlayer, Time.deltaTime); }
    void UpdateRecipe(Player player, float dt) { if (m_craftRecipe && (m_craftTimer += dt) >= m_craftDuration) { m_craftTimer = 0; DoCrafting(player); m_craftRecipe = null; } }
    /// <summary>
    /// Resources are taken and the item is given without checking that the player has them. The
    /// game refuses to craft without them.
    /// </summary>
    void DoCrafting(Player player) { foreach (var r in m_craftRecipe.m_resources) player.GetInventory().RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount); player.GetInventory().AddItem(Inventory.Copy(m_craftRecipe.m_item.m_itemData, m_craftRecipe.m_amount)); }
    void RepairOneItem() { var item = Player.m_localPlayer?.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_useDurability && i.m_durability < i.m_shared.m_maxDurability); if (item != null) item.m_durability = item.m_shared.m_maxDurability; }
}
public class Recipe : ScriptableObject { public ItemDrop m_item; public int m_amount = 1; public Piece.Requirement[] m_resources = new Piece.Requirement[0]; }
public class Piece : MonoBehaviour { public Requirement[] m_resources = new Requirement[0]; public class Requirement { public ItemDrop m_resItem; public int m_amount = 1; } }
public class Plant : MonoBehaviour { }
// Items of the same name stack unless they wear (those keep their own data).
public class Inventory
{
    readonly List<ItemDrop.ItemData> m_inventory = new();
    internal static ItemDrop.ItemData Copy(ItemDrop.ItemData item, int stack) { var c = item.Clone(); c.m_stack = stack; return c; }
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    /// <summary>
    /// Quality and world-level arguments are ignored here. The game counts only the matching
    /// quality when one is given.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var i in m_inventory.Where(i => i.m_shared.m_name == name).ToList()) { int n = Mathf.Min(amount, i.m_stack); i.m_stack -= n; amount -= n; if (i.m_stack <= 0) m_inventory.Remove(i); }
    }
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public float GetTotalWeight() => m_inventory.Sum(i => i.GetWeight());
    /// <summary>
    /// Adding always succeeds here, with no slot grid, no capacity and no stack-size limit. In the
    /// game, adding fails when there is no room.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        var stack = item.m_shared.m_useDurability ? null : m_inventory.FirstOrDefault(i => i.m_shared.m_name == item.m_shared.m_name);
        if (stack != null) stack.m_stack += item.m_stack; else m_inventory.Add(item); return true;
    }
}
// Slots cook for m_cookDuration; an item left past twice that burns away.
public class CookingStation : MonoBehaviour
{
    public float m_cookDuration = 10; public ItemDrop m_cookedItem; string[] m_slots = new string[3]; float[] m_times = new float[3];
    void Awake() { m_slots = new string[m_slots.Length]; m_times = new float[m_slots.Length]; }
    void Update() => UpdateCooking();
    int GetFreeSlot() => System.Array.IndexOf(m_slots, null);
    public void RPC_AddItem(long sender, string itemName) { int slot = GetFreeSlot(); if (slot >= 0) { m_slots[slot] = itemName; m_times[slot] = 0; } }
    public bool OnInteract(Humanoid user)
    {
        for (int i = 0; i < m_slots.Length; i++) if (m_slots[i] != null && m_times[i] >= m_cookDuration) { m_slots[i] = null; user.GetInventory().AddItem(Inventory.Copy(m_cookedItem.m_itemData, 1)); return true; }
        return false;
    }
    void UpdateCooking()
    {
        float dt = Time.deltaTime; int n = m_slots.Length;
        // An overcooked item just vanishes here. The game replaces it with its burnt item.
        for (int i = 0; i < n; i++) if (m_slots[i] != null && (m_times[i] += dt) > m_cookDuration * 2f) m_slots[i] = null;
    }
}
// Takes one item from the user and is done m_fermentationDuration seconds later.
public class Fermenter : MonoBehaviour
{
    public float m_fermentationDuration = 2400; string m_content; float m_start; bool m_done;
    void Update() => SlowUpdate();
    public bool AddItem(Humanoid user, ItemDrop.ItemData item) { if (m_content != null) return false; user.GetInventory().RemoveItem(m_content = item.m_shared.m_name, 1); m_start = Time.time; m_done = false; return true; }
    void SlowUpdate() { if (m_content != null && Time.time - m_start >= m_fermentationDuration) m_done = true; }
}
public class Fish : MonoBehaviour { }
// While a fish is hooked the owner pays stamina (hooked drain by skill, plus pulling) and reels it in; at the owner it is caught.
public class FishingFloat : MonoBehaviour
{
    public float m_pullStaminaUse = 10, m_hookedStaminaPerSec = 1, m_hookedStaminaPerSecMaxSkill = .2f, m_pullLineSpeed = 1, m_pullLineSpeedMaxSkill = 2; public Character m_owner; public Fish m_fish;
    public Fish GetCatch() => m_fish;
    Character GetOwner() => m_owner;
    void FixedUpdate()
    {
        var owner = GetOwner(); if (!owner || !m_fish) return; float dt = Time.fixedDeltaTime, skill = ((owner as Player)?.GetSkills().GetSkillLevel(Skills.SkillType.Fishing) ?? 0) / 100;
        owner.UseStamina((Mathf.Lerp(m_hookedStaminaPerSec, m_hookedStaminaPerSecMaxSkill, skill) + m_pullStaminaUse) * dt);
        var line = owner.transform.position - m_fish.transform.position; m_fish.transform.position += line.normalized * Mathf.Min(line.magnitude, Mathf.Lerp(m_pullLineSpeed, m_pullLineSpeedMaxSkill, skill) * dt);
        if (line.magnitude < 1) { Catch(m_fish, owner); m_fish = null; Destroy(gameObject); }
    }
    void OnDestroy() { }
    static string Catch(Fish fish, Character owner)
    {
        var drop = fish.GetComponent<ItemDrop>(); if (!drop) return ""; if (owner is Humanoid h) h.GetInventory().AddItem(Inventory.Copy(drop.m_itemData, 1)); Destroy(fish.gameObject); return drop.m_itemData.m_shared.m_name;
    }
}
