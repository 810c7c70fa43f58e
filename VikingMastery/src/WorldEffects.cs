/*
 * Server-side state for druid abilities: familiar rosters per owner, heal-over-time entries, one
 * grove per caster and pending heal authorizations. A request first goes through Prepare, which
 * validates it and prices it as a PendingTransaction. Commit later reruns Prepare against the
 * caster's current position, arms the cooldown and applies the effect. Tick advances heals and
 * groves on the server and routes each amount through Heal. Heal records an authorization for
 * player targets, and HealingReceipt consumes it to reward the caster. Dismiss tears down
 * everything an owner has.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using VikingMastery.Core;

namespace VikingMastery;

internal static class WorldEffects
{
    /// <summary>
    /// Owner player id to that owner's live familiars; Spawn publishes the list and Track re-adds
    /// familiars to it.
    /// </summary>
    private static readonly Dictionary<long, List<FamiliarLife>> summons = new();
    private static readonly List<Healing> healing = new();
    /// <summary>
    /// Keyed by caster, so a new grove replaces the caster's previous one.
    /// </summary>
    private static readonly Dictionary<long, GroveState> groves = new();
    /// <summary>
    /// Keyed by (recipient, caster); each Heal overwrites the pair, so only the latest amount and
    /// expiry can be claimed.
    /// </summary>
    private static readonly Dictionary<(long Player, long Caster), (long Caster, double Until, float Amount)> authorizedHeals = new();
    private static double nextTick;

    /// <summary>
    /// Accepts a receipt only if it matches a live authorization and its Eitr is finite, positive
    /// and at most the authorized amount plus 0.01. The authorization is removed at once so each
    /// heal pays out once. Example: a healed amount of 8 is capped at 5, giving 5 × 0.05 = 0.25 xp,
    /// and the caster's trigger with argument 2 limits how often this pays.
    /// </summary>
    internal static void HealingReceipt(AuthorityProfile recipient, Envelope message)
    {
        if (message.Choice != "druid_heal_xp" || !authorizedHeals.TryGetValue((recipient.Player, message.Target), out var authorization) || authorization.Caster != message.Target || authorization.Until < Plugin.Now || !WireLimits.Finite(message.Eitr) || message.Eitr <= 0 || message.Eitr > authorization.Amount + .01f) return;
        authorizedHeals.Remove((recipient.Player, message.Target));
        var caster = Plugin.Instance.Network.Authority(message.Target);
        if (caster != null && caster.State.Trigger("druid_heal_xp", Plugin.Now, 2))
            Plugin.Instance.Network.NotifyPlayer(message.Target, new Envelope { Op = "xp", Tree = "druid", Eitr = Mathf.Min(message.Eitr, 5) * .05f });
    }

    /// <summary>
    /// Returns null on any failed check. Otherwise it returns a priced transaction that expires 8
    /// after Plugin.Now and carries the profile version.
    /// </summary>
    internal static PendingTransaction Prepare(AuthorityProfile profile, Envelope m, Vector3 origin)
    {
        var player = Player.GetAllPlayers().FirstOrDefault(p => p && p.GetPlayerID() == profile.Player);
        if (!player || player.IsDead()) return null;
        // Choice is "kind:choice": "summon:Wolf" gives kind summon and choice Wolf, while "grove"
        // gives an empty choice.
        var parts = (m.Choice ?? "").Split(':'); string kind = parts[0], choice = parts.Length > 1 ? parts[1] : ""; var position = new Vector3(m.X, m.Y, m.Z); var state = profile.State;
        float cost; double cooldown; string key;
        if (kind == "renewal")
        {
            if (!Equipped(player, "VikingMastery_StaffRenewal")) return null;
            var target = Resolve(profile.Player, m.Target, position);
            if (!target || target.IsDead() || Vector3.Distance(origin, target.transform.position) > 15 || !DruidRuntime.Visible(origin + Vector3.up, target.GetCenterPoint())) return null;
            // Familiars can be renewed only with kindred_bond, and players with PvP enabled cannot
            // be targeted.
            if (target is not Player && state.Rank("druid", "kindred_bond") == 0) return null; if (target is Player wounded && wounded.IsPVPEnabled()) return null;
            cost = 18; cooldown = 3; key = "renewal";
        }
        else if (kind == "grove")
        {
            if (!Equipped(player, "VikingMastery_StaffRenewal") || Vector3.Distance(origin, position) > 12 || !Ground(position, 1) || !DruidRuntime.Visible(origin + Vector3.up, position + Vector3.up * .2f)) return null;
            cost = 30; cooldown = 20; key = "grove";
        }
        else if (kind == "summon")
        {
            if (!Equipped(player, "VikingMastery_StaffWildbound") || !Allowed(profile, choice) || Vector3.Distance(origin, position) > 8 || !Ground(position, choice == "Abomination" ? 2 : 1) || (choice == "Abomination" && player.InInterior())) return null;
            if (choice == "Bear" && !DruidRuntime.FindBear()) return null;
            // Example: Pack costs 60, Abomination 65 and Bear 45, and any other allowed choice
            // (Wolf) costs 25.
            cost = choice == "Pack" ? 60 : choice == "Abomination" ? 65 : choice == "Bear" ? 45 : 25; cooldown = 30; key = "familiar";
        }
        else return null;
        // Ready only checks the cooldown; Commit arms it later through Trigger.
        if (!state.Ready(key, Plugin.Now)) return null;
        int attunement = state.Rank("druid", "natural_attunement");
        // natural_attunement cuts the cost by Balance.Reduction of 0.03 per rank.
        cost *= 1 - (float)Balance.Reduction(attunement * .03);
        return new PendingTransaction { Id = m.Id, Kind = kind, Choice = choice, Eitr = cost, Target = m.Target, X = m.X, Y = m.Y, Z = m.Z, Expires = Plugin.Now + 8, Revision = profile.Version, Cooldown = cooldown, CooldownKey = key };
    }

    private static bool Equipped(Player p, string prefab) => p.GetCurrentWeapon()?.m_dropPrefab && (p.GetCurrentWeapon().m_dropPrefab.name == prefab);
    /// <summary>
    /// Casts down from 2 above the point over 4 units. The surface must have a normal y of at least
    /// 0.65 (about 49° of slope at most) and lie within 1 of the point. Then no piece or
    /// static_solid may overlap a sphere of radius×0.7 centred radius+0.2 above it; with radius 1
    /// that is a 0.7 sphere 1.2 up.
    /// </summary>
    private static bool Ground(Vector3 point, float radius)
    {
        if (!Physics.Raycast(point + Vector3.up * 2, Vector3.down, out var ground, 4, LayerMask.GetMask(new[] { "terrain", "piece", "static_solid", "Default" })) || ground.normal.y < .65f || Mathf.Abs(ground.point.y - point.y) > 1) return false;
        return !Physics.CheckSphere(point + Vector3.up * (radius + .2f), radius * .7f, LayerMask.GetMask(new[] { "piece", "static_solid" }));
    }

    /// <summary>
    /// Every summon needs call_of_the_pack. Wolf needs nothing more; Bear needs forest_sentinel
    /// plus the Bjorn defeat, Abomination needs ancient_roots plus the Abomination defeat, and Pack
    /// needs warden_of_the_wild.
    /// </summary>
    private static bool Allowed(AuthorityProfile p, string choice) => p.State.Rank("druid", "call_of_the_pack") != 0 && (choice == "Wolf" || choice == "Bear" && p.State.Rank("druid", "forest_sentinel") > 0 && p.State.Discoveries.Contains("defeated:Bjorn") || choice == "Abomination" && p.State.Rank("druid", "ancient_roots") > 0 && p.State.Discoveries.Contains("defeated:Abomination") || choice == "Pack" && p.State.Rank("druid", "warden_of_the_wild") > 0);

    /// <summary>
    /// A target of 0 means the caster, a positive value is another player, and a negative value
    /// picks the caster's living familiar nearest to pos.
    /// </summary>
    private static Character Resolve(long caster, long target, Vector3 pos)
    {
        if (target >= 0) return Player.GetAllPlayers().FirstOrDefault(p => p && p.GetPlayerID() == (target == 0 ? caster : target));
        if (!summons.TryGetValue(caster, out var pack)) return null;
        return pack.Where(f => f && !f.GetComponent<Character>().IsDead()).OrderBy(f => Vector3.Distance(f.transform.position, pos)).Select(f => f.GetComponent<Character>()).FirstOrDefault();
    }

    /// <summary>
    /// The stored transaction is rebuilt as an envelope and revalidated with the caster's current
    /// position as origin, so equipment, range, ground and cooldown are checked again at commit
    /// time.
    /// </summary>
    internal static bool Commit(AuthorityProfile profile, PendingTransaction tx)
    {
        var player = Player.GetAllPlayers().FirstOrDefault(p => p && p.GetPlayerID() == profile.Player); if (!player || player.IsDead()) return false;
        var position = new Vector3(tx.X, tx.Y, tx.Z); if (Vector3.Distance(player.transform.position, position) > 16) return false;
        var m = new Envelope { Id = tx.Id, Choice = tx.Kind + ":" + tx.Choice, Target = tx.Target, X = tx.X, Y = tx.Y, Z = tx.Z };
        if (Prepare(profile, m, player.transform.position) == null) return false;
        // The cooldown is armed before the effect applies, and a failed trigger aborts the commit.
        if (!profile.State.Trigger(tx.CooldownKey, Plugin.Now, tx.Cooldown)) return false;
        if (tx.Kind == "renewal")
        {
            var target = Resolve(profile.Player, tx.Target, position); if (!target || target.IsDead()) return false;
            // A new renewal replaces any running one from the same caster on the same target. It
            // heals 18 over 6 ticks.
            healing.RemoveAll(h => h.Caster == profile.Player && h.Target == tx.Target);
            healing.Add(new Healing { Caster = profile.Player, Target = tx.Target, Position = position, Remaining = 18, Ticks = 6, Profile = profile, TargetCharacter = target });
            return true;
        }
        if (tx.Kind == "grove") { groves[profile.Player] = new GroveState { Caster = profile.Player, Position = position, Until = Plugin.Now + 15, Profile = profile }; return true; }
        return tx.Kind == "summon" && Spawn(profile, tx.Choice, position);
    }
    /// <summary>
    /// Replaces the owner's current familiars with a fresh pack. Duration is 120 with
    /// warden_of_the_wild, 90 with kindred_bond and 60 otherwise. Any exception dismisses whatever
    /// was already spawned and is then rethrown.
    /// </summary>
    internal static bool Spawn(AuthorityProfile profile, string choice, Vector3 position)
    {
        var source = choice == "Bear" ? DruidRuntime.FindBear() : ZNetScene.instance.GetPrefab(choice == "Abomination" ? "Abomination" : "Wolf"); if (!source) return false;
        DismissSummons(profile.Player);
        bool warden = profile.State.Rank("druid", "warden_of_the_wild") > 0; int count = Balance.FamiliarCount(choice, warden);
        double duration = warden ? 120 : profile.State.Rank("druid", "kindred_bond") > 0 ? 90 : 60;
        var pack = new List<FamiliarLife>();
        // Publish the roster before every spawn. If Unity denies the second body, the existing rollback can destroy the first one.
        summons[profile.Player] = pack;
        try
        {
            var owner = Player.GetAllPlayers().FirstOrDefault(p => p && p.GetPlayerID() == profile.Player);
            for (int i = 0; i < count; i++)
            {
                // Bodies are spread along x, centred on the position: with count 3 the offsets are
                // -1.5, 0 and 1.5, each raised 0.3.
                var point = position + new Vector3((i - (count - 1) * .5f) * 1.5f, .3f, 0);
                if (!Ground(point, choice == "Abomination" ? 2 : .7f)) throw new InvalidOperationException("Blocked familiar position.");
                var instance = UnityEngine.Object.Instantiate(source, point, Quaternion.identity);
                var character = instance.GetComponent<Character>();
                var view = instance.GetComponent<ZNetView>();
                if (!character || !view || !view.IsValid()) throw new InvalidOperationException("Invalid familiar prefab.");
                // These ZDO values keep ownership, expiry, kind and mastery on the networked
                // object.
                view.GetZDO().Set("vs_familiar", true); view.GetZDO().Set("vs_familiar_owner", profile.Player); view.GetZDO().Set("vs_familiar_until", (long)(Plugin.Now + duration));
                view.GetZDO().Set("vs_familiar_kind", choice); view.GetZDO().Set("vs_familiar_mastery", warden);
                character.m_faction = Character.Faction.Players; character.SetTamed(true); character.m_name = "Wildbound " + (choice == "Pack" ? "Wolf" : choice);
                // Base health is Abomination 450, Bear 300, Pack 90 and Wolf 180, with ×1.15 for
                // warden except Pack. For example, a warden Bear gets 345 and starts at full
                // health.
                float basis = choice == "Abomination" ? 450 : choice == "Bear" ? 300 : choice == "Pack" ? 90 : 180; character.SetMaxHealth(basis * (warden && choice != "Pack" ? 1.15f : 1)); character.SetHealth(character.GetMaxHealth());
                // Drops, breeding and hunting of players are stripped so the body acts only as a
                // companion that follows its owner.
                var drop = instance.GetComponent<CharacterDrop>(); if (drop) drop.m_drops.Clear();
                var procreation = instance.GetComponent<Procreation>(); if (procreation) UnityEngine.Object.Destroy(procreation);
                var ai = instance.GetComponent<MonsterAI>(); if (ai) { ai.m_attackPlayerObjects = false; ai.SetHuntPlayer(false); ai.m_consumeItems.Clear(); if (owner) ai.SetFollowTarget(owner.gameObject); }
                // An existing FamiliarLife on the prefab is reused rather than adding a second
                // one.
                var life = instance.GetComponent<FamiliarLife>() ?? instance.AddComponent<FamiliarLife>();
                life.Owner = profile.Player; life.Until = Plugin.Now + duration; life.Kind = choice; pack.Add(life);
            }
            return true;
        }
        catch { DismissSummons(profile.Player); throw; }
    }

    /// <summary>
    /// Runs only on the server and at most once per unit of Plugin.Now.
    /// </summary>
    internal static void Tick()
    {
        if (!ZNet.instance || !ZNet.instance.IsServer() || Plugin.Now < nextTick) return;
        nextTick = Plugin.Now + 1;
        // Loops over a snapshot so entries can be removed while iterating.
        foreach (var h in healing.ToArray())
        {
            var caster = Player.GetAllPlayers().FirstOrDefault(p => p && p.GetPlayerID() == h.Caster);
            var target = h.TargetCharacter;
            if (!caster || caster.IsDead() || !target || target.IsDead() || h.Ticks <= 0) { healing.Remove(h); continue; }
            // Each tick heals the remainder divided by the ticks left, so 18 over 6 gives 3 per
            // tick. The entry is removed on the pass after its last tick.
            float amount = h.Remaining / h.Ticks; h.Remaining -= amount; h.Ticks--;
            Heal(h.Profile, target, amount);
        }
        // Gathers grove healing per player so that overlapping groves heal each player once, after
        // every grove has been scanned.
        var recipientAmounts = new Dictionary<Player, (AuthorityProfile Profile, float Amount)>();
        foreach (var g in groves.Values.ToArray())
        {
            var caster = Player.GetAllPlayers().FirstOrDefault(p => p && p.GetPlayerID() == g.Caster); if (!caster || caster.IsDead() || Plugin.Now >= g.Until) { groves.Remove(g.Caster); continue; }
            // The radius is 5 with rooted_sanctuary and 4 otherwise.
            float radius = g.Profile.State.Rank("druid", "rooted_sanctuary") > 0 ? 5 : 4;
            // Recipients must be alive, have PvP off, be within the radius and be in line of sight
            // of the grove.
            var recipients = Player.GetAllPlayers().Where(p => p && !p.IsDead() && !p.IsPVPEnabled() && Vector3.Distance(p.transform.position, g.Position) <= radius && DruidRuntime.Visible(g.Position + Vector3.up, p.GetCenterPoint())).ToArray();
            var injured = recipients.Where(p => p.GetHealth() < p.GetMaxHealth()).ToArray();
            // The base of 3 is split by Balance.HealingShare among injured recipients only.
            float share = (float)Balance.HealingShare(3, injured.Length);
            // Entered holds each recipient's first time inside the grove. Buffs have a duration of
            // 2 and are resent every tick while the player stays inside.
            foreach (var player in recipients) { long id = player.GetPlayerID(); if (!g.Entered.ContainsKey(id)) g.Entered[id] = Plugin.Now; if (g.Profile.State.Rank("druid", "sheltering_leaves") > 0) Plugin.Instance.Network.NotifyPlayer(id, new Envelope { Op = "buff", Choice = "grove_stagger", Eitr = .08f, Duration = 2 }); if (g.Profile.State.Rank("druid", "elder_of_renewal") > 0 && Plugin.Now - g.Entered[id] >= 3) Plugin.Instance.Network.NotifyPlayer(id, new Envelope { Op = "buff", Choice = "elder_grove", Eitr = .15f, Duration = 2 }); }
            // Players who left are forgotten, so coming back restarts the 3-unit wait for the
            // elder bonus.
            foreach (var id in g.Entered.Keys.Where(id => !recipients.Any(p => p.GetPlayerID() == id)).ToArray()) g.Entered.Remove(id);
            foreach (var target in injured)
            {
                // elder_of_renewal adds ×1.15 once a player has stayed in the grove for 3.
                float final = share * (g.Entered.TryGetValue(target.GetPlayerID(), out var entered) && Plugin.Now - entered >= 3 && g.Profile.State.Rank("druid", "elder_of_renewal") > 0 ? 1.15f : 1);
                // Where groves overlap, each recipient keeps only the strongest amount.
                float effective = final * (g.Profile.State.Rank("druid", "gentle_renewal") > 0 ? 1.1f : 1);
                // The comparison includes the gentle_renewal factor, but the unscaled amount is
                // stored because Heal applies that factor itself.
                if (!recipientAmounts.TryGetValue(target, out var existing) || effective > existing.Amount * (existing.Profile.State.Rank("druid", "gentle_renewal") > 0 ? 1.1f : 1)) recipientAmounts[target] = (g.Profile, final);
            }
            // Nearby clients get the grove's position and remaining time every tick while it
            // lasts.
            Plugin.Instance.Network.NotifyNearby(g.Position, new Envelope { Op = "grove", Choice = g.Caster.ToString(), X = g.Position.x, Y = g.Position.y, Z = g.Position.z, Duration = (float)(g.Until - Plugin.Now) });
        }
        foreach (var pair in recipientAmounts) Heal(pair.Value.Profile, pair.Key, pair.Value.Amount);
    }

    /// <summary>
    /// gentle_renewal adds 0.1 and deep_spring adds 0.2 when the target is below 40% health. For
    /// example, with both, 3 becomes 3 × 1.3 = 3.9.
    /// </summary>
    private static void Heal(AuthorityProfile profile, Character target, float amount)
    {
        float support = profile.State.Rank("druid", "gentle_renewal") > 0 ? .1f : 0f;
        if (target.GetHealthPercentage() < .4f && profile.State.Rank("druid", "deep_spring") > 0) support += .2f;
        amount *= 1 + support;
        if (target is Player receiver)
        {
            // Players are not healed here. The server sends the amount and keeps an authorization
            // for 3, which HealingReceipt checks when the receipt returns.
            authorizedHeals[(receiver.GetPlayerID(), profile.Player)] = (profile.Player, Plugin.Now + 3, amount);
            Plugin.Instance.Network.NotifyPlayer(receiver.GetPlayerID(), new Envelope { Op = "heal", Target = profile.Player, Eitr = amount });
            return;
        }
        // Non-player targets, such as familiars, are healed directly through the Heal RPC.
        var view = target.GetComponent<ZNetView>(); if (view && view.IsValid()) view.InvokeRPC("Heal", amount, true);
    }
    /// <summary>
    /// The command point must be within 40 of the caster. Recall and dismiss are handled first; any
    /// other choice sends each familiar to attack or move toward the point.
    /// </summary>
    internal static void Command(AuthorityProfile profile, Envelope m)
    {
        if (!summons.TryGetValue(profile.Player, out var pack)) return;
        var caster = Player.GetAllPlayers().FirstOrDefault(p => p && p.GetPlayerID() == profile.Player);
        if (!caster || Vector3.Distance(caster.transform.position, new Vector3(m.X, m.Y, m.Z)) > 40) return;
        if (m.Choice == "dismiss") { DismissSummons(profile.Player); return; }
        foreach (var life in pack.Where(x => x))
        {
            if (m.Choice == "recall") { life.Recall(caster); continue; }
            // Ownership is claimed before the AI is changed.
            var view = life.GetComponent<ZNetView>(); if (view && view.IsValid() && !view.IsOwner()) view.ClaimOwnership();
            var ai = life.GetComponent<MonsterAI>();
            if (ai)
            {
                // Picks the enemy closest to the point among untamed, living non-players within 3
                // of it.
                var target = Character.GetAllCharacters().Where(c => c && !c.IsDead() && !c.IsTamed() && !c.IsPlayer() && BaseAI.IsEnemy(life.GetComponent<Character>(), c) && Vector3.Distance(c.transform.position, new Vector3(m.X, m.Y, m.Z)) < 3).OrderBy(c => Vector3.Distance(c.transform.position, new Vector3(m.X, m.Y, m.Z))).FirstOrDefault();
                // SetTarget is reached through reflection. With no enemy found, a clear ground
                // point clears the follow target instead.
                if (target) AccessTools.Method(typeof(MonsterAI), "SetTarget")?.Invoke(ai, new object[] { target });
                else if (Ground(new Vector3(m.X, m.Y, m.Z), .5f)) ai.SetFollowTarget(null);
            }
        }
    }
    /// <summary>
    /// Server only. It puts a familiar back in its owner's roster, creating the list if needed and
    /// skipping duplicates.
    /// </summary>
    internal static void Track(FamiliarLife life)
    {
        if (!ZNet.instance || !ZNet.instance.IsServer() || !life) return;
        if (!summons.TryGetValue(life.Owner, out var pack)) summons[life.Owner] = pack = new();
        if (!pack.Contains(life)) pack.Add(life);
    }
    internal static void Dismiss(long owner) { DismissSummons(owner); groves.Remove(owner); healing.RemoveAll(h => h.Caster == owner); }
    /// <summary>
    /// Dismisses each living familiar from a snapshot and then drops the owner's roster entry.
    /// </summary>
    private static void DismissSummons(long owner)
    {
        if (!summons.TryGetValue(owner, out var pack)) return;
        foreach (var life in pack.ToArray()) if (life) life.Dismiss();
        summons.Remove(owner);
    }
    /// <summary>
    /// One renewal in progress: the amount left and ticks left, plus the profile whose ranks scale
    /// each tick.
    /// </summary>
    private sealed class Healing { internal long Caster, Target; internal Vector3 Position; internal float Remaining; internal int Ticks; internal AuthorityProfile Profile; internal Character TargetCharacter; }
    /// <summary>
    /// Entered maps player id to the time that player entered this grove.
    /// </summary>
    private sealed class GroveState { internal long Caster; internal Vector3 Position; internal double Until; internal AuthorityProfile Profile; internal readonly Dictionary<long, double> Entered = new(); }
}
