/*
 * Implements a blood-magic barrier support flow that is split between the client and the server.
 * On the client, Harmony postfixes notice two events and send support envelopes: a local
 * blood-magic staff AoE hitting a player, and an enemy hit that breaks the local player's shield.
 * On the server, Handle checks those reports against the sender's profile, records a ward per
 * target, queues heal-over-time recoveries and notifies players of buffs. Tick runs at most once
 * per second on the server and spreads each recovery over its remaining ticks, capped by a rolling
 * per-recipient budget. Shield boosts on the client go through a weak table that remembers each
 * shield's unboosted absorb value.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using VikingMastery.Core;

namespace VikingMastery;

internal static class BloodbinderNetwork
{
    /// <summary>
    /// Keyed by target player id in wards; Until is the Plugin.Now time up to which a barrier_break
    /// report from that target still counts.
    /// </summary>
    private sealed class Ward
    {
        internal long Caster;
        internal double Until;
    }

    /// <summary>
    /// Remaining is divided by Ticks each second, so 18 health over 6 ticks yields 3, then 15/5 =
    /// 3, and so on, before the budget cap applies.
    /// </summary>
    private sealed class Recovery
    {
        internal long Caster;
        internal long Recipient;
        internal float Remaining;
        internal int Ticks;
    }

    private static readonly Dictionary<long, Ward> wards = new Dictionary<long, Ward>();
    private static readonly List<Recovery> recoveries = new List<Recovery>();
    /// <summary>
    /// Per-recipient log of heals that Tick delivered, used to cap healing at 12% of max health
    /// within any 6-second window.
    /// </summary>
    private static readonly Dictionary<long, Queue<(double Time, float Amount)>> budget = new Dictionary<long, Queue<(double Time, float Amount)>>();
    private sealed class Boost { internal bool Applied; internal float Baseline; }
    /// <summary>
    /// The weak table lets entries disappear with their shield; Baseline holds the unboosted absorb
    /// total and Applied stops the multiplier from being applied twice.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<SE_Shield, Boost> boosted = new System.Runtime.CompilerServices.ConditionalWeakTable<SE_Shield, Boost>();

    /// <summary>
    /// The server takes the caster from the sender's profile, so only the target id goes into the
    /// envelope; nothing is sent while disconnected.
    /// </summary>
    internal static void Applied(long caster, long target)
    {
        var service = Plugin.Instance.Network;
        if (service.Connected) service.Support(new Envelope { Op = "support", Choice = "barrier_apply", Target = target });
    }

    internal static void Handle(AuthorityProfile actor, Envelope message)
    {
        var service = Plugin.Instance.Network;
        // Every choice requires the sender to have a live Player; a missing or dead sender is
        // ignored.
        var player = Player.GetAllPlayers().FirstOrDefault(p => p && p.GetPlayerID() == actor.Player);
        if (!player || player.IsDead()) return;
        if (message.Choice == "blood_spend")
        {
            // The spend must be finite, positive, no larger than the sender's max health, and made
            // while a blood-magic weapon is held.
            if (!WireLimits.Finite(message.Eitr) || message.Eitr <= 0 || message.Eitr > player.GetMaxHealth() || player.GetCurrentWeapon()?.m_shared.m_skillType != Skills.SkillType.BloodMagic) return;
            // Debt accumulates only while the previous window is still open, otherwise it restarts
            // from zero; each spend reopens a 10-second window, e.g. debt 5 plus spend 3 gives 8
            // until Now+10.
            actor.State.BloodDebt = (Plugin.Now < actor.State.BloodDebtUntil ? actor.State.BloodDebt : 0) + message.Eitr;
            actor.State.BloodDebtUntil = Plugin.Now + 10;
        }
        else if (message.Choice == "barrier_apply")
        {
            var target = Player.GetAllPlayers().FirstOrDefault(p => p && p.GetPlayerID() == message.Target);
            // The report needs a live, non-PvP target within 12 m and a blood-magic weapon, and
            // the per-target ward_report trigger with a 0.5 interval must pass.
            if (!target || target.IsDead() || target.IsPVPEnabled() || Vector3.Distance(player.transform.position, target.transform.position) > 12 || player.GetCurrentWeapon()?.m_shared.m_skillType != Skills.SkillType.BloodMagic || !actor.State.Trigger("ward_report:" + message.Target, Plugin.Now, 0.5)) return;
            // Replaces any earlier ward on this target, whoever cast it; the ward lasts 300
            // seconds.
            wards[message.Target] = new Ward { Caster = actor.Player, Until = Plugin.Now + 300 };
            // The 0.08 sent as Eitr is the same ceiling ApplyBoost clamps to.
            var shieldBoost = actor.State.Rank("blood_magic", "sanguine_shelter") > 0 ? 0.08f : 0;
            service.NotifyPlayer(message.Target, new Envelope { Op = "buff", Choice = "blood_shield", Eitr = shieldBoost, Duration = 3 });
            // The ward and shield notice are already sent at this point; the recovery part needs
            // the target's profile.
            var recipient = service.Authority(message.Target);
            if (recipient == null) return;
            if (actor.State.Rank("blood_magic", "mending_thread") > 0 && recipient.State.Trigger("mending_thread", Plugin.Now, 20))
            {
                // Only removes this recipient's recoveries that have not ticked yet (Ticks still
                // 6), so a fresh thread replaces an unstarted one but leaves partly spent ones and
                // the 5-tick covenant alone.
                recoveries.RemoveAll(r => r.Recipient == message.Target && r.Ticks == 6);
                // For example, a target with 300 max health gets 18 health over 6 ticks.
                recoveries.Add(new Recovery { Caster = actor.Player, Recipient = message.Target, Remaining = target.GetMaxHealth() * .06f, Ticks = 6 });
                if (actor.State.Rank("blood_magic", "woven_recovery") > 0) service.NotifyPlayer(message.Target, new Envelope { Op = "buff", Choice = "blood_food_regen", Eitr = .1f, Duration = 12 });
            }
            // Both profiles had Trigger called on them above, so both are stored.
            service.Store(recipient); service.Store(actor);
        }
        else if (message.Choice == "barrier_break" && wards.TryGetValue(actor.Player, out var ward) && ward.Until > Plugin.Now)
        {
            // The ward is consumed by the first valid break report; expired wards stay in the
            // dictionary but fail the Until check.
            wards.Remove(actor.Player);
            var caster = service.Authority(ward.Caster); if (caster == null) return;
            // The shared_burden buff goes only to a caster who warded someone else, at most once
            // per 10 seconds.
            if (ward.Caster != actor.Player && caster.State.Rank("blood_magic", "shared_burden") > 0 && caster.State.Trigger("shared_burden", Plugin.Now, 10))
                service.NotifyPlayer(ward.Caster, new Envelope { Op = "buff", Choice = "shared_burden", Eitr = .15f, Duration = 8 });
            // Needs the protected player below 40% health and the caster's rank; the 45-second
            // trigger is kept on the protected player, and the recovery is 10% of max health over
            // 5 ticks.
            if (player.GetHealthPercentage() < .4f && caster.State.Rank("blood_magic", "crimson_covenant") > 0 && actor.State.Trigger("crimson_covenant", Plugin.Now, 45))
            {
                recoveries.Add(new Recovery { Caster = ward.Caster, Recipient = actor.Player, Remaining = player.GetMaxHealth() * .1f, Ticks = 5 });
                service.NotifyPlayer(actor.Player, new Envelope { Op = "buff", Choice = "blood_guard", Eitr = .1f, Duration = 3 });
            }
            service.Store(caster); service.Store(actor);
        }
    }

    private static double nextTick;
    internal static void Tick()
    {
        // Server only, and at most once per second; nextTick is set from the current time, so
        // missed seconds are not caught up.
        if (!ZNet.instance || !ZNet.instance.IsServer() || Plugin.Now < nextTick) return;
        nextTick = Plugin.Now + 1;
        // Iterates a copy because finished recoveries are removed inside the loop.
        foreach (var recovery in recoveries.ToArray())
        {
            var player = Player.GetAllPlayers().FirstOrDefault(p => p && p.GetPlayerID() == recovery.Recipient);
            if (!player || player.IsDead() || recovery.Ticks <= 0) { recoveries.Remove(recovery); continue; }
            // The tick is consumed before the budget cap, so any capped part of the amount is lost
            // rather than carried forward.
            var amount = recovery.Remaining / recovery.Ticks; recovery.Remaining -= amount; recovery.Ticks--;
            if (!budget.TryGetValue(recovery.Recipient, out var log)) budget[recovery.Recipient] = log = new Queue<(double, float)>();
            while (log.Count > 0 && Plugin.Now - log.Peek().Time >= 6) log.Dequeue();
            // Log entries 6 seconds old or more are dropped, then the heal is limited to 12% of
            // max health minus what remains; with 300 max health and 30 already healed, at most 6
            // more.
            amount = Mathf.Min(amount, Mathf.Max(0, player.GetMaxHealth() * .12f - log.Sum(p => p.Amount)));
            var caster = Plugin.Instance.Network.Authority(recovery.Caster);
            // A self-cast recovery inside an open debt window first pays down the debt, e.g.
            // amount 3 against debt 5 leaves debt 2 and heals nothing.
            if (recovery.Caster == recovery.Recipient && caster != null && Plugin.Now < caster.State.BloodDebtUntil && caster.State.BloodDebt > 0)
            {
                var paid = Mathf.Min(amount, (float)caster.State.BloodDebt); caster.State.BloodDebt -= paid; amount -= paid;
            }
            // A zero amount is neither logged nor sent.
            if (amount <= 0) continue;
            log.Enqueue((Plugin.Now, amount));
            var view = player.GetComponent<ZNetView>(); if (view && view.IsValid()) view.InvokeRPC("Heal", amount, true);
        }
    }

    /// <summary>
    /// Runs on the client and boosts every shield status effect currently on the local player.
    /// </summary>
    internal static void BoostCurrent(float amount)
    {
        var player = Player.m_localPlayer; if (!player) return;
        foreach (var shield in player.GetSEMan().GetStatusEffects().OfType<SE_Shield>()) ApplyBoost(shield, amount);
    }

    private static void ApplyBoost(SE_Shield shield, float amount)
    {
        // ApplyBoost runs at most once per shield until SetLevel resets the entry. The baseline is
        // captured only if still unknown, so the multiplier always applies to the unboosted value,
        // e.g. baseline 100 with 0.08 gives 108.
        var boost = boosted.GetOrCreateValue(shield); if (boost.Applied) return;
        boost.Applied = true;
        var field = Traverse.Create(shield).Field("m_totalAbsorbDamage");
        if (boost.Baseline <= 0) boost.Baseline = field.GetValue<float>();
        field.SetValue(boost.Baseline * (1 + Mathf.Clamp(amount, 0, .08f)));
    }

    /// <summary>
    /// Reports only hits that returned true, made by the local player's blood-magic AoE on a Player
    /// while holding the item whose drop prefab is named StaffShield.
    /// </summary>
    [HarmonyPatch(typeof(Aoe), "OnHit")]
    private static class BarrierHit
    {
        private static void Postfix(Aoe __instance, Collider collider, bool __result)
        {
            var plugin = Plugin.Instance; if (!plugin || !plugin.Active || !plugin.Network.Connected || !__result) return;
            var owner = Traverse.Create(__instance).Field("m_owner").GetValue<Character>(); var target = collider ? collider.GetComponentInParent<Player>() : null;
            if (owner != Player.m_localPlayer || !target || __instance.m_skill != Skills.SkillType.BloodMagic) return;
            var weapon = owner.GetComponent<Humanoid>()?.GetCurrentWeapon(); if (!weapon?.m_dropPrefab || weapon.m_dropPrefab.name != "StaffShield") return;
            Applied(Player.m_localPlayer.GetPlayerID(), target.GetPlayerID());
        }
    }

    /// <summary>
    /// SetLevel starts a new shield level: the entry is reset and the baseline recaptured before
    /// the perk boost is applied again.
    /// </summary>
    [HarmonyPatch(typeof(SE_Shield), "SetLevel")]
    private static class NewShield
    {
        private static void Postfix(SE_Shield __instance)
        {
            var state = boosted.GetOrCreateValue(__instance); state.Applied = false; state.Baseline = Traverse.Create(__instance).Field("m_totalAbsorbDamage").GetValue<float>();
            if (!Plugin.Instance || !Plugin.Instance.Active || !Plugin.Instance.Network.Connected || Traverse.Create(__instance).Field("m_character").GetValue<Character>() != Player.m_localPlayer || !PerkState.On("blood_shield")) return;
            ApplyBoost(__instance, PerkState.Amount("blood_shield"));
        }
    }

    /// <summary>
    /// The prefix records whether the shield still had capacity before this hit, so the postfix
    /// reports barrier_break only for the hit that crosses the absorb total, and only if the
    /// attacker is an enemy of the local player.
    /// </summary>
    [HarmonyPatch(typeof(SE_Shield), "OnDamaged")]
    private static class Broken
    {
        private static void Prefix(SE_Shield __instance, out bool __state)
        {
            var shield = Traverse.Create(__instance); __state = shield.Field("m_damage").GetValue<float>() < shield.Field("m_totalAbsorbDamage").GetValue<float>();
        }
        private static void Postfix(SE_Shield __instance, Character attacker, bool __state)
        {
            var plugin = Plugin.Instance; if (!__state || !plugin || !plugin.Active || !plugin.Network.Connected || !attacker || !BaseAI.IsEnemy(attacker, Player.m_localPlayer)) return;
            var shield = Traverse.Create(__instance);
            if (shield.Field("m_character").GetValue<Character>() == Player.m_localPlayer && shield.Field("m_damage").GetValue<float>() >= shield.Field("m_totalAbsorbDamage").GetValue<float>()) plugin.Network.Support(new Envelope { Op = "support", Choice = "barrier_break" });
        }
    }
}
