/*
 * Hooks the local player's activity into profession experience and perk bonuses. Sample is fed the
 * player each tick. It tracks how long they have stood still and awards sailing experience for
 * each 64 m map cell reached while steering a moving ship. Harmony patches award experience once
 * per key for newly explored land, foraged wild plants and tamed animals. Each key is stored
 * through P.Data.Discover, so repeats give nothing. Other patches scale the reveal radius, ship
 * handling, carried weight and tool wear from perk effects. The ship patch puts the original
 * values back in a finalizer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingMastery.Core;

namespace VikingMastery;

internal static class ProfessionHooks
{
    /// <summary>
    /// Not read or written in this file.
    /// </summary>
    internal static double DodgeUntil;
    /// <summary>
    /// Seconds since the player last moved more than .1 m in one sample. Recomputed on each Sample
    /// call.
    /// </summary>
    internal static double StationarySeconds;
    private static Vector3 previousPosition;
    private static Player previousPlayer;
    private static double stoppedAt;
    private static Plugin P => Plugin.Instance;

    /// <summary>
    /// The first call for a new player only sets the baseline and returns, so a spawn or player
    /// swap is never counted as movement.
    /// </summary>
    internal static void Sample(Player player)
    {
        if (player != previousPlayer) { previousPlayer = player; previousPosition = player.transform.position; stoppedAt = Plugin.Now; StationarySeconds = 0; return; }
        float moved = Vector3.Distance(previousPosition, player.transform.position);
        if (moved > .1f) stoppedAt = Plugin.Now;
        StationarySeconds = Plugin.Now - stoppedAt;
        var ship = player.GetControlledShip();
        // The movement bounds skip jitter and large jumps such as teleports. For example, moving
        // 12 m in one sample on a ship faster than .4 earns min(12, 10) × .2 = 2 experience.
        if (ship && moved > .5f && moved < 35f && ship.GetSpeed() > .4f)
        {
            // Keys include the world UID, so the same cell in another world counts as new.
            string key = "sail:" + ZNet.instance.GetWorldUID() + ":" + Mathf.FloorToInt(player.transform.position.x / 64) + ":" + Mathf.FloorToInt(player.transform.position.z / 64);
            // Discoveries is capped at Record.DiscoveryLimit; past the cap no new sailing, land or forage
            // keys are recorded or awarded.
            if (P.Data.Discover(key)) P.Award("sailing", Mathf.Min(moved, 10) * .2f);
        }
        previousPosition = player.transform.position;
    }

    private static readonly HashSet<string> Wild = new() { "Raspberry", "Blueberries", "Cloudberry", "Mushroom", "MushroomYellow", "MushroomBlue", "Dandelion", "Thistle" };

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.Explore), typeof(int), typeof(int))]
    private static class Explore
    {
        /// <summary>
        /// The integer division groups 8×8 minimap pixels into one land key. Only explores that
        /// returned true, meaning newly revealed pixels, are considered.
        /// </summary>
        private static void Postfix(int __0, int __1, bool __result)
        {
            if (!__result || !P || !P.Active || !Player.m_localPlayer || !ZNet.instance) return;
            string key = "land:" + ZNet.instance.GetWorldUID() + ":" + (__0 / 8) + ":" + (__1 / 8);
            if (P.Data.Discover(key)) { P.Award("exploration", .5f); ExplorationRuntime.NewTerrain(); }
        }
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.Explore), typeof(Vector3), typeof(float))]
    private static class Reveal
    {
        /// <summary>
        /// Scales the reveal radius argument before Explore uses it. For example, on a ship with a
        /// sailing_reveal of .2 plus far_lookout, the radius is multiplied by 1.3. far_horizon adds
        /// .15 only on foot while ExplorationRuntime.Exploring is set.
        /// </summary>
        private static void Prefix(ref float __1)
        {
            if (!P || !P.Active) return;
            var player = Player.m_localPlayer;
            double extra = player.GetControlledShip()
                ? P.Effect("sailing", "sailing_reveal") + (P.Has("sailing", "far_lookout") ? .1 : 0)
                : P.Effect("exploration", "land_reveal") + (P.Has("exploration", "open_country") && !player.InInterior() ? .1 : 0);
            if (P.Has("exploration", "far_horizon") && ExplorationRuntime.Exploring && !player.GetControlledShip()) extra += .15;
            __1 *= 1f + (float)extra;
        }
    }

    [HarmonyPatch(typeof(Ship), nameof(Ship.CustomFixedUpdate))]
    private static class Rudder
    {
        /// <summary>
        /// The original rudder speed and backward force are saved in __state. The finalizer
        /// restores them after every call, so the bonus applies to this one physics step and never
        /// accumulates. __state stays null when no change was made, and then nothing is restored.
        /// </summary>
        private static void Prefix(Ship __instance, out float[] __state)
        {
            __state = null;
            if (!P || !P.Active || Player.m_localPlayer.GetControlledShip() != __instance) return;
            var t = Traverse.Create(__instance); float rudder = t.Field("m_rudderSpeed").GetValue<float>(), backward = t.Field("m_backwardForce").GetValue<float>();
            __state = new[] { rudder, backward };
            double bonus = P.Effect("sailing", "rudder") + (__instance.GetSpeedSetting() == Ship.Speed.Slow && P.Has("sailing", "harbor_hand") ? .1 : 0);
            t.Field("m_rudderSpeed").SetValue(rudder * (1 + (float)bonus));
            if (P.Has("sailing", "steady_oars")) t.Field("m_backwardForce").SetValue(backward * 1.08f);
        }
        private static Exception Finalizer(Ship __instance, float[] __state, Exception __exception)
        {
            if (__state != null) { var t = Traverse.Create(__instance); t.Field("m_rudderSpeed").SetValue(__state[0]); t.Field("m_backwardForce").SetValue(__state[1]); }
            return __exception;
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetWeight))]
    private static class Weight
    {
        /// <summary>
        /// Applies to items in the local player's inventory. The largest single matching bonus is
        /// used, not the sum, and it is capped at .35. For example, a mead bonus of .4 becomes .35,
        /// and the weight is multiplied by .65.
        /// </summary>
        private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            if (!P || !P.Active || !Player.m_localPlayer.GetInventory().ContainsItem(__instance)) return;
            string prefab = __instance.m_dropPrefab ? __instance.m_dropPrefab.name : "";
            double bonus = 0;
            // MeadBase prefixes are excluded, so only finished meads get the alchemy bonus.
            if (prefab.StartsWith("Mead", StringComparison.Ordinal) && !prefab.StartsWith("MeadBase", StringComparison.Ordinal)) bonus = P.Effect("alchemy", "mead_weight");
            if (Wild.Contains(prefab)) bonus = Math.Max(bonus, P.Effect("foraging", "forage_weight") + (P.Has("foraging", "full_basket") ? .1 : 0));
            if (__instance.m_shared.m_food > 0 && P.Has("cooking", "packed_provisions")) bonus = Math.Max(bonus, .1);
            if (prefab.IndexOf("Seed", StringComparison.Ordinal) >= 0 && P.Has("farming", "seed_satchel")) bonus = Math.Max(bonus, .15);
            if (prefab.StartsWith("Fish", StringComparison.Ordinal) || prefab == "FishRaw") { if (P.Has("fishing", "fish_basket")) bonus = Math.Max(bonus, .15); }
            if (prefab.StartsWith("FishingBait", StringComparison.Ordinal) && P.Has("fishing", "tackle_bag")) bonus = Math.Max(bonus, .25);
            if (prefab == "Stone" && P.Has("pickaxes", "miners_pack")) bonus = Math.Max(bonus, .1);
            if ((prefab.EndsWith("Ore", StringComparison.Ordinal) || prefab.EndsWith("Scrap", StringComparison.Ordinal)) && P.Has("pickaxes", "ore_harness")) bonus = Math.Max(bonus, .08);
            if (new[] { "Wood", "FineWood", "RoundLog", "ElderBark", "YggdrasilWood", "Blackwood" }.Contains(prefab) && P.Has("wood_cutting", "timber_harness")) bonus = Math.Max(bonus, .1);
            if (new[] { "Carrot", "Turnip", "Onion", "Barley", "Flax" }.Contains(prefab) && P.Has("farming", "produce_basket")) bonus = Math.Max(bonus, .1);
            if (new[] { "Carrot", "Turnip", "Raspberry", "Blueberries", "Cloudberry", "Barley", "Flax", "Dandelion" }.Contains(prefab)) bonus = Math.Max(bonus, P.Effect("animal_husbandry", "feed_weight"));
            __result *= (float)(1 - Math.Min(.35, bonus));
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DrainEquipedItemDurability))]
    private static class Wear
    {
        private static void Prefix(Humanoid __instance, ItemDrop.ItemData item, ref float dt)
        {
            // Skipped while EquipmentWear.AttackDepth is above 0. The drain time is reduced by at
            // most 35%.
            if (!P || !P.Active || __instance != Player.m_localPlayer || item == null || EquipmentWear.AttackDepth > 0) return;
            double reduce = EquipmentWear.Reduction(item);
            dt *= (float)(1 - Math.Min(.35, reduce));
        }
    }

    [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
    private static class Forage
    {
        /// <summary>
        /// Records whether the plant was pickable before Interact, so only a real pick in this call
        /// is credited.
        /// </summary>
        private static void Prefix(Pickable __instance, out bool __state) => __state = __instance.CanBePicked();
        private static void Postfix(Pickable __instance, Humanoid __0, bool __state, bool __result)
        {
            if (!P || !P.Active || __0 != Player.m_localPlayer || !__state || !__result || !__instance.GetPicked() || !__instance.m_itemPrefab || !Wild.Contains(__instance.m_itemPrefab.name)) return;
            var view = __instance.GetComponent<ZNetView>(); if (!view || !view.IsValid()) return;
            // The key includes the picked timestamp, so each regrowth of the same plant can be
            // credited once.
            string key = "pick:" + view.GetZDO().m_uid + ":" + Traverse.Create(__instance).Field("m_pickedTime").GetValue<long>();
            if (P.Data.Discover(key)) P.Award("foraging", .5f);
        }
    }

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.Tame))]
    private static class Taming
    {
        private static void Prefix(Tameable __instance, out bool __state) => __state = __instance.IsTamed();
        private static void Postfix(Tameable __instance, bool __state)
        {
            // Credits only animals that became tamed during this call, within 15 m of the local
            // player. The "tame:" key limits the award to once per ZDO.
            if (!P || !P.Active || __state || !__instance.IsTamed() || __instance.GetComponent<FamiliarLife>() || Vector3.Distance(__instance.transform.position, Player.m_localPlayer.transform.position) > 15) return;
            var view = __instance.GetComponent<ZNetView>(); if (view && view.IsValid() && P.Data.Discover("tame:" + view.GetZDO().m_uid)) P.Award("animal_husbandry", 3);
        }
    }

    [HarmonyPatch(typeof(Tameable), "GetHoverText")]
    private static class Hunger
    {
        /// <summary>
        /// Patches the same method as BreedingInfo, so both lines can be appended to the hover
        /// text.
        /// </summary>
        private static void Postfix(Tameable __instance, ref string __result)
        {
            if (P && P.Active && P.Has("animal_husbandry", "hunger_signs") && __instance.IsTamed()) __result += "\n" + (__instance.IsHungry() ? "Hungry" : "Fed");
        }
    }
}
