/*
 * Applies sailing and summoning perk effects through Harmony patches, each looking up a player's
 * Record from Plugin.Instance.Network and acting only when the relevant rank is above zero. Ship
 * patches find the steering player, then either scale the sail force or change four handling
 * fields for the length of one CustomFixedUpdate call before putting them back. Summon patches set
 * a per-thread spawn context while SpawnAbility's Spawn enumerator runs, and Stamp tags each
 * instantiated GameObject with ZDO values. Later patches, and the SummonRecovery component, read
 * those ZDO tags back to adjust damage, prevent a death or heal. TalentGlyph is separate UI code
 * that builds a skill icon mesh from strokes, discs and rings.
 */
using HarmonyLib;
using System;
using System.Reflection;
using System.Linq;
using System.Collections.Generic;
using Record = VikingMastery.Core.Record;
using UnityEngine;
using UnityEngine.UI;

namespace VikingMastery
{
    internal static class SailingPerks
    {
        /// <summary>
        /// Travel state for the local player: the ship last steered, where the player was on the
        /// previous sample, and the distance summed since boarding it.
        /// </summary>
        private static Ship lastShip;
        private static Vector3 lastPosition;
        private static float journey;
        /// <summary>
        /// Finds the first live player whose controlled ship is this one, or null when nobody
        /// steers it, so the perks follow whoever is at the helm.
        /// </summary>
        private static Player Captain(Ship ship)
        {
            return Player.GetAllPlayers().FirstOrDefault(p => p && p.GetControlledShip() == ship);
        }

        /// <summary>
        /// Called every frame. While the player steers, distance accumulates only between successive
        /// samples on the same ship. A jump of 50 units or more between samples is not counted.
        /// </summary>
        internal static void Travel(Player p)
        {
            // While steering, a sample on the same ship as before adds its distance, and a sample
            // on a new ship restarts the count from zero. The method returns early so the landfall
            // check runs only on the first call after steering stops.
            Ship ship = p.GetControlledShip();
            if (ship)
            {
                if (lastShip == ship)
                {
                    float gap = Vector3.Distance(p.transform.position, lastPosition);
                    if (gap < 50f) journey += gap;
                }
                else
                {
                    journey = 0f;
                    lastShip = ship;
                }
                lastPosition = p.transform.position;
                return;
            }

            // On leaving the helm, landfall is considered only if at least 1000 units were logged,
            // the player has the perk and Data.Trigger accepts "landfall" at Plugin.Now with 600.
            // If so, PerkState.Grant gets 60 and 0.10. The state is cleared either way, so a short
            // trip never carries over to the next one.
            if (lastShip && journey >= 1000f && Plugin.Instance.Has("sailing", "landfall")
                && Plugin.Instance.Data.Trigger("landfall", Plugin.Now, 600d))
                PerkState.Grant("landfall", 60d, 0.10f);
            lastShip = null;
            journey = 0f;
        }

        /// <summary>
        /// Maps a ship's instance ID to the Plugin.Now at which it last came into good trim.
        /// Keeping the entry while trim holds is what lets the timer grow.
        /// </summary>
        private static readonly Dictionary<int, double> windSince = new Dictionary<int, double>();

        [HarmonyPatch(typeof(Ship), nameof(Ship.GetSailForce))]
        private static class Wind
        {
            /// <summary>
            /// Scales the sail force that GetSailForce returned, using the captain's ranks. With no
            /// captain, no plugin or no record, the force is left unchanged.
            /// </summary>
            private static void Postfix(Ship __instance, ref Vector3 __result)
            {
                Player captain = Captain(__instance);
                if (!captain || !Plugin.Instance) return;
                Record r = Plugin.Instance.Network.Build(captain.GetPlayerID());
                if (r == null) return;

                int key = __instance.GetInstanceID();
                // Trim means a wind angle factor above 0.65 with the sail up. Losing trim drops
                // the entry, so the 10 and 30 second thresholds restart the next time the ship is
                // trimmed.
                bool trim = __instance.GetWindAngleFactor() > 0.65f && __instance.IsSailUp();
                if (!trim)
                {
                    windSince.Remove(key);
                    return;
                }

                if (!windSince.ContainsKey(key)) windSince[key] = Plugin.Now;
                // Example: trim starts at Now = 100. At 105 there is no change. At 112
                // following_wind multiplies the force by 1.04. From 130 onward, having
                // longship_commander raises the factor to 1.07 instead.
                if (r.Rank("sailing", "following_wind") > 0 && Plugin.Now - windSince[key] >= 10d)
                    __result *= (r.Rank("sailing", "longship_commander") > 0 && Plugin.Now - windSince[key] >= 30d)
                        ? 1.07f : 1.04f;
            }
        }

        /// <summary>
        /// Per ship instance: the rudder value and the Plugin.Now of the last counted change of
        /// direction. coming_about measures its window from that time.
        /// </summary>
        private static readonly Dictionary<int, (float, double)> turns = new Dictionary<int, (float, double)>();

        [HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
        private static class Handling
        {
            /// <summary>
            /// __state holds the original field values in the same order as fields. It stays null when
            /// no perk holder is captaining, which tells the Finalizer there is nothing to restore.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Ship __instance, out float[] __state)
            {
                __state = null;
                Player captain = Captain(__instance);
                if (!captain || !Plugin.Instance) return;
                Record r = Plugin.Instance.Network.Build(captain.GetPlayerID());
                if (r == null) return;

                var t = Traverse.Create(__instance);
                string[] fields = { "m_angularDamping", "m_waterImpactDamage", "m_dampingForward", "m_rudderSpeed" };
                // The four original values are saved in the same order as fields, because both the
                // changes below and the Finalizer index __state by position.
                __state = fields.Select(x => t.Field(x).GetValue<float>()).ToArray();
                float absorb = 0f;
                if (r.Rank("sailing", "hullkeeper") > 0) absorb += 0.08f;
                if (r.Rank("sailing", "weathered_captain") > 0)
                {
                    absorb += 0.10f;
                    t.Field(fields[0]).SetValue(__state[0] * 1.10f);
                }
                // Absorption is capped at 0.20. For example, hullkeeper plus weathered_captain
                // gives 0.18, so water impact damage becomes 0.82 of the original. The cap only
                // matters if more sources are added.
                t.Field(fields[1]).SetValue(__state[1] * (1f - Mathf.Min(0.20f, absorb)));
                if (r.Rank("sailing", "clean_turn") > 0 && Mathf.Abs(__instance.GetRudderValue()) > 0.1f && __instance.IsSailUp())
                    t.Field(fields[2]).SetValue(__state[2] * 0.9f);

                int key = __instance.GetInstanceID();
                float rudder = __instance.GetRudder();
                // The first time a ship is seen, its current rudder value and time 0 are recorded.
                // A reversal counts only when the rudder's sign flips, its magnitude is over 0.1
                // and at least 8 seconds have passed since the last counted reversal.
                if (!turns.TryGetValue(key, out var last)) last = (rudder, 0d);
                if (Mathf.Sign(last.Item1) != Mathf.Sign(rudder) && Mathf.Abs(rudder) > 0.1f && Plugin.Now - last.Item2 >= 8d)
                    last = (rudder, Plugin.Now);
                turns[key] = last;
                // For example, a reversal counted at Now = 50 gives a rudder speed of 1.10 times
                // the original until Now = 54.
                if (r.Rank("sailing", "coming_about") > 0 && Plugin.Now - last.Item2 <= 4d)
                    t.Field(fields[3]).SetValue(__state[3] * 1.10f);
            }

            [HarmonyPriority(Priority.Last)]
            private static Exception Finalizer(Ship __instance, float[] __state, Exception __exception)
            {
                // Writing the saved values back after CustomFixedUpdate, even if it threw, keeps
                // each multiplier from building up on the next tick. Returning __exception hands
                // any exception on unchanged.
                if (__state != null)
                {
                    var t = Traverse.Create(__instance);
                    string[] fields = { "m_angularDamping", "m_waterImpactDamage", "m_dampingForward", "m_rudderSpeed" };
                    for (int i = 0; i < fields.Length; i++) t.Field(fields[i]).SetValue(__state[i]);
                }
                return __exception;
            }
        }
    }

    internal static class SummonPerks
    {
        /// <summary>
        /// Context for the spawn currently running on this thread: who cast it and which skill the
        /// weapon uses. The Spawning prefix sets it, the Finalizer restores it, and Stamp reads it.
        /// </summary>
        [ThreadStatic] private static Character spawningOwner;
        [ThreadStatic] private static Skills.SkillType spawningSkill;

        internal static bool Near(Player p, float range)
        {
            // True when any live character tagged with this player's ID as vs_blood_owner is
            // within range. Characters with no ZNetView or ZDO give a null comparison and are
            // skipped.
            return Character.GetAllCharacters().Any(c =>
            {
                if (!c) return false;
                var zdo = c.GetComponent<ZNetView>()?.GetZDO();
                return zdo?.GetLong("vs_blood_owner", 0L) == p.GetPlayerID()
                    && Vector3.Distance(c.transform.position, p.transform.position) <= range
                    && !c.IsDead();
            });
        }

        internal static GameObject Stamp(GameObject go)
        {
            // Outside a spawn, or when the caster is not a Player or has no record, the object is
            // returned unchanged. That matters because the injected call has to put the same
            // reference back on the stack.
            if (!go || !spawningOwner) return go;
            Player p = spawningOwner as Player;
            if (!p) return go;
            Record r = Plugin.Instance.Network.Build(p.GetPlayerID());
            if (r == null) return go;
            var c = go.GetComponent<Character>();
            var view = go.GetComponent<ZNetView>();
            // Only BloodMagic spawns whose prefab name starts with "Skeleton" (case-insensitive)
            // and that have a valid net view get tagged. For example, bound_bones turns 100 max
            // health into 110 and fills health to match.
            if (spawningSkill == Skills.SkillType.BloodMagic && c && view && view.IsValid()
                && Utils.GetPrefabName(go).StartsWith("Skeleton", StringComparison.OrdinalIgnoreCase))
            {
                view.GetZDO().Set("vs_blood_owner", p.GetPlayerID());
                if (r.Rank("blood_magic", "bound_bones") > 0)
                {
                    c.SetMaxHealth(c.GetMaxHealth() * 1.10f);
                    c.SetHealth(c.GetMaxHealth());
                }
                go.AddComponent<SummonRecovery>();
            }
            if (spawningSkill == Skills.SkillType.ElementalMagic)
            {
                (go.GetComponent<WildCreation>() ?? go.AddComponent<WildCreation>()).Owner = p.GetPlayerID();
                var aoe = go.GetComponent<Aoe>();
                if (aoe && r.Rank("elemental_magic", "deep_roots") > 0) aoe.m_ttl *= 1.10f;
            }
            return go;
        }

        [HarmonyPatch]
        private static class Spawning
        {
            /// <summary>
            /// Patches MoveNext of the enumerator behind SpawnAbility.Spawn, so the prefix and
            /// finalizer wrap each step of the coroutine rather than just its first call.
            /// </summary>
            private static MethodBase TargetMethod()
            {
                return AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(SpawnAbility), "Spawn"));
            }
            private static void Prefix(object __instance, out (Character, Skills.SkillType) __state)
            {
                // The previous context is saved before it is overwritten, so the Finalizer can
                // restore whatever an enclosing spawn had set. If the <>4__this field holds no
                // SpawnAbility, the context stays as it was.
                __state = (spawningOwner, spawningSkill);
                SpawnAbility a = Traverse.Create(__instance).Field("<>4__this").GetValue<SpawnAbility>();
                if (!a) return;
                spawningOwner = Traverse.Create(a).Field("m_owner").GetValue<Character>();
                // When no weapon is set, the skill falls back to None, so neither branch in Stamp
                // applies.
                spawningSkill = Traverse.Create(a).Field("m_weapon").GetValue<ItemDrop.ItemData>()?.m_shared.m_skillType
                    ?? Skills.SkillType.None;
            }
            private static Exception Finalizer((Character, Skills.SkillType) __state, Exception __exception)
            {
                spawningOwner = __state.Item1;
                spawningSkill = __state.Item2;
                return __exception;
            }
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
            {
                // After every call to UnityEngine.Object.Instantiate<GameObject>, a call to Stamp
                // is inserted. It takes the new object from the stack and pushes it back, so the
                // rest of the code receives the tagged object.
                foreach (var instruction in source)
                {
                    yield return instruction;
                    if (instruction.operand is MethodInfo m && m.DeclaringType == typeof(UnityEngine.Object)
                        && m.Name == "Instantiate" && m.IsGenericMethod && m.GetGenericArguments()[0] == typeof(GameObject))
                        yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call,
                            AccessTools.Method(typeof(SummonPerks), nameof(Stamp)));
                }
            }
        }

        [HarmonyPatch(typeof(Character), "Start")]
        private static class RestoreTags
        {
            /// <summary>
            /// Components added at runtime are not part of the prefab, so when a character is
            /// created again from its ZDO, they are re-added from the stored tags.
            /// </summary>
            private static void Postfix(Character __instance)
            {
                var view = __instance.GetComponent<ZNetView>();
                if (!view || !view.IsValid()) return;
                var zdo = view.GetZDO();
                // A familiar gets its FamiliarLife data back from the ZDO and is registered with
                // WorldEffects. It also joins the player faction, loses its drop list and its
                // Procreation component.
                if (zdo.GetBool("vs_familiar", false))
                {
                    var life = __instance.GetComponent<FamiliarLife>() ?? __instance.gameObject.AddComponent<FamiliarLife>();
                    life.Owner = zdo.GetLong("vs_familiar_owner", 0L);
                    life.Until = zdo.GetLong("vs_familiar_until", 0L);
                    life.Kind = zdo.GetString("vs_familiar_kind", "");
                    WorldEffects.Track(life);
                    __instance.m_faction = Character.Faction.Players;
                    var drops = __instance.GetComponent<CharacterDrop>();
                    if (drops) drops.m_drops.Clear();
                    var breed = __instance.GetComponent<Procreation>();
                    if (breed) UnityEngine.Object.Destroy(breed);
                }
                if (zdo.GetLong("vs_blood_owner", 0L) > 0L && !__instance.GetComponent<SummonRecovery>())
                    __instance.gameObject.AddComponent<SummonRecovery>();
            }
        }

        [HarmonyPatch(typeof(Character), "Damage")]
        private static class MinionDamage
        {
            /// <summary>
            /// Hits dealt by any character carrying a nonzero vs_blood_owner tag are multiplied by
            /// 1.06 when that owner has grave_armaments.
            /// </summary>
            private static void Prefix(Character __instance, HitData hit)
            {
                Character attacker = hit?.GetAttacker();
                if (!attacker || !Plugin.Instance) return;
                ZNetView view = attacker.GetComponent<ZNetView>();
                if (!view || !view.IsValid()) return;
                long owner = view.GetZDO().GetLong("vs_blood_owner", 0L);
                if (owner == 0L) return;
                var r = Plugin.Instance.Network.Build(owner);
                if (r != null && r.Rank("blood_magic", "grave_armaments") > 0)
                    hit.m_damage.Modify(1.06f);
            }
        }

        [HarmonyPatch(typeof(Character), "CheckDeath")]
        private static class Retinue
        {
            private static bool Prefix(Character __instance)
            {
                // The patch only acts at zero health and only on the client that owns the
                // character, so the ZDO writes below happen in one place. Returning true lets the
                // normal death check run.
                if (__instance.GetHealth() > 0f || !Plugin.Instance) return true;
                ZNetView view = __instance.GetComponent<ZNetView>();
                if (!view || !view.IsValid() || !view.IsOwner()) return true;
                ZDO zdo = view.GetZDO();
                long owner = zdo.GetLong("vs_blood_owner", 0L);
                var r = Plugin.Instance.Network.Build(owner);
                // The save happens at most once per minion, because vs_retinue_used is never
                // cleared. The owner must also be loaded here, and the 60 second cooldown on the
                // owner's ZDO must have run out.
                if (owner == 0L || r == null || r.Rank("blood_magic", "deathless_retinue") == 0
                    || zdo.GetBool("vs_retinue_used", false)) return true;
                var player = Player.GetAllPlayers().FirstOrDefault(p => p && p.GetPlayerID() == owner);
                ZNetView playerView = player ? player.GetComponent<ZNetView>() : null;
                if (!playerView || !playerView.IsValid()) return true;
                ZDO playerZdo = playerView.GetZDO();
                if (playerZdo.GetLong("vs_retinue_cooldown", 0L) > Plugin.Now) return true;
                zdo.Set("vs_retinue_used", true);
                // Times are stored as long, so the fraction is dropped. For example, at Now =
                // 100.7 the guard lasts until 103 and the cooldown until 160. The minion then
                // returns at 15% of max health (30 of 200), and returning false skips this death
                // check.
                zdo.Set("vs_retinue_guard", (long)(Plugin.Now + 3d));
                playerZdo.Set("vs_retinue_cooldown", (long)(Plugin.Now + 60d));
                __instance.SetHealth(__instance.GetMaxHealth() * 0.15f);
                return false;
            }
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class RetinueGuard
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                ZNetView view = __instance.GetComponent<ZNetView>();
                // While the guard time is still ahead of Plugin.Now, every incoming hit to this
                // character is reduced to 80%.
                if (view && view.IsValid() && view.GetZDO().GetLong("vs_retinue_guard", 0L) > Plugin.Now)
                    hit.m_damage.Modify(0.8f);
            }
        }
    }

    public sealed class SummonRecovery : MonoBehaviour
    {
        /// <summary>
        /// next throttles the work to once every 5 seconds, lastCombat holds the last time fighting
        /// was seen, and previousHealth is the health at the previous check.
        /// </summary>
        private double next;
        private double lastCombat;
        private float previousHealth;

        private void Update()
        {
            // The next check is scheduled before the other checks run, so a non-owner or dead
            // character also waits the full 5 seconds.
            if (Plugin.Now < next) return;
            next = Plugin.Now + 5.0;
            Character me = GetComponent<Character>();
            ZNetView view = GetComponent<ZNetView>();
            if (!me || !view || !view.IsValid() || !view.IsOwner() || me.IsDead()) return;
            // Lost health or a current AI target counts as combat. Because previousHealth starts
            // at 0, the first check never counts as combat.
            if (me.GetHealth() < previousHealth) lastCombat = Plugin.Now;
            previousHealth = me.GetHealth();
            var ai = me.GetComponent<MonsterAI>();
            if (ai && ai.GetTargetCreature()) lastCombat = Plugin.Now;
            var r = Plugin.Instance?.Network?.Build(view.GetZDO().GetLong("vs_blood_owner", 0L));
            // With unbroken_service and 10 seconds without combat, each 5 second check heals 1% of
            // max health, for example 3 of 300.
            if (r != null && r.Rank("blood_magic", "unbroken_service") > 0 && Plugin.Now - lastCombat >= 10d)
                me.Heal(me.GetMaxHealth() * 0.01f, true);
        }
    }

    // Procedural skill mark: a rim, a filled field, one of eight symbols and rank pips.
    internal sealed class TalentGlyph : MaskableGraphic
    {
        /// <summary>
        /// Rim, Fill and Mark are tinted by the graphic's color. Rank filled pips out of MaxRank,
        /// Mastery switches the outline to a four-sided diamond, and Selected adds an outer ring.
        /// </summary>
        internal Color Rim, Fill, Mark;
        internal int Symbol, Rank, MaxRank;
        internal bool Mastery, Selected;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            // Radius is half the rect width, so the mesh assumes a square rect centered on the
            // pivot.
            float r = rectTransform.rect.width * 0.5f;
            int sides = Mastery ? 4 : 48;
            // The layers are drawn in order: the selection ring at the outer edge, then a disc
            // inset by 6, then a rim ring from r-5 to r-7 that covers the disc's edge.
            if (Selected) Ring(vh, r - 1f, r - 3f, Mark * color, sides);
            Disc(vh, r - 6f, Fill * color, sides);
            Ring(vh, r - 5f, r - 7f, Rim * color, sides);
            float s = r * 0.46f;
            // The symbol is drawn in a box from -s to s, which is 46% of the radius. A negative
            // Symbol gives a negative remainder and falls to the default cross.
            switch (Symbol % 8)
            {
                case 0:
                    Stroke(vh, new Vector2(-s, -s), new Vector2(s, s), 2.4f, Mark * color);
                    Stroke(vh, new Vector2(-s * .6f, -s * .15f), new Vector2(s * .15f, -s * .6f), 2f, Mark * color);
                    Stroke(vh, new Vector2(s * .3f, s), new Vector2(s, s), 2f, Mark * color);
                    break;
                case 1:
                    Path(vh, new[] { new Vector2(-s, s), new Vector2(s, s), new Vector2(s, -s * .15f), new Vector2(0, -s), new Vector2(-s, -s * .15f), new Vector2(-s, s) }, 2f, Mark * color);
                    Stroke(vh, new Vector2(0, s * .65f), new Vector2(0, -s * .5f), 2f, Mark * color);
                    break;
                case 2:
                    Path(vh, new[] { new Vector2(0, s), new Vector2(-s * .2f, s * .25f), new Vector2(-s * .6f, s * .5f), new Vector2(-s, -s * .2f), new Vector2(-s * .4f, -s), new Vector2(s * .5f, -s), new Vector2(s, -s * .2f), new Vector2(0, s) }, 2f, Mark * color);
                    break;
                case 3:
                    Path(vh, new[] { new Vector2(-s, -s), new Vector2(-s, s * .25f), new Vector2(0, s), new Vector2(s, s), new Vector2(s, -s * .25f), new Vector2(0, -s), new Vector2(-s, -s) }, 2f, Mark * color);
                    Stroke(vh, new Vector2(-s, -s), new Vector2(s, s), 2f, Mark * color);
                    break;
                case 4:
                    Stroke(vh, new Vector2(-s, -s), new Vector2(s, s), 2f, Mark * color);
                    Stroke(vh, new Vector2(-s * .1f, s), new Vector2(s, s), 2f, Mark * color);
                    Stroke(vh, new Vector2(s, -s * .1f), new Vector2(s, s), 2f, Mark * color);
                    Stroke(vh, new Vector2(-s, -s * .4f), new Vector2(-s * .4f, -s), 2f, Mark * color);
                    break;
                case 5:
                    Stroke(vh, new Vector2(0, -s), new Vector2(0, s), 2f, Mark * color);
                    Path(vh, new[] { new Vector2(-s, s * .2f), new Vector2(0, s), new Vector2(s, s * .2f), new Vector2(0, -s * .5f), new Vector2(-s, s * .2f) }, 2f, Mark * color);
                    break;
                case 6:
                    Stroke(vh, new Vector2(-s * .5f, -s), new Vector2(s * .3f, s * .5f), 3f, Mark * color);
                    Path(vh, new[] { new Vector2(-s, s * .4f), new Vector2(-s * .55f, s), new Vector2(s, s * .35f), new Vector2(s * .6f, -s * .2f), new Vector2(-s, s * .4f) }, 2f, Mark * color);
                    break;
                default:
                    Stroke(vh, new Vector2(-s, 0), new Vector2(s, 0), 3f, Mark * color);
                    Stroke(vh, new Vector2(0, -s), new Vector2(0, s), 3f, Mark * color);
                    break;
            }
            for (int i = 0; i < MaxRank; i++)
            {
                // The pips are spaced 7 units apart and centered. For example, MaxRank 3 gives x =
                // -7, 0 and 7. Each pip is a short vertical bar near the bottom edge, and the
                // first Rank pips use Mark.
                float x = (i - (MaxRank - 1) / 2f) * 7f;
                Stroke(vh, new Vector2(x, -r + 1f), new Vector2(x, -r + 5f), 3f,
                    i < Rank ? Mark * color : Rim * color);
            }
        }

        private static void Path(VertexHelper vh, Vector2[] points, float width, Color c)
        {
            for (int i = 1; i < points.Length; i++) Stroke(vh, points[i - 1], points[i], width, c);
        }

        internal static void Stroke(VertexHelper vh, Vector2 a, Vector2 b, float width, Color c)
        {
            // The segment is offset by half the width along its perpendicular, giving a quad of
            // two triangles. If a equals b, the normal is zero and the quad has no area.
            Vector2 n = new Vector2(-(b - a).y, (b - a).x).normalized * width * 0.5f;
            int v = vh.currentVertCount;
            vh.AddVert(a + n, c, Vector2.zero);
            vh.AddVert(b + n, c, Vector2.zero);
            vh.AddVert(b - n, c, Vector2.zero);
            vh.AddVert(a - n, c, Vector2.zero);
            vh.AddTriangle(v, v + 1, v + 2);
            vh.AddTriangle(v, v + 2, v + 3);
        }

        private static Vector2 Polar(float r, int i, int n)
        {
            // An angle offset of 90 degrees puts vertex 0 at the top. That is why four sides make
            // a diamond rather than a square.
            float a = (i * 360f / n + 90f) * Mathf.Deg2Rad;
            return new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r);
        }

        private static void Disc(VertexHelper vh, float r, Color c, int n)
        {
            int center = vh.currentVertCount;
            vh.AddVert(Vector2.zero, c, Vector2.zero);
            for (int i = 0; i < n; i++) vh.AddVert(Polar(r, i, n), c, Vector2.zero);
            // This is a triangle fan from the center vertex. The modulo joins the last rim vertex
            // back to the first, so n triangles close the disc.
            for (int i = 0; i < n; i++) vh.AddTriangle(center, center + 1 + i, center + 1 + (i + 1) % n);
        }

        private static void Ring(VertexHelper vh, float outer, float inner, Color c, int n)
        {
            for (int i = 0; i < n; i++)
            {
                // Each segment adds its own four vertices, so a ring adds 4n vertices and 2n
                // triangles.
                int b = vh.currentVertCount;
                vh.AddVert(Polar(outer, i, n), c, Vector2.zero);
                vh.AddVert(Polar(outer, i + 1, n), c, Vector2.zero);
                vh.AddVert(Polar(inner, i + 1, n), c, Vector2.zero);
                vh.AddVert(Polar(inner, i, n), c, Vector2.zero);
                vh.AddTriangle(b, b + 1, b + 2);
                vh.AddTriangle(b, b + 2, b + 3);
            }
        }
    }
}
