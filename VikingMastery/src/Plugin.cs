/*
 * Loads a catalog of thirty skill trees from an embedded JSON resource, registers each one as a
 * vanilla or custom Valheim skill, and keeps per-character progression as JSON in the local
 * player's custom data. Each frame, Update watches for a change of local player and then loads or
 * saves the record. It also ticks the network and interface and, only while Active holds, credits
 * points, autosaves and drives the perk runtimes. PerkState keeps static timed buffs and hit
 * chains keyed by string and timed by Plugin.Now. It clears them whenever the plugin is inactive
 * or the player is dead. Rank, Effect and Has return zero while inactive, so gameplay hooks see no
 * perks then.
 */
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using VikingMastery.Core;
using Tree = VikingMastery.Core.Tree;
namespace VikingMastery;
/// <summary>
/// Effect keys and perk ids that have runtime handling, used by Supported.
/// </summary>
internal static class EffectSupport { internal static readonly System.Collections.Generic.HashSet<string> Keys = new() { "alchemy_craft", "animal_inspect", "attack_cost", "block_cost", "block_push", "chop_cost", "chop_durability", "cooking_cost", "craft_time", "cultivator_cost", "dodge_cost", "dodge_speed", "druid_heal", "druid_low_heal", "durability", "eitr_cost", "equipment_speed", "fall", "familiar_abomination", "familiar_bond", "familiar_mastery", "familiar_wolf", "farm_durability", "feed_weight", "fishing_cost", "food_craft_time", "forage_reach", "forage_weight", "grove_radius", "hammer_durability", "health_cost", "inspect_reach", "jump_cost", "land_reveal", "mead_weight", "reload_cost", "ride_cost", "ride_regen", "rudder", "run_cost", "sailing_reveal", "sneak_cost", "stagger", "stealth", "swim_cost", "swim_speed" }; internal static readonly System.Collections.Generic.HashSet<string> Perks = new() { "ambush_bolt", "ancient_roots", "answered_blow", "answered_charge", "back_in_stride", "banked_embers", "battle_mechanism", "bell_ringer", "biting_cold", "blood_ledger", "blood_rhythm", "body_work", "bonded_beast", "botanists_notes", "bound_bones", "bountiful_trail", "braced_shield", "braced_shot", "break_away", "break_contact", "break_the_fall", "breeders_eye", "brittle", "broad_fracture", "broad_impact", "brushwork", "busy_kitchen", "call_of_the_pack", "careful_cellaring", "careful_dismount", "careful_record", "catch_the_breeze", "catch_your_breath", "channel_crosser", "chosen_companion", "circle_of_steel", "clean_arc", "clean_getaway", "clean_opening", "clean_release", "clean_turn", "clean_withdrawal", "clean_workspace", "clear_space", "close_escape", "close_rhythm", "cold_economy", "cold_recovery", "coming_about", "controlled_sacrifice", "counterpunch", "counterstep", "cracked_defense", "crimson_covenant", "crimson_equilibrium", "crouched_travel", "crowd_rhythm", "death_by_cuts", "deathless_retinue", "deep_fracture", "deep_roots", "deep_spring", "efficient_construction", "elder_of_renewal", "executioners_bolt", "eye_of_the_storm", "fade_back", "familiar_leaves", "familiar_voice", "far_horizon", "far_lookout", "farwalker", "felling_rhythm", "field_maintenance", "fieldworker", "final_pull", "find_the_bank", "finish_the_cut", "finishing_form", "finishing_weight", "first_arrow", "first_footsteps", "fish_basket", "flashover", "flowing_steel", "follow_through", "following_wind", "forest_sentinel", "fresh_cast", "full_basket", "gatekeeper", "gathering_charge", "gentle_finish", "gentle_renewal", "ghost_trail", "grave_armaments", "grave_communion", "grounded_circuit", "guard_to_edge", "guarded_hands", "guarded_thrust", "harbor_hand", "harvest_home", "harvest_pace", "headsman", "healthy_beginnings", "heart_of_the_grove", "heat_sense", "heavy_bolt", "heavy_contact", "herbal_memory", "hillbound", "hold_still", "hullkeeper", "hunger_signs", "hunting_cast", "iron_discipline", "keep_calm", "keep_distance", "keep_it_ready", "keep_swinging", "kindling", "kindred_bond", "kings_answer", "landfall", "landmark_memory", "last_rampart", "last_stroke", "lasting_meal", "lasting_preparation", "light_on_the_shield", "listening_earth", "living_furnace", "log_splitter", "long_haul", "long_preparation", "long_ride", "long_rows", "long_shift", "long_workday", "longship_commander", "low_profile", "master_feller", "master_of_the_hearth", "measured_answer", "measured_dose", "measured_gallop", "measured_opening", "measured_reach", "measured_remedy", "measured_signal", "measured_thrust", "mending_thread", "miners_pack", "mountain_stride", "moving_string", "natural_attunement", "old_hand", "one_two", "open_country", "open_trail", "opening_found", "ore_harness", "packed_provisions", "patient_release", "patient_return", "patient_shore", "patient_watch", "perfect_answer", "perfect_sequence", "planted_feet", "planting_rhythm", "point_work", "press_the_wound", "produce_basket", "punishing_edge", "quick_punishment", "quick_start", "quiet_approach", "quiet_recovery", "raised_by_hand", "read_the_prey", "read_the_ruins", "ready_weapon", "recover_and_cast", "recover_breath", "recover_formation", "red_harvest", "relentless", "repair_routine", "restorative_practice", "return_fire", "rimeguard", "ritual_reserve", "road_legs", "roadside_supper", "roll_through", "rooted_sanctuary", "running_hunt", "sanguine_shelter", "seasoned_hands", "second_stretch", "second_wind", "seed_satchel", "seeker_of_secrets", "serving_practice", "set_point", "settled_account", "settled_aim", "settled_herd", "settled_landing", "shared_burden", "sheltering_growth", "sheltering_leaves", "shockmaster", "silent_hunter", "slip_and_strike", "slow_burn", "soft_step", "spearwall", "stable_stock", "stay_close", "steadfast_bond", "steady_crossing", "steady_oars", "steady_recovery", "steady_retrieve", "steady_seat", "stormstep", "strong_finish", "strong_line", "sure_harvest", "surveyors_rest", "survivors_pace", "sweeping_harvest", "sweeping_steel", "tackle_bag", "thriving_homestead", "thunderclap", "timber_harness", "timberfall", "trail_rhythm", "travel_draughts", "travel_light", "travel_rhythm", "true_notch", "true_strike", "true_throw", "trusted_companion", "turning_point", "unbroken_assault", "unbroken_service", "unburdened_stroke", "unseen_edge", "untouched", "vaulting_legs", "venomcraft", "verdant_reserve", "warden_of_the_wild", "watch_the_fall", "weather_the_blows", "weathered_captain", "well_fed", "well_maintained", "whirlwind_discipline", "wide_clearance", "wide_hew", "winters_refuge", "woodland_eye", "working_seam", "workshop_rhythm", "woven_recovery" }; } internal static class PerkState { private sealed class Buff { internal double Until; internal float Amount; } private static readonly System.Collections.Generic.Dictionary<string, Buff> buffs=new(); private static readonly System.Collections.Generic.Dictionary<string,(int Count,double Until,long Target)> chains=new(); internal static double LastHit,RunStarted,SwimStarted,LastRunEnded; internal static string LastElement=""; internal static double LastElementTime; internal static int LastElementTarget; internal static bool WasRunning,WasSwimming; internal static bool On(string key)=>buffs.TryGetValue(key,out var b)&&Plugin.Now<b.Until; internal static float Amount(string key)=>On(key)?buffs[key].Amount:0; internal static void Grant(string key,double seconds,float amount=1) => buffs[key]=new Buff{Until=Plugin.Now+seconds, Amount=amount}; internal static bool Consume(string key) { if(!On(key))return false; buffs.Remove(key); return true;} internal static int Chain(string key,int maximum,double timeout,long target=0) { var next=1; if(chains.TryGetValue(key,out var value)&&Plugin.Now<value.Until&&(target==0||target==value.Target))next=System.Math.Min(maximum,value.Count+1); chains[key]=(next,Plugin.Now+timeout,target); return next; } internal static int Count(string key)=>chains.TryGetValue(key,out var value)&&Plugin.Now<value.Until?value.Count:0; internal static void Clear(string key)=>chains.Remove(key); internal static void Reset() { buffs.Clear(); chains.Clear(); LastHit=RunStarted=SwimStarted=LastRunEnded=0; WasRunning=WasSwimming=false; } internal static void Sample(Player p) { var plugin=Plugin.Instance; if(!plugin||!plugin.Active||p.IsDead()){Reset();return;} bool running=p.IsRunning(), swimming=p.IsSwimming(); if(running&&!WasRunning) { RunStarted=Plugin.Now; if(plugin.Has("run","quick_start")&&plugin.Data.Trigger("quick_start",Plugin.Now,8))Grant("run_speed",2,0.05f); if(plugin.Has("run","second_stretch")&&p.GetStaminaPercentage()<0.25f&&plugin.Data.Trigger("second_stretch",Plugin.Now,20))Grant("second_stretch",3,0.15f); } if(!running&&WasRunning) { if(plugin.Has("run","catch_the_breeze")&&Plugin.Now-RunStarted>=10)Grant("travel_recovery",4,0.1f); LastRunEnded=Plugin.Now; } if(swimming&&!WasSwimming)SwimStarted=Plugin.Now; if(!swimming&&WasSwimming) { if(plugin.Has("swim","strong_finish")&&Plugin.Now-SwimStarted>=10)Grant("travel_speed",4,0.08f); if(plugin.Has("swim","cold_recovery"))Grant("travel_recovery",6,0.1f); } WasRunning=running; WasSwimming=swimming; }
}
/// <summary>
/// BepInEx entry point. The compatibility attribute requires every peer to run the mod at a
/// matching patch version, and the magic plugin dependency is soft, so the mod still loads without
/// it.
/// </summary>
[BepInEx.BepInPlugin(Id,"VikingMastery","0.1.1")][BepInEx.BepInDependency("com.jotunn.jotunn","2.30.2")][BepInEx.BepInDependency("blacks7ar.MagicPlugin",BepInEx.BepInDependency.DependencyFlags.SoftDependency)][Jotunn.Utils.NetworkCompatibilityAttribute(Jotunn.Utils.CompatibilityLevel.EveryoneMustHaveMod,Jotunn.Utils.VersionStrictness.Patch)]public sealed class Plugin : BepInEx.BaseUnityPlugin {
    /// <summary>
    /// Id serves as the Harmony id, the custom-data key for the record and the prefix of custom
    /// skill identifiers. Instance is set in Awake and cleared in OnDestroy, and static code such
    /// as the Saving patch checks it before use.
    /// </summary>
    public const string Id="com.renrodex.vikingskills"; internal static Plugin Instance;
    /// <summary>
    /// Types maps tree id to skill type and TreeIds maps back. Both are filled in the same loop in
    /// Awake, so every registered tree appears in both.
    /// </summary>
    internal System.Collections.Generic.List<Tree> Trees; internal Record Data; internal readonly System.Collections.Generic.Dictionary<string,Skills.SkillType> Types=new();
    internal readonly System.Collections.Generic.Dictionary<Skills.SkillType,string> TreeIds=new();
    internal BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> OpenKey;
    internal BepInEx.Configuration.ConfigEntry<int> CoinPrice;
    internal BepInEx.Configuration.ConfigEntry<bool> Enabled,AllowPvp;
    internal Multiplayer Network;
    internal NativeUi Ui;
    /// <summary>
    /// loaded is the player that Data belongs to, and Update compares it with Player.m_localPlayer
    /// to notice a switch. Once SaveFault is set, Save does nothing, so a record that failed to
    /// read or validate is not overwritten. Notice holds the latest message for the player.
    /// </summary>
    Harmony harmony; Player loaded; double nextSave,nextSample; internal bool SaveFault; internal string Notice="";
    internal double LastCombat,LastDamage;
    /// <summary>
    /// Seconds since the Unix epoch in UTC. Buff expiries, chains, cooldowns and the sample and
    /// save schedules all compare against this wall clock rather than Unity game time.
    /// </summary>
    internal static double Now=>(System.DateTime.UtcNow-new System.DateTime(1970,1,1,0,0,0,System.DateTimeKind.Utc)).TotalSeconds;
    /// <summary>
    /// Every term must hold: enabled, no save fault, a record for the current local player, and,
    /// when connected, a session that is ready, fault-free and enabled by policy. With no network
    /// or no connection, only the local terms apply.
    /// </summary>
    internal bool Active=>Enabled.Value&&!SaveFault&&loaded&&loaded==Player.m_localPlayer&&Data is not null&&(Network==null||!Network.Connected||(Network.Ready&&!Network.Fault&&Network.Policy.Enabled));
    void Awake() {
        Instance=this;
        // A missing catalog resource aborts startup with an exception instead of running with no
        // trees.
        using(var resource=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("VikingMastery.config.trees.json")??throw new System.InvalidOperationException("Missing skill catalog"))
        using(var reader=new System.IO.StreamReader(resource))Trees=Newtonsoft.Json.JsonConvert.DeserializeObject<System.Collections.Generic.List<Tree>>(reader.ReadToEnd());
        // Each tree is validated before the count check, so a malformed tree fails here first.
        foreach(var tree in Trees)tree.Validate();
        // Exactly thirty trees with thirty distinct ids are required. A repeated id would let a
        // later tree overwrite an earlier one in Types.
        if(Trees.Count!=30||Trees.Select(t=>t.Id).Distinct().Count()!=30)throw new System.InvalidOperationException("Invalid catalog");
        Enabled=Config.Bind("General","Enabled",true,"Enable VikingMastery. Servers synchronize enabled state and enforce matching catalog versions.");
        AllowPvp=Config.Bind("Server","AllowPvpPerks",false,"Allow triggered combat perks against consenting PvP players.");
        OpenKey=Config.Bind("Interface","OpenSkills",new BepInEx.Configuration.KeyboardShortcut(KeyCode.F9),"Open the VikingMastery talent map. Also available from Inventory > Skills > VikingMastery.");
        // The stored revision makes the shortcut migration below run once per config file.
        var shortcutRevision=Config.Bind("Interface","ShortcutRevision",0,"Internal shortcut migration revision.");
        // On the first run only, a bare F7 or F8 binding moves to F9, and any other choice is
        // kept. The revision is then set to 1 and saved, so a later rebinding to F7 or F8 stays.
        if(shortcutRevision.Value<1){if(!OpenKey.Value.Modifiers.Any()&&(OpenKey.Value.MainKey==KeyCode.F7||OpenKey.Value.MainKey==KeyCode.F8))OpenKey.Value=new BepInEx.Configuration.KeyboardShortcut(KeyCode.F9);shortcutRevision.Value=1;Config.Save();}
        // Allowed range is 0 to 10000 coins per spent point. Reset turns it into a price through
        // Data.ResetPrice.
        CoinPrice=Config.Bind("Progression","CoinsPerSpentPoint",10,new BepInEx.Configuration.ConfigDescription("Paid tree reset, sheltered and out of combat.",new BepInEx.Configuration.AcceptableValueRange<int>(0,10000)));
        // A tree with a Vanilla name reuses that SkillType, and Enum.Parse throws on an unknown
        // name. Any other tree registers a Jotunn skill whose identifier is Id, a dot and the tree
        // id, and which gains one level step at a time.
        foreach(var tree in Trees){Skills.SkillType type;if(tree.Vanilla.Length>0)type=(Skills.SkillType)System.Enum.Parse(typeof(Skills.SkillType),tree.Vanilla);else type=Jotunn.Managers.SkillManager.Instance.AddSkill(new Jotunn.Configs.SkillConfig{Identifier=Id+"."+tree.Id,Name=tree.Name,Description=tree.Description,IncreaseStep=1});Types[tree.Id]=type;TreeIds[type]=tree.Id;}
        // Networking, druid items and Harmony patches are set up last, after the catalog, config
        // and skill maps exist.
        Network=new Multiplayer(this);DruidItems.Register();harmony=new Harmony(Id);harmony.PatchAll();Logger.LogInfo($"VikingMastery 0.1.1: {Trees.Count} trees, {Trees.Sum(t=>t.Perks.Count)} catalog perks. Development gating is active.");
    }
    void Update() {
        var p=Player.m_localPlayer;
        // On any player switch, including to null at logout, the old record is saved unless
        // faulted. Data, the fault flag, transient perk state and network client state are then
        // reset before the new player is loaded. The network ticks every frame whether or not
        // Active holds.
        if(p!=loaded){if(loaded&&!SaveFault)Save();loaded=p;Data=null;SaveFault=false;ClearTransientEffects();Network?.ResetClient();if(p!=null)Load(p);}        Network?.Tick();
        // Skipped on headless servers. If the interface throws, it is disposed and nulled, and the
        // ??= rebuilds it on the next frame.
        if(!Jotunn.Managers.GUIManager.IsHeadless()){try{Ui ??= new NativeUi(this);Ui.Tick();}catch(System.Exception e){Logger.LogError("Skill interface: "+e);Ui?.Dispose();Ui=null;}}
        // Everything below needs Active, which also guarantees p is the loaded, non-null local
        // player.
        if(!Active)return;
        // Once per second, skill levels are credited into points and the profession and husbandry
        // hooks sample the player.
        if(Now>=nextSample){nextSample=Now+1;Credit();ProfessionHooks.Sample(p);HusbandryRuntime.Tick();}
        // nextSave starts at zero, so the first active frame saves, and saves follow every ten
        // seconds after that.
        if(Now>=nextSave){nextSave=Now+10;Save();}
        // The passive effect is re-added whenever missing and found by the stable hash of its
        // name, so effects.name must match the hashed string. Name and tooltip are blank.
        if(!p.GetSEMan().HaveStatusEffect("VikingSkills_Passives".GetStableHashCode())){var effects=ScriptableObject.CreateInstance<SkillEffects>();effects.name="VikingSkills_Passives";effects.m_name="";effects.m_tooltip="";p.GetSEMan().AddStatusEffect(effects,false);}
        // PerkState.Sample runs before the other runtimes, so buffs granted on run or swim
        // transitions already exist when they tick in the same frame.
        PerkState.Sample(p);DruidRuntime.Tick(p);BloodbinderRuntime.Tick(p);TimedDamage.Tick();TravelPerks.Tick(p);AlchemyPerks.Tick();ProfessionUtilities.Tick();SailingPerks.Travel(p);ExplorationRuntime.Tick();
    }
    /// <summary>
    /// Harmony prefix: runs before the game's own Player.Save, so the local player's record is in
    /// m_customData when the player is written.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Player),"Save")] static class Saving { static void Prefix(Player __instance) { if(Instance&&__instance==Player.m_localPlayer)Instance.Save(); } }
    /// <summary>
    /// A stored value over 8*1024*1024 characters is rejected before parsing. A record that parses
    /// and validates is copied to a last-good backup under the config folder, named by player id,
    /// and a missing entry starts a new record. Any failure sets SaveFault and clears Data, which
    /// makes Active false and leaves the stored string untouched.
    /// </summary>
    internal void Load(Player p) { try{if(p.m_customData.TryGetValue(Id,out var value)){if(value.Length>8*1024*1024)throw new System.InvalidOperationException("Record too large");Data=Newtonsoft.Json.JsonConvert.DeserializeObject<Record>(value)??throw new System.InvalidOperationException("Empty record");Data.Validate(Trees);var dir=System.IO.Path.Combine(BepInEx.Paths.ConfigPath,"VikingSkills","backups");System.IO.Directory.CreateDirectory(dir);System.IO.File.WriteAllText(System.IO.Path.Combine(dir,p.GetPlayerID()+"-last-good.json"),value);}else Data=new();Credit();}catch(System.Exception e){SaveFault=true;Data=null;Notice="VikingMastery save could not be read. Original preserved; progression disabled.";Logger.LogError(Notice+" "+e);}}
    /// <summary>
    /// Feeds each tree's current skill level to Data.Credit and returns early without a record or
    /// player.
    /// </summary>
    internal void Credit(){if(Data is null||!loaded)return;foreach(var tree in Trees)Data.Credit(tree.Id,loaded.GetSkills().GetSkillLevel(Types[tree.Id]));}
    internal void Save() {
        // Skipped without a player or record, or after any fault.
        if(!loaded||Data is null||SaveFault)return;
        // Validation runs before serializing, so an invalid record never replaces the stored one.
        // A failure sets SaveFault and stops all later saves for this player.
        try{Data.Validate(Trees);loaded.m_customData[Id]=Newtonsoft.Json.JsonConvert.SerializeObject(Data);}
        catch(System.Exception e){SaveFault=true;Notice="VikingMastery save validation failed; previous record preserved.";Logger.LogError(Notice+e);}
    }
    /// <summary>
    /// Returns an empty string for skills that belong to no tree.
    /// </summary>
    internal string TreeFor(Skills.SkillType skill)=>TreeIds.TryGetValue(skill,out var id)?id:"";
    /// <summary>
    /// Returns rank 0 while inactive, so perk checks fail closed.
    /// </summary>
    internal int Rank(string tree,string perk)=>Active?Data.Rank(tree,perk):0;
    /// <summary>
    /// Sums Value times current rank over the tree's perks with a matching Effect. For example,
    /// values 0.05 at rank 2 and 0.1 at rank 1 give 0.2. First throws on an unknown tree id while
    /// active.
    /// </summary>
    internal double Effect(string tree,string effect)=>Active?Trees.First(t=>t.Id==tree).Perks.Where(p=>p.Effect==effect).Sum(p=>p.Value*Data.Rank(tree,p.Id)):0;
    internal bool Has(string tree,string perk)=>Rank(tree,perk)>0;
    /// <summary>
    /// Experience goes through RaiseSkill only when active, positive and for a known tree, and the
    /// next Credit picks up any level gained.
    /// </summary>
    internal void Award(string tree,float xp){if(Active&&xp>0&&Types.TryGetValue(tree,out var type))loaded.RaiseSkill(type,xp);}
    /// <summary>
    /// When connected, Network.Buy decides and its result is returned. Offline, CanBuy returns an
    /// empty reason when allowed and receives whether the perk has runtime support. A successful
    /// buy saves at once.
    /// </summary>
    internal bool Purchase(Tree tree,Perk perk){if(!Active){Notice="Waiting for synchronized progression.";return false;}if(Network!=null&&Network.Connected)return Network.Buy(tree,perk);string reason=Data.CanBuy(tree,perk,Supported(perk));if(reason.Length>0){Notice=reason;return false;}Data.Buy(tree,perk,true);Save();Notice="Learned "+perk.Name+".";return true;}
    /// <summary>
    /// When connected, Network.Reset handles the request before any local check. Offline, the reset
    /// needs Active, a living player who is sheltered, grounded, not attacking, not targeted, and
    /// thirty seconds past LastCombat. A price of zero means nothing was spent. Coins are removed
    /// before the tree is reset, and transient state is cleared so perks just removed stop acting.
    /// </summary>
    internal bool Reset(Tree tree){var p=Player.m_localPlayer;if(Network!=null&&Network.Connected)return Network.Reset(tree);if(!Active||!p||p.IsDead()||!p.InShelter()||!p.IsOnGround()||p.InAttack()||p.IsTargeted()||Now-LastCombat<30){Notice="Reset requires shelter, solid ground and thirty seconds out of combat.";return false;}int price=Data.ResetPrice(tree,CoinPrice.Value);if(price==0){Notice="No spent points to reset.";return false;}if(p.GetInventory().CountItems("$item_coins")<price){Notice="You need "+price+" coins.";return false;}p.GetInventory().RemoveItem("$item_coins",price);Data.Reset(tree);PerkState.Reset();DruidRuntime.Dismiss();BloodbinderRuntime.Clear();Save();Notice="Tree reset. Earned points and cooldowns retained.";return true;}
    /// <summary>
    /// familiar_bear counts as supported only while DruidRuntime.FindBear finds something. Any
    /// other perk counts if its effect key or its id is listed in EffectSupport.
    /// </summary>
    internal static bool Supported(Perk p)=>p.Effect=="familiar_bear"?DruidRuntime.FindBear()!=null:EffectSupport.Keys.Contains(p.Effect)||EffectSupport.Perks.Contains(p.Id);
    /// <summary>
    /// Drops runtime state from every perk system, and is used on player switch.
    /// </summary>
    internal void ClearTransientEffects(){PerkState.Reset();DruidRuntime.Dismiss();BloodbinderRuntime.Clear();AlchemyPerks.Clear();}
    internal void Report(string message)=>Logger.LogWarning(message);
    /// <summary>
    /// Writes the record into custom data and then asks the game to save the profile, so the record
    /// reaches disk.
    /// </summary>
    internal void SaveCharacter(){Save();if(Game.instance)Game.instance.SavePlayerProfile(false,false);}
    /// <summary>
    /// Saves, then dismisses the familiar, disposes the interface and removes the patches before
    /// clearing Instance.
    /// </summary>
    void OnDestroy(){Save();DruidRuntime.Dismiss();Ui?.Dispose();harmony?.UnpatchSelf();Instance=null;}
}
