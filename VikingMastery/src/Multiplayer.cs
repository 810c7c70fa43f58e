/*
 * Keeps perk progression in step between clients and a server over one routed RPC that carries
 * encoded Envelope messages. Tick registers the handler on each new RPC instance, sends one hello
 * per connection and then periodic skill levels. Receive decodes each message, routes server ops
 * to Serve on the authority, and accepts every other op only from the server before passing it to
 * Apply. The server holds per-player AuthorityProfiles read from per-world JSON files, and Store
 * writes and broadcasts every change. Buys apply at once, while resets and casts take three steps:
 * the server opens a transaction and sends a charge, the client escrows the cost and answers with
 * pay, and the server's settle commits or releases it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using VikingMastery.Core;
using Tree = VikingMastery.Core.Tree;
namespace VikingMastery;
/// <summary>Server authority over one routed RPC: the server keeps each player's profile and decides; clients say hello, pay into escrow and apply notifications.</summary>
internal sealed class Multiplayer
{
    const string RpcName="VikingMastery.Envelope"; const int Protocol=1;
    /// <summary>
    /// Ops in this set are served only on the authority; any other op is applied only when it comes
    /// from Server.
    /// </summary>
    static readonly HashSet<string> ToServer=new(){"hello","levels","combat","buy","reset","cast","pay","command","support"};
    /// <summary>
    /// session is echoed back in policy, so a policy answering an earlier session is ignored;
    /// nextLevels is the time of the next levels report, and rpc is the instance the handler is
    /// registered on.
    /// </summary>
    readonly Plugin P; readonly string catalogHash; string session=Guid.NewGuid().ToString("N"); bool helloSent; double nextLevels; ZRoutedRpc rpc;
    /// <summary>
    /// Server-side profiles and combat times are keyed by player id; builds holds other players'
    /// records from state messages, and escrow holds client costs by request id until their settle
    /// arrives.
    /// </summary>
    readonly Dictionary<long,AuthorityProfile> profiles=new(); readonly Dictionary<long,double> lastCombat=new(); readonly Dictionary<long,Record> builds=new(); readonly Dictionary<string,ClientEscrow> escrow=new();
    internal bool Ready,Fault; internal NetworkPolicy Policy;
    /// <summary>
    /// The hash is the hex SHA-256 of the trees' JSON, so both sides match only when their trees
    /// serialize to exactly the same text.
    /// </summary>
    internal Multiplayer(Plugin p){P=p;catalogHash=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(p.Trees))));}
    internal bool IsAuthority=>ZNet.instance&&ZNet.instance.IsServer();
    /// <summary>A client on a server, or the hosting server while peers are connected; a single-player world is offline.</summary>
    internal bool Connected=>ZNet.instance&&(!ZNet.instance.IsServer()||ZNet.instance.GetPeers().Count>0);
    long Server=>IsAuthority?ZNet.GetUID():ZNet.instance?.GetServerPeer()?.m_uid??0;
    Tree TreeOf(string id)=>P.Trees.FirstOrDefault(t=>t.Id==id);
    static Player Find(long id)=>Player.GetAllPlayers().FirstOrDefault(p=>p&&p.GetPlayerID()==id);
    NetworkPolicy LocalPolicy()=>new(){Protocol=Protocol,Enabled=P.Enabled.Value,AllowPvpPerks=P.AllowPvp.Value,CoinsPerPoint=P.CoinPrice.Value,CatalogHash=catalogHash};
    void Post(long peer,string data)=>ZRoutedRpc.instance?.InvokeRoutedRPC(peer,RpcName,data);
    void Send(long peer,Envelope m)=>Post(peer,WireCodec.Encode(m));
    string ProfilePath(long id)=>Path.Combine(BepInEx.Paths.ConfigPath,"VikingSkills","profiles",ZNet.instance.GetWorldUID().ToString(),id+".json");
    /// <summary>
    /// Gives 0 when no loaded player's ZDO is owned by the peer, which makes Serve ignore the
    /// message.
    /// </summary>
    internal long PlayerForPeer(long peer)=>Player.GetAllPlayers().FirstOrDefault(p=>p&&p.GetComponent<ZNetView>()?.GetZDO()?.Owner==peer)?.GetPlayerID()??0;
    /// <summary>The local player's record while progression runs, the server's profile of any player, or the build the server sent.</summary>
    internal Record Build(long id)=>id!=0&&Player.m_localPlayer&&id==Player.m_localPlayer.GetPlayerID()&&P.Active?P.Data:IsAuthority?Authority(id)?.State:builds.TryGetValue(id,out var r)?r:null;
    internal AuthorityProfile Authority(long id)
    {
        if(!IsAuthority||id==0)return null; if(profiles.TryGetValue(id,out var a))return a; var file=ProfilePath(id); if(!File.Exists(file))return null;
        // A profile is cached only after it loads and passes Validate; on failure nothing is
        // cached, so the next call reads the file again.
        try{a=Newtonsoft.Json.JsonConvert.DeserializeObject<AuthorityProfile>(File.ReadAllText(file),WireCodec.Json);a.State.Validate(P.Trees);return profiles[id]=a;}
        catch(Exception e){P.Report("VikingMastery profile "+file+" could not be read: "+e.Message);return null;}
    }
    /// <summary>Writes the profile atomically and sends its State to every peer: to its player as Plugin.Data, to the others as a build. Without a profile there is nothing to store.</summary>
    internal void Store(AuthorityProfile a){if(a==null)return;a.Version++;try{WireCodec.Atomic(ProfilePath(a.Player),a);}catch(Exception e){P.Report("VikingMastery profile store failed: "+e.Message);}Send(ZRoutedRpc.Everybody,new Envelope{Op="state",Target=a.Player,State=a.State,Revision=a.Version});}
    internal void NotifyPlayer(long id,Envelope m){var z=Find(id)?.GetComponent<ZNetView>()?.GetZDO();if(z!=null)Send(z.Owner,m);}
    internal void NotifyNearby(Vector3 at,Envelope m){foreach(var p in Player.GetAllPlayers().Where(p=>p&&Vector3.Distance(p.transform.position,at)<=80).ToArray())NotifyPlayer(p.GetPlayerID(),m);}
    /// <summary>
    /// A connected client also reports combat, so the server's thirty-second reset rule sees it.
    /// </summary>
    internal void ObserveCombat(long id){lastCombat[id]=Plugin.Now;if(!IsAuthority&&Connected)Send(Server,new Envelope{Op="combat"});}
    internal void Support(Envelope m)=>Send(Server,m);
    internal void Command(string choice,Vector3 at)=>Send(Server,new Envelope{Op="command",Choice=choice,X=at.x,Y=at.y,Z=at.z});
    internal bool Buy(Tree tree,Perk perk)=>Ask(new Envelope{Op="buy",Tree=tree.Id,Perk=perk.Id});
    internal bool Reset(Tree tree)=>Ask(new Envelope{Op="reset",Tree=tree.Id});
    internal void Cast(string kind,Vector3 at,long target,string choice="")=>Ask(new Envelope{Op="cast",Choice=kind+":"+choice,Target=target,X=at.x,Y=at.y,Z=at.z});
    /// <summary>
    /// Nothing is sent before a server state has made the client Ready; the fresh id keys the
    /// server's stored answers, its transactions and the client's escrow.
    /// </summary>
    bool Ask(Envelope m){if(!Ready){P.Notice="Waiting for synchronized progression.";return false;}m.Id=Guid.NewGuid().ToString("N");Send(Server,m);return true;}
    internal void ResetClient(){Ready=Fault=helloSent=false;Policy=null;escrow.Clear();builds.Clear();session=Guid.NewGuid().ToString("N");}
    Dictionary<string,float> Levels(Player p)=>P.Trees.ToDictionary(t=>t.Id,t=>p.GetSkills().GetSkillLevel(P.Types[t.Id]));
    internal void Tick()
    {
        // The handler is registered once per ZRoutedRpc instance.
        if(ZRoutedRpc.instance!=null&&rpc!=ZRoutedRpc.instance)(rpc=ZRoutedRpc.instance).Register<string>(RpcName,Receive);
        WorldEffects.Tick();BloodbinderNetwork.Tick();
        // An expired transaction is dropped and its escrow released on the client.
        foreach(var a in profiles.Values.ToArray())foreach(var t in a.Transactions.Values.Where(t=>t.Expires<Plugin.Now).ToArray()){a.Transactions.Remove(t.Id);NotifyPlayer(a.Player,new Envelope{Op="settle",Id=t.Id,Message="The request expired."});}
        // Offline the local record rules; the next session starts with a new hello.
        if(!Connected&&helloSent)ResetClient();
        var p=Player.m_localPlayer; if(!Connected||rpc==null||!p||P.Data==null)return;
        // The hello carries the local record and levels, which the server uses to seed a profile
        // it does not have yet.
        if(!helloSent){helloSent=true;Send(Server,new Envelope{Op="hello",Protocol=Protocol,CatalogHash=catalogHash,Session=session,State=P.Data,Levels=Levels(p)});}
        else if(Ready&&Plugin.Now>=nextLevels){nextLevels=Plugin.Now+10;Send(Server,new Envelope{Op="levels",Levels=Levels(p)});}
    }
    void Receive(long sender,string data)
    {
        Envelope m;try{m=WireCodec.Decode<Envelope>(data);}catch(Exception e){P.Report("VikingMastery dropped a message from "+sender+": "+e.Message);return;}
        if(m==null)return; if(ToServer.Contains(m.Op)){if(IsAuthority)Serve(sender,m);} else if(sender==Server)Apply(m);
    }
    void Credit(AuthorityProfile a,Dictionary<string,float> levels){foreach(var l in levels??new())if(P.Types.ContainsKey(l.Key))a.State.Credit(l.Key,l.Value);}
    string ResetRefusal(AuthorityProfile a,Tree t,out int price)
    {
        var p=Find(a.Player);price=t==null?0:a.State.ResetPrice(t,LocalPolicy().CoinsPerPoint);
        // An empty string means allowed; otherwise the first failing rule, in order, gives the
        // refusal: unknown tree, then player state and combat time, then no spent points. A player
        // never seen in combat counts as last fighting at time 0.
        return t==null?"Unknown tree.":!p||p.IsDead()||!p.InShelter()||!p.IsOnGround()||p.InAttack()||p.IsTargeted()||Plugin.Now-lastCombat.GetValueOrDefault(a.Player)<30?"Reset requires shelter, solid ground and thirty seconds out of combat.":price==0?"No spent points to reset.":"";
    }
    void Serve(long sender,Envelope m)
    {
        // Before its first hello a player may have no profile, so a can be null here.
        long id=PlayerForPeer(sender); if(id==0)return; var a=Authority(id);
        if(m.Op=="hello")
        {
            // A mismatched client gets the policy only, which sets its Fault.
            Send(sender,new Envelope{Op="policy",Policy=LocalPolicy(),Session=m.Session}); if(m.Protocol!=Protocol||m.CatalogHash!=catalogHash)return;
            // The host's own record ruled while it was alone, so its hello brings what it gained offline.
            bool valid=m.State!=null;try{m.State?.Validate(P.Trees);}catch{valid=false;}
            // A new profile takes the client's record only if it validates; an existing one is
            // replaced only by the host's own hello, so a client cannot overwrite what the server
            // keeps.
            if(a==null)profiles[id]=a=new AuthorityProfile{Player=id,State=valid?m.State:new Record()};else if(valid&&sender==ZNet.GetUID())a.State=m.State;
            foreach(var o in profiles.Values.Where(o=>o!=a&&Find(o.Player)).ToArray())Send(sender,new Envelope{Op="state",Target=o.Player,State=o.State,Revision=o.Version});
            // Store broadcasts the profile, and that state message is what makes the client Ready.
            Credit(a,m.Levels);Store(a);return;
        }
        if(a==null)return;
        if(m.Op=="combat"){lastCombat[id]=Plugin.Now;return;}
        // Only a report that changed the record's revision is written and broadcast.
        if(m.Op=="levels"){int revision=a.State.Revision;Credit(a,m.Levels);if(revision!=a.State.Revision)Store(a);return;}
        if(m.Op=="command"){WorldEffects.Command(a,m);return;}
        if(m.Op=="support"){var c=m.Choice??"";if(c.StartsWith("companion_"))CompanionNetwork.Handle(a,m);else if(c.StartsWith("external_druid"))ExternalDruidSupport.Handle(a,m);else if(c=="druid_heal_xp")WorldEffects.HealingReceipt(a,m);else BloodbinderNetwork.Handle(a,m);return;}
        // Requests carry an id; a repeated id gets the answer it got the first time.
        if(!WireLimits.Identifier(m.Id))return; string key=m.Op+":"+m.Id; if(a.Results.TryGetValue(key,out var answered)){Post(sender,answered);return;}
        var tree=TreeOf(m.Tree); Envelope r;
        if(m.Op=="buy")
        {
            var perk=tree?.Perks.FirstOrDefault(k=>k.Id==m.Perk); string why=perk==null?"Unknown perk.":a.State.CanBuy(tree,perk,Plugin.Supported(perk));
            // A buy is applied and stored at once, with no charge or pay step.
            if(why.Length==0){a.State.Buy(tree,perk,true);Store(a);why="Learned "+perk.Name+".";} r=new Envelope{Op="result",Id=m.Id,Message=why};
        }
        else if(m.Op=="reset"){string why=ResetRefusal(a,tree,out int price);if(why.Length==0)a.Transactions[m.Id]=new PendingTransaction{Id=m.Id,Kind="reset",Tree=tree.Id,Coins=price,Revision=a.Version,Expires=Plugin.Now+30};r=why.Length==0?new Envelope{Op="charge",Id=m.Id,Coins=price}:new Envelope{Op="result",Id=m.Id,Message=why};}
        else if(m.Op=="cast"){var p=Find(id);var tx=p?WorldEffects.Prepare(a,m,p.transform.position):null;if(tx!=null)a.Transactions[m.Id]=tx;r=tx!=null?new Envelope{Op="charge",Id=m.Id,Eitr=tx.Eitr}:new Envelope{Op="result",Id=m.Id,Message="The cast was refused."};}
        else
        {
            // Commit: the paid transaction must still be open, unexpired and prepared on the current profile version.
            a.Transactions.Remove(m.Id,out var tx); bool ok=tx!=null&&m.Paid&&tx.Expires>=Plugin.Now&&tx.Revision==a.Version;
            // Only pay reaches this branch. A reset is checked again at commit, and its recomputed
            // price must equal the charged coins: a charge of 40 fails if the price has since
            // become 50.
            if(ok&&tx.Kind=="reset"){tree=TreeOf(tx.Tree);ok=ResetRefusal(a,tree,out int price).Length==0&&price==tx.Coins;if(ok){a.State.Reset(tree);WorldEffects.Dismiss(id);}}
            else if(ok){try{ok=WorldEffects.Commit(a,tx);}catch(Exception e){ok=false;P.Report("VikingMastery cast failed: "+e.Message);}}
            // Choice carries the kind, so the client can tell a reset from a cast; a refusal
            // settles with Paid false, which releases the escrow.
            if(ok)Store(a); r=new Envelope{Op="settle",Id=m.Id,Paid=ok,Choice=tx?.Kind??"",Message=!ok?"The request was refused.":tx.Kind=="reset"?"Tree reset. Earned points and cooldowns retained.":""};
        }
        if(a.Results.Count>=64)a.Results.Remove(a.Results.Keys.First());
        // The encoded answer is stored, so a repeated request gets exactly the same text.
        Post(sender,a.Results[key]=WireCodec.Encode(r));
    }
    void Apply(Envelope m)
    {
        var p=Player.m_localPlayer;
        switch(m.Op)
        {
            // A missing policy, or one with a different protocol or catalog hash, sets Fault.
            case "policy": if(m.Session!=session)return; Policy=m.Policy; Fault=Policy==null||Policy.Protocol!=Protocol||Policy.CatalogHash!=catalogHash; if(Fault){P.Notice="This server runs another VikingMastery catalog or protocol; progression is off.";P.Report(P.Notice);} break;
            // Every state is kept as a build; it becomes the local Data and sets Ready only when
            // it is this player's own and the policy was accepted.
            case "state": if(m.State==null)return; builds[m.Target]=m.State; if(p&&m.Target==p.GetPlayerID()&&Policy!=null&&!Fault){P.Data=m.State;Ready=true;} break;
            case "result": P.Notice=m.Message; break;
            // For example, with an open cast already holding 10 eitr, a charge of 15 eitr needs 25
            // eitr; coins are summed the same way against the inventory count.
            case "charge":
            {
                // The cost is held in escrow against what earlier open requests already hold.
                bool ok=p&&p.HaveEitr(escrow.Values.Sum(e=>e.Eitr)+m.Eitr)&&p.GetInventory().CountItems("$item_coins")>=escrow.Values.Sum(e=>e.Coins)+m.Coins;
                if(ok)escrow[m.Id]=new ClientEscrow{Id=m.Id,World=ZNet.instance.GetWorldUID(),Coins=m.Coins,Eitr=m.Eitr,Paid=true}; else P.Notice=m.Coins>0?"You need "+m.Coins+" coins.":"Not enough eitr.";
                // Pay is always answered, with Paid false and zero costs when the player cannot
                // cover them, so the server refuses the transaction.
                Send(Server,new Envelope{Op="pay",Id=m.Id,Paid=ok,Coins=ok?m.Coins:0,Eitr=ok?m.Eitr:0}); break;
            }
            case "settle":
            {
                // A commit takes what the escrow holds; a refusal releases it.
                if(!escrow.Remove(m.Id,out var e))return; if(m.Message.Length>0)P.Notice=m.Message; if(!m.Paid||!p)break;
                // Eitr and coins are taken only on a paid settle; a refusal stops before this
                // point.
                if(e.Eitr>0)p.UseEitr(e.Eitr); if(e.Coins>0)p.GetInventory().RemoveItem("$item_coins",e.Coins);
                if(m.Choice=="reset"){P.ClearTransientEffects();P.SaveCharacter();} else DruidRuntime.PlayCast(p); break;
            }
            case "xp": P.Award(m.Tree,m.Eitr); break;
            case "buff": PerkState.Grant(m.Choice,m.Duration,m.Eitr); if(m.Choice=="blood_shield")BloodbinderNetwork.BoostCurrent(m.Eitr); break;
            // Only health actually gained is reported: 25 healing at 90 of 100 health reports 10,
            // and no gain sends nothing.
            case "heal": if(!p)return; float before=p.GetHealth(); p.Heal(m.Eitr,true); float gain=p.GetHealth()-before; if(gain>0)Support(new Envelope{Op="support",Choice="druid_heal_xp",Target=m.Target,Eitr=gain}); break;
            case "kill": AdvancedCombat.Killed(m.Tree,m.Safe); break;
            case "grove": NetworkVisuals.Grove(m); break;
            default: return;
        }
        P.Ui?.Refresh();
    }
}
