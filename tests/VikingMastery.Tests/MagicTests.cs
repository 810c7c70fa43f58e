// Druid staffs and familiars, elemental and blood magic, offline.
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
namespace VikingMastery.Tests
{
    /// <summary>
    /// Drives the magic perks through whole game calls: the tests equip staffs, cast, advance
    /// frames, and read health, eitr, skill accumulators and the record P.Data.
    /// </summary>
    public class MagicTests : GameTest
    {
        /// <summary>
        /// Clones the prefab's item data so the prefab's own instance is never worn or equipped.
        /// The clone is put in the inventory before it is equipped.
        /// </summary>
        ItemDrop.ItemData Equip(string name) { var d = ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.Clone(); Me.GetInventory().AddItem(d); Me.EquipItem(d); return d; }
        // One pulse of the once-a-second runtimes (they run by the real clock).
        static void Pulse(int n = 1) { for (int i = 0; i < n; i++) { foreach (var t in new[] { typeof(DruidRuntime), typeof(BloodbinderRuntime) }) Traverse.Create(t).Field("nextTick").SetValue(0d); Host.Frames(1); } }
        static Character Spawn(string prefab, float x, float z) => StandInWorld.Spawn(prefab, new Vector3(x, 0, z)).GetComponent<Character>();
        /// <summary>
        /// Builds a slash-only hit with its attacker set, so any rule that reads the attacker sees
        /// from.
        /// </summary>
        static HitData Hit(Character from, float slash) { var h = new HitData { m_damage = new() { m_slash = slash } }; h.SetAttacker(from); return h; }
        /// <summary>
        /// Returns the notice left by the attack, which carries both successful casts and refusals.
        /// </summary>
        string Cast(bool secondary = false) { Me.StartAttack(null, secondary); return P.Notice; }
        /// <summary>
        /// The c &amp;&amp; test uses Unity's object truth check, so destroyed familiars are left
        /// out.
        /// </summary>
        static Character[] Familiars => Character.GetAllCharacters().Where(c => c && c.GetComponent<FamiliarLife>()).ToArray();
        // Casts a staff at a point and lets the bolt land; returns the eitr the cast cost.
        float Bolt(string staff, Vector3 at) { Equip(staff); Me.m_lookDir = at - Me.GetEyePoint(); float e = Me.GetEitr(); Assert.True(Me.StartAttack(null, false)); e -= Me.GetEitr(); Host.Frames(70); return e; }

        [Fact]
        public void DruidStaffsMendPlantAGroveSummonRecallAndDismiss()
        {
            Start(); Learn("druid", "gentle_renewal"); Learn("druid", "call_of_the_pack"); Learn("druid", "staff_care");
            var ally = StandInWorld.SpawnPlayer(2002, "Bjorg", new Vector3(0, 0, 5), local: false); ally.SetHealth(50); Me.SetHealth(50);
            var staff = Equip(DruidItems.Renewal);
            // The cast names its target. Eitr falls from 100 to 82, and durability reads 99.1.
            Assert.Equal("Renewal · Bjorg", Cast()); Assert.Equal((82f, 99.1f), (Me.GetEitr(), staff.m_durability)); // staff care: 10% less wear
            // The ally started at 50: 18 × 1.1 = 19.8 added gives 69.8.
            Pulse(7); Assert.Equal(69.8f, ally.GetHealth(), 3); // 18 over six ticks, 10% stronger
            // Reads the private skill accumulator for the druid skill type through Traverse: 3.3 ×
            // .05 = .165, so only one of the six heals paid.
            Assert.Equal(.165f, Traverse.Create(Me.GetSkills()).Field<System.Collections.Generic.Dictionary<Skills.SkillType, float>>("m_accumulators").Value[P.Types["druid"]], 3); // one 3.3 heal pays .05 per point, then waits 2 s
            // Aiming down and forward gives the grove ground to land on.
            Me.m_lookDir = new Vector3(0, -1, 1);
            // The grove costs 30 eitr, taking 82 down to 52.
            Assert.Equal("A renewing grove takes root.", Cast(true)); Assert.Equal(52, Me.GetEitr());
            // The share 3 / 2 = 1.5 each, × 1.1 = 1.65: the ally goes 69.8 to 71.45 and the caster
            // 50 to 51.65.
            Pulse(); Assert.Equal(71.45f, ally.GetHealth(), 3); Assert.Equal(51.65f, Me.GetHealth(), 3); // 3 shared by two injured, +10%
            Me.m_lookDir = Vector3.forward; Equip(DruidItems.Wildbound); Map("druid"); Click("Familiar: Wolf");
            // The summon costs 25 eitr, taking 52 down to 27.
            Assert.Equal("The wild answers your call.", Cast()); Assert.Equal(27, Me.GetEitr());
            var wolf = Familiars.Single(); Assert.Equal(("Wildbound Wolf", 180f, Character.Faction.Players, true), (wolf.m_name, wolf.GetMaxHealth(), wolf.m_faction, wolf.IsTamed()));
            // One frame lets the wolf's AI take the nearby skeleton as its target.
            var foe = Spawn("Skeleton", 0, 12); Host.Frames(1); var ai = wolf.GetComponent<MonsterAI>(); Assert.Equal(foe, ai.GetTargetCreature());
            // A secondary cast with this staff clears the wolf's target.
            Cast(true); Assert.Null(ai.GetTargetCreature());
            // After one frame the Unity check sees the wolf destroyed.
            Click("Dismiss familiar"); Host.Frames(1); Assert.False(wolf); Assert.Empty(Familiars);
        }

        [Fact]
        public void Druid_RefusesAnUnchosenFamiliarNoGroundARecoveringStaffAndLowEitr()
        {
            Start(); Learn("druid", "gentle_renewal"); Equip(DruidItems.Wildbound);
            Assert.Equal("Choose an unlocked familiar in the Druid tree.", Cast());
            Equip(DruidItems.Renewal); Me.m_lookDir = Vector3.up;
            // Eitr is still 100, so a refused cast charges nothing.
            Assert.Equal("Aim at clear, level ground nearby.", Cast(true)); Assert.Equal(100, Me.GetEitr());
            // The immediate second cast is refused, and eitr stays at 82 from the first.
            Assert.Equal("Renewal · Astrid", Cast()); Assert.Equal("The staff is recovering.", Cast()); Assert.Equal(82, Me.GetEitr());
            Me.UseEitr(80); Me.m_lookDir = new Vector3(0, -1, 1);
            // The grove is refused with 2 eitr left, and its cooldown never starts.
            Assert.Equal("Not enough eitr.", Cast(true)); Assert.Equal(2, Me.GetEitr()); Assert.True(P.Data.Ready("grove", Plugin.Now));
        }

        [Fact]
        public void Familiars_UnlockByDefeats_PackFollowsExpiresNeverHurtsFriendsAndDeathSetsCooldown()
        {
            Start(); foreach (var k in new[] { "call_of_the_pack", "forest_sentinel", "ancient_roots" }) Learn("druid", k);
            Equip(DruidItems.Wildbound); Map("druid"); Click("Familiar: Wolf"); Assert.NotNull(Find("Familiar: Wolf"));
            // Hits attributed to the player and large enough to kill are what record a defeat.
            foreach (var boss in new[] { "Bjorn", "Abomination" }) Spawn(boss, 0, 40).Damage(Hit(Me, 5000));
            Assert.Contains("defeated:Bjorn", P.Data.Discoveries); Assert.Contains("defeated:Abomination", P.Data.Discoveries);
            // Clicking the button labelled Familiar: Bear stores "Abomination".
            Map("druid"); Click("Familiar: Wolf"); Click("Familiar: Bear"); Assert.Equal("Abomination", P.Data.Familiar);
            // With warden_of_the_wild learned, the Familiar: Abomination button stores "Pack".
            Learn("druid", "warden_of_the_wild"); Map("druid"); Click("Familiar: Abomination"); Assert.Equal("Pack", P.Data.Familiar);
            // The pack costs 60 eitr.
            Assert.Equal("The wild answers your call.", Cast()); Assert.Equal(40, Me.GetEitr());
            // Each pack wolf has 90 max health, against 180 for the lone wolf.
            var pack = Familiars; Assert.Equal(3, pack.Length); Assert.All(pack, w => Assert.Equal(90, w.GetMaxHealth()));
            Assert.InRange(pack[0].GetComponent<FamiliarLife>().Until - Plugin.Now, 119, 120);
            Me.transform.position = new Vector3(30, 0, 0); float far = Vector3.Distance(pack[0].transform.position, Me.transform.position);
            // Within 50 frames the first wolf closes more than 3 m toward the player's new
            // position.
            Host.Frames(50); Assert.True(Vector3.Distance(pack[0].transform.position, Me.transform.position) < far - 3);
            // A wolf's hit on its owner, and its own attack with a wall placed right in front of
            // it, are both tried.
            Me.Damage(Hit(pack[0], 20)); var wall = StandInWorld.Spawn("WoodWall", pack[0].transform.position + pack[0].GetLookDir()).GetComponent<WearNTear>(); Assert.True(((Humanoid)pack[0]).StartAttack(null, false));
            // Neither the player nor the wall loses any health.
            Assert.Equal((100f, 100f), (Me.GetHealth(), wall.m_health));
            // 12 of the 20 lands, leaving 28.
            var foe = Spawn("Skeleton", 0, 80); foe.Damage(Hit(pack[0], 20)); Assert.Equal(28, foe.GetHealth(), 3); // a pack wolf strikes at 60%
            Assert.Equal(.15f, Traverse.Create(Me.GetSkills()).Field<System.Collections.Generic.Dictionary<Skills.SkillType, float>>("m_accumulators").Value[P.Types["druid"]], 3); // and pays its owner combat experience
            // Moving Until into the past and resetting the private nextCheck forces an expiry
            // check on the next frame.
            var life = pack[1].GetComponent<FamiliarLife>(); life.Until = Plugin.Now - 1; Traverse.Create(life).Field("nextCheck").SetValue(0d);
            Host.Frames(1); Assert.False(pack[1]);
            // The cooldown is cleared first, so the 14 to 15 s measured comes from this death
            // alone.
            P.Data.Cooldowns["familiar"] = 0; pack[2].Damage(Hit(foe, 500)); Assert.InRange(P.Data.Cooldowns["familiar"] - Plugin.Now, 14, 15);
            // The refusal leaves eitr unchanged.
            float eitr = Me.GetEitr(); Assert.Equal("The staff is recovering.", Cast()); Assert.Equal(eitr, Me.GetEitr());
            // The foe is killed first, and the fall hit has no attacker at all.
            foe.Damage(Hit(Me, 5000)); Host.Frames(1); float health = Me.GetHealth(); var fall = new HitData(); fall.m_damage.m_damage = 10; Me.Damage(fall);
            Assert.Equal(health - 10, Me.GetHealth(), 3); // the pack's mark eases only its enemy's hits: not a hit without attacker once that enemy is gone
        }

        [Fact]
        public void RootInfusionIsAnEitrFood_AndTheHealStaffsGroupHealGetsTheDruidBonus()
        {
            Start(); Learn("druid", "gentle_renewal");
            var food = ObjectDB.instance.GetItemPrefab("VikingMastery_RootInfusion").GetComponent<ItemDrop>().m_itemData.Clone(); Me.GetInventory().AddItem(food);
            // Eating the infusion raises max eitr to 135.
            Assert.True(Me.ConsumeItem(Me.GetInventory(), food)); Assert.Equal(135, Me.m_maxEitr);
            var friend = StandInWorld.SpawnPlayer(2002, "Bjorg", new Vector3(0, 0, 1), local: false);
            // Equips a fresh heal staff on the caster, casts, and gives the heal two frames to
            // land.
            void GroupHeal(Player caster) { caster.EquipItem(ObjectDB.instance.GetItemPrefab("BMP_HealStaff").GetComponent<ItemDrop>().m_itemData.Clone()); Assert.True(caster.StartAttack(null, false)); Host.Frames(2); }
            // A friend's cast heals 10, from 50 to 60.
            Me.SetHealth(50); GroupHeal(friend); Assert.Equal(60, Me.GetHealth()); // a friend's heal staff
            // The player's own cast heals 11, from 60 to 71.
            GroupHeal(Me); Assert.Equal(71, Me.GetHealth(), 3); // your own cast opens the druid bonus
        }

        [Fact]
        public void ElementalSchoolsCutEitrAndBuildHeatBurnBrittleChargeAndWeave()
        {
            Start(); foreach (var k in new[] { "focused_casting", "kindling", "banked_embers", "brittle", "gathering_charge", "grounded_circuit", "verdant_reserve", "deep_roots", "staff_care" }) Learn("elemental_magic", k);
            var a = Spawn("Abomination", -4, 25); var b = Spawn("Abomination", 0, 25); var c = Spawn("Abomination", 4, 25); var at = Vector3.up * .2f;
            StatusEffect Burn(Character t) => t.GetSEMan().GetStatusEffect("Burning".GetStableHashCode());
            // Fire damage counts the health lost from 800 plus whatever fire damage the Burning
            // effect has still to deal.
            float Fire(Character t) => 800 - t.GetHealth() + (Burn(t) ? Traverse.Create(Burn(t)).Field("m_fireDamageLeft").GetValue<float>() : 0); // fire burns over time
            // The cast costs 20 × .95 = 19 and deals 60 fire.
            Assert.Equal(19, Bolt("StaffFireball", a.transform.position + at), 3); Assert.Equal(60, Fire(a), 3); // 5% off 20
            Assert.Equal(99.1f, Me.GetCurrentWeapon().m_durability, 3); // staff care: 10% less wear
            // 60 + 60 × 1.06 = 123.6.
            Assert.Equal(19, Bolt("StaffFireball", a.transform.position + at), 3); Assert.Equal(123.6f, Fire(a), 3); // kindling: 6% more on a burning target
            Learn("elemental_magic", "slow_burn");
            // 20 × (1 − .05 − .02) = 18.6.
            Assert.Equal(18.6f, Bolt("StaffFireball", b.transform.position + at), 3); // one heat stack: 2% more off
            // 60 × 1.15 = 69 fire, and the burn lasts 5.75 s.
            Assert.Equal((69f, 5.75f), (Fire(b), Burn(b).m_ttl)); // slow burn: 15% more over 15% longer
            // Each frost cast costs 5 × .95 = 4.75.
            for (int i = 0; i < 3; i++) Assert.Equal(4.75f, Bolt("StaffIceShards", c.transform.position + at), 3);
            // Three frost hits of 20 each take 800 down to 740.
            Assert.Equal(740, c.GetHealth(), 3); Me.AddEitr(100);
            // 10 × .95 = 9.5 eitr; 740 − 695.2 = 44.8 = 40 × 1.12.
            Assert.Equal(9.5f, Bolt("StaffLightning", c.transform.position + at), 3); Assert.Equal(695.2f, c.GetHealth(), 2); // brittle: the third frost cast marks, the next other hit takes 12% more
            Assert.True(PerkState.On("elemental_weave"));
            // Two unmarked bolts deal 40 each: 695.2 − 80 = 615.2.
            Bolt("StaffLightning", c.transform.position + at); Bolt("StaffLightning", c.transform.position + at); Assert.Equal(615.2f, c.GetHealth(), 2);
            // 10 × (1 − .05 − .15) = 8, and the next cast is back at 9.5.
            Assert.Equal(8, Bolt("StaffLightning", c.transform.position + at), 3); Assert.Equal(9.5f, Bolt("StaffLightning", c.transform.position + at), 3); // three charges: 15% more off, then spent
            Me.AddEitr(100); Assert.Equal(19, Bolt("StaffGreenRoots", new Vector3(0, 0, 5)), 3);
            // Exactly one growth exists, owned by player 1001.
            var root = Object.FindObjectsOfType<WildCreation>().Single(); Assert.Equal(1001, root.Owner); Assert.True(root.GetComponent<Aoe>().m_ttl > 30); // deep roots: 10% longer
            // 20 × (1 − .05 − .08) = 17.4.
            Assert.Equal(17.4f, Bolt("StaffGreenRoots", new Vector3(0, 0, 5)), 3); // nature near own growth: 8% more off
            Me.AddEitr(100); float before = Fire(b); Bolt("StaffFireball", b.transform.position + at); Bolt("StaffFireball", b.transform.position + at);
            // The second fireball deals 69 × 1.06 = 73.14, and the burn keeps its 5.75 s.
            Assert.Equal(before + 69 + 73.14f, Fire(b), 2); Assert.Equal(5.75f, Burn(b).m_ttl); // slow burn on a burning target: only the new fire grows, the burn lasts no longer
        }

        [Fact]
        public void BloodShields_CostLessHealthRunUpDebtAbsorbMoreAndHealWhenTheyBreak()
        {
            Start(); foreach (var k in new[] { "measured_bleeding", "sanguine_shelter", "mending_thread", "crimson_covenant", "ritual_reserve" }) Learn("blood_magic", k);
            // Two frames let the shield apply, and eitr reads 90.8.
            Equip("StaffShield"); Assert.True(Me.StartAttack(null, false)); Host.Frames(2); Assert.Equal(90.8f, Me.GetEitr(), 3); // ritual reserve above 60% health
            // The shield takes 9.5 health, and that amount is recorded as blood debt.
            Assert.Equal(90.5f, Me.GetHealth(), 3); Assert.Equal(9.5, P.Data.BloodDebt, 3);
            var shield = Me.GetSEMan().GetStatusEffects().OfType<SE_Shield>().Single(); Assert.Equal(54, Traverse.Create(shield).Field("m_totalAbsorbDamage").GetValue<float>(), 3);
            // Six pulses clear 6 of the debt while health stays at 90.5.
            Pulse(6); Assert.Equal(90.5f, Me.GetHealth(), 3); Assert.Equal(3.5, P.Data.BloodDebt, 3); // the mending thread pays the debt first
            // Clearing BloodDebtUntil and setting health to 30 prepare the break test.
            P.Data.BloodDebtUntil = 0; Me.SetHealth(30); var foe = Spawn("Skeleton", 0, 60);
            // 60 − 54 = 6 gets through: 30 − 6 = 24.
            Me.Damage(Hit(foe, 60)); Assert.Equal(24, Me.GetHealth(), 3); // 54 absorbed, then it breaks
            // 10 × .9 = 9: 24 − 9 = 15.
            Me.Damage(Hit(foe, 10)); Assert.Equal(15, Me.GetHealth(), 3); // blood guard: 10% less
            Pulse(5); Assert.Equal(21, Me.GetHealth(), 3); // 6% over 5 s (the mending thread was recent)
        }

        [Fact]
        public void Skeletons_AreTaggedStrengthenedHealedOutOfCombatAndRevivedOnce()
        {
            Start(); foreach (var k in new[] { "bound_bones", "grave_armaments", "unbroken_service", "deathless_retinue" }) Learn("blood_magic", k);
            Equip("StaffSkeleton"); Me.m_lookDir = new Vector3(0, -1, 2); Assert.True(Me.StartAttack(null, false)); Host.Frames(15);
            var bones = Character.GetAllCharacters().Single(c => c.GetComponent<SummonRecovery>());
            // The owner's id sits in the summon's ZDO under vs_blood_owner; the summon has 44
            // health and is tamed.
            Assert.Equal((1001L, 44f, 44f, true), (bones.GetComponent<ZNetView>().GetZDO().GetLong("vs_blood_owner"), bones.GetMaxHealth(), bones.GetHealth(), bones.IsTamed()));
            // The skeleton takes 10.6 from a base hit of 10.
            var foe = Spawn("Skeleton", 0, 60); foe.Damage(Hit(bones, 10)); Assert.Equal(29.4f, foe.GetHealth(), 3);
            // Resetting the private next field forces a recovery check on each Tick.
            var rest = Traverse.Create(bones.GetComponent<SummonRecovery>()); void Tick() { rest.Field("next").SetValue(0d); Host.Frames(1); }
            // 44 − 14 = 30, with no healing while in combat.
            bones.Damage(Hit(foe, 14)); Tick(); Assert.Equal(30, bones.GetHealth(), 3);
            // Ten seconds out of combat heals 0.44, which is 1% of 44.
            rest.Field("lastCombat").SetValue(Plugin.Now - 10); Tick(); Assert.Equal(30.44f, bones.GetHealth(), 3);
            // The lethal hit leaves the summon alive at 6.6.
            bones.Damage(Hit(foe, 100)); Assert.False(bones.IsDead()); Assert.Equal(6.6f, bones.GetHealth(), 3);
            // 5 × .8 = 4: 6.6 − 4 = 2.6.
            bones.Damage(Hit(foe, 5)); Assert.Equal(2.6f, bones.GetHealth(), 3); // 20% less for a few seconds
            // The second lethal hit kills, so the revival happens only once.
            bones.Damage(Hit(foe, 100)); Assert.True(bones.IsDead());
        }
    }
}
