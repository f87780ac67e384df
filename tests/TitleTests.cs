/*
 * Tests the title screen and its menus, from the first start-up through options, music, credits,
 * achievements, purchase and exit. Each test runs a script that reaches the main menu with
 * StartAtTitle and picks entries with Choose. The script then waits on the mode or menu name and
 * checks GameState, media state or save files. Tests that check files pass their own save folder
 * to GameDriver.Run.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Media;
using Xunit;

namespace platform_xna.Tests
{
    public class TitleTests
    {
        /// <summary>
        /// Unlike the copy in StorageTests, this one does not create the folder, because it only
        /// checks or deletes files.
        /// </summary>
        static string SaveFile(string folder, string name)
        {
            return Path.Combine(folder, Properties.Resources.game_name + " - Save Data", name);
        }

        [Fact]
        public void StartLoadsTheSaveAndOpensTheMainMenu()
        {
            string folder = GameDriver.NewSaveFolder();
            // A run that only reaches the main menu must leave both the GameState and the
            // Achievements save files.
            GameDriver.Run(d => Script(d), folder);
            Assert.True(File.Exists(SaveFile(folder, "GameState")));
            Assert.True(File.Exists(SaveFile(folder, "Achievements")));

            IEnumerable<int> Script(GameDriver d)
            {
                foreach (int f in d.StartAtTitle()) yield return f;
                Assert.Equal("mainmenu", d.MenuName);
            }
        }

        [Fact]
        public void StereoAndRumbleOptionsAreKeptAfterARestart()
        {
            string folder = GameDriver.NewSaveFolder();
            GameDriver.Run(d => Toggle(d), folder);
            // The second run uses the same folder, so the options can only be set if they were
            // loaded back from the save.
            GameDriver.Run(d => Read(d), folder);

            IEnumerable<int> Toggle(GameDriver d)
            {
                foreach (int f in d.StartAtTitle()) yield return f;
                foreach (int f in d.Choose("options")) yield return f;
                foreach (int f in d.Choose("stereo")) yield return f;
                foreach (int f in d.Choose("rumble")) yield return f;
                Assert.True(GameState.StereoDisabled && GameState.RumbleDisabled);
                // Leaving options with pop requests a save, and the script waits until that save
                // has finished before the run ends.
                foreach (int f in d.Choose("pop")) yield return f;
                while (Storage.IsRequestPending()) yield return 1;
            }

            IEnumerable<int> Read(GameDriver d)
            {
                foreach (int f in d.StartAtTitle()) yield return f;
                Assert.True(GameState.StereoDisabled);
                Assert.True(GameState.RumbleDisabled);
            }
        }

        [Fact]
        public void MusicTestPlaysTheChosenSong()
        {
            GameDriver.Run(Script);

            IEnumerable<int> Script(GameDriver d)
            {
                foreach (int f in d.StartAtTitle()) yield return f;
                foreach (int f in d.Choose("options")) yield return f;
                foreach (int f in d.Choose("musictest")) yield return f;
                while (d.MenuName != "musictest") yield return 1;
                // Nothing may play before a song is chosen. One Right press selects the song whose
                // name must contain "Intro_Levels".
                Assert.NotEqual(MediaState.Playing, MediaPlayer.State);
                d.Tap(Pad.Right);
                yield return 6;
                foreach (int f in d.Choose("playsong")) yield return f;
                Assert.Equal(MediaState.Playing, MediaPlayer.State);
                Assert.Contains("Intro_Levels", MediaPlayer.Queue.ActiveSong.Name);
            }
        }

        [Fact]
        public void CreditsScrollAndASkipReturnsToTheTitle()
        {
            GameDriver.Run(Script);

            IEnumerable<int> Script(GameDriver d)
            {
                foreach (int f in d.StartAtTitle()) yield return f;
                foreach (int f in d.Choose("options")) yield return f;
                foreach (int f in d.Choose("credits")) yield return f;
                while (!(d.Mode is Credits)) yield return 1;
                GameText text = GameDriver.Field<GameText>(d.Mode, "m_Credits");
                int y = text.GetBounds().Y;
                yield return 70;
                // After 70 frames, the credits text must have moved up by more than 30 pixels.
                Assert.True(text.GetBounds().Y < y - 30);
                d.Tap(Pad.B);
                yield return 6;
                Assert.IsType<TitleScreen>(d.Mode);
            }
        }

        [Fact]
        public void AchievementsListHoldsTheNineAndScrolls()
        {
            GameDriver.Run(Script);

            IEnumerable<int> Script(GameDriver d)
            {
                foreach (int f in d.StartAtTitle()) yield return f;
                foreach (int f in d.Choose("achievements")) yield return f;
                while (d.MenuName != "achievements") yield return 1;
                // The list must hold 9 entries, and one Down press must move the scroll position
                // from 0 to 1.
                Assert.Equal(9, GameDriver.Field<IList>(d.Mode, "m_ListItems").Count);
                d.Tap(Pad.Down);
                yield return 6;
                Assert.Equal(1, GameDriver.Field<int>(d.Mode, "m_ListScrollPos"));
            }
        }

        [Fact]
        public void PurchaseInTrialBuysNothingAndTheMenuComesBack()
        {
            GameDriver.Run(Script);

            IEnumerable<int> Script(GameDriver d)
            {
                foreach (int f in d.StartAtTitle()) yield return f;
                TitleScreen title = (TitleScreen)d.Mode;
                foreach (int f in d.Choose("purchase")) yield return f;
                while (d.Mode == title) yield return 1;
                // Trial mode stays on, and no error is shown. Choosing purchase once more shows
                // that the menu is usable again.
                Assert.True(Guide.IsTrialMode);
                Assert.False(Game1.ErrorMessage.IsActive());
                foreach (int f in d.Choose("purchase")) yield return f;
            }
        }

        [Fact]
        public void ExitSavesAndQuits()
        {
            string folder = GameDriver.NewSaveFolder();
            GameDriver.Run(d => Script(d), folder);
            Assert.True(File.Exists(SaveFile(folder, "GameState")));

            IEnumerable<int> Script(GameDriver d)
            {
                foreach (int f in d.StartAtTitle()) yield return f;
                // The file is deleted first, so finding it after Run shows that choosing exit
                // wrote it again.
                File.Delete(SaveFile(folder, "GameState"));
                foreach (int f in d.Choose("exit")) yield return f;
                // Reached only if the run carries on after exit, because quitting must end the
                // script at Choose.
                Assert.Fail("the game did not quit");
            }
        }
    }
}
