// Gathering and wear, fishing and riding, crafting, cooking, alchemy and farming, run through the game's own calls.
using System;
using HarmonyLib;
using UnityEngine;
using Xunit;
namespace VikingMastery.Tests
{
    public class ProfessionTests : GameTest
    {
        /// <summary>
        /// Fixed offsets of 1.5 m forward, right and back, used both for placing targets and as
        /// swing directions.
        /// </summary>
        static readonly Vector3 Fwd = new(0, 0, 1.5f), Right = new(1.5f, 0, 0), Back = new(0, 0, -1.5f);
        static InventoryGui Gui => UnityEngine.Object.FindObjectsOfType<InventoryGui>()[0];
        /// <summary>
        /// Raises the stamina cap and fills it, so long swing series do not run dry.
        /// </summary>
        void Stamina(float max) { Me.m_maxStamina = max; Me.AddStamina(max); }
        static GameObject Spawn(string prefab, Vector3 at) => StandInWorld.Spawn(prefab, at);
        /// <summary>
        /// Adds a stack of n from a clone of the prefab's item data and returns that clone.
        /// </summary>
        ItemDrop.ItemData Give(string prefab, int n = 1) { var i = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone(); i.m_stack = n; Me.GetInventory().AddItem(i); return i; }
        // A game item (tool, ore, mead) made as its prefab would be, carried and optionally equipped.
        ItemDrop Make(string name, bool equip = false)
        {
            // The item is its own drop prefab and wears with use.
            var d = new GameObject(name).AddComponent<ItemDrop>(); var i = d.m_itemData; i.m_dropPrefab = d.gameObject;
            // The name is lowercased into the item id, so "IronOre" becomes "$item_ironore".
            i.m_shared = new() { m_name = "$item_" + name.ToLower(), m_useDurability = true };
            Me.GetInventory().AddItem(i); if (equip) Me.EquipItem(i); return d;
        }
        /// <summary>
        /// Sets the skill used and only the chop and pickaxe damages, so each swing's result
        /// depends on those two values.
        /// </summary>
        ItemDrop.ItemData Tool(string name, Skills.SkillType skill, float chop = 0, float pick = 0)
        { var i = Make(name, true).m_itemData; i.m_shared.m_skillType = skill; i.m_shared.m_damages = new() { m_chop = chop, m_pickaxe = pick }; return i; }
        // One swing; returns its stamina cost after refunds, then lets the swing end.
        float Swing(Vector3 dir) { Me.m_lookDir = dir; float s = Me.GetStamina(); Assert.True(Me.StartAttack(null, false)); s -= Me.GetStamina(); StandInEngine.Frame(1); return (float)Math.Round(s, 3); }
        /// <summary>
        /// Puts the recipe on the crafting screen and runs the given seconds. The result is true
        /// once the screen has cleared the recipe, that is, when crafting finished within that
        /// time.
        /// </summary>
        bool Craft(ItemDrop item, float seconds, params Piece.Requirement[] use) { var r = ScriptableObject.CreateInstance<Recipe>(); r.m_item = item; r.m_resources = use; Gui.m_craftRecipe = r; StandInEngine.Frame(seconds); return !Gui.m_craftRecipe; }
        /// <summary>
        /// Places a float owned by the player at the origin, with a hooked fish the given distance
        /// ahead on z.
        /// </summary>
        Fish Hook(float distance) { var f = Spawn("FishingFloat", Vector3.zero).GetComponent<FishingFloat>(); f.m_owner = Me; return f.m_fish = Spawn("Fish1", new Vector3(0, 0, distance)).GetComponent<Fish>(); }
        /// <summary>
        /// Returns the stamina spent over one frame, rounded to four places.
        /// </summary>
        float Drain() { float s = Me.GetStamina(); Host.Frames(1); return (float)Math.Round(s - Me.GetStamina(), 4); }
        /// <summary>
        /// The lox is tamed before the player takes control of its saddle.
        /// </summary>
        Sadle Mount() { var lox = Spawn("Lox", Me.transform.position).GetComponent<Character>(); lox.SetTamed(true); var s = lox.GetComponent<Sadle>(); Me.StartDoodadControl(s); return s; }

        [Fact]
        public void ChoppingMiningAndFallingTrees()
        {
            // Perks of pickaxes and wood cutting are learned together to check their separate
            // bonuses on the same numbers.
            Start(); LearnAll("wood_cutting", "true_notch", "axe_care", "watch_the_fall"); LearnAll("pickaxes", "true_strike", "tool_care");
            var rock = Spawn("Rock", Right).GetComponent<MineRock>(); var pick = Tool("PickaxeAntler", Skills.SkillType.Pickaxes, pick: 20);
            Assert.Equal(9.5f, Swing(Right)); Assert.Equal(100 - 43.2f, rock.m_health, 3); Assert.Equal(99.1f, pick.m_durability, 3); // 5% cheaper, 20 x 2 (skill) x 1.08, 10% of wear back
            var tree = Spawn("Tree", Fwd).GetComponent<TreeBase>(); var axe = Tool("AxeStone", Skills.SkillType.WoodCutting, chop: 20);
            Assert.Equal(9.5f, Swing(Fwd)); Assert.Equal(100 - 43.2f, tree.m_health, 3); Assert.Equal(99.1f, axe.m_durability, 3); // easy chopping refund, true notch, axe care
            // A falling-tree hit of 50 costs 40 health.
            var fall = new HitData { m_hitType = HitData.HitType.Tree }; fall.m_damage.m_blunt = 50; Me.Damage(fall); Assert.Equal(60, Me.GetHealth(), 3); // watch the fall
        }

        [Fact]
        public void Gathering_FellingChainsFifthTreeCapTimberStumpsAndOre()
        {
            // Stamina of 500 covers the eight swings that follow.
            Start(); Stamina(500); LearnAll("wood_cutting", "master_feller", "felling_rhythm", "long_haul", "brushwork"); LearnAll("pickaxes", "working_seam", "long_shift");
            // Tree health of 1000 keeps the tree standing through all six swings.
            var tree = Spawn("Tree", Fwd).GetComponent<TreeBase>(); tree.m_health = 1000; Tool("AxeStone", Skills.SkillType.WoodCutting, chop: 20);
            var cost = new float[6]; var damage = new float[6];
            // Records each swing's stamina cost and the damage taken off the tree, rounded.
            for (int i = 0; i < 6; i++) { float h = tree.m_health; cost[i] = Swing(Fwd); damage[i] = (float)Math.Round(h - tree.m_health, 2); }
            Assert.Equal(new[] { 9.2f, 8.9f, 8.6f, 8.6f, 8.6f, 8.6f }, cost); // felling stacks add 3% each, up to three
            Assert.Equal(new[] { 43.2f, 43.2f, 43.2f, 43.2f, 52f, 43.2f }, damage); // fifth tree: .08 + .25 capped at +30%, then the chain restarts
            var log = Spawn("TreeLog", Right).GetComponent<TreeLog>();
            Assert.Equal(9.5f, Swing(Right)); Assert.Equal(60 - 44f, log.m_health, 3); // log splitter +10%; no timber carried
            // The second hit finishes the log, which then compares false.
            Give("Wood", 10); Assert.Equal(8f, Swing(Right)); Assert.False(log); // long haul +15% with timber
            // Hitting a stump and then walking forward for a frame measures the speed that
            // follows.
            Spawn("TreeStub", Right); Swing(Right); Me.m_moveDir = Fwd; Host.Frames(1);
            Assert.Equal(4.32f, Me.GetVelocity().magnitude, 3); Me.m_moveDir = Vector3.zero; // brushwork: +8% speed after a stump
            // The carried item is named "Ironore", so the ore bonus must not apply yet.
            Spawn("Rock", Back); var pick = Tool("PickaxeAntler", Skills.SkillType.Pickaxes, pick: 20); Make("Ironore");
            Assert.Equal(9.2f, Swing(Back)); Assert.Equal(99, pick.m_durability, 3); // working seam 3% per mining stack; "ore" is not Ore
            Make("IronOre"); Assert.Equal(8.9f, Swing(Back)); Assert.Equal(98.15f, pick.m_durability, 3); // long shift with ore
        }

        [Fact]
        public void Wear_HammerCareFieldMaintenanceAndRepairCare()
        {
            Start(); LearnAll("crafting", "hammer_care", "field_maintenance", "repair_routine");
            var h = Give("Hammer"); Me.EquipItem(h);
            Me.Repair(h, null); Assert.Equal(99.15f, h.m_durability, 3); // .10 hammer care + .05 for tools
            // Reflection calls the crafting screen's repair, which restores the hammer to full.
            Traverse.Create(Gui).Method("RepairOneItem").GetValue(); Assert.Equal(100, h.m_durability);
            Me.Repair(h, null); Assert.Equal(99.25f, h.m_durability, 3); // repair routine: .10 less wear
        }

        [Fact]
        public void ReelingAndRiding()
        {
            Start(); LearnAll("fishing", "strong_line", "steady_retrieve"); LearnAll("riding", "measured_gallop", "back_in_stride");
            // StationarySeconds is preset to 5 before the first drain is measured.
            var fish = Hook(10); ProfessionHooks.StationarySeconds = 5;
            Assert.Equal(.1916f, Drain()); // (.2 x .9 strong line + 10 pull x .94 easy reeling) x .02 s
            Assert.Equal(10 - .0432f, fish.transform.position.z, 4); // 2 m/s x 1.08 steady retrieve
            var saddle = Mount(); Me.m_moveDir = Fwd; Me.m_run = true;
            Host.Frames(1); Assert.Equal(100 - .168f, saddle.GetStamina(), 3); // .08 easy + .08 measured gallop
            Host.Frames(1); Assert.Equal(100 - .298f, saddle.GetStamina(), 3); // + .20 back in stride, capped at .35
            // Dismounting leaves the player free of the lox.
            Me.StopDoodadControl();
        }

        [Fact]
        public void Fishing_FinalPullFreshCastAndOldHandCooldown()
        {
            Start(); LearnAll("fishing", "final_pull", "fresh_cast", "old_hand");
            Hook(.5f); Assert.Equal(.152f, Drain()); // within 4 m: .06 + .20; caught at once
            // The fish caught at 0.5 m goes straight into the inventory.
            Assert.Equal(1, Me.GetInventory().CountItems("$item_fish1"));
            Hook(10); Assert.Equal(.172f, Drain()); // fresh cast: .06 + .10 for 30 s
            Me.UseStamina(Me.GetStamina() - 5); Host.Frames(1); Assert.Equal(14.828f, Me.GetStamina(), 3); // old hand: +10 below 15%
            Me.UseStamina(Me.GetStamina() - 5); Host.Frames(1); Assert.Equal(4.828f, Me.GetStamina(), 3); // 60 s cooldown
        }

        [Fact]
        public void Riding_SteadySeatAndCarefulDismount()
        {
            Start(); LearnAll("riding", "steady_seat", "careful_dismount");
            // A push of 10 along x, applied while mounted.
            var saddle = Mount(); Me.Damage(new HitData { m_dir = new(1, 0, 0), m_pushForce = 10 }); Host.Frames(1);
            Assert.Equal(9, Me.GetVelocity().x, 3); // pushback 10% weaker while riding
            Me.StopDoodadControl(); Assert.Null(Me.GetDoodadController());
            // After dismounting, the player is lifted 10 m and given 60 frames to land.
            Me.transform.position = Vector3.up * 10; Host.Frames(60);
            Assert.Equal(100 - 40.8f, Me.GetHealth(), 2); // a 10 m fall: 48 x .85
        }

        [Fact]
        public void CraftCookBrewAndCarry()
        {
            Start(); Learn("crafting", "practiced_hands"); Learn("cooking", "heat_sense"); Learn("alchemy", "travel_draughts"); Learn("wood_cutting", "timber_harness");
            Assert.True(Craft(ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>(), 1.85f)); Assert.Equal(1, Me.GetInventory().CountItems("$item_hammer")); // 2 s x .92
            var station = Spawn("CookingStation", Fwd).GetComponent<CookingStation>(); station.RPC_AddItem(ZNet.GetUID(), "$item_meat_raw");
            // After 21 s the meat can still be taken; burning only starts at 22.5 s.
            StandInEngine.Frame(21); Assert.True(station.OnInteract(Me)); // burns only after 2.25 x 10 s
            var se = ScriptableObject.CreateInstance<SE_Stats>(); se.name = "Tasty"; se.m_ttl = 300; var mead = Make("MeadTasty").m_itemData; mead.m_shared.m_consumeStatusEffect = se;
            // The mead's 300 s effect lasts 324 s, that is × 1.08.
            Assert.True(Me.ConsumeItem(Me.GetInventory(), mead)); Assert.Equal(324, Me.GetSEMan().GetStatusEffect("Tasty".GetStableHashCode()).m_ttl, 3);
            // Ten wood weigh 9 instead of 10.
            Assert.Equal(9, Give("Wood", 10).GetWeight(), 3);
        }

        [Fact]
        public void Crafting_KindsChainsHearthRepairAndPlacement()
        {
            Start(); Stamina(500); LearnAll("cooking", "master_of_the_hearth"); Learn("alchemy", "steady_brewing"); LearnAll("crafting", "raised_by_hand", "long_workday");
            var station = Spawn("CookingStation", Fwd).GetComponent<CookingStation>(); station.RPC_AddItem(ZNet.GetUID(), "$item_meat_raw");
            StandInEngine.Frame(10); Assert.True(station.OnInteract(Me)); // collecting: hearth + .20
            var meat = ObjectDB.instance.GetItemPrefab("CookedMeat").GetComponent<ItemDrop>();
            // Two raw meat are required and consumed.
            Give("RawMeat", 2); Assert.True(Craft(meat, 1.45f, new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("RawMeat").GetComponent<ItemDrop>(), m_amount = 2 })); // .08 quick prep + .20; two raw for one cooked
            Assert.True(Craft(meat, 1.31f)); // + .10 busy kitchen after a food craft, capped at .35
            var mead = Make("MeadBaseTasty"); mead.m_itemData.m_shared.m_food = 5; // a mead base is alchemy even with food
            // The mead base is unfinished after 1.65 s and done .2 s later, so no food speed-up
            // applied to it.
            Assert.False(Craft(mead, 1.65f)); StandInEngine.Frame(.2f); Assert.False(Gui.m_craftRecipe);
            var hammer = Give("Hammer"); Me.EquipItem(hammer); Give("Wood", 10);
            float s = Me.GetStamina(); Me.Repair(hammer, null); Assert.Equal(7.2f, s - Me.GetStamina(), 3); // 10 x .90, 20% refunded
            var wall = ZNetScene.instance.GetPrefab("WoodWall").GetComponent<Piece>();
            // Five walls use up all ten wood, which also builds up the stack checked at the next
            // repair.
            for (int i = 0; i < 5; i++) Me.PlacePiece(wall, Fwd * (i + 2), Quaternion.identity);
            Assert.Equal(0, Me.GetInventory().CountItems("$item_wood"));
            s = Me.GetStamina(); Me.Repair(hammer, null); Assert.Equal(6, s - Me.GetStamina(), 3); // five placements: + .15 builder cost
        }

        [Fact]
        public void Kitchen_FermentMealsPotionKindsAndWeight()
        {
            Start(); LearnAll("alchemy", "careful_cellaring", "travel_draughts", "lasting_preparation", "light_flasks"); Learn("cooking", "lasting_meal");
            var fermenter = Spawn("Fermenter", Fwd).GetComponent<Fermenter>(); var mb = Make("MeadBaseTasty").m_itemData;
            // Adding the base records a multiplier of .92 on the fermenter's ZDO.
            Assert.True(fermenter.AddItem(Me, mb)); Assert.Equal(.92f, fermenter.GetComponent<ZNetView>().GetZDO().GetFloat("vs_ferment_multiplier"));
            StandInEngine.Frame(2200); Assert.False(Traverse.Create(fermenter).Field<bool>("m_done").Value);
            // Fermenting ends between 2200 s and 2210 s: 2400 × .92 = 2208.
            StandInEngine.Frame(10); Assert.True(Traverse.Create(fermenter).Field<bool>("m_done").Value); // 2400 s x .92
            // The eaten meal lasts 1260 s.
            var food = Give("CookedMeat"); Assert.True(Me.EatFood(food)); Assert.Equal(1260, Me.GetFoods()[0].m_time, 3);
            // Consumes a freshly made mead whose effect lasts 100 s and returns the time that
            // effect actually has.
            float Ttl(string name) { var se = ScriptableObject.CreateInstance<SE_Stats>(); se.name = name; se.m_ttl = 100; var m = Make(name).m_itemData; m.m_shared.m_consumeStatusEffect = se; Me.ConsumeItem(Me.GetInventory(), m); return Me.GetSEMan().GetStatusEffect(name.GetStableHashCode()).m_ttl; }
            // Stamina mead lasts × 1.08 and frost resist × 1.05. A name that matches neither stays
            // at 100.
            Assert.Equal(108, Ttl("MeadStamina"), 3); Assert.Equal(105, Ttl("MeadFrostResist"), 3); Assert.Equal(100, Ttl("MeadBaseOdd"), 3);
            // After long_preparation, eitr mead reaches 115 and poison resist 112.
            Learn("alchemy", "long_preparation"); Assert.Equal(115, Ttl("MeadEitr"), 3); Assert.Equal(112, Ttl("MeadPoisonresist"), 3);
            var light = Make("MeadHealth").m_itemData; light.m_stack = 10; Assert.Equal(9, light.GetWeight(), 3); // light flasks
            Me.GetInventory().GetAllItems().Remove(light); Assert.Equal(10, light.GetWeight(), 3); // only what you carry
        }

        [Fact]
        public void Farming_ReachHarvestPaceAndSweepingScythe()
        {
            Start(); LearnAll("crafting", "measured_reach"); LearnAll("farming", "harvest_pace", "sweeping_harvest");
            var hammer = Give("Hammer"); Me.EquipItem(hammer); var wall = Spawn("WoodWall", new Vector3(0, 1.6f, 5.9f));
            Host.Frames(1); Assert.Equal(wall, Me.GetHoverObject()); // 5.4 m: reach 5 + .5
            // Without the hammer held, the same wall is out of reach.
            Me.m_rightItem = null; Host.Frames(1); Assert.Null(Me.GetHoverObject());
            // The raspberry raises Farming when picked, which triggers the pace bonus.
            var crop = Spawn("Pickable_Raspberry", Fwd).GetComponent<Pickable>(); crop.m_pickRaiseSkill = Skills.SkillType.Farming;
            Assert.True(crop.Interact(Me, false, false)); Me.m_moveDir = Fwd; Host.Frames(1);
            Assert.Equal(4.2f, Me.GetVelocity().magnitude, 3); Me.m_moveDir = Vector3.zero; // harvest pace +5%
            var scythe = Make("ScytheBronze", true).m_itemData; scythe.m_shared.m_damages = new() { m_slash = 10 };
            var skeleton = Spawn("Skeleton", new Vector3(0, 0, 2.2f)).GetComponent<Character>(); Me.m_lookDir = Fwd;
            Assert.True(Me.StartAttack(null, false)); Assert.True(skeleton.GetHealth() < 40); // 2 m range + .25
        }
    }
}
