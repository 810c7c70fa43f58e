/*
 * Tracks one CastContext per local-player attack and passes it to the hits, cloned hits,
 * projectiles and AoEs that come from it, so damage code can find the originating cast. Prefixes
 * on attack methods set the thread-static Current. A fresh context is made on OnAttackTrigger when
 * none is active, nested calls reuse the outer one, and only the outermost scope calls
 * AdvancedCombat.Finish. ModifyDamage stamps each HitData into a weak table, Clone copies the
 * stamp, and Setup attaches a SkillProjectile whose context becomes Current while projectile and
 * AoE hit code runs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using VikingMastery.Core;

namespace VikingMastery;

// The runtime event for one attack or spell. Local prefixes create it; projectiles and AoEs spawned
// by the attack carry it, and cloned hits keep it.
internal sealed class CastContext
{
    internal long Id;
    internal Player Owner;
    internal ItemDrop.ItemData Weapon;
    internal bool Secondary;
    internal int Combo;
    internal double Started;
    internal float PenaltyBonus;
    internal float StaminaCost;
    internal float DurabilityBefore;
    internal bool Settled;
    internal string School = "";
    internal readonly HashSet<int> Targets = new HashSet<int>();
    internal readonly HashSet<string> Events = new HashSet<string>();
    /// <summary>
    /// Returns true only the first time a key is added, for effects that must fire once per cast.
    /// </summary>
    internal bool Once(string key) => Events.Add(key);
}

// Carries the cast context on a spawned projectile or AoE object.
public sealed class SkillProjectile : MonoBehaviour { internal CastContext Context; }

internal static class CastTracking
{
    /// <summary>
    /// Weak tables tie each context to the lifetime of its Attack or HitData without keeping either
    /// alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Attack, CastContext> attacks = new ConditionalWeakTable<Attack, CastContext>();
    private static readonly ConditionalWeakTable<HitData, CastContext> hits = new ConditionalWeakTable<HitData, CastContext>();
    /// <summary>
    /// Each thread has its own Current; it is null outside any scope.
    /// </summary>
    [ThreadStatic] internal static CastContext Current;
    internal static bool ProcessingDot;
    /// <summary>
    /// Pre-incremented, so the first context gets Id 1.
    /// </summary>
    private static long sequence;

    /// <summary>
    /// A stamped context wins over Current; an unstamped or null hit falls back to whatever cast is
    /// active.
    /// </summary>
    internal static CastContext For(HitData hit)
    {
        return hit != null && hits.TryGetValue(hit, out var context) ? context : Current;
    }

    private static CastContext Create(Attack attack)
    {
        // The owner is null when the character is not a Player, and Secondary is then false;
        // Settled means the player had been stationary for at least one second.
        var owner = Traverse.Create(attack).Field("m_character").GetValue<Humanoid>() as Player;
        return new CastContext
        {
            Id = ++sequence, Owner = owner, Weapon = attack.GetWeapon(), Secondary = owner && Traverse.Create(owner).Field("m_currentAttackIsSecondary").GetValue<bool>(),
            Combo = Traverse.Create(attack).Field("m_currentAttackCainLevel").GetValue<int>(), Started = Plugin.Now,
            Settled = ProfessionHooks.StationarySeconds >= 1, StaminaCost = Traverse.Create(attack).Field("m_attackStamina").GetValue<float>(),
            DurabilityBefore = attack.GetWeapon()?.m_durability ?? 0, School = MagicSchools.School(attack.GetWeapon())
        };
    }

    private sealed class Scope
    {
        internal CastContext Previous;
        internal CastContext Context;
        internal bool Finish;
    }

    // OnAttackTrigger starts a fresh context: a reused weapon or rogue animation event must not
    // inherit its predecessor.
    [HarmonyPatch]
    private static class AttackScope
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var name in new[] { "OnAttackTrigger", "ProjectileAttackTriggered", "DoMeleeAttack", "DoAreaAttack", "FireProjectileBurst" })
            { var method = AccessTools.Method(typeof(Attack), name); if (method != null) yield return method; }
        }

        private static void Prefix(Attack __instance, MethodBase __originalMethod, out Scope __state)
        {
            // Previous is saved even on early return, so the Finalizer still restores Current;
            // Context stays null, so nothing is finished.
            __state = new Scope { Previous = Current };
            var plugin = Plugin.Instance;
            if (!plugin || !plugin.Active || Traverse.Create(__instance).Field("m_character").GetValue<Humanoid>() != Player.m_localPlayer) return;
            // Only an outermost OnAttackTrigger replaces the stored context; Remove comes first
            // because ConditionalWeakTable.Add throws on an existing key.
            if (__originalMethod.Name == "OnAttackTrigger" && Current == null)
            {
                attacks.Remove(__instance); attacks.Add(__instance, Create(__instance));
            }
            // Nested calls reuse Current; other entry points use the Attack's stored context,
            // created on demand if none exists.
            var context = Current ?? attacks.GetValue(__instance, Create);
            __state.Context = context;
            // Only the scope that found Current null owns the cast and finishes it.
            __state.Finish = Current == null;
            Current = context;
        }

        // If the original method threw, the cast is not finished.
        private static Exception Finalizer(Scope __state, Exception __exception)
        {
            // Current returns to the outer scope's value whether the method threw or not.
            if (__state.Context != null && __state.Finish && __exception == null) AdvancedCombat.Finish(__state.Context);
            Current = __state.Previous; return __exception;
        }
    }

    [HarmonyPatch(typeof(Attack), "ModifyDamage")]
    private static class Stamp
    {
        private static void Postfix(HitData __0)
        {
            // Remove then Add restamps a HitData that already carried an older context.
            if (Current != null && __0 != null) { hits.Remove(__0); hits.Add(__0, Current); }
        }
    }

    // Cloned hits keep the context of their source.
    [HarmonyPatch(typeof(HitData), nameof(HitData.Clone))]
    private static class Clone
    {
        private static void Postfix(HitData __instance, HitData __result)
        {
            // For on the source also covers an unstamped source by falling back to Current.
            if (__result == null) return;
            var context = For(__instance);
            if (context != null) { hits.Remove(__result); hits.Add(__result, context); }
        }
    }

    [HarmonyPatch]
    private static class ProjectileSetup
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Projectile), nameof(Projectile.Setup));
            yield return AccessTools.Method(typeof(Aoe), nameof(Aoe.Setup));
        }

        private static void Postfix(Component __instance, Character owner, HitData hitData)
        {
            // Only objects owned by the local player get a carrier, and an existing carrier
            // component is reused.
            if (owner != Player.m_localPlayer) return;
            var context = For(hitData); if (context == null) return;
            var carrier = __instance.GetComponent<SkillProjectile>() ?? __instance.gameObject.AddComponent<SkillProjectile>();
            carrier.Context = context;
        }
    }

    // Projectile hits, projectile AoEs and AoE hits run under the context their object carries.
    [HarmonyPatch]
    private static class ProjectileScope
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Projectile), "OnHit");
            yield return AccessTools.Method(typeof(Projectile), "DoAOE");
            yield return AccessTools.Method(typeof(Aoe), "OnHit");
        }

        private static void Prefix(Component __instance, out CastContext __state)
        {
            // The previous Current is saved so that nested projectile or AoE calls unwind
            // correctly.
            __state = Current;
            var carrier = __instance.GetComponent<SkillProjectile>();
            // Objects without a carrier run under whatever Current already is.
            if (carrier && carrier.Context != null) Current = carrier.Context;
        }

        private static Exception Finalizer(CastContext __state, Exception __exception)
        {
            Current = __state; return __exception;
        }
    }
}
