/*
 * Changes the mount's stamina drain, stamina regen and run speed for the local rider during each
 * UpdateRiding, and a finalizer restores them. Static timestamps for sprint start, sprint end and
 * ride start are shared across updates, and dismounting resets the ride state. A separate patch
 * cuts damage to the local player's mount.
 */
using HarmonyLib; using UnityEngine; namespace VikingMastery { internal static class RidingPerks { static Plugin P=>Plugin.Instance; static double sprintStarted,lastSprint,travelStarted;static bool sprinting;
 /// <summary>
 /// Running means m_speed converts to the string "Run". A travelStarted of 0 means a new ride, and
 /// the current time is stored on the first update. back_in_stride fires only if the previous
 /// sprint ended 3 or more seconds ago. Math.Max(1, ...) guards against a zero max stamina. Regen
 /// is multiplied by one plus the bonus, so 0.10 plus long_ride's 0.15 gives ×1.25. open_trail
 /// needs 5 seconds of continuous running.
 /// </summary>
 [HarmonyPatch(typeof(Sadle),"UpdateRiding")] static class Ride{ static void Prefix(Sadle __instance,out float[] __state){__state=null; if(!P||!P.Active||Player.m_localPlayer.GetDoodadController()!=__instance)return; var t=Traverse.Create(__instance); var c=__instance.GetCharacter(); if(!c)return; bool running=t.Field("m_speed").GetValue()?.ToString()=="Run"; if(travelStarted==0)travelStarted=Plugin.Now; if(running&&!sprinting){sprintStarted=Plugin.Now; if(P.Has("riding","back_in_stride")&&Plugin.Now-lastSprint>=3)PerkState.Grant("ride_start",2,.20f);} if(!running&&sprinting)lastSprint=Plugin.Now; sprinting=running; var drain=t.Field("m_runStaminaDrain");var regen=t.Field("m_staminaRegen");var speed=Traverse.Create(c).Field("m_runSpeed"); __state=new[]{drain.GetValue<float>(),regen.GetValue<float>(),speed.GetValue<float>()}; double reduction=P.Effect("riding","ride_cost")+PerkState.Amount("ride_start"); if(P.Has("riding","measured_gallop")&&__instance.GetStamina()/Mathf.Max(1,__instance.GetMaxStamina())>.7f)reduction+=.08; drain.SetValue(__state[0]*(1-(float)Core.Balance.Reduction(reduction))); double bonus=P.Effect("riding","ride_regen")+(P.Has("riding","long_ride")&&Plugin.Now-travelStarted>=10?.15:0); regen.SetValue(__state[1]*(1+(float)bonus)); if(running&&P.Has("riding","open_trail")&&Plugin.Now-sprintStarted>=5)speed.SetValue(__state[2]*1.05f); }
 /// <summary>
 /// Run speed is restored only if the mount's character still exists. Returning __exception keeps
 /// any exception from UpdateRiding.
 /// </summary>
 static System.Exception Finalizer(Sadle __instance,float[] __state,System.Exception __exception){if(__state!=null){var t=Traverse.Create(__instance);t.Field("m_runStaminaDrain").SetValue(__state[0]);t.Field("m_staminaRegen").SetValue(__state[1]);var c=__instance.GetCharacter();if(c)Traverse.Create(c).Field("m_runSpeed").SetValue(__state[2]);}return __exception;} }
 /// <summary>
 /// Clearing travelStarted and sprinting makes the next mount start long_ride and sprint timing
 /// from scratch.
 /// </summary>
 [HarmonyPatch(typeof(Sadle),"OnUseStop")] static class Dismount{ static void Postfix(Player player){if(P&&P.Active&&player==Player.m_localPlayer){travelStarted=0;sprinting=false;if(P.Has("riding","careful_dismount"))PerkState.Grant("dismount_fall",3,.15f);}} }
 /// <summary>
 /// Damage is cut only when the hit character is the mount the local player is riding. The cut is
 /// the larger of trusted_companion's 0.05 and the mount_guard amount. The Trigger key includes the
 /// mount's ZDOID, so each mount has its own window.
 /// </summary>
 [HarmonyPatch(typeof(Character),"RPC_Damage")] static class MountDamage{ static void Prefix(Character __instance,HitData hit){ if(!P||!P.Active||!(Player.m_localPlayer.GetDoodadController() is Sadle mount)||!mount||mount.GetCharacter()!=__instance)return; double reduction=P.Has("riding","trusted_companion")?.05:0; if(P.Has("riding","bonded_beast")&&__instance.GetHealthPercentage()<.3f&&P.Data.Trigger("bonded_beast:"+__instance.GetZDOID(),Plugin.Now,60))PerkState.Grant("mount_guard",5,.15f); reduction=System.Math.Max(reduction,PerkState.Amount("mount_guard"));hit.m_damage.Modify(1-(float)reduction);} }
} }
