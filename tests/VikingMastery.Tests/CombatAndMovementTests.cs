// Experience for the mod's own skills; weapon, defence and movement perks; through the game's own calls.
using System.Collections.Generic;
using System.Threading;
using HarmonyLib;
using UnityEngine;
using Xunit;
using T = UnityEngine.Vector3;
using K = Skills.SkillType;
namespace VikingMastery.Tests
{
    public class CombatAndMovementTests : GameTest
    {
        /// <summary>
        /// Unit directions for look, move and dodge vectors; Back and Fwd run along the z axis on
        /// which the foes stand.
        /// </summary>
        static readonly T Fwd = new(0, 0, 1), Back = new(0, 0, -1), Left = new(-1, 0, 0);
        /// <summary>
        /// Both values are rounded to three decimals before comparison, which absorbs float error
        /// in the expected products such as 40 * 1.02f.
        /// </summary>
        static void Eq(float expected, float actual) => Assert.Equal(expected, actual, 3);
        /// <summary>
        /// F and V read an instance field by name through Harmony's Traverse, non-public ones
        /// included, to see stagger, push, noise and stealth values that have no getter here.
        /// </summary>
        static float F(object o, string field) => Traverse.Create(o).Field<float>(field).Value;
        static T V(object o, string field) => Traverse.Create(o).Field<T>(field).Value;
        // Real seconds pass at the frames' pace (the plug-in samples once a real second).
        static void Wait(double seconds) { for (double end = Plugin.Now + seconds; Plugin.Now < end; Thread.Sleep(20)) Host.Frames(1); }
        // A creature of the world in front of the player that does not look around: unaware, passive.
        readonly Dictionary<Character, T> home = new();
        /// <summary>
        /// The spawn point goes into home so Stand can put each foe back after a blow; zero view
        /// range and a look toward negative z leave a foe at positive z facing the origin, where
        /// Stand places Me.
        /// </summary>
        Humanoid Foe(string prefab, float x = 0, float z = 1.5f) { var at = new T(x, 0, z); var c = StandInWorld.Spawn(prefab, at).GetComponent<Humanoid>(); home[c] = at; c.GetComponent<BaseAI>().m_viewRange = 0; c.m_lookDir = Back; return c; }
        // Before each blow both stand their ground again (no knock-back).
        void Stand() { Me.transform.position = T.zero; foreach (var f in home) if (f.Key) f.Key.transform.position = f.Value; }
        /// <summary>
        /// The equipped item has only a skill type and slash damage set.
        /// </summary>
        void Arm(K skill, float slash) => Me.EquipItem(new ItemDrop.ItemData { m_shared = new() { m_skillType = skill, m_damages = new() { m_slash = slash } } });
        // One swing once the last has ended: damage done and stamina used.
        (float dmg, float st) Swing(Character foe, bool secondary = false) { Host.Frames(40); Stand(); float h = foe.GetHealth(), s = Me.GetStamina(); Assert.True(Me.StartAttack(foe, secondary)); return (h - foe.GetHealth(), s - Me.GetStamina()); }
        /// <summary>
        /// Applies a hit straight through Damage instead of an attack and reports the health the
        /// target lost; the dodgeable flag is what the dodge test varies.
        /// </summary>
        static float Hit(Character target, Character by, Skills.SkillType skill, float slash = 10, bool dodgeable = true)
        { var h = new HitData { m_skill = skill, m_dodgeable = dodgeable }; h.m_damage.m_slash = slash; h.SetAttacker(by); float before = target.GetHealth(); target.Damage(h); return before - target.GetHealth(); }
        /// <summary>
        /// The counterpart of Swing: the foe attacks and the health Me lost is returned, with no
        /// frames advanced first, so callers wait themselves when a cooldown matters.
        /// </summary>
        float Struck(Humanoid foe) { Stand(); float h = Me.GetHealth(); Assert.True(foe.StartAttack(Me, false)); return h - Me.GetHealth(); }

        [Fact]
        public void OwnSkillsGainExperienceAndTheNextCreditRaisesTheTree()
        {
            Start(0);
            // Total experience is the triangular sum up to the current level plus the accumulator:
            // level 2 with 1.25 accumulated gives 2 * 3 / 2 + 1.25 = 4.25.
            float Xp(string tree) { var s = Me.GetSkills(); var k = P.Types[tree]; int l = (int)s.GetSkillLevel(k); return l * (l + 1) / 2f + Traverse.Create(s).Field<Dictionary<K, float>>("m_accumulators").Value.GetValueOrDefault(k); }
            var bush = StandInWorld.Spawn("Pickable_Raspberry", new T(1, 0, 1)).GetComponent<Pickable>();
            // The second Interact on the picked bush fails, so the half point of foraging comes
            // from a single pick.
            Assert.True(bush.Interact(Me, false, false)); Assert.False(bush.Interact(Me, false, false)); Assert.Equal(.5f, Xp("foraging"));
            // A 500 m move followed by one frame must grant at least two exploration points.
            float land = Xp("exploration"); Me.transform.position = new T(500, 0, 0); Host.Frames(1); Assert.True(Xp("exploration") >= land + 2);
            Me.transform.position = T.zero;
            var wolf = StandInWorld.Spawn("Wolf", new T(3, 0, 0)); var tame = wolf.GetComponent<Tameable>();
            tame.Tame(); tame.Tame(); Assert.Equal(3f, Xp("animal_husbandry"));
            StandInWorld.Spawn("RawMeat", new T(3, 0, 1)); Host.Frames(1); Assert.Equal(3.25f, Xp("animal_husbandry")); // the tame eats: feeding xp, tender set
            wolf.GetComponent<Procreation>().Procreate(); Assert.Equal(4.25f, Xp("animal_husbandry")); // a birth to the tender
            var mead = new GameObject("MeadBaseTasty").AddComponent<ItemDrop>(); mead.m_itemData.m_dropPrefab = mead.gameObject; mead.m_itemData.m_shared.m_name = "$item_meadbasetasty";
            // Frame(3) advances game time by three seconds in one step, with the recipe set on the
            // first InventoryGui.
            var recipe = ScriptableObject.CreateInstance<Recipe>(); recipe.m_item = mead; Object.FindObjectsOfType<InventoryGui>()[0].m_craftRecipe = recipe; StandInEngine.Frame(3); Assert.Equal(.5f, Xp("alchemy")); // a mead crafted
            var ship = StandInWorld.Spawn("Ship", T.zero).GetComponent<Ship>(); ship.m_speed = Ship.Speed.Full; EnvMan.instance.m_windDir = Fwd;
            // Parenting to the ship makes the position follow it, since a child's world position
            // adds its parent's.
            Me.StartDoodadControl(ship); Me.transform.SetParent(ship.transform);
            // Checked before the sailing loop, so the later rise to level 2 can only come from the
            // sample that loop waits for.
            Assert.Equal(0, P.Data.Get("animal_husbandry").HighestLevel);
            // Polls one frame per 20 ms sleep for at most three real seconds, stopping as soon as
            // any sailing experience appears.
            for (double end = Plugin.Now + 3; Plugin.Now < end && Xp("sailing") == 0; Thread.Sleep(20)) Host.Frames(1);
            Assert.InRange(Xp("sailing"), .1f, 2); // the first 64 m cell sailed
            Assert.Equal(2, P.Data.Get("animal_husbandry").HighestLevel); // 4.25 xp is level 2, credited by the next sample
        }

        [Fact]
        public void WeaponPerksChangeDamageStaminaAndGrantKillBonuses()
        {
            Start(); Arm(K.Axes, 20); var bear = Foe("Bear");
            // A plain swing of the 20-slash axe does 40 and costs 10 stamina; the later ratios are
            // measured against these.
            var plain = Swing(bear); Eq(40, plain.dmg); Eq(10, plain.st);
            LearnAll("axes", "efficient_strikes", "efficient_strikes", "blood_rhythm", "unbroken_assault");
            var b = Swing(bear); Eq(40 * 1.02f, b.dmg); Eq(9, b.st); // one rhythm stack, 10% cheaper
            Eq(40 * 1.04f, Swing(bear).dmg);
            // The skeleton stands behind at z -1.5, so Me turns back to face and kill it.
            var skeleton = Foe("Skeleton", 0, -1.5f); Me.m_lookDir = Back; Swing(skeleton); Assert.True(skeleton.IsDead());
            // 10 stamina less 35% is 6.5: the 10% of efficient strikes plus the kill's 30% would
            // make 40%, over the cap.
            Me.m_lookDir = Fwd; Eq(6.5f, Swing(bear).st); // the kill cuts 30% more, capped at 35%
        }

        [Fact]
        public void MultiTargetSplitEasesAndChainsAdvanceOncePerCast()
        {
            Start(); Arm(K.Axes, 20); var a = Foe("Bear", -.5f); var b = Foe("Bear", .5f);
            // Two bears side by side share the blow: 40 / 1.5 ≈ 26.67 each, and the second bear,
            // which had 300 health, shows the same loss.
            float split = Swing(a).dmg; Eq(40 / 1.5f, split); Eq(split, 300 - b.GetHealth());
            LearnAll("axes", "wide_hew", "blood_rhythm");
            Eq(split * 1.12f, Swing(a).dmg); // split 1.5 eased to 1.36 (x1.1), one stack +2%: Damage(.12)/1.1
            Eq(split * 1.14f, Swing(a).dmg); // two stacks: one per cast, not per target
        }

        [Fact]
        public void PerksNeedTheLocalPlayersHitOnAnUntamedEnemyAndTheirCondition()
        {
            Start(); LearnAll("knives", "unseen_edge", "silent_hunter"); LearnAll("axes", "press_the_wound"); LearnAll("clubs", "heavy_contact", "clear_space");
            var wolf = Foe("Wolf"); var other = Foe("Skeleton", 5);
            Eq(10.8f, Hit(wolf, Me, K.Knives)); // unaware enemy
            Eq(10, Hit(wolf, other, K.Knives)); // not the local player's hit
            Eq(10, Hit(wolf, Me, K.Axes)); // wolf above 40% health
            // A 20-slash hit from the other foe brings the wolf under the health threshold, so
            // Me's axe hit now gets the 8%.
            Hit(wolf, other, K.None, 20); Eq(10.8f, Hit(wolf, Me, K.Axes));
            // Once tamed, the wolf no longer counts as an enemy and the knife bonus is gone.
            wolf.GetComponent<Tameable>().Tame(); Eq(10, Hit(wolf, Me, K.Knives));
            var lox = Foe("Lox", 0, -1.5f); lox.m_lookDir = Fwd; Me.m_lookDir = Back; Arm(K.Clubs, 20);
            // Stagger and push are read before the secondary swing so only what that swing adds is
            // compared.
            float stagger = F(lox, "m_staggerDamage"); T push = V(lox, "m_pushForce");
            // The stagger added is 8% above the damage dealt, and the push grows by 22.
            var hit = Swing(lox, true); Eq(hit.dmg * 1.08f, F(lox, "m_staggerDamage") - stagger); Eq(22, (V(lox, "m_pushForce") - push).magnitude);
            // A 20-slash knife cut does 40 * 1.08 = 43.2, and health is read after it so the bleed
            // is measured alone.
            Arm(K.Knives, 20); float cut = Swing(lox).dmg, health = lox.GetHealth(); Eq(40 * 1.08f, cut);
            // After 1.5 real seconds the first tick has landed: 12% of the 40 over six ticks is
            // 0.8.
            Wait(1.5); Assert.Equal(40 * .12f / 6, health - lox.GetHealth(), 2); // the bleed's first tick
        }

        [Fact]
        public void BlockingParryPowerPushAndLastRampart()
        {
            Start(); var wolf = Foe("Wolf");
            // Twenty frames with the guard up before the first blocked strike, with stamina and
            // push recorded just before it.
            Me.m_blocking = true; Host.Frames(20); float st = Me.GetStamina(); T push = V(Me, "m_pushForce");
            // Baseline block: 12 damage gets through, 10 stamina is spent, and the push is 20.
            Eq(12, Struck(wolf)); Eq(10, st - Me.GetStamina()); Eq(20, (V(Me, "m_pushForce") - push).magnitude);
            LearnAll("blocking", "steady_guard", "steady_guard", "planted_feet", "opening_found", "light_on_the_shield", "braced_shield", "recover_formation", "last_rampart");
            // Lowering the guard for 30 frames and raising it again restarts the block, so the
            // next strike meets the parry that the comment below names.
            Me.m_blocking = false; Host.Frames(30); Me.m_blocking = true; st = Me.GetStamina(); push = V(Me, "m_pushForce"); float stagger = F(Me, "m_staggerDamage");
            // With the perks the blocked strike passes only 4, and the push drops to 15.
            Eq(4, Struck(wolf)); Eq(8.4f - 5, st - Me.GetStamina()); Eq(15, (V(Me, "m_pushForce") - push).magnitude);
            Eq(4 * .9f, F(Me, "m_staggerDamage") - stagger); // parry: double power, cheaper, lighter push, guard
            // 12 * 1.08 = 12.96 damage for a swing costing 8.5 stamina.
            var fist = Swing(wolf); Eq(12 * 1.08f, fist.dmg); Eq(8.5f, fist.st); // opening found, measured answer
            // After 80 more frames of blocking the strike passes 20 - 8.64 = 11.36.
            Me.m_blocking = true; Host.Frames(80); Eq(20 - 8 * 1.08f, Struck(wolf)); // braced after a second of blocking
            // A 20-slash blow with stagger multiplier 3 staggers Me; it is then made blockable,
            // and each later hit uses a clone of it.
            var blow = new HitData { m_staggerMultiplier = 3 }; blow.m_damage.m_slash = 20; blow.SetAttacker(wolf); Me.Damage(blow); Assert.True(Me.IsStaggering()); blow.m_blockable = true;
            // 17 of 20 gets through, so last rampart takes 3 off the failed block.
            float hp = Me.GetHealth(); Me.Damage(blow.Clone()); Eq(17, hp - Me.GetHealth()); // the staggered block fails: last rampart
            hp = Me.GetHealth(); Me.Damage(blow.Clone()); Eq(20, hp - Me.GetHealth()); // once per 30 s
        }

        [Fact]
        public void DodgeOpensTheEvadeWindowOnlyOnDodgeableHitsWhileInvincible()
        {
            // fist is twice the unarmed weapon's blunt damage, the base for the final swings.
            Start(); Me.m_maxStamina = 100; Me.AddStamina(50); var wolf = Foe("Wolf"); float fist = Me.m_unarmedWeapon.m_shared.m_damages.m_blunt * 2;
            // A plain dodge to the left costs 10 stamina.
            float st = Me.GetStamina(); Me.Dodge(Left); Eq(10, st - Me.GetStamina());
            LearnAll("dodge", "light_feet", "light_feet", "quick_recovery", "quick_recovery", "break_away", "low_profile", "untouched", "counterstep");
            // With the perks the same dodge costs 8.4.
            Host.Frames(40); st = Me.GetStamina(); Me.Dodge(Left); Eq(8.4f, st - Me.GetStamina());
            float stagger = F(Me, "m_staggerDamage"); Assert.Equal(10, Hit(Me, wolf, K.None, 10, false)); Eq(10, F(Me, "m_staggerDamage") - stagger); // not dodgeable: no guard
            for (int i = 0; i < 2; i++)
            {
                // Each pass sleeps 210 ms so real time moves on, then dodges and takes a strike
                // that must do no damage; an undodgeable hit right after adds 9 stagger instead of
                // 10.
                Host.Frames(40); Thread.Sleep(210); Stand(); Me.Dodge(Left); Assert.Equal(0, Struck(wolf));
                stagger = F(Me, "m_staggerDamage"); Hit(Me, wolf, K.None, 10, false); Eq(9, F(Me, "m_staggerDamage") - stagger);
            }
            // Moving forward for a frame gives 4 * 1.14 = 4.56 on z.
            Me.m_moveDir = Fwd; Host.Frames(1); Eq(4 * 1.14f, Me.GetVelocity().z); Me.m_moveDir = T.zero; // dodge speed, break away
            // The first swing does fist * 1.21, the second only fist * 1.06.
            Eq(fist * 1.21f, Swing(wolf).dmg); Eq(fist * 1.06f, Swing(wolf).dmg); // untouched spent once
        }

        [Fact]
        public void RunJumpSwimSneakAndFall()
        {
            Start(); Me.m_moveDir = Fwd;
            (float st, float v, float noise, float stealth) Move(bool run, bool swim, bool crouch)
            { Me.m_run = run; Me.m_swimming = swim; Me.m_crouch = crouch; Host.Frames(1); float s = Me.GetStamina(); Host.Frames(1); var r = (s - Me.GetStamina(), Me.GetVelocity().z, F(Me, "m_noise"), F(Me, "m_stealthFactor")); Me.m_run = Me.m_swimming = Me.m_crouch = false; Host.Frames(1); return r; }
            // Stamina spent by one jump, then 60 frames to land.
            float Jump() { float s = Me.GetStamina(); Me.Jump(); s -= Me.GetStamina(); Host.Frames(60); return s; }
            // Healing first and dropping from y 10 for 80 frames gives the health lost in one
            // fall.
            float Fall() { Me.Heal(100); Me.transform.position = new T(0, 10, 0); float h = Me.GetHealth(); Host.Frames(80); return h - Me.GetHealth(); }
            // Every baseline is taken before any perk is learned.
            var run = Move(true, false, false); var swim = Move(false, true, false); var sneak = Move(false, false, true); float jump = Jump(), fall = Fall();
            LearnAll("run", "steady_pace", "steady_pace", "quick_start"); LearnAll("jump", "light_jumps", "light_jumps", "soft_landing", "soft_landing", "break_the_fall", "roll_through");
            LearnAll("swim", "strong_strokes", "strong_strokes", "smooth_glide", "smooth_glide"); LearnAll("sneak", "quiet_breathing", "quiet_breathing", "low_silhouette", "low_silhouette", "soft_step", "crouched_travel");
            // Running costs 10% less stamina and goes 5% faster.
            var r = Move(true, false, false); Eq(run.st * .9f, r.st); Eq(run.v * 1.05f, r.v);
            r = Move(false, true, false); Eq(swim.st * .84f, r.st); Eq(swim.v * 1.06f, r.v);
            // Sneaking costs 16% less stamina, goes 5% faster, and lowers noise and stealth factor
            // by 10%.
            r = Move(false, false, true); Eq(sneak.st * .84f, r.st); Eq(sneak.v * 1.05f, r.v); Eq(sneak.noise * .9f, r.noise); Eq(sneak.stealth * .9f, r.stealth);
            // A jump costs 16% less, and a dodge right after landing costs 8.5.
            Eq(jump * .84f, Jump()); float st = Me.GetStamina(); Me.Dodge(Left); Eq(8.5f, st - Me.GetStamina()); // roll through after landing (TravelPerks)
            // The first fall with perks loses 65% of the baseline, the second, within the minute,
            // 80%.
            Eq(fall * .65f, Fall()); Eq(fall * .8f, Fall()); // break the fall once a minute
        }

        [Fact]
        public void MovementPerksKeepTheirConditions()
        {
            Start(); LearnAll("run", "light_gear", "light_gear", "road_legs"); LearnAll("sneak", "soft_step"); LearnAll("swim", "last_stroke");
            Me.m_moveDir = Fwd; Host.Frames(1); Eq(15, F(Me, "m_noise")); // soft step only while sneaking
            // A -0.2 movement modifier slows to 4 * 0.84 = 3.36: the 20% penalty is eased to 16%.
            Me.EquipItem(new ItemDrop.ItemData { m_shared = new() { m_movementModifier = -.2f } }); Host.Frames(1); Eq(4 * .84f, Me.GetVelocity().z);
            // A +0.1 modifier gives the full 4 * 1.1 = 4.4.
            Me.m_rightItem.m_shared.m_movementModifier = .1f; Host.Frames(1); Eq(4 * 1.1f, Me.GetVelocity().z); // a bonus is not scaled
            // plain is one frame of running stamina with no road legs yet.
            Me.m_run = true; Host.Frames(1); float s = Me.GetStamina(); Host.Frames(1); float plain = s - Me.GetStamina();
            // Setting the run start and last combat 6 s back meets the 5 s condition without
            // waiting.
            PerkState.RunStarted = Plugin.Now - 6; P.LastCombat = Plugin.Now - 6; s = Me.GetStamina(); Host.Frames(1); Eq(plain * .92f, s - Me.GetStamina()); // road legs after 5 s running
            P.LastCombat = Plugin.Now; s = Me.GetStamina(); Host.Frames(1); Eq(plain, s - Me.GetStamina()); // not right after combat
            // While swimming, the first full stamina spend leaves 10.
            Me.m_run = false; Me.m_swimming = true; Host.Frames(1); Me.UseStamina(Me.GetStamina()); Eq(10, Me.GetStamina());
            Me.UseStamina(Me.GetStamina()); Eq(0, Me.GetStamina()); // last stroke once per 90 s
        }
    }
}
