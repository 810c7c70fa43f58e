// The plug-in's start and the character record, run from the host as BepInEx and the game run it.
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using VikingMastery.Core;
using Xunit;
using Record = VikingMastery.Core.Record;
namespace VikingMastery.Tests
{
    public class StartTests : GameTest
    {
        /// <summary>
        /// The config file is named by the plugin id inside the test config folder.
        /// </summary>
        string CfgPath => Path.Combine(Config, Plugin.Id + ".cfg");
        /// <summary>
        /// The record as stored in the player's custom data under the plugin id.
        /// </summary>
        string Stored => Me.m_customData[Plugin.Id];

        [Fact]
        public void Start_LoadsCatalogBindsConfigRegistersSkillsItemsAndPatches()
        {
            // Console output is captured during start and always restored, even if Start throws.
            var log = new StringWriter(); var console = System.Console.Out; System.Console.SetOut(log);
            try { Start(); } finally { System.Console.SetOut(console); }
            Assert.Contains($"VikingMastery 0.1.1: 30 trees, {P.Trees.Sum(t => t.Perks.Count)} catalog perks. Development gating is active.", log.ToString());
            var cfg = File.ReadAllText(CfgPath);
            // A fresh start writes these defaults to the config file.
            foreach (var line in new[] { "Enabled = true", "AllowPvpPerks = false", "OpenSkills = F9", "ShortcutRevision = 1", "CoinsPerSpentPoint = 10" }) Assert.Contains(line, cfg);
            // Every tree has a tier 0 perk, and every catalog perk is supported.
            Assert.All(P.Trees, t => Assert.True(t.Perks.Any(p => p.Tier == 0) && t.Perks.All(Plugin.Supported), t.Id));
            // Trees whose skill type is not a defined value of the game's enum are the ones the
            // plugin adds itself.
            var custom = P.Trees.Where(t => !Enum.IsDefined(typeof(Skills.SkillType), P.Types[t.Id])).Select(t => t.Id).OrderBy(x => x);
            Assert.Equal(new[] { "alchemy", "animal_husbandry", "druid", "exploration", "foraging", "sailing" }, custom);
            var renewal = ObjectDB.instance.GetItemPrefab(DruidItems.Renewal).GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal(P.Types["druid"], renewal.m_skillType);
            Assert.True(ObjectDB.instance.GetItemPrefab(DruidItems.Wildbound));
            // The plugin registers these items; Root Infusion gives 35 food eitr.
            Assert.Equal(35, ObjectDB.instance.GetItemPrefab("VikingMastery_RootInfusion").GetComponent<ItemDrop>().m_itemData.m_shared.m_foodEitr);
            // The plugin's Harmony id is among the owners of patches on Player.Save.
            Assert.Contains(Plugin.Id, Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "Save")).Owners);
        }

        [Fact]
        public void Config_MigratesAnUnmodifiedF7OnceKeepsAChosenKeyAndClampsTheCoinRate()
        {
            Directory.CreateDirectory(Config);
            // An untouched F7 key and a rate far above the allowed range.
            File.WriteAllText(CfgPath, "[Interface]\nOpenSkills = F7\n[Progression]\nCoinsPerSpentPoint = 50000\n");
            Start();
            // F7 becomes F9, and 50000 is clamped to 10000.
            Assert.Equal(KeyCode.F9, P.OpenKey.Value.MainKey); Assert.Equal(10000, P.CoinPrice.Value);
            // Setting F8 by hand shows that a chosen key survives the next start.
            File.WriteAllText(CfgPath, File.ReadAllText(CfgPath).Replace("OpenSkills = F9", "OpenSkills = F8"));
            Start();
            Assert.Equal(KeyCode.F8, P.OpenKey.Value.MainKey);
        }

        [Fact]
        public void Record_LoadsCreditsAddsThePassiveSavesAndKeepsABackup()
        {
            // A record credited to level 20 with one efficient_strikes rank.
            var record = new Record(); record.Credit("swords", 20); record.Get("swords").Ranks["efficient_strikes"] = 1;
            var text = JsonConvert.SerializeObject(record);
            // Starting at level 60 raises the highest level from 20 to 60 while keeping the rank.
            Start(60, text);
            Assert.Equal(1, P.Data.Rank("swords", "efficient_strikes"));
            Assert.Equal(60, P.Data.Get("swords").HighestLevel);
            Assert.True(Me.GetSEMan().HaveStatusEffect("VikingSkills_Passives".GetStableHashCode()));
            // The backup holds the loaded text exactly as read.
            Assert.Equal(text, File.ReadAllText(Path.Combine(Config, "VikingSkills", "backups", "1001-last-good.json")));
            Assert.Equal(60, JsonConvert.DeserializeObject<Record>(Stored).Get("swords").HighestLevel);
            // Custom data replaced before a save is rewritten from the live record.
            Me.m_customData[Plugin.Id] = "stale"; Me.Save(new ZPackage());
            Assert.Equal(60, JsonConvert.DeserializeObject<Record>(Stored).Get("swords").HighestLevel);
        }

        [Theory]
        [InlineData("large")]
        [InlineData("{not json")]
        [InlineData("{\"Schema\":2}")]
        public void Record_ThatCannotBeReadFaultsKeepsTheOriginalAndStopsProgression(string text)
        {
            // One character past 8 × 1024 × 1024.
            if (text == "large") text = new string(' ', 8 * 1024 * 1024 + 1);
            Start(100, text);
            Assert.True(P.SaveFault); Assert.False(P.Active);
            Assert.Equal("VikingMastery save could not be read. Original preserved; progression disabled.", P.Notice);
            Host.Frames(3); Me.Save(new ZPackage());
            // The unreadable text is written back as the very same string instance.
            Assert.Same(text, Stored);
            Assert.False(P.Purchase(Tree("swords"), Tree("swords").Perks[0]));
            // No backup folder is ever made from a record that failed to load.
            Assert.False(Directory.Exists(Path.Combine(Config, "VikingSkills", "backups")));
        }

        [Fact]
        public void SwitchingTheLocalPlayer_SavesTheOldRecordAndDropsPerCharacterState()
        {
            Start(); var first = Me; Learn("run", Tree("run").Perks.First(p => p.Tier == 0).Id); PerkState.Grant("run_speed", 60, .05f);
            Learn("alchemy", "gentle_finish"); var drop = new GameObject("MeadHealthMinor").AddComponent<ItemDrop>(); var mead = drop.m_itemData; mead.m_dropPrefab = drop.gameObject;
            var heal = ScriptableObject.CreateInstance<SE_Stats>(); heal.m_healthOverTime = 50; mead.m_shared.m_consumeStatusEffect = heal; Assert.True(Me.ConsumeItem(Me.GetInventory(), mead));
            // The stored text is emptied, so what the switch writes can be told apart.
            first.m_customData[Plugin.Id] = "";
            var second = StandInWorld.SpawnPlayer(1002, "Bjorn", Vector3.zero); second.SetHealth(60); Host.Frames(1);
            // Switching players wrote the old character's record, with its single run rank.
            Assert.Equal(1, JsonConvert.DeserializeObject<Record>(first.m_customData[Plugin.Id]).Get("run").Ranks.Values.Sum());
            Assert.False(PerkState.On("run_speed"));
            Assert.Empty(P.Data.Get("run").Ranks);
            // Frames run for about 1.2 real seconds, so any healing over time would have reached
            // the new character.
            for (double end = Plugin.Now + 1.2; Plugin.Now < end; System.Threading.Thread.Sleep(20)) Host.Frames(1);
            Assert.Equal(60, second.GetHealth()); // the mead's gentle_finish healing stayed with the first character
        }
    }
}
