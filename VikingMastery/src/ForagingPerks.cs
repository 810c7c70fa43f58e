/*
 * Adds foraging perks for six common berries and mushrooms. The Harvest patch counts a pick only
 * when the pickable went from ready to picked, and it ignores repeat pick events by their object
 * ID and pick time. It then can spawn a bonus item and track recently picked kinds. A hover-text
 * patch shows how far a picked plant has regrown.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
namespace VikingMastery;
internal static class ForagingPerks
{
 internal static readonly HashSet<string> Common=new(){"Raspberry","Blueberries","Cloudberry","Mushroom","MushroomYellow","MushroomBlue"};
 static Plugin P=>Plugin.Instance;static readonly HashSet<string> harvestChain=new();static readonly Dictionary<string,double> varied=new();
 [HarmonyPatch(typeof(Pickable),"Interact")]
 static class Harvest
 {
  /// <summary>
  /// Records whether the plant was pickable before Interact, so the Postfix counts only a real
  /// pick.
  /// </summary>
  static void Prefix(Pickable __instance,out bool __state)=>__state=__instance.CanBePicked();
  static void Postfix(Pickable __instance,Humanoid __0,bool __result,bool __state)
  {
   if(!P||!P.Active||__0!=Player.m_localPlayer||!__state||!__result||!__instance.GetPicked()||!__instance.m_itemPrefab)return;
   string prefab=__instance.m_itemPrefab.name;if(!Common.Contains(prefab))return;
   var view=__instance.GetComponent<ZNetView>();if(!view||!view.IsValid())return;
   // The ID joins the object's ZDO uid and its stored pick time, so one picking of one plant is
   // counted once.
   string uid=view.GetZDO().m_uid.ToString();string id=uid+":"+Traverse.Create(__instance).Field("m_pickedTime").GetValue<long>();if(!P.Data.Discover("yield:"+id))return;
   // harvestChain is a set of distinct plant uids. Once it holds ten, a bountiful_trail harvest
   // gives a guaranteed extra and resets the chain. Otherwise sure_harvest gives a 5% chance, or
   // 10% with seasoned_hands.
   bool chain=P.Has("foraging","bountiful_trail")&&harvestChain.Count>=10;bool extra=chain||P.Has("foraging","sure_harvest")&&Random.value<(P.Has("foraging","seasoned_hands")?.10f:.05f);if(chain)harvestChain.Clear();else harvestChain.Add(uid);
   if(extra){var item=Object.Instantiate(__instance.m_itemPrefab,__instance.transform.position+Vector3.up*.5f,Quaternion.identity).GetComponent<ItemDrop>();if(item)item.m_itemData.m_stack=1;}
   // Kinds not picked for 30 seconds are dropped. Three different kinds within that time grant the
   // travel speed buff, at most once every 30 seconds.
   foreach(string old in varied.Where(k=>Plugin.Now-k.Value>30).Select(k=>k.Key).ToArray())varied.Remove(old);varied[prefab]=Plugin.Now;
   if(varied.Count>=3&&P.Has("foraging","trail_rhythm")&&P.Data.Trigger("trail_rhythm",Plugin.Now,30))PerkState.Grant("travel_speed",10,.05f);
  }
 }
 [HarmonyPatch(typeof(Pickable),"GetHoverText")]
 static class Regrowth
 {
  static void Postfix(Pickable __instance,ref string __result)
  {
   // pickedTime is read as DateTime ticks. Progress is elapsed minutes over respawn minutes, so
   // 120 of 300 gives 0.4, shown as "Recovering".
   if(!P||!P.Active||!P.Has("foraging","patient_return")||!__instance.GetPicked()||__instance.m_respawnTimeMinutes<=0)return;long pickedTime=Traverse.Create(__instance).Field("m_pickedTime").GetValue<long>();if(pickedTime<=0||!ZNet.instance)return;double progress=(ZNet.instance.GetTime()-new System.DateTime(pickedTime)).TotalMinutes/__instance.m_respawnTimeMinutes;
   __result+="\n"+(progress<.33?"Recently picked":progress<.8?"Recovering":"Nearly ready");
  }
 }
}
