/*
 * Tests how the game handles save data that is broken, cannot be written, or cannot be reached.
 * Each test prepares a save folder before GameDriver.Run, then checks the files or the game state
 * during and after the run. SaveFile gives the path of one save item inside the container folder
 * that these tests write into.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Xunit;

namespace platform_xna.Tests
{
    public class StorageTests
    {
        /// <summary>
        /// Creates the container folder first so that tests can write a save file before the game
        /// has ever run in that folder.
        /// </summary>
        static string SaveFile(string folder, string name)
        {
            string container = Path.Combine(folder, Properties.Resources.game_name + " - Save Data");
            Directory.CreateDirectory(container);
            return Path.Combine(container, name);
        }

        [Fact]
        public void AnUnreadableSaveFileFallsBackToDefaults()
        {
            string folder = GameDriver.NewSaveFolder();
            File.WriteAllText(SaveFile(folder, "GameState"), "<not a save");
            GameDriver.Run(d => Script(d), folder);

            IEnumerable<int> Script(GameDriver d)
            {
                // SavedLevel is set to 7 before startup, so finding 0 afterwards shows that
                // loading replaced it with the defaults. Neither Storage nor the error message may
                // report a failure.
                GameState.SavedLevel = 7;
                foreach (int f in d.StartAtTitle()) yield return f;
                Assert.Equal(0, GameState.SavedLevel);
                Assert.False(Storage.IsError());
                Assert.False(Game1.ErrorMessage.IsActive());
            }
        }

        [Fact]
        public void SigningOutTheStorageProfileStopsSavingAndTellsThePlayer()
        {
            string folder = GameDriver.NewSaveFolder();
            GameDriver.Run(d => Script(d), folder);
            // No GameState file may exist after the run. The file is deleted once the player has
            // signed out, so the save requested by leaving the options menu must not write
            // anything.
            Assert.False(File.Exists(SaveFile(folder, "GameState")));

            IEnumerable<int> Script(GameDriver d)
            {
                foreach (int f in d.StartAtTitle()) yield return f;
                // Signing out the only player must at once show the signout_error message. A plus
                // 6 yielded frames dismisses it.
                Gamer.SignedInGamers.SignOut(PlayerIndex.One);
                Assert.True(Game1.ErrorMessage.IsActive());
                Assert.Equal(Properties.Resources.signout_error,
                    GameDriver.Field<Queue<string>>(Game1.ErrorMessage, "m_Messages").Peek());
                d.Tap(Pad.A);
                yield return 6;
                Assert.False(Game1.ErrorMessage.IsActive());
                File.Delete(SaveFile(folder, "GameState"));
                foreach (int f in d.Choose("options")) yield return f;
                foreach (int f in d.Choose("pop")) yield return f;
                while (Storage.IsRequestPending()) yield return 1;
            }
        }

        /// <summary>A save item whose data cannot be written.</summary>
        public class UnwritableItem : ISavable
        {
            /// <summary>
            /// The getter throws, so writing this item fails while its save name still points at a
            /// real file.
            /// </summary>
            public int Data { get { throw new System.InvalidOperationException(); } set { } }
            public string GetSaveName() { return "Unwritable"; }
            public void UpdateSaveData() { }
            public void InitSaveData() { }
            public void LoadSaveData(ISavable loaded) { }
        }

        [Fact]
        public void AnItemThatFailsToSaveKeepsItsOldFileAndTellsThePlayer()
        {
            string folder = GameDriver.NewSaveFolder();
            // The old file holds "old". After the run it must still hold exactly that, so the
            // failed write must not replace or empty it.
            File.WriteAllText(SaveFile(folder, "Unwritable"), "old");
            GameDriver.Run(d => Script(d), folder);
            Assert.Equal("old", File.ReadAllText(SaveFile(folder, "Unwritable")));

            IEnumerable<int> Script(GameDriver d)
            {
                foreach (int f in d.StartAtTitle()) yield return f;
                Storage.AddSaveItem(new UnwritableItem());
                Storage.RequestSave();
                // Waits up to 300 frames for the save error. The assertion after it reports a
                // timeout.
                for (int i = 0; i < 300 && !Game1.ErrorMessage.IsActive(); i++) yield return 1;
                Assert.True(Game1.ErrorMessage.IsActive(), "no save error shown");
                Assert.Equal(Properties.Resources.save_error,
                    GameDriver.Field<Queue<string>>(Game1.ErrorMessage, "m_Messages").Peek());
            }
        }

        [Fact]
        public void TrialContinuesAtLevelThreeAtMost()
        {
            string folder = GameDriver.NewSaveFolder();
            // A file for SavedLevel 4 is written with XmlSerializer, as an earlier save would have
            // been.
            GameState.GameStateSaveData save = new GameState.GameStateSaveData();
            save.m_State.SavedLevel = 4;
            using (Stream stream = File.Create(SaveFile(folder, "GameState")))
            {
                new XmlSerializer(typeof(GameState.GameStateSaveData)).Serialize(stream, save);
            }
            GameDriver.Run(d => Script(d), folder);

            IEnumerable<int> Script(GameDriver d)
            {
                foreach (int f in d.StartAtTitle()) yield return f;
                Assert.Equal(4, GameState.SavedLevel);
                foreach (int f in d.Choose("playgame")) yield return f;
                foreach (int f in d.Choose("continue")) yield return f;
                while (d.Mode is TitleScreen) yield return 1;
                // Loading keeps 4, but continuing in trial mode must start level 3.
                Assert.Equal(3, GameState.CurrentLevel);
            }
        }
    }
}
