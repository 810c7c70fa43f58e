/*
 * Sends companion commands from the client and runs them with server checks and an owner-side
 * handler. Request puts the animal's ZDO uid in Perk; Handle on the server checks perk rank, a
 * one-second throttle, distance and the existing keeper, then sends the VikingMastery.Companion
 * RPC to each affected animal. Each tameable character registers that RPC in Start and accepts it
 * only from the server and only on its owner, rechecking before writing vs_keeper or setting a
 * follow target. Guard scales incoming damage on a bonded companion near its keeper, using ZDO
 * timestamps for combat and a guard cooldown.
 */
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using VikingMastery.Core;

namespace VikingMastery;

internal static class CompanionNetwork
{
    internal static void Request(string action, Character animal = null)
    {
        var player = Player.m_localPlayer; if (!player) return;
        var position = animal ? animal.transform.position : player.transform.position;
        // Perk carries the animal's ZDO uid as a string, or an empty string when no animal is
        // given.
        Plugin.Instance.Network.Support(new Envelope { Op = "support", Choice = "companion_" + action, Perk = animal ? animal.GetComponent<ZNetView>()?.GetZDO()?.m_uid.ToString() : "", X = position.x, Y = position.y, Z = position.z });
    }

    internal static void Handle(AuthorityProfile profile, Envelope m)
    {
        if (m.Choice != "companion_bond" && m.Choice != "companion_recall") return;
        var player = Player.GetAllPlayers().FirstOrDefault(p => p && p.GetPlayerID() == profile.Player);
        if (!player || player.IsDead()) return;
        var bond = m.Choice == "companion_bond";
        // Bond requires chosen_companion and recall requires familiar_voice; both share one
        // companion_command throttle of 1 second.
        if (profile.State.Rank("animal_husbandry", bond ? "chosen_companion" : "familiar_voice") == 0) return;
        if (!profile.State.Trigger("companion_command", Plugin.Now, 1)) return;
        // Candidates must be tamed, alive, Tameable, without FamiliarLife, and have a valid view.
        Character[] animals = Character.GetAllCharacters().Where(c => c && c.IsTamed() && !c.IsDead() && !c.GetComponent<FamiliarLife>() && c.GetComponent<Tameable>() && c.GetComponent<ZNetView>()?.IsValid() == true).ToArray();
        // A bond targets one animal by uid; otherwise a recall reaches every animal bonded to this
        // keeper within 40 m.
        if (bond)
        {
            // The uid must match and the animal must be within 6 m of the player.
            var candidate = animals.FirstOrDefault(c => c.GetComponent<ZNetView>().GetZDO().m_uid.ToString() == m.Perk && Vector3.Distance(c.transform.position, player.transform.position) <= 6);
            if (!candidate) return;
            long keeper = candidate.GetComponent<ZNetView>().GetZDO().GetLong("vs_keeper", 0);
            // An animal bonded to another keeper is refused; an unbonded animal or one already
            // bonded to this keeper is allowed.
            if (keeper != 0 && keeper != profile.Player) return;
            // A keeper holds one companion, so every other animal bonded to this keeper is
            // released before the new bond.
            foreach (var old in animals.Where(c => c != candidate && c.GetComponent<ZNetView>().GetZDO().GetLong("vs_keeper", 0) == profile.Player))
                old.GetComponent<ZNetView>().InvokeRPC("VikingMastery.Companion", profile.Player, "release");
            candidate.GetComponent<ZNetView>().InvokeRPC("VikingMastery.Companion", profile.Player, "bond");
        }
        else foreach (var animal in animals.Where(c => c.GetComponent<ZNetView>().GetZDO().GetLong("vs_keeper", 0) == profile.Player && Vector3.Distance(c.transform.position, player.transform.position) <= 40))
            animal.GetComponent<ZNetView>().InvokeRPC("VikingMastery.Companion", profile.Player, "recall");
    }

    [HarmonyPatch(typeof(Character), "Start")]
    private static class Register
    {
        private static void Postfix(Character __instance)
        {
            if (!__instance.GetComponent<Tameable>()) return;
            var view = __instance.GetComponent<ZNetView>(); if (!view || !view.IsValid()) return;
            view.Register<long, string>("VikingMastery.Companion", (sender, keeper, action) =>
            {
                // The accepted sender is the server's uid: the local uid when this instance is the
                // server, else the server peer's, or 0 without one.
                long host = ZNet.instance.IsServer() ? ZNet.GetUID() : ZNet.instance.GetServerPeer()?.m_uid ?? 0;
                // Only the owner writes the ZDO, and FamiliarLife animals are never bonded.
                if (sender != host || !view.IsOwner() || !__instance.IsTamed() || __instance.GetComponent<FamiliarLife>()) return;
                var record = Plugin.Instance.Network.Build(keeper);
                // Release skips the rank check; bond and recall need the keeper's chosen_companion
                // rank.
                if (action != "release" && (record == null || record.Rank("animal_husbandry", "chosen_companion") == 0)) return;
                long current = view.GetZDO().GetLong("vs_keeper", 0);
                // Even a release cannot clear another keeper's bond.
                if (current != 0 && current != keeper) return;
                if (action == "release") { view.GetZDO().Set("vs_keeper", 0L); return; }
                var player = Player.GetAllPlayers().FirstOrDefault(p => p && p.GetPlayerID() == keeper); if (!player) return;
                // The 6 m check is repeated on the owner because the animal or the player may have
                // moved since the server checked.
                if (action == "bond" && Vector3.Distance(player.transform.position, __instance.transform.position) <= 6) view.GetZDO().Set("vs_keeper", keeper);
                // Recall also needs the bond to exist already and the familiar_voice rank, within
                // 40 m.
                if (action == "recall" && current == keeper && record.Rank("animal_husbandry", "familiar_voice") > 0 && Vector3.Distance(player.transform.position, __instance.transform.position) <= 40)
                {
                    var ai = __instance.GetComponent<MonsterAI>(); if (ai) ai.SetFollowTarget(player.gameObject);
                }
            });
            // Adds CompanionLife at most once per character.
            if (!__instance.GetComponent<CompanionLife>()) __instance.gameObject.AddComponent<CompanionLife>();
        }
    }

    // Reduces damage taken by a bonded companion while its keeper is near.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    private static class Guard
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            if (!Plugin.Instance || !Plugin.Instance.Network.Connected || hit == null) return;
            var view = __instance.GetComponent<ZNetView>(); if (!view || !view.IsValid() || !view.IsOwner()) return;
            long keeper = view.GetZDO().GetLong("vs_keeper", 0); if (keeper == 0) return;
            // Marks the companion as in combat for 10 seconds; ZDO times are stored as whole
            // seconds.
            view.GetZDO().Set("vs_companion_combat", (long)(Plugin.Now + 10));
            var player = Player.GetAllPlayers().FirstOrDefault(p => p && p.GetPlayerID() == keeper); var record = Plugin.Instance.Network.Build(keeper);
            if (!player || record == null || Vector3.Distance(player.transform.position, __instance.transform.position) > 12) return;
            // steadfast_bond gives a flat 8% reduction.
            float resistance = record.Rank("animal_husbandry", "steadfast_bond") > 0 ? 0.08f : 0;
            // trusted_companion opens a 5-second guard window when health is below 30%, and then
            // cannot fire again for 90 seconds.
            if (record.Rank("animal_husbandry", "trusted_companion") > 0 && __instance.GetHealthPercentage() < 0.30f && Plugin.Now >= view.GetZDO().GetLong("vs_companion_guard_ready", 0))
            { view.GetZDO().Set("vs_companion_guard_ready", (long)(Plugin.Now + 90)); view.GetZDO().Set("vs_companion_guard_until", (long)(Plugin.Now + 5)); }
            // While the guard window is open, the reduction is raised to at least 15%.
            if (Plugin.Now < view.GetZDO().GetLong("vs_companion_guard_until", 0)) resistance = Mathf.Max(resistance, 0.15f);
            // A reduction of 0.15 scales 100 damage to 85.
            hit.m_damage.Modify(1 - resistance);
        }
    }
}
