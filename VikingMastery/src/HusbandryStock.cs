/*
 * Extends the taming and breeding of animals. When a tamed animal eats, the nearest living player
 * within 12 m is written to its ZDO as the tender under "vs_tender". Hover text, pregnancy length,
 * offspring growth and birth experience are then all driven by that tender's Record. During
 * Procreation.Procreate, the parent is held in a thread-static field, and an injected call to
 * Birth receives each GameObject the method instantiates. Birth flags the offspring's ZDO, and
 * Growup.Start later reads that flag to shorten the growth time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using VikingMastery.Core;

namespace VikingMastery;

internal static class HusbandryStock
{
    /// <summary>
    /// Set only for the length of one Procreate call by Births, and restored in its finalizer, so
    /// nested or failing calls leave the previous value. Birth treats a null parent as "not inside
    /// a birth".
    /// </summary>
    [ThreadStatic] private static Procreation parent;
    private static Record Build(long id) => Plugin.Instance?.Network?.Build(id);
    /// <summary>
    /// Returns 0 when the animal has no valid ZNetView or has never been fed by a tender, so
    /// callers treat 0 as "no tender".
    /// </summary>
    private static long Tender(Component animal) { var view = animal.GetComponent<ZNetView>(); return view && view.IsValid() ? view.GetZDO().GetLong("vs_tender", 0) : 0; }

    /// <summary>
    /// Called through the transpiled Instantiate result. It must return the same object so the IL
    /// stack shape of Procreate is unchanged. Only objects carrying Growup count as offspring.
    /// </summary>
    internal static GameObject Birth(GameObject go)
    {
        if (!go || !parent || !go.GetComponent<Growup>()) return go;
        long tender = Tender(parent); var build = Build(tender); var view = go.GetComponent<ZNetView>();
        // The stored value only marks the ZDO. GrowthRestore checks only whether it is below 1 and
        // applies its own fixed .92 factor.
        if (build != null && build.Rank("animal_husbandry", "healthy_beginnings") > 0 && view && view.IsValid()) view.GetZDO().Set("vs_mature_multiplier", .92f);
        // The server notifies the last tender about the birth; a client owning the animal credits
        // its own player, as clients apply only the server's notifications.
        if (tender != 0 && ZNet.instance.IsServer()) Plugin.Instance.Network.NotifyPlayer(tender, new Envelope { Op = "xp", Tree = "animal_husbandry", Eitr = 1f });
        else if (tender != 0 && Player.m_localPlayer && tender == Player.m_localPlayer.GetPlayerID()) Plugin.Instance.Award("animal_husbandry", 1f);
        return go;
    }

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.OnConsumedItem))]
    private static class Feeding
    {
        /// <summary>
        /// Only the ZDO owner writes, so a single client records the tender and the feeding time.
        /// </summary>
        private static void Postfix(Tameable __instance)
        {
            if (!Plugin.Instance || __instance.GetComponent<FamiliarLife>()) return; var view = __instance.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !view.IsOwner()) return;
            // The closest player wins. An exact distance tie falls to the lowest player ID, so
            // every owner would pick the same player.
            var player = Player.GetAllPlayers().Where(p => p && !p.IsDead() && Vector3.Distance(p.transform.position, __instance.transform.position) <= 12).OrderBy(p => Vector3.Distance(p.transform.position, __instance.transform.position)).ThenBy(p => p.GetPlayerID()).FirstOrDefault();
            if (!player) return;
            long tender = player.GetPlayerID(); view.GetZDO().Set("vs_tender", tender);
            var build = Build(tender); if (build == null || build.Rank("animal_husbandry", "settled_herd") == 0) return;
            // The ZDO key for the last-feeding time is read from ZDOVars by reflection. The fed
            // duration is read from the private field.
            int key = (int)AccessTools.Field(AccessTools.TypeByName("ZDOVars"), "s_tameLastFeeding").GetValue(null); float duration = Traverse.Create(__instance).Field("m_fedDuration").GetValue<float>();
            // Stores the last-feeding time 8% of the fed duration ahead of now. For example, a 600
            // s duration moves it 48 s forward, so the animal stays fed that much longer. A
            // negative duration is clamped to 0.
            view.GetZDO().Set(key, ZNet.instance.GetTime().AddSeconds(Mathf.Max(0, duration) * .08).Ticks);
        }
    }

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
    private static class BreedingInfo
    {
        private static void Postfix(Tameable __instance, ref string __result)
        {
            // Adds one status line; the conditions are checked in priority order. Hunger comes
            // first, then pregnancy, then crowding, then partner presence, then readiness.
            var plugin = Plugin.Instance; if (!plugin || !plugin.Active || !__instance.IsTamed() || !plugin.Has("animal_husbandry", "breeders_eye")) return;
            var procreation = __instance.GetComponent<Procreation>(); if (!procreation) return;
            string text;
            if (__instance.IsHungry()) text = "Needs food";
            else if (Traverse.Create(procreation).Method("IsPregnant").GetValue<bool>()) text = "Expecting young";
            else
            {
                var traverse = Traverse.Create(procreation);
                float total = traverse.Field("m_totalCheckRange").GetValue<float>(), partner = traverse.Field("m_partnerCheckRange").GetValue<float>();
                int max = traverse.Field("m_maxCreatures").GetValue<int>();
                string prefab = Utils.GetPrefabName(__instance.gameObject);
                // The count includes this animal itself, since it matches its own prefab at
                // distance 0.
                var nearby = Character.GetAllCharacters().Where(c => c && Utils.GetPrefabName(c.gameObject) == prefab && Vector3.Distance(c.transform.position, __instance.transform.position) < total).ToArray();
                // For example, with m_maxCreatures 4 and four same-prefab characters in total
                // range, the line reads "Needs more room". A partner must be another tamed
                // character inside the smaller partner range.
                text = nearby.Length >= max ? "Needs more room" : !nearby.Any(c => c.gameObject != __instance.gameObject && c.IsTamed() && Vector3.Distance(c.transform.position, __instance.transform.position) < partner) ? "Needs a nearby partner" : procreation.ReadyForProcreation() ? "Ready to breed" : "Not ready";
            }
            __result += "\n" + text;
        }
    }

    [HarmonyPatch(typeof(Procreation), nameof(Procreation.IsDue))]
    private static class Gestation
    {
        private static void Prefix(Procreation __instance, out float __state)
        {
            // The original duration goes into __state so the finalizer can put it back whether
            // IsDue succeeds or throws. The shortening therefore never compounds between calls.
            var field = Traverse.Create(__instance).Field("m_pregnancyDuration"); __state = field.GetValue<float>();
            var tame = __instance.GetComponent<Tameable>(); var build = Build(Tender(__instance));
            // Dividing by 1.1 turns a 60 s pregnancy into about 54.5 s, but only while the animal
            // is fed.
            if (tame && !tame.IsHungry() && build != null && build.Rank("animal_husbandry", "thriving_homestead") > 0) field.SetValue(__state / 1.1f);
        }
        private static Exception Finalizer(Procreation __instance, float __state, Exception __exception) { Traverse.Create(__instance).Field("m_pregnancyDuration").SetValue(__state); return __exception; }
    }

    [HarmonyPatch(typeof(Procreation), nameof(Procreation.Procreate))]
    private static class Births
    {
        private static void Prefix(Procreation __instance, out Procreation __state) { __state = parent; parent = __instance; }
        private static Exception Finalizer(Procreation __state, Exception __exception) { parent = __state; return __exception; }
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            foreach (var inst in code)
            {
                yield return inst;
                // Each instruction is passed through unchanged. Right after any call to
                // Object.Instantiate<GameObject>, a call to Birth is inserted, which takes the new
                // object off the stack and pushes it back.
                if (inst.operand is MethodInfo m && m.DeclaringType == typeof(UnityEngine.Object) && m.Name == nameof(UnityEngine.Object.Instantiate) && m.IsGenericMethod && m.GetGenericArguments()[0] == typeof(GameObject)) yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(HusbandryStock), nameof(Birth)));
            }
        }
    }

    [HarmonyPatch(typeof(Growup), nameof(Growup.Start))]
    private static class GrowthRestore
    {
        private static void Postfix(Growup __instance)
        {
            var view = __instance.GetComponent<ZNetView>();
            // Runs for every spawned Growup, so the flag shortens the growth time of this instance
            // only, once per Start.
            if (view && view.IsValid() && view.GetZDO().GetFloat("vs_mature_multiplier", 1) < 1) { var field = Traverse.Create(__instance).Field("m_growTime"); field.SetValue(field.GetValue<float>() * .92f); }
        }
    }
}
