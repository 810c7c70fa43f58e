/*
 * Core models for a perk-tree progression system: perk and tree definitions, a per-player Record,
 * balance clamps, wire-size and coordinate limits, message and escrow shapes, and a radial talent
 * layout. A player's level in a tree reaches the Record through Credit, Budget turns that level
 * into points, CanBuy applies the purchase rules and Buy spends them. Record.Validate re-applies
 * the same rules to a loaded record against a catalog of trees. Revision increments when Credit
 * raises a level and on each successful Buy, Reset and Trigger; Discover does not change it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingMastery.Core
{
    /// <summary>
    /// A perk with Tier 0 is a foundation: CanBuy allows no higher-tier perk until some foundation
    /// is owned. An empty Prerequisite means the perk has none.
    /// </summary>
    public sealed class Perk
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string Branch { get; set; } = "";
        public string Effect { get; set; } = "";
        public string Prerequisite { get; set; } = "";
        public int Tier { get; set; }
        public int Cost { get; set; } = 2;
        public int Level { get; set; } = 5;
        public int MaxRank { get; set; } = 1;
        public double Value { get; set; }
        public bool Mastery { get; set; }
    }
    public sealed class Tree
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Vanilla { get; set; } = "";
        public string Description { get; set; } = "";
        public bool Magic { get; set; }
        public List<Perk> Perks { get; set; } = new List<Perk>();
        /// <summary>
        /// Clamps the level to 0..100, then grants one point per 5 levels, plus one per 10 levels
        /// for magic trees. For example, level 47 gives 9 points, or 13 on a magic tree; level 100
        /// gives 20, or 30 on a magic tree.
        /// </summary>
        public int Budget(int highestLevel) { return Math.Min(100, Math.Max(0, highestLevel)) / 5 + (Magic ? Math.Min(100, Math.Max(0, highestLevel)) / 10 : 0); }
        public void Validate()
        {
            // A tree needs a non-blank Id and at least 10 perks.
            if (string.IsNullOrWhiteSpace(Id) || Perks.Count < 10) throw new InvalidOperationException("Incomplete tree " + Id);
            if (Perks.Select(p => p.Id).Distinct().Count() != Perks.Count) throw new InvalidOperationException("Duplicate perk IDs");
            foreach (Perk p in Perks)
            {
                if (p.Cost < 1 || p.MaxRank < 1 || p.Level < 5 || p.Level > 100 || double.IsNaN(p.Value) || double.IsInfinity(p.Value)) throw new InvalidOperationException("Invalid perk " + p.Id);
                // A prerequisite must name a perk in the same tree with a strictly lower tier, so
                // prerequisite chains can never loop back on themselves.
                if (p.Prerequisite.Length > 0 && !Perks.Any(x => x.Id == p.Prerequisite && x.Tier < p.Tier)) throw new InvalidOperationException("Invalid prerequisite " + p.Id);
            }
        }
    }
    /// <summary>
    /// Ranks maps perk Id to the number of ranks bought; a missing entry means rank 0.
    /// </summary>
    public sealed class Progress { public int HighestLevel { get; set; } public Dictionary<string,int> Ranks { get; set; } = new Dictionary<string,int>(); }
    public sealed class PersonalNote
    {
        public string Name { get; set; } = "";
        public string Observation { get; set; } = "";
        public long World { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public int FirstDay { get; set; }
        public int LastDay { get; set; }
        public bool Visited { get; set; }
    }
    public sealed class Record
    {
        /// <summary>
        /// Validate rejects any record whose Schema is not 1.
        /// </summary>
        public int Schema { get; set; } = 1;
        public int Revision { get; set; }
        public Dictionary<string, Progress> Trees { get; set; } = new Dictionary<string, Progress>();
        public Dictionary<string, double> Cooldowns { get; set; } = new Dictionary<string, double>();
        public double BloodDebt { get; set; }
        public double BloodDebtUntil { get; set; }
        public HashSet<string> Discoveries { get; set; } = new HashSet<string>();
        /// <summary>The most discoveries a record may hold and still pass Validate.</summary>
        public const int DiscoveryLimit = 20000;
        public Dictionary<string,PersonalNote> Notes { get; set; } = new Dictionary<string,PersonalNote>();
        public int LastSurveyDay { get; set; } = -1;
        public string Familiar { get; set; } = "Wolf";
        /// <summary>Adds a discovery while the record holds fewer than DiscoveryLimit, so it still passes Validate; true when it is new.</summary>
        public bool Discover(string key){ return Discoveries.Count<DiscoveryLimit&&Discoveries.Add(key); }
        /// <summary>
        /// Creates and stores an empty Progress when the tree is absent, so CanBuy, Available and
        /// Credit can add entries to Trees even when nothing is bought.
        /// </summary>
        public Progress Get(string id){ Progress p; if(!Trees.TryGetValue(id,out p)) Trees[id]=p=new Progress(); return p; }
        /// <summary>
        /// Ignores non-finite input, then clamps and floors the level, and only ever raises it. For
        /// example, 37.9 becomes 37; if HighestLevel is already 40, nothing changes and Revision
        /// stays the same.
        /// </summary>
        public void Credit(string id,double level){ if(double.IsNaN(level)||double.IsInfinity(level)) return; Progress p=Get(id); int x=(int)Math.Floor(Math.Min(100,Math.Max(0,level))); if(x>p.HighestLevel){p.HighestLevel=x;Revision++;} }
        /// <summary>
        /// Read-only lookup that returns 0 for a missing tree or perk and does not create entries,
        /// unlike Get.
        /// </summary>
        public int Rank(string tree,string perk){ Progress p; int r; return Trees.TryGetValue(tree,out p)&&p.Ranks.TryGetValue(perk,out r)?r:0; }
        public int Spent(Tree tree){ return tree.Perks.Sum(p=>p.Cost*Rank(tree.Id,p.Id)); }
        /// <summary>
        /// Floored at 0 so that a record spending more than its budget reports no points rather
        /// than a negative count.
        /// </summary>
        public int Available(Tree tree){ return Math.Max(0,tree.Budget(Get(tree.Id).HighestLevel)-Spent(tree)); }
        /// <summary>
        /// Returns an empty string when the purchase is allowed, otherwise the message of the first
        /// failing check in this order. Contains compares Perk references, because Perk does not
        /// override Equals.
        /// </summary>
        public string CanBuy(Tree tree,Perk perk,bool supported=true)
        {
            if(!tree.Perks.Contains(perk)) return "Unknown perk.";
            if(!supported) return "This effect is not enabled in this development build.";
            Progress p=Get(tree.Id);
            if(Rank(tree.Id,perk.Id)>=perk.MaxRank) return "Already learned.";
            if(p.HighestLevel<perk.Level) return "Requires skill milestone "+perk.Level+".";
            // Any perk above tier 0 needs at least one owned tier-0 perk in the same tree.
            if(perk.Tier>0&&!tree.Perks.Any(x=>x.Tier==0&&Rank(tree.Id,x.Id)>0)) return "Learn a foundation first.";
            if(perk.Prerequisite.Length>0&&Rank(tree.Id,perk.Prerequisite)==0) return "Learn the preceding perk.";
            // Only one mastery perk per tree; switching to another mastery needs a Reset.
            if(perk.Mastery&&tree.Perks.Any(x=>x.Mastery&&x!=perk&&Rank(tree.Id,x.Id)>0)) return "Another mastery is chosen. Reset this tree to change.";
            if(Available(tree)<perk.Cost) return "Not enough points.";
            return "";
        }
        /// <summary>
        /// Re-runs every CanBuy check, then adds exactly one rank.
        /// </summary>
        public bool Buy(Tree tree,Perk perk,bool supported=true){ if(CanBuy(tree,perk,supported).Length!=0) return false; Get(tree.Id).Ranks[perk.Id]=Rank(tree.Id,perk.Id)+1; Revision++; return true; }
        /// <summary>
        /// Clamps coinsPerPoint to 0..10000, charges at least 20 whenever points are spent, and
        /// uses checked arithmetic, so an overflow throws OverflowException. For example, 6 points
        /// at 10 coins costs 60, and 1 point at 10 coins costs 20.
        /// </summary>
        public int ResetPrice(Tree tree,int coinsPerPoint){ int spent=Spent(tree); return spent==0?0:Math.Max(20,checked(spent*Math.Max(0,Math.Min(10000,coinsPerPoint)))); }
        /// <summary>
        /// Clears ranks but keeps HighestLevel, so the full budget is available again right away.
        /// </summary>
        public void Reset(Tree tree){ Get(tree.Id).Ranks.Clear(); Revision++; }
        /// <summary>
        /// A key with no stored cooldown is ready; otherwise it becomes ready once now reaches the
        /// stored end time.
        /// </summary>
        public bool Ready(string key,double now){ double until; return !Cooldowns.TryGetValue(key,out until)||now>=until; }
        /// <summary>
        /// Rejects non-finite or negative input and keys still cooling down. Zero seconds stores
        /// now as the end time, so the key is ready again at once.
        /// </summary>
        public bool Trigger(string key,double now,double seconds){ if(double.IsNaN(now)||double.IsNaN(seconds)||double.IsInfinity(now)||double.IsInfinity(seconds)||seconds<0||!Ready(key,now))return false;Cooldowns[key]=now+seconds;Revision++;return true; }
        /// <summary>
        /// Throws InvalidOperationException at the first problem it finds. Perk rules are checked
        /// only for catalog trees that appear in Trees; other trees count only toward the 64-tree
        /// limit.
        /// </summary>
        public void Validate(IEnumerable<Tree> catalog)
        {
            if(double.IsNaN(BloodDebt)||double.IsInfinity(BloodDebt)||BloodDebt<0||double.IsNaN(BloodDebtUntil)||double.IsInfinity(BloodDebtUntil)) throw new InvalidOperationException("Invalid blood debt");
            if(Schema!=1||Trees==null||Cooldowns==null||Discoveries==null) throw new InvalidOperationException("Unsupported or corrupt VikingMastery record. Original retained.");
            foreach(Tree t in catalog)
            {
                Progress p; if(!Trees.TryGetValue(t.Id,out p))continue;
                if(p==null||p.Ranks==null||p.HighestLevel<0||p.HighestLevel>100)throw new InvalidOperationException("Invalid tree state");
                // Each rank must be within 0..MaxRank, and an owned perk must meet its level
                // milestone and have its prerequisite owned.
                foreach(Perk x in t.Perks){int r=Rank(t.Id,x.Id);if(r<0||r>x.MaxRank||(r>0&&(p.HighestLevel<x.Level||(x.Prerequisite.Length>0&&Rank(t.Id,x.Prerequisite)==0))))throw new InvalidOperationException("Invalid perk purchase "+x.Id);}
                // Mirrors the foundation rule in CanBuy: owned higher-tier perks with no owned
                // tier-0 perk are rejected.
                if(t.Perks.Any(x=>x.Tier>0&&Rank(t.Id,x.Id)>0)&&!t.Perks.Any(x=>x.Tier==0&&Rank(t.Id,x.Id)>0))throw new InvalidOperationException("Missing foundation");
                // Rejects records whose spending exceeds the budget for the stored level, or that
                // own more than one mastery.
                if(Spent(t)>t.Budget(p.HighestLevel)||t.Perks.Count(q=>q.Mastery&&Rank(t.Id,q.Id)>0)>1)throw new InvalidOperationException("Invalid point budget or mastery");
            }
            // A missing Notes map is replaced with an empty one rather than rejected.
            if(Notes==null) Notes=new Dictionary<string,PersonalNote>();
            if(Trees.Count>64||Cooldowns.Count>20000||Discoveries.Count>DiscoveryLimit||Notes.Count>2000)throw new InvalidOperationException("Progress record exceeds supported limits");
            // Note keys may be up to 256 characters and names up to 128, and note coordinates must
            // be finite.
            foreach(var e in Notes){ PersonalNote n=e.Value; if(e.Key==null||e.Key.Length>256||n==null||n.Name==null||n.Name.Length>128||!WireLimits.Finite(n.X)||!WireLimits.Finite(n.Y)||!WireLimits.Finite(n.Z)) throw new InvalidOperationException("Invalid personal note");}
            if(Cooldowns.Any(x=>double.IsNaN(x.Value)||double.IsInfinity(x.Value)))throw new InvalidOperationException("Invalid cooldown");
        }
    }
    public static class Balance
    {
        /// <summary>
        /// Clamps summed bonuses: reduction stays within 0..0.35. Damage and Speed return
        /// multipliers, for example a damage sum of 0.5 gives 1.30.
        /// </summary>
        public static double Reduction(double sum){ return Math.Max(0,Math.Min(0.35,sum)); }
        public static double Damage(double sum){ return 1+Math.Max(0,Math.Min(0.30,sum)); }
        public static double Speed(double sum){ return 1+Math.Max(0,Math.Min(0.15,sum)); }
        /// <summary>
        /// Splits a non-negative total evenly between the injured, and returns 0 when nobody is
        /// injured.
        /// </summary>
        public static double HealingShare(double total,int injured){ return injured>0?Math.Max(0,total)/injured:0; }
        /// <summary>
        /// Three familiars only for the "Pack" selection with mastery; every other case gives one.
        /// </summary>
        public static int FamiliarCount(string selection,bool mastery){return selection=="Pack"&&mastery?3:1;}
    }
    public sealed class NetworkPolicy
    {
        public int Protocol { get; set; } = 1;
        public bool Enabled { get; set; } = true;
        public bool AllowPvpPerks { get; set; }
        public int CoinsPerPoint { get; set; } = 10;
        public string CatalogHash { get; set; } = "";
    }
    public static class WireLimits
    {
        public const int MaxInflated = 8 * 1024 * 1024;
        public const int MaxEncoded = 4 * 1024 * 1024;
        public static bool Finite(float f){return !float.IsNaN(f)&&!float.IsInfinity(f);}
        /// <summary>
        /// Non-null, with a length from 1 to 64.
        /// </summary>
        public static bool Identifier(string s){return s!=null&&s.Length>0&&s.Length<=64;}
        public static bool Coordinates(Envelope m)
        {
            // Bounds are strict: the absolute value of X and Z must be under 11000, and the
            // absolute value of Y under 10000.
            return Finite(m.X)&&Finite(m.Y)&&Finite(m.Z)&&Math.Abs(m.X)<11000&&Math.Abs(m.Z)<11000&&Math.Abs(m.Y)<10000;
        }
    }
    public sealed class Envelope
    {
        public string Session { get; set; } = "";
        public string Id { get; set; } = "";
        public string Op { get; set; } = "";
        public string Tree { get; set; } = "";
        public string Perk { get; set; } = "";
        public string Choice { get; set; } = "";
        public string CatalogHash { get; set; } = "";
        public string Message { get; set; } = "";
        public int Protocol { get; set; } = 1;
        public int Revision { get; set; }
        public int Coins { get; set; }
        public long Target { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public bool Safe { get; set; }
        public Record State { get; set; }
        public NetworkPolicy Policy { get; set; }
        public Dictionary<string, float> Levels { get; set; }
        public double ServerTime { get; set; }
        public float Eitr { get; set; }
        public bool Paid { get; set; }
        public float Duration { get; set; }
    }
    public sealed class AuthorityProfile
    {
        public long Player { get; set; }
        public int Version { get; set; }
        public Record State { get; set; } = new Record();
        public Dictionary<string, PendingTransaction> Transactions { get; set; } = new Dictionary<string, PendingTransaction>();
        public Dictionary<string, string> Results { get; set; } = new Dictionary<string, string>();
    }
    public sealed class PendingTransaction
    {
        public string Id { get; set; } = "";
        public string Kind { get; set; } = "";
        public string Tree { get; set; } = "";
        public string Choice { get; set; } = "";
        public string CooldownKey { get; set; } = "";
        public string ApplyingSession { get; set; } = "";
        public int Coins { get; set; }
        public int Revision { get; set; }
        public float Eitr { get; set; }
        public long Target { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public double Expires { get; set; }
        public double Cooldown { get; set; }
        public bool Committed { get; set; }
        public bool Applying { get; set; }
    }
    public sealed class ClientEscrow
    {
        public string Id { get; set; } = "";
        public long World { get; set; }
        public int Coins { get; set; }
        public float Eitr { get; set; }
        public bool Paid { get; set; }
        public bool Refunded { get; set; }
    }
    public sealed class TreePoint { public string Id { get; set; } = ""; public float X { get; set; } public float Y { get; set; } }
    public static class TalentLayout
    {
        /// <summary>
        /// Places tier-0 perks on a row at Y 0, and places each branch of higher-tier perks along a
        /// ray that curves outward.
        /// </summary>
        public static List<TreePoint> Arrange(Tree tree)
        {
            List<TreePoint> points=new List<TreePoint>();
            List<Perk> roots=tree.Perks.Where(x=>x.Tier==0).ToList();
            // Roots are spaced 64 apart and centred on 0. For example, three roots land at X -64,
            // 0 and 64, and two roots at -32 and 32.
            for(int i=0;i<roots.Count;i++) points.Add(new TreePoint{Id=roots[i].Id,X=(i-(roots.Count-1)/2f)*64,Y=0});
            List<string> branches=tree.Perks.Where(x=>x.Tier>0).Select(x=>x.Branch).Distinct().ToList();
            for(int b=0;b<branches.Count;b++)
            {
                // Perks are ordered by tier, and i is the position within this row, not the Tier
                // value, so gaps between tiers leave no gaps in the layout.
                List<Perk> row=tree.Perks.Where(x=>x.Tier>0&&x.Branch==branches[b]).OrderBy(x=>x.Tier).ToList();
                for(int i=0;i<row.Count;i++)
                {
                    // Branch angles start at -90 degrees and are spaced evenly around the circle.
                    // With exactly four branches they shift by -45 degrees onto the diagonals, and
                    // each later perk turns a further 10 degrees.
                    double a=(-90+360.0*b/branches.Count+(branches.Count==4?-45:0)+i*10)*Math.PI/180;
                    // The radius starts at 118 and grows by 44 per perk. For example, with four
                    // branches the first perk of branch 0 sits at -135 degrees, at about X -83.4,
                    // Y -83.4.
                    float radius=118+i*44;points.Add(new TreePoint{Id=row[i].Id,X=(float)Math.Cos(a)*radius,Y=(float)Math.Sin(a)*radius});
                }
            }
            return points;
        }
    }
}
