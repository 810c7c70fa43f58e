/*
 * Handles blood magic perks for the local player. The UseHealth patch compares health before and
 * after the call and records any health spent as a blood debt that lasts 10 s. The shield patches
 * run only when the network is not connected: they queue heals when a shield is applied or broken
 * and raise a shield's absorb. Tick runs once per second and spreads each queued heal across its
 * ticks, using each share first to repay any live blood debt.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace VikingMastery;

internal static class BloodbinderRuntime
{
    private static Plugin P => Plugin.Instance;
    private static double nextTick;
    private static readonly List<Recovery> recoveries = new();

    private sealed class Recovery { internal float Remaining; internal int Ticks; }

    internal static void Clear() => recoveries.Clear();

    internal static void Tick(Player player)
    {
        // nextTick is shared static state, which throttles all recoveries to one step per second.
        if (Plugin.Now < nextTick) return;
        nextTick = Plugin.Now + 1;
        if (player.IsDead()) { recoveries.Clear(); return; }
        foreach (var r in recoveries.ToArray()) {
            // The remaining amount is split evenly over the ticks left. For example, 6 over 6
            // ticks heals 1 per tick.
            float amount = r.Remaining / r.Ticks; r.Remaining -= amount; r.Ticks--;
            if (Plugin.Now < P.Data.BloodDebtUntil && P.Data.BloodDebt > 0) {
                // Debt is repaid before healing. For example, a share of 1 against a debt of .4
                // repays .4 and heals .6.
                float repaid = Mathf.Min(amount, (float)P.Data.BloodDebt); amount -= repaid; P.Data.BloodDebt -= repaid;
            }
            if (amount > 0) player.Heal(amount, true);
            if (r.Ticks <= 0) recoveries.Remove(r);
        }
    }

    private static void HealOverTime(float amount, int seconds) => recoveries.Add(new Recovery { Remaining = amount, Ticks = seconds });

    [HarmonyPatch(typeof(Character), nameof(Character.UseHealth))]
    private static class Sacrifice
    {
        private static void Prefix(Character __instance, out float __state) => __state = __instance.GetHealth();
        private static void Postfix(Character __instance, float __state)
        {
            if (!P || !P.Active || __instance != Player.m_localPlayer || !(Player.m_localPlayer.GetCurrentWeapon()?.m_shared.m_skillType is Skills.SkillType.BloodMagic)) return;
            float lost = Mathf.Max(0, __state - __instance.GetHealth());
            if (lost <= 0) return;
            // Expired debt restarts from zero, while live debt accumulates. Each spend pushes the
            // expiry to 10 s from now.
            P.Data.BloodDebt = (Plugin.Now < P.Data.BloodDebtUntil ? P.Data.BloodDebt : 0) + lost;
            P.Data.BloodDebtUntil = Plugin.Now + 10;
            // When connected, the spend is also reported through Support.
            if (P.Network.Connected) P.Network.Support(new Core.Envelope { Op = "support", Choice = "blood_spend", Eitr = lost });
        }
    }

    [HarmonyPatch(typeof(SE_Shield), nameof(SE_Shield.Setup))]
    private static class Applied
    {
        private static void Postfix(SE_Shield __instance, Character character)
        {
            if (!P || !P.Active || P.Network.Connected || character != Player.m_localPlayer || character.IsDead() || !(Player.m_localPlayer.GetCurrentWeapon()?.m_shared.m_skillType is Skills.SkillType.BloodMagic)) return;
            // This 20 s cooldown is keyed to the player's ID.
            if (P.Has("blood_magic","mending_thread") && P.Data.Trigger("mending_thread:" + Player.m_localPlayer.GetPlayerID(), Plugin.Now, 20)) {
                // The heal is 6% of max health over 6 ticks.
                HealOverTime(character.GetMaxHealth() * .06f, 6); if (P.Has("blood_magic","woven_recovery")) PerkState.Grant("blood_food_regen",12,.1f);
            }
        }
    }

    [HarmonyPatch(typeof(SE_Shield), nameof(SE_Shield.SetLevel))]
    private static class Strength
    {
        private static void Postfix(SE_Shield __instance)
        {
            if (!P || !P.Active || P.Network.Connected || !P.Has("blood_magic","sanguine_shelter") || Traverse.Create(__instance).Field("m_character").GetValue<Character>() != Player.m_localPlayer || !(Player.m_localPlayer.GetCurrentWeapon()?.m_shared.m_skillType is Skills.SkillType.BloodMagic)) return;
            // The shield's total absorb is raised by 8%.
            var traverse = Traverse.Create(__instance).Field("m_totalAbsorbDamage"); traverse.SetValue(traverse.GetValue<float>() * 1.08f);
        }
    }

    [HarmonyPatch(typeof(SE_Shield), nameof(SE_Shield.OnDamaged))]
    private static class Broken
    {
        private static void Prefix(SE_Shield __instance, out bool __state)
        {
            // __state is true when the shield was not yet depleted before this damage, so the
            // Postfix acts only on the hit that depletes it.
            var traverse = Traverse.Create(__instance); __state = traverse.Field("m_damage").GetValue<float>() < traverse.Field("m_totalAbsorbDamage").GetValue<float>();
        }

        private static void Postfix(SE_Shield __instance, Character attacker, bool __state)
        {
            if (!__state || !P || !P.Active || P.Network.Connected || !attacker || !BaseAI.IsEnemy(attacker,Player.m_localPlayer)) return;
            var traverse = Traverse.Create(__instance);
            if (traverse.Field("m_character").GetValue<Character>() != Player.m_localPlayer || traverse.Field("m_damage").GetValue<float>() < traverse.Field("m_totalAbsorbDamage").GetValue<float>()) return;
            var player = Player.m_localPlayer;
            if (P.Has("blood_magic","crimson_covenant") && player.GetHealthPercentage() < .4f && P.Data.Trigger("crimson_covenant:" + player.GetPlayerID(), Plugin.Now, 45)) {
                // The mending_thread check, with the time shifted back 14 s, picks 10% over 6%.
                // For example, 200 max health queues 20 or 12 over 5 ticks.
                float amount = P.Data.Ready("mending_thread:" + player.GetPlayerID(), Plugin.Now - 14) ? .1f : .06f;
                HealOverTime(player.GetMaxHealth() * amount, 5);
                PerkState.Grant("blood_guard", 3, .1f);
            }
        }
    }
}
