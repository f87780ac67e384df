/*
 * Scripted play-throughs check level objects, enemies, lighting, rumble and achievements. Each
 * fact hands GameDriver.Run a step sequence built with the Play helpers: Start a level, move with
 * RunTo, Hold and Release, wait with Until or Frames, and act or assert inside Do. Private game
 * state is read and written through the F, Static, Get and Call reflection helpers. Locals
 * captured by the lambdas carry values from one step to a later one. Some runs take a save folder
 * from SaveFolder, and the achievement test passes the same folder to two runs so that the second
 * run starts from what the first one saved.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using antipole;
using Xunit;
using static platform_xna.Tests.Play;

namespace platform_xna.Tests
{
    /// <summary>The level objects in play, each in the room that holds it (issue 7), and their rules.</summary>
    public class WorldTests
    {
        [Fact]
        public void AWalkerHurtsThePlayerAndTwoShotsKillItDroppingHealth()
        {
            // Health and the kill count are taken after the player stops, so each later check
            // compares against those values rather than fixed numbers.
            int health = 0, kills = 0;
            Enemy walker = null;
            // The walker must still be present after its health first drops below 2, so one shot
            // does not kill it. The drop rate is forced to 100 only after that shot, so the final
            // kill is certain to leave a HealthRefill within 10 frames.
            GameDriver.Run(d => Seq(Start(2), RunTo(320), Jump(), Land(), RunTo(600), Stop(),
                Do(() => { health = P.GetHealth(); kills = Var("player_kills"); }),
                Until(() => P.GetHealth() < health, 900, "the walker hits"),
                Do(() => walker = All<Enemy>().Single()),
                ShootUntil(() => walker.GetHealth() < 2),
                Do(() => Assert.Contains(walker, All<Enemy>())),
                Do(() => SetDropRate(walker, 100)),
                ShootUntil(() => !All<Enemy>().Any()),
                Do(() => Assert.Equal(kills + 1, Var("player_kills"))),
                Until(() => All<CollectibleItem>().Any(), 10, "the drop"),
                Do(() => Assert.Contains(All<CollectibleItem>(), i => F<object>(i, "m_Type").ToString() == "HealthRefill"))));
        }

        /// <summary>The drop is random at the shipped rate; a rate of 100 makes it certain.</summary>
        static void SetDropRate(Enemy enemy, float rate)
        {
            // The array of per-state settings is read from the enemy, and DropRate is set on every
            // entry, so the drop happens whichever AI state the walker is in when it dies.
            System.Array states = F<System.Array>(enemy, "m_AIStates");
            for (int i = 0; i < states.Length; i++)
            {
                object state = states.GetValue(i);
                state.GetType().GetField("DropRate").SetValue(state, rate);
                // If the element type is a struct, GetValue returns a boxed copy, and the new rate
                // would be lost unless that copy is written back into the array.
                states.SetValue(state, i);
            }
        }

        [Fact]
        public void APopOfMoreStatesThanAreStackedKillsTheEnemy()
        {
            // The walker starts at state index 0. A pending change that pops one state therefore
            // removes more states than the stack holds, and within 10 frames the walker must be
            // dying or gone.
            Enemy walker = null;
            GameDriver.Run(d => Seq(Start(2), Do(() =>
                {
                    walker = All<Enemy>().Single();
                    Assert.Equal(0, F<int>(walker, "m_currStateIndex"));
                    typeof(Enemy).GetField("m_ChangingAI", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                        .SetValue(walker, PopThought(1));
                }),
                Until(() => F<bool>(walker, "m_dying") || !All<Enemy>().Contains(walker), 10, "the enemy dies")));
        }

        /// <summary>A settings row's next_ai "pop&lt;n&gt;" as Enemy reads it: one thought, popping n states.</summary>
        static object PopThought(int n)
        {
            // Only non-public lookup is needed for the nested types; their fields are found by
            // plain GetField, which sees public instance fields.
            const System.Reflection.BindingFlags Private = System.Reflection.BindingFlags.NonPublic;
            Type thought = typeof(Enemy).GetNestedType("Thought", Private);
            object pop = Activator.CreateInstance(thought);
            thought.GetField("how").SetValue(pop, Enum.Parse(typeof(Enemy).GetNestedType("AIVal", Private), "POP"));
            thought.GetField("newAI").SetValue(pop, n);
            // Thought is not visible to this code, so List<Thought> is built at run time with
            // MakeGenericType and filled through the non-generic IList.
            IList thoughts = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(thought));
            thoughts.Add(pop);
            // The true argument lets Activator use a non-public parameterless constructor of
            // NextAI.
            object next = Activator.CreateInstance(typeof(Enemy).GetNestedType("NextAI", Private), true);
            next.GetType().GetField("Thoughts").SetValue(next, thoughts);
            return next;
        }

        [Fact]
        public void LavaKillsAWalkerAsAnEnviroKillAndKillsThePlayer()
        {
            // The walker's death in lava must add exactly one to enviro_kills. The player then
            // walks right into the lava and must die with X between columns 16 and 19, which is
            // 512 to 608 px.
            int kills = 0;
            GameDriver.Run(d => Seq(Start(2, "level2/lava"), Do(() => kills = Var("enviro_kills")),
                Until(() => !All<Enemy>().Any(), 600, "the walker dies"),
                Do(() => Assert.Equal(kills + 1, Var("enviro_kills"))),
                Hold(Pad.Right), Until(() => P.IsDying(), 300, "the player dies"),
                Do(() => Assert.InRange(X, 16 * 32, 19 * 32))));
        }

        [Fact]
        public void ALitLaserBeamTurnsAWalkerBack()
        {
            // front holds the largest value of the walker's X + 16 seen before it turns. It must
            // land within 3 px to the left of the beam's X, so the walker turns at the beam and
            // not anywhere else.
            float front = 0;
            Enemy walker = null;
            LaserEmitter beam = null;
            GameDriver.Run(d => Seq(Start(3), Do(() =>
                {
                    walker = All<Enemy>().Single();
                    // The level has exactly one upward emitter; Single throws if it has none or
                    // more than one.
                    beam = All<LaserEmitter>().Single(l => F<object>(l, "m_Direction").ToString() == "Up");
                }),
                Until(() => { front = Math.Max(front, walker.GetX() + 16); return walker.m_VX < 0; }, 120, "the walker turns"),
                Do(() =>
                {
                    Assert.True(beam.IsSolid(), "the beam is lit");
                    Assert.InRange(front, beam.GetX() - 3, beam.GetX());
                })));
        }

        [Fact]
        public void EachLaserGatePairsWithItsOwnReceiverAndItsBeamEndsThere()
        {
            // first is the level's own left-facing gate. emitter and receiver form a second gate
            // built here in row 15, so the test can check that they pair with each other and not
            // with the first gate.
            LaserEmitter first = null, emitter = null, receiver = null, up = null;
            GameDriver.Run(d => Seq(Start(3), Do(() =>
                {
                    first = All<LaserEmitter>().Single(l => F<object>(l, "m_Direction").ToString() == "Left");
                    up = All<LaserEmitter>().Single(l => F<object>(l, "m_Direction").ToString() == "Up");
                    emitter = Gate(LaserEmitter.Direction.Left, 2);
                    receiver = Gate(LaserEmitter.Direction.Right, 6);
                }), Frames(3), Do(() =>
                {
                    Assert.NotNull(F<LaserEmitter>(first, "m_Other"));
                    Assert.Same(receiver, F<LaserEmitter>(emitter, "m_Other"));
                    // 4 * 32 + 31 = 159, the last pixel of column 4, so the beam from column 2
                    // stops short of the receiver in column 6.
                    Assert.Equal(4 * 32 + 31, emitter.GetBoundingBox().x2);
                }),
                Until(() => F<bool>(up, "m_LaserEnabled") && Main.GetRoom().GetCameraY() != 0, 200, "the vertical beam lit, the view scrolled"),
                Wait(1), Do(() =>
                {
                    Rectangle strip = F<Rectangle>(up, "m_LightDrawBox");
                    // The light strip's bottom must sit 16 px below the receiver's screen Y, which
                    // is its world Y minus camera Y, with a tolerance of 1.
                    Assert.Equal((int)(F<LaserEmitter>(up, "m_Other").GetY() - Main.GetRoom().GetCameraY()) + 16, strip.Bottom, 1f);
                })));

            // A second left-right gate at row 15, placed as Room.LoadLevel places laser objects.
            static LaserEmitter Gate(LaserEmitter.Direction dir, int x)
            {
                LaserEmitter laser = ObjectFactory.CreateLaserEmitter();
                laser.Init(Main.GetRoom());
                laser.SetPos(x * 32, 15 * 32);
                laser.UseSettings(0);
                laser.SetDirection(dir);
                Main.AddObject(laser);
                return laser;
            }
        }

        /// <summary>
        /// Reads m_Closed from the level's single Barrier; Single throws unless exactly one Barrier
        /// exists.
        /// </summary>
        static bool DoorClosed => F<bool>(All<Barrier>().Single(), "m_Closed");

        [Fact]
        public void BreakingTheLightBeamOpensTheDoor()
        {
            // The door must still be closed 30 frames in. After the player passes through the
            // beam, it must open within 60 frames and object id 70 must become active.
            GameDriver.Run(d => Seq(Start(3, "level3/lightdoor"), Frames(30), Do(() => Assert.True(DoorClosed)),
                RunTo(600), Stop(), Until(() => !DoorClosed, 60, "the door opens"),
                Do(() => Assert.True(Main.IsIDActive(70))),
                RunTo(900), Do(() => Assert.True(Coin(3, 3)))));
        }

        [Fact]
        public void ThreeShotsBreakTheDamageableCrate()
        {
            MovableObject crate = null;
            // The crate must survive down to health 1 and still exist 20 frames later. Only
            // further shots remove it, so the damage that destroys it comes from the last shot.
            GameDriver.Run(d => Seq(Start(3, "level3/crates"), RunTo(320), Stop(),
                Do(() => crate = All<MovableObject>().Single(c => c.IsDamagable())),
                ShootUntil(() => crate.GetHealth() == 1), Frames(20),
                Do(() => Assert.Contains(crate, All<MovableObject>())),
                ShootUntil(() => !All<MovableObject>().Contains(crate))));
        }

        [Fact]
        public void APushedCrateOpensTheKeyDoorAndVanishes()
        {
            MovableObject crate = null;
            // After the tunnel crate is broken, only the pushable crate remains, standing at 20 *
            // 32 = 640.
            GameDriver.Run(d => Seq(Start(3, "level3/crates"), BreakTheTunnelCrate(),
                Do(() => Assert.Equal(20 * 32, (crate = All<MovableObject>().Single()).GetX())), RunTo(20 * 32),
                Do(() => Assert.True(crate.GetX() > 21 * 32 && crate.GetX() - 32 >= X, "pushed ahead: " + crate.GetX() + " " + X)),
                Until(() => !All<MovableObject>().Any(), 600, "the crate is used"),
                Do(() => Assert.True(crate.GetX() > 26 * 32)),
                Until(() => !DoorClosed, 60, "the door opens"), RunTo(30 * 32)));
        }

        [Fact]
        public void APushedCrateShovesTheCrateInFrontAlong()
        {
            MovableObject crate = null, next = null;
            GameDriver.Run(d => Seq(Start(3, "level3/crates"), BreakTheTunnelCrate(), Do(() =>
                {
                    crate = All<MovableObject>().Single();
                    next = ObjectFactory.CreateMovableObject();
                    next.Init(Main.GetRoom());
                    // Placed at column 23 with Y 21 * 32 - 1 = 671, the same standing Y used in
                    // the jump tests, so the pushed crate runs into it along the floor.
                    next.SetPos(23 * 32, 21 * 32 - 1);
                    next.UseSettings(3030);
                    Main.AddObject(next);
                }), Hold(Pad.Right), Until(() => next.GetX() > 24 * 32, 300, "the crate in front moves"),
                Do(() => Assert.True(next.GetX() - crate.GetX() >= 64, "crates overlap: " + crate.GetX() + " " + next.GetX()))));
        }

        [Fact]
        public void ThePlatformCarriesThePlayerOverThePit()
        {
            MovingObject plat = null;
            GameDriver.Run(d => Seq(Start(4), Do(() => plat = All<MovingObject>().Single()), RunTo(120), Stop(),
                Until(() => plat.GetX() <= 262 && plat.m_VX > 0, 900, "the platform at the left"),
                Hold(Pad.A), Until(Steer, 14), Release(Pad.A),
                Until(() => Steer() || Grounded, 200, "land on the platform"),
                Release(Pad.Left, Pad.Right), Do(() => Assert.Equal(639, Y)),
                Until(() => plat.GetX() >= 730, 900, "the platform at the right"),
                Do(() => Assert.True(Y == 639 && Math.Abs(X - plat.GetX()) < 40, "carried to " + X)),
                RunTo(880), Do(() => Assert.True(Coin(4, 1)))));

            // Keeps the player over the platform while jumping on (returns false).
            bool Steer()
            {
                // Target speed is a fifth of the gap to the platform, limited to ±6. For example,
                // a 10 px gap gives 2, and a 50 px gap gives 10, which is clamped to 6.
                float want = Math.Clamp((plat.GetX() - X) * 0.2f, -6, 6);
                D.Release(Pad.Left);
                D.Release(Pad.Right);
                // Both directions are released every frame, and one is held only when speed is
                // more than 0.3 from the target; inside that band the player coasts.
                if (Math.Abs(P.m_VX - want) > 0.3f) D.Hold(P.m_VX < want ? Pad.Right : Pad.Left);
                return false;
            }
        }

        [Fact]
        public void ADirectionChangerSetsACratesSpeedOncePerContact()
        {
            MovableObject crate = null;
            DirChangeObject changer = null;
            List<float> speeds = new List<float>();
            GameDriver.Run(d => Seq(Start(3, "level3/crates"), Do(() =>
                {
                    // A changer (objectsettings 3021: right 2 px/frame) on the floor beside the
                    // pushable crate, with its object id, placed as Room.LoadLevel places one.
                    crate = All<MovableObject>().Single(c => !c.IsDamagable());
                    changer = ObjectFactory.CreateDirChangeObject();
                    changer.Init(Main.GetRoom());
                    changer.SetPos(21 * 32, 20 * 32);
                    changer.UseSettings(3021);
                    changer.SetID(crate.GetID());
                    Main.AddObject(changer);
                }),
                Until(() => crate.m_VX > 0, 10, "the crate is sent right"),
                Until(() => { speeds.Add(crate.m_VX); return speeds.Count == 6; }, 10),
                Do(() => Assert.True(crate.CollisionTest(changer) && speeds.OrderByDescending(v => v).Distinct().SequenceEqual(speeds),
                    "slowed by friction while on the changer: " + string.Join(" ", speeds)))));
        }

        [Fact]
        public void AJumpRisesTwiceAsHighInTheLowGravityRoom()
        {
            // 671 is the player's standing Y, and top tracks the smallest Y reached, which is the
            // highest point since a lower Y is higher on screen.
            float top = 671;
            GameDriver.Run(d => Seq(Start(4, "level4/lowgrav"),
                Do(() => Assert.Equal(Config.Gravity / 2, Main.GetRoom().GetGravity(X, Y), 3)),
                RunTo(400), Stop(), Hold(Pad.A),
                Until(() => { top = Math.Min(top, Y); return Y == 671 && top < 600; }, 300, "jump and land"),
                Do(() => Assert.True(671 - top > 192, "rose " + (671 - top)))));
        }

        [Fact]
        public void TheDarkRoomIsLitOnlyAroundThePlayer()
        {
            GameDriver.Run(d => Seq(Start(4, "level4/dark"), Frames(5), Do(() =>
            {
                Assert.True(Main.GetRoom().GetLightingModel().IsActive());
                // The light target is read back from the GPU after 5 frames; its alpha is the
                // darkness laid over the scene.
                RenderTarget2D target = Static<RenderTarget2D>(typeof(LightingModel), "m_LightTarget");
                Color[] pixels = new Color[target.Width * target.Height];
                target.GetData(pixels);
                // Pixel index is row * width + column. The sample is 54 px above the player's Y,
                // converted to screen coordinates by subtracting the camera offset.
                Color atPlayer = pixels[(int)(Y - 54 - Main.GetRoom().GetCameraY()) * target.Width + (int)(X - Main.GetRoom().GetCameraX())];
                Assert.True(atPlayer.A < 128, "lit at the player: " + atPlayer);
                // At row 40 and column 1200, far from the player, alpha must be 255, which is
                // fully dark.
                Assert.Equal(255, pixels[40 * target.Width + 1200].A);
            })));
        }

        [Fact]
        public void AnAchievementShowsItsNoticeAndIsListedCompleteAfterARestart()
        {
            // The saved kill count is seeded at 99, so the next kill reaches 100 and completes
            // totalplayerkills.
            string folder = SaveFolder(s => { }, a => a.m_SaveVars.Add(new Achievements.AchievementsSaveData.SaveVar { name = "player_kills", value = 99 }));
            List<string> notices = null;
            GameDriver.Run(d => Seq(Start(2, "level2/guard"), RunTo(250), Stop(), Do(() =>
                {
                    Assert.False(Achievements.IsAchievementComplete("totalplayerkills"));
                    // Holding the live notify list lets later steps see it fill and then empty.
                    notices = Static<List<string>>(typeof(Achievements), "m_NotifyList");
                }),
                ShootUntil(() => Var("player_kills") == 100), Wait(2), Do(() =>
                {
                    Assert.Equal("totalplayerkills", notices[0]);
                    Assert.NotEqual("None", Static<object>(typeof(Achievements), "m_DisplayState").ToString());
                }),
                Until(() => notices.Count == 0 && !Storage.IsRequestPending(), 300, "the notice ends")), folder);
            GameDriver.Run(d => Seq(d.StartAtTitle(), d.Choose("achievements"), Until(() => d.MenuName == "achievements", 300, "the list"), Do(() =>
            {
                IList items = F<IList>(d.Mode, "m_ListItems");
                // List items follow the order of GetAchievementNames. A completed entry shows a
                // white icon; item 0 is expected gray, meaning not complete.
                Assert.Equal(Color.White, F<Color>(items[Achievements.GetAchievementNames().IndexOf("totalplayerkills")], "iconColor"));
                Assert.Equal(Color.Gray, F<Color>(items[0], "iconColor"));
            })), folder);
        }

        [Fact]
        public void AHitRumblesThePadUnlessRumbleIsOff()
        {
            int health = 0;
            // The first run uses a default save and expects the get_hit rumble; the second run
            // disables rumble and expects none to be active.
            GameDriver.Run(d => Hit("get_hit"));
            GameDriver.Run(d => Hit(null), SaveFolder(s => s.RumbleDisabled = true));

            // health is shared by both runs through the closure and is set again at the start of
            // each run.
            IEnumerable<int> Hit(string rumble) => Seq(Start(3, "level3/spikes"), Do(() => health = P.GetHealth()), Hold(Pad.Right),
                Until(() => P.GetHealth() < health, 300, "the spike hits"), Do(() =>
                {
                    bool on = Static<int>(typeof(RumbleManager), "m_NumActiveRumbles") > 0;
                    // With at least one active rumble, its first entry's name is compared; with
                    // none, null is expected.
                    Assert.Equal(rumble, on ? Get<string>(Static<Array>(typeof(RumbleManager), "m_ActiveRumbles").GetValue(0), "name") : null);
                }));
        }

        [Fact]
        public void EnemySettingsRowsAreReadWithTheirValuesAndEvents()
        {
            GameDriver.Run(d => Seq(Wait(1), Do(() =>
            {
                // PreLoadStates fills m_PreloadedStates, keyed by settings id; exactly the five
                // ids 100, 110, 111, 120 and 130 are expected.
                Enemy.PreLoadStates();
                IDictionary states = Static<IDictionary>(typeof(Enemy), "m_PreloadedStates");
                Assert.Equal(new[] { 100, 110, 111, 120, 130 }, states.Keys.Cast<int>().OrderBy(k => k));
                foreach (string row in new[] {
                    "100 Health 2", "100 state.DropRate 25", "100 state.HTurn.when.trigger HIT_WALL",
                    "100 state.Report.data player_kills", "100 state.Report.when.trigger PLAYER_KILL",
                    "110 state.Shooting.what 111", "110 state.Shooting.when.trigger EVERY", "110 state.Shooting.when.interval 90",
                    "111 state.MaxVelocity 4", "111 state.Death.when.trigger HIT_WALL",
                    "120 Health 3", "120 state.ActivateID.what 50", "120 state.ActivateID.when.trigger DEATH",
                    "130 Light.type Spotlight", "130 state.EventsToWatchFor NEVER" })
                {
                    // Each row is id, member path and expected value. The value read at that path
                    // is written back into the same form and must match the whole row.
                    string[] cell = row.Split(' ');
                    object read = Get<object>(states[int.Parse(cell[0])], cell[1]);
                    // Strings are excluded from the list case because a string is itself
                    // IEnumerable; other collections are joined with commas.
                    Assert.Equal(row, cell[0] + " " + cell[1] + " " + (read is IEnumerable list && !(read is string) ? string.Join(",", list.Cast<object>()) : read));
                }
            })));
        }

        [Fact]
        public void AchievementConditionsCompareAsWrittenAndLevelVariablesResetEveryLevel()
        {
            GameDriver.Run(d => Seq(d.StartAtTitle(), Do(() =>
            {
                Achievements.AchievementVariable variable = new Achievements.AchievementVariable();
                // Each op is tested against 2 with the values 1, 2 and 3. For example, "<" gives
                // TFF because 1 < 2 is true while 2 < 2 and 3 < 2 are false.
                foreach ((string op, string truth) in new[] { ("=", "FTF"), ("!=", "TFT"), ("<", "TFF"), ("<=", "TTF"), (">", "FFT"), (">=", "FTT") })
                {
                    Achievements.AchievementCondition condition = new Achievements.AchievementCondition
                    {
                        variable = variable, value = 2, testCondition = (Achievements.ConditionTest)Call(typeof(Achievements), "ParseConditionTest", op),
                    };
                    Assert.Equal(op + truth, op + string.Concat(new[] { 1, 2, 3 }.Select(v => { variable.value = v; return condition.Test() ? "T" : "F"; })));
                }
                // noshotbosskill: boss_kills >= 1 and shots_fired = 0, both level variables.
                Achievements.SetVariable("boss_kills", 1);
                // With shots_fired at 1, noshotbosskill must stay incomplete even though
                // boss_kills is 1.
                Achievements.SetVariable("shots_fired", 1);
                Achievements.SetVariable("player_kills", 7);
            }), Wait(1), Do(() =>
            {
                Assert.False(Achievements.IsAchievementComplete("noshotbosskill"));
                // Starting a level resets boss_kills and shots_fired to 0, while player_kills
                // keeps 7.
                GameState.InitState(GameState.StartPoint.LevelSelect, 2, GameState.GamePlayMode.Normal);
                Assert.Equal((0, 0, 7), (Var("boss_kills"), Var("shots_fired"), Var("player_kills")));
                // boss_kills is set again after the reset, with shots_fired now 0, so after the
                // next frame the achievement is complete.
                Achievements.SetVariable("boss_kills", 1);
            }), Wait(1), Do(() =>
            {
                Assert.True(Achievements.IsAchievementComplete("noshotbosskill"));
                Storage.RequestSave();
                // The saved variables keep player_kills but not boss_kills, which resets with each
                // level.
                List<Achievements.AchievementsSaveData.SaveVar> saved = Static<Achievements.AchievementsSaveData>(typeof(Achievements), "m_SaveData").m_SaveVars;
                Assert.Contains(saved, v => v.name == "player_kills" && v.value == 7);
                Assert.DoesNotContain(saved, v => v.name == "boss_kills");
            })));
        }
    }
}
