/*
 * Harmony patches that change numbers for the local player. They scale eitr and health attack
 * costs, soften negative equipment movement modifiers, and adjust outgoing damage and stagger.
 * They also grant a swim stamina top-up and open a short dodge window. Each patch first checks
 * that the plugin is present and active, and that the local player is involved. The Damage prefix
 * marks combat time, filters out invalid targets, adds up per-tree perk bonuses together with
 * AdvancedCombat and MagicSchools contributions, and applies one damage multiplier to the hit.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace VikingMastery;

static class GameplayPatches {
    static Plugin P => Plugin.Instance;

    [HarmonyPatch(typeof(Attack), "GetAttackEitr", new Type[] { })] static class Eitr {
        static void Postfix(Attack __instance, ref float __result) {
            if (!P || !P.Active) return;
            Humanoid owner = Traverse.Create(__instance).Field<Humanoid>("m_character").Value;
            if (owner != Player.m_localPlayer) return; ItemDrop.ItemData item = __instance.GetWeapon();
            // Only weapons whose skill maps to a tree get the eitr reduction; the result is scaled
            // by one minus MagicSchools.EitrReduction.
            if (item != null && P.TreeFor(item.m_shared.m_skillType).Length > 0) __result *= 1f - (float)MagicSchools.EitrReduction(Player.m_localPlayer, item);
        }
    }

    [HarmonyPatch(typeof(Attack), "GetAttackHealth")] static class HealthCost {
        static void Postfix(Attack __instance, ref float __result) {
            if (!P || !P.Active || Traverse.Create(__instance).Field<Humanoid>("m_character").Value != Player.m_localPlayer) return;
            ItemDrop.ItemData item = __instance.GetWeapon();
            if (item != null && item.m_shared.m_skillType == Skills.SkillType.BloodMagic)
                __result *= 1f - (float)Core.Balance.Reduction(P.Effect("blood_magic", "health_cost"));
        }
    }

    [HarmonyPatch(typeof(Player), "GetEquipmentMovementModifier")] static class MovementPenalty {
        static void Postfix(Player __instance, ref float __result) {
            // Only negative results, which are penalties, are scaled: a -0.1 modifier with
            // equipment_speed 0.3 becomes -0.07. Positive modifiers pass through unchanged.
            if (P && P.Active && __instance == Player.m_localPlayer && __result<0) __result *= 1f - (float)P.Effect("run","equipment_speed");
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")] static class Damage {
        static void Prefix(Character __instance, HitData hit) {
            if (!P || !P.Active || hit == null) return; Character attacker = hit.GetAttacker();
            // A hit on the local player only records LastCombat and changes nothing about the hit.
            if (__instance == Player.m_localPlayer) { P.LastCombat = Plugin.Now; return; }
            if (attacker != Player.m_localPlayer) return;
            Player targetPlayer = __instance as Player;
            // A player target needs both players' PvP flags and perk permission: the network
            // policy when connected, else the local AllowPvp setting. Non-player targets must be
            // untamed enemies of the attacker.
            if (targetPlayer != null
                ? !targetPlayer.IsPVPEnabled() || !Player.m_localPlayer.IsPVPEnabled() || !(P.Network.Connected ? P.Network.Policy.AllowPvpPerks : P.AllowPvp.Value)
                : __instance.IsTamed() || !BaseAI.IsEnemy(attacker, __instance)) return;
            P.LastCombat = Plugin.Now;
            string tree = P.TreeFor(hit.m_skill); double bonus = 0;
            if (tree=="axes") { if (P.Has(tree,"press_the_wound") && __instance.GetHealthPercentage()<.4f) bonus+=.08; if (P.Has(tree,"punishing_edge") && __instance.IsStaggering()) bonus+=.10; }
            if (tree=="clubs") { if (P.Has(tree,"heavy_contact")) hit.m_staggerMultiplier*=1.08f; if (P.Has(tree,"cracked_defense") && __instance.IsStaggering()) bonus+=.08; }
            if (tree == "crossbows" && P.Has(tree, "heavy_bolt")) hit.m_staggerMultiplier *= 1.12f;
            if (tree == "fists") hit.m_staggerMultiplier *= 1f + (float)P.Effect(tree, "stagger");
            // Bonuses for hitting a target whose BaseAI exists and is not alerted.
            if ((__instance.GetComponent<BaseAI>()) && !__instance.GetComponent<BaseAI>().IsAlerted()) { if (tree=="bows" && P.Has(tree,"clean_opening")) bonus+=.10; if (tree=="crossbows" && P.Has(tree,"ambush_bolt")) bonus+=.10; if (tree=="knives" && P.Has(tree,"unseen_edge")) bonus+=.08; }
            if (tree=="knives" && __instance.IsStaggering() && P.Has(tree,"quick_punishment")) bonus+=.08;
            var context = CastTracking.For(hit);
            bonus += AdvancedCombat.Hit(__instance, hit, context) + MagicSchools.Damage(__instance, hit, context);
            // The guard stagger boosts apply only when PerkState.Consume returns true for their
            // key.
            if (tree == "swords" && PerkState.Consume("sword_guard")) hit.m_staggerMultiplier *= 1.08f;
            if (tree == "spears" && PerkState.Consume("spear_guard")) hit.m_staggerMultiplier *= 1.10f;
            double penaltyBonus = context?.PenaltyBonus ?? 0;
            // penaltyBonus goes into Core.Balance.Damage and is then divided out. Example: bonus
            // 0.1 and penaltyBonus 0.2 give Damage(0.3)/1.2; with penaltyBonus 0 the multiplier is
            // Damage(bonus).
            hit.m_damage.Modify((float)(Core.Balance.Damage(bonus + penaltyBonus) / (1 + penaltyBonus)));
        }
    }

    [HarmonyPatch(typeof(Character), "UseStamina")] static class LastStroke {
        /// <summary>
        /// While swimming with stamina at or below zero, adds 10 stamina, gated by P.Data.Trigger
        /// with key last_stroke and 90.
        /// </summary>
        static void Postfix(Character __instance) { if (P && P.Active && __instance == Player.m_localPlayer && __instance.IsSwimming() && P.Has("swim","last_stroke") && Player.m_localPlayer.GetStamina()<=0 && P.Data.Trigger("last_stroke",Plugin.Now,90)) __instance.AddStamina(10); }
    }
    [HarmonyPatch(typeof(Player), "Dodge")] static class Dodged {
        /// <summary>
        /// SkillEffects.ModifySpeed reads DodgeUntil and adds dodge_speed until Plugin.Now passes
        /// it.
        /// </summary>
        static void Postfix(Player __instance) { if (P && P.Active && __instance == Player.m_localPlayer && __instance.InDodge()) ProfessionHooks.DodgeUntil = Plugin.Now + 1; }
    }
}
