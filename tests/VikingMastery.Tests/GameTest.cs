// Starts the plug-in in the stand-in host the way the example does, for the job tests.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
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
        // A familiar's mark lives 3 real seconds in the plug-in's static state, past a test's end: each test starts without one.
        protected void Start(float level = 100, string record = null, bool server = true) { HarmonyLib.Traverse.Create(typeof(FamiliarSafety)).Field("marked").Method("Clear").GetValue(); P = Host.Load(Config); Me = Host.Enter(1001, "Astrid", record, server); foreach (var t in P.Trees) Me.GetSkills().SetSkillLevel(P.Types[t.Id], level); Host.Frames(1); }
        internal Tree Tree(string id) => P.Trees.First(t => t.Id == id);
        // Learns a perk through Plugin.Purchase, after a foundation and its prerequisite when it needs them.
        protected void Learn(string tree, string perk)
        {
            var t = Tree(tree); var k = t.Perks.First(p => p.Id == perk); if (P.Data.Rank(tree, perk) > 0) return;
            if (k.Prerequisite.Length > 0) Learn(tree, k.Prerequisite);
            if (k.Tier > 0 && !t.Perks.Any(x => x.Tier == 0 && P.Data.Rank(tree, x.Id) > 0)) Learn(tree, t.Perks.First(x => x.Tier == 0 && !x.Mastery).Id);
            Assert.True(P.Purchase(t, k), P.Notice);
        }
        public void Dispose() => StandInEngine.Clear();
    }
}
