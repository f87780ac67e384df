/*
 * Drives the real game through its title menus and checks, from its private fields, how the level
 * intro types and is skipped, how queued messages keep play paused, and that the object factory
 * reuses a freed animation. Each script yields the number of frames to wait before it resumes, so
 * every check runs between frames.
 */
using System.Collections.Generic;
using Xunit;

namespace platform_xna.Tests
{
    /// <summary>GameText, GameMessage and Pool as the game's own screens use them.</summary>
    public class FrameworkTests
    {
        /// <summary>
        /// Picks the menu items whose actions are playgame, gamemode and normalmode in turn,
        /// starting from the main menu.
        /// </summary>
        static IEnumerable<int> NewGame(GameDriver d)
        {
            foreach (int f in d.StartAtTitle()) yield return f;
            foreach (int f in d.Choose("playgame")) yield return f;
            foreach (int f in d.Choose("gamemode")) yield return f;
            foreach (int f in d.Choose("normalmode")) yield return f;
        }

        static IEnumerable<int> IntroTyping(GameDriver d)
        {
            // Polls each frame until the intro reaches its DISPLAY state, so callers start
            // counting from there.
            foreach (int f in NewGame(d)) yield return f;
            while (!(d.Mode is LevelIntro) || GameDriver.Field<object>(d.Mode, "state").ToString() != "DISPLAY") yield return 1;
        }

        [Fact]
        public void TheLevelIntroTypesOneCharacterEveryThreeFrames()
        {
            GameDriver.Run(Script);

            IEnumerable<int> Script(GameDriver d)
            {
                foreach (int f in IntroTyping(d)) yield return f;
                GameText text = GameDriver.Field<GameText>(d.Mode, "introDisplay");
                int frames = 0;
                while (!text.IsFinished())
                {
                    frames++;
                    yield return 1;
                }
                // Three frames per character, with one frame of slack: a 40-character intro must
                // finish in 119 to 121 frames.
                Assert.Equal(Properties.Resources.ResourceManager.GetString("level_intro_1").Length * 3, frames, 1.0);
            }
        }

        [Fact]
        public void APressFinishesTheIntroTextAndASecondLeavesIt()
        {
            GameDriver.Run(Script);

            IEnumerable<int> Script(GameDriver d)
            {
                foreach (int f in IntroTyping(d)) yield return f;
                GameText text = GameDriver.Field<GameText>(d.Mode, "introDisplay");
                // Ten frames in, the text is still typing; this first A completes it without
                // leaving DISPLAY.
                yield return 10;
                d.Tap(Pad.A);
                while (!text.IsFinished()) yield return 1;
                Assert.Equal("DISPLAY", GameDriver.Field<object>(d.Mode, "state").ToString());
                // Tap holds A for three frames, so waiting six lets it release before the second
                // press.
                yield return 6;
                d.Tap(Pad.A);
                while (d.Mode is LevelIntro) yield return 1;
                Assert.IsType<LevelTitle>(d.Mode);
            }
        }

        [Fact]
        public void AMessageShownDuringAnotherWaitsAndPlayResumesAfterTheLast()
        {
            GameDriver.Run(Script);

            IEnumerable<int> Script(GameDriver d)
            {
                foreach (int f in NewGame(d)) yield return f;
                // Taps A every ten frames to get through the intro screens until play starts.
                while (!(d.Mode is MainGame))
                {
                    if (d.Mode is LevelIntro) d.Tap(Pad.A);
                    yield return 10;
                }
                MainGame game = (MainGame)d.Mode;
                // Plays at least 240 frames and keeps going while paused, tapping A every sixth
                // frame to clear any message the level opens with.
                for (int i = 0; i < 240 || game.IsPaused(); i++)
                {
                    if (game.IsPaused() && i % 6 == 0) d.Tap(Pad.A);
                    yield return 1;
                }
                game.DisplayMessage("one");
                game.DisplayMessage("two");
                yield return 1;
                // One press dismisses only the front message; the second stays queued and keeps
                // the game paused.
                d.Tap(Pad.A);
                yield return 6;
                Assert.True(game.IsPaused());
                Assert.Equal("two", GameDriver.Field<Queue<string>>(GameDriver.Field<GameMessage>(game, "m_Message"), "m_Messages").Peek());
                d.Tap(Pad.A);
                yield return 6;
                Assert.False(game.IsPaused());
            }
        }

        [Fact]
        public void AnAnimationFreedThroughTheFactoryIsHandedOutAgain()
        {
            GameDriver.Run(Script);

            IEnumerable<int> Script(GameDriver d)
            {
                foreach (int f in d.StartAtTitle()) yield return f;
                Animation animation = ObjectFactory.CreateAnimation();
                // The freed animation goes back to the pool, so the next create returns that
                // instance and the one after gets another.
                ObjectFactory.FreeObject(animation);
                Assert.Same(animation, ObjectFactory.CreateAnimation());
                Assert.NotSame(animation, ObjectFactory.CreateAnimation());
            }
        }
    }
}
