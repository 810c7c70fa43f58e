// Stand-in for the game's own assembly (global namespace): characters, humanoids and players (health, stamina, eitr, movement, combat, food, skills).
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss }
    static readonly List<Character> s_characters = new();
    static SE_Burning s_burning;
    public Faction m_faction; public string m_name = ""; public Vector3 m_moveDir, m_lookDir = new(0, 0, 1); public bool m_run, m_crouch, m_swimming;
    public float m_health = 100, m_maxStamina = 50, m_maxEitr, m_speed = 4, m_runSpeed = 7, m_crouchSpeed = 2, m_swimSpeed = 2, m_staggerDamageFactor = .5f, m_jumpForce = 8;
    protected float m_hp, m_stamina, m_eitr, m_staminaTimer, m_dodgeTimer = -1, m_vy; protected Vector3 m_currentVel, m_pushForce; protected SEMan m_seman; protected ZSyncAnimation m_zanim;
    float m_staggerDamage, m_staggerTimer, m_maxAirAltitude; bool m_dead, m_tamed; HitData m_lastHit;
    protected virtual void Awake()
    {
        m_hp = m_health; m_stamina = m_maxStamina; m_eitr = m_maxEitr; m_seman = new SEMan(this); m_zanim = GetComponent<ZSyncAnimation>() ?? gameObject.AddComponent<ZSyncAnimation>();
        if (gameObject.activeInHierarchy) s_characters.Add(this);
    }
    protected virtual void OnDestroy() => s_characters.Remove(this);
    public void Start() { var view = GetComponent<ZNetView>(); if (view) view.Register<float, bool>("Heal", (sender, hp, showText) => Heal(hp, showText)); }
    protected virtual void Update()
    {
        float dt = Time.deltaTime; m_seman.Update(dt); m_staggerTimer -= dt; m_staggerDamage = Mathf.Max(0, m_staggerDamage - GetMaxHealth() * m_staggerDamageFactor * dt / 5);
        if (m_dodgeTimer >= 0 && (m_dodgeTimer += dt) > .7f) m_dodgeTimer = -1;
    }
    // Walks, runs, sneaks or swims along m_moveDir at a speed the status effects modify, with push-back, gravity and fall damage over the flat ground.
    void FixedUpdate()
    {
        float dt = Time.deltaTime, speed = IsSwimming() ? m_swimSpeed : IsRunning() ? m_runSpeed : IsSneaking() ? m_crouchSpeed : m_speed, baseSpeed = speed;
        if (this is Player p) speed *= 1 + p.GetEquipmentMovementModifier();
        foreach (var s in m_seman.GetStatusEffects()) s.ModifySpeed(baseSpeed, ref speed, this, m_moveDir);
        m_currentVel = (Moving() ? m_moveDir.normalized * speed : Vector3.zero) + m_pushForce; m_pushForce = m_pushForce * Mathf.Max(0, 1 - 4 * dt);
        var pos = transform.position + m_currentVel * dt; pos.y += m_vy * dt;
        if (pos.y > 0) { m_vy -= 20 * dt; m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, pos.y); }
        else { pos.y = 0; m_vy = 0; if (m_maxAirAltitude > 4) Fall(m_maxAirAltitude); m_maxAirAltitude = 0; }
        transform.position = pos;
    }
    void Fall(float height)
    {
        float damage = Mathf.Min(100, (height - 4) * 8), baseDamage = damage; foreach (var s in m_seman.GetStatusEffects()) s.ModifyFallDamage(baseDamage, ref damage);
        var hit = new HitData { m_hitType = HitData.HitType.Fall, m_point = transform.position, m_dir = Vector3.down }; hit.m_damage.m_damage = damage; Damage(hit);
    }
    public static List<Character> GetAllCharacters() => s_characters;
    public bool IsDead() => m_dead;
    public bool IsTamed() => m_tamed;
    public void SetTamed(bool tamed) => m_tamed = tamed;
    public bool IsPlayer() => this is Player;
    public bool IsStaggering() => m_staggerTimer > 0;
    public bool IsSwimming() => m_swimming;
    public bool IsRiding() => this is Player p && p.GetDoodadController() is Sadle;
    public bool InDodge() => m_dodgeTimer >= 0;
    public bool IsDodgeInvincible() => InDodge() && m_dodgeTimer < .5f;
    // A player controlling a ship or a mount does not walk.
    protected bool Moving() => m_moveDir != Vector3.zero && !(this is Player p && p.GetDoodadController() != null);
    public bool IsRunning() => m_run && Moving() && !m_crouch && !IsSwimming() && m_stamina > 0;
    public bool IsSneaking() => m_crouch && !IsSwimming() && IsOnGround();
    /// <summary>
    /// Ground here is the flat plane y = 0; the game tests physical contact with terrain and
    /// objects.
    /// </summary>
    public bool IsOnGround() => transform.position.y <= .01f && m_vy <= 0;
    public bool InInterior() => transform.position.y > 3000;
    public float GetHealth() => m_hp;
    public float GetMaxHealth() => m_health;
    public float GetHealthPercentage() => m_hp / m_health;
    public void SetHealth(float health) => m_hp = Mathf.Clamp(health, 0, m_health);
    public void SetMaxHealth(float health) { m_health = health; m_hp = Mathf.Min(m_hp, health); }
    public float GetStamina() => m_stamina;
    public float GetStaminaPercentage() => m_maxStamina > 0 ? m_stamina / m_maxStamina : 0;
    public bool HaveStamina(float amount = 0f) => m_stamina >= amount;
    public void AddStamina(float v) => m_stamina = Mathf.Clamp(m_stamina + v, 0, m_maxStamina);
    public void UseStamina(float stamina) { if (stamina <= 0) return; m_stamina = Mathf.Max(0, m_stamina - stamina); m_staminaTimer = 0; }
    public float GetEitr() => m_eitr;
    public bool HaveEitr(float amount = 0f) => m_eitr >= amount;
    public void AddEitr(float v) => m_eitr = Mathf.Clamp(m_eitr + v, 0, m_maxEitr);
    public virtual void UseEitr(float eitr) { }
    public void UseHealth(float hp) { if (hp <= 0) return; SetHealth(m_hp - hp); CheckDeath(); }
    /// <summary>
    /// The stub heals at once on whichever side calls it and ignores showText; in the game healing
    /// goes through the Heal RPC to the owner, which also shows healing text.
    /// </summary>
    public void Heal(float hp, bool showText = true) { if (!m_dead && hp > 0) SetHealth(m_hp + hp); }
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public Vector3 GetEyePoint() => transform.position + Vector3.up * 1.6f;
    public Vector3 GetLookDir() => m_lookDir.normalized;
    public Vector3 GetVelocity() => m_currentVel;
    public ZDOID GetZDOID() { var view = GetComponent<ZNetView>(); return view && view.IsValid() ? view.GetZDO().m_uid : default; }
    public SEMan GetSEMan() => m_seman;
    public string GetHoverName() => Localization.instance.Localize(m_name);
    public virtual float GetSkillFactor(Skills.SkillType skill) => 0;
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }
    /// <summary>
    /// Damage goes straight to RPC_Damage here; the game routes it through the network view to the
    /// object's owner.
    /// </summary>
    public void Damage(HitData hit) { if (!m_dead) RPC_Damage(ZNet.GetUID(), hit); }
    // A dodged hit misses; a block and the status effects (shields) take their share; fire burns over time; the rest comes off health.
    public void RPC_Damage(long sender, HitData hit)
    {
        // No armor, resistances or friendly-fire rules reduce the damage in this stub, unlike the
        // game.
        if (m_dead || hit == null) return; var attacker = hit.GetAttacker();
        if (hit.m_dodgeable && IsDodgeInvincible()) { RaiseSkill(Skills.SkillType.Dodge); return; }
        if (hit.m_blockable && this is Humanoid h && h.IsBlocking()) h.BlockAttack(hit, attacker);
        m_seman.OnDamaged(hit, attacker); m_lastHit = hit;
        if (hit.m_hitType != HitData.HitType.Burning && hit.m_damage.m_fire > 0)
        {
            if (!s_burning) { s_burning = ScriptableObject.CreateInstance<SE_Burning>(); s_burning.name = "Burning"; s_burning.m_ttl = 5; }
            var burning = (SE_Burning)(m_seman.GetStatusEffect(s_burning.name.GetStableHashCode()) ?? m_seman.AddStatusEffect(s_burning)); burning.AddFireDamage(hit.m_damage.m_fire); hit.m_damage.m_fire = 0;
        }
        float damage = hit.GetTotalDamage(); SetHealth(m_hp - damage); AddStaggerDamage(damage * hit.m_staggerMultiplier, hit.m_dir, hit);
        var push = hit.m_dir * hit.m_pushForce; AddPushbackForce(ref push); CheckDeath();
    }
    public bool AddStaggerDamage(float damage, Vector3 forceDirection, HitData hit)
    {
        float baseValue = damage; foreach (var s in m_seman.GetStatusEffects()) s.ModifyStagger(baseValue, ref damage);
        if ((m_staggerDamage += damage) < GetMaxHealth() * m_staggerDamageFactor) return false; m_staggerDamage = 0; m_staggerTimer = 1; return true;
    }
    public void AddPushbackForce(ref Vector3 velocity) => m_pushForce += velocity;
    public void CheckDeath() { if (!m_dead && m_hp <= 0) OnDeath(); }
    /// <summary>
    /// A player is only marked dead here; in the game a player's death also leaves a tombstone
    /// holding the inventory.
    /// </summary>
    public void OnDeath() { m_dead = true; if (IsPlayer()) return; var view = GetComponent<ZNetView>(); if (view) view.Destroy(); else Destroy(gameObject); }
}
public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_unarmedWeapon = new() { m_shared = new() { m_name = "Unarmed", m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon, m_skillType = Skills.SkillType.Unarmed, m_blockPower = 4, m_damages = new() { m_blunt = 6 } } };
    public bool m_blocking; public float m_blockStaminaDrain = 10;
    protected float m_attackDrawTime; protected Inventory m_inventory;
    float m_blockTimer = -1, m_perfectBlockInterval = .25f, m_attackEnd, m_lastAttackTime; bool m_currentAttackIsSecondary; ItemDrop.ItemData m_currentBlocker; Attack m_previousAttack;
    protected override void Awake() { base.Awake(); m_inventory = new Inventory(); }
    protected override void Update()
    {
        base.Update(); float dt = Time.deltaTime; m_blockTimer = IsBlocking() ? m_blockTimer < 0 ? 0 : m_blockTimer + dt : -1;
        foreach (var item in new[] { m_rightItem, m_leftItem }) if (item != null && item.m_shared.m_useDurability && item.m_shared.m_durabilityDrain > 0) DrainEquipedItemDurability(item, dt);
    }
    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? (m_leftItem != null && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield ? m_leftItem : m_unarmedWeapon);
    public bool EquipItem(ItemDrop.ItemData item) { if (item.m_shared.m_itemType is ItemDrop.ItemData.ItemType.Shield or ItemDrop.ItemData.ItemType.Bow) m_leftItem = item; else m_rightItem = item; return true; }
    public bool InAttack() => Time.time < m_attackEnd;
    public bool IsBlocking() => m_blocking && !IsDead() && !InAttack();
    public bool IsDrawingBow() => m_attackDrawTime > 0;
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (IsDead() || InAttack() || InDodge() || IsStaggering()) return false; var weapon = GetCurrentWeapon();
        var attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack)?.Clone(); if (attack == null) return false;
        m_currentAttackIsSecondary = secondaryAttack; m_attackEnd = Time.time + attack.m_attackDuration;
        if (!attack.Start(this, weapon, m_previousAttack, Time.time - m_lastAttackTime)) { m_attackEnd = 0; return false; }
        m_previousAttack = attack; m_lastAttackTime = Time.time; return true;
    }
    // Within the perfect-block interval after raising the blocker the block power doubles (a parry); what the power does not cover goes through. A staggered blocker fails.
    public bool BlockAttack(HitData hit, Character attacker)
    {
        if (m_blockTimer < 0) m_blockTimer = 0; var blocker = m_currentBlocker = m_leftItem ?? GetCurrentWeapon(); bool parry = m_blockTimer <= m_perfectBlockInterval;
        float stamina = m_blockStaminaDrain; foreach (var s in m_seman.GetStatusEffects()) s.ModifyBlockStaminaUsage(m_blockStaminaDrain, ref stamina);
        if (IsStaggering() || !HaveStamina(stamina)) return false; UseStamina(stamina);
        // A parry here always doubles the block power; the game multiplies it by the blocking
        // item's timed-block bonus.
        float power = blocker.GetBlockPower(blocker.m_quality, GetSkillFactor(Skills.SkillType.Blocking)) * (parry ? 2 : 1), damage = hit.GetTotalDamage();
        if (damage > 0) hit.m_damage.Modify(Mathf.Max(0, damage - power) / damage); RaiseSkill(Skills.SkillType.Blocking); return true;
    }
    public void DrainEquipedItemDurability(ItemDrop.ItemData item, float dt) => item.m_durability = Mathf.Max(0, item.m_durability - item.m_shared.m_durabilityDrain * dt);
}
public class Player : Humanoid
{
    public class Food { public string m_name; public ItemDrop.ItemData m_item; public float m_time, m_health, m_stamina, m_eitr; }
    public static Player m_localPlayer;
    static readonly List<Player> s_players = new();
    public Dictionary<string, string> m_customData = new(); public bool m_pvp, m_attackHold;
    public float m_maxCarryWeight = 300, m_runStaminaDrain = 10, m_swimStaminaDrain = 5, m_sneakStaminaDrain = 5, m_jumpStaminaUsage = 10, m_dodgeStaminaUsage = 10, m_staminaRegen = 6, m_eitrRegen = 2;
    internal bool m_weaponLoaded; float m_maxInteractDistance = 5, m_reloadTimer, m_eitrTimer, m_regenTimer, m_noise, m_stealthFactor = 1; long m_playerID; string m_playerName = "";
    HashSet<string> m_knownMaterial = new(); List<Food> m_foods = new(); IDoodadController m_doodadController; Skills m_skills; GameObject m_hovering;
    protected override void Awake()
    {
        base.Awake(); m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>(); m_customData = new(m_customData); m_knownMaterial = new(); m_foods = new();
        if (gameObject.activeInHierarchy) s_players.Add(this);
    }
    protected override void OnDestroy() { base.OnDestroy(); s_players.Remove(this); if (ReferenceEquals(m_localPlayer, this)) m_localPlayer = null; }
    // Per frame: hover, reloading, bow draw, movement stamina, regeneration (through the status effects), noise and stealth, food timers.
    protected override void Update()
    {
        base.Update(); float dt = Time.deltaTime; var weapon = GetCurrentWeapon(); UpdateHover(); UpdateWeaponLoading(weapon, dt);
        if (m_attackHold && weapon.m_shared.m_attack.m_bowDraw) { m_attackDrawTime += dt; UseStamina(weapon.GetDrawStaminaDrain() * dt); } else if (m_attackDrawTime > 0) { StartAttack(null, false); m_attackDrawTime = 0; }
        bool moving = Moving(); float use = (IsRunning() ? m_runStaminaDrain : !moving ? 0 : IsSwimming() ? m_swimStaminaDrain : IsSneaking() ? m_sneakStaminaDrain : 0) * dt, baseUse = use;
        float staminaRegen = 1, eitrRegen = 1, healthRegen = 1, baseNoise = !moving ? 5 : IsRunning() ? 30 : IsSneaking() ? 5 : 15, baseStealth = IsSneaking() ? .5f : 1; m_noise = baseNoise; m_stealthFactor = baseStealth;
        foreach (var s in m_seman.GetStatusEffects())
        {
            if (use > 0) { if (IsRunning()) s.ModifyRunStaminaDrain(baseUse, ref use, m_moveDir); else if (IsSwimming()) s.ModifySwimStaminaUsage(baseUse, ref use); else s.ModifySneakStaminaUsage(baseUse, ref use); }
            s.ModifyStaminaRegen(ref staminaRegen); s.ModifyEitrRegen(ref eitrRegen); s.ModifyHealthRegen(ref healthRegen); s.ModifyNoise(baseNoise, ref m_noise); s.ModifyStealth(baseStealth, ref m_stealthFactor);
        }
        if (use > 0) UseStamina(use); if ((m_staminaTimer += dt) > 1) AddStamina(m_staminaRegen * staminaRegen * dt); if ((m_eitrTimer += dt) > 1) AddEitr(m_eitrRegen * eitrRegen * dt);
        if ((m_regenTimer += dt) >= 10) { m_regenTimer = 0; Heal(m_foods.Sum(f => f.m_item.m_shared.m_foodRegen) * healthRegen, true); }
        foreach (var f in m_foods.ToArray()) if ((f.m_time -= dt) <= 0) { m_foods.Remove(f); m_health -= f.m_health; m_maxStamina -= f.m_stamina; m_maxEitr -= f.m_eitr; SetHealth(m_hp); AddStamina(0); AddEitr(0); }
        foreach (var item in m_inventory.GetAllItems()) m_knownMaterial.Add(item.m_shared.m_name);
    }
    public static List<Player> GetAllPlayers() => s_players;
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public void SetPlayerID(long playerID, string name) { m_playerID = playerID; m_playerName = m_name = name; }
    public Skills GetSkills() => m_skills;
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);
    public override float GetSkillFactor(Skills.SkillType skill) => m_skills.GetSkillLevel(skill) / 100;
    public override void UseEitr(float v) { if (v <= 0) return; m_eitr = Mathf.Max(0, m_eitr - v); m_eitrTimer = 0; }
    public bool IsPVPEnabled() => m_pvp;
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { if (ReferenceEquals(this, m_localPlayer) && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon); }
    public IDoodadController GetDoodadController() => m_doodadController;
    public void StartDoodadControl(IDoodadController shipControl) => m_doodadController = shipControl;
    public void StopDoodadControl() { var doodad = m_doodadController; m_doodadController = null; doodad?.OnUseStop(this); }
    public Ship GetControlledShip() => (m_doodadController as Component)?.GetComponentInParent<Ship>();
    /// <summary>
    /// Any solid layer within 30 units above the eyes counts as shelter here; the game also
    /// requires enough surrounding cover.
    /// </summary>
    public bool InShelter() => Physics.Raycast(GetEyePoint(), Vector3.up, 30, LayerMask.GetMask("Default", "piece", "static_solid"));
    public bool IsMaterialKnown(string sharedName) => m_knownMaterial.Contains(sharedName);
    public List<Food> GetFoods() => m_foods;
    public float GetMaxCarryWeight() => m_maxCarryWeight;
    public bool IsSensed() => FindObjectsOfType<BaseAI>().Any(a => a.IsAlerted() && Vector3.Distance(a.transform.position, transform.position) <= m_noise * m_stealthFactor);
    public bool IsTargeted() => FindObjectsOfType<BaseAI>().Any(a => a.GetTargetCreature() == this);
    public GameObject GetHoverObject() => m_hovering;
    public void UpdateHover() => m_hovering = Physics.Raycast(GetEyePoint(), GetLookDir(), out var hit, m_maxInteractDistance, LayerMask.GetMask("item", "piece", "Default", "character", "character_net", "static_solid")) && hit.collider ? hit.collider.gameObject : null;
    // Food raises the maxima while it lasts; its regen heals every 10 s.
    public bool EatFood(ItemDrop.ItemData item)
    {
        // A food already eaten is always refused here; the game lets it be eaten again once half
        // its burn time has passed.
        var s = item.m_shared; if (m_foods.Count >= 3 || m_foods.Exists(f => f.m_name == s.m_name)) return false;
        m_foods.Add(new Food { m_name = s.m_name, m_item = item, m_time = s.m_foodBurnTime, m_health = s.m_food, m_stamina = s.m_foodStamina, m_eitr = s.m_foodEitr });
        m_health += s.m_food; m_maxStamina += s.m_foodStamina; m_maxEitr += s.m_foodEitr; return true;
    }
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        var s = item.m_shared; bool food = s.m_food + s.m_foodStamina + s.m_foodEitr > 0; if (!food && !s.m_consumeStatusEffect || food && !EatFood(item)) return false;
        if (s.m_consumeStatusEffect) m_seman.AddStatusEffect(s.m_consumeStatusEffect, true); inventory.RemoveItem(s.m_name, 1); return true;
    }
    public float GetEquipmentMovementModifier() => (m_rightItem?.m_shared.m_movementModifier ?? 0) + (m_leftItem?.m_shared.m_movementModifier ?? 0);
    public void Jump()
    {
        if (IsDead() || !IsOnGround()) return; float stamina = m_jumpStaminaUsage; foreach (var s in m_seman.GetStatusEffects()) s.ModifyJumpStaminaUsage(m_jumpStaminaUsage, ref stamina);
        if (!HaveStamina(stamina)) return; UseStamina(stamina); m_vy = m_jumpForce; RaiseSkill(Skills.SkillType.Jump);
    }
    public void Dodge(Vector3 dodgeDir)
    {
        if (IsDead() || InDodge() || InAttack() || !IsOnGround()) return; float stamina = m_dodgeStaminaUsage; foreach (var s in m_seman.GetStatusEffects()) s.ModifyDodgeStaminaUsage(m_dodgeStaminaUsage, ref stamina);
        if (!HaveStamina(stamina)) return; UseStamina(stamina); m_dodgeTimer = 0; m_pushForce += dodgeDir.normalized * 6;
    }
    public bool IsWeaponLoaded() => m_weaponLoaded;
    public void UpdateWeaponLoading(ItemDrop.ItemData weapon, float dt)
    {
        if (weapon == null || !weapon.m_shared.m_attack.m_requiresReload || m_weaponLoaded || InAttack()) return;
        UseStamina(weapon.m_shared.m_attack.m_reloadStaminaDrain * dt); if ((m_reloadTimer += dt) < weapon.GetWeaponLoadingTime()) return; m_reloadTimer = 0; m_weaponLoaded = true;
    }
    float HomeItemStamina(ItemDrop.ItemData tool) { float b = tool.m_shared.m_attack.m_attackStamina, stamina = b; foreach (var s in m_seman.GetStatusEffects()) s.ModifyHomeItemStaminaUsage(b, ref stamina); return stamina; }
    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack = true)
    {
        Instantiate(piece.gameObject, pos, rot); foreach (var r in piece.m_resources) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount); var tool = GetCurrentWeapon(); if (doAttack) { UseStamina(HomeItemStamina(tool)); tool.m_shared.m_attack.Clone().ToolSwing(this, tool); }
    }
    public void Repair(ItemDrop.ItemData toolItem, Piece repairPiece)
    {
        float stamina = HomeItemStamina(toolItem); if (!HaveStamina(stamina)) return; UseStamina(stamina);
        toolItem.m_shared.m_attack.Clone().ToolSwing(this, toolItem);
    }
    // Walks to the object and uses what it offers: picks up an item, or calls its Interact(Humanoid, bool, bool).
    public void Interact(GameObject go, bool hold, bool alt)
    {
        if (!go || InAttack() || InDodge() || Vector3.Distance(GetEyePoint(), go.transform.position) > m_maxInteractDistance) return;
        var drop = go.GetComponentInParent<ItemDrop>(); if (drop) { drop.Pickup(this); return; }
        // The stub finds Interact by reflection on any component; the game calls it through the
        // Interactable interface on the object or its parents.
        foreach (var m in go.transform.root.gameObject.GetComponentsInChildren<MonoBehaviour>())
            if (m.GetType().GetMethod("Interact", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(Humanoid), typeof(bool), typeof(bool) }, null) is { } f) { f.Invoke(m, new object[] { this, hold, alt }); return; }
    }
    /// <summary>
    /// Only id, name and custom data are written here; the game's player save also holds stats,
    /// inventory, skills and more.
    /// </summary>
    public void Save(ZPackage pkg) { pkg.Write(m_playerID); pkg.Write(m_playerName); pkg.Write(m_customData.Count); foreach (var kv in m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); } }
}
