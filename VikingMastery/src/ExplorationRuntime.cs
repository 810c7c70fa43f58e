/*
 * Lets the local player keep personal map notes on runestones, Vegvisirs, dungeon entrances and
 * known forage plants, and applies several exploration perks. Harmony patches call Offer. Offer
 * either refreshes a note that already exists or stores a pending offer in static fields, which
 * Confirm later turns into a saved note. Both paths end in UpdatePin, which keeps one minimap pin
 * per note key, and Tick re-applies every note's pin on a two-second throttle. Other patches
 * lengthen rest, widen beacon range and add finder hints.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using VikingMastery.Core;
namespace VikingMastery;
internal static class ExplorationRuntime
{
 /// <summary>
 /// Text shown for the pending offer, always "Mark " plus the localized title; Confirm cuts those
 /// five characters off to get the note name.
 /// </summary>
 internal static string OfferLabel = "";
 static string offerKey = "";
 static Vector3 offerPosition;
 static bool offerVisited;
 static string offerObservation="";
 /// <summary>
 /// Pins already added to the current minimap, keyed like the notes, so a note updates its pin
 /// instead of adding a second one.
 /// </summary>
 static readonly Dictionary<string, Minimap.PinData> pins = new();
 /// <summary>
 /// Reads the private static Game.m_noMap through reflection, so notes and pins are off on no-map
 /// worlds or before the minimap exists.
 /// </summary>
 internal static bool MapAllowed => Minimap.instance && !(bool)Traverse.Create(typeof(Game)).Field("m_noMap").GetValue();
 internal static int Day => EnvMan.instance ? Traverse.Create(EnvMan.instance).Method("GetDay").GetValue<int>() : 0;
 internal static void Offer(Component thing,string title,string kind,bool visited=false,string observation="")
 {
  if(!MapAllowed||!Plugin.Instance.Active)return;
  Vector3 point=thing.transform.position;
  // Indoors, only dungeon offers go through.
  if(Player.m_localPlayer.InInterior()&&kind!="dungeon")return;
  // The key is world, kind and the rounded x/z position, so the same object seen again, for
  // example at x 101.4 and z -37.6, maps to "uid:landmark:101:-38" and reuses one note.
  string key=ZNet.instance.GetWorldUID()+":"+kind+":"+Mathf.RoundToInt(point.x)+":"+Mathf.RoundToInt(point.z);
  // A known note is only refreshed and re-pinned; a new place only stages an offer, which needs
  // Confirm to be saved.
  if(Plugin.Instance.Data.Notes.TryGetValue(key,out PersonalNote existing))
  {
   existing.LastDay=Day;
   if(visited)existing.Visited=true;
   if(observation.Length>0&&Plugin.Instance.Has("foraging","herbal_memory"))existing.Observation=observation;
   UpdatePin(key,existing);
  }
  else{OfferLabel="Mark "+Localization.instance.Localize(title);offerPosition=point;offerKey=key;offerVisited=visited;offerObservation=Plugin.Instance.Has("foraging","herbal_memory")?observation:"";}
 }
 internal static void Tick()
 {
  // Pin refresh runs at most once every two seconds.
  if(!MapAllowed||!Plugin.Instance.Active||Plugin.Now<nextPins)return;nextPins=Plugin.Now+2;
  // A new Minimap instance makes the cached PinData references stale, so the cache is dropped and
  // pins are re-added.
  if(pinMap!=Minimap.instance){pins.Clear();pinMap=Minimap.instance;}
  foreach(var note in Plugin.Instance.Data.Notes)if(note.Value.World==ZNet.instance.GetWorldUID())UpdatePin(note.Key,note.Value);
 }
 internal static void Confirm()
 {var p=Plugin.Instance;if(!p||!p.Active||!MapAllowed||offerKey.Length==0)return;
  // The notebook holds at most 2000 notes; at the cap the offer stays pending and a notice is
  // shown.
  if(p.Data.Notes.Count>=2000){p.Notice="The personal notebook is full.";return;}
  // OfferLabel[5..] removes the "Mark " prefix, so "Mark Runestone" is saved as "Runestone".
  var note=new PersonalNote{World=ZNet.instance.GetWorldUID(),X=offerPosition.x,Y=offerPosition.y,Z=offerPosition.z,Name=OfferLabel[5..],FirstDay=Day,LastDay=Day,Visited=offerVisited,Observation=offerObservation};
  p.Data.Notes[offerKey]=note;UpdatePin(offerKey,note);p.Save();OfferLabel="";offerKey="";
 }
 [HarmonyPatch]
 static class Discover
 {
  static IEnumerable<MethodBase> TargetMethods(){yield return AccessTools.Method(typeof(RuneStone),"Interact");yield return AccessTools.Method(typeof(Vegvisir),"Interact");yield return AccessTools.Method(typeof(Teleport),"Interact");}
  /// <summary>
  /// Stores the player position before the interaction; Postfix does not use it.
  /// </summary>
  static void Prefix(Component __instance,out Vector3 __state){__state=Player.m_localPlayer?Player.m_localPlayer.transform.position:Vector3.zero;}
  static void Postfix(Component __instance,Humanoid __0,bool __result,Vector3 __state)
  {var p=Plugin.Instance;if(!p||!p.Active||__0!=Player.m_localPlayer||!__result)return;
   // Teleport interactions are recorded as visited dungeon notes named after the root prefab, and
   // never fall through to the landmark branch.
   if(__instance is Teleport){if(p.Has("exploration","careful_record")){string name=Utils.GetPrefabName(__instance.transform.root.gameObject);Offer(__instance,name,"dungeon",true);}return;}
   if(p.Has("exploration","landmark_memory"))Offer(__instance,__instance is RuneStone?"Runestone":"Vegvisir","landmark");
  }
 }
 [HarmonyPatch(typeof(Pickable),"GetHoverText")]
 static class Plants
 {
  static void Postfix(Pickable __instance)
  {
   // Only common berries and mushrooms within five units of the player qualify.
   var p=Plugin.Instance;if(!p||!p.Active||!p.Has("foraging","botanists_notes")||!__instance.m_itemPrefab||!ForagingPerks.Common.Contains(__instance.m_itemPrefab.name)||Vector3.Distance(Player.m_localPlayer.transform.position,__instance.transform.position)>5)return;
   var drop=__instance.m_itemPrefab.GetComponent<ItemDrop>();if(!drop||!Player.m_localPlayer.IsMaterialKnown(drop.m_itemData.m_shared.m_name))return;
   // The picked state at hover time becomes the observation, which Offer keeps only with the
   // herbal_memory perk.
   string state=__instance.GetPicked()?"Picked when last seen":"Ready when last seen";Offer(__instance,drop.m_itemData.m_shared.m_name,"plant",false,state);
  }
 }
 [HarmonyPatch(typeof(SE_Rested),"Setup")]
 static class SurveyRest
 {
  /// <summary>
  /// Adds 120 seconds to both rest timers at most once per in-game day, needs at least 16 counted
  /// new tiles, and then clears that count.
  /// </summary>
  static void Postfix(SE_Rested __instance,Character character){var p=Plugin.Instance;if(!p||!p.Active||character!=Player.m_localPlayer||!p.Has("exploration","surveyors_rest")||PerkState.Count("new_tiles")<16||p.Data.LastSurveyDay==Day)return;p.Data.LastSurveyDay=Day;__instance.m_baseTTL+=120;__instance.m_ttl+=120;PerkState.Clear("new_tiles");}
 }
 [HarmonyPatch(typeof(Beacon),"FindClosestBeaconInRange")]
 static class BeaconRange
 {
  static void Prefix(out Dictionary<Beacon,float> __state)
  {__state=null;var p=Plugin.Instance;if(!p||!p.Active||!Player.m_localPlayer.GetSEMan().HaveStatusEffect("Wishbone".GetStableHashCode()))return;float bonus=(p.Has("exploration","listening_earth")?.1f:0)+(p.Has("exploration","seeker_of_secrets")?.15f:0);if(bonus==0)return;__state=new();foreach(var b in Object.FindObjectsOfType<Beacon>()){var traverse=Traverse.Create(b).Field("m_range");float old=traverse.GetValue<float>();__state[b]=old;traverse.SetValue(old*(1+bonus));}}
  /// <summary>
  /// Runs even when the original throws, so each surviving beacon gets its range back and the
  /// larger range lasts only for this one call.
  /// </summary>
  static System.Exception Finalizer(Dictionary<Beacon,float> __state,System.Exception __exception){if(__state!=null)foreach(var b in __state)if(b.Key)Traverse.Create(b.Key).Field("m_range").SetValue(b.Value);return __exception;}
 }
 [HarmonyPatch(typeof(SE_Finder),"UpdateStatusEffect")]
 static class Hints
 {
  static void Postfix(SE_Finder __instance)
  {var p=Plugin.Instance;if(!p||!p.Active||ProfessionHooks.StationarySeconds<3||Plugin.Now<hintAt)return;var b=Traverse.Create(__instance).Field("m_beacon").GetValue<Beacon>();if(!b)return;hintAt=Plugin.Now+8;var offset=b.transform.position-Player.m_localPlayer.transform.position;
   // The larger horizontal axis picks the direction: an offset of x 3, z -10 gives "south".
   if(p.Has("exploration","measured_signal")){string dir=Mathf.Abs(offset.x)>Mathf.Abs(offset.z)?(offset.x>0?"east":"west"):(offset.z>0?"north":"south");Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,"A faint pull to the "+dir+".");}
   if(p.Has("exploration","seeker_of_secrets")){var timer=Traverse.Create(__instance).Field("m_pingTimer");timer.SetValue(timer.GetValue<float>()+.2f);}
  }
 }
 static double hintAt,nextPins,explorationStarted;
 /// <summary>
 /// Exploring is true while new terrain was seen in the last 10 seconds and the current streak has
 /// lasted 20 seconds. A gap over 10 seconds restarts the streak.
 /// </summary>
 static double lastNew;internal static bool Exploring=>lastNew>0&&Plugin.Now-lastNew<10&&Plugin.Now-explorationStarted>=20;internal static void NewTerrain(){if(Plugin.Now-lastNew>10)explorationStarted=Plugin.Now;lastNew=Plugin.Now;PerkState.Chain("new_tiles",16,600);var p=Plugin.Instance;if(p.Has("exploration","first_footsteps")&&p.Data.Trigger("first_footsteps",Plugin.Now,120))PerkState.Grant("discovery_run",30,.08f);}
 static Minimap pinMap;
 static void UpdatePin(string key,PersonalNote note)
 {if(!MapAllowed||note.World!=ZNet.instance.GetWorldUID())return;
  string text=note.Name+(note.Visited?" · Visited":"");
  // With the perks the text grows to something like "Runestone · Visited · Day 3 / 7 · Ready when
  // last seen".
  if(Plugin.Instance.Has("exploration","read_the_ruins"))text+=" · Day "+note.FirstDay+" / "+note.LastDay;
  if(Plugin.Instance.Has("foraging","herbal_memory")&&note.Observation.Length>0)text+=" · "+note.Observation;
  if(pins.TryGetValue(key,out Minimap.PinData pin))pin.m_name=text;else pins[key]=Minimap.instance.AddPin(new Vector3(note.X,note.Y,note.Z),Minimap.PinType.Icon3,text,true,false,0,default);
 }}
