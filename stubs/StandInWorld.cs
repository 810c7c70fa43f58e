// Stand-in for the game's world start-up (host-facing): the session, the game's prefabs the plug-in uses, players and spawns.
using System;
using System.Linq;
using UnityEngine;
public static class StandInWorld
{
    // A prefab is an inactive object whose components are not awake (as a Unity asset); Instantiate wakes its clones.
    static GameObject Prefab(string name, string layer, params Type[] types)
    {
        var g = new GameObject(name) { layer = LayerMask.NameToLayer(layer) }; g.SetActive(false);
        foreach (var t in types) { var c = (Component)Activator.CreateInstance(t, true); c.go = g; g.comps.Add(c); }
        ZNetScene.instance.m_prefabs.Add(g); return g;
    }
    static ItemDrop.ItemData.SharedData Item(string name, string sharedName, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material, Skills.SkillType skill = Skills.SkillType.None)
    {
        var g = Prefab(name, "item", typeof(ItemDrop), typeof(Collider)); var d = g.GetComponent<ItemDrop>().m_itemData; d.m_dropPrefab = g; ObjectDB.instance.m_items.Add(g);
        var s = d.m_shared; s.m_name = sharedName; s.m_itemType = type; s.m_skillType = skill; return s;
    }
    static Humanoid Creature(string name, float health, float damage, Character.Faction faction, params Type[] more)
    {
        var h = Prefab(name, "character", new[] { typeof(ZNetView), typeof(Humanoid), typeof(MonsterAI), typeof(CharacterDrop), typeof(Collider) }.Concat(more).ToArray()).GetComponent<Humanoid>();
        h.m_name = name; h.m_health = health; h.m_faction = faction; var s = h.m_unarmedWeapon.m_shared; s.m_damages = new() { m_slash = damage }; s.m_attack.m_attackStamina = 0; return h;
    }
    static T Make<T>(string name) where T : StatusEffect { var se = ScriptableObject.CreateInstance<T>(); se.name = name; ObjectDB.instance.m_StatusEffects.Add(se); return se; }
    public static void Create(bool server = true, bool dedicated = false, long localPeer = 1, long worldUid = 4242)
    {
        ZNet.s_uid = localPeer; ZRoutedRpc.instance = new ZRoutedRpc(); Game.m_noMap = false;
        var net = new GameObject("_GameMain", typeof(ZNet), typeof(ZNetScene), typeof(ObjectDB), typeof(EnvMan), typeof(Game), typeof(Minimap), typeof(Chat), typeof(MessageHud), typeof(InventoryGui)).GetComponent<ZNet>();
        net.m_server = server; net.m_dedicated = dedicated; net.m_worldUID = worldUid;
        // Each item here gets only a name, a type and a few stats; the weights, stack sizes, icons
        // and recipes that the game gives such items are not set.
        Item("Coins", "$item_coins"); Item("Wood", "$item_wood"); Item("Stone", "$item_stone"); Item("Hammer", "$item_hammer", ItemDrop.ItemData.ItemType.Tool).m_useDurability = true; Item("Cultivator", "$item_cultivator", ItemDrop.ItemData.ItemType.Tool).m_useDurability = true;
        var meat = Item("RawMeat", "$item_meat_raw"); var cooked = Item("CookedMeat", "$item_meat_cooked", ItemDrop.ItemData.ItemType.Consumable); cooked.m_food = 30; cooked.m_foodStamina = 10; cooked.m_foodBurnTime = 1200; cooked.m_foodRegen = 2;
        foreach (var berry in new[] { "Raspberry", "MushroomYellow" }) { var s = Item(berry, "$item_" + berry.ToLower(), ItemDrop.ItemData.ItemType.Consumable); s.m_food = 10; s.m_foodStamina = 20; s.m_foodBurnTime = 600; s.m_foodRegen = 1; Prefab("Pickable_" + berry, "item", typeof(ZNetView), typeof(Pickable), typeof(Collider)).GetComponent<Pickable>().m_itemPrefab = ObjectDB.instance.GetItemPrefab(berry); }
        var shield = Make<SE_Shield>("Staff_shield"); shield.m_ttl = 120; Make<SE_Finder>("Wishbone"); Make<SE_Rested>("Rested");
        var aoe = Prefab("staff_shield_aoe", "Default", typeof(Aoe)).GetComponent<Aoe>(); aoe.m_statusEffect = shield; aoe.m_skill = Skills.SkillType.BloodMagic;
        // Blood staffs cost health and eitr and wear with use.
        var shared = Item("StaffShield", "$item_staffshield", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.BloodMagic); shared.m_useDurability = true; var staff = shared.m_attack; staff.m_attackType = Attack.AttackType.Projectile; staff.m_attackProjectile = aoe.gameObject; staff.m_attackHealth = 10; staff.m_attackEitr = 10;
        var skeleton = Creature("Skeleton", 40, 10, Character.Faction.Undead).gameObject;
        var spawn = Prefab("staff_skeleton_spawn", "Default", typeof(SpawnAbility)); spawn.GetComponent<SpawnAbility>().m_spawnPrefab = new[] { skeleton };
        var bolt = Prefab("staff_skeleton_projectile", "Default", typeof(Projectile)).GetComponent<Projectile>(); bolt.m_ttl = .2f; bolt.m_spawnOnHit = spawn;
        shared = Item("StaffSkeleton", "$item_staffskeleton", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.BloodMagic); shared.m_useDurability = true; staff = shared.m_attack; staff.m_attackType = Attack.AttackType.Projectile; staff.m_attackProjectile = bolt.gameObject; staff.m_attackHealth = 10; staff.m_attackEitr = 10;
        // Elemental staffs fire a bolt with the staff's damage for eitr; the green roots bolt raises a root (a tame creature) where it lands, standing as long as its area lasts.
        var root = Creature("TentaRoot", 100, 10, Character.Faction.Players, typeof(Aoe)); root.GetComponent<Aoe>().m_ttl = 30;
        var roots = Prefab("staff_greenroots_spawn", "Default", typeof(SpawnAbility)); roots.GetComponent<SpawnAbility>().m_spawnPrefab = new[] { root.gameObject };
        foreach (var (name, fire, frost, lightning, eitr) in new[] { ("StaffFireball", 30f, 0f, 0f, 20f), ("StaffIceShards", 0f, 10f, 0f, 5f), ("StaffLightning", 0f, 0f, 20f, 10f), ("StaffGreenRoots", 0f, 0f, 0f, 20f) })
        { var orb = Prefab(name + "_projectile", "Default", typeof(Projectile)).GetComponent<Projectile>(); if (name == "StaffGreenRoots") orb.m_spawnOnHit = roots; var s = Item(name, "$item_" + name.ToLower(), ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.ElementalMagic); s.m_useDurability = true; s.m_damages = new() { m_fire = fire, m_frost = frost, m_lightning = lightning }; s.m_attack.m_attackType = Attack.AttackType.Projectile; s.m_attack.m_attackProjectile = orb.gameObject; s.m_attack.m_attackEitr = eitr; s.m_attack.m_attackStamina = 0; }
        var wolf = Creature("Wolf", 80, 20, Character.Faction.MountainMonsters, typeof(Tameable), typeof(Procreation)); wolf.GetComponent<MonsterAI>().m_consumeItems.Add(ObjectDB.instance.GetItemPrefab("RawMeat").GetComponent<ItemDrop>());
        var cub = Prefab("Wolf_cub", "character", typeof(ZNetView), typeof(Character), typeof(MonsterAI), typeof(Tameable), typeof(Growup), typeof(Collider)); cub.GetComponent<Growup>().m_grownPrefab = wolf.gameObject; wolf.GetComponent<Procreation>().m_offspring = cub;
        Creature("Bear", 300, 30, Character.Faction.ForestMonsters); Creature("PolarBear", 400, 40, Character.Faction.MountainMonsters); Creature("Bjorn", 900, 50, Character.Faction.Boss); Creature("Abomination", 800, 60, Character.Faction.ForestMonsters);
        Creature("Lox", 1000, 40, Character.Faction.PlainsMonsters, typeof(Tameable), typeof(Sadle));
        Prefab("vfx_Greydwarf_Shaman_heal", "Default");
        // The other plug-in's heal staff (MagicPlugin.cs): its area gives the caster's friends its group heal.
        var group = Make<MagicPlugin.SE.HealGroup>("HealGroup"); group.m_ttl = 1; var area = Prefab("BMP_Staff_Heal_AOE", "Default", typeof(Aoe)).GetComponent<Aoe>(); area.m_statusEffect = group;
        staff = Item("BMP_HealStaff", "$item_bmp_healstaff", ItemDrop.ItemData.ItemType.TwoHandedWeapon).m_attack; staff.m_attackType = Attack.AttackType.Projectile; staff.m_attackProjectile = area.gameObject;
        Prefab("Tree", "static_solid", typeof(ZNetView), typeof(TreeBase), typeof(Collider)); Prefab("TreeLog", "Default", typeof(ZNetView), typeof(TreeLog), typeof(Collider)); Prefab("TreeStub", "static_solid", typeof(ZNetView), typeof(Destructible), typeof(Collider));
        Prefab("Rock", "static_solid", typeof(ZNetView), typeof(MineRock), typeof(Collider)); Prefab("RockLarge", "static_solid", typeof(ZNetView), typeof(MineRock5), typeof(Collider)); Prefab("WoodWall", "piece", typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(Collider)).GetComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 2 } };
        Prefab("CookingStation", "piece", typeof(ZNetView), typeof(CookingStation), typeof(Collider)).GetComponent<CookingStation>().m_cookedItem = ObjectDB.instance.GetItemPrefab("CookedMeat").GetComponent<ItemDrop>();
        Prefab("Fermenter", "piece", typeof(ZNetView), typeof(Fermenter), typeof(Collider)); Prefab("Ship", "Default", typeof(ZNetView), typeof(Ship)); Prefab("FishingFloat", "Default", typeof(ZNetView), typeof(FishingFloat));
        var fish = Prefab("Fish1", "Default", typeof(ZNetView), typeof(Fish), typeof(ItemDrop), typeof(Collider)); var catchData = fish.GetComponent<ItemDrop>().m_itemData; catchData.m_dropPrefab = fish; catchData.m_shared.m_name = "$item_fish1";
        Prefab("RuneStone", "Default", typeof(RuneStone), typeof(Collider)); Prefab("Vegvisir", "Default", typeof(Vegvisir), typeof(Collider)); Prefab("Teleport", "Default", typeof(Teleport), typeof(Collider)); Prefab("Beacon", "Default", typeof(Beacon));
        Jotunn.Managers.ItemManager.Instance.InvokeVanillaItemsAvailable();
    }
    public static void AddPeer(long uid) => ZNet.instance.m_peers.Add(new ZNetPeer { m_uid = uid });
    // A player character: ZNetView (owned by ownerPeer, default the local peer), Player with skills, inventory, SEMan, full health and stamina, 100 eitr.
    public static Player SpawnPlayer(long playerId, string name, Vector3 position, long? ownerPeer = null, bool local = true)
    {
        var g = new GameObject(name) { layer = LayerMask.NameToLayer("character") }; g.transform.position = position;
        g.AddComponent<ZNetView>().GetZDO().Owner = ownerPeer ?? ZNet.GetUID(); g.AddComponent<Collider>(); var p = g.AddComponent<Player>();
        p.SetPlayerID(playerId, name); p.m_maxEitr = 100; p.AddEitr(100); if (local) Player.m_localPlayer = p; return p;
    }
    public static GameObject Spawn(string prefab, Vector3 position) => UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity);
}
