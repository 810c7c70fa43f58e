// Server authority with peers connected, through Multiplayer, the talent map and the routed RPC.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using VikingMastery.Core;
using Xunit;
using Record = VikingMastery.Core.Record;
namespace VikingMastery.Tests;
public class MultiplayerTests : GameTest
{
    /// <summary>
    /// Every envelope travels under the routed RPC named by Rpc. NA and ES are the two perk ids
    /// these tests buy most often.
    /// </summary>
    const string Rpc = "VikingMastery.Envelope", NA = "natural_attunement", ES = "efficient_strikes";
    /// <summary>
    /// Builds an envelope carrying only the fields a test names. Every other field keeps its
    /// default: empty strings, zeros, false and a null State.
    /// </summary>
    static Envelope E(string op, string id = "", string c = "", long t = 0, float e = 0, float x = 0, float z = 0, bool paid = false, int coins = 0, string tree = "", string perk = "", float d = 0, Record st = null) => new() { Op = op, Id = id, Choice = c, Target = t, Eitr = e, X = x, Z = z, Paid = paid, Coins = coins, Tree = tree, Perk = perk, Duration = d, State = st };
    /// <summary>
    /// A point on the ground; y is always 0.
    /// </summary>
    static Vector3 V(float x, float z) => new(x, 0, z);
    Multiplayer N => P.Network;
    /// <summary>
    /// Reads the record the authority holds for a player id. Join gives peer n's player the id n *
    /// 1001, so S(2002) is peer 2's player and S(1001) is the host's own player.
    /// </summary>
    Record S(long id) => N.Authority(id).State;
    static ZRoutedRpc R => ZRoutedRpc.instance;
    /// <summary>
    /// Simulates a message arriving from a peer: the envelope is encoded with WireCodec and
    /// delivered as a string on the envelope RPC.
    /// </summary>
    static void From(long peer, Envelope m) => R.Deliver(peer, Rpc, WireCodec.Encode(m));
    /// <summary>
    /// Reads back, in send order, every envelope the plugin queued for one target by decoding the
    /// first parameter of each outbox entry. Passing an op keeps only messages of that op.
    /// </summary>
    static Envelope[] To(long peer, string op = null) => R.Outbox.Where(o => o.Target == peer).Select(o => WireCodec.Decode<Envelope>((string)o.Parameters[0])).Where(m => op == null || m.Op == op).ToArray();
    /// <summary>
    /// Returns null when nothing of that op was sent to the peer.
    /// </summary>
    static Envelope Last(long peer, string op) => To(peer, op).LastOrDefault();
    /// <summary>
    /// Expects the answer to be queued during delivery. If nothing was ever sent to the peer, Last
    /// throws.
    /// </summary>
    static Envelope Ask(long peer, Envelope m) { From(peer, m); return To(peer).Last(); }
    // A record at level 100 with these perks ("tree/perk,perk") bought in order.
    Record Rec(params string[] perks) { var r = new Record(); foreach (var t in P.Trees) r.Credit(t.Id, 100); foreach (var s in perks.Select(s => s.Split('/'))) foreach (var k in s[1].Split(',')) Assert.True(r.Buy(Tree(s[0]), Tree(s[0]).Perks.First(x => x.Id == k)), k); return r; }
    // A peer's player (id peer * 1001) joins the hosted world.
    Player Join(long peer, Vector3 at, Record r, string hash = null, Dictionary<string, float> levels = null)
    {
        // The player is spawned and one frame runs before the hello, so the host already sees the
        // player when the record arrives. The hello carries the host's own catalog hash unless the
        // caller passes another, which is how the mismatch test is built.
        StandInWorld.AddPeer(peer); var p = StandInWorld.SpawnPlayer(peer * 1001, "Peer" + peer, at, peer, false); Host.Frames(1);
        From(peer, new Envelope { Op = "hello", CatalogHash = hash ?? N.Policy.CatalogHash, State = r, Levels = levels }); return p;
    }
    /// <summary>
    /// Sets up the client side, where peer 9 plays the server. Every tree's game skill is set to
    /// 50, and the hello later reports these as its levels.
    /// </summary>
    void Client() { P = Host.Load(Config); Me = Host.Enter(1001, "Astrid", null, false); StandInWorld.AddPeer(9); foreach (var t in P.Trees) Me.GetSkills().SetSkillLevel(P.Types[t.Id], 50); Host.Frames(1); }
    /// <summary>
    /// Answers the client's hello as peer 9 would. The policy echoes the hello's session and hash
    /// unless overridden, then the authoritative state for player 1001 follows; the policy must
    /// come first for the client to become ready.
    /// </summary>
    void Sync(Record r, int coins = 10, string hash = null, int protocol = 1) { var h = Last(9, "hello"); From(9, new Envelope { Op = "policy", Session = h.Session, Policy = new() { CatalogHash = hash ?? h.CatalogHash, CoinsPerPoint = coins, Protocol = protocol } }); From(9, E("state", t: 1001, st: r)); }
    static int Coins(Player p) => p.GetInventory().CountItems("$item_coins");
    /// <summary>
    /// Works on a clone of the prefab's item data, so stack or equip changes made by a test stay
    /// off the prefab.
    /// </summary>
    static ItemDrop.ItemData Item(string name) => ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.Clone();
    static void Give(Player p, int coins) { var c = Item("Coins"); c.m_stack = coins; p.GetInventory().AddItem(c); }
    static void Equip(Player p, string item) => p.EquipItem(Item(item));
    // A pulse runs the server effects once (they run once a real second).
    static void Pulse() { Statics((f, v) => { if (v is double) f.SetValue(null, 0d); }); Host.Frames(1); }
    /// <summary>
    /// Clicks each node and then "Learn perk" in the order given, so a tree's earlier perks must
    /// come first in the list.
    /// </summary>
    void Learn(string tree, params string[] perks) { Map(tree); foreach (var k in perks) { Click("node_" + k); Click("Learn perk"); } }

    [Fact]
    public void HostDecidesLearnsCastsAndHealsForPeers()
    {
        // After peer 2 joins with gentle_renewal, the host is at once authority, connected, ready
        // and active.
        Start(); var peer = Join(2, V(1, 3), Rec("druid/gentle_renewal")); var policy = Last(2, "policy").Policy; Assert.True(N.IsAuthority && N.Connected && N.Ready && P.Active);
        // Peer 2's policy has protocol 1, enabled, no PvP perks, 10 coins per point and the host's
        // catalog hash. The state message sent to target 0 already carries the peer's
        // gentle_renewal rank.
        Assert.Equal((1, true, false, 10, N.Policy.CatalogHash, 1), (policy.Protocol, policy.Enabled, policy.AllowPvpPerks, policy.CoinsPerPoint, policy.CatalogHash, Last(0, "state").State.Rank("druid", "gentle_renewal")));
        Learn("druid", "staff_care", NA);
        // One purchase lands both in the authority's record for 1001 and in the local data, and
        // the newest state on target 0 now concerns player 1001.
        Assert.Equal(("Learned Natural Attunement.", 1, 1, 1001L), (P.Notice, S(1001).Rank("druid", NA), P.Data.Rank("druid", NA), Last(0, "state").Target));
        // The Renewal cast leaves 100 - 30 * .97 = 70.9 eitr.
        Equip(Me, DruidItems.Renewal); Me.SetHealth(50); peer.SetHealth(50); Me.StartAttack(null, true); Assert.Equal(100 - 30 * .97f, Me.GetEitr(), 3);
        // One pulse heals the host from 50 to 51.5. Peer 2 gets a heal of 1.5, carried in Eitr,
        // and exactly one grove message.
        Pulse(); Assert.Equal((51.5f, 1.5f, 1), (Me.GetHealth(), Last(2, "heal").Eitr, To(2, "grove").Length));
        // The peer leaves; what the host learns alone reaches its profile when the peer is back.
        ZNet.instance.GetPeers().Clear(); Host.Frames(1); Learn("swords", "weapon_care"); Assert.Equal("Learned Weapon Care.", P.Notice);
        StandInWorld.AddPeer(2); Host.Frames(1); Learn("swords", "flowing_steel");
        // Both swords perks sit in the authority record, and the perk learned while alone is also
        // in the local data.
        Assert.Equal((1, 1, 1), (S(1001).Rank("swords", "weapon_care"), S(1001).Rank("swords", "flowing_steel"), P.Data.Rank("swords", "weapon_care")));
    }

    [Fact]
    public void Client_HelloPolicyFaultReadyAndEscrow()
    {
        Client(); var hello = Last(9, "hello"); var r = Rec("swords/" + ES);
        // The hello carries protocol 1, a catalog hash of 64 characters, and the swords level of
        // 50 set by Client.
        Assert.Equal((1, 64, 50f), (hello.Protocol, hello.CatalogHash.Length, hello.Levels["swords"]));
        // Until a policy arrives the client is neither ready nor active, and purchases are
        // refused.
        Assert.False(N.Ready || P.Active || P.Purchase(Tree("swords"), Tree("swords").Perks[1]));
        // A state with no policy before it does not make the client ready.
        From(9, E("state", t: 1001, st: r)); Assert.False(N.Ready);
        // A policy naming another catalog hash faults the session and stops progression.
        Sync(r, hash: "other"); Assert.True(N.Fault && !N.Ready && !P.Active); Assert.Contains("another VikingMastery catalog", P.Notice);
        // Protocol 2 faults as well. A matching policy clears the fault, and its rate of 50 coins
        // per point replaces the local default.
        Sync(r, protocol: 2); Assert.True(N.Fault && !N.Ready); Sync(r, coins: 50); Assert.True(N.Ready && !N.Fault && P.Active);
        // One frame later the server's record is applied locally, and the client reports its druid
        // level of 50 in a levels message.
        Host.Frames(1); Assert.Equal((1, 50f), (P.Data.Rank("swords", ES), Last(9, "levels").Levels["druid"]));
        // Coins held until the server settles.
        Give(Me, 100); Map("swords"); Click("Reset tree · 50 coins"); Click("Confirm reset · 50 coins"); var id = Last(9, "reset").Id;
        // The client answers the charge as paid for 50 while the player still holds all 100 coins;
        // they are only held, not taken.
        From(9, E("charge", id, coins: 50)); Assert.Equal((true, 50, 100), (Last(9, "pay").Paid, Last(9, "pay").Coins, Coins(Me)));
        // A settle that is not marked paid releases the held coins. A charge above what the player
        // carries is answered unpaid, with a notice.
        From(9, E("settle", id)); Assert.Equal(100, Coins(Me)); From(9, E("charge", "r2", coins: 120)); Assert.Equal((false, "You need 120 coins."), (Last(9, "pay").Paid, P.Notice));
        // A paid settle takes the held 60, leaving 100 - 60 = 40.
        From(9, E("charge", "r3", coins: 60)); From(9, E("settle", "r3", "reset", paid: true)); Assert.Equal(40, Coins(Me));
        // Eitr held, taken on commit, released on refusal.
        Equip(Me, DruidItems.Renewal); Me.StartAttack(null, false); var cast = Last(9, "cast"); Assert.Equal(("renewal:", 1001L), (cast.Choice, cast.Target));
        // Eitr follows the same escrow: 18 is reported as paid while the bar stays at 100.
        From(9, E("charge", cast.Id, e: 18)); Assert.Equal((18f, 100f), (Last(9, "pay").Eitr, Me.GetEitr()));
        // An unpaid settle leaves 100. A paid settle of c2 takes 18, leaving 82.
        From(9, E("settle", cast.Id)); Assert.Equal(100, Me.GetEitr()); From(9, E("charge", "c2", e: 18)); From(9, E("settle", "c2", "renewal", paid: true)); Assert.Equal(82, Me.GetEitr());
    }

    [Fact]
    public void Client_NotificationsAndOtherBuilds()
    {
        Client(); Sync(Rec("axes/" + ES + ",unbroken_assault")); var druid = P.Types["druid"]; Me.GetSkills().SetSkillLevel(druid, 0); Me.SetHealth(50);
        // Only peer 9, the server, is listened to. The xp of 10 from peer 5 is ignored, so druid
        // ends at 1.
        From(9, E("xp", e: 1, tree: "druid")); From(5, E("xp", e: 10, tree: "druid")); From(9, E("kill", tree: "axes"));
        From(9, E("buff", c: "grove_stagger", d: 2, e: .08f));
        // A heal of 5 from player 2002 raises health from 50 to 55. The client then reports
        // druid_heal_xp for that healer and amount; the grove at x 2 is checked below by its
        // effect position.
        From(9, E("heal", t: 2002, e: 5)); From(9, E("grove", c: "2002", x: 2, d: 10)); var report = Last(9, "support");
        Assert.Equal((1f, .3f, .08f), (Me.GetSkills().GetSkillLevel(druid), PerkState.Amount("axe_kill"), PerkState.Amount("grove_stagger")));
        Assert.Equal((55f, "druid_heal_xp", 2002L, 5f), (Me.GetHealth(), report.Choice, report.Target, report.Eitr));
        Assert.Contains(Object.FindObjectsOfType<Transform>(), t => t.name.StartsWith("vfx_Greydwarf") && t.position.x == 2);
        // The vs_tender value on the animal's ZDO names the player to credit.
        var wolf = StandInWorld.Spawn("Wolf", V(3, 0)); wolf.GetComponent<ZNetView>().GetZDO().Set("vs_tender", 1001L); var herd = P.Types["animal_husbandry"]; Me.GetSkills().SetSkillLevel(herd, 0);
        wolf.GetComponent<Procreation>().Procreate(); Assert.Equal(1f, Me.GetSkills().GetSkillLevel(herd)); // a birth on this client credits its own tender
        // Another player's build: their slow_burn.
        var other = StandInWorld.SpawnPlayer(2002, "Bjorn", V(3, 0), 9, false); From(9, E("state", t: 2002, st: Rec("elemental_magic/staff_care,slow_burn")));
        var skeleton = StandInWorld.Spawn("Skeleton", V(4, 0)).GetComponent<Character>(); var hit = new HitData { m_skill = Skills.SkillType.ElementalMagic }; hit.m_damage.m_fire = 10; hit.SetAttacker(other); skeleton.Damage(hit);
        Assert.Equal(5.75f, skeleton.GetSEMan().GetStatusEffects().OfType<SE_Burning>().Single().m_ttl, 3);
    }

    [Fact]
    public void Reset_ShelterCombatAndServerPrice()
    {
        // The configured price of 30 is what the peer's policy carries.
        Start(); P.CoinPrice.Value = 30; Join(2, V(9, 0), Rec()); Give(Me, 100); Assert.Equal(30, Last(2, "policy").Policy.CoinsPerPoint);
        void Reset() { Click("Reset tree · 30 coins"); Click("Confirm reset · 30 coins"); }
        // Without shelter the reset is refused and the 100 coins stay.
        Learn("swords", ES); Reset(); Assert.Equal(("Reset requires shelter", 100), (P.Notice[..22], Coins(Me)));
        // A wall above the player gives shelter. The reset takes 30 coins (100 → 70) and clears
        // the rank in both the authority record and the local data.
        StandInWorld.Spawn("WoodWall", new Vector3(0, 5, 0)); Reset(); Assert.Equal(("Tree reset.", 70, 0, 0), (P.Notice[..11], Coins(Me), S(1001).Rank("swords", ES), P.Data.Rank("swords", ES)));
        // A reset right after taking damage is refused: coins and rank are unchanged.
        Learn("swords", ES); var hit = new HitData(); hit.m_damage.m_slash = 5; Me.Damage(hit); Reset(); Assert.Equal((70, 1), (Coins(Me), P.Data.Rank("swords", ES)));
    }

    [Fact]
    public void Casts_HealSummonCommandRefuseExpire()
    {
        Start(); var bjorn = Join(2, V(2, 0), Rec("druid/call_of_the_pack")); Join(3, V(0, 2), Rec()); Equip(bjorn, DruidItems.Renewal); Me.SetHealth(50);
        // The server answers the cast with a charge of 18 eitr, and a paid reply is confirmed.
        Assert.Equal(18, Ask(2, E("cast", "h1", "renewal:", 1001)).Eitr); Assert.True(Ask(2, E("pay", "h1", paid: true, e: 18)).Paid);
        // Two pulses heal the host from 50 to 56, and the caster gets xp of .15.
        Pulse(); Pulse(); Assert.Equal((56f, .15f), (Me.GetHealth(), Last(2, "xp").Eitr));
        // Peer 3's grove cast is answered with a refusal.
        Assert.Equal("The cast was refused.", Ask(3, E("cast", "g0", "grove:", z: 3)).Message);
        // Moving the pending transaction's expiry into the past makes the next frame settle it
        // with an expiry message.
        Assert.Equal("charge", Ask(2, E("cast", "g1", "grove:", x: 2, z: 3)).Op); N.Authority(2002).Transactions["g1"].Expires = Plugin.Now - 1; Host.Frames(1);
        Assert.Equal("The request expired.", Last(2, "settle").Message); Equip(bjorn, DruidItems.Wildbound);
        // The summon is charged 25. Its pay reply names no eitr amount and is still accepted.
        Assert.Equal(25, Ask(2, E("cast", "s1", "summon:Wolf", x: 2, z: 4)).Eitr); Assert.True(Ask(2, E("pay", "s1", paid: true)).Paid);
        // The one familiar that exists records peer 2's player as its owner.
        var wolf = Object.FindObjectsOfType<FamiliarLife>().Single(); Assert.Equal(2002, wolf.GetComponent<ZNetView>().GetZDO().GetLong("vs_familiar_owner"));
        From(3, E("command", c: "dismiss", z: 2)); Host.Frames(1); Assert.True(wolf);
        // A dismiss from a peer that is not the owner leaves the wolf. The owner's dismiss
        // destroys it, and the destroyed object then compares false.
        From(2, E("command", c: "dismiss", x: 2)); Host.Frames(1); Assert.False(wolf);
    }

    [Fact]
    public void Rules_MismatchLevelsRepeatsStaleAndLimits()
    {
        // With a mismatched hash, peer 3 gets only its policy and no authority record is made for
        // 3003.
        Start(); Join(2, V(3, 0), Rec("druid/staff_care")); Join(3, V(0, 3), Rec(), "other"); Assert.Equal("policy", To(3).Single().Op); Assert.Null(N.Authority(3003));
        // The record claims druid level 500 while the hello's levels say 40.
        var bad = Rec(); bad.Get("druid").HighestLevel = 500; Join(4, V(0, -3), bad, null, new() { ["druid"] = 40 });
        From(4, new Envelope { Op = "levels", Levels = new() { ["druid"] = 60, ["swords"] = float.NaN, ["bogus"] = 90 } });
        // Druid 60 from the levels message is taken over the claimed 500. NaN leaves swords at 0,
        // and the unknown tree does nothing visible here.
        Assert.Equal((60, 0), (S(4004).Get("druid").HighestLevel, S(4004).Get("swords").HighestLevel));
        var buy = E("buy", "b1", tree: "druid", perk: NA);
        // Sending the same id b1 twice gives the same answer both times.
        Assert.Equal("Learned Natural Attunement.", Ask(2, buy).Message); Assert.Equal("Learned Natural Attunement.", Ask(2, buy).Message);
        // Stale: the profile changed after the reset was prepared.
        StandInWorld.Spawn("WoodWall", new Vector3(3, 5, 0)); Assert.Equal(20, Ask(2, E("reset", "r1", tree: "druid")).Coins);
        // Buying in swords after r1 was prepared makes r1 stale, so its payment is refused. A
        // payment for an unknown id is refused too.
        Ask(2, E("buy", "b3", tree: "swords", perk: ES)); Assert.False(Ask(2, E("pay", "r1", paid: true, coins: 20)).Paid || Ask(2, E("pay", "none", paid: true)).Paid);
        // The refused reset left Natural Attunement in place. After a combat message, reset r2 is
        // answered with a result rather than a charge.
        Assert.Equal(1, S(2002).Rank("druid", NA)); From(2, E("combat")); Assert.Equal("result", Ask(2, E("reset", "r2", tree: "druid")).Op);
        // No answer: ids over 64 characters, undecodable or oversized messages, peers without a player.
        int sent = R.Outbox.Count; From(2, E("buy", new string('x', 65), tree: "druid", perk: "gentle_renewal")); From(7, buy);
        // None of these produce any outbox entry: an id of 65 characters, peer 7 with no player,
        // text that does not decode, and a string one past 4 × 1024 × 1024 characters.
        R.Deliver(2, Rpc, "not a message"); R.Deliver(2, Rpc, new string('A', 4194305)); Assert.Equal(sent, R.Outbox.Count);
    }

    [Fact]
    public void Support_CompanionBloodBarrierExternalHeal()
    {
        // Bjorn carries four blood magic perks and gentle_renewal, and peer 3 joins with none.
        Start(); var bjorn = Join(2, V(3, 0), Rec("blood_magic/measured_bleeding,sanguine_shelter,mending_thread,shared_burden", "druid/gentle_renewal")); Join(3, V(0, 3), Rec());
        Learn("animal_husbandry", "animal_sense", "chosen_companion", "familiar_voice");
        var wolf = StandInWorld.Spawn("Wolf", V(2, 2)).GetComponent<Character>(); wolf.SetTamed(true); Host.Frames(1);
        // Bonding writes the host's player id into the wolf's vs_keeper.
        Click("Bond nearest tame"); Assert.Equal(1001, wolf.GetComponent<ZNetView>().GetZDO().GetLong("vs_keeper"));
        // Cooldowns are cleared before the recall, which sets the wolf's follow target to the
        // host's player.
        S(1001).Cooldowns.Clear(); Click("Recall companion"); Assert.Equal(Me.gameObject, Traverse.Create(wolf.GetComponent<MonsterAI>()).Field("m_follow").GetValue<GameObject>());
        Equip(bjorn, "StaffShield"); From(2, E("support", c: "blood_spend", e: 10)); From(2, E("support", c: "blood_spend", e: float.NaN));
        Me.SetHealth(50); From(2, E("support", c: "barrier_apply", t: 1001)); Pulse();
        // Only the spend of 10 counts toward the debt; the NaN spend adds nothing. The barrier
        // grants blood_shield .08, and the pulse heals 1.
        Assert.Equal((10, .08f, 51f), (S(2002).BloodDebt, PerkState.Amount("blood_shield"), Me.GetHealth()));
        // A barrier on player 3003 that peer 3 then breaks gives Bjorn a shared_burden buff of
        // .15.
        From(2, E("support", c: "barrier_apply", t: 3003)); From(3, E("support", c: "barrier_break")); Assert.Equal(("shared_burden", .15f), (Last(2, "buff").Choice, Last(2, "buff").Eitr));
        Equip(bjorn, "BMP_HealStaff");
        // With BMP_HealStaff equipped, the external heal grants druid_external .1, and peer 2
        // receives xp of .2.
        From(2, E("support", c: "external_druid_heal", t: 1001)); From(1, E("support", c: "external_druid_xp", e: 4)); Assert.Equal((.1f, .2f), (PerkState.Amount("druid_external"), Last(2, "xp").Eitr));
    }

    [Fact]
    public void Profiles_AtomicReadBackAndShared()
    {
        Start(); Join(2, V(3, 0), Rec("druid/staff_care")); Learn("swords", ES); Ask(2, E("buy", "b1", tree: "druid", perk: NA));
        // Peer 2's profile lies under profiles/4242 as 2002.json. A .bak exists and no .tmp
        // remains after the write.
        var file = Path.Combine(Config, "VikingSkills", "profiles", "4242", "2002.json"); Assert.True(File.Exists(file + ".bak") && !File.Exists(file + ".tmp"));
        // The host saves, reloads the plugin, re-enters with the saved custom data, and peer 2
        // rejoins sending an empty record.
        Me.Save(new ZPackage()); P = Host.Load(Config); Me = Host.Enter(1001, "Astrid", Me.m_customData[Plugin.Id]); Host.Frames(1); Join(2, V(3, 0), new Record());
        // The host's swords rank survives, and the server keeps peer 2's Natural Attunement from
        // its stored profile rather than the empty hello record. The state sent back to peer 2
        // includes the host's build.
        Assert.Equal((1, 1, 1), (P.Data.Rank("swords", ES), S(2002).Rank("druid", NA), To(2, "state").First(m => m.Target == 1001).State.Rank("swords", ES)));
    }
}
