// Tests of the plain rules in 001_VikingMasteryCore/src/CoreModels.cs.
using System;
using System.Linq;
using VikingMastery.Core;
using Xunit;
using Record = VikingMastery.Core.Record;

namespace VikingMastery.Tests
{
    public class CoreRulesTests
    {
        static Perk P(string id,int tier,int level=5,string pre="",bool m=false,int max=1,int cost=1,string br="")=>new Perk{Id=id,Tier=tier,Level=level,Prerequisite=pre,Mastery=m,MaxRank=max,Cost=cost,Branch=br};
        static Tree T(bool magic=false)=>new Tree{Id="t",Magic=magic,Perks={P("f0",0),P("f1",0),P("a",1,15,"f0",max:2,cost:2),P("b",1),P("c",2,pre:"a"),P("m1",3,m:true),P("m2",3,m:true),P("x1",1,100),P("x2",1,100),P("x3",1,100)}};
        static Perk Of(Tree t,string id)=>t.Perks.First(p=>p.Id==id);
        static Record R(Tree t){var r=new Record();r.Credit("t",100);r.Buy(t,Of(t,"f0"));r.Buy(t,Of(t,"a"));return r;}

        [Theory]
        [InlineData(47,false,9)]
        [InlineData(47,true,13)]
        [InlineData(-5,true,0)]
        [InlineData(150,true,30)]
        public void Budget_OnePointPerFiveLevels_MagicPerTen_Clamped(int level,bool magic,int expected)=>Assert.Equal(expected,T(magic).Budget(level));

        [Fact]
        public void TreeValidate_RejectsEachFault()
        {
            T().Validate();
            void Bad(Action<Tree> m,string msg){var t=T();m(t);Assert.StartsWith(msg,Assert.Throws<InvalidOperationException>(t.Validate).Message);}
            Bad(t=>t.Id=" ","Incomplete tree");
            Bad(t=>t.Perks.RemoveAt(9),"Incomplete tree");
            Bad(t=>t.Perks[9].Id="x1","Duplicate perk IDs");
            Bad(t=>t.Perks[0].Cost=0,"Invalid perk f0");
            Bad(t=>t.Perks[0].MaxRank=0,"Invalid perk f0");
            Bad(t=>t.Perks[0].Level=4,"Invalid perk f0");
            Bad(t=>t.Perks[0].Level=101,"Invalid perk f0");
            Bad(t=>t.Perks[0].Value=double.NaN,"Invalid perk f0");
            Bad(t=>t.Perks[0].Value=double.PositiveInfinity,"Invalid perk f0");
            Bad(t=>Of(t,"b").Prerequisite="zz","Invalid prerequisite b");
            Bad(t=>Of(t,"b").Prerequisite="x1","Invalid prerequisite b");
            Bad(t=>Of(t,"f0").Prerequisite="a","Invalid prerequisite f0");
        }

        [Fact]
        public void Credit_FloorsClampsIgnoresNonFiniteAndOnlyRises()
        {
            var r=new Record();
            r.Credit("t",12.9);Assert.Equal(12,r.Get("t").HighestLevel);Assert.Equal(1,r.Revision);
            r.Credit("t",12.5);r.Credit("t",3);Assert.Equal(12,r.Get("t").HighestLevel);Assert.Equal(1,r.Revision);
            r.Credit("t",double.NaN);r.Credit("t",double.PositiveInfinity);r.Credit("t",double.NegativeInfinity);Assert.Equal(12,r.Get("t").HighestLevel);Assert.Equal(1,r.Revision);
            r.Credit("t",250);Assert.Equal(100,r.Get("t").HighestLevel);Assert.Equal(2,r.Revision);
            r.Credit("u",-5);Assert.Equal(0,r.Get("u").HighestLevel);Assert.Equal(2,r.Revision);
        }

        [Fact]
        public void CanBuy_GivesEachRefusalThenEmpty()
        {
            var t=T();var r=new Record();
            Assert.Equal("Unknown perk.",r.CanBuy(t,new Perk{Id="f0"}));
            Assert.Equal("This effect is not enabled in this development build.",r.CanBuy(t,Of(t,"f0"),false));
            Assert.Equal("Requires skill milestone 5.",r.CanBuy(t,Of(t,"f0")));
            r.Credit("t",10);
            Assert.Equal("Learn a foundation first.",r.CanBuy(t,Of(t,"b")));
            Assert.True(r.Buy(t,Of(t,"f0")));
            Assert.Equal("Already learned.",r.CanBuy(t,Of(t,"f0")));
            Assert.Equal("Requires skill milestone 15.",r.CanBuy(t,Of(t,"a")));
            Assert.Equal("Learn the preceding perk.",r.CanBuy(t,Of(t,"c")));
            Assert.True(r.Buy(t,Of(t,"m1")));
            Assert.Equal("Another mastery is chosen. Reset this tree to change.",r.CanBuy(t,Of(t,"m2")));
            Assert.Equal("Not enough points.",r.CanBuy(t,Of(t,"b")));
            r.Credit("t",15);
            Assert.Equal("",r.CanBuy(t,Of(t,"b")));
        }

        [Fact]
        public void BuySpentAvailableReset_ChargePerRankAndRefuseWithoutChange()
        {
            var t=T();var r=R(t);
            Assert.True(r.Buy(t,Of(t,"a")));
            Assert.Equal(2,r.Rank("t","a"));Assert.Equal(4,r.Revision);
            Assert.Equal(5,r.Spent(t));Assert.Equal(15,r.Available(t));
            Assert.False(r.Buy(t,Of(t,"a")));
            Assert.Equal(2,r.Rank("t","a"));Assert.Equal(4,r.Revision);Assert.Equal(5,r.Spent(t));
            r.Get("t").HighestLevel=15;Assert.Equal(0,r.Available(t));
            r.Reset(t);
            Assert.Equal(0,r.Spent(t));Assert.Equal(3,r.Available(t));Assert.Equal(5,r.Revision);
        }

        [Fact]
        public void ResetPrice_FreeWhenNothingSpent_Floor20_ClampedRate()
        {
            var t=T();var r=new Record();r.Credit("t",100);
            Assert.Equal(0,r.ResetPrice(t,10));
            r.Buy(t,Of(t,"f0"));r.Buy(t,Of(t,"a"));r.Buy(t,Of(t,"b"));r.Buy(t,Of(t,"f1"));r.Buy(t,Of(t,"a"));
            Assert.Equal(7,r.Spent(t));
            Assert.Equal(70,r.ResetPrice(t,10));
            Assert.Equal(20,r.ResetPrice(t,1));
            Assert.Equal(20,r.ResetPrice(t,-3));
            Assert.Equal(70000,r.ResetPrice(t,20000));
        }

        [Fact]
        public void ReadyTrigger_CooldownEndsExactlyAtStoredTime()
        {
            var r=new Record();
            Assert.True(r.Ready("k",0));
            Assert.True(r.Trigger("k",10,5));Assert.Equal(15,r.Cooldowns["k"]);Assert.Equal(1,r.Revision);
            Assert.False(r.Ready("k",14.999));Assert.True(r.Ready("k",15));
            Assert.False(r.Trigger("k",12,1));Assert.Equal(15,r.Cooldowns["k"]);Assert.Equal(1,r.Revision);
            Assert.True(r.Trigger("z",1,0));Assert.True(r.Ready("z",1));
        }

        [Theory]
        [InlineData(double.NaN,1)]
        [InlineData(1,double.NaN)]
        [InlineData(double.PositiveInfinity,1)]
        [InlineData(1,double.PositiveInfinity)]
        [InlineData(1,-1)]
        public void Trigger_RejectsNonFiniteAndNegative(double now,double seconds)
        {
            var r=new Record();
            Assert.False(r.Trigger("k",now,seconds));Assert.Empty(r.Cooldowns);Assert.Equal(0,r.Revision);
        }

        [Fact]
        public void RecordValidate_RejectsEachFault()
        {
            var t=T();
            void Bad(Action<Record> m,string msg){var r=R(t);m(r);Assert.StartsWith(msg,Assert.Throws<InvalidOperationException>(()=>r.Validate(new[]{t})).Message);}
            Bad(r=>r.BloodDebt=-1,"Invalid blood debt");
            Bad(r=>r.BloodDebt=double.NaN,"Invalid blood debt");
            Bad(r=>r.BloodDebtUntil=double.PositiveInfinity,"Invalid blood debt");
            Bad(r=>r.Schema=2,"Unsupported or corrupt");
            Bad(r=>r.Trees=null,"Unsupported or corrupt");
            Bad(r=>r.Cooldowns=null,"Unsupported or corrupt");
            Bad(r=>r.Discoveries=null,"Unsupported or corrupt");
            Bad(r=>r.Trees["t"]=null,"Invalid tree state");
            Bad(r=>r.Trees["t"].Ranks=null,"Invalid tree state");
            Bad(r=>r.Trees["t"].HighestLevel=-1,"Invalid tree state");
            Bad(r=>r.Trees["t"].HighestLevel=101,"Invalid tree state");
            Bad(r=>r.Trees["t"].Ranks["a"]=3,"Invalid perk purchase a");
            Bad(r=>r.Trees["t"].Ranks["b"]=-1,"Invalid perk purchase b");
            Bad(r=>r.Trees["t"].HighestLevel=10,"Invalid perk purchase a");
            Bad(r=>{r.Trees["t"].Ranks.Remove("a");r.Trees["t"].Ranks["c"]=1;},"Invalid perk purchase c");
            Bad(r=>{r.Trees["t"].Ranks.Clear();r.Trees["t"].Ranks["b"]=1;},"Missing foundation");
            Bad(r=>{r.Trees["t"].HighestLevel=15;r.Trees["t"].Ranks["b"]=1;},"Invalid point budget or mastery");
            Bad(r=>{r.Trees["t"].Ranks["m1"]=1;r.Trees["t"].Ranks["m2"]=1;},"Invalid point budget or mastery");
            Bad(r=>{for(int i=0;i<65;i++)r.Get("z"+i);},"Progress record exceeds supported limits");
            Bad(r=>r.Notes["n"]=null,"Invalid personal note");
            Bad(r=>r.Notes[new string('k',257)]=new PersonalNote(),"Invalid personal note");
            Bad(r=>r.Notes["n"]=new PersonalNote{Name=null},"Invalid personal note");
            Bad(r=>r.Notes["n"]=new PersonalNote{Name=new string('n',129)},"Invalid personal note");
            Bad(r=>r.Notes["n"]=new PersonalNote{Z=float.PositiveInfinity},"Invalid personal note");
            Bad(r=>r.Cooldowns["k"]=double.NaN,"Invalid cooldown");
            var ok=R(t);ok.Notes=null;ok.Get("unknown").HighestLevel=500;
            ok.Validate(new[]{t});
            Assert.NotNull(ok.Notes);Assert.Empty(ok.Notes);
        }

        [Fact]
        public void Balance_CapsIgnoreNegativesAndShareSafely()
        {
            Assert.Equal(0.35,Balance.Reduction(0.5));Assert.Equal(0.2,Balance.Reduction(0.2));Assert.Equal(0,Balance.Reduction(-1));
            Assert.Equal(1.3,Balance.Damage(1));Assert.Equal(1,Balance.Damage(-1));
            Assert.Equal(1.15,Balance.Speed(1));Assert.Equal(1,Balance.Speed(-1));
            Assert.Equal(2.5,Balance.HealingShare(10,4));Assert.Equal(0,Balance.HealingShare(10,0));Assert.Equal(0,Balance.HealingShare(-10,2));
            Assert.Equal(3,Balance.FamiliarCount("Pack",true));Assert.Equal(1,Balance.FamiliarCount("Pack",false));Assert.Equal(1,Balance.FamiliarCount("Wolf",true));
        }

        [Theory]
        [InlineData(10999,9999,-10999,true)]
        [InlineData(11000,0,0,false)]
        [InlineData(0,0,-11000,false)]
        [InlineData(0,10000,0,false)]
        [InlineData(float.NaN,0,0,false)]
        [InlineData(0,float.PositiveInfinity,0,false)]
        [InlineData(0,0,float.NaN,false)]
        public void Coordinates_BoundHorizontal11000AndHeight10000(float x,float y,float z,bool ok)=>Assert.Equal(ok,WireLimits.Coordinates(new Envelope{X=x,Y=y,Z=z}));

        [Fact]
        public void Arrange_PlacesDocumentedExamples()
        {
            var t=new Tree{Perks={P("r0",0),P("r1",0),P("r2",0),P("a",1,br:"A"),P("b3",3,br:"B"),P("b1",1,br:"B"),P("b2",2,br:"B"),P("c",1,br:"C"),P("d",1,br:"D")}};
            var p=TalentLayout.Arrange(t).ToDictionary(q=>q.Id);
            Assert.Equal(new[]{-64f,0,64},new[]{"r0","r1","r2"}.Select(i=>p[i].X));Assert.All(new[]{"r0","r1","r2"},i=>Assert.Equal(0,p[i].Y));
            void At(string id,double deg,double rad){double a=deg*Math.PI/180;Assert.Equal(Math.Cos(a)*rad,p[id].X,3);Assert.Equal(Math.Sin(a)*rad,p[id].Y,3);}
            At("a",-135,118);At("b1",-45,118);At("b2",-35,162);At("b3",-25,206);At("d",135,118);
            var one=TalentLayout.Arrange(new Tree{Perks={P("s",1,br:"S")}});
            Assert.Equal(0,one[0].X,3);Assert.Equal(-118,one[0].Y,3);
        }
    }
}
