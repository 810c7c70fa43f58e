/*
 * Handles local-player foraging highlights and reach-related perks. Every half second, Tick
 * restores the renderers it lit last time and clears that list. It then gives a faint emission
 * glow to up to 20 nearby, unpicked, known and visible common plants, saving each renderer's
 * original property block so the next tick can undo it. The remaining patches temporarily raise
 * the interaction distance, scythe range or harvest buffs for one call. Their finalizers put the
 * original field value back even when the call throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingMastery.Core;

namespace VikingMastery;

internal static class ProfessionUtilities
{
    private static double nextGlint;
    /// <summary>
    /// Maps each lit renderer to its property block from before the glow. Entries live for one tick
    /// only.
    /// </summary>
    private static readonly Dictionary<Renderer, MaterialPropertyBlock> glints = new();
    private static Plugin P => Plugin.Instance;

    internal static void Tick()
    {
        if (Plugin.Now < nextGlint) return; nextGlint = Plugin.Now + .5;
        // The restore must run before Clear and before any early return. Otherwise plants would
        // keep glowing after moving away, running or losing the perk. Destroyed renderers are
        // skipped.
        foreach (var pair in glints) if (pair.Key) pair.Key.SetPropertyBlock(pair.Value);
        glints.Clear(); var p = Player.m_localPlayer;
        if (!P || !P.Active || !p || p.IsRunning() || !P.Has("foraging", "familiar_leaves")) return;
        // With woodland_eye the search radius grows from 4 m to 7 m.
        float range = P.Has("foraging", "woodland_eye") ? 7 : 4;
        foreach (var pick in UnityEngine.Object.FindObjectsOfType<Pickable>().Where(pick => pick && pick.m_itemPrefab && !pick.GetPicked() && ForagingPerks.Common.Contains(pick.m_itemPrefab.name) && Vector3.Distance(pick.transform.position, p.transform.position) <= range).Take(20))
        {
            var drop = pick.m_itemPrefab.GetComponent<ItemDrop>();
            if (!drop || !p.IsMaterialKnown(drop.m_itemData.m_shared.m_name) || !DruidRuntime.Visible(p.GetEyePoint(), pick.transform.position + Vector3.up * .3f)) continue;
            foreach (var renderer in pick.GetComponentsInChildren<Renderer>())
            {
                if (!renderer.sharedMaterials.Any(m => m && m.HasProperty("_EmissionColor"))) continue;
                // The block is copied before the glow is set, so the restore brings back any
                // properties already on the renderer.
                var original = new MaterialPropertyBlock(); renderer.GetPropertyBlock(original); glints[renderer] = original;
                var glow = new MaterialPropertyBlock(); renderer.GetPropertyBlock(glow); glow.SetColor("_EmissionColor", new Color(.12f, .075f, .02f)); renderer.SetPropertyBlock(glow);
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UpdateHover))]
    private static class Reach
    {
        /// <summary>
        /// The base interaction distance is saved first and restored in the finalizer, so bonuses
        /// last for this hover pass only.
        /// </summary>
        private static void Prefix(Player __instance, out float __state)
        {
            var field = Traverse.Create(__instance).Field("m_maxInteractDistance");
            __state = field.GetValue<float>();
            if (!P || !P.Active || __instance != Player.m_localPlayer) return;
            float bonus = 0;
            var weapon = __instance.GetCurrentWeapon();
            if (weapon?.m_shared.m_name == "$item_hammer" && P.Has("crafting", "measured_reach")) bonus = .5f;
            if (weapon?.m_shared.m_name == "$item_cultivator" && P.Has("farming", "long_rows")) bonus = .5f;
            // Casts 3 m past the base distance so targets just out of normal reach can still be
            // recognised and given their bonus. The largest applicable bonus wins.
            if (Physics.Raycast(__instance.GetEyePoint(), __instance.GetLookDir(), out RaycastHit hit, __state + 3, LayerMask.GetMask("item", "piece", "Default", "character", "character_net", "static_solid")))
            {
                if (hit.collider.GetComponentInParent<Pickable>()) bonus = Mathf.Max(bonus, (float)P.Effect("foraging", "forage_reach"));
                if (hit.collider.GetComponentInParent<Tameable>()) bonus = Mathf.Max(bonus, (float)P.Effect("animal_husbandry", "animal_inspect"));
                if (hit.collider.GetComponentInParent<RuneStone>() || hit.collider.GetComponentInParent<Vegvisir>()) bonus = Mathf.Max(bonus, (float)P.Effect("exploration", "inspect_reach"));
            }
            field.SetValue(__state + bonus);
        }
        private static Exception Finalizer(Player __instance, float __state, Exception __exception) { Traverse.Create(__instance).Field("m_maxInteractDistance").SetValue(__state); return __exception; }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Interact))]
    private static class ReachAction
    {
        private static void Prefix(Player __instance, GameObject go, out float __state)
        { var field = Traverse.Create(__instance).Field("m_maxInteractDistance"); __state = field.GetValue<float>(); if (!P || !P.Active || __instance != Player.m_localPlayer || !go) return; if (go.GetComponentInParent<Pickable>()) field.SetValue(__state + (float)P.Effect("foraging", "forage_reach")); if (go.GetComponentInParent<RuneStone>() || go.GetComponentInParent<Vegvisir>()) field.SetValue(__state + (float)P.Effect("exploration", "inspect_reach")); }
        private static Exception Finalizer(Player __instance, float __state, Exception __exception) { Traverse.Create(__instance).Field("m_maxInteractDistance").SetValue(__state); return __exception; }
    }

    [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
    private static class Harvest
    {
        private static void Prefix(Pickable __instance, out bool __state) => __state = __instance.CanBePicked();
        private static void Postfix(Pickable __instance, Humanoid __0, bool __result, bool __state)
        {
            // Only successful picks that raise the Farming skill, made by the local player, count.
            if (!P || !P.Active || !__state || !__result || __0 != Player.m_localPlayer || __instance.m_pickRaiseSkill != Skills.SkillType.Farming) return;
            if (P.Has("farming", "harvest_pace")) PerkState.Grant("travel_speed", 3, .05f);
            // When PerkState.Chain for crop_harvest returns 10 or more, longer and larger
            // scythe-cost and travel-speed grants are added.
            if (P.Has("farming", "harvest_home") && PerkState.Chain("crop_harvest", 10, 30) >= 10) { PerkState.Grant("scythe_cost", 20, .15f); PerkState.Grant("travel_speed", 20, .1f); }
        }
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
    private static class Scythe
    {
        private static void Prefix(Attack __instance, out float __state)
        {
            var field = Traverse.Create(__instance).Field("m_attackRange"); __state = field.GetValue<float>();
            if (!P || !P.Active || Traverse.Create(__instance).Field("m_character").GetValue<Humanoid>() != Player.m_localPlayer) return;
            // Adds .25 to the attack range for any weapon whose prefab name contains "Scythe" in
            // any case. The finalizer resets it after the attack.
            var weapon = __instance.GetWeapon(); if (weapon?.m_dropPrefab && weapon.m_dropPrefab.name.IndexOf("Scythe", StringComparison.OrdinalIgnoreCase) >= 0 && P.Has("farming", "sweeping_harvest")) field.SetValue(__state + .25f);
        }
        private static Exception Finalizer(Attack __instance, float __state, Exception __exception) { Traverse.Create(__instance).Field("m_attackRange").SetValue(__state); return __exception; }
    }
}
