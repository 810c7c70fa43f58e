/*
 * Sets what druid familiars (objects with FamiliarLife) may hit and how much damage they deal and
 * take. Character damage, stagger, structure damage and death are each patched. Mastery reads the
 * owner's warden_of_the_wild rank from the network build. The marked dictionary links a wolf or
 * pack hit to its owner, so the owner takes less damage from that enemy for three seconds.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
namespace VikingMastery;
internal static class FamiliarSafety
{
 static readonly Dictionary<long,(Character target,double until)> marked=new();
 static bool Mastery(long owner)=>Plugin.Instance?.Network?.Build(owner)?.Rank("druid","warden_of_the_wild")>0;
 [HarmonyPatch(typeof(Character),"Damage")]
 static class Combat
 {
  static bool Prefix(Character __instance,HitData hit)
  {
   if(!Plugin.Instance||hit==null)return true;var attacker=hit.GetAttacker();var life=attacker?attacker.GetComponent<FamiliarLife>():null;var target=__instance.GetComponent<FamiliarLife>();
   if(life)
   {
    // Returning false cancels the hit, so familiars never damage players, tamed creatures or
    // non-enemies.
    if(__instance.IsPlayer()||__instance.IsTamed()||!BaseAI.IsEnemy(attacker,__instance))return false;
    // Outgoing damage is cut by kind: Pack to 60%, Abomination 65%, Bear 75%; other kinds are
    // unchanged.
    hit.m_damage.Modify(life.Kind=="Pack"?.6f:life.Kind=="Abomination"?.65f:life.Kind=="Bear"?.75f:1f);
    if(Mastery(life.Owner)&&(life.Kind=="Wolf"||life.Kind=="Pack"))marked[life.Owner]=(__instance,Plugin.Now+3);
    if(Plugin.Instance.Active&&Player.m_localPlayer.GetPlayerID()==life.Owner&&Plugin.Instance.Data.Trigger("familiar_combat_xp",Plugin.Now,4))Plugin.Instance.Award("druid",.15f);
   }
   // The owner takes 8% less damage from the last enemy their wolf or pack hit, while the
   // three-second mark lasts.
   if(__instance is Player receiver&&marked.TryGetValue(receiver.GetPlayerID(),out var mark)&&attacker&&mark.target==attacker&&Plugin.Now<mark.until)hit.m_damage.Modify(.92f);
   if(target&&Mastery(target.Owner)&&target.Kind=="Abomination"&&target.StillSeconds>=3)hit.m_damage.Modify(.85f);
   return true;
  }
 }
 [HarmonyPatch(typeof(Character),"AddStaggerDamage")]
 static class BearGuard
 {
  static void Prefix(Character __instance,ref float __0)
  {
   if(__instance is not Player player||!Mastery(player.GetPlayerID()))return;
   // Stagger on a mastery owner drops by 8% while one of their bears is within six units.
   if(Object.FindObjectsOfType<FamiliarLife>().Any(f=>f&&f.Owner==player.GetPlayerID()&&f.Kind=="Bear"&&Vector3.Distance(f.transform.position,player.transform.position)<=6))__0*=.92f;
  }
 }
 [HarmonyPatch]
 static class Structures
 {
  /// <summary>
  /// Each listed type is looked up by name, and types or Damage(HitData) overloads that are not
  /// found are skipped.
  /// </summary>
  static IEnumerable<MethodBase> TargetMethods(){foreach(string type in new[]{"WearNTear","TreeBase","TreeLog","Destructible","MineRock","MineRock5"}){var target=AccessTools.TypeByName(type);var method=target==null?null:AccessTools.Method(target,"Damage",new[]{typeof(HitData)});if(method!=null)yield return method;}}
  static bool Prefix(HitData __0){var attacker=__0?.GetAttacker();return !attacker||!attacker.GetComponent<FamiliarLife>();}
 }
 [HarmonyPatch(typeof(Character),"OnDeath")]
 static class Death
 {
  /// <summary>
  /// Death sets a 15-second familiar cooldown and never shortens a later one. Only the network
  /// authority stores the profile.
  /// </summary>
  static void Prefix(Character __instance)
  {var life=__instance.GetComponent<FamiliarLife>();if(!life||!Plugin.Instance)return;var network=Plugin.Instance.Network;var profile=network.Build(life.Owner);if(profile==null)return;double until=Plugin.Now+15;if(!profile.Cooldowns.TryGetValue("familiar",out double old)||old<until)profile.Cooldowns["familiar"]=until;if(network.IsAuthority)network.Store(network.Authority(life.Owner));}
 }
}
