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
            Current = this;
            m_Script = script(this).GetEnumerator();
        }

        /// <summary>The driver of the game running in this process.</summary>
        public static GameDriver Current { get; private set; }

        static int s_ChildRun = -1, s_RunCount;
        static string s_ChildFolder;
        static readonly Dictionary<MethodBase, int> s_ParentRuns = new Dictionary<MethodBase, int>();

        /// <summary>
        /// Child process entry: runs one game of a test (the game keeps static caches tied to its
        /// graphics device, so every game runs in a fresh process).
        /// Arguments: test type, test method, which Run call of the method, save folder.
        /// </summary>
        public static int Main(string[] args)
        {
            s_ChildRun = int.Parse(args[2]);
            s_ChildFolder = args[3];
            Type type = Type.GetType(args[0]);
            try
            {
                type.GetMethod(args[1]).Invoke(Activator.CreateInstance(type), null);
            }
            catch (TargetInvocationException e)
            {
                // Exits at once: after a crash the game's storage thread would keep the process alive.
                Console.Error.WriteLine(e.InnerException);
                Environment.Exit(1);
            }
            Console.Error.WriteLine("no such run");
            return 2;
        }

        /// <summary>
        /// Starts the game in a fresh process, in the built game's folder, with a fresh save folder
        /// unless one is given, runs the script (each yielded number is frames to wait) and returns
        /// when the script ends. Assertions on game state belong inside the script.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void Run(Func<GameDriver, IEnumerable<int>> script, string saveFolder = null)
        {
            if (s_ChildRun < 0)
            {
                MethodBase test = new System.Diagnostics.StackFrame(1).GetMethod();
                int index;
                s_ParentRuns.TryGetValue(test, out index);
                s_ParentRuns[test] = index + 1;
                RunChild(test, index, saveFolder ?? NewSaveFolder());
                return;
            }
            if (s_RunCount++ != s_ChildRun)
            {
                return;
            }

            Directory.SetCurrentDirectory(Path.GetDirectoryName(typeof(Game1).Assembly.Location));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", s_ChildFolder);
            using (Game1 game = new Game1())
            {
                GameDriver driver = new GameDriver(game, script);
                game.IsFixedTimeStep = false;
                game.Components.Add(driver);
                game.Run();
                if (driver.Failure == null && driver.Frame >= FrameLimit)
                {
                    driver.Failure = new Exception("the script did not finish");
                }
                if (driver.Failure != null)
                {
                    Console.Error.WriteLine(driver.Failure);
                    Environment.Exit(1);
                }
            }
            Environment.Exit(0);
        }

        static void RunChild(MethodBase test, int index, string folder)
        {
            System.Diagnostics.ProcessStartInfo start = new System.Diagnostics.ProcessStartInfo("dotnet");
            start.ArgumentList.Add(typeof(GameDriver).Assembly.Location);
            start.ArgumentList.Add(test.DeclaringType.AssemblyQualifiedName);
            start.ArgumentList.Add(test.Name);
            start.ArgumentList.Add(index.ToString());
            start.ArgumentList.Add(folder);
            start.RedirectStandardError = true;
            start.RedirectStandardOutput = true;
            using (System.Diagnostics.Process child = System.Diagnostics.Process.Start(start))
            {
                System.Threading.Tasks.Task<string> output = child.StandardOutput.ReadToEndAsync();
                string errors = child.StandardError.ReadToEnd();
                if (!child.WaitForExit(300000))
                {
                    child.Kill(true);
                }
                Assert.True(child.HasExited && child.ExitCode == 0, test.Name + " run " + index + ":\n" + errors + output.Result);
            }
        }

        /// <summary>A save folder of its own; in the game's process, the one the test was given.</summary>
        public static string NewSaveFolder()
        {
            if (s_ChildRun >= 0)
            {
                return s_ChildFolder;
            }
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

        /// <summary>Waits for the title's "press start" prompt, presses Start and waits for the main menu.</summary>
        public IEnumerable<int> StartAtTitle()
        {
            while (!(Mode is TitleScreen) || Field<object>(Mode, "m_State").ToString() != "PressStart") yield return 1;
            Tap(Pad.Start);
            while (!MenuReady()) yield return 1;
        }

        bool MenuReady()
        {
            return Mode is TitleScreen && Field<object>(Mode, "m_State").ToString() == "Menu"
                && Field<object>(Mode, "m_CurrentMenu") != null && !Field<bool>(Mode, "m_MenuFading") && Field<int>(Mode, "m_MenuPos") >= 0;
        }

        /// <summary>Waits for the title menu, moves to the item with this action and accepts it.</summary>
        public IEnumerable<int> Choose(string action)
        {
            while (!MenuReady()) yield return 1;
            System.Collections.IList items = Field<System.Collections.IList>(Field<object>(Mode, "m_CurrentMenu"), "items");
            int target = 0;
            while (Field<string>(items[target], "action") != action) target++;
            while (Field<int>(Mode, "m_MenuPos") != target)
            {
                Tap(Pad.Down);
                yield return 6;
            }
            Tap(Pad.A);
            yield return 6;
        }

        public string MenuName
        {
            get { return MenuReady() ? Field<string>(Field<object>(Mode, "m_CurrentMenu"), "name") : null; }
        }

        public static T Field<T>(object obj, string name)
        {
            return (T)obj.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static).GetValue(obj);
        }
    }
}
