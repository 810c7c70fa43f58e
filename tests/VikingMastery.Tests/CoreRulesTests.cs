// Tests of the plain rules in VikingMastery.Core/src/CoreModels.cs that no other test takes, on the plug-in's own catalog.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VikingMastery.Core;
using Xunit;
using Record = VikingMastery.Core.Record;

namespace VikingMastery.Tests
{
    public class CoreRulesTests
    {
        // A fresh copy of one tree of the embedded catalog, free to change.
        static Tree Catalog(string id){using var s=new StreamReader(typeof(Plugin).Assembly.GetManifestResourceStream("VikingMastery.config.trees.json"));return Newtonsoft.Json.JsonConvert.DeserializeObject<List<Tree>>(s.ReadToEnd()).First(t=>t.Id==id);}
        /// <summary>
        /// Takes the first perk with that id; LINQ's First throws if the tree has none, so a
        /// mistyped id fails the test outright instead of returning null.
        /// </summary>
        static Perk Of(Tree t,string id)=>t.Perks.First(p=>p.Id==id);

        /// <summary>
        /// The same tree answers both calls: a level of -5 yields 0 points and a level of 150
        /// yields 30, and one tuple comparison checks both ends at once.
        /// </summary>
        [Fact]
        public void Budget_ClampsTheLevelAndAddsAMagicPointPerTen()=>Assert.Equal((0,30),(Catalog("elemental_magic").Budget(-5),Catalog("elemental_magic").Budget(150)));

        [Fact]
        public void TreeValidate_RejectsEachFault()
        {
            // Each case starts from its own freshly loaded swords tree, so one fault never leaks
            // into the next. StartsWith lets the message carry detail after the checked prefix.
            void Bad(Action<Tree> m,string msg){var t=Catalog("swords");m(t);Assert.StartsWith(msg,Assert.Throws<InvalidOperationException>(t.Validate).Message);}
            // RemoveAt(9) only works if swords holds at least ten perks; losing any one of them
            // must be refused.
            Bad(t=>t.Perks.RemoveAt(9),"Incomplete tree");
            // The first perk is efficient_strikes (see the next case), so giving the second perk
            // its id makes a duplicate.
            Bad(t=>t.Perks[1].Id="efficient_strikes","Duplicate perk IDs");
            // A cost of zero is refused, and the message names the offending perk.
            Bad(t=>t.Perks[0].Cost=0,"Invalid perk efficient_strikes");
            // The message names the perk that holds the bad prerequisite, not the perk it points
            // to.
            Bad(t=>Of(t,"flowing_steel").Prerequisite="clean_arc","Invalid prerequisite flowing_steel");
        }

        [Fact]
        public void Credit_FloorsClampsAndIgnoresNonFinite()
        {
            var r=new Record();
            // Crediting 12.9 stores the floor, 12.
            r.Credit("t",12.9);Assert.Equal(12,r.Get("t").HighestLevel);
            // Infinity is ignored rather than capped, so the level stays at 12 instead of jumping
            // to 100.
            r.Credit("t",double.PositiveInfinity);Assert.Equal(12,r.Get("t").HighestLevel);
            // Crediting 250 is capped at 100.
            r.Credit("t",250);Assert.Equal(100,r.Get("t").HighestLevel);
        }

        [Fact]
        public void CanBuyBuyAndPrices_RefuseUnknownLearnedAndUnpreceded_ChargePerRank()
        {
            // Level 100 gives enough points that only the perk rules can refuse a purchase here.
            var t=Catalog("axes");var r=new Record();r.Credit("axes",100);
            // This Perk object carries a real catalog id but is not taken from the tree, and it is
            // still refused as unknown.
            Assert.Equal("Unknown perk.",r.CanBuy(t,new Perk{Id="efficient_strikes"}));
            // Both buys of the same perk succeed, so efficient_strikes has at least two ranks; a
            // third is refused on the next line.
            Assert.True(r.Buy(t,Of(t,"efficient_strikes")));Assert.True(r.Buy(t,Of(t,"efficient_strikes")));
            Assert.Equal("Already learned.",r.CanBuy(t,Of(t,"efficient_strikes")));Assert.False(r.Buy(t,Of(t,"efficient_strikes")));
            // Two ranks cost two points in all.
            Assert.Equal((2,2),(r.Rank("axes","efficient_strikes"),r.Spent(t)));
            Assert.Equal("Learn the preceding perk.",r.CanBuy(t,Of(t,"red_harvest")));
            // With two points spent, a level of 1 prices the reset at 20 and a level of 20000 at
            // 20000.
            Assert.Equal((20,20000),(r.ResetPrice(t,1),r.ResetPrice(t,20000)));
            // The level is lowered directly while two points stay spent, and Available then
            // reports 0.
            r.Get("axes").HighestLevel=5;Assert.Equal(0,r.Available(t));
        }

        [Fact]
        public void Trigger_RefusesANegativeDuration_CooldownEndsExactlyAtStoredTime()
        {
            var r=new Record();
            // A negative duration returns false and stores no cooldown entry.
            Assert.False(r.Trigger("k",10,-1));Assert.Empty(r.Cooldowns);
            // A zero duration stores an end time of 10, and Ready at exactly 10 is true, so a
            // cooldown counts as ended at its stored time.
            Assert.True(r.Trigger("k",10,0));Assert.True(r.Ready("k",10));
        }

        [Fact]
        public void RecordValidate_RejectsEachFault()
        {
            var t=Catalog("swords");
            // Builds a record that passes validation: swords at level 100 with one rank of
            // efficient_strikes. Each case below breaks exactly one rule of it.
            Record R(){var r=new Record();r.Credit("swords",100);r.Buy(t,Of(t,"efficient_strikes"));return r;}
            void Bad(Action<Record> m,string msg){var r=R();m(r);Assert.StartsWith(msg,Assert.Throws<InvalidOperationException>(()=>r.Validate(new[]{t})).Message);}
            Bad(r=>r.BloodDebt=-1,"Invalid blood debt");
            Bad(r=>r.Trees["swords"].Ranks["efficient_strikes"]=3,"Invalid perk purchase efficient_strikes");
            // flowing_steel is held without efficient_strikes beneath it.
            Bad(r=>{r.Trees["swords"].Ranks.Clear();r.Trees["swords"].Ranks["flowing_steel"]=1;},"Missing foundation");
            // Level 5 cannot pay for two ranks.
            Bad(r=>{r.Trees["swords"].HighestLevel=5;r.Trees["swords"].Ranks["efficient_strikes"]=2;},"Invalid point budget or mastery");
            // Get creates an entry for each unknown id, so 65 new trees plus swords push the
            // record past its limits.
            Bad(r=>{for(int i=0;i<65;i++)r.Get("z"+i);},"Progress record exceeds supported limits");
            Bad(r=>r.Notes["n"]=null,"Invalid personal note");
            Bad(r=>r.Cooldowns["k"]=double.NaN,"Invalid cooldown");
            // A null Notes collection is accepted, and Validate replaces it with an empty one.
            var ok=R();ok.Notes=null;ok.Validate(new[]{t});Assert.Empty(ok.Notes);
        }

        [Fact]
        public void Balance_IgnoresNegativesCapsSpeedAndNeedsPackAndMasteryForThree()
        {
            // Negative input gives 0 reduction, a damage and speed factor of 1, and a healing
            // share of 0. Speed(1) gives 1.15.
            Assert.Equal((0,1,1,1.15,0),(Balance.Reduction(-1),Balance.Damage(-1),Balance.Speed(-1),Balance.Speed(1),Balance.HealingShare(-10,2)));
            // Three familiars come only from "Pack" together with true; "Pack" with false, or
            // another name, gives 1.
            Assert.Equal((3,1,1),(Balance.FamiliarCount("Pack",true),Balance.FamiliarCount("Pack",false),Balance.FamiliarCount("Wolf",true)));
        }

        /// <summary>
        /// Each envelope sets a single coordinate to a bound, and each is rejected, so 11000 across
        /// and 10000 in height already fall outside.
        /// </summary>
        [Fact]
        public void Coordinates_BoundHorizontal11000AndHeight10000()=>Assert.All(new[]{new Envelope{X=11000},new Envelope{Z=-11000},new Envelope{Y=10000}},m=>Assert.False(WireLimits.Coordinates(m)));

        [Fact]
        public void Arrange_CentresFoundationsAndTurnsFourBranchesOnly()
        {
            var e=TalentLayout.Arrange(Catalog("elemental_magic")).ToDictionary(q=>q.Id);var d=TalentLayout.Arrange(Catalog("druid")).ToDictionary(q=>q.Id);
            Assert.Equal((-32f,32f,0f),(e["focused_casting"].X,e["staff_care"].X,e["staff_care"].Y));
            // Turns a polar position (degrees, radius) into the expected X and Y and compares them
            // to three decimal places.
            void At(TreePoint p,double deg,double rad){double a=deg*Math.PI/180;Assert.Equal(Math.Cos(a)*rad,p.X,3);Assert.Equal(Math.Sin(a)*rad,p.Y,3);}
            At(e["cold_economy"],-25,206);At(d["rooted_sanctuary"],30,118);
        }
    }
}
