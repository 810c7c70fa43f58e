/*
 * Harmony patches watch local-player actions such as crafting, repairing, placing, spending eitr
 * and spending health. Each Prefix saves a snapshot in __state, and its Postfix acts only if the
 * saved value changed in the expected direction. Detected actions build or spend PerkState chains
 * and grants. MagicSchools sorts spell weapons into elements, adds up eitr cost reductions and
 * elemental hit bonuses, and records the last element used against each target. Sacrifice scales
 * the health cost of blood magic attacks. WildCreation tags scene objects with an owner id that
 * NatureNear looks up.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace VikingMastery
{
    internal static class WorkshopPerks
    {
        static Plugin P => Plugin.Instance;
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        static class Crafted
        {
            /// <summary>
            /// The -1 sentinel is set before any guard can return, so an early exit makes Postfix
            /// skip. The recipe is read by reflection through Traverse.
            /// </summary>
            static void Prefix(InventoryGui __instance, Player player, out (int amount, string tree, string name) __state)
            {
                __state = (-1, "", "");
                if (!P || !P.Active || player != Player.m_localPlayer) return;
                var recipe = Traverse.Create(__instance).Field("m_craftRecipe").GetValue<Recipe>();
                if (!recipe || !recipe.m_item) return;
                var item = recipe.m_item.m_itemData;
                // Count of the crafted item before crafting; Postfix grants only if it grew.
                // Items whose drop prefab starts with "MeadBase" count as alchemy, food values
                // above zero as food, and everything else as equipment.
                __state = (player.GetInventory().CountItems(item.m_shared.m_name), item.m_dropPrefab && item.m_dropPrefab.name.StartsWith("MeadBase", StringComparison.Ordinal) ? "alchemy" : item.m_shared.m_food > 0 ? "food" : "equipment", item.m_shared.m_name);
            }
            static void Postfix(Player player, (int amount, string tree, string name) __state)
            {
                // Comparing the crafted item's count treats a craft that added nothing as not a
                // craft, whatever resources it used up.
                if (__state.amount < 0 || player.GetInventory().CountItems(__state.name) <= __state.amount) return;
                PerkState.Grant("craft_chain_" + __state.tree, 10.0, 1f);
            }
        }
        [HarmonyPatch(typeof(InventoryGui), "RepairOneItem")]
        static class Repaired
        {
            /// <summary>
            /// The durability total across the whole inventory is taken before the repair.
            /// </summary>
            static void Prefix(out float __state) => __state = Player.m_localPlayer ? Player.m_localPlayer.GetInventory().GetAllItems().Sum(i => i.m_durability) : 0;
            /// <summary>
            /// A grant happens only if the total rose, so a repair call that fixed nothing earns no
            /// perk.
            /// </summary>
            static void Postfix(float __state) { if (P && P.Active && P.Has("crafting", "repair_routine") && Player.m_localPlayer.GetInventory().GetAllItems().Sum(i => i.m_durability) > __state) PerkState.Grant("repair_care", 300.0, .1f); }
        }
        [HarmonyPatch(typeof(Player), "PlacePiece")]
        static class Placed
        {
            /// <summary>
            /// The stack total is taken before placement; Postfix ignores a placement that used up
            /// nothing from the inventory.
            /// </summary>
            static void Prefix(Player __instance, Piece piece, out int __state) => __state = __instance.GetInventory().GetAllItems().Sum(i => i.m_stack);
            static void Postfix(Player __instance, Piece piece, int __state)
            {
                if (!P || !P.Active || __instance != Player.m_localPlayer || __instance.GetInventory().GetAllItems().Sum(i => i.m_stack) >= __state) return;
                // Has is checked before Chain, so the placements chain only advances for owners of
                // the perk. The grant happens once the count Chain returns reaches 5.
                if (P.Has("crafting", "raised_by_hand") && PerkState.Chain("placements", 5, 60, 0) >= 5) PerkState.Grant("builder_cost", 30, .15f);
                // This check is independent of the one above, so placing a plant can feed both the
                // placements and plantings chains.
                if (piece.GetComponent<Plant>() && P.Has("farming", "planting_rhythm") && PerkState.Chain("plantings", 5, 20, 0) >= 5) PerkState.Grant("planting_cost", 20, .1f);
            }
        }
        [HarmonyPatch(typeof(Player), "Repair")]
        static class RepairCost
        {
            static void Prefix(Player __instance, out float __state) => __state = __instance.GetStamina();
            static void Postfix(Player __instance, float __state)
            {
                // Refunds 20% of the stamina lost during the repair. Max(0, …) stops a stamina
                // gain from giving a negative refund. Example: 50 before and 40 after gives 2
                // back.
                if (P && P.Active && __instance == Player.m_localPlayer && P.Has("crafting", "long_workday")) __instance.AddStamina(Mathf.Max(0, __state - __instance.GetStamina()) * .2f);
            }
        }
    }
    internal static class MagicSchools
    {
        /// <summary>
        /// Named prefabs count as nature first. Otherwise the largest of fire, frost or lightning
        /// wins, with ties going to fire, then frost. Example: fire 10 and frost 10 gives fire;
        /// frost 5 and lightning 5 gives frost. Poison falls back to nature, and anything else
        /// returns an empty string.
        /// </summary>
        internal static string School(ItemDrop.ItemData item)
        {
            if (item == null) return "";
            var prefab = item.m_dropPrefab ? item.m_dropPrefab.name : "";
            if (prefab == "StaffGreenRoots" || prefab == "StaffOfTheWild") return "nature";
            var d = item.m_shared.m_damages;
            if (d.m_fire > 0 && d.m_fire >= d.m_frost && d.m_fire >= d.m_lightning) return "fire";
            if (d.m_frost > 0 && d.m_frost >= d.m_lightning) return "frost";
            if (d.m_lightning > 0) return "lightning";
            return d.m_poison > 0 ? "nature" : "";
        }
        /// <summary>
        /// Matches a case-insensitive substring of status effect names, so "Burning" matches
        /// "Burn".
        /// </summary>
        internal static bool HasStatus(Character target, string contains) => target.GetSEMan().GetStatusEffects().Any(s => s.name.IndexOf(contains, StringComparison.OrdinalIgnoreCase) >= 0);
        internal static double EitrReduction(Player player, ItemDrop.ItemData item)
        {
            // The base is the tree's eitr_cost effect, or zero when the skill maps to no tree.
            // Bonuses are added to it, and the sum goes through Balance.Reduction once.
            var p = Plugin.Instance; var tree = p.TreeFor(item.m_shared.m_skillType); double e = tree.Length > 0 ? p.Effect(tree, "eitr_cost") : 0;
            if (tree == "blood_magic")
            {
                if (p.Has(tree, "ritual_reserve") && player.GetHealthPercentage() > .6f) e += .08;
                if (p.Has(tree, "settled_account") && PerkState.Count("blood_debt") == 3) e += .15;
                if (p.Has(tree, "grave_communion") && SummonPerks.Near(player, 15)) e += .1;
            }
            // Fire adds .02 per heat stack, so 3 heat adds .06. Nature bonuses need the player's
            // own WildCreation within 10 units.
            if (tree == "elemental_magic") { var s = School(item); if (s == "frost") e += PerkState.Amount("winter_economy"); if (s == "frost" && p.Has(tree, "cold_economy") && Plugin.Now - p.LastDamage >= 4) e += .08; if (s == "fire" && p.Has(tree, "banked_embers")) e += .02 * PerkState.Count("heat"); if (s == "lightning" && p.Has(tree, "grounded_circuit") && PerkState.Count("charge") == 3) e += .15; if (s == "nature" && NatureNear(player)) { if (p.Has(tree, "verdant_reserve")) e += .08; if (p.Has(tree, "heart_of_the_grove") && PerkState.On("grovebound")) e += .08; } }
            return VikingMastery.Core.Balance.Reduction(e);
        }
        /// <summary>
        /// Scans every WildCreation in the scene on each call.
        /// </summary>
        internal static bool NatureNear(Player p) => UnityEngine.Object.FindObjectsOfType<WildCreation>().Any(w => w && w.Owner == p.GetPlayerID() && Vector3.Distance(w.transform.position, p.transform.position) <= 10);
        internal static double Damage(Character target, HitData hit, CastContext ctx)
        {
            // Returns the bonus d summed from perk checks. It is zero for hits that are not
            // elemental magic, when there is no context, or while ProcessingDot is set. Some
            // checks also change hit or PerkState.
            var p = Plugin.Instance; if (hit.m_skill != Skills.SkillType.ElementalMagic || ctx == null || CastTracking.ProcessingDot) return 0; double d = 0; var s = ctx.School;
            if (s == "fire")
            {
                bool burn = HasStatus(target, "Burn"); if (p.Has("elemental_magic", "kindling") && burn) d += .06; if (burn && p.Has("elemental_magic", "banked_embers") && ctx.Once("heat")) PerkState.Chain("heat", 3, 6, 0);
                // Three heat stacks are turned into a searing grant keyed to this target's
                // instance id. The next line then adds searing to every later fire hit on that
                // target.
                if (p.Has("elemental_magic", "living_furnace") && PerkState.Count("heat") == 3 && ctx.Once("living_furnace") && p.Data.Trigger("living_furnace", Plugin.Now, 12)) { PerkState.Clear("heat"); PerkState.Grant("searing:" + target.GetInstanceID(), 6, .1f); }
                d += PerkState.Amount("searing:" + target.GetInstanceID());
                // Every per-target key uses GetInstanceID, so chains on different enemies do not
                // mix. The damage over time is 12% of the hit's total, so 100 damage gives 12.
                if (p.Has("elemental_magic", "flashover") && ctx.Once("fire:" + target.GetInstanceID()) && PerkState.Chain("flashover:" + target.GetInstanceID(), 3, 6, 0) >= 3 && p.Data.Trigger("flashover:" + target.GetInstanceID(), Plugin.Now, 10)) { TimedDamage.Apply(target, ctx.Owner, hit.GetTotalDamage() * .12f, 1, "fire"); PerkState.Clear("flashover:" + target.GetInstanceID()); }
            }
            if (s == "frost")
            {
                if (p.Has("elemental_magic", "biting_cold") && HasStatus(target, "Frost")) hit.m_staggerMultiplier *= 1.1f;
                if (p.Has("elemental_magic", "rimeguard")) PerkState.Grant("stagger_guard", 3, .08f);
                if (p.Has("elemental_magic", "brittle") && ctx.Once("frost:" + target.GetInstanceID()) && PerkState.Chain("brittle:" + target.GetInstanceID(), 3, 5, 0) >= 3 && p.Data.Trigger("brittle:" + target.GetInstanceID(), Plugin.Now, 10)) PerkState.Grant("brittle_mark:" + target.GetInstanceID(), 4, .12f);
                if (p.Has("elemental_magic", "winters_refuge") && Plugin.Now - p.LastDamage <= 4 && ctx.Once("winter") && p.Data.Trigger("winters_refuge", Plugin.Now, 20)) { PerkState.Grant("travel_speed", 3, .1f); PerkState.Grant("winter_guard", 3, .1f); PerkState.Grant("winter_economy", 3, .25f); }
            }
            // Frost hits build the brittle mark, and only a hit of another element spends it, for
            // +.12.
            if (PerkState.On("brittle_mark:" + target.GetInstanceID()) && s != "frost" && PerkState.Consume("brittle_mark:" + target.GetInstanceID())) d += .12;
            if (s == "lightning")
            {
                if (p.Has("elemental_magic", "gathering_charge") && ctx.Once("charge")) PerkState.Chain("charge", 3, 8, 0);
                // Stagger grows 2% per charge stack, so 3 charges give ×1.06.
                hit.m_staggerMultiplier *= 1 + .02f * PerkState.Count("charge");
                if (p.Has("elemental_magic", "stormstep")) PerkState.Grant("travel_speed", 3, PerkState.On("storm_focus") ? .1f : .05f);
                // The storm_focus bonus is a separate statement and applies whether or not
                // thunderclap fired.
                if (p.Has("elemental_magic", "thunderclap") && target.IsStaggering() && p.Data.Trigger("thunderclap", Plugin.Now, 8)) d += .12; if (PerkState.On("storm_focus")) d += .1;
            }
            if (s == "nature")
            {
                if (p.Has("elemental_magic", "venomcraft") && HasStatus(target, "Poison")) d += .08;
                if (p.Has("elemental_magic", "heart_of_the_grove") && NatureNear(ctx.Owner)) PerkState.Grant("grovebound", 6, .1f);
            }
            string last = PerkState.LastElement;
            // Weave is granted when a different element hits the same target within 6 of the last
            // hit. The last-hit fields are updated afterwards on every call that gets this far.
            if (last.Length > 0 && last != s && Plugin.Now - PerkState.LastElementTime < 6 && PerkState.LastElementTarget == target.GetInstanceID()) PerkState.Grant("elemental_weave", 4, .1f);
            PerkState.LastElement = s; PerkState.LastElementTime = Plugin.Now; PerkState.LastElementTarget = target.GetInstanceID(); return d;
        }
        [HarmonyPatch(typeof(Player), "UseEitr")]
        static class Spent
        {
            static void Prefix(Player __instance, out float __state) { __state = __instance.GetEitr(); }
            static void Postfix(Player __instance, float __state)
            {
                // Acts only if eitr actually fell, so a UseEitr call that spent nothing is
                // ignored.
                var p = Plugin.Instance; if (!p || !p.Active || __instance != Player.m_localPlayer || __instance.GetEitr() >= __state) return; var weapon = __instance.GetCurrentWeapon(); if (weapon == null) return; string school = School(weapon);
                // EitrReduction reads Count("charge") == 3 before this Postfix clears it, so the
                // cast that spends the charges still gets the .15 reduction.
                if (weapon.m_shared.m_skillType == Skills.SkillType.ElementalMagic && school == "lightning" && p.Has("elemental_magic", "grounded_circuit") && PerkState.Count("charge") == 3) { PerkState.Clear("charge"); if (p.Has("elemental_magic", "eye_of_the_storm") && p.Data.Trigger("eye_of_the_storm", Plugin.Now, 15)) PerkState.Grant("storm_focus", 5, .1f); }
                // Settling blood_debt grants settled_cast, and BloodSpent ignores health spent
                // while it is on, so this cast's own cost does not start a new debt.
                if (weapon.m_shared.m_skillType == Skills.SkillType.BloodMagic && p.Has("blood_magic", "settled_account") && PerkState.Count("blood_debt") == 3) { PerkState.Clear("blood_debt"); PerkState.Grant("settled_cast", .5, 1); if (p.Has("blood_magic", "crimson_equilibrium") && p.Data.Trigger("crimson_equilibrium", Plugin.Now, 20)) { PerkState.Grant("blood_health_discount", 6, .15f); PerkState.Grant("stagger_guard", 6, .1f); } }
            }
        }
        [HarmonyPatch(typeof(Character), "UseHealth")]
        static class BloodSpent
        {
            static void Postfix(Character __instance, float hp)
            {
                var p = Plugin.Instance;
                if (!p || !p.Active || __instance != Player.m_localPlayer || hp <= 0 || !p.Has("blood_magic", "blood_ledger") || PerkState.On("settled_cast")) return;
                var weapon = Player.m_localPlayer.GetCurrentWeapon();
                if (weapon == null || weapon.m_shared.m_skillType != Skills.SkillType.BloodMagic) return;
                var name = weapon.m_dropPrefab ? weapon.m_dropPrefab.name : "";
                // Health spent with StaffShield while a Shield effect is active does not add
                // blood_debt.
                if (name == "StaffShield" && HasStatus(__instance, "Shield")) return;
                PerkState.Chain("blood_debt", 3, 10, 0);
            }
        }
        [HarmonyPatch(typeof(Attack), "GetAttackHealth")]
        static class Sacrifice
        {
            static void Postfix(Attack __instance, ref float __result)
            {
                // m_character is read through Traverse. Only local-player attacks with a
                // BloodMagic weapon pass.
                var p = Plugin.Instance; if (!p || !p.Active || Traverse.Create(__instance).Field("m_character").GetValue<Humanoid>() is not Player player || player != Player.m_localPlayer || __instance.GetWeapon()?.m_shared.m_skillType != Skills.SkillType.BloodMagic) return;
                double pct = p.Effect("blood_magic", "health_cost"), reduction = pct + PerkState.Amount("blood_health_discount") + PerkState.Amount("shared_burden");
                // Adds .15 when paying the cost would leave health below 30% of maximum.
                if (p.Has("blood_magic", "controlled_sacrifice") && player.GetHealth() - __result < player.GetMaxHealth() * .3f) reduction += .15;
                // Only the part of the capped reduction above pct is applied, taken relative to 1
                // - pct, and .01 keeps the divisor positive. Example: pct .2 and Reduction
                // returning .4 give a residual of .2 and a factor of 1 - .2/.8 = .75.
                double residual = Math.Max(0, VikingMastery.Core.Balance.Reduction(reduction) - pct); __result *= 1 - (float)(residual / Math.Max(.01, 1 - pct));
            }
        }
    }
    /// <summary>
    /// NatureNear compares Owner with Player.GetPlayerID.
    /// </summary>
    public sealed class WildCreation : MonoBehaviour { public long Owner; }
}
