// Runs the real Game1 under a script, with an in-process SDL virtual game controller standing in
// for the gamepad (tests only; see ../shared/notes/machine.md).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using platform_xna;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace platform_xna.Tests
{
    public enum Pad { A = 0, B = 1, X = 2, Y = 3, Back = 4, Start = 6, LeftShoulder = 9, RightShoulder = 10, Up = 11, Down = 12, Left = 13, Right = 14 }

    public class GameDriver : GameComponent
    {
        const string SDL = "libSDL2-2.0.so.0";

        [StructLayout(LayoutKind.Sequential)]
        struct VirtualJoystickDesc
        {
            public ushort version, type, naxes, nbuttons, nhats, vendor_id, product_id, padding;
            public uint button_mask, axis_mask;
            public IntPtr name, userdata, update, setPlayerIndex, rumble, rumbleTriggers, setLED, sendEffect;
        }

        [DllImport(SDL)] static extern int SDL_JoystickAttachVirtualEx(ref VirtualJoystickDesc desc);
        [DllImport(SDL)] static extern IntPtr SDL_JoystickOpen(int index);
        [DllImport(SDL)] static extern int SDL_JoystickSetVirtualButton(IntPtr joystick, int button, byte value);

        public const int FrameLimit = 20000;

        readonly IEnumerator<int> m_Script;
        readonly Dictionary<Pad, int> m_Releases = new Dictionary<Pad, int>();
        IntPtr m_Joystick;
        int m_Wait;
        public int Frame;
        public Exception Failure;

        GameDriver(Game game, Func<GameDriver, IEnumerable<int>> script) : base(game)
        {
            m_Script = script(this).GetEnumerator();
        }

        /// <summary>
        /// Starts the game in the built game's folder with a fresh save folder (unless one is
        /// given), runs the script (each yielded number is frames to wait) and returns when the
        /// script ends.
        /// </summary>
        public static void Run(Func<GameDriver, IEnumerable<int>> script, string saveFolder = null)
        {
            Directory.SetCurrentDirectory(Path.GetDirectoryName(typeof(Game1).Assembly.Location));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", saveFolder ?? NewSaveFolder());
            using (Game1 game = new Game1())
            {
                GameDriver driver = new GameDriver(game, script);
                game.Components.Add(driver);
                game.Run();
                if (driver.Failure != null)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(driver.Failure).Throw();
                }
                Assert.True(driver.Frame < FrameLimit, "the script did not finish");
            }
        }

        public static string NewSaveFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "platform_xna_tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public override void Update(GameTime gameTime)
        {
            if (m_Joystick == IntPtr.Zero)
            {
                VirtualJoystickDesc desc = new VirtualJoystickDesc
                {
                    version = 1, type = 1, naxes = 6, nbuttons = 15, button_mask = 0x7fff, axis_mask = 0x3f,
                };
                int index = SDL_JoystickAttachVirtualEx(ref desc);
                m_Joystick = SDL_JoystickOpen(index);
            }

            Frame++;
            foreach (Pad b in new List<Pad>(m_Releases.Keys))
            {
                if (--m_Releases[b] <= 0)
                {
                    Release(b);
                }
            }

            if (--m_Wait > 0)
            {
                return;
            }
            try
            {
                if (Frame < FrameLimit && m_Script.MoveNext())
                {
                    m_Wait = m_Script.Current;
                    return;
                }
            }
            catch (Exception e)
            {
                Failure = e;
            }
            Game.Exit();
        }

        public void Hold(Pad button)
        {
            SDL_JoystickSetVirtualButton(m_Joystick, (int)button, 1);
            m_Releases.Remove(button);
        }

        public void Release(Pad button)
        {
            SDL_JoystickSetVirtualButton(m_Joystick, (int)button, 0);
            m_Releases.Remove(button);
        }

        /// <summary>Presses a button for a few frames.</summary>
        public void Tap(Pad button)
        {
            Hold(button);
            m_Releases[button] = 3;
        }

        public GameMode Mode
        {
            get { return (GameMode)typeof(Game1).GetField("currentMode", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Game); }
        }

        public static T Field<T>(object obj, string name)
        {
            return (T)obj.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static).GetValue(obj);
        }
    }
}
