// Starts the plug-in in the stand-in host the way the example does, for the tests that drive it.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using VikingMastery.Core;
using Xunit;
[assembly: CollectionBehavior(DisableTestParallelization = true)]
namespace VikingMastery.Tests
{
    public abstract class GameTest : IDisposable
    {
        protected readonly string Config = Path.Combine(Path.GetTempPath(), "vm-tests", Guid.NewGuid().ToString("N"));
        internal Plugin P; protected Player Me;
        // Loads the plug-in, enters a world with the local player at this level in every tree's skill, and runs a frame.
        protected void Start(float level = 100, string record = null, bool server = true) { P = Host.Load(Config); Me = Host.Enter(1001, "Astrid", record, server); foreach (var t in P.Trees) Me.GetSkills().SetSkillLevel(P.Types[t.Id], level); Host.Frames(1); }
        internal Tree Tree(string id) => P.Trees.First(t => t.Id == id);
        // Learns a perk through Plugin.Purchase, after a foundation and its prerequisite when it needs them.
        protected void Learn(string tree, string perk)
        {
            var t = Tree(tree); var k = t.Perks.First(p => p.Id == perk); if (P.Data.Rank(tree, perk) > 0) return;
            if (k.Prerequisite.Length > 0) Learn(tree, k.Prerequisite);
            if (k.Tier > 0 && !t.Perks.Any(x => x.Tier == 0 && P.Data.Rank(tree, x.Id) > 0)) Learn(tree, t.Perks.First(x => x.Tier == 0 && !x.Mastery).Id);
            Assert.True(P.Purchase(t, k), P.Notice);
        }
        // Learns each perk in turn; a perk named again buys its next rank.
        protected void LearnAll(string tree, params string[] perks) { foreach (var k in perks) if (P.Data.Rank(tree, k) == 0) Learn(tree, k); else Assert.True(P.Purchase(Tree(tree), Tree(tree).Perks.First(x => x.Id == k)), P.Notice); }
        // The talent map's buttons by name, clicked as a player would; Map opens the map (when closed) on a tree.
        protected static Button Find(string name) => UnityEngine.Object.FindObjectsOfType<Button>().LastOrDefault(b => b.name == name);
        protected static void Click(string name) { var b = Find(name); Assert.True(b && b.interactable, name); b.onClick.Invoke(); }
        protected void Map(string tree) { if (!Find("Next")) { StandInEngine.Press(P.OpenKey.Value.MainKey); Host.Frames(1); } while (!Find(Tree(tree).Name)) Click("Next"); Click(Tree(tree).Name); }
        // Server effects keep static state from one world to the next: emptied per test.
        protected static void Statics(Action<System.Reflection.FieldInfo, object> f) { foreach (var t in new[] { typeof(WorldEffects), typeof(BloodbinderNetwork), typeof(ExternalDruidSupport) }) foreach (var x in t.GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)) f(x, x.GetValue(null)); }
        protected GameTest() => Statics((f, v) => { (v as System.Collections.IDictionary)?.Clear(); (v as System.Collections.IList)?.Clear(); });
        public void Dispose() => StandInEngine.Clear();
    }
}
