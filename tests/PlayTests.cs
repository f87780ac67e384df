/*
 * Drives whole play sessions through GameDriver.Run and checks game state between scripted steps.
 * Each test builds one script by chaining steps with Seq, such as starting a level, holding or
 * pressing pad buttons, waiting with Until or Frames, and checking with Do. It then reads
 * GameState and private fields to confirm the outcome. Entrance, EntranceToHall and Hall are
 * shared starting routes that several tests reuse. The last four tests call GameState directly
 * from inside one Do step. They check level order, checkpoints and best times without playing any
 * rooms. GameState is static and shared, so each test sets up its own starting point through
 * Start, InitState or a prepared save folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.GamerServices;
using Xunit;
using static platform_xna.Tests.Play;
using SP = platform_xna.GameState.StartPoint;
using Mode = platform_xna.GameState.GamePlayMode;

namespace platform_xna.Tests
{
    /// <summary>Playing the story with the pad, its menus and its rules (issue 6).</summary>
    public class PlayTests
    {
        /// <summary>
        /// Runs the same script twice, once per difficulty, so each mode is checked from a fresh
        /// GameDriver.Run.
        /// </summary>
        [Fact]
        public void NewGameNormalOrHardStartsLevelOneWithTheHud()
        {
            GameDriver.Run(d => NewGame(d, false));
            GameDriver.Run(d => NewGame(d, true));

            // The route goes title, then playgame, then gamemode, then the difficulty choice.
            // After 65 more frames the elapsed-time text must read "0:01", which is just past one
            // second at the 60 frames per second that Finish also uses.
            static IEnumerable<int> NewGame(GameDriver d, bool hard) => Seq(d.StartAtTitle(), d.Choose("playgame"), d.Choose("gamemode"),
                d.Choose(hard ? "hardmode" : "normalmode"), WaitForPlay(), Do(() =>
                {
                    Assert.Equal((1, "intro1/entrance", hard), (GameState.CurrentLevel, RoomName, GameState.HardMode));
                    // Hard mode must pick Config.HardMaxHealth and normal mode
                    // Config.DefaultMaxHealth, and health must start full at that maximum.
                    Assert.Equal(hard ? Config.HardMaxHealth : Config.DefaultMaxHealth, GameState.MaxHealth);
                    Assert.Equal(GameState.MaxHealth, P.GetHealth());
                    Assert.NotNull(F<StatusDisplay>(Main, "m_StatusDisplay"));
                }), Frames(65), Do(() => Assert.Equal("0:01", GameState.TimeElapsedText.ToString())));
        }

        /// <summary>New game in the first room, past the rope intro and its message.</summary>
        static IEnumerable<int> Entrance() => Seq(Start(1, null, SP.NewGame),
            Until(() => !P.IsRepelling() && !F<bool>(P, "m_ShowMovementMessage") && Playing, 600, "the rope lands"));

        /// <summary>Over the ledge, the spike and the spike cells of the first room into the second.</summary>
        static IEnumerable<int> EntranceToHall() => Seq(Entrance(), RunTo(270), Jump(), Land(), JumpAt(570), JumpAt(840), ExitTo("intro1/hall"));

        /// <summary>New game from the checkpoint in the second room.</summary>
        static IEnumerable<int> Hall() => Start(1, "intro1/hall", SP.NewGame);

        /// <summary>
        /// After a death in the entrance room, the rope intro and the movement message must not
        /// show again.
        /// </summary>
        [Fact]
        public void TheRopeIntroPlaysOnceAndNotAgainAfterADeathInTheFirstRoom()
        {
            // Holding Right after landing keeps running into the spike. The Until limit of 900
            // fails the test if no death comes.
            GameDriver.Run(d => Seq(Entrance(), RunTo(270), Jump(), Land(), Hold(Pad.Right),
                Until(() => P.IsDying(), 900, "die on the spike"), Release(Pad.Right), WaitForPlay(), Do(() =>
                {
                    Assert.Equal("intro1/entrance", RoomName);
                    Assert.False(P.IsRepelling() || F<bool>(P, "m_ShowMovementMessage"));
                })));
        }

        /// <summary>
        /// Measures the running speed and the jump height.
        /// </summary>
        [Fact]
        public void ThePlayerRunsAndJumpsOverTheLedge()
        {
            // top starts at 671 and keeps the smallest Y seen, so 671 - top is how far the jump
            // rose.
            float speed = 0, top = 671;
            // speed keeps the largest P.m_VX seen on the way to X 270, and it must equal 6. For
            // the jump, if top reaches 560 then 671 - 560 = 111, which is inside the required
            // range of 100 to 120. Coin(1, 1) must also be true by then.
            GameDriver.Run(d => Seq(Entrance(), Hold(Pad.Right), Until(() => { speed = Math.Max(speed, P.m_VX); return X >= 270; }),
                Do(() => Assert.Equal(6, speed)), Hold(Pad.A),
                Until(() => { top = Math.Min(top, Y); return Grounded && top < 600; }, 120, "jump"),
                Do(() => Assert.True(671 - top > 100 && 671 - top < 120 && Coin(1, 1), "rose " + (671 - top)))));
        }

        [Fact]
        public void GravityFlipsOnlyOnceTheAbilityIsTaken()
        {
            // Before the pickup at X 560, holding RightShoulder for 20 frames must change nothing:
            // no flip, Y still 671, and a full meter. After the pickup, the "flip" animation must
            // start within 30 frames. Then Y must drop below 500 within 90, and the meter must be
            // spent.
            GameDriver.Run(d => Seq(Hall(), Hold(Pad.RightShoulder), Frames(20),
                Do(() => Assert.True(!P.m_VFlip && Y == 671 && P.GetGravityMeter() == GameState.MaxEnergy)),
                Release(Pad.RightShoulder), RunTo(300), Jump(), Land(), RunTo(560), Stop(),
                Do(() => Assert.True(GameState.HasGravityFlip)), Hold(Pad.RightShoulder),
                Until(() => F<Animation>(P, "m_Animation").GetAnimationName() == "flip", 30, "the flip animation"),
                Until(() => P.m_VFlip && Y < 500, 90, "fall upwards"),
                Do(() => Assert.True(P.GetGravityMeter() < GameState.MaxEnergy))));
        }

        [Fact]
        public void TheGunFiresOnlyOnceItIsTaken()
        {
            // Before the pickup, a press of X must leave no Projectile after 10 frames. After the
            // pickup at X 760, the animation file must be "Animation/Player" and a press must
            // create a Projectile within 10 frames.
            GameDriver.Run(d => Seq(Hall(), Press(Pad.X), Frames(10), Do(() => Assert.Empty(All<Projectile>())),
                RunTo(300), Jump(), Land(), RunTo(760), Stop(), Do(() =>
                {
                    Assert.True(GameState.HasShoot);
                    Assert.Equal("Animation/Player", F<Animation>(P, "m_Animation").GetFile());
                }),
                Press(Pad.X), Until(() => All<Projectile>().Any(), 10, "a shot")));
        }

        [Fact]
        public void UpgradesAndTheFirstCoinShowMessagesThatThePadDismisses()
        {
            int energy = 0, health = 0;
            // The maximums are read at the start so the upgrades can be checked as increases of
            // exactly Config.EnergyUpgradeAmount and Config.HealthUpgradeAmount. The health
            // upgrade must not open a message box, while the energy upgrade and the first coin do.
            GameDriver.Run(d => Seq(Hall(), Do(() => { energy = GameState.MaxEnergy; health = GameState.MaxHealth; }), Hold(Pad.Right),
                Until(() => Box.IsActive(), 120, "the energy message", false), Do(() =>
                {
                    Assert.Equal(Properties.Resources.acquired_energy_upgrade, Message);
                    Assert.Equal(energy + Config.EnergyUpgradeAmount, GameState.MaxEnergy);
                }), Dismiss(),
                Until(() => X > 300, 120, "the health upgrade", false),
                Do(() => Assert.True(GameState.MaxHealth == health + Config.HealthUpgradeAmount && !Box.IsActive())),
                Hold(Pad.A), Until(() => Box.IsActive(), 60, "the coin message", false), Release(Pad.A), Do(() =>
                {
                    Assert.Equal(Properties.Resources.coin_description, Message);
                    Assert.True(Coin(1, 2));
                }), Dismiss()));

            // The message box must have paused the game. One press of A must then close the box
            // and resume play.
            static IEnumerable<int> Dismiss() => Seq(Wait(10), Do(() => Assert.True(Main.IsPaused())), Press(Pad.A),
                Do(() => Assert.False(Box.IsActive() || Main.IsPaused())));
        }

        [Fact]
        public void WalkingOutOfTheDoorwayLoadsTheJoinedRoom()
        {
            GameDriver.Run(d => Seq(EntranceToHall(), Do(() =>
            {
                // X must be under 40 and Y must lie between 17 * 32 = 544 and 21 * 32 = 672 after
                // entering the hall. Entering the hall must also make it the last checkpoint and
                // leave exactly one Barrier.
                Assert.True(X < 40 && Y > 17 * 32 && Y < 21 * 32, "entered at " + X + "," + Y);
                Assert.Equal("intro1/hall", Static<string>(typeof(GameState), "LastCheckpoint"));
                Assert.Single(All<Barrier>());
            })));
        }

        [Fact]
        public void DyingOnSpikesRestartsAtTheLastCheckpointRoom()
        {
            // Walks back left into the entrance room and onto its spikes. InRange requires X to be
            // between 19 * 32 = 608 and 32 * 32 = 1024 when the death starts.
            GameDriver.Run(d => Seq(EntranceToHall(), Release(Pad.Right), Hold(Pad.Left),
                Until(() => RoomName == "intro1/entrance", 120, "back in the first room"),
                Until(() => P.IsDying(), 900, "die on the spikes"),
                Do(() => Assert.InRange(X, 19 * 32, 32 * 32)), Release(Pad.Left), WaitForPlay(), Do(() =>
                {
                    Assert.Equal("intro1/hall", RoomName);
                    // The restart happens in the hall, the last checkpoint, at (80, 671) with full
                    // health, and it counts as the level's first death.
                    Assert.Equal((80f, 671f, GameState.MaxHealth), (X, Y, P.GetHealth()));
                    Assert.Equal(1, GameState.LevelDeathCount);
                })));
        }

        [Fact]
        public void PauseContinuesRestartsTheLevelOrQuitsToTheTitle()
        {
            // The pause menu must open with 3 choices and pause the game, and A must close it.
            // Start, Down, A reaches ConfirmRestart, and Down, A confirms it. The restart puts
            // back level2/walker at X 80 and drops the coin already taken. Start, Down, Down, A
            // reaches ConfirmQuit, and Down, A confirms it and returns to the main menu.
            GameDriver.Run(d => Seq(Start(2, null, SP.Continue), RunTo(240), Stop(), Do(() => Assert.True(Coin(2, 1))),
                Press(Pad.Start), Do(() => Assert.True(Menu().IsActive() && Main.IsPaused() && F<int>(Menu(), "m_NumChoices") == 3)),
                Press(Pad.A), Do(() => Assert.False(Menu().IsActive() || Main.IsPaused())),
                Press(Pad.Start, Pad.Down, Pad.A), Do(() => Assert.Equal("ConfirmRestart", F<object>(Menu(), "m_State").ToString())),
                Press(Pad.Down, Pad.A), WaitForPlay(),
                Do(() => Assert.Equal(("level2/walker", 80f, false, 2), (RoomName, X, Coin(2, 1), GameState.CurrentLevel))),
                Press(Pad.Start, Pad.Down, Pad.Down, Pad.A), Do(() => Assert.Equal("ConfirmQuit", F<object>(Menu(), "m_State").ToString())),
                Press(Pad.Down, Pad.A), Until(() => d.MenuName == "mainmenu", 120, "the title")));

            // Reads the pause menu afresh from Main on each call rather than keeping one instance
            // across steps.
            static PauseMenu Menu() => F<PauseMenu>(Main, "m_PauseMenu");
        }

        [Fact]
        public void TheLevelEndShowsTheSummarySavesAndGoesOnToTheNextLevel()
        {
            // The save is only read once Storage has no request pending, so the file holds the
            // result of this level end.
            GameDriver.Run(d => Seq(Hall(), RunTo(300), Jump(), Land(), ToLevelEnd(),
                Do(() => Assert.True(F<LevelSummary>(Main, "m_LevelSummary").IsActive())),
                Until(() => !Storage.IsRequestPending()), Do(() =>
                {
                    GameState.CurrentState saved = ReadSave(GameDriver.NewSaveFolder());
                    // The best time is whole seconds, from integer division of frames by 60, and
                    // must be above 0. The same value must appear in GameState and in the file
                    // written to disk.
                    int seconds = GameState.GetFramesElapsed() / 60;
                    Assert.True(seconds > 0);
                    Assert.Equal((2, 1, seconds), (GameState.SavedLevel, GameState.LastUnlockedLevel, GameState.SavedBestTime[1]));
                    Assert.Equal((2, 1, seconds), (saved.SavedLevel, saved.LastUnlockedLevel, saved.BestTime[1]));
                    // Coins 1 to 3 of level 1 must be saved as not held, held and held. This run
                    // starts in the hall, so coin 1 is never picked up.
                    Assert.Equal(new[] { false, true, true }, Enumerable.Range(1, 3).Select(c => saved.HasItemID[GameState.GetItemIDForCoin(c, 1)]));
                }),
                LeaveSummary(), WaitForPlay(), Do(() => Assert.Equal((2, "level2/walker"), (GameState.CurrentLevel, RoomName)))));
        }

        [Fact]
        public void TheTrialEndsAfterLevelThreeWithAMessageAndTheTitle()
        {
            // In trial mode, leaving the level 3 summary must queue the end-of-demo message. A
            // dismisses it, the title follows, and level 4 stays saved.
            GameDriver.Run(d => Seq(Start(3, "level3/crates", SP.Continue), BreakTheTunnelCrate(), ToLevelEnd(), LeaveSummary(),
                Do(() => Assert.Equal(Properties.Resources.end_of_demo_message, F<Queue<string>>(Game1.ErrorMessage, "m_Messages").Peek())),
                Press(Pad.A), Until(() => d.MenuName == "mainmenu", 120, "the title"),
                Do(() => Assert.Equal(4, GameState.SavedLevel))));
        }

        [Fact]
        public void ContinueResumesAtTheSavedLevelAndMode()
        {
            // The save folder is prepared before the run, so the title loads level 2 in hard mode
            // on startup.
            string folder = SaveFolder(s => { s.SavedLevel = 2; s.LastUnlockedLevel = 1; s.GameMode = Mode.Hard; });
            GameDriver.Run(d => Seq(d.StartAtTitle(), d.Choose("playgame"), d.Choose("continue"), WaitForPlay(), Do(() =>
            {
                // Continue must keep full progress, so OneLevelMode is false, and it must give
                // both abilities even though level 1 was not played in this run.
                Assert.Equal((2, "level2/walker", false, true), (GameState.CurrentLevel, RoomName, GameState.OneLevelMode, GameState.HardMode));
                Assert.True(GameState.HasShoot && GameState.HasGravityFlip);
            })), folder);
        }

        [Fact]
        public void LevelSelectReplaysAnUnlockedLevelOnly()
        {
            // Level 3 is saved but only level 2 is unlocked.
            string folder = SaveFolder(s => { s.SavedLevel = 3; s.LastUnlockedLevel = 2; });
            // Three presses of Right must stop at level 2, the last unlocked level. Playing it as
            // a single level must leave SavedLevel at 3.
            GameDriver.Run(d => Seq(d.StartAtTitle(), d.Choose("playgame"), d.Choose("levelselect"), Until(() => d.MenuName == "levelselect", 120, "level select"),
                Press(Pad.Right, Pad.Right, Pad.Right), Do(() => Assert.Equal(2, F<int>(d.Mode, "m_LevelSelectSelectedLevel"))),
                d.Choose("playlevel"), WaitForPlay(),
                Do(() => Assert.Equal((2, "level2/walker", true, 3), (GameState.CurrentLevel, RoomName, GameState.OneLevelMode, GameState.SavedLevel)))), folder);
        }

        [Fact]
        public void AChallengeStartsOnlyOnceItsCoinsAreCollected()
        {
            string folder = SaveFolder(s =>
            {
                s.LastUnlockedLevel = 2;
                // Marks six coin IDs, starting at CoinStartID, as held.
                for (int id = GameState.CoinStartID; id < GameState.CoinStartID + 6; id++) s.HasItemID[id] = true;
            });
            GameMode title = null;
            // title keeps the mode shown after one Right press. Choosing playchallenge there must
            // leave the same mode after 30 frames, because that challenge stays locked. Left goes
            // back to the first challenge, which starts as level 30 in one-level mode.
            GameDriver.Run(d => Seq(d.StartAtTitle(), d.Choose("playgame"), d.Choose("challenges"), Until(() => d.MenuName == "challenges", 120, "challenges"),
                Press(Pad.Right), Do(() => title = d.Mode), d.Choose("playchallenge"), Wait(30), Do(() => Assert.Same(title, d.Mode)),
                Press(Pad.Left), d.Choose("playchallenge"), WaitForPlay(),
                Do(() => Assert.Equal((30, "challenge/floating_boxes", true), (GameState.CurrentLevel, RoomName, GameState.OneLevelMode)))), folder);
        }

        [Fact]
        public void OutOfTrialTheLastLevelRollsTheCreditsAndAllTargetsUnlockInfiniteMode()
        {
            // Level 4 is saved with levels 1 to 3 unlocked and a best time of 100 on each of them.
            string folder = SaveFolder(s =>
            {
                s.SavedLevel = 4;
                s.LastUnlockedLevel = 3;
                s.BestTime[1] = s.BestTime[2] = s.BestTime[3] = 100;
            });
            // The trial is switched off before the title loads. SetCheckpoint runs once the title
            // is gone, so the level starts in level4/dark. Finishing the level must unlock
            // infinite mode, and leaving the summary must show Credits. B after 70 frames returns
            // to the title.
            GameDriver.Run(d => Seq(Do(() => Guide.IsTrialMode = false), d.StartAtTitle(), d.Choose("playgame"), d.Choose("continue"),
                Until(() => !(d.Mode is TitleScreen)), Do(() => SetCheckpoint("level4/dark")), WaitForPlay(), RunTo(520), Jump(), ToLevelEnd(),
                Do(() => Assert.True(GameState.InfiniteModeUnlocked)), LeaveSummary(),
                Do(() => Assert.IsType<Credits>(d.Mode)), Wait(70), Press(Pad.B), d.Choose("playgame"), d.Choose("gamemode"),
                Until(() => d.MenuName == "gamemode", 120, "game modes"), Do(() =>
                {
                    // The game-mode menu's items are read through reflection, and one of them must
                    // carry the "infinitemode" action.
                    IList items = F<IList>(F<object>(d.Mode, "m_CurrentMenu"), "items");
                    Assert.Contains("infinitemode", items.Cast<object>().Select(i => F<string>(i, "action")));
                })), folder);
        }

        /// <summary>Plays a level as MainGame runs it: start, seconds of frames, the exit, the save.</summary>
        static void Finish(int level, int seconds)
        {
            GameState.StartLevel();
            // Calls FrameElapsed 60 times for each second, so Finish(1, 10) records 600 frames.
            for (int i = 0; i < seconds * 60; i++) GameState.FrameElapsed();
            GameState.EndLevel(level + 1);
            GameState.SaveProgress();
        }

        /// <summary>
        /// Gives CurrentLevel, NextLevel, SavedLevel and LastUnlockedLevel, in that order, for the
        /// assertions below.
        /// </summary>
        static int[] Progress => new[] { GameState.CurrentLevel, GameState.NextLevel, GameState.SavedLevel, GameState.LastUnlockedLevel };

        [Fact]
        public void LevelsFollowInTurnWhileSingleLevelsLeaveProgressAndTheTrialStopsAtThree()
        {
            GameDriver.Run(d => Seq(d.StartAtTitle(), Do(() =>
            {
                GameState.InitState(SP.NewGame, 0, Mode.Normal);
                Finish(1, 10);
                // Finishing level 1 of a new game sets the next level and the saved level to 2 and
                // unlocks level 1. BeginNextLevel then moves CurrentLevel to 2.
                Assert.Equal(new[] { 1, 2, 2, 1 }, Progress);
                GameState.BeginNextLevel();
                Assert.Equal(new[] { 2, 2, 2, 1 }, Progress);
                Assert.False(GameState.OneLevelMode);

                GameState.InitState(SP.LevelSelect, 3, Mode.Normal);
                Finish(3, 10);
                // A level-select run of level 3 sets NextLevel to 4 but leaves the saved and
                // unlocked levels at 2 and 1.
                Assert.Equal(new[] { 3, 4, 2, 1 }, Progress);
                Assert.True(GameState.OneLevelMode);

                GameState.SavedLevel = 4;
                GameState.InitState(SP.Continue, 0, Mode.Normal);
                // With the trial on, continuing from a saved level 4 starts level 3.
                Assert.Equal(3, GameState.CurrentLevel);
                // SavedLevel is set again after the trial is switched off, so the second Continue
                // starts from 4. Finishing it gives 4, 5, 4, 4.
                Guide.IsTrialMode = false;
                GameState.SavedLevel = 4;
                GameState.InitState(SP.Continue, 0, Mode.Normal);
                Finish(4, 10);
                Assert.Equal(new[] { 4, 5, 4, 4 }, Progress);
            })));
        }

        [Fact]
        public void ADeathReturnsToTheLastCheckpointRoomWithTheItemsHeldThere()
        {
            GameDriver.Run(d => Seq(d.StartAtTitle(), Do(() =>
            {
                // Uses two different coins so the state held at each checkpoint can be told apart.
                int coin1 = GameState.GetItemIDForCoin(1, 1), coin2 = GameState.GetItemIDForCoin(2, 1);
                GameState.InitState(SP.NewGame, 0, Mode.Normal);
                GameState.StartLevel();
                // Each room with a PlayerStart adds itself when it loads (Room.Init).
                GameState.AddCheckpoint("intro1/entrance");
                GameState.CollectItem(coin1);
                GameState.AddCheckpoint("intro1/hall");
                GameState.CollectItem(coin2);
                // Adding the entrance again must not become the restart point. The assertion below
                // expects the hall.
                GameState.AddCheckpoint("intro1/entrance");
                for (int i = 0; i < 180; i++) GameState.FrameElapsed();

                // MainGame.PlayerDeath, the end of its fade, the next MainGame.
                GameState.StoreTime();
                // The restart must bring back the hall, with only the items held when the hall was
                // added. Coin 1 is kept, coin 2 is dropped, and all 180 frames are kept.
                GameState.SetUseCheckpoint();
                GameState.StartLevel();
                Assert.Equal(("intro1/hall", true, false, 180), (GameState.GetLevelFile(), GameState.HasItemID[coin1], GameState.HasItemID[coin2], GameState.GetFramesElapsed()));

                // Restart from the pause menu: the level's first room, nothing held, no time.
                GameState.RestartLevel();
                // After RestartLevel, StartLevel must give the level's first room, clear both
                // coins and reset the time to 0.
                GameState.StartLevel();
                Assert.Equal(("intro1/entrance", false, false, 0), (GameState.GetLevelFile(), GameState.HasItemID[coin1], GameState.HasItemID[coin2], GameState.GetFramesElapsed()));
            })));
        }

        [Fact]
        public void ABestTimeIsKeptOnlyWhenBetterAndNeverInInfiniteMode()
        {
            GameDriver.Run(d => Seq(d.StartAtTitle(), Do(() =>
            {
                GameState.InitState(SP.LevelSelect, 2, Mode.Normal);
                // Runs of 20, 30 and 10 seconds keep best times of 20, 20 and 10, because the
                // slower 30 does not replace 20.
                Assert.Equal(new[] { 20, 20, 10 }, new[] { 20, 30, 10 }.Select(seconds =>
                {
                    Finish(2, seconds);
                    return GameState.SavedBestTime[2];
                }).ToArray());
                // Finishing in infinite mode must not record a best time, so level 1 stays at 0.
                GameState.InitState(SP.NewGame, 0, Mode.Infinite);
                Finish(1, 5);
                Assert.Equal(0, GameState.SavedBestTime[1]);
            })));
        }
    }
}
