/*
 * Runs two druid staffs for the local player. A Harmony prefix on Humanoid.StartAttack turns staff
 * attacks into casts. When a network link is connected, casts go out as requests. Otherwise
 * Renewal heals over time or plants a healing grove, and Wildbound summons or recalls familiars.
 * Static state (mends, grove, familiars, grove timers) lives across calls and is advanced by Tick,
 * which limits itself to once per second. Dismiss resets all of it. Each summoned creature carries
 * a FamiliarLife component that checks its own expiry, owner and distance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingMastery.Core;

namespace VikingMastery;
internal static class DruidRuntime
{
    /// <summary>
    /// Familiars summoned here; destroyed entries are pruned at the end of Tick.
    /// </summary>
    private static readonly List<FamiliarLife> familiars = new();
    /// <summary>
    /// Pending heal-over-time entries; Cast removes any existing mend on a target before adding
    /// one, so there is at most one per target.
    /// </summary>
    private static readonly List<Mend> mends = new();
    /// <summary>
    /// The single active grove, or null; a new grove cast replaces it.
    /// </summary>
    private static Grove grove;
    private static double nextTick;
    /// <summary>
    /// True under the grove_stagger override, or while the grove lasts, the player is within 4 m
    /// plus grove_radius (grove_radius 2 gives 6 m), and the line from 1 m above the grove centre
    /// to the player is clear.
    /// </summary>
    internal static bool InGrove(Player p) => PerkState.On("grove_stagger") || grove != null && Plugin.Now < grove.Until && Vector3.Distance(p.transform.position, grove.Position) <= 4f + (float)P.Effect("druid", "grove_radius") && Visible(grove.Position + Vector3.up, p.GetCenterPoint());
    internal static bool ElderActive(Player p) => PerkState.On("elder_grove") || elderUntil.TryGetValue(p.GetPlayerID(), out double until) && Plugin.Now < until;
    /// <summary>
    /// groveEntered holds the time each player ID was first seen in the grove; elderUntil holds
    /// when that player's elder bonus expires.
    /// </summary>
    private static readonly Dictionary<long, double> groveEntered = new(), elderUntil = new();
    private static Plugin P => Plugin.Instance;
    internal static void Tick(Player p)
    {
        // Gives every timer below one-second granularity.
        if (Plugin.Now < nextTick) return; nextTick = Plugin.Now + 1;
        if (p.IsDead()) { Dismiss(); return; }
        // Each tick heals Remaining/Ticks, so 18 over 6 ticks gives 3 per second. A copy is
        // iterated because entries are removed, including those whose target is gone or dead.
        foreach (Mend m in mends.ToArray())
            if (!m.Target || m.Target.IsDead() || m.Ticks <= 0) mends.Remove(m); else { float t = m.Remaining / m.Ticks; m.Remaining -= t; m.Ticks--; Heal(p,m.Target,t); if (m.Ticks==0) mends.Remove(m); }
        if (grove != null)
        {
            // On expiry the visual and the entry times go with the grove.
            if (Plugin.Now >= grove.Until) { if (grove.Visual) UnityEngine.Object.Destroy(grove.Visual); grove = null; groveEntered.Clear(); }
            else {
                float radius = 4 + (float)P.Effect("druid", "grove_radius");
                // Only living, non-PvP players below full health, in radius and in sight, are
                // healed.
                List<Character> wounded = Player.GetAllPlayers().Where(t => t && !t.IsDead() && !t.IsPVPEnabled() && t.GetHealth() < t.GetMaxHealth() && Vector3.Distance(t.transform.position, grove.Position) <= radius && Visible(grove.Position + Vector3.up, t.GetCenterPoint())).Cast<Character>().ToList();
                foreach (Player pl in Player.GetAllPlayers())
                {
                    long id = pl.GetPlayerID();
                    if (InGrove(pl))
                    {
                        if (!groveEntered.ContainsKey(id)) groveEntered[id] = Plugin.Now;
                        // After 3 seconds in the grove, the elder bonus is extended to 2 seconds
                        // ahead. It lapses shortly after leaving, and leaving removes the entry
                        // time, so the 3 seconds start over.
                        if (P.Has("druid", "elder_of_renewal") && Plugin.Now - groveEntered[id] >= 3) elderUntil[id] = Plugin.Now + 2;
                    }
                    else groveEntered.Remove(id);
                }
                // Balance.HealingShare divides a base of 3 among the wounded count.
                float heal = (float)Balance.HealingShare(3, wounded.Count);
                foreach (Character t in wounded) Heal(p,t,heal);
            }
        }
        familiars.RemoveAll(x => !x);
    }
    /// <summary>
    /// Scales the amount by 1 plus the summed bonuses. Experience is based on health actually
    /// gained, not on the amount requested.
    /// </summary>
    private static void Heal(Player caster, Character target, float amount)
    {
        if (target.IsDead() || amount<=0) return;
        float before = target.GetHealth();
        double bonus = P.Effect("druid","druid_heal");
        if (target.GetHealthPercentage() < .4f) bonus += P.Effect("druid","druid_low_heal");
        // Example: druid_heal 0.1, target under 40% with druid_low_heal 0.2, plus the elder bonus,
        // gives a bonus of 0.45, so 3 becomes 4.35.
        if (target is Player tp && ElderActive(tp)) bonus += .15;
        target.Heal(amount * (float)(1+bonus), true);
        float actual = Mathf.Max(0, target.GetHealth()-before);
        // Gated by a 2-second trigger window. Gain is capped at 5 health, so at most 0.25 per
        // award.
        if (actual>0 && P.Data.Trigger("druid_heal_xp",Plugin.Now,2)) P.Award("druid", Mathf.Min(actual,5)*.05f);
    }
    /// <summary>
    /// Line of sight counts only world geometry and pieces, so characters never block it.
    /// </summary>
    internal static bool Visible(Vector3 from, Vector3 to) => !Physics.Linecast(from,to,LayerMask.GetMask(new[]{"Default","static_solid","piece","terrain"}));
    /// <summary>
    /// Picks the ally nearest the crosshair: within range, at most about 20° off the look direction
    /// (dot &gt; 0.94), and visible. Allies are non-PvP players, or the caster's own familiars with
    /// kindred_bond. Falls back to the caster.
    /// </summary>
    private static Character Target(Player p, float range) =>
        Character.GetAllCharacters()
            .Where(c => c && c != p && !c.IsDead() && ((c is Player tp && !tp.IsPVPEnabled()) || P.Has("druid","kindred_bond") && c.GetComponent<FamiliarLife>()?.Owner == p.GetPlayerID()) && Vector3.Distance(p.GetEyePoint(), c.GetCenterPoint()) < range && Vector3.Dot(p.GetLookDir(), (c.GetCenterPoint()-p.GetEyePoint()).normalized) > .94f && Visible(p.GetEyePoint(), c.GetCenterPoint()))
            .OrderBy(c => Vector3.Angle(p.GetLookDir(), c.GetCenterPoint()-p.GetEyePoint())).FirstOrDefault() ?? p;
    /// <summary>
    /// Checks cooldown and eitr before touching anything. Only then pays, wears the weapon, plays
    /// the animation, starts the cooldown and saves.
    /// </summary>
    private static bool Spend(Player p, string key, float eitr, double seconds)
    {
        if (!P.Data.Ready(key,Plugin.Now)) { P.Notice = "The staff is recovering."; return false; }
        // Balance.Reduction of the eitr_cost effect lowers the base cost.
        float cost = eitr * (float)(1-Balance.Reduction(P.Effect("druid","eitr_cost")));
        if (!p.HaveEitr(cost)) { P.Notice = "Not enough eitr."; return false; }
        p.UseEitr(cost);
        ItemDrop.ItemData w = p.GetCurrentWeapon();
        // Wear per cast is 1 minus the durability effect (0.3 gives 0.7), clamped at zero.
        if (w != null && w.m_shared.m_useDurability) w.m_durability = Mathf.Max(0,w.m_durability-(1-(float)P.Effect("druid","durability")));
        // m_zanim is read through Traverse.
        var anim = Traverse.Create(p).Field("m_zanim").GetValue<ZSyncAnimation>();
        if (anim) anim.SetTrigger("staff_shield");
        P.Data.Trigger(key,Plugin.Now,seconds); P.Save(); return true;
    }
    /// <summary>
    /// Same wear and animation as Spend, without a cooldown or eitr check.
    /// </summary>
    internal static void PlayCast(Player p)
    {
        ItemDrop.ItemData w = p.GetCurrentWeapon();
        if (w != null && w.m_shared.m_useDurability) w.m_durability = Mathf.Max(0,w.m_durability-(1-(float)P.Effect("druid","durability")));
        ZSyncAnimation anim = Traverse.Create(p).Field("m_zanim").GetValue<ZSyncAnimation>();
        if (anim) anim.SetTrigger("staff_shield");
    }
    internal static void Cast(Player p, bool secondary, string staff)
    {
        // Connected: only a request is sent; this branch spends no eitr and starts no cooldown.
        if (P.Network!=null && P.Network.Connected) {
            // A target that is not a player (a familiar) is sent with ID -1.
            if (staff=="VikingMastery_StaffRenewal" && !secondary) { Character t=Target(p,15); P.Network.Cast("renewal",t.transform.position,t is Player pl ? pl.GetPlayerID() : -1L); return; }
            // Guard point is 10 m ahead, or the first hit within 30 m, characters included.
            if (staff=="VikingMastery_StaffWildbound" && secondary) { Vector3 guardPoint=p.transform.position+p.GetLookDir()*10; if(Physics.Raycast(p.GetEyePoint(),p.GetLookDir(),out var guardHit,30,LayerMask.GetMask("character","character_net","terrain","Default","piece","static_solid"))) guardPoint=guardHit.point; P.Network.Command("guard",guardPoint); return; }
            // Cast point is 3 m ahead, or the first hit within 12 m. Wildbound primary sends a
            // summon with the chosen familiar; any other case sends a grove.
            Vector3 eye=p.GetEyePoint(); Vector3 castPoint=p.transform.position+p.GetLookDir()*3; if(Physics.Raycast(eye,p.GetLookDir(),out var castHit,12,LayerMask.GetMask("terrain","Default","piece","static_solid"))) castPoint=castHit.point;
            P.Network.Cast(staff=="VikingMastery_StaffWildbound" ? "summon" : "grove", castPoint, 0, P.Data.Familiar); return;
        }
        if (staff=="VikingMastery_StaffRenewal")
        {
            if (!secondary)
            {
                Character target=Target(p,15);
                // The target is chosen before paying. Renewal costs 18 eitr with a 3-second
                // cooldown and heals 18 over 6 ticks.
                if(!Spend(p,"renewal",18,3)) return;
                mends.RemoveAll(m=>m.Target==target);
                mends.Add(new Mend{Target=target,Remaining=18,Ticks=6});
                P.Notice="Renewal · "+target.GetHoverName();
            }
            else {
                // Needs a hit within 12 m on a surface whose normal.y is at least 0.65.
                if(!Physics.Raycast(p.GetEyePoint(),p.GetLookDir(),out var hit,12,LayerMask.GetMask("terrain","Default","piece","static_solid")) || hit.normal.y<.65f){P.Notice="Aim at clear, level ground nearby.";return;}
                // The grove costs 30 eitr with a 20-second cooldown and lasts 15 seconds; its
                // visual is also destroyed after 15 seconds.
                if(!Spend(p,"grove",30,20)) return;
                if(grove?.Visual) UnityEngine.Object.Destroy(grove.Visual);
                grove=new Grove{Position=hit.point,Until=Plugin.Now+15}; var prefab=ZNetScene.instance.GetPrefab("vfx_Greydwarf_Shaman_heal"); if(prefab){grove.Visual=UnityEngine.Object.Instantiate(prefab,hit.point,Quaternion.identity);UnityEngine.Object.Destroy(grove.Visual,15);}
                P.Notice="A renewing grove takes root.";
            }
            return;
        }
        if (staff=="VikingMastery_StaffWildbound")
        {
            if (secondary) { foreach (FamiliarLife f in familiars) if(f) f.Recall(p); return; }
            Summon(p);
        }
    }
    /// <summary>
    /// A bear needs its perk, a usable prefab and a recorded Bjorn defeat; the Abomination needs
    /// its perk and its defeat.
    /// </summary>
    internal static string[] Options()
    {
        var options = new List<string>();
        if (P.Has("druid","call_of_the_pack")) options.Add("Wolf");
        if (P.Has("druid","forest_sentinel") && FindBear()!=null && P.Data.Discoveries.Contains("defeated:Bjorn")) options.Add("Bear");
        if (P.Has("druid","ancient_roots") && P.Data.Discoveries.Contains("defeated:Abomination")) options.Add("Abomination");
        if (P.Has("druid","warden_of_the_wild")) options.Add("Pack");
        return options.ToArray();
    }
    internal static GameObject FindBear()
    {
        if (!ZNetScene.instance) return null;
        // First existing prefab, in listed order, that has a MonsterAI.
        return new[]{"Bear","PolarBear","Bjorn"}.Select(name => ZNetScene.instance.GetPrefab(name)).FirstOrDefault(g => g && g.GetComponent<MonsterAI>());
    }
    private static void Summon(Player p)
    {
        string kind=P.Data.Familiar;
        bool warden=P.Has("druid","warden_of_the_wild");
        // The saved choice must still be unlocked.
        if (!Options().Contains(kind)){P.Notice="Choose an unlocked familiar in the Druid tree.";return;}
        if (kind=="Abomination" && p.InInterior()) { P.Notice="The ancient guardian needs open ground."; return; }
        GameObject prefab = kind switch{ "Bear"=>FindBear(), "Abomination"=>ZNetScene.instance.GetPrefab("Abomination"), _=>ZNetScene.instance.GetPrefab("Wolf")};
        if (!prefab) { P.Notice="This guardian is unavailable in this game build."; return; }
        float range = kind=="Abomination" ? 5 : 2;
        // Drops a ray from 5 m above a point 2 m ahead (5 m for the Abomination) and needs level
        // ground within 12 m.
        if (!Physics.Raycast(p.transform.position+p.GetLookDir()*range+Vector3.up*5,Vector3.down,out RaycastHit hit,12,LayerMask.GetMask("terrain","Default","piece","static_solid")) || hit.normal.y<.65f)
        { P.Notice="Your guardian needs clear ground."; return; }
        // Checks clearance above the ground point against pieces and static geometry.
        if (Physics.CheckSphere(hit.point+Vector3.up*(kind=="Abomination"?3:1),kind=="Abomination"?2:.5f,LayerMask.GetMask("piece","static_solid"))) { P.Notice="There is not enough space for that guardian."; return; }
        float cost = kind=="Pack" ? 60 : kind=="Abomination" ? 65 : kind=="Bear" ? 45 : 25;
        if(!Spend(p,"familiar",cost,30)) return;
        // Old familiars are dismissed only once payment has succeeded.
        DismissFamiliars();
        int count = Balance.FamiliarCount(kind,warden);
        double duration = warden ? 120 : P.Has("druid","kindred_bond") ? 90 : 60;
        // If spawning throws, the familiars already made are dismissed and the exception is
        // rethrown.
        try {
            for (int i=0;i<count;i++)
            {
                // Offsets of (i-1)*1.3 give -1.3, 0 and 1.3 m for three familiars.
                GameObject go = UnityEngine.Object.Instantiate(prefab, hit.point+new Vector3((i-1)*1.3f,.3f,0), Quaternion.identity);
                var c=go.GetComponent<Character>(); c.m_faction=Character.Faction.Players; c.SetTamed(true); c.m_name="Wildbound "+(kind=="Pack"?"Wolf":kind);
                // Warden raises health 15% except for the Pack, so a warden bear gets 345.
                float hp=kind=="Abomination"?450:kind=="Bear"?300:kind=="Pack"?90:180; c.SetMaxHealth(hp*(warden&&kind!="Pack"?1.15f:1)); c.SetHealth(c.GetMaxHealth());
                var drops=go.GetComponent<CharacterDrop>(); if(drops) drops.m_drops.Clear();
                var proc=go.GetComponent<Procreation>(); if(proc) UnityEngine.Object.Destroy(proc);
                // Stops the familiar attacking player objects or hunting players, makes it follow
                // the caster, and clears the items it consumes.
                var ai=go.GetComponent<MonsterAI>(); if(ai){ai.m_attackPlayerObjects=false;ai.SetHuntPlayer(false);ai.SetFollowTarget(p.gameObject);ai.m_consumeItems.Clear();}
                var life=go.AddComponent<FamiliarLife>(); life.Owner=p.GetPlayerID();life.Until=Plugin.Now+duration;life.Kind=kind;familiars.Add(life);
            } P.Notice = "The wild answers your call.";
        } catch (Exception) { DismissFamiliars(); throw; }
    }
    internal static void DismissFamiliars()
    {
        // Also asks the network side to dismiss.
        if(P && P.Network!=null && P.Network.Connected && Player.m_localPlayer) P.Network.Command("dismiss",Player.m_localPlayer.transform.position);
        foreach (FamiliarLife f in familiars.ToArray()) if (f) f.Dismiss(); familiars.Clear();
    }
    internal static void Dismiss()
    {
        // Full reset: familiars, grove, mends and all grove timers.
        DismissFamiliars(); if(grove?.Visual) UnityEngine.Object.Destroy(grove.Visual); grove=null; mends.Clear(); groveEntered.Clear(); elderUntil.Clear();
    }
    /// <summary>
    /// Takes over attacks with either druid staff for the local player. Returning false skips the
    /// original, and __result false reports that no attack started.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))] static class StaffActions { static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result) {
        if (!P || !P.Active || __instance != Player.m_localPlayer) return true;
        ItemDrop.ItemData w = __instance.GetCurrentWeapon(); string n = w?.m_dropPrefab ? w.m_dropPrefab.name : "";
        if (n!="VikingMastery_StaffRenewal" && n!="VikingMastery_StaffWildbound") return true; Player p=(Player)__instance;
        // In these states the input is swallowed without casting.
        if (p.IsDead() || p.InDodge() || p.InAttack() || p.IsStaggering()) { __result=false; return false; }
        Cast(p,secondaryAttack,n); __result=false; return false; } }
    [HarmonyPatch(typeof(Character), "OnDeath")] static class Death { static void Prefix(Character __instance) {
        // Reacts only to deaths of AI creatures that are not familiars.
        if (!P || !P.Active || __instance.GetComponent<FamiliarLife>() || !__instance.GetComponent<BaseAI>()) return;
        string name = Utils.GetPrefabName(__instance.gameObject); var hit = Traverse.Create(__instance).Field("m_lastHit").GetValue<HitData>(); if(!P.Network.Connected) AdvancedCombat.Killed(__instance,hit);
        // A Bjorn or Abomination killed by the local player or their familiar is recorded as
        // defeated, which unlocks the options above.
        if ((name=="Abomination"||name=="Bjorn") && hit!=null && (hit.GetAttacker()==Player.m_localPlayer || hit.GetAttacker()?.GetComponent<FamiliarLife>()?.Owner==Player.m_localPlayer.GetPlayerID())) P.Data.Discover("defeated:"+name);
    } }
}

/// <summary>
/// Holds the owner's player ID, the expiry in Plugin.Now seconds, and the kind.
/// </summary>
public sealed class FamiliarLife : MonoBehaviour
{
    /// <summary>
    /// StillSeconds is time since the last move of more than 0.25 m, sampled once per second.
    /// </summary>
    public long Owner; public double Until; public string Kind; private double nextCheck, stillSince; private Vector3 previous; internal double StillSeconds => Plugin.Now-stillSince;
    /// <summary>
    /// Clears the current target through the private field, then follows the owner.
    /// </summary>
    internal void Recall(Player p) { MonsterAI ai=GetComponent<MonsterAI>(); if(ai){ Traverse.Create(ai).Field("m_targetCreature").SetValue(null); ai.SetFollowTarget(p.gameObject);} }
    private void Update()
    {
        if (Plugin.Now < nextCheck) return; nextCheck = Plugin.Now + 1;
        ZNetView view=GetComponent<ZNetView>();
        // When the ZDO is flagged, its values overwrite the fields; Until comes from a long, so it
        // is whole seconds. Only the network owner goes on to the checks below.
        if (view && view.IsValid()) { var z=view.GetZDO(); if(z.GetBool("vs_familiar",false)){Owner=z.GetLong("vs_familiar_owner",0);Until=z.GetLong("vs_familiar_until",0);Kind=z.GetString("vs_familiar_kind","");}
        if(!view.IsOwner()) return; }
        if (Vector3.Distance(previous,transform.position)>.25f){previous=transform.position;stillSince=Plugin.Now;}
        Player p = Player.GetAllPlayers().FirstOrDefault(player => player && player.GetPlayerID()==Owner);
        // Dismissed when the owner is absent or dead, or time is up.
        if (!p || p.IsDead() || Plugin.Now >= Until) { Dismiss(); return; }
        // Recalled when over 80 m from the owner.
        if (Vector3.Distance(transform.position,p.transform.position)>80) Recall(p);
    }
    /// <summary>
    /// Networked objects are destroyed only by their owner, and a server claims ownership first if
    /// needed. Objects without a network view are destroyed directly.
    /// </summary>
    internal void Dismiss() { ZNetView view = GetComponent<ZNetView>(); if (view && view.IsValid()) { if(!view.IsOwner() && ZNet.instance && ZNet.instance.IsServer()) view.ClaimOwnership(); if(view.IsOwner()) view.Destroy(); return; } Destroy(gameObject); }
}
