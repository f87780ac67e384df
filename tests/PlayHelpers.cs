// Steps for GameDriver scripts that play with the pad (`using static Play`). A script is a Seq of
// steps, each started when the one before ends: arguments are fixed when the script is built, so
// values found in play go in lambdas; Do(...) runs code (assertions) at its point. Positions are
// pixels: tiles of 32 px, a player standing on the floor (row 21) has y 671.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using antipole;
using Xunit;
using SP = platform_xna.GameState.StartPoint;

namespace platform_xna.Tests
{
    public static class Play
    {
        public static GameDriver D => GameDriver.Current;
        public static MainGame Main => Game1.GetMainGame();
        public static Player P => Main.GetPlayer();
        public static float X => P.GetX();
        public static float Y => P.GetY();
        public static string RoomName => Main.GetRoom().GetRoomName();
        public static GameMessage Box => F<GameMessage>(Main, "m_Message");
        public static string Message => F<Queue<string>>(Box, "m_Messages").Peek();
        public static bool Grounded => !F<bool>(P, "m_Falling") && !F<bool>(P, "m_Jumping");
        public static bool Playing => D.Mode is MainGame && !Main.IsPaused();
        public static IEnumerable<T> All<T>() => Main.GetObjects().OfType<T>();

        public static T F<T>(object obj, string name) => GameDriver.Field<T>(obj, name);
        const BindingFlags Statics = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
        public static T Static<T>(Type type, string name) => (T)type.GetField(name, Statics).GetValue(null);
        public static object Call(Type type, string name, params object[] args) => type.GetMethod(name, Statics).Invoke(null, args);

        /// <summary>A field, or a dotted path of fields through (boxed) structs.</summary>
        public static T Get<T>(object obj, string path)
        {
            foreach (string name in path.Split('.')) obj = F<object>(obj, name);
            return (T)obj;
        }

        public static int Var(string name) =>
            Static<List<Achievements.AchievementVariable>>(typeof(Achievements), "m_Variables").First(v => v.name == name).value;

        public static bool Coin(int level, int n) => GameState.HasItemID[GameState.GetItemIDForCoin(n, level)];

        /// <summary>Makes the next level start in this room, as a death after reaching it does.</summary>
        public static void SetCheckpoint(string room)
        {
            Set("Checkpoints", new Dictionary<string, int>());
            Set("LastCheckpoint", room);
            Set("UseCheckpoint", true);
            static void Set(string name, object value) => typeof(GameState).GetField(name, Statics).SetValue(null, value);
        }

        public static IEnumerable<int> Seq(params IEnumerable<int>[] steps) => steps.SelectMany(s => s);

        public static IEnumerable<int> Do(Action action)
        {
            action();
            yield break;
        }

        public static IEnumerable<int> Wait(int frames) => new[] { frames };

        /// <summary>
        /// Presses Start at the title (which activates the pad and loads the save), then starts the
        /// level as the title's menus do, at a checkpoint room if given, and waits for play.
        /// </summary>
        public static IEnumerable<int> Start(int level, string room = null, SP start = SP.LevelSelect) =>
            Seq(D.StartAtTitle(), Do(() =>
            {
                if (start == SP.Continue) GameState.SavedLevel = level;
                GameState.InitState(start, level, GameState.GamePlayMode.Normal);
                if (room != null) SetCheckpoint(room);
                Game1.instance.SetMode(new MainGame());
            }), WaitForPlay());

        /// <summary>Taps through the level intro and waits until the next level (a new MainGame) plays.</summary>
        public static IEnumerable<int> WaitForPlay()
        {
            GameMode old = D.Mode;
            while (!(D.Mode is MainGame) || D.Mode == old)
            {
                if (D.Mode is LevelIntro) D.Tap(Pad.A);
                yield return 10;
            }
            while (Main.IsPaused() && !Box.IsActive()) yield return 1;
        }

        /// <summary>Plays frames until cond holds, tapping A away any message; fails after max frames if what is given.</summary>
        public static IEnumerable<int> Until(Func<bool> cond, int max = 900, string what = null, bool dismiss = true)
        {
            for (int i = 0; i < max; i++)
            {
                if (cond()) yield break;
                if (dismiss && D.Mode is MainGame && Box.IsActive())
                {
                    D.Tap(Pad.A);
                    yield return 5;
                }
                else yield return 1;
            }
            if (what != null) Assert.Fail(what + " (timed out in " + (D.Mode is MainGame ? RoomName + " at " + X + "," + Y : D.Mode) + ")");
        }

        public static IEnumerable<int> Frames(int n) => Until(() => false, n);

        public static IEnumerable<int> Press(params Pad[] pads) => pads.SelectMany(pad => Seq(Do(() => D.Tap(pad)), Wait(6)));

        public static IEnumerable<int> Hold(Pad pad) => Do(() => D.Hold(pad));

        public static IEnumerable<int> Release(params Pad[] pads) => Do(() => { foreach (Pad pad in pads) D.Release(pad); });

        public static IEnumerable<int> RunTo(float x) => Seq(Hold(Pad.Right), Until(() => X >= x, 900, "reach x " + x));

        public static IEnumerable<int> Land() => Until(() => Grounded, 300, "land");

        public static IEnumerable<int> Stop() => Seq(Release(Pad.Right, Pad.Left), Until(() => Math.Abs(P.m_VX) < 0.01f && Grounded, 300, "stop"));

        /// <summary>A full jump (A held 14 frames), still running if Right is held.</summary>
        public static IEnumerable<int> Jump() => Seq(Hold(Pad.A), Frames(14), Release(Pad.A), Wait(1));

        public static IEnumerable<int> JumpAt(float x) => Seq(RunTo(x), Land(), Jump(), Land());

        public static IEnumerable<int> ExitTo(string room) => Seq(Hold(Pad.Right), Until(() => RoomName == room, 900, "enter " + room));

        public static IEnumerable<int> ToLevelEnd() => Seq(Hold(Pad.Right), Until(() => F<bool>(Main, "m_Finished"), 900, "level end"), Release(Pad.Right));

        /// <summary>Stands and fires (facing right) until cond holds.</summary>
        public static IEnumerable<int> ShootUntil(Func<bool> cond) => Seq(Release(Pad.Right), Until(() =>
        {
            if (P.m_HFlip) D.Tap(Pad.Right);
            else if (F<int>(P, "m_ShotCooldown") == 0 && !F<bool>(P, "m_HitStun")) D.Tap(Pad.X);
            return cond();
        }, 900, "shoot until done"));

        /// <summary>In level3/crates: shoots the damageable crate in the tunnel to pieces.</summary>
        public static IEnumerable<int> BreakTheTunnelCrate() => Seq(RunTo(320), Stop(), ShootUntil(() => All<MovableObject>().Count() == 1));

        /// <summary>Presses A on the level summary until the level is left (or an error message holds it).</summary>
        public static IEnumerable<int> LeaveSummary()
        {
            GameMode game = D.Mode;
            while (!F<LevelSummary>(game, "m_LevelSummary").IsFinished())
            {
                D.Tap(Pad.A);
                yield return 10;
            }
            while (D.Mode == game && !Game1.ErrorMessage.IsActive()) yield return 1;
        }

        /// <summary>
        /// A save folder holding a GameState (and optionally Achievements) save. The test method runs
        /// again in each game's process, so a save already there (from an earlier run) is kept.
        /// </summary>
        public static string SaveFolder(Action<GameState.CurrentState> state, Action<Achievements.AchievementsSaveData> achievements = null)
        {
            string folder = GameDriver.NewSaveFolder();
            GameState.GameStateSaveData save = new GameState.GameStateSaveData();
            state(save.m_State);
            Write(folder, "GameState", save);
            if (achievements != null)
            {
                Achievements.AchievementsSaveData a = new Achievements.AchievementsSaveData();
                achievements(a);
                Write(folder, "Achievements", a);
            }
            return folder;
        }

        public static string SaveFile(string folder, string name) => Path.Combine(folder, Properties.Resources.game_name + " - Save Data", name);

        static void Write<T>(string folder, string name, T item)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SaveFile(folder, name)));
            if (File.Exists(SaveFile(folder, name))) return;
            using (Stream stream = File.Create(SaveFile(folder, name))) new XmlSerializer(typeof(T)).Serialize(stream, item);
        }

        public static GameState.CurrentState ReadSave(string folder)
        {
            using (Stream stream = File.OpenRead(SaveFile(folder, "GameState")))
                return ((GameState.GameStateSaveData)new XmlSerializer(typeof(GameState.GameStateSaveData)).Deserialize(stream)).m_State;
        }
    }
}
