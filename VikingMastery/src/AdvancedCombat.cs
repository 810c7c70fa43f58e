/*
 * Applies the local player's per-weapon combat perks. For each target struck during a cast, Hit
 * adds up bonus damage fractions and returns them, scales stagger or push on the HitData directly,
 * and grants timed buffs. Finish runs once per cast to reward swings that hit several targets and
 * to reset melee chains when nothing was hit; Killed rewards kills. Cooldowns go through Plugin
 * Data Trigger and chain counters live in PerkState. TimedDamage deals its entries one tick per
 * second and sets CastTracking.ProcessingDot around each tick so Hit ignores that damage.
 */
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace VikingMastery;

internal static class AdvancedCombat
{
    private static Plugin P => Plugin.Instance;

    /// <summary>
    /// If the plugin instance is missing or destroyed, the Unity bool conversion on P fails and
    /// P.Has is never reached.
    /// </summary>
    internal static bool Has(string tree, string perk) => P && P.Has(tree, perk);

    /// <summary>
    /// Each cooldown passes its own key, and some append a target key so every target gets a
    /// separate timer. In this file Ready is always the last condition, so a cooldown is only spent
    /// when every other condition already holds.
    /// </summary>
    private static bool Ready(string key, double seconds) => P.Data.Trigger(key, Plugin.Now, seconds);

    /// <summary>
    /// Unity instance IDs identify the live Character object, so per-target chains and cooldowns
    /// follow that object rather than any saved identity.
    /// </summary>
    private static long TargetKey(Character c) => c.GetInstanceID();

    internal static double Hit(Character target, HitData hit, CastContext ctx)
    {
        // Damage from TimedDamage ticks is excluded, so a damage-over-time tick cannot retrigger
        // perks or start further timed damage.
        if (ctx == null || ctx.Owner != Player.m_localPlayer || CastTracking.ProcessingDot) return 0;
        var tree = P.TreeFor(hit.m_skill);
        // Add reports true only for a target new to this cast, so first-hit effects fire once per
        // target even if it is struck again in the same swing.
        var first = ctx.Targets.Add(target.GetInstanceID());
        var secondary = ctx.Secondary;
        double extra = 0;
        var staggering = target.IsStaggering();
        // Characters without a BaseAI count as aware.
        var unaware = target.GetComponent<BaseAI>() is { } ai && !ai.IsAlerted();

        if (tree == "axes") {
            // This reads the stack count before this hit advances it, and the count is capped at
            // 3. For example, 2 stacks give .04.
            if (Has(tree, "blood_rhythm")) extra += 0.02 * Mathf.Min(3, PerkState.Count("axe_rhythm"));
            if (first && ctx.Once("axe_rhythm")) PerkState.Chain("axe_rhythm", 3, 4, 0);
            if (secondary && Has(tree, "timberfall")) hit.m_staggerMultiplier *= 1.15f;
            // headsman needs a secondary attack on a staggering target below 30% health, and its
            // 12 s cooldown is shared across all targets.
            if (secondary && staggering && target.GetHealthPercentage() < .3f && Has(tree, "headsman") && Ready("headsman", 12)) extra += .25;
            if (Has(tree, "red_harvest") && PerkState.Count("axe_rhythm") == 3 && Ready("red_harvest", 1)) ctx.Owner.AddStamina(3);
        }

        if (tree == "clubs") {
            if (secondary && Has(tree, "clear_space")) hit.m_pushForce *= 1.1f;
            if (staggering && secondary && Has(tree, "bell_ringer") && Ready("bell_ringer", 12)) extra += .2;
            // The cooldown key includes the target, so each staggered target can grant the club
            // discount once every 6 s.
            if (staggering && Has(tree, "finishing_weight") && Ready("finishing_weight:" + TargetKey(target), 6)) PerkState.Grant("club_discount", 2, .25f);
        }

        if (tree == "bows") {
            if (ctx.Settled && Has(tree, "settled_aim")) extra += .06;
            if (Has(tree, "follow_through")) PerkState.Grant("bow_follow", 4, .1f);
            // The bow_hits chain advances only when running_hunt is owned, because the chain call
            // sits after the Has check in the short-circuit order.
            if (ctx.Once("bow_hit") && Has(tree, "running_hunt") && PerkState.Chain("bow_hits", 3, 8, 0) >= 3 && Ready("running_hunt", 15)) PerkState.Grant("travel_speed", 4, .1f);
            // The timed damage is 10% of this hit spread over 6 one-second ticks. For example, a
            // 60-damage hit gives 6 damage in total, 1 per tick.
            if (unaware && Has(tree, "first_arrow") && ctx.Once("first_arrow") && Ready("first_arrow", 20)) TimedDamage.Apply(target, ctx.Owner, hit.GetTotalDamage() * .1f, 6);
        }

        if (tree == "crossbows") {
            if (ctx.Settled && Has(tree, "braced_shot")) extra += .06;
            if (target.GetHealthPercentage() < .3f && ctx.Settled && Has(tree, "executioners_bolt") && Ready("executioners_bolt", 15)) extra += .2;
            if (Has(tree, "battle_mechanism") && PerkState.Count("fast_reloads") < 2) PerkState.Grant("reload_speed", 5, .1f);
        }

        if (tree == "fists") {
            // The fist chain advances once per cast and is keyed to this target. Later hits in the
            // same cast only read the current count.
            int chain = ctx.Once("fist_chain") ? PerkState.Chain("fist_chain", 4, 6, TargetKey(target)) : PerkState.Count("fist_chain");
            if (chain == 3 && Has(tree, "one_two")) extra += .08;
            if (target.GetHealthPercentage() > .7f && Has(tree, "body_work")) hit.m_staggerMultiplier *= 1.06f;
            // This Consume runs before the opening_found check at the end of Hit, so that check
            // sees whatever parry_attack state is left here.
            if (Has(tree, "counterpunch") && PerkState.Consume("parry_attack")) extra += .1;
            if (Has(tree, "iron_discipline") && (PerkState.On("parry_window") || PerkState.On("evade_window")) && Ready("iron_discipline", 8)) {
                hit.m_staggerMultiplier *= 1.2f;
                PerkState.Grant("stagger_guard", 3, .1f);
            }
            // On the fourth chained cast, relentless adds .1 and 5 stamina, then clears the chain
            // so it starts again.
            if (chain == 4 && Has(tree, "relentless") && ctx.Once("relentless")) {
                extra += .1;
                ctx.Owner.AddStamina(5);
                PerkState.Clear("fist_chain");
            }
        }

        if (tree == "knives") {
            if (unaware && Has(tree, "clean_withdrawal")) PerkState.Grant("travel_speed", 3, .08f);
            if (unaware && Has(tree, "silent_hunter") && ctx.Once("silent_hunter") && Ready("silent_hunter", 20)) TimedDamage.Apply(target, ctx.Owner, hit.GetTotalDamage() * .12f, 6);
            if (first && ctx.Once("knife_chain")) {
                PerkState.Chain("knife_rhythm", 3, 3, 0);
                // Chain is evaluated before Has, so knife_five counts up even without
                // death_by_cuts. Reaching 5 on the same target with the perk and a free cooldown
                // adds .15 and resets the count.
                if (PerkState.Chain("knife_five", 5, 6, TargetKey(target)) == 5 && Has(tree, "death_by_cuts") && Ready("death_by_cuts", 10)) {
                    extra += .15; PerkState.Clear("knife_five");
                }
            }
        }

        if (tree == "polearms") {
            if (!secondary && ctx.Settled && Has(tree, "set_point")) hit.m_staggerMultiplier *= 1.08f;
            // Only primary hits on targets more than 2 units away qualify.
            if (!secondary && Vector3.Distance(ctx.Owner.transform.position, target.transform.position) > 2 && Has(tree, "keep_distance")) extra += .06;
            if (secondary && Has(tree, "wide_clearance")) hit.m_pushForce *= 1.1f;
            // A positive dot product means the target's velocity has a component pointing toward
            // the player, which means it is closing in.
            if (!secondary && Has(tree, "gatekeeper") && Vector3.Dot(target.GetVelocity(), ctx.Owner.transform.position - target.transform.position) > 0 && Ready("gatekeeper", 10)) hit.m_staggerMultiplier *= 1.2f;
        }

        if (tree == "spears") {
            // The spear_point count is read before the next line advances it. For example, a count
            // of 2 gives .04.
            if (!secondary && Has(tree, "point_work")) extra += .02 * PerkState.Count("spear_point");
            if (!secondary && ctx.Once("spear_point")) PerkState.Chain("spear_point", 3, 4, TargetKey(target));
            if (!secondary && PerkState.Count("spear_point") == 3 && Has(tree, "spearwall")) hit.m_staggerMultiplier *= 1.15f;
            if (secondary && unaware && Has(tree, "hunting_cast")) extra += .08;
            if (secondary && ctx.Settled && Has(tree, "true_throw") && Ready("true_throw", 10)) extra += .15;
        }

        if (tree == "swords") {
            if (ctx.Once("sword_flow")) PerkState.Chain("sword_flow", 3, 4, 0);
            // This requires an attack at combo index 2 or higher.
            if (ctx.Combo >= 2 && Has(tree, "finishing_form")) extra += .08;
            if (secondary && staggering && Has(tree, "measured_thrust")) extra += .1;
            if (secondary && PerkState.On("parry_window") && Has(tree, "kings_answer") && Ready("kings_answer", 12)) { extra += .1; hit.m_staggerMultiplier *= 1.2f; }
            if (ctx.Once("sword_combo") && ctx.Combo >= 2 && Has(tree, "perfect_sequence") && PerkState.Count("sword_landed") >= 2 && Ready("perfect_sequence", 8)) ctx.Owner.AddStamina(6);
            // sword_landed advances after the perfect_sequence check, so that check only counts
            // targets from earlier hits.
            if (first) PerkState.Chain("sword_landed", 3, 4, TargetKey(target));
        }

        // Evade bonuses apply once per cast, and untouched is consumed on that first qualifying
        // hit.
        if (PerkState.On("evade_window") && ctx.Once("evade_attack")) {
            if (Has("dodge", "counterstep")) extra += .06;
            if (Has("dodge", "turning_point")) hit.m_staggerMultiplier *= 1.12f;
            if (PerkState.Consume("untouched")) extra += .15;
        }

        // Consume comes before Has, so parry_attack is used up here even when opening_found is not
        // owned.
        if (PerkState.Consume("parry_attack") && Has("blocking", "opening_found")) extra += .08;
        if (PerkState.On("parry_window") && Has("blocking", "perfect_answer") && Ready("perfect_answer", 8)) hit.m_staggerMultiplier *= 1.2f;
        // This requires an unaware target, the player sneaking, and the player standing still for
        // at least 2 s.
        if (unaware && ctx.Owner.IsSneaking() && ProfessionHooks.StationarySeconds >= 2) {
            if (Has("sneak", "patient_watch")) extra += .06;
            if (Has("sneak", "read_the_prey")) hit.m_staggerMultiplier *= 1.1f;
        }
        return extra;
    }

    internal static void Finish(CastContext ctx)
    {
        if (ctx.Owner != Player.m_localPlayer || ctx.Weapon == null) return;
        var tree = P.TreeFor(ctx.Weapon.m_shared.m_skillType);
        int count = ctx.Targets.Count;
        // A melee cast that hits nothing breaks every melee chain. Bows and crossbows are exempt,
        // so a missed shot keeps the chains.
        if (count == 0 && ctx.Weapon.m_shared.m_skillType is not (Skills.SkillType.Bows or Skills.SkillType.Crossbows)) {
            foreach (var key in new[] {"axe_rhythm", "fist_chain", "knife_rhythm", "knife_five", "spear_point", "sword_flow", "sword_landed"}) PerkState.Clear(key);
        }
        if (tree == "clubs" && count >= 2 && Has(tree, "crowd_rhythm") && ctx.Once("crowd_rhythm") && Ready("crowd_rhythm", 6)) ctx.Owner.AddStamina(4);
        if (tree == "clubs" && count >= 3 && Has(tree, "shockmaster") && Ready("shockmaster", 15)) PerkState.Grant("stagger_guard", 5, .1f);
        if (tree == "polearms" && ctx.Secondary && count >= 2 && Has(tree, "circle_of_steel")) PerkState.Grant("stagger_guard", 3, .08f);
        if (tree == "polearms" && ctx.Secondary && count >= 3 && Has(tree, "whirlwind_discipline") && Ready("whirlwind_discipline", 12)) ctx.Owner.AddStamina(8);
    }

    internal static void Killed(Character victim, HitData last)
    {
        if (last == null || last.GetAttacker() != Player.m_localPlayer) return;
        // Unawareness at death is derived the same way as in Hit.
        Killed(P.TreeFor(last.m_skill), victim.GetComponent<BaseAI>() is { } ai && !ai.IsAlerted());
    }

    internal static void Killed(string tree, bool unaware)
    {
        // This overload can be called directly with a tree, so it does its own plugin and Active
        // check.
        if (!P || !P.Active) return;
        if (tree == "axes" && Has(tree, "unbroken_assault") && Ready("unbroken_assault", 6)) PerkState.Grant("axe_kill", 5, .3f);
        if (tree == "fists" && Has(tree, "keep_swinging") && Ready("keep_swinging", 6)) Player.m_localPlayer.AddStamina(6);
        if (Has("sneak", "fade_back") && unaware && Ready("fade_back", 20)) PerkState.Grant("fade_back", 10, .2f);
    }
}

internal static class TimedDamage
{
    /// <summary>
    /// Amount is damage per tick, and Ticks is the number of one-second ticks still to deal.
    /// </summary>
    private sealed class Dot { internal Character Target; internal Player Owner; internal float Amount; internal int Ticks; internal double Next; internal string Element; }
    private static readonly System.Collections.Generic.List<Dot> dots = new();
    internal static void Apply(Character target, Player owner, float total, int seconds, string element = "pierce")
    {
        // Zero or negative totals and durations are ignored, which also keeps total / seconds from
        // dividing by zero.
        if (total <= 0 || seconds <= 0) return;
        // The first tick lands one second after Apply. For example, a total of 6 over 6 seconds
        // deals 1 per tick.
        dots.Add(new Dot { Target = target, Owner = owner, Amount = total / seconds, Ticks = seconds, Next = Plugin.Now + 1, Element = element });
    }
    internal static void Tick()
    {
        // The loop iterates a copy so entries can be removed inside it.
        foreach (var d in dots.ToArray()) {
            // An entry whose last tick has been dealt is removed on the following Tick call.
            if (!d.Target || !d.Owner || d.Target.IsDead() || d.Owner.IsDead() || d.Ticks <= 0) { dots.Remove(d); continue; }
            if (Plugin.Now < d.Next) continue;
            d.Next = Plugin.Now + 1; d.Ticks--;
            var hit = new HitData();
            // Only "fire" changes the damage type; any other element string deals pierce damage.
            if (d.Element == "fire") hit.m_damage.m_fire = d.Amount; else hit.m_damage.m_pierce = d.Amount;
            hit.SetAttacker(d.Owner); hit.m_dodgeable = false; hit.m_blockable = false;
            // The finally block clears the flag even if Damage throws, so later real hits still
            // reach the perks.
            try { CastTracking.ProcessingDot = true; d.Target.Damage(hit); }
            finally { CastTracking.ProcessingDot = false; }
        }
    }
}
