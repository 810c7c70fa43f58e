// Foraging and exploration, sailing and animal husbandry, driven through the plug-in in the stand-in host.
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using VikingMastery.Core;
using Xunit;

namespace VikingMastery.Tests
{
    public class WildernessTests : GameTest
    {
        // Arranges what a wait on the real clock would leave behind (a timer or time stamp the code measures).
        static void Arrange(System.Type t, string field, object value, object on = null) => AccessTools.Field(t, field).SetValue(on, value);
        static T Spawn<T>(string prefab, float x, float z) => StandInWorld.Spawn(prefab, new Vector3(x, 0, z)).GetComponent<T>();
        static StatusEffect Effect(string name) => ObjectDB.instance.m_StatusEffects.First(s => s.name == name);
        /// <summary>
        /// The minimap's private set of explored pixel coordinates, read directly so reveal radii
        /// can be measured pixel by pixel.
        /// </summary>
        static HashSet<(int, int)> Explored => Traverse.Create(Minimap.instance).Field<HashSet<(int, int)>>("m_explored").Value;
        /// <summary>
        /// Hides the base single-perk Learn so one call can learn several perks of the same tree in
        /// order.
        /// </summary>
        void Learn(string tree, params string[] perks) { foreach (var k in perks) base.Learn(tree, k); }
        /// <summary>
        /// Learns the perk, then buys it a second time. P.Notice serves as the failure message if
        /// the second purchase is refused.
        /// </summary>
        void Rank2(string tree, string perk) { Learn(tree, perk); Assert.True(P.Purchase(Tree(tree), Tree(tree).Perks.First(p => p.Id == perk)), P.Notice); }

        [Fact]
        public void OfferBecomesNoteAndPinThroughMarkButton()
        {
            Start(); Learn("exploration", "landmark_memory", "read_the_ruins");
            var stone = Spawn<RuneStone>("RuneStone", 103.6f, -41.2f); Me.transform.position = new Vector3(103.6f, 0, -44);
            Me.Interact(stone.gameObject, false, false); Map("exploration"); Click("Mark Runestone");
            // The note key ends with the stone's position rounded to whole metres: 103.6 becomes
            // 104 and −41.2 becomes −41.
            var note = P.Data.Notes["4242:landmark:104:-41"]; var pin = Minimap.instance.m_pins.Single(p => p.m_name.StartsWith("Runestone"));
            // The pin name carries the first and last day seen, both 0 on the first sighting.
            Assert.Equal(("Runestone", "Runestone · Day 0 / 0"), (note.Name, pin.m_name));
            StandInEngine.Frame(1200); Me.Interact(stone.gameObject, false, false); // seen again the next day: refreshed in place
            // The second sighting updates LastDay to 1 and renames the existing pin instead of
            // adding a second one.
            Assert.Equal((1, "Runestone · Day 0 / 1", 1), (note.LastDay, pin.m_name, Minimap.instance.m_pins.Count(p => p.m_name.StartsWith("Runestone"))));
            // The notebook is filled to 2000 notes, so marking the Vegvisir is refused with a
            // notice and the count stays at 2000.
            for (int i = 0; P.Data.Notes.Count < 2000; i++) P.Data.Notes["full" + i] = new PersonalNote();
            Me.Interact(Spawn<Vegvisir>("Vegvisir", 105, -43).gameObject, false, false); Click("Exploration"); Click("Mark Vegvisir");
            Assert.Equal(("The personal notebook is full.", 2000), (P.Notice, P.Data.Notes.Count));
        }

        [Fact]
        public void Foraging_ReachYieldGlowRegrowthAndPlantNotes()
        {
            Start(); Rank2("foraging", "long_reach"); Learn("foraging", "bountiful_trail", "familiar_leaves", "patient_return", "herbal_memory");
            Pickable Bush(float x, float z) => Spawn<Pickable>("Pickable_Raspberry", x, z);
            var far = Bush(0, 6.5f); var near = Bush(0, 5.5f); // eye distances 6.7 and 5.7: long reach (5 + 1) takes only the nearer
            Me.Interact(far.gameObject, false, false); Me.Interact(near.gameObject, false, false);
            Assert.Equal((false, true), (far.GetPicked(), near.GetPicked()));
            Me.m_lookDir = near.transform.position - Me.GetEyePoint(); Host.Frames(1); Assert.Equal(near.gameObject, Me.GetHoverObject()); // hovered 5.2 m away
            // Ten more bushes close to the player bring the picked total to eleven.
            for (int i = 0; i < 10; i++) Me.Interact(Bush(1, i * .2f).gameObject, false, false); // the 11th bush of the trail yields one extra
            // Eleven raspberries end up in the inventory, and the trail's one extra lies on the
            // ground as a single item drop.
            Assert.Equal((11, 1), (Me.GetInventory().CountItems("$item_raspberry"), Object.FindObjectsOfType<ItemDrop>().Count(d => d.name.StartsWith("Raspberry"))));
            Assert.EndsWith("\nRecently picked", near.GetHoverText());
            // Gives a bush a renderer with one material so the glint can write an emission colour
            // into its property block.
            Renderer Lit(Pickable p) { var r = p.gameObject.AddComponent<Renderer>(); r.sharedMaterials = new[] { new Material() }; return r; }
            // Reads back the red channel of the emission colour that the glint set through the
            // property block.
            float Glow(Renderer r) { var b = new MaterialPropertyBlock(); r.GetPropertyBlock(b); return b.GetColor("_EmissionColor").r; }
            var close = Bush(-2, 0); var lit = Lit(close); var dim = Lit(Bush(-4.5f, 0)); Host.Frames(1); // the frame teaches the raspberry
            Arrange(typeof(ProfessionUtilities), "nextGlint", 0d); Host.Frames(1);
            // The bush 2 m away glows at .12; the one 4.5 m away stays at 0.
            Assert.Equal((.12f, 0f), (Glow(lit), Glow(dim))); // within 4 m only
            StandInEngine.Frame(1200); Assert.EndsWith("\nRecovering", near.GetHoverText()); // 20 of 60 minutes
            // The mark button and pin use the item's localization token as their name. The pin
            // records the state last seen as ready.
            close.GetHoverText(); Map("exploration"); Click("Mark $item_raspberry"); close.GetHoverText();
            Assert.Contains(Minimap.instance.m_pins, p => p.m_name == "$item_raspberry · Ready when last seen");
        }

        [Fact]
        public void Exploration_RevealBeaconHintAndRestedExtension()
        {
            Start(); Rank2("exploration", "pathfinder"); Learn("exploration", "open_country", "seeker_of_secrets", "measured_signal", "surveyors_rest");
            var beacon = Spawn<Beacon>("Beacon", 5, -21.5f); // 22.1 m away: out of the plain 20 m range, within 25 m with the Wishbone
            // Wishbone is active and the player is recorded as standing still for the full five
            // seconds, which enables the hint.
            Me.GetSEMan().AddStatusEffect(Effect("Wishbone")); ProfessionHooks.StationarySeconds = 5; Arrange(typeof(ProfessionHooks), "stoppedAt", Plugin.Now - 5);
            Arrange(typeof(ExplorationRuntime), "hintAt", 0d); StandInEngine.Frame(5);
            // The beacon lies at negative z, and the hint names it as south.
            Assert.Contains((MessageHud.MessageType.TopLeft, "A faint pull to the south."), MessageHud.instance.m_messages);
            // The beacon's own range field stays 20; the longer reach is applied without changing
            // the field.
            Assert.Equal(20f, Traverse.Create(beacon).Field<float>("m_range").Value);
            Minimap.instance.m_exploreRadius = 125; Me.transform.position = new Vector3(1000, 0, 0); Host.Frames(1); // 125 * 1.3 = 162.5 m, 13 pixels
            Assert.Equal((true, false), (Explored.Contains((83 + 13, 0)), Explored.Contains((83 + 14, 0))));
            // The first Rested is removed again so the second one is added fresh. That shows the
            // extension from new tiles is granted only once.
            var rested = (SE_Rested)Me.GetSEMan().AddStatusEffect(Effect("Rested")); Me.GetSEMan().GetStatusEffects().Remove(rested);
            Assert.Equal((420f, 300f), (rested.m_ttl, ((SE_Rested)Me.GetSEMan().AddStatusEffect(Effect("Rested"))).m_ttl)); // 16 new tiles, once
            Me.transform.position = new Vector3(2000, 3001, 0); Host.Frames(1); // indoors open country does not apply: 150 m, 12 pixels
            Assert.Equal((true, false), (Explored.Contains((166 + 12, 0)), Explored.Contains((166 + 13, 0))));
        }

        [Fact]
        public void Exploration_RecordsNoDiscoveryPastWhatTheSavedRecordMayHold()
        {
            // The 19990 earlier discoveries leave room for only ten more. The large radius at an
            // unvisited place would add more than that.
            Start(); for (int i = 0; i < 19990; i++) P.Data.Discoveries.Add("land:old:" + i);
            Minimap.instance.m_exploreRadius = 300; Me.transform.position = new Vector3(3000, 0, 0); Host.Frames(1); Me.Save(new ZPackage());
            // Discoveries stop at exactly 20000, and saving reports no fault.
            Assert.Equal((20000, false), (P.Data.Discoveries.Count, P.SaveFault));
        }

        [Fact]
        public void SailForceRudderOarsRevealAndLandfall()
        {
            Start(); Rank2("sailing", "firm_rudder"); Rank2("sailing", "keen_lookout"); Learn("sailing", "longship_commander", "steady_oars", "harbor_hand", "far_lookout", "landfall");
            var ship = Spawn<Ship>("Ship", 0, 0); Me.StartDoodadControl(ship); EnvMan.instance.m_windDir = Vector3.forward; ship.m_speed = Ship.Speed.Full;
            var since = (Dictionary<int, double>)AccessTools.Field(typeof(SailingPerks), "windSince").GetValue(null); int id = ship.GetInstanceID();
            // The base force of 2 rises to 2.08 after 15 s of wind (× 1.04) and to 2.14 after 31 s
            // (× 1.07).
            Assert.Equal(2f, ship.GetSailForce(1, .02f).z, 4); // trim has just begun
            since[id] = Plugin.Now - 15; Assert.Equal(2.08f, ship.GetSailForce(1, .02f).z, 4);
            since[id] = Plugin.Now - 31; Assert.Equal(2.14f, ship.GetSailForce(1, .02f).z, 4);
            ship.m_speed = Ship.Speed.Slow; ship.m_rudderValue = 1; ship.CustomFixedUpdate(.02f); Assert.False(since.ContainsKey(id)); // a tick with the sail down ends the trim
            ship.CustomFixedUpdate(.02f); // rudder .5 * 1.2 at slow speed, oars .5 * 1.08
            // The rudder speed and backward force fields stay at .5, so the boosts are applied in
            // the results rather than written into the ship's fields.
            Assert.Equal((.024f, .5f, .5f), (ship.GetRudder(), ship.m_rudderSpeed, ship.m_backwardForce));
            Assert.Equal(.0216f, ship.GetSpeed(), 4);
            Minimap.instance.m_exploreRadius = 125; Host.Frames(1); // at sea 125 * 1.3 = 162.5 m, 13 pixels
            Assert.Equal((true, false), (Explored.Contains((13, 0)), Explored.Contains((14, 0))));
            // Twenty-six steps of 40 m, one frame each, make the 1040 m voyage.
            for (int i = 1; i <= 26; i++) { Me.transform.position = new Vector3(0, 0, 40 * i); Host.Frames(1); }
            Me.StopDoodadControl(); Host.Frames(1); Assert.True(PerkState.On("landfall")); // after a 1040 m voyage
        }

        [Fact]
        public void BondGuardRecoveryAndRecallThroughHusbandryButtons()
        {
            Start(); Learn("animal_husbandry", "familiar_voice", "quiet_recovery", "steadfast_bond");
            // The wolf's keeper is read from its ZDO, because the bond is stored there.
            var wolf = Spawn<Humanoid>("Wolf", 3, 0); wolf.GetComponent<Tameable>().Tame(); var keeper = wolf.GetComponent<ZNetView>().GetZDO();
            Map("animal_husbandry"); Click("Bond nearest tame");
            // Offline, bonding writes the keeper id 1001 onto the wolf at once and reports the
            // bond.
            Assert.Equal(("Bonded with Wolf.", 1001L), (P.Notice, keeper.GetLong("vs_keeper")));
            void Hit(float damage) { var hit = new HitData(); hit.m_damage.m_damage = damage; wolf.Damage(hit); }
            Hit(50); Assert.Equal(34f, wolf.GetHealth(), 3); // steadfast bond: 8% less within 12 m
            StandInWorld.Spawn("RawMeat", wolf.transform.position); Host.Frames(1); // the hungry wolf eats
            Arrange(typeof(HusbandryRuntime), "lastCombat", Plugin.Now - 10); Arrange(typeof(HusbandryRuntime), "nextTick", 0d); Arrange(typeof(Plugin), "nextSample", 0d, P);
            Host.Frames(1); Assert.Equal(34.8f, wolf.GetHealth(), 3); // quiet recovery: 1% when fed and 10 s out of combat
            // At 20 m the 12 m guard no longer applies, so the full 10 damage takes health from
            // 34.8 to 24.8.
            Me.transform.position = new Vector3(20, 0, 0); Hit(10); Assert.Equal(24.8f, wolf.GetHealth(), 3);
            // From 17 m away the bond button refuses because no tame is near.
            Click("Bond nearest tame"); Assert.Equal("Stand near the tame you want to bond with.", P.Notice);
            // After ten frames the wolf has moved from x = 3 toward the keeper standing at x = 20.
            Click("Recall companion"); Host.Frames(10); Assert.True(wolf.transform.position.x > 3.5f); // comes to the keeper
        }

        [Fact]
        public void Husbandry_ConnectedBondGuardAndRecoveryThroughTheServer()
        {
            // With a peer connected the network is ready, so bonding goes out as a request and the
            // notice says so.
            Start(); Learn("animal_husbandry", "quiet_recovery", "steadfast_bond"); StandInWorld.AddPeer(7); Host.Frames(2); Assert.True(P.Network.Ready);
            var wolf = Spawn<Humanoid>("Wolf", 3, 0); wolf.GetComponent<Tameable>().Tame(); Host.Frames(1); var zdo = wolf.GetComponent<ZNetView>().GetZDO();
            Map("animal_husbandry"); Click("Bond nearest tame"); Host.Frames(1);
            Assert.Equal(("Requested companion bond.", 1001L), (P.Notice, zdo.GetLong("vs_keeper")));
            var hit = new HitData(); hit.m_damage.m_damage = 50; wolf.Damage(hit); Assert.Equal(34f, wolf.GetHealth(), 3); // 8% less within 12 m
            StandInWorld.Spawn("RawMeat", wolf.transform.position); Host.Frames(1);
            // Clearing the companion's combat stamp and its CompanionLife timer lets the next
            // frame run a recovery tick on the wolf itself.
            zdo.Set("vs_companion_combat", 0L); Arrange(typeof(CompanionLife), "next", 0d, wolf.GetComponent<CompanionLife>()); Host.Frames(1);
            Assert.Equal(34.8f, wolf.GetHealth(), 3); // fed and out of combat: 1% per 5 s
        }

        [Fact]
        public void Husbandry_TamingFeedingHoverGestationAndGrowth()
        {
            Start(); Learn("animal_husbandry", "hunger_signs", "breeders_eye", "settled_herd", "healthy_beginnings", "thriving_homestead");
            var skill = P.Types["animal_husbandry"]; var skills = Me.GetSkills(); skills.SetSkillLevel(skill, 0);
            var a = Spawn<Tameable>("Wolf", 2, 0); var b = Spawn<Tameable>("Wolf", 2, 1); a.Tame();
            Assert.Equal(2f, skills.GetSkillLevel(skill)); // taming pays 3: levels 1 and 2
            Assert.Contains("\nHungry", a.GetHoverText()); Assert.Contains("\nNeeds food", a.GetHoverText());
            StandInWorld.Spawn("RawMeat", new Vector3(2, 0, -1.5f)); Host.Frames(1); var zdo = a.GetComponent<ZNetView>().GetZDO();
            // Feeding puts .25 into the skill accumulator, too little to reach a level.
            Assert.Equal(.25f, Traverse.Create(skills).Field<Dictionary<Skills.SkillType, float>>("m_accumulators").Value[skill]); // feeding pays .25
            // The tender id 1001 is stored on the wolf, and its last-feeding stamp lies 48 s after
            // the current time.
            Assert.Equal((1001L, 48.0), (zdo.GetLong("vs_tender"), System.Math.Round((new System.DateTime(zdo.GetLong(ZDOVars.s_tameLastFeeding)) - ZNet.instance.GetTime()).TotalSeconds, 3)));
            Assert.Contains("\nFed", a.GetHoverText()); Assert.Contains("\nNeeds a nearby partner", a.GetHoverText());
            b.Tame(); Assert.Contains("\nReady to breed", a.GetHoverText());
            // The loop advances ten frames at a time, at most thirty times, until the hover text
            // shows the pregnancy.
            for (int i = 0; i < 30 && !a.GetHoverText().Contains("Expecting young"); i++) StandInEngine.Frame(10);
            StandInEngine.Frame(56); // thriving homestead: due after 60 / 1.1 = 54.5 s
            var cub = Object.FindObjectsOfType<Growup>().Single(); Host.Frames(1);
            // The cub's maturity multiplier is .92, and its grow time of 55.2 is .92 of 60.
            Assert.Equal((.92f, 55.2f), (cub.GetComponent<ZNetView>().GetZDO().GetFloat("vs_mature_multiplier"), cub.m_growTime));
        }
    }
}
