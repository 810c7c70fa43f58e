/*
 * Applies skill-tree perks to play through Harmony patches on game methods and per-frame helpers,
 * reading perk ranks from Plugin.Instance and short-lived buffs, stacks and cooldowns from
 * PerkState and P.Data.Trigger. CostPerks and TravelPerks turn movement, targeting and perk state
 * into summed discount fractions or new PerkState grants, which other perks then read back.
 * CraftHooks and the ReloadCost patch change a game field in a Prefix and put the saved value back
 * in a Finalizer, so the change holds for one call only. DefenceAndHandling shapes blocking,
 * evasion, bow and crossbow costs, and its transpiler routes melee multi-target division through
 * MultiDenominator. DruidItems adds three items once vanilla items are available, and
 * CompanionLife heals tamed creatures tied to a keeper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using VikingMastery.Core;
namespace VikingMastery;
/// <summary>
/// Throttled to one check every 5 seconds and only on the client that owns the creature. Familiars
/// are skipped. The keeper id stored in the ZDO decides whose perk record applies.
/// </summary>
public sealed class CompanionLife : MonoBehaviour
{
    /// <summary>
    /// Next allowed check time. It starts at 0, so the first Update after connecting checks at
    /// once.
    /// </summary>
    private double next;
    private void Update()
    {
        Plugin p = Plugin.Instance;
        if (!p || !p.Network.Connected || Plugin.Now < next) return;
        // This is set before the ownership checks, so creatures that fail them are also looked at
        // only every 5 seconds.
        next = Plugin.Now + 5;
        ZNetView v = GetComponent<ZNetView>(); Character life = GetComponent<Character>();
        if (!v || !v.IsValid() || !v.IsOwner() || !life || life.IsDead() || GetComponent<FamiliarLife>()) return;
        long owner = v.GetZDO().GetLong("vs_keeper");
        // GetLong returns 0 when no keeper was stored, so unowned creatures stop here.
        if (owner == 0) return;
        Record r = p.Network.Build(owner);
        if (r == null) return;
        // Writing 0L unlinks the creature, and later ticks then return early at the keeper check.
        // The L suffix keeps the value a long so it matches the GetLong read.
        if (r.Rank("animal_husbandry", "chosen_companion") == 0) { v.GetZDO().Set("vs_keeper", 0L); return; }
        Tameable tameable = GetComponent<Tameable>(); BaseAI ai = GetComponent<BaseAI>();
        // The combat-until time is cast to long, which drops fractions: at Now 100.7 it stores
        // 110. Healing waits until that time has passed.
        if (ai && ai.IsAlerted()) { v.GetZDO().Set("vs_companion_combat", (long)(Plugin.Now + 10.0)); return; }
        // Heals 1% of max health per 5-second tick. A 400 max-health creature gains 4 each tick,
        // only when it is fed and out of combat.
        if (r.Rank("animal_husbandry", "quiet_recovery") > 0 && tameable && !tameable.IsHungry() && Plugin.Now >= v.GetZDO().GetLong("vs_companion_combat"))
            life.Heal(life.GetMaxHealth() * 0.01f, true);
    }
}
internal static class CostPerks
{
    private static Plugin P => Plugin.Instance;
    /// <summary>
    /// Returns an additive discount fraction and does not apply it. The caller does that. For
    /// example, a 0.15 parry_discount plus a 0.10 axe_kill gives 0.25.
    /// </summary>
    internal static double Attack(ItemDrop.ItemData weapon, string tree)
    {
        double add = PerkState.Amount("parry_discount");
        if (PerkState.On("evade_window") && P.Has("dodge", "ready_weapon")) add += 0.15;
        if (tree == "axes") add += PerkState.Amount("axe_kill");
        if (tree == "clubs") add += PerkState.Amount("club_discount");
        // Each knife_rhythm stack adds 0.03, so 5 stacks add 0.15.
        if (tree == "knives" && P.Has(tree, "close_rhythm")) add += PerkState.Count("knife_rhythm") * 0.03;
        if (tree == "swords") { if (P.Has(tree, "flowing_steel")) add += PerkState.Count("sword_flow") * 0.03; add += PerkState.Amount("sword_parry_cost"); }
        if (tree == "fists" && P.Has(tree, "slip_and_strike") && PerkState.On("evade_window")) add += 0.20;
        // The prefab name test is a case-insensitive substring match, so any prefab containing
        // "ServingTray" qualifies.
        if (weapon.m_dropPrefab && weapon.m_dropPrefab.name.IndexOf("ServingTray", System.StringComparison.OrdinalIgnoreCase) >= 0)
            add += P.Effect("cooking", "cooking_cost") + (P.Has("cooking", "serving_practice") ? 0.15 : 0);
        if (weapon.m_dropPrefab && weapon.m_dropPrefab.name.IndexOf("Scythe", System.StringComparison.OrdinalIgnoreCase) >= 0) add += PerkState.Amount("scythe_cost");
        // The target is measured from the local player, not from the weapon's holder.
        Character target = FacingEnemy(Player.m_localPlayer);
        if (target)
        {
            if (tree == "knives" && target.GetHealthPercentage() < 0.3f && P.Has(tree, "finish_the_cut")) add += 0.20;
            if (tree == "spears" && target.IsStaggering() && P.Has(tree, "stay_close")) add += 0.20;
            // Characters without a BaseAI never get the unalerted-opening bonus.
            if (P.Has("sneak", "measured_opening") && target.GetComponent<BaseAI>() && !target.GetComponent<BaseAI>().IsAlerted()) add += 0.15;
        }
        // The private secondary-attack flag is read by reflection.
        if (tree == "spears" && Traverse.Create(Player.m_localPlayer).Field("m_currentAttackIsSecondary").GetValue<bool>() && P.Has(tree, "clean_release")) add += 0.1;
        return add;
    }
    /// <summary>
    /// Picks the living, untamed non-player within 4 m whose direction is closest to the look
    /// direction, and only within 25 degrees. With candidates at 10 and 20 degrees it returns the
    /// 10-degree one. It returns null when none qualify.
    /// </summary>
    internal static Character FacingEnemy(Player p)
    {
        Character chosen = null; float best = 25;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (!c || c.IsDead() || c.IsTamed() || c.IsPlayer() || Vector3.Distance(p.transform.position, c.transform.position) >= 4) continue;
            float angle = Vector3.Angle(p.GetLookDir(), c.transform.position - p.transform.position);
            if (angle < best) { best = angle; chosen = c; }
        }
        return chosen;
    }
    /// <summary>
    /// The hillbound ray starts 1 look-direction unit ahead and 2 m up, then casts 4 m down. A hit
    /// more than 0.15 m above the feet counts as uphill ground ahead.
    /// </summary>
    internal static double Jump(Player p)
    {
        double add = 0;
        // Needs the running state to have lasted at least 3 seconds.
        if (P.Has("jump", "travel_rhythm") && PerkState.WasRunning && Plugin.Now - PerkState.RunStarted >= 3) add += 0.15;
        if (P.Has("jump", "hillbound") && Physics.Raycast(p.transform.position + p.GetLookDir() + Vector3.up * 2, Vector3.down, out RaycastHit hit, 4, LayerMask.GetMask("terrain", "piece", "Default")) && hit.point.y > p.transform.position.y + 0.15f)
            add += 0.08;
        return add;
    }
}
internal static class TravelPerks
{
    /// <summary>
    /// These fields are static and keep their values between calls. Tick must run every frame for
    /// the same player so that takeoff and landing edges are seen.
    /// </summary>
    private static bool wasGrounded = true; private static Vector3 takeoff; private static double undetectedSince;
    internal static void Tick(Player p)
    {
        Plugin plugin = Plugin.Instance; bool onGround = p.IsOnGround();
        // Takeoff is recorded only on the frame the player leaves the ground.
        if (!onGround && wasGrounded) takeoff = p.transform.position;
        // Landing edge: grounded now but not on the previous Tick.
        if (onGround && !wasGrounded)
        {
            PerkState.Grant("landed", 2, 1);
            if (plugin.Has("jump", "settled_landing")) PerkState.Grant("stagger_guard", 2, 0.08f);
            // A landing at least 0.25 m higher than the takeoff counts as a climbing jump, with an
            // 8-unit Trigger cooldown.
            if (plugin.Has("jump", "mountain_stride") && p.transform.position.y > takeoff.y + 0.25f && plugin.Data.Trigger("mountain_stride", Plugin.Now, 8)) PerkState.Grant("travel_speed", 4, 0.08f);
            if (plugin.Has("jump", "vaulting_legs")) PerkState.Grant("landing_momentum", 0.5, 0.15f);
        }
        wasGrounded = onGround;
        // undetectedSince keeps the time undetected sneaking began; 0 means it is not running, and any
        // detection resets it.
        if (p.IsSneaking() && !p.IsSensed()) { if (undetectedSince == 0) undetectedSince = Plugin.Now; if (plugin.Has("sneak", "ghost_trail") && Plugin.Now - undetectedSince >= 10) PerkState.Grant("ghost_trail", 0.2, 1); }
        else undetectedSince = 0;
        // Probes 8 directions 45 degrees apart, each 6 m out and 3 m up, casting 4 m down. Ground
        // no lower than 0.5 m below the swimmer counts as shore. The loop stops at the first hit.
        if (p.IsSwimming() && plugin.Has("swim", "find_the_bank"))
        {
            bool shore = false;
            for (int i = 0; i < 8 && !shore; i++)
            {
                // For example, i = 2 gives a = π/2, so the probe is offset (6, 3, 0).
                float a = i * Mathf.PI / 4; Vector3 probe = p.transform.position + new Vector3(Mathf.Sin(a) * 6, 3, Mathf.Cos(a) * 6);
                shore = Physics.Raycast(probe, Vector3.down, out RaycastHit hit, 4, LayerMask.GetMask("terrain", "piece", "Default")) && hit.point.y >= p.transform.position.y - 0.5f;
            }
            if (shore) PerkState.Grant("shore_speed", 0.2, 0.06f);
        }
    }
    /// <summary>
    /// Runs as a Prefix on RPC_Damage, beside the Incoming patch on the same method.
    /// </summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    private static class FallRecovery
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            Plugin p = Plugin.Instance;
            // Only fall-type hits on the local player count, behind a 10-unit cooldown.
            if (p && p.Active && __instance == Player.m_localPlayer && hit.m_hitType == HitData.HitType.Fall && p.Has("jump", "recover_breath") && p.Data.Trigger("recover_breath", Plugin.Now, 10))
                PerkState.Grant("travel_recovery", 4, 0.1f);
        }
    }
}
internal static class CraftHooks
{
    private static Plugin P => Plugin.Instance;
    /// <summary>
    /// The Prefix saves the craft duration, shortens it for the current recipe, and the Finalizer
    /// restores it. Without the restore, each UpdateRecipe call would shrink the field again and
    /// compound the cut.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
    private static class Duration
    {
        private static void Prefix(InventoryGui __instance, out float __state)
        {
            __state = __instance.m_craftDuration;
            if (!P || !P.Active) return;
            Recipe recipe = Traverse.Create(__instance).Field("m_craftRecipe").GetValue<Recipe>();
            if (!recipe || !recipe.m_item) return;
            ItemDrop.ItemData item = recipe.m_item.m_itemData;
            string prefab = item.m_dropPrefab ? item.m_dropPrefab.name : "";
            // A MeadBase prefab uses alchemy, otherwise any item with food value uses cooking, and
            // everything else uses crafting. The chain-bonus branch below follows the same order.
            double reduction = prefab.StartsWith("MeadBase", System.StringComparison.Ordinal) ? P.Effect("alchemy", "alchemy_craft") : item.m_shared.m_food > 0 ? P.Effect("cooking", "food_craft_time") : P.Effect("crafting", "craft_time");
            if (prefab.StartsWith("MeadBase", System.StringComparison.Ordinal)) { if (P.Has("alchemy", "clean_workspace") && PerkState.On("craft_chain_alchemy")) reduction += 0.15; }
            else if (item.m_shared.m_food > 0)
            {
                if (P.Has("cooking", "busy_kitchen") && PerkState.On("craft_chain_food")) reduction += 0.1;
                reduction += PerkState.Amount("hearth_craft");
            }
            else if (P.Has("crafting", "workshop_rhythm") && PerkState.On("craft_chain_equipment")) reduction += 0.1;
            // Balance.Reduction maps the summed fraction to the applied cut. If it returned 0.2, a
            // 2-second craft would take 1.6 seconds.
            __instance.m_craftDuration *= 1 - (float)Balance.Reduction(reduction);
        }
        /// <summary>
        /// Returning the exception unchanged lets it propagate after the field is restored.
        /// </summary>
        private static Exception Finalizer(InventoryGui __instance, float __state, Exception __exception) { __instance.m_craftDuration = __state; return __exception; }
    }
    /// <summary>
    /// Counts MeadBase items before crafting and awards alchemy progress only if the count rose
    /// afterwards, so a craft that produced nothing gives nothing.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    private static class Crafted
    {
        private static void Prefix(InventoryGui __instance, Player player, out string[] __state)
        {
            __state = null;
            if (!P || !P.Active || player != Player.m_localPlayer) return;
            Recipe recipe = Traverse.Create(__instance).Field("m_craftRecipe").GetValue<Recipe>();
            if (!recipe || !recipe.m_item) return;
            ItemDrop.ItemData item = recipe.m_item.m_itemData;
            // The name and the count are stored as strings, and the Postfix parses the count back.
            if ((item.m_dropPrefab ? item.m_dropPrefab.name : "").StartsWith("MeadBase", System.StringComparison.Ordinal))
                __state = new[] { item.m_shared.m_name, player.GetInventory().CountItems(item.m_shared.m_name).ToString() };
        }
        private static void Postfix(Player player, string[] __state)
        {
            if (__state != null && player.GetInventory().CountItems(__state[0]) > int.Parse(__state[1])) P.Award("alchemy", 0.5f);
        }
    }
    [HarmonyPatch(typeof(Player), "EatFood")]
    private static class LastingMeal
    {
        /// <summary>
        /// Runs only after a successful eat and lengthens the matching food's remaining time by 5%,
        /// for example 1200 to 1260.
        /// </summary>
        private static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result)
        {
            if (!__result || !P || !P.Active || __instance != Player.m_localPlayer || !P.Has("cooking", "lasting_meal")) return;
            Player.Food food = __instance.GetFoods().FirstOrDefault(f => f.m_name == item.m_shared.m_name);
            if (food != null) food.m_time *= 1.05f;
        }
    }
    [HarmonyPatch(typeof(Fermenter), "AddItem")]
    private static class Fermented
    {
        /// <summary>
        /// The owning client stamps the fermenter's ZDO with the duration multiplier and the
        /// producer id. This is 0.92 with careful_cellaring, otherwise 1.
        /// </summary>
        private static void Postfix(Fermenter __instance, Humanoid user, bool __result)
        {
            if (!__result || !P || !P.Active || user != Player.m_localPlayer) return;
            ZNetView v = __instance.GetComponent<ZNetView>();
            if (v && v.IsValid() && v.IsOwner())
            {
                v.GetZDO().Set("vs_ferment_multiplier", P.Has("alchemy", "careful_cellaring") ? 0.92f : 1f);
                v.GetZDO().Set("vs_producer", Player.m_localPlayer.GetPlayerID());
            }
        }
    }
    [HarmonyPatch(typeof(Fermenter), "SlowUpdate")]
    private static class FermentTime
    {
        /// <summary>
        /// The stored multiplier defaults to 1 and is clamped to 0.5–1, so it can only shorten
        /// fermentation, and by at most half. The Finalizer restores the original duration.
        /// </summary>
        private static void Prefix(Fermenter __instance, out float __state)
        {
            __state = __instance.m_fermentationDuration; ZNetView v = __instance.GetComponent<ZNetView>();
            if (P && P.Active && v && v.IsValid()) __instance.m_fermentationDuration *= Mathf.Clamp(v.GetZDO().GetFloat("vs_ferment_multiplier", 1), 0.5f, 1);
        }
        private static Exception Finalizer(Fermenter __instance, float __state, Exception __exception) { __instance.m_fermentationDuration = __state; return __exception; }
    }
}
internal static class DefenceAndHandling
{
    private static Plugin P => Plugin.Instance;
    /// <summary>
    /// The transpiler inserts this call so the multi-target divisor passes through here. It returns
    /// 1/((1−m)/d + m), floored at d/1.3. For d = 2 and m = 0.2 that is 1/0.6 ≈ 1.667, above 1.538,
    /// so 1.667 is kept. For d = 4 it is 2.5, which is lifted to 3.077.
    /// </summary>
    internal static float MultiDenominator(float denominator)
    {
        Plugin p = P; CastContext cast = CastTracking.Current;
        // A divisor of 1 or less, or no tracked cast weapon, is returned unchanged.
        if (!p || !p.Active || cast?.Weapon == null || denominator <= 1f) return denominator;
        string tree = p.TreeFor(cast.Weapon.m_shared.m_skillType); float mitigation = 0;
        if ((tree == "axes" && p.Has(tree, "wide_hew")) || (tree == "clubs" && p.Has(tree, "broad_impact")) || (tree == "polearms" && p.Has(tree, "sweeping_steel")) || (tree == "pickaxes" && p.Has(tree, "broad_fracture"))) mitigation = 0.20f;
        if (tree == "swords" && p.Has(tree, "clean_arc")) mitigation = 0.15f;
        if (mitigation == 0) return denominator;
        float result = 1f / ((1f - mitigation) / denominator + mitigation); result = Mathf.Max(result, denominator / 1.3f);
        // PenaltyBonus holds the share of damage regained: 2/1.667 − 1 = 0.2, and 4/3.077 − 1 =
        // 0.3 at the cap.
        cast.PenaltyBonus = denominator / result - 1; return result;
    }
    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    private static class Block
    {
        /// <summary>
        /// Takes the parry state before the original method runs, so the Postfix judges it from the
        /// block timer as it was when the hit arrived.
        /// </summary>
        private static void Prefix(Humanoid __instance, out bool __state)
        {
            Traverse traverse = Traverse.Create(__instance);
            __state = __instance == Player.m_localPlayer && traverse.Field("m_blockTimer").GetValue<float>() <= traverse.Field("m_perfectBlockInterval").GetValue<float>();
        }
        private static void Postfix(Humanoid __instance, HitData hit, bool __result, bool __state)
        {
            if (!P || !P.Active || __instance != Player.m_localPlayer) return;
            // Failed block: while staggering, last_rampart cuts damage by 15% and the stored
            // stagger by 20%, on a 30-unit cooldown.
            if (!__result)
            {
                if (__instance.IsStaggering() && P.Has("blocking", "last_rampart") && P.Data.Trigger("last_rampart", Plugin.Now, 30))
                {
                    hit.m_damage.Modify(0.85f);
                    Traverse stagger = Traverse.Create(__instance).Field("m_staggerDamage"); stagger.SetValue(stagger.GetValue<float>() * 0.8f);
                }
                return;
            }
            if (P.Has("blocking", "planted_feet")) hit.m_pushForce *= 1 - (float)P.Effect("blocking", "block_push");
            // A successful block outside the perfect-block interval only builds block_wall stacks.
            if (!__state)
            {
                if (P.Has("blocking", "weather_the_blows")) PerkState.Chain("block_wall", 2, 3);
                return;
            }
            // A perfect block opens the parry windows that CostPerks.Attack and other perks read.
            PerkState.Grant("parry_window", 3, 1); PerkState.Grant("parry_attack", 3, 1);
            if (P.Has("blocking", "measured_answer")) PerkState.Grant("parry_discount", 3, 0.15f);
            if (P.Has("blocking", "light_on_the_shield") && P.Data.Trigger("light_on_the_shield", Plugin.Now, 4)) __instance.AddStamina(5);
            if (P.Has("swords", "answered_blow")) PerkState.Grant("sword_parry_cost", 3, 0.2f);
        }
    }
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    private static class Incoming
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            if (!P || !P.Active || __instance != Player.m_localPlayer || hit == null) return;
            Character attacker = hit.GetAttacker();
            // Counts as an evasion when an enemy's dodgeable hit lands during dodge invincibility.
            // The 0.2 cooldown collapses near-simultaneous hits into one event.
            if (attacker && BaseAI.IsEnemy(attacker, __instance) && hit.m_dodgeable && __instance.IsDodgeInvincible() && P.Data.Trigger("evasion_event", Plugin.Now, 0.2))
            {
                PerkState.Grant("evade_window", 3, 1);
                if (P.Has("dodge", "break_away")) PerkState.Grant("travel_speed", 2, 0.08f);
                if (P.Has("dodge", "low_profile")) PerkState.Grant("stagger_guard", 2, 0.1f);
                if (P.Has("dodge", "second_wind") && P.Data.Trigger("second_wind", Plugin.Now, 8)) __instance.AddStamina(4);
                // Chain returns the stack count, so this needs a second evasion while the earlier
                // one still counts.
                if (P.Has("dodge", "untouched") && PerkState.Chain("evasions", 2, 8) >= 2 && P.Data.Trigger("untouched", Plugin.Now, 15)) PerkState.Grant("untouched", 4, 0.15f);
                if (P.Has("dodge", "clean_getaway") && __instance.GetHealthPercentage() < 0.3f && P.Data.Trigger("clean_getaway", Plugin.Now, 30)) PerkState.Grant("travel_speed", 4, 0.15f);
            }
            // Runs for every hit on the local player. The combined guard is capped at 20%: 0.15 +
            // 0.10 becomes 0.2, so damage is multiplied by 0.8.
            hit.m_damage.Modify(1 - Mathf.Min(0.2f, PerkState.Amount("blood_guard") + PerkState.Amount("winter_guard")));
        }
    }
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetBlockPower", new System.Type[] { typeof(int), typeof(float) })]
    private static class BlockArmor
    {
        private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            // Only scales the item the local player is currently blocking with.
            if (!P || !P.Active || Traverse.Create(Player.m_localPlayer).Field("m_currentBlocker").GetValue<ItemDrop.ItemData>() != __instance) return;
            double bonus = 0;
            if (P.Has("blocking", "braced_shield") && Player.m_localPlayer.IsBlocking() && Traverse.Create(Player.m_localPlayer).Field("m_blockTimer").GetValue<float>() >= 1) bonus += 0.08;
            // Each block_wall stack adds 5%, so 3 stacks add 15%. All bonuses are summed and then
            // applied as one multiplier.
            if (P.Has("blocking", "weather_the_blows")) bonus += PerkState.Count("block_wall") * 0.05;
            if (__instance.m_shared.m_skillType == Skills.SkillType.Unarmed && P.Has("fists", "guarded_hands")) bonus += 0.08;
            __result *= (1 + (float)bonus);
        }
    }
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDrawStaminaDrain")]
    private static class BowDrain
    {
        private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            if (!P || !P.Active || __instance != Player.m_localPlayer.GetCurrentWeapon() || __instance.m_shared.m_skillType != Skills.SkillType.Bows) return;
            double reduction = P.Effect("bows", "attack_cost") + PerkState.Amount("bow_follow") + PerkState.Amount("bow_escape");
            float draw = Traverse.Create(Player.m_localPlayer).Field("m_attackDrawTime").GetValue<float>();
            // patient_release needs the bow held at least 1 second beyond its minimum draw
            // duration.
            if (P.Has("bows", "patient_release") && draw >= __instance.m_shared.m_attack.m_drawDurationMin + 1) reduction += 0.2;
            __result *= 1 - (float)Balance.Reduction(reduction);
        }
    }
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetWeaponLoadingTime")]
    private static class Reload
    {
        private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            // This multiplies by the raw amount, without Balance.Reduction: 0.2 leaves 80% of the
            // load time.
            if (P && P.Active && __instance == Player.m_localPlayer.GetCurrentWeapon() && __instance.m_shared.m_skillType == Skills.SkillType.Crossbows) __result *= 1 - PerkState.Amount("reload_speed");
        }
    }
    [HarmonyPatch(typeof(Player), "UpdateWeaponLoading")]
    private static class ReloadCost
    {
        /// <summary>
        /// The reload drain sits on the weapon's shared attack data, so the Prefix saves it before
        /// cutting it, and the Finalizer puts it back after the call.
        /// </summary>
        private static void Prefix(Player __instance, ItemDrop.ItemData __0, out (Attack attack, float cost) __state)
        {
            __state = (null, 0);
            if (!P || !P.Active || __instance != Player.m_localPlayer || __0 == null || __0.m_shared.m_skillType != Skills.SkillType.Crossbows) return;
            Attack a = __0.m_shared.m_attack; __state = (a, a.m_reloadStaminaDrain);
            a.m_reloadStaminaDrain *= 1 - (float)Balance.Reduction(P.Effect("crossbows", "reload_cost") + PerkState.Amount("return_fire"));
        }
        /// <summary>
        /// Restores only when the Prefix actually saved an attack.
        /// </summary>
        private static Exception Finalizer((Attack attack, float cost) __state, Exception __exception) { if (__state.attack != null) __state.attack.m_reloadStaminaDrain = __state.cost; return __exception; }
    }
    [HarmonyPatch(typeof(Player), "IsWeaponLoaded")]
    private static class Loaded
    {
        /// <summary>
        /// The previous result, used to catch the moment a weapon becomes loaded.
        /// </summary>
        private static bool wasLoaded;
        private static void Postfix(Player __instance, bool __result)
        {
            if (!P || !P.Active || __instance != Player.m_localPlayer) return;
            // On that moment, a consumed reload_speed buff extends the fast_reloads chain, while a
            // reload without it clears the chain.
            if (__result && !wasLoaded) { if (P.Has("crossbows", "keep_it_ready")) PerkState.Grant("travel_speed", 3, 0.05f); if (PerkState.Consume("reload_speed")) PerkState.Chain("fast_reloads", 2, 30); else PerkState.Clear("fast_reloads"); }
            wasLoaded = __result;
        }
    }
    [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
    private static class MultiHit
    {
        /// <summary>
        /// Finds each "ldc.r4 0.75; mul" that is directly followed by div, and inserts a
        /// MultiDenominator call after the mul. The call rewrites the product before the division
        /// uses it. All other instructions pass through unchanged.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
        {
            List<CodeInstruction> code = new(source);
            for (int i = 0; i < code.Count; i++)
            {
                yield return code[i];
                if (i >= 1 && i + 1 < code.Count && code[i].opcode == System.Reflection.Emit.OpCodes.Mul && code[i - 1].opcode == System.Reflection.Emit.OpCodes.Ldc_R4 && code[i - 1].operand is float factor && Mathf.Abs(factor - 0.75f) < 0.001f && code[i + 1].opcode == System.Reflection.Emit.OpCodes.Div)
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, AccessTools.Method(typeof(DefenceAndHandling), "MultiDenominator"));
            }
        }
    }
}
internal static class DruidItems
{
    internal const string Renewal = "VikingMastery_StaffRenewal", Wildbound = "VikingMastery_StaffWildbound";
    private static bool registered;
    /// <summary>
    /// Create is subscribed to the vanilla-items event. The registered flag stops repeated events
    /// from adding the items twice.
    /// </summary>
    internal static void Register() => ItemManager.OnVanillaItemsAvailable += Create;
    private static void Create()
    {
        if (registered) return;
        try
        {
            // Cloned from the StaffShield prefab and needs a level-3 workbench.
            CustomItem renewal = new(Renewal, "StaffShield", new ItemConfig { Name = "Staff of Renewal", Description = "A living bough, bound with roots. Restore an ally with primary attack; plant a healing grove with secondary attack.", CraftingStation = "piece_workbench", MinStationLevel = 3, Requirements = [new RequirementConfig("ElderBark", 20), new RequirementConfig("AncientSeed", 3), new RequirementConfig("SurtlingCore", 2), new RequirementConfig("Iron", 5)] });
            // Assigns the plugin's "druid" skill type. A missing key throws, and the catch below
            // reports it.
            renewal.ItemDrop.m_itemData.m_shared.m_skillType = Plugin.Instance.Types["druid"]; ItemManager.Instance.AddItem(renewal);
            CustomItem wildbound = new(Wildbound, "StaffSkeleton", new ItemConfig { Name = "Staff of the Wildbound", Description = "Call a guardian of the wild. Select a familiar in VikingMastery; primary attack conjures, secondary recalls.", CraftingStation = "piece_workbench", MinStationLevel = 3, Requirements = [new RequirementConfig("ElderBark", 25), new RequirementConfig("AncientSeed", 5), new RequirementConfig("Root", 4), new RequirementConfig("Iron", 5)] });
            wildbound.ItemDrop.m_itemData.m_shared.m_skillType = Plugin.Instance.Types["druid"]; ItemManager.Instance.AddItem(wildbound);
            CustomItem infusion = new("VikingMastery_RootInfusion", "MushroomYellow", new ItemConfig { Name = "Root Infusion", Description = "Bitter roots steeped with golden mushrooms. A little strength for the old arts.", CraftingStation = "piece_cauldron", MinStationLevel = 1, Requirements = [new RequirementConfig("MushroomYellow", 3), new RequirementConfig("Thistle", 2), new RequirementConfig("Honey", 2)] });
            ItemDrop.ItemData.SharedData shared = infusion.ItemDrop.m_itemData.m_shared;
            // Sets the infusion's food values, including eitr 35 and a burn time of 1200.
            shared.m_food = 15; shared.m_foodStamina = 15; shared.m_foodEitr = 35; shared.m_foodBurnTime = 1200; shared.m_foodRegen = 1;
            // The flag is set last, so a failed attempt leaves it false and the next event tries
            // again.
            ItemManager.Instance.AddItem(infusion); registered = true;
        }
        catch (System.Exception exception) { Plugin.Instance.Notice = "Druid equipment registration failed; see BepInEx log."; Jotunn.Logger.LogError(exception); }
    }
}
/// <summary>
/// Plain field holders: a grove's position, its Until time and its visual object.
/// </summary>
internal sealed class Grove { internal Vector3 Position; internal double Until; internal GameObject Visual; }
/// <summary>
/// A mend's target, its remaining amount and its tick count.
/// </summary>
internal sealed class Mend { internal Character Target; internal float Remaining; internal int Ticks; }
