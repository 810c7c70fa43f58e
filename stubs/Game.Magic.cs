// Stand-in for the game's own assembly (global namespace): projectiles, area effects and summons.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
// Flies by its velocity until it hits something (not its owner) or its ttl ends; then it damages what it hit (or blasts m_aoe around) and spawns m_spawnOnHit.
public class Projectile : MonoBehaviour
{
    public float m_ttl = 4, m_aoe; public GameObject m_spawnOnHit; Character m_owner; Vector3 m_vel; HitData m_damage; ItemDrop.ItemData m_weapon;
    /// <summary>
    /// This stub ignores hitNoise and ammo and keeps hitData whole, while the game's
    /// Projectile.Setup stores the hit noise and the ammo.
    /// </summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo) { m_owner = owner; m_vel = velocity; m_damage = hitData; m_weapon = item; }
    void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime; var p = transform.position; var step = m_vel * dt;
        if (Physics.Raycast(p, m_vel, out var hit, step.magnitude, LayerMask.GetMask("character", "character_net", "terrain", "Default", "static_solid", "piece")) && !(hit.collider && m_owner && hit.collider.GetComponentInParent<Character>() == m_owner)) { OnHit(hit.collider, hit.point, false, hit.normal); return; }
        transform.position = p + step; if ((m_ttl -= dt) <= 0) OnHit(null, transform.position, false, Vector3.up);
    }
    void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        bool hitCharacter = false, didDamage = false; var target = collider ? collider.GetComponentInParent<Character>() : null;
        if (m_aoe > 0) DoAOE(hitPoint, ref hitCharacter, ref didDamage); else if (target && m_damage != null) target.Damage(m_damage);
        if (m_spawnOnHit)
        {
            var go = Instantiate(m_spawnOnHit, hitPoint, Quaternion.identity); go.GetComponent<Aoe>()?.Setup(m_owner, Vector3.zero, 0, m_damage, m_weapon, null);
            if (go.GetComponent<SpawnAbility>() is { } spawn) { spawn.m_owner = m_owner; spawn.m_weapon = m_weapon; }
        }
        Destroy(gameObject);
    }
    void DoAOE(Vector3 hitPoint, ref bool hitCharacter, ref bool didDamage)
    {
        if (m_damage == null) return; foreach (var c in Character.GetAllCharacters().Where(c => c && c != m_owner && Vector3.Distance(c.transform.position, hitPoint) <= m_aoe).ToList()) { c.Damage(m_damage.Clone()); hitCharacter = didDamage = true; }
    }
}
// Hits each character whose collider is in m_radius once while it lasts: enemies of the owner take the hit, others get m_statusEffect.
public class Aoe : MonoBehaviour
{
    public Skills.SkillType m_skill; public float m_ttl = 1, m_radius = 4; public StatusEffect m_statusEffect; Character m_owner; HitData m_hitData; HashSet<Character> m_hit = new();
    void Awake() => m_hit = new();
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo) { m_owner = owner; m_hitData = hitData; }
    void Update()
    {
        foreach (var c in FindObjectsOfType<Collider>()) if (Vector3.Distance(c.transform.position, transform.position) <= m_radius + c.radius) OnHit(c, c.transform.position);
        if ((m_ttl -= Time.deltaTime) <= 0) Destroy(gameObject);
    }
    bool OnHit(Collider collider, Vector3 hitPoint)
    {
        var c = collider ? collider.GetComponentInParent<Character>() : null; if (!c || !m_hit.Add(c)) return false;
        if (BaseAI.IsEnemy(m_owner, c)) { if (m_hitData == null) return false; c.Damage(m_hitData.Clone()); return true; }
        if (!m_statusEffect) return false; c.GetSEMan().AddStatusEffect(m_statusEffect, true); return true;
    }
}
// Spawns one of m_spawnPrefab per frame (a coroutine step), tame and following its owner, then goes away.
public class SpawnAbility : MonoBehaviour
{
    public GameObject[] m_spawnPrefab = new GameObject[0]; internal Character m_owner; internal ItemDrop.ItemData m_weapon; IEnumerator m_spawning;
    void Update() { m_spawning ??= Spawn(); if (!m_spawning.MoveNext()) Destroy(gameObject); }
    IEnumerator Spawn()
    {
        foreach (var prefab in m_spawnPrefab)
        {
            var go = Instantiate(prefab, transform.position, Quaternion.identity); var ai = go.GetComponent<MonsterAI>();
            if (ai && m_owner) { go.GetComponent<Character>()?.SetTamed(true); ai.SetFollowTarget(m_owner.gameObject); }
            go.GetComponent<Aoe>()?.Setup(m_owner, Vector3.zero, 0, null, m_weapon, null); yield return null;
        }
    }
}
