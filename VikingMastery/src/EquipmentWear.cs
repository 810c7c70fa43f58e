/*
 * Harmony patches on Attack's OnAttackTrigger and ProjectileAttackTriggered record the local
 * player's weapon durability before the call. After the call, they give back part of the
 * durability lost, scaled by Reduction. Reduction adds up the tree's durability effect and perk
 * bonuses that apply to the item, then passes the total through Core.Balance.Reduction.
 * AttackDepth counts patched calls that are still running, so only the outermost call refunds.
 * RefundChop uses the same refund formula, with a reduction the caller passes in, against the
 * durability a CastContext recorded.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace VikingMastery;

static class EquipmentWear {
    /// <summary>
    /// Number of patched attack calls in progress for the local player; Prefix raises it, and
    /// Finalizer lowers it but never below zero.
    /// </summary>
    internal static int AttackDepth;

    internal static double Reduction(ItemDrop.ItemData item) {
        Plugin plugin = Plugin.Instance;
        // Returning 0 here makes the refund add nothing.
        if (!plugin || !plugin.Active || item == null) return 0;
        string tree = plugin.TreeFor(item.m_shared.m_skillType);
        // An empty tree string means the skill maps to no tree, so the base is zero, but the
        // item-specific bonuses below still apply.
        double reduction = tree.Length > 0 ? plugin.Effect(tree, "durability") : 0;
        string type = item.m_shared.m_itemType.ToString();
        if ((type == "Tool" || type == "OneHandedWeapon" || type == "TwoHandedWeapon"
            || type == "TwoHandedWeaponLeft" || type == "Bow") && plugin.Has("crafting", "field_maintenance")) reduction += .05;
        if (item.m_shared.m_name == "$item_hammer") reduction += plugin.Effect("crafting", "hammer_durability");
        if (item.m_shared.m_name == "$item_cultivator" || item.m_shared.m_name.IndexOf("scythe", StringComparison.OrdinalIgnoreCase) >= 0)
            reduction += plugin.Effect("farming", "farm_durability");
        // Adds 0.15 while the inventory holds any item whose drop prefab name ends in "Ore" or
        // "Scrap" (case-sensitive).
        if (tree == "pickaxes" && plugin.Has(tree, "long_shift")
            && Player.m_localPlayer.GetInventory().GetAllItems().Any(i =>
                i.m_dropPrefab && (i.m_dropPrefab.name.EndsWith("Ore", StringComparison.Ordinal)
                || i.m_dropPrefab.name.EndsWith("Scrap", StringComparison.Ordinal)))) reduction += .15;
        if (PerkState.On("chop_wear_pending") && item == Player.m_localPlayer.GetCurrentWeapon()) reduction += plugin.Effect("wood_cutting", "chop_durability");
        reduction += PerkState.Amount("repair_care");
        return Core.Balance.Reduction(reduction);
    }

    internal static void RefundChop(CastContext c, double reduction) {
        if (c.Weapon == null) return;
        // Example: DurabilityBefore 100 and now 96 gives used 4; if Core.Balance.Reduction returns
        // 0.25, durability becomes 97. Max keeps a durability gain from counting as use, and Min
        // caps the result at the earlier value.
        float used = Mathf.Max(0, c.DurabilityBefore - c.Weapon.m_durability);
        c.Weapon.m_durability = Mathf.Min(c.DurabilityBefore, c.Weapon.m_durability + used * (float)Core.Balance.Reduction(reduction));
    }

    sealed class Snapshot { internal ItemDrop.ItemData Item; internal float Durability; internal bool Outer; }

    [HarmonyPatch] static class AttackWear {
        static IEnumerable<MethodBase> TargetMethods() {
            yield return AccessTools.Method(typeof(Attack), "OnAttackTrigger");
            yield return AccessTools.Method(typeof(Attack), "ProjectileAttackTriggered");
        }
        /// <summary>
        /// For other attackers __state stays null, which tells Finalizer to do nothing; Outer is
        /// true only when no patched call is already running.
        /// </summary>
        static void Prefix(Attack __instance, out Snapshot __state) {
            __state = null; Plugin plugin = Plugin.Instance;
            if (!plugin || !plugin.Active || Traverse.Create(__instance).Field<Humanoid>("m_character").Value != Player.m_localPlayer) return;
            ItemDrop.ItemData item = __instance.GetWeapon(); if (item == null) return;
            __state = new Snapshot { Item = item, Durability = item.m_durability, Outer = AttackDepth == 0 };
            AttackDepth++;
        }
        /// <summary>
        /// Finalizer runs even if the original method throws, so the depth is always lowered;
        /// returning the exception unchanged lets it propagate.
        /// </summary>
        static Exception Finalizer(Snapshot __state, Exception __exception) {
            if (__state != null) {
                AttackDepth = Math.Max(0, AttackDepth - 1);
                if (__state.Outer) {
                    float used = Mathf.Max(0, __state.Durability - __state.Item.m_durability);
                    __state.Item.m_durability = Mathf.Min(__state.Durability, __state.Item.m_durability + used * (float)Reduction(__state.Item));
                }
            }
            return __exception;
        }
    }
}
