/*
 * Scales the stamina and line-speed fields of the local player's fishing float for the span of one
 * FixedUpdate, then puts the saved values back, so perk bonuses never build up on the component
 * between frames. The casts dictionary, keyed by float instance ID, holds where and when each cast
 * began. A successful catch grants a fresh_cast amount that the reeling prefix adds to its cost
 * reduction, and the destroy prefix drops the float's cast entry.
 */
using System.Collections.Generic; using HarmonyLib; using UnityEngine; namespace VikingMastery { internal static class FishingPerks { static Plugin P => Plugin.Instance; static readonly Dictionary<int,(Vector3 pos,double started)> casts=new Dictionary<int,(Vector3,double)>();
 /// <summary>
 /// A cast entry restarts when the player is more than 3 units from where it was recorded, so
 /// patient_shore needs 10 seconds near one spot. The cost terms are summed before
 /// Core.Balance.Reduction turns them into a factor on pull stamina; final_pull and patient_shore
 /// together add 0.30 to that sum. The old_hand calls to Ready and Trigger run only while the
 /// earlier conditions still hold, because &amp;&amp; short-circuits.
 /// </summary>
 [HarmonyPatch(typeof(FishingFloat),"FixedUpdate")] static class Reeling{ static void Prefix(FishingFloat __instance,out float[] __state){__state=null; if(!P||!P.Active||Traverse.Create(__instance).Method("GetOwner").GetValue<Character>()!=Player.m_localPlayer)return; var p=Player.m_localPlayer; int id=__instance.GetInstanceID(); if(!casts.TryGetValue(id,out var cast)||Vector3.Distance(cast.pos,p.transform.position)>3){cast=(p.transform.position,Plugin.Now);casts[id]=cast;} __state=new[]{__instance.m_pullStaminaUse,__instance.m_hookedStaminaPerSec,__instance.m_hookedStaminaPerSecMaxSkill,__instance.m_pullLineSpeed,__instance.m_pullLineSpeedMaxSkill}; double cost=P.Effect("fishing","fishing_cost")+PerkState.Amount("fresh_cast"); var fish=__instance.GetCatch(); if(fish&&P.Has("fishing","final_pull")&&Vector3.Distance(p.transform.position,fish.transform.position)<=4)cost+=.20; if(P.Has("fishing","patient_shore")&&Plugin.Now-cast.started>=10)cost+=.10; __instance.m_pullStaminaUse*=1-(float)Core.Balance.Reduction(cost); float line=P.Has("fishing","strong_line")?.9f:1; __instance.m_hookedStaminaPerSec*=line;__instance.m_hookedStaminaPerSecMaxSkill*=line; if(fish&&P.Has("fishing","steady_retrieve")&&ProfessionHooks.StationarySeconds>=1){__instance.m_pullLineSpeed*=1.08f;__instance.m_pullLineSpeedMaxSkill*=1.08f;} if(fish&&P.Has("fishing","old_hand")&&p.GetStaminaPercentage()<.15f&&P.Data.Ready("old_hand",Plugin.Now)&&P.Data.Trigger("fish_rescue:"+fish.GetInstanceID(),Plugin.Now,86400)&&P.Data.Trigger("old_hand",Plugin.Now,60))p.AddStamina(10); }
 /// <summary>
 /// Harmony runs the finalizer even when FixedUpdate throws, so the five fields are restored in the
 /// order they were saved. A null state means the prefix changed nothing. Returning __exception
 /// passes any exception on unchanged.
 /// </summary>
 static System.Exception Finalizer(FishingFloat __instance,float[] __state,System.Exception __exception){if(__state!=null){__instance.m_pullStaminaUse=__state[0];__instance.m_hookedStaminaPerSec=__state[1];__instance.m_hookedStaminaPerSecMaxSkill=__state[2];__instance.m_pullLineSpeed=__state[3];__instance.m_pullLineSpeedMaxSkill=__state[4];}return __exception;} }
 /// <summary>
 /// Only a non-empty result counts as a catch.
 /// </summary>
 [HarmonyPatch(typeof(FishingFloat),"Catch")] static class Caught{ static void Postfix(FishingFloat __instance,Character owner,string __result){ if(P&&P.Active&&owner==Player.m_localPlayer&&!string.IsNullOrEmpty(__result)&&P.Has("fishing","fresh_cast"))PerkState.Grant("fresh_cast",30,.10f); } }
 /// <summary>
 /// Without this removal, entries for destroyed floats would stay in the dictionary.
 /// </summary>
 [HarmonyPatch(typeof(FishingFloat),"OnDestroy")] static class Cleanup{ static void Prefix(FishingFloat __instance)=>casts.Remove(__instance.GetInstanceID()); }
} }
