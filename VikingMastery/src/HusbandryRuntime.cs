/*
 * Tracks one bonded companion per local player by writing the player's ID to a "vs_keeper" long on
 * the animal's ZDO. When the network is connected, bonding and recall go through CompanionNetwork,
 * and Tick and the damage patch do nothing. Tick finds the companion again from the ZDO value,
 * clears the bond when the perk is gone, and heals the animal out of combat. The damage patch
 * updates lastCombat and cuts damage, and feeding a tame awards skill.
 */
using System.Collections.Generic; using System.Linq; using HarmonyLib; using UnityEngine; namespace VikingMastery { internal static class HusbandryRuntime { static Plugin P=>Plugin.Instance; static Character companion; static double nextTick,lastCombat;
 /// <summary>
 /// Candidates must be living tames with a Tameable and no FamiliarLife, within 6 units, and the
 /// nearest one wins. ZDO writes need ownership. A keeper of 0 means unclaimed, and a keeper equal
 /// to the player's own ID lets them bond again. The old companion's keeper is cleared only if this
 /// client owns it. Setting lastCombat to now delays quiet recovery for 10 seconds after bonding.
 /// </summary>
 internal static string BondNearest(){if(!P||!P.Active||!P.Has("animal_husbandry","chosen_companion"))return"Learn Chosen Companion first.";var p=Player.m_localPlayer;var tame=Character.GetAllCharacters().Where(c=>c&&c.IsTamed()&&!c.IsDead()&&!c.GetComponent<FamiliarLife>()&&c.GetComponent<Tameable>()&&Vector3.Distance(c.transform.position,p.transform.position)<6).OrderBy(c=>Vector3.Distance(c.transform.position,p.transform.position)).FirstOrDefault();if(!tame)return"Stand near the tame you want to bond with.";if(P.Network.Connected){CompanionNetwork.Request("bond",tame);return"Requested companion bond.";}var z=tame.GetComponent<ZNetView>();if(!z||!z.IsValid()||!z.IsOwner())return"Wait for ownership of the nearby animal.";long old=z.GetZDO().GetLong("vs_keeper",0);if(old!=0&&old!=p.GetPlayerID())return"That animal already has a keeper.";if(companion){var oz=companion.GetComponent<ZNetView>();if(oz&&oz.IsValid()&&oz.IsOwner())oz.GetZDO().Set("vs_keeper",0L);}z.GetZDO().Set("vs_keeper",p.GetPlayerID());companion=tame;lastCombat=Plugin.Now;return"Bonded with "+tame.GetHoverName()+".";}
 /// <summary>
 /// With the network connected, the request goes out with a null target. Offline, recall only sets
 /// the follow target, and only if the companion has a MonsterAI.
 /// </summary>
 internal static void Recall(){if(!P||!P.Active||!P.Has("animal_husbandry","familiar_voice"))return;if(P.Network.Connected){CompanionNetwork.Request("recall",null);return;}if(!companion)return;var ai=companion.GetComponent<MonsterAI>();if(ai)ai.SetFollowTarget(Player.m_localPlayer.gameObject);}
 /// <summary>
 /// nextTick limits the work to once every 5 seconds. When the chosen_companion perk is gone, the
 /// keeper mark is cleared if this client owns the animal. Each tick heals 1% of max health, so a
 /// 200-health animal gains 2 every 5 seconds while it is not hungry and has been out of combat for
 /// 10 seconds.
 /// </summary>
 internal static void Tick(){if(!P||!P.Active||P.Network.Connected||Plugin.Now<nextTick)return;nextTick=Plugin.Now+5;if(!P.Has("animal_husbandry","chosen_companion")){if(companion){var z=companion.GetComponent<ZNetView>();if(z&&z.IsValid()&&z.IsOwner())z.GetZDO().Set("vs_keeper",0L);}companion=null;return;}if(!companion)companion=Character.GetAllCharacters().FirstOrDefault(c=>c&&c.IsTamed()&&!c.GetComponent<FamiliarLife>()&&c.GetComponent<ZNetView>()?.GetZDO()?.GetLong("vs_keeper",0)==Player.m_localPlayer.GetPlayerID());if(!companion||companion.IsDead())return;var pet=companion.GetComponent<Tameable>();if(P.Has("animal_husbandry","quiet_recovery")&&pet&&!pet.IsHungry()&&Plugin.Now-lastCombat>=10)companion.Heal(companion.GetMaxHealth()*.01f,true);}
 /// <summary>
 /// lastCombat updates before the distance check, so a fight far from the player still pauses
 /// recovery. The damage cut applies only within 12 units and takes the larger value, not the sum.
 /// With steadfast_bond at 0.08 and companion_guard at 0.15, damage is multiplied by 0.85.
 /// </summary>
 [HarmonyPatch(typeof(Character),"Damage")] static class Guard{ static void Prefix(Character __instance,HitData hit){ if(!P||!P.Active||P.Network.Connected||!companion||hit==null)return; if(hit.GetAttacker()==companion||__instance==companion)lastCombat=Plugin.Now;if(__instance!=companion||Vector3.Distance(companion.transform.position,Player.m_localPlayer.transform.position)>12)return;float reduction=P.Has("animal_husbandry","steadfast_bond")?.08f:0;if(P.Has("animal_husbandry","trusted_companion")&&companion.GetHealthPercentage()<.3f&&P.Data.Trigger("trusted_companion",Plugin.Now,90))PerkState.Grant("companion_guard",5,.15f);reduction=Mathf.Max(reduction,PerkState.Amount("companion_guard"));hit.m_damage.Modify(1-reduction);} }
 /// <summary>
 /// This applies to any tame within 12 units, not only the companion, and only on the owning
 /// client. The Trigger key includes the ZDO uid, so each animal has its own 300-second window.
 /// </summary>
 [HarmonyPatch(typeof(Tameable),"OnConsumedItem")] static class Fed{ static void Postfix(Tameable __instance){ if(!P||!P.Active||__instance.GetComponent<FamiliarLife>()||Vector3.Distance(__instance.transform.position,Player.m_localPlayer.transform.position)>12)return;var z=__instance.GetComponent<ZNetView>();if(!z||!z.IsValid()||!z.IsOwner())return;if(P.Data.Trigger("feed:"+z.GetZDO().m_uid,Plugin.Now,300))P.Award("animal_husbandry",.25f);} }
} }
