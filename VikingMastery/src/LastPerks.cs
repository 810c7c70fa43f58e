/*
 * Harmony patches that apply perk effects to burning, mounted pushback, thrown spears and healing.
 * A prefix and finalizer on RPC_Damage put the elemental-magic attacker in a thread-static field,
 * so that a burn added inside that damage call can look up that player's build. Thrown spears
 * carry their thrower in item custom data, which is read back when a spear is picked up. Heals are
 * boosted only while a counter shows they run inside another assembly's HealGroup update. Perk
 * values come from the network when connected, and otherwise from local effects within a window
 * after a heal-staff attack.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using UnityEngine;
using BepInEx;
using HarmonyLib;
using VikingMastery.Core;

namespace VikingMastery;
internal static class LastPerks
{
    /// <summary>
    /// Null outside a damage call and for hits whose skill is not ElementalMagic, so the burn patch
    /// ignores other fire.
    /// </summary>
    [ThreadStatic] private static Character elementalAttacker;

    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    private static class Context
    {
        /// <summary>
        /// Saves the outer value in __state before overwriting it, so a damage call nested inside
        /// another one can restore it.
        /// </summary>
        private static void Prefix(HitData hit, out Character __state)
        {
            __state = elementalAttacker;
            elementalAttacker = hit?.m_skill == Skills.SkillType.ElementalMagic ? hit.GetAttacker() : null;
        }
        /// <summary>
        /// Runs even when RPC_Damage throws, so the attacker never leaks into later burns, and it
        /// returns the exception unchanged.
        /// </summary>
        private static Exception Finalizer(Character __state, Exception __exception) { elementalAttacker = __state; return __exception; }
    }

    [HarmonyPatch(typeof(SE_Burning), nameof(SE_Burning.AddFireDamage))]
    private static class SlowBurn
    {
        /// <summary>
        /// The fire left before the hit, so the Postfix grows only what this hit adds.
        /// </summary>
        private static void Prefix(SE_Burning __instance, out float __state) => __state = Traverse.Create(__instance).Field("m_fireDamageLeft").GetValue<float>();
        private static void Postfix(SE_Burning __instance, bool __result, float __state)
        {
            // A false result means no fire was added, and only a Player attacker has a build to
            // check.
            if (!__result || !Plugin.Instance || elementalAttacker is not Player p) return;
            var b = Plugin.Instance.Network.Build(p.GetPlayerID());
            if (b == null || b.Rank("elemental_magic", "slow_burn") == 0) return;
            var t = Traverse.Create(__instance).Field("m_fireDamageLeft");
            // Damage and duration grow by the same factor, so the burn deals 15% more total fire
            // over 15% more time; 10 fire over 5 s becomes 11.5 over 5.75 s. A hit on a burning
            // target grows only its own fire, and the duration grows once, when the burn starts.
            t.SetValue(t.GetValue<float>() + (t.GetValue<float>() - __state) * .15f);
            if (__state <= 0) __instance.m_ttl *= 1.15f;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.AddPushbackForce))]
    private static class Seat
    {
        /// <summary>
        /// The local rider with steady_seat takes 10% less pushback; a push of 10 becomes 9.
        /// </summary>
        private static void Prefix(Character __instance, ref Vector3 __0)
        {
            var m = Plugin.Instance;
            if (m && m.Active && __instance == Player.m_localPlayer && __instance.IsRiding() && m.Has("riding", "steady_seat"))
                __0 *= .9f;
        }
    }

    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    private static class ThrownSpear
    {
        /// <summary>
        /// The tag stays on the item, so the recover check can match the thrower when the spear is
        /// picked up.
        /// </summary>
        private static void Postfix(Character owner, ItemDrop.ItemData item)
        {
            if (owner is Player p && item != null && item.m_shared.m_skillType == Skills.SkillType.Spears)
            {
                item.m_customData["VikingMastery.Thrower"] = p.GetPlayerID().ToString();
                item.m_customData["VikingMastery.ThrownAt"] = Plugin.Now.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
        }
    }

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Pickup))]
    private static class Recovered
    {
        private static void Prefix(ItemDrop __instance, Humanoid character, out bool __state)
        {
            var m = Plugin.Instance;
            // Decided before the pickup, while the dropped item is still readable, and handed to
            // the Postfix.
            __state = m && m.Active && character == Player.m_localPlayer && m.Has("spears", "recover_and_cast") && __instance.m_itemData.m_shared.m_skillType == Skills.SkillType.Spears && __instance.m_itemData.m_customData.TryGetValue("VikingMastery.Thrower", out var owner) && owner == Player.m_localPlayer.GetPlayerID().ToString();
        }
        private static void Postfix(ItemDrop __instance, Humanoid character, bool __state)
        {
            if (!__state) return;
            var m = Plugin.Instance;
            // A destroyed drop (!__instance) or the item now in the inventory counts as a real
            // pickup, and the Trigger call with 8 gates how often the speed grant fires.
            if (m && m.Active && (!__instance || Player.m_localPlayer.GetInventory().ContainsItem(__instance.m_itemData)) && m.Data.Trigger("recover_and_cast", Plugin.Now, 8)) PerkState.Grant("travel_speed", 3, .08f);
        }
    }
}
internal static class MagicPluginBridge
{
    /// <summary>
    /// Counts active HealGroup updates; Heal boosts only when this is above zero.
    /// </summary>
    internal static int HealingDepth;
    /// <summary>
    /// Plugin.Now plus 15 after a heal-staff attack starts; offline boosts apply only until then.
    /// </summary>
    internal static double CastUntil;
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    private static class Cast
    {
        private static void Postfix(Humanoid __instance, bool __result)
        {
            var m = Plugin.Instance;
            if (!m || !m.Active || !__result || __instance != Player.m_localPlayer) return;
            var weapon = __instance.GetCurrentWeapon();
            if (weapon?.m_dropPrefab && weapon.m_dropPrefab.name == "BMP_HealStaff") CastUntil = Plugin.Now + 15;
        }
    }

    [HarmonyPatch]
    private static class HealingContext
    {
        /// <summary>
        /// Returns false when no loaded assembly has the HealGroup method, so Harmony skips this
        /// patch.
        /// </summary>
        private static bool Prepare() => TargetMethods().Any();
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var type = assembly.GetType("MagicPlugin.SE.HealGroup", false);
                if (type == null) continue;
                var method = AccessTools.DeclaredMethod(type, "UpdateStatusEffect", new[] { typeof(float) });
                if (method != null) yield return method;
            }
        }
        private static void Prefix() => HealingDepth++;
        /// <summary>
        /// Clamped at zero so an unmatched finalizer cannot push the count negative.
        /// </summary>
        private static Exception Finalizer(Exception __exception) { HealingDepth = Math.Max(0, HealingDepth - 1); return __exception; }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Heal))]
    private static class Heal
    {
        private static void Prefix(Character __instance, ref float hp, out float __state)
        {
            // -1 means the Postfix should skip, because no boost was applied.
            __state = -1;
            var m = Plugin.Instance;
            if (HealingDepth <= 0 || !m || !m.Active || __instance != Player.m_localPlayer || __instance.IsDead()) return;
            if (m.Network.Connected)
            {
                if (!PerkState.On("druid_external")) return;
                __state = __instance.GetHealth();
                // Below 40% health the low-health bonus is added; with amounts .2 and .1 at 30%
                // health, a heal of 10 becomes 13.
                double bonus = PerkState.Amount("druid_external") + (__instance.GetHealthPercentage() < .4f ? PerkState.Amount("druid_external_low") : 0);
                hp *= 1 + (float)bonus;
                return;
            }
            if (Plugin.Now > CastUntil) return;
            __state = __instance.GetHealth();
            double s = m.Effect("druid", "druid_heal");
            if (__instance.GetHealthPercentage() < .4f) s += m.Effect("druid", "druid_low_heal");
            hp *= 1 + (float)s;
        }
        private static void Postfix(Character __instance, float __state)
        {
            var m = Plugin.Instance;
            if (__state < 0 || !m || !m.Active) return;
            // Measured from actual health, so healing lost to the health cap is not counted.
            float healed = Mathf.Max(0, __instance.GetHealth() - __state);
            // Offline, each award uses at most 5 healed, so healing 12 gives 5 × .05 = .25, gated
            // by the Trigger call with 2.
            if (healed > 0 && m.Network.Connected) m.Network.Support(new Envelope { Op = "support", Choice = "external_druid_xp", Eitr = healed });
            else if (healed > 0 && m.Data.Trigger("druid_heal_xp", Plugin.Now, 2)) m.Award("druid", Mathf.Min(healed, 5) * .05f);
        }
    }
}
