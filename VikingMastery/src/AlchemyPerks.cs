/*
 * Adds bonus recovery and longer durations to meads drunk by the local player. The Consume patch
 * holds the item being consumed during Player.ConsumeItem. The SE_Stats.Setup prefix reads that
 * item to decide whether the effect being set up comes from a mead. Restorative meads queue
 * Recovery entries, and other meads have their ttl scaled. Tick pays out queued recoveries one
 * step per second, and Clear empties the queue.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace VikingMastery;

internal static class AlchemyPerks
{
    /// <summary>
    /// The item is set only while ConsumeItem runs. The Finalizer restores the previous value even
    /// on an exception, so nested or failed calls leave it consistent.
    /// </summary>
    [ThreadStatic] private static ItemDrop.ItemData consumed;
    private static Plugin P => Plugin.Instance;
    private static readonly List<Recovery> recoveries = new();

    private sealed class Recovery
    {
        internal float Health, Stamina, BaseHealing;
        internal int Ticks;
        internal double Next, MasteryAt;
        internal bool Mastery;
    }

    internal static void Clear() => recoveries.Clear();

    internal static void Tick()
    {
        foreach (var r in recoveries.ToArray()) {
            var player = Player.m_localPlayer;
            if (!player || player.IsDead()) { recoveries.Remove(r); continue; }
            // When the mead's health-over-time duration ends and the player is below half health,
            // a follow-up entry heals 8% of the base healing over 8 ticks. For example, 50 base
            // healing gives 4 in total, .5 per tick.
            if (r.Mastery && Plugin.Now >= r.MasteryAt) {
                r.Mastery = false;
                if (player.GetHealthPercentage() < .5f) recoveries.Add(new Recovery { Health = r.BaseHealing * .08f, Ticks = 8, Next = Plugin.Now + 1 });
            }
            if (r.Ticks > 0 && Plugin.Now >= r.Next) {
                r.Next = Plugin.Now + 1;
                // Dividing what remains by the ticks left spreads the amount evenly. For example,
                // 3 over 6 ticks gives .5 each.
                float h = r.Health / r.Ticks, s = r.Stamina / r.Ticks;
                r.Health -= h; r.Stamina -= s; r.Ticks--;
                if (h > 0) player.Heal(h, true);
                if (s > 0) player.AddStamina(s);
            }
            // Entries still waiting for their mastery check stay in the list after their ticks run
            // out.
            if (r.Ticks <= 0 && !r.Mastery) recoveries.Remove(r);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
    private static class Consume
    {
        private static void Prefix(ItemDrop.ItemData item, out ItemDrop.ItemData __state) { __state = consumed; consumed = item; }
        private static Exception Finalizer(ItemDrop.ItemData __state, Exception __exception) { consumed = __state; return __exception; }
    }

    [HarmonyPatch(typeof(SE_Stats), "Setup")]
    private static class Effect
    {
        private static void Prefix(SE_Stats __instance, Character character)
        {
            if (!P || !P.Active || character != Player.m_localPlayer || consumed?.m_dropPrefab == null) return;
            string name = consumed.m_dropPrefab.name;
            // Only item prefabs named with Mead count, excluding those starting with MeadBase.
            if (!name.StartsWith("Mead", StringComparison.Ordinal) || name.StartsWith("MeadBase", StringComparison.Ordinal)) return;

            bool restorative = __instance.m_healthUpFront > 0 || __instance.m_healthOverTime > 0 || __instance.m_staminaUpFront > 0 ||
                             __instance.m_staminaOverTime > 0 || __instance.m_eitrUpFront > 0 || __instance.m_eitrOverTime > 0;
            if (restorative) {
                float health = Mathf.Max(0,__instance.m_healthUpFront) + Mathf.Max(0,__instance.m_healthOverTime);
                float stamina = Mathf.Max(0,__instance.m_staminaUpFront) + Mathf.Max(0,__instance.m_staminaOverTime);
                if (health > 0) {
                    // The bonus is 5% with gentle_finish, or 10% if measured_dose is also owned
                    // and health is below 35%. For example, 75 healing at 10% queues 7.5 over 6
                    // ticks. Without gentle_finish the entry is still queued, so the mastery
                    // follow-up can run.
                    float bonus = P.Has("alchemy","gentle_finish") ? (P.Has("alchemy","measured_dose") && character.GetHealthPercentage() < .35f ? .1f : .05f) : 0;
                    recoveries.Add(new Recovery { Health = health * bonus, Ticks = 6, Next = Plugin.Now + 1, BaseHealing = health, Mastery = P.Has("alchemy","measured_remedy"), MasteryAt = Plugin.Now + Mathf.Max(0,__instance.m_healthOverTimeDuration) });
                    // The grant lasts at least 1 second.
                    if (P.Has("alchemy","steady_recovery")) PerkState.Grant("medicine_stagger", Mathf.Max(1,__instance.m_healthOverTimeDuration), .08f);
                }
                if (stamina > 0 && P.Has("alchemy","restorative_practice")) recoveries.Add(new Recovery { Stamina = stamina * .05f, Ticks = 4, Next = Plugin.Now + 1 });
                return;
            }
            // A mead whose name contains Resist, checked case-insensitively, counts as a draught.
            bool draught = name.IndexOf("Resist", StringComparison.OrdinalIgnoreCase) >= 0;
            float multiplier = 1;
            // long_preparation takes precedence over the other two perks.
            if (P.Has("alchemy","long_preparation")) multiplier = draught ? 1.12f : 1.15f;
            else if (draught && P.Has("alchemy","lasting_preparation")) multiplier = 1.05f;
            else if (!draught && P.Has("alchemy","travel_draughts")) multiplier = 1.08f;
            // A ttl of zero or less is left unscaled.
            if (__instance.m_ttl > 0) __instance.m_ttl *= multiplier;
        }
    }
}
