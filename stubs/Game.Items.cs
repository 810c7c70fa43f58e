// Stand-in for the game's own assembly (global namespace): items, hit data and attacks.
using System.Collections.Generic;
using UnityEngine;
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();
    void Awake() => m_itemData = m_itemData.Clone();
    public void Pickup(Humanoid character) { if (!character.GetInventory().AddItem(m_itemData)) return; var view = GetComponent<ZNetView>(); if (view) view.Destroy(); else Destroy(gameObject); }
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, Trophy, TwoHandedWeapon, Torch, Misc, Tool, TwoHandedWeaponLeft }
        public int m_stack = 1, m_quality = 1; public float m_durability = 100; public SharedData m_shared = new(); public Dictionary<string, string> m_customData = new(); public GameObject m_dropPrefab;
        // Own copy of the instance data; m_shared stays shared with the prefab, as in the game.
        public ItemData Clone() { var c = (ItemData)MemberwiseClone(); c.m_customData = new(m_customData); return c; }
        /// <summary>
        /// Maximum durability here ignores quality. In the game, each quality level adds to it.
        /// </summary>
        public float GetDurabilityPercentage() => m_shared.m_maxDurability > 0 ? m_durability / m_shared.m_maxDurability : 1;
        public float GetWeight(int stackOverride = -1) => m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);
        public float GetBlockPower(int quality, float skillFactor) => (m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel) * (1 + skillFactor);
        public float GetDrawStaminaDrain() => m_shared.m_attack.m_drawStaminaDrain;
        public float GetWeaponLoadingTime() => m_shared.m_attack.m_reloadTime;
        public class SharedData
        {
            public string m_name = ""; public ItemType m_itemType = ItemType.Material; public Skills.SkillType m_skillType; public HitData.DamageTypes m_damages; public Attack m_attack = new(), m_secondaryAttack = new();
            public float m_weight = 1, m_maxDurability = 100, m_useDurabilityDrain = 1, m_durabilityDrain, m_movementModifier, m_blockPower, m_blockPowerPerLevel, m_attackForce = 20, m_food, m_foodStamina, m_foodEitr, m_foodBurnTime, m_foodRegen;
            public bool m_useDurability; public StatusEffect m_consumeStatusEffect;
        }
    }
}
public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Burning, Tree, Self }
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public void Modify(float multiplier) { m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier; }
        // What hurts a character (chop and pickaxe only work on trees and rocks).
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }
    public DamageTypes m_damage; public bool m_dodgeable, m_blockable; public float m_pushForce, m_staggerMultiplier = 1; public Vector3 m_point, m_dir; public Skills.SkillType m_skill; public HitType m_hitType; Character m_attacker;
    public Character GetAttacker() => m_attacker ? m_attacker : null;
    public void SetAttacker(Character attacker) => m_attacker = attacker;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public HitData Clone() => (HitData)MemberwiseClone();
}
// One use of a weapon's attack: Start pays its costs and triggers it at once (the game waits for the swing's animation event).
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, Area }
    public AttackType m_attackType; public bool m_requiresReload, m_bowDraw; public GameObject m_attackProjectile; public int m_attackChainLevels = 3;
    public float m_attackStamina = 10, m_attackEitr, m_attackHealth, m_attackRange = 2, m_attackAngle = 90, m_attackDuration = .5f, m_damageMultiplier = 1, m_forceMultiplier = 1, m_staggerMultiplier = 1, m_reloadStaminaDrain, m_reloadTime = 2, m_drawDurationMin, m_drawStaminaDrain, m_projectileVel = 20;
    Humanoid m_character; ItemDrop.ItemData m_weapon; int m_currentAttackCainLevel;
    public Attack Clone() => (Attack)MemberwiseClone();
    public ItemDrop.ItemData GetWeapon() => m_weapon;
    /// <summary>
    /// Weapon skill does not lower the cost here. In the game, a higher skill makes attacks
    /// cheaper.
    /// </summary>
    public float GetAttackStamina() { float s = m_attackStamina; foreach (var e in m_character.GetSEMan().GetStatusEffects()) e.ModifyAttackStaminaUsage(m_attackStamina, ref s); return s; }
    public float GetAttackEitr() => m_attackEitr;
    public float GetAttackHealth() => m_attackHealth;
    public bool Start(Humanoid character, ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack)
    {
        m_character = character; m_weapon = weapon; float stamina = GetAttackStamina(), eitr = GetAttackEitr(), health = GetAttackHealth();
        if (m_requiresReload && !(character is Player p && p.IsWeaponLoaded()) || !character.HaveStamina(stamina) || !character.HaveEitr(eitr) || health > 0 && character.GetHealth() <= health) return false;
        character.UseStamina(stamina); if (eitr > 0) character.UseEitr(eitr); if (health > 0) character.UseHealth(health); if (m_requiresReload) ((Player)character).m_weaponLoaded = false;
        m_currentAttackCainLevel = previousAttack != null && timeSinceLastAttack < 2 ? (previousAttack.m_currentAttackCainLevel + 1) % m_attackChainLevels : 0;
        OnAttackTrigger(); return true;
    }
    public void OnAttackTrigger()
    {
        if (m_attackType == AttackType.Projectile) ProjectileAttackTriggered(); else if (m_attackType == AttackType.Area) DoAreaAttack(); else DoMeleeAttack();
        if (m_weapon.m_shared.m_useDurability) m_weapon.m_durability = Mathf.Max(0, m_weapon.m_durability - m_weapon.m_shared.m_useDurabilityDrain);
    }
    // A build tool's use (placing, repairing): its swing triggers, reaches nothing and wears the tool.
    internal void ToolSwing(Humanoid character, ItemDrop.ItemData tool) { m_character = character; m_weapon = tool; m_attackRange = -1; OnAttackTrigger(); }
    public void ProjectileAttackTriggered() => FireProjectileBurst();
    public void FireProjectileBurst()
    {
        // Exactly one projectile flies straight along the look direction here. The game fires the
        // attack's projectile count with spread.
        if (!m_attackProjectile) return; var hit = NewHit(null); ModifyDamage(hit); var v = m_character.GetLookDir() * m_projectileVel;
        var go = Object.Instantiate(m_attackProjectile, m_character.GetEyePoint(), Quaternion.identity);
        var projectile = go.GetComponent<Projectile>(); if (projectile) projectile.Setup(m_character, v, 10, hit, m_weapon, null);
        var aoe = go.GetComponent<Aoe>(); if (aoe) aoe.Setup(m_character, v, 10, hit, m_weapon, null);
    }
    // Every live character within range in front of the attacker is hit (several share the damage), and so is every tree, log and rock there.
    public void DoMeleeAttack()
    {
        Vector3 from = m_character.transform.position; var targets = new List<Character>();
        foreach (var c in Character.GetAllCharacters()) if (c && c != m_character && !c.IsDead() && Vector3.Distance(c.transform.position, from) <= m_attackRange && Vector3.Angle(m_character.GetLookDir(), c.transform.position - from) <= m_attackAngle / 2) targets.Add(c);
        float damageFactor = 1; if (targets.Count > 1) damageFactor /= (float)targets.Count * 0.75f;
        foreach (var c in targets) Hit(c, damageFactor);
        foreach (var m in Object.FindObjectsOfType<MonoBehaviour>()) if (m is IDestructible d && Vector3.Distance(m.transform.position, from) <= m_attackRange && Vector3.Angle(m_character.GetLookDir(), m.transform.position - from) <= m_attackAngle / 2) { var hit = NewHit(null); hit.m_point = m.transform.position; hit.m_dir = (m.transform.position - from).normalized; ModifyDamage(hit); d.Damage(hit); m_character.RaiseSkill(hit.m_skill); }
    }
    public void DoAreaAttack() { Vector3 from = m_character.transform.position; foreach (var c in new List<Character>(Character.GetAllCharacters())) if (c && c != m_character && !c.IsDead() && Vector3.Distance(c.transform.position, from) <= m_attackRange) Hit(c, 1); }
    HitData NewHit(Character target)
    {
        var s = m_weapon.m_shared; var hit = new HitData { m_damage = s.m_damages, m_pushForce = s.m_attackForce, m_skill = s.m_skillType, m_dodgeable = true, m_blockable = true, m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit };
        hit.m_damage.Modify(1 + m_character.GetSkillFactor(s.m_skillType)); hit.SetAttacker(m_character);
        if (target) { hit.m_point = target.GetCenterPoint(); hit.m_dir = (target.transform.position - m_character.transform.position).normalized; }
        return hit;
    }
    void Hit(Character target, float damageFactor) { var hit = NewHit(target); ModifyDamage(hit, damageFactor); target.Damage(hit); m_character.RaiseSkill(hit.m_skill); }
    public void ModifyDamage(HitData hitData, float damageFactor = 1f) { hitData.m_damage.Modify(m_damageMultiplier * damageFactor); hitData.m_pushForce *= m_forceMultiplier; hitData.m_staggerMultiplier *= m_staggerMultiplier; }
}
