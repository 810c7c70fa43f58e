/*
 * Carries healing done by a heal-staff prefab over to this mod's druid tree. The local staff's
 * area hit sends an external_druid_heal support message. Handle checks that message and records
 * the healed player for a time window. A later external_druid_xp message from that player then
 * gives the healer a small druid XP award.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingMastery.Core;
namespace VikingMastery;

internal static class ExternalDruidSupport
{
 /// <summary>
 /// Healed player ID mapped to the healer and the time until which XP reports from that player
 /// count.
 /// </summary>
 static readonly Dictionary<long,(long healer,double until)> recipients=new();
 internal static void Handle(AuthorityProfile sender,Envelope message)
 {
  var network=Plugin.Instance.Network;
  if(message.Choice=="external_druid_heal")
  {
   var healer=Player.GetAllPlayers().FirstOrDefault(p=>p&&p.GetPlayerID()==sender.Player);
   var target=Player.GetAllPlayers().FirstOrDefault(p=>p&&p.GetPlayerID()==message.Target);
   // The heal counts only if both players are found, the target is alive and not in PvP, and they
   // are within 20 units.
   if(!healer||!target||target.IsDead()||target.IsPVPEnabled()||Vector3.Distance(healer.transform.position,target.transform.position)>20)return;
   var weapon=healer.GetCurrentWeapon();if(weapon?.m_dropPrefab==null||weapon.m_dropPrefab.name!="BMP_HealStaff")return;
   // Uses the staff's cooldown effect length plus two seconds, clamped to 2–60, or 12 when that
   // effect cannot be found.
   float duration=12;var status=ObjectDB.instance?Traverse.Create(ObjectDB.instance).Method("GetStatusEffect","healstaff_cooldown".GetStableHashCode()).GetValue<StatusEffect>():null;if(status)duration=Mathf.Clamp(status.m_ttl+2,2,60);
   recipients[message.Target]=(sender.Player,Plugin.Now+duration);
   network.NotifyPlayer(message.Target,new Envelope{Op="buff",Choice="druid_external",Duration=duration,Eitr=sender.State.Rank("druid","gentle_renewal")>0?.10f:0});
   network.NotifyPlayer(message.Target,new Envelope{Op="buff",Choice="druid_external_low",Duration=duration,Eitr=sender.State.Rank("druid","deep_spring")>0?.20f:0});
  }
  // A report counts only inside the recipient's window and with a finite amount in (0, 100]. The
  // healer gets min(5, amount) × 0.05 XP, at most once every two seconds, so 40 gives 0.25.
  if(message.Choice=="external_druid_xp"&&recipients.TryGetValue(sender.Player,out var grant)&&grant.until>Plugin.Now&&WireLimits.Finite(message.Eitr)&&message.Eitr>0&&message.Eitr<=100)
  {var profile=network.Authority(grant.healer);if(profile!=null&&profile.State.Trigger("druid_heal_xp",Plugin.Now,2))network.NotifyPlayer(grant.healer,new Envelope{Op="xp",Tree="druid",Eitr=Mathf.Min(5,message.Eitr)*.05f});}
 }
 [HarmonyPatch(typeof(Aoe),"OnHit")]
 static class NativeHealingHit
 {
  static void Postfix(Aoe __instance,Collider collider,bool __result)
  {
   var p=Plugin.Instance;if(!p||!p.Active||!p.Network.Connected||!__result||Utils.GetPrefabName(__instance.gameObject)!="BMP_Staff_Heal_AOE")return;
   if(Traverse.Create(__instance).Field("m_owner").GetValue<Character>()!=Player.m_localPlayer)return;
   var target=collider?collider.GetComponentInParent<Player>():null;if(target)p.Network.Support(new Envelope{Op="support",Choice="external_druid_heal",Target=target.GetPlayerID()});
  }
 }
}
