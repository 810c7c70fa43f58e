// Stand-in for the game's own assembly (global namespace): status effects and the per-character SEMan that runs them.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
public class StatusEffect : ScriptableObject
{
    public string m_name = "", m_tooltip = ""; public float m_ttl; public Character m_character; protected float m_time;
    // A fresh copy of this effect (the SEMan runs copies, so a prefab effect is never shared between characters).
    public StatusEffect Clone()
    {
        var c = (StatusEffect)Activator.CreateInstance(GetType(), true);
        for (var t = GetType(); t != typeof(ScriptableObject); t = t.BaseType) foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) f.SetValue(c, f.GetValue(this));
        c.name = name; return c;
    }
    /// <summary>
    /// Only stores the character and zeroes the time; no start effects or start message play,
    /// unlike the game.
    /// </summary>
    public virtual void Setup(Character character) { m_character = character; m_time = 0; }
    public virtual void SetLevel(int itemLevel, float skillLevel) { }
    public virtual void OnDamaged(HitData hit, Character attacker) { }
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual bool IsDone() => m_ttl > 0 && m_time >= m_ttl;
    public void ResetTime() => m_time = 0;
    public virtual void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir) { }
    public virtual void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyDodgeStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifySneakStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyHomeItemStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyFallDamage(float baseDamage, ref float damage) { }
    public virtual void ModifyNoise(float baseNoise, ref float noise) { }
    public virtual void ModifyStealth(float baseStealth, ref float stealth) { }
    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
    public virtual void ModifyHealthRegen(ref float regenMultiplier) { }
    public virtual void ModifyStaminaRegen(ref float staminaRegen) { }
    public virtual void ModifyStagger(float baseValue, ref float use) { }
    public virtual void ModifyEitrRegen(ref float eitrRegen) { }
}
// Up-front amounts on Setup; the over-time amounts spread over m_healthOverTimeDuration (health) or the ttl (stamina, eitr).
public class SE_Stats : StatusEffect
{
    public float m_healthUpFront, m_healthOverTime, m_healthOverTimeDuration, m_staminaUpFront, m_staminaOverTime, m_eitrUpFront, m_eitrOverTime;
    public override void Setup(Character character)
    {
        base.Setup(character); if (m_healthUpFront > 0) character.Heal(m_healthUpFront, true); else if (m_healthUpFront < 0) character.UseHealth(-m_healthUpFront);
        character.AddStamina(m_staminaUpFront); character.AddEitr(m_eitrUpFront);
    }
    /// <summary>
    /// Stamina and eitr over time spread over the ttl here, and health flows every frame; the
    /// game's SE_Stats gives stamina and eitr their own durations and heals over time in interval
    /// ticks.
    /// </summary>
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt); if (m_healthOverTime > 0 && m_healthOverTimeDuration > 0 && m_time <= m_healthOverTimeDuration) m_character.Heal(m_healthOverTime * dt / m_healthOverTimeDuration, false);
        if (m_ttl > 0) { m_character.AddStamina(m_staminaOverTime * dt / m_ttl); m_character.AddEitr(m_eitrOverTime * dt / m_ttl); }
    }
}
/// <summary>
/// The ttl is always m_baseTTL here, where the game adds time for the comfort level around the
/// player.
/// </summary>
public class SE_Rested : SE_Stats { public float m_baseTTL = 300; public override void Setup(Character character) { m_ttl = m_baseTTL; base.Setup(character); } }
// Absorbs damage until m_damage reaches m_totalAbsorbDamage, then breaks.
public class SE_Shield : StatusEffect
{
    public float m_absorbDamage = 50, m_absorbDamagePerSkillLevel = 1; float m_totalAbsorbDamage, m_damage;
    public override void Setup(Character character) { base.Setup(character); m_damage = 0; }
    public override void SetLevel(int itemLevel, float skillLevel) => m_totalAbsorbDamage = m_absorbDamage + m_absorbDamagePerSkillLevel * skillLevel;
    public override void OnDamaged(HitData hit, Character attacker)
    {
        float d = hit.GetTotalDamage(), left = Mathf.Max(0, m_totalAbsorbDamage - m_damage); if (d <= 0) return;
        m_damage += Mathf.Min(d, left); hit.m_damage.Modify(Mathf.Max(0, d - left) / d);
    }
    public override bool IsDone() => base.IsDone() || m_damage >= m_totalAbsorbDamage;
}
// Deals what is left of its fire damage over the seconds left of its ttl, one hit a second.
public class SE_Burning : StatusEffect
{
    float m_fireDamageLeft, m_tick;
    public bool AddFireDamage(float damage) { if (damage <= 0) return false; m_fireDamageLeft += damage; m_time = 0; return true; }
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt); if ((m_tick += dt) < 1 || m_fireDamageLeft <= 0) return; m_tick -= 1;
        float d = m_fireDamageLeft / Mathf.Max(1, m_ttl - m_time + 1); m_fireDamageLeft -= d;
        var hit = new HitData { m_hitType = HitData.HitType.Burning, m_point = m_character.GetCenterPoint() }; hit.m_damage.m_fire = d; m_character.Damage(hit);
    }
    public override bool IsDone() => base.IsDone() || m_fireDamageLeft <= 0;
}
// Looks for the closest beacon in range every m_pingInterval seconds.
public class SE_Finder : StatusEffect
{
    public float m_pingInterval = 5; Beacon m_beacon; float m_pingTimer;
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt); if ((m_pingTimer += dt) < m_pingInterval) return; m_pingTimer = 0;
        // The closest beacon is only stored; no ping effect plays, where the game plays one chosen
        // by distance.
        m_beacon = Beacon.FindClosestBeaconInRange(m_character.transform.position);
    }
}
public class SEMan
{
    readonly Character m_character; readonly List<StatusEffect> m_statusEffects = new();
    public SEMan(Character character) => m_character = character;
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(s => s.name.GetStableHashCode() == nameHash);
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;
    // Runs a copy of the effect on the character; an effect of the same name only has its time reset (when asked).
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        var have = GetStatusEffect(statusEffect.name.GetStableHashCode()); if (have != null) { if (resetTime) have.ResetTime(); return null; }
        var se = statusEffect.Clone(); m_statusEffects.Add(se); se.Setup(m_character); se.SetLevel(itemLevel, skillLevel); return se;
    }
    public void OnDamaged(HitData hit, Character attacker) { foreach (var s in m_statusEffects.ToArray()) s.OnDamaged(hit, attacker); }
    public void Update(float dt) { foreach (var s in m_statusEffects.ToArray()) { s.UpdateStatusEffect(dt); if (s.IsDone()) { m_statusEffects.Remove(s); UnityEngine.Object.Destroy(s); } } }
}
