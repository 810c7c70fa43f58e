/*
 * Three Harmony patches hook game combat events and turn them into mastery signals. When a
 * non-player, untamed character dies, the authority host credits the killing player or the
 * familiar's owner. It records defeats of two specific creatures as discoveries and sends the
 * killer a kill notice. A prefix/postfix pair on damage compares health before and after, so only
 * real health loss on the local player counts. That loss stamps combat times, clears one effect
 * and grants cooldown-gated perk effects, and a successful block grants guard effects.
 */
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;
using VikingMastery.Core;

namespace VikingMastery;

internal static class CombatEvents
{
    [HarmonyPatch(typeof(Character), "OnDeath")]
    private static class AuthorityKill
    {
        private static void Prefix(Character __instance)
        {
            var plugin = Plugin.Instance;
            if (!plugin || !plugin.Network.IsAuthority || !plugin.Network.Connected || __instance.IsPlayer() || __instance.IsTamed()) return;
            var hit = Traverse.Create(__instance).Field("m_lastHit").GetValue<HitData>();
            var attacker = hit?.GetAttacker();
            // A player attacker is credited directly; any other attacker is credited to the owner
            // of its FamiliarLife, and 0 means no one is credited.
            long killer = attacker is Player actor ? actor.GetPlayerID() : attacker?.GetComponent<FamiliarLife>()?.Owner ?? 0;
            if (killer == 0) return;
            string defeated = Utils.GetPrefabName(__instance.gameObject);
            var authority = plugin.Network.Authority(killer);
            // Only these two prefab names become discoveries, and the "defeated:" keys are the
            // ones the druid summon checks look for.
            if (authority != null && (defeated == "Abomination" || defeated == "Bjorn")) { authority.State.Discover("defeated:" + defeated); plugin.Network.Store(authority); }
            // Reaching here means killer is nonzero, so hit was not null. Safe is true only when
            // the victim has a BaseAI that was not alerted.
            plugin.Network.NotifyPlayer(killer, new Envelope { Op = "kill", Tree = plugin.TreeFor(hit.m_skill), Choice = defeated, Safe = __instance.GetComponent<BaseAI>() && !__instance.GetComponent<BaseAI>().IsAlerted() });
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    private static class ActualDamage
    {
        /// <summary>
        /// Harmony passes __state from the prefix to the postfix, so this carries health from
        /// before the damage is applied.
        /// </summary>
        private static void Prefix(Character __instance, out float __state) => __state = __instance.GetHealth();
        private static void Postfix(Character __instance, float __state)
        {
            // Hits that leave health unchanged or higher are ignored, so blocked or zero-damage
            // hits never count as taking damage.
            var plugin = Plugin.Instance; if (!plugin || !plugin.Active || __instance != Player.m_localPlayer || __instance.GetHealth() >= __state) return;
            plugin.LastDamage = Plugin.Now; plugin.LastCombat = Plugin.Now; plugin.Network.ObserveCombat(Player.m_localPlayer.GetPlayerID());
            PerkState.Clear("axe_rhythm");
            if (plugin.Has("run", "break_contact") && plugin.Data.Trigger("break_contact", Plugin.Now, 15)) PerkState.Grant("run_speed", 3, .05f);
            // This one needs health below 30% after the hit as well as its own trigger with
            // cooldown argument 30.
            if (__instance.GetHealthPercentage() < .3f && plugin.Has("run", "survivors_pace") && plugin.Data.Trigger("survivors_pace", Plugin.Now, 30)) { PerkState.Grant("run_speed", 4, .1f); PerkState.Grant("survivor_cost", 4, .15f); }
            if (plugin.Has("crossbows", "return_fire") && plugin.Data.Trigger("return_fire", Plugin.Now, 10)) PerkState.Grant("return_fire", 5, .2f);
            if (plugin.Has("bows", "close_escape") && plugin.Data.Trigger("close_escape", Plugin.Now, 10)) PerkState.Grant("bow_escape", 4, .25f);
        }
    }
    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    private static class Blocked
    {
        private static void Postfix(Humanoid __instance, HitData hit, bool __result)
        {
            // __result is the outcome of BlockAttack, so these grants happen only on a successful
            // block by the local player.
            var plugin = Plugin.Instance; if (!plugin || !plugin.Active || !__result || __instance != Player.m_localPlayer) return;
            if (plugin.Has("blocking", "recover_formation")) PerkState.Grant("stagger_guard", 2, .1f);
            if (plugin.Has("swords", "guard_to_edge")) PerkState.Grant("sword_guard", 3, .08f);
            if (plugin.Has("spears", "guarded_thrust")) PerkState.Grant("spear_guard", 3, .1f);
            if (plugin.Has("polearms", "answered_charge")) PerkState.Grant("polearm_counter", 3, .2f);
        }
    }
}
