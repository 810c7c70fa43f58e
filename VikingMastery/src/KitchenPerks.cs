/*
 * Gives players with heat_sense extra time on a cooking-station slot before food burns. When food
 * is placed, a margin is stored per slot on the station's ZDO, and a transpiler adds it to a 2f
 * constant inside UpdateCooking. Collecting food and eating in shelter grant timed buffs.
 */
using System.Collections.Generic; using System.Linq; using System.Reflection.Emit; using HarmonyLib; using UnityEngine; namespace VikingMastery { internal static class KitchenPerks { static Plugin P=>Plugin.Instance;
 /// <summary>
 /// Returns the original constant plus the slot's margin, so 2 becomes 2.25 with heat_sense. An
 /// invalid view or an unset key leaves it unchanged.
 /// </summary>
 internal static float Overcook(float original,CookingStation station,int slot){var z=station.GetComponent<ZNetView>();return z&&z.IsValid()?original+z.GetZDO().GetFloat("vs_cook_margin_"+slot,0):original;}
 /// <summary>
 /// The free slot is read in the prefix, before the original fills it, so the postfix knows which
 /// slot got the item. A player ID of 0 means the sender could not be mapped, and nothing is
 /// stored. Only the owner writes the ZDO.
 /// </summary>
 [HarmonyPatch(typeof(CookingStation),"RPC_AddItem")] static class PlaceFood{ static void Prefix(CookingStation __instance,long sender,out(int slot,long player)__state){int slot=Traverse.Create(__instance).Method("GetFreeSlot").GetValue<int>();__state=(slot,Plugin.Instance?.Network?.PlayerForPeer(sender)??0);} static void Postfix(CookingStation __instance,(int slot,long player)__state){var z=__instance.GetComponent<ZNetView>();if(__state.slot<0||__state.player==0||!z||!z.IsValid()||!z.IsOwner())return;z.GetZDO().Set("vs_cook_owner_"+__state.slot,__state.player);var r=P.Network.Build(__state.player);z.GetZDO().Set("vs_cook_margin_"+__state.slot,r?.Rank("cooking","heat_sense")>0?.25f:0f);} }
 /// <summary>
 /// After every float constant equal to 2, the station and local 2 are pushed and Overcook is
 /// called. That replaces the constant on the stack with Overcook(2, station, local 2).
 /// </summary>
 [HarmonyPatch(typeof(CookingStation),"UpdateCooking")] static class BurningMargin{ static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source){ foreach(var instruction in source){yield return instruction;if(instruction.opcode==OpCodes.Ldc_R4&&instruction.operand is float value&&Mathf.Abs(value-2f)<.0001f){yield return new CodeInstruction(OpCodes.Ldarg_0);yield return new CodeInstruction(OpCodes.Ldloc_2);yield return new CodeInstruction(OpCodes.Call,AccessTools.Method(typeof(KitchenPerks),"Overcook"));}}} }
 /// <summary>
 /// A state of -1 marks interactions that do not qualify. A higher total stack count afterwards
 /// means something entered the inventory.
 /// </summary>
 [HarmonyPatch(typeof(CookingStation),"OnInteract")] static class Collect{ static void Prefix(CookingStation __instance,Humanoid user,out int __state)=>__state=user==Player.m_localPlayer&&P&&P.Active ? Player.m_localPlayer.GetInventory().GetAllItems().Sum(i=>i.m_stack):-1; static void Postfix(Humanoid user,int __state,bool __result){if(__state>=0&&__result&&user==Player.m_localPlayer&&Player.m_localPlayer.GetInventory().GetAllItems().Sum(i=>i.m_stack)>__state&&P.Has("cooking","master_of_the_hearth"))PerkState.Grant("hearth_craft",10,.20f);} }
 /// <summary>
 /// The buff needs both a successful meal and shelter at the moment of eating.
 /// </summary>
 [HarmonyPatch(typeof(Player),"EatFood")] static class Supper{ static void Postfix(Player __instance,bool __result){if(P&&P.Active&&__result&&__instance==Player.m_localPlayer&&__instance.InShelter()&&P.Has("cooking","roadside_supper"))PerkState.Grant("supper_regen",60,.05f);} }
} }
