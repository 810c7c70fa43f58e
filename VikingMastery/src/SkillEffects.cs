/*
 * A status effect whose overrides change the local player's stamina costs, fall damage, noise,
 * stealth, movement speed, regeneration and stagger. Most overrides add up a reduction from tree
 * effects, perk checks and PerkState amounts, then apply it through Reduce, which multiplies by
 * one minus Core.Balance.Reduction of the sum. Speed bonuses go through Core.Balance.Speed
 * instead. Regeneration bonuses and the stagger resistance multiply directly without Balance.
 * Every override does nothing unless the effect sits on the local player and the plugin is active.
 */
using System;
using UnityEngine;

namespace VikingMastery;

public sealed class SkillEffects : StatusEffect {
    Plugin P => Plugin.Instance;
    Player Player => m_character as Player;
    /// <summary>
    /// Holds only when the effect's character is the local player, so copies on other characters do
    /// nothing.
    /// </summary>
    bool Active => P && P.Active && Player == Player.m_localPlayer;
    /// <summary>
    /// Example: value 20, where Core.Balance.Reduction returns 0.25, gives 15.
    /// </summary>
    static float Reduce(float value, double reduction) => value * (1f - (float)Core.Balance.Reduction(reduction));
    public override void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 velocity) {
        if (!Active) return;
        double reduction = P.Effect("run", "run_cost") + PerkState.Amount("landfall") + PerkState.Amount("discovery_run");
        if (P.Has("run", "travel_light") && Light()) reduction += .05;
        // road_legs needs 5 or more since RunStarted and no combat for more than 5; farwalker
        // needs 10 and 10. Both can stack.
        if (P.Has("run", "road_legs") && PerkState.WasRunning && Plugin.Now - PerkState.RunStarted >= 5 && Plugin.Now - P.LastCombat > 5) reduction += .08;
        if (P.Has("run", "farwalker") && PerkState.WasRunning && Plugin.Now - PerkState.RunStarted >= 10 && Plugin.Now - P.LastCombat > 10) reduction += .12;
        reduction += PerkState.Amount("second_stretch") + PerkState.Amount("survivor_cost");
        drain = Reduce(drain, reduction);
    }
    public override void ModifyJumpStaminaUsage(float baseUse, ref float use) { if (Active) use = Reduce(use, P.Effect("jump","jump_cost") + CostPerks.Jump(Player)); }
    public override void ModifyDodgeStaminaUsage(float baseUse, ref float use) { if (Active) use = Reduce(use, P.Effect("dodge", "dodge_cost") + (P.Has("jump","roll_through") && PerkState.On("landed") ? .15 : 0)); }
    public override void ModifyBlockStaminaUsage(float baseUse, ref float use) { if (Active) use = Reduce(use, P.Effect("blocking", "block_cost")); }
    public override void ModifySwimStaminaUsage(float baseUse, ref float use) { if (!Active) return;
        // keep_calm applies below 25% stamina, and unburdened_stroke while Light holds.
        double reduction = P.Effect("swim","swim_cost") + PerkState.Amount("landfall"); if (P.Has("swim","unburdened_stroke") && Light()) reduction += .08; if (P.Has("swim","keep_calm") && Player.GetStaminaPercentage()<.25f) reduction += .12;
        // channel_crosser also requires that the player is not attacking.
        if (P.Has("swim","steady_crossing") && PerkState.WasSwimming && Plugin.Now - PerkState.SwimStarted >= 5) reduction += .08; if (P.Has("swim","channel_crosser") && PerkState.WasSwimming && Plugin.Now - PerkState.SwimStarted >= 10 && !Player.InAttack()) reduction += .12;
        use = Reduce(use, reduction); }
    public override void ModifySneakStaminaUsage(float baseUse, ref float use) { if (!Active) return;
        double reduction = P.Effect("sneak","sneak_cost"); if (P.Has("knives","quiet_approach") && Player.GetCurrentWeapon()?.m_shared.m_skillType==Skills.SkillType.Knives) reduction += .10;
        // hold_still applies after ProfessionHooks.StationarySeconds reaches 2.
        if (P.Has("sneak","hold_still") && ProfessionHooks.StationarySeconds>=2) reduction += .20; reduction += PerkState.Amount("fade_back");
        use = Reduce(use, reduction); }
    public override void ModifyAttackStaminaUsage(float baseUse, ref float use) { if (!Active) return; ItemDrop.ItemData w=Player.GetCurrentWeapon(); if (w==null) return; string t=P.TreeFor(w.m_shared.m_skillType);
        // well_maintained needs the weapon at 80% durability or more; polearm_counter is added
        // only for the polearms tree.
        double reduction=t.Length>0?P.Effect(t,"attack_cost"):0; reduction+=CostPerks.Attack(w,t); if (P.Has("crafting","well_maintained") && w.GetDurabilityPercentage()>=.8f) reduction+=.05; if (w.m_shared.m_name == "$item_hammer") reduction += P.Has("crafting", "efficient_construction") ? .10 : 0; if (t=="polearms") reduction += PerkState.Amount("polearm_counter");
        use = Reduce(use, reduction); }
    public override void ModifyHomeItemStaminaUsage(float baseUse, ref float use) { if (!Active) return; ItemDrop.ItemData w = Player.GetCurrentWeapon(); if (w == null) return; double reduction = 0;
        // The cultivator and hammer names differ, so at most one of these two assignments runs.
        if (w.m_shared.m_name == "$item_cultivator") reduction = P.Effect("farming","cultivator_cost") + PerkState.Amount("planting_cost");
        // For the hammer this assigns rather than adds, and builder_cost is added on the next
        // line.
        if (w.m_shared.m_name == "$item_hammer") reduction = P.Has("crafting", "efficient_construction") ? .10 : 0;
        if (w.m_shared.m_name=="$item_hammer") reduction+=PerkState.Amount("builder_cost");
        use = Reduce(use, reduction); }
    public override void ModifyFallDamage(float baseDamage, ref float damage) { if (!Active) return;
        // Because of short-circuiting, Trigger for break_the_fall is called only for falls that
        // deal damage.
        double reduction = P.Effect("jump","fall") + PerkState.Amount("dismount_fall"); if (damage>0 && P.Has("jump","break_the_fall") && P.Data.Trigger("break_the_fall", Plugin.Now, 60)) reduction += .25;
        damage = Reduce(damage, reduction); }
    /// <summary>
    /// With soft_step, noise is scaled by 0.9, or by 0.8 while ghost_trail is on.
    /// </summary>
    public override void ModifyNoise(float baseNoise, ref float noise) { if (Active && Player.IsSneaking() && P.Has("sneak","soft_step")) noise *= PerkState.On("ghost_trail") ? .8f : .9f; }
    public override void ModifyStealth(float baseStealth, ref float stealth) { if (Active && Player.IsSneaking()) stealth = Reduce(stealth, P.Effect("sneak","stealth")); }
    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { if (!Active) return;
        // This value is a speed bonus rather than a cost cut, so it goes through Core.Balance.Speed
        // instead of Reduce.
        double speedBonus = 0;
        if (Player.IsSwimming()) speedBonus += P.Effect("swim","swim_speed") + PerkState.Amount("shore_speed");
        if (Player.IsSneaking() && P.Has("sneak","crouched_travel")) speedBonus += .05;
        if (Player.IsSneaking() && PerkState.On("ghost_trail")) speedBonus += .05;
        if (Plugin.Now < ProfessionHooks.DodgeUntil) speedBonus += P.Effect("dodge","dodge_speed");
        if (Player.IsRunning()) speedBonus += PerkState.Amount("run_speed");
        speedBonus += PerkState.Amount("travel_speed");
        // Gives back 10% of the gap below baseSpeed: base 5 and current 3 give 3.2. There is no
        // change when speed is already at or above base.
        if (Player.IsDrawingBow() && P.Has("bows","moving_string")) speed += Mathf.Max(0, baseSpeed - speed) * .1f;
        if (Player.GetCurrentWeapon()?.m_shared.m_skillType == Skills.SkillType.Crossbows && Player.IsWeaponLoaded() && P.Has("crossbows","stable_stock")) speed += Mathf.Max(0, baseSpeed - speed) * .1f;
        // The summed bonus applies after the bow and crossbow gap adjustments.
        speed *= (float)Core.Balance.Speed(speedBonus); }
    /// <summary>
    /// well_fed counts only when exactly three foods are active.
    /// </summary>
    public override void ModifyHealthRegen(ref float regen) { if (Active) regen *= 1 + PerkState.Amount("blood_food_regen") + (P.Has("cooking","well_fed") && Player.GetFoods().Count==3 ? .08f : 0); }
    public override void ModifyStaminaRegen(ref float regen) { if (!Active) return;
        float amount = PerkState.Amount("travel_recovery") + PerkState.Amount("supper_regen");
        if (P.Has("elemental_magic","sheltering_growth") && MagicSchools.NatureNear(Player)) amount += .05f;
        // fieldworker checks for terrain within 2 units below a point one unit above the player
        // while a cultivator is held.
        if (P.Has("farming","fieldworker") && Player.GetCurrentWeapon()?.m_shared.m_name=="$item_cultivator" && Physics.Raycast(Player.transform.position+Vector3.up, Vector3.down, out _,2,LayerMask.GetMask("terrain"))) amount+=.1f;
        if (DruidRuntime.ElderActive(Player)) amount+=.08f;
        regen *= 1 + amount; }
    /// <summary>
    /// Takes the largest of the resistances rather than their sum and caps it at 0.2: 0.12 and 0.15
    /// give stagger times 0.85.
    /// </summary>
    public override void ModifyStagger(float baseStagger, ref float stagger) { if (Active) { double resistance = Math.Max(PerkState.Amount("stagger_guard"), PerkState.Amount("medicine_stagger")); if (DruidRuntime.InGrove(Player) && P.Has("druid","sheltering_leaves")) resistance = Math.Max(resistance, .08); stagger *= (float)(1 - Math.Min(.2, resistance)); } }
    /// <summary>
    /// Eitr regen rises 2% for each blood_debt count.
    /// </summary>
    public override void ModifyEitrRegen(ref float regen) { if (Active && P.Has("blood_magic","blood_ledger")) regen *= 1 + .02f * PerkState.Count("blood_debt"); }
    /// <summary>
    /// True while total inventory weight is under half of max carry weight.
    /// </summary>
    bool Light() => Player.GetInventory().GetTotalWeight() < Player.GetMaxCarryWeight() * .5f;
}
