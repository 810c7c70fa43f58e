// The talent map, learning a perk and resetting a tree offline, driven through the map's key and buttons.
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Record = VikingMastery.Core.Record;
namespace VikingMastery.Tests
{
    public class TalentMapTests : GameTest
    {
        /// <summary>
        /// The one notice every shelter, ground or combat failure gives. The last test expects it
        /// for a missing roof, a raised player, recent combat, an attack under way, being targeted
        /// and death alike.
        /// </summary>
        const string Shelter = "Reset requires shelter, solid ground and thirty seconds out of combat.";
        /// <summary>
        /// Searches every object by name on each access, so First throws if the map window has
        /// never been built.
        /// </summary>
        static GameObject Window => Object.FindObjectsOfType<GameObject>().First(g => g.name == "VikingMastery Talent Map");
        /// <summary>
        /// Only active labels count, so a window hidden by deactivation reads as closed through
        /// Open and adds nothing to Shown.
        /// </summary>
        static IEnumerable<Text> Labels => Window.GetComponentsInChildren<Text>().Where(t => t && t.gameObject.activeInHierarchy);
        static string Shown => string.Join("\n", Labels.Select(t => t.text));
        static bool Open => Labels.Any();
        static IEnumerable<Button> Buttons => Window.GetComponentsInChildren<Button>().Where(b => b && b.gameObject.activeInHierarchy);
        /// <summary>
        /// The one frame after the press lets the plug-in's per-frame update see the key before the
        /// test asserts.
        /// </summary>
        static void Key(KeyCode key) { StandInEngine.Press(key); Host.Frames(1); }
        /// <summary>
        /// The record JSON kept in the player's custom data under the plug-in id. Tests deserialize
        /// it to prove that a change was persisted and not only held in P.Data.
        /// </summary>
        string Saved => Me.m_customData[Plugin.Id];
        int Coins => Me.GetInventory().CountItems("$item_coins");
        /// <summary>
        /// Clones the coin prefab's item data and sets its stack, so any amount arrives as a single
        /// inventory addition.
        /// </summary>
        void Pay(int n) { var c = ObjectDB.instance.GetItemPrefab("Coins").GetComponent<ItemDrop>().m_itemData.Clone(); c.m_stack = n; Me.GetInventory().AddItem(c); }

        [Fact]
        public void Map_OpensByKeyAndSkillsButton_ShowsTreeNodesDetailsPagesAndCloses()
        {
            Start(20);
            Assert.False(Open || GUIManager.InputBlocked);
            Key(KeyCode.F9);
            Assert.True(Open && GUIManager.InputBlocked);
            var swords = Tree("swords");
            Assert.Contains("4 points available   /   0 assigned   /   Skill level 20", Shown);
            // Node buttons are named "node_" plus the perk id and must match the tree's perks one
            // for one. Both sides are sorted, so layout order does not matter.
            Assert.Equal(swords.Perks.Select(p => "node_" + p.Id).OrderBy(x => x), Buttons.Where(b => b.name.StartsWith("node_")).Select(b => b.name).OrderBy(x => x));
            foreach (var s in new[] { "Swords", "Foundation", "Efficient Strikes", swords.Perks[0].Description, "Skill level 5   /   1 point per rank\nRank 0 / 2", "Available to learn" }) Assert.Contains(s, Shown);
            Assert.True(Find("Learn perk").interactable);
            // finishing_form needs milestone 30 while the skill shown is 20, so the details report
            // the milestone and Learn perk turns non-interactable.
            Click("node_finishing_form");
            Assert.Contains("Skill level 30   /   2 points per rank\nRank 0 / 1", Shown); Assert.Contains("Requires skill milestone 30.", Shown);
            Assert.False(Find("Learn perk").interactable);
            Click("node_kings_answer"); Assert.Contains("Exclusive mastery", Shown);
            Click("Axes"); Click("node_red_harvest");
            Assert.Contains("Requires Blood Rhythm", Shown);
            // The tree list shows ten of thirty trees per page: Crossbows is on the first page and
            // Elemental Magic is not.
            Assert.Contains("1–10 of 30", Shown); Assert.NotNull(Find("Crossbows")); Assert.Null(Find("Elemental Magic"));
            Click("Next"); Assert.Contains("11–20 of 30", Shown); Assert.NotNull(Find("Elemental Magic")); Assert.Null(Find("Swords"));
            // The first Previous returns from 11–20 to 1–10. The second wraps round to the last
            // page, 21–30, and the following Next wraps back to the first.
            Click("Previous"); Click("Previous"); Assert.Contains("21–30 of 30", Shown); Assert.NotNull(Find("Exploration"));
            Click("Next"); Assert.Contains("1–10 of 30", Shown);
            Click("Close"); Assert.False(Open || GUIManager.InputBlocked);
            // The key toggles the map, so two presses leave it closed with input released.
            Key(KeyCode.F9); Key(KeyCode.F9); Assert.False(Open || GUIManager.InputBlocked);

            var dialog = new GameObject("SkillsDialog", typeof(RectTransform), typeof(SkillsDialog)).GetComponent<SkillsDialog>();
            // Setup is called twice yet the dialog ends with exactly one button, so injecting the
            // map button must not duplicate it.
            dialog.Setup(Me); dialog.Setup(Me);
            Assert.Single(dialog.GetComponentsInChildren<Button>());
            dialog.transform.Find("VikingMasteryButton").GetComponent<Button>().onClick.Invoke();
            Assert.True(Open && GUIManager.InputBlocked);
            Key(KeyCode.Escape); Assert.False(Open || GUIManager.InputBlocked);
            // The map is opened and the player is then killed. One frame later it must be closed
            // and no longer blocking input.
            Key(KeyCode.F9); Me.Damage(new HitData { m_damage = { m_damage = 1000 } }); Host.Frames(1);
            Assert.True(Me.IsDead()); Assert.False(Open || GUIManager.InputBlocked);
        }

        [Fact]
        public void Map_IgnoresTheKeyWhileTypingAndShowsUtilityButtonsOnTheirTrees()
        {
            Start();
            // With chat focused the key is ignored. The console check below shows the same for a
            // focused console.
            Chat.instance.m_focused = true; Key(KeyCode.F9); Assert.False(Open);
            Chat.instance.m_focused = false;
            var console = new GameObject("Console").AddComponent<global::Console>(); console.m_focused = true;
            Key(KeyCode.F9); Assert.False(Open || GUIManager.InputBlocked);
            console.m_focused = false; Key(KeyCode.F9); Assert.True(Open);
            // On the first page no utility button is shown. Each one appears only on the page of
            // its own tree.
            foreach (var b in new[] { "Familiar: Wolf", "Dismiss familiar", "Bond nearest tame", "Recall companion" }) Assert.Null(Find(b));
            Click("Next"); Click("Druid");
            Assert.NotNull(Find("Familiar: Wolf")); Assert.NotNull(Find("Dismiss familiar")); Assert.Null(Find("Bond nearest tame"));
            // Summoning with no familiar perk learned gives a notice instead of acting.
            Click("Familiar: Wolf"); Assert.Equal("Learn a familiar perk first.", P.Notice);
            Click("Next"); Click("Animal Husbandry");
            Assert.NotNull(Find("Bond nearest tame")); Assert.NotNull(Find("Recall companion")); Assert.Null(Find("Dismiss familiar"));
            Learn("exploration", "landmark_memory");
            // With landmark_memory learned, using the runestone leaves an offer that the
            // Exploration page turns into a note through Mark Runestone. The button then
            // disappears because the offer is used up.
            StandInWorld.Spawn("RuneStone", new Vector3(0, 0, 2)).GetComponent<RuneStone>().Interact(Me, false, false);
            Click("Exploration"); Click("Mark Runestone");
            Assert.Equal("Runestone", P.Data.Notes.Values.Single().Name); Assert.Null(Find("Mark Runestone"));
            // Destroying the player object must close the map and release input within two frames.
            Object.Destroy(Me.gameObject); Host.Frames(2);
            Assert.False(Open || GUIManager.InputBlocked);
        }

        [Fact]
        public void LearnPerk_BuysTheSelectedPerkSavesItAndSaysSo()
        {
            Start(20); Key(KeyCode.F9);
            // With no node clicked, the details show the first foundation perk, so Learn perk buys
            // rank 1 of efficient_strikes.
            Click("Learn perk");
            Assert.Equal(1, P.Data.Rank("swords", "efficient_strikes"));
            Assert.Equal(1, JsonConvert.DeserializeObject<Record>(Saved).Rank("swords", "efficient_strikes"));
            Assert.Contains("3 points available   /   1 assigned", Shown); Assert.Contains("Rank 1 / 2", Shown);
            // The confirmation appears in the map only one frame after the purchase.
            Host.Frames(1); Assert.Contains("Learned Efficient Strikes.", Shown);
        }

        [Fact]
        public void LearnPerk_EachRefusalShowsItsReasonAndLeavesTheRecord()
        {
            // The record credits elemental_magic with 100 before start, so points exist on that
            // tree for winters_refuge while swords starts at level 10.
            var record = new Record(); record.Credit("elemental_magic", 100);
            Start(10, JsonConvert.SerializeObject(record)); Key(KeyCode.F9);
            // Each refusal is checked twice: once in the map, with its reason and a disabled Learn
            // perk, and once by a direct P.Purchase. The purchase must return false, set the
            // notice to the same reason and leave both the serialized P.Data and the saved JSON
            // byte-for-byte unchanged.
            void Refused(string tree, string perk, string reason)
            {
                Click("node_" + perk); Assert.Contains(reason, Shown); Assert.False(Find("Learn perk").interactable);
                string before = JsonConvert.SerializeObject(P.Data), saved = Saved;
                Assert.False(P.Purchase(Tree(tree), Tree(tree).Perks.First(p => p.Id == perk)));
                Assert.Equal(reason, P.Notice); Assert.Equal(before, JsonConvert.SerializeObject(P.Data)); Assert.Equal(saved, Saved);
            }
            Refused("swords", "finishing_form", "Requires skill milestone 30.");
            Refused("swords", "flowing_steel", "Learn a foundation first.");
            Learn("swords", "flowing_steel"); Click("Swords");
            Refused("swords", "clean_arc", "Not enough points.");
            Learn("elemental_magic", "winters_refuge"); Click("Next"); Click("Elemental Magic");
            // Once winters_refuge is learned as the tree's mastery, another mastery in the same
            // tree is refused until the tree is reset.
            Refused("elemental_magic", "heart_of_the_grove", "Another mastery is chosen. Reset this tree to change.");
        }

        // Four points spent in swords at 10 coins a point; a roof, 31 s out of combat, a cooldown and a buff running.
        void Arrange(int coins)
        {
            Start(20); foreach (var k in new[] { "efficient_strikes", "weapon_care", "flowing_steel", "clean_arc" }) Learn("swords", k);
            // A wall 20 m overhead gives the roof. LastCombat 31 s back clears the thirty-second
            // rule by one second.
            StandInWorld.Spawn("WoodWall", new Vector3(0, 20, 0)); P.LastCombat = Plugin.Now - 31; Pay(coins);
            // A running cooldown and an active buff are set up so the reset test can show that the
            // cooldown is kept and the buff is cleared.
            P.Data.Trigger("quick_start", Plugin.Now, 600); PerkState.Grant("travel_speed", 60);
            Key(KeyCode.F9);
        }

        [Fact]
        public void ResetTree_ArmsThenResetsForCoinsKeepingLevelsAndCooldowns()
        {
            Arrange(50);
            // The first click only arms the reset: it becomes a confirm button while coins and
            // spent points stay unchanged.
            Click("Reset tree · 40 coins");
            Assert.NotNull(Find("Confirm reset · 40 coins")); Assert.Equal(50, Coins); Assert.Equal(4, P.Data.Spent(Tree("swords")));
            Click("Confirm reset · 40 coins");
            // 50 − 40 leaves 10 coins. Spent points drop to 0 while the highest level reached, 20,
            // is kept, so the 4 points return as available.
            Assert.Equal(10, Coins); Assert.Equal(0, P.Data.Spent(Tree("swords"))); Assert.Equal(20, P.Data.Get("swords").HighestLevel);
            // quick_start is still cooling down after the reset, while the travel_speed buff has
            // been switched off.
            Assert.False(P.Data.Ready("quick_start", Plugin.Now)); Assert.False(PerkState.On("travel_speed"));
            Assert.Empty(JsonConvert.DeserializeObject<Record>(Saved).Get("swords").Ranks);
            // With nothing spent the reset costs 0 coins, and its button is disabled.
            Assert.Contains("4 points available   /   0 assigned", Shown); Assert.False(Find("Reset tree · 0 coins").interactable);
            Host.Frames(1); Assert.Contains("Tree reset. Earned points and cooldowns retained.", Shown);
        }

        [Fact]
        public void ResetTree_EachFailingConditionShowsItsNoticeAndTakesNothing()
        {
            // 39 coins is one short of the 40 the four spent points cost.
            Arrange(39);
            void Refused(string notice)
            {
                // Each attempt arms and then confirms. A refusal must take no coins, refund
                // nothing and put the button back to its unarmed label.
                int coins = Coins; Click("Reset tree · 40 coins"); Click("Confirm reset · 40 coins");
                Assert.Equal(notice, P.Notice); Assert.Equal(coins, Coins); Assert.Equal(4, P.Data.Spent(Tree("swords"))); Assert.NotNull(Find("Reset tree · 40 coins"));
            }
            // After the coin refusal, Pay(1) makes exactly 40, so every later refusal comes from
            // the shelter and combat conditions alone.
            Refused("You need 40 coins."); Pay(1);
            var wall = Object.FindObjectsOfType<WearNTear>().Single().transform;
            // With the wall moved 50 m away there is no roof.
            wall.position = new Vector3(50, 20, 0); Refused(Shelter); wall.position = new Vector3(0, 20, 0);
            // Standing 5 m above the ground fails the solid-ground condition.
            Me.transform.position = new Vector3(0, 5, 0); Refused(Shelter); Me.transform.position = Vector3.zero;
            // Combat 10 s ago is short of the 30 s required.
            P.LastCombat = Plugin.Now - 10; Refused(Shelter); P.LastCombat = Plugin.Now - 31;
            // An attack in progress refuses the reset. The 30 frames afterwards let the attack end
            // before the next case.
            Assert.True(Me.StartAttack(null, false)); Refused(Shelter); Host.Frames(30);
            // A wolf spawned 15 m away targets the player without any attack, so being targeted
            // alone must refuse.
            var wolf = StandInWorld.Spawn("Wolf", new Vector3(15, 0, 0)); Host.Frames(1); Assert.True(Me.IsTargeted() && !Me.InAttack());
            Refused(Shelter); Object.Destroy(wolf); Host.Frames(1);
            // A dead player is refused even after the combat stamp is moved back past 30 s.
            Me.Damage(new HitData { m_damage = { m_damage = 1000 } }); P.LastCombat = Plugin.Now - 31; Refused(Shelter);
        }
    }
}
