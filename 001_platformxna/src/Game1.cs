using System;
using System.IO;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using AnimationDataTypes;

namespace platform_xna
{
    /// <summary>
    /// This is the main type for your game
    /// </summary>
    public class Game1 : Microsoft.Xna.Framework.Game
    {
        GraphicsDeviceManager graphics;
        SpriteBatch spriteBatch;
        GameMode currentMode;
        GameMode newMode;

        public const int ScreenWidth = MainGame.SCREEN_WIDTH;
        public const int ScreenHeight = MainGame.SCREEN_HEIGHT;

        public static Game1 instance;
        public static Settings ObjectSettings;
        public static Settings EnemySettings;

        public static GameMessage ErrorMessage;

        // debug
        Texture2D BlackBox;

        public Game1()
        {
            instance = this;
            graphics = new GraphicsDeviceManager(this);
            graphics.PreferredBackBufferWidth = ScreenWidth;
            graphics.PreferredBackBufferHeight = ScreenHeight;
            Content.RootDirectory = "Content";
            graphics.IsFullScreen = true;

            GameInput.Init();
	    Utility.Init();
            Config.Init();
            Storage.Init();
            Achievements.Init();
	    RumbleManager.Init();
            GameState.Init();

            Window.Title = platform_xna.Properties.Resources.game_name;

            ObjectSettings = new Settings("objectsettings");
            EnemySettings = new Settings("enemysettings");

            // Add GamerServices component
            this.Components.Add(new GamerServicesComponent(this));
 
        }

        /// <summary>
        /// Allows the game to perform any initialization it needs to before starting to run.
        /// This is where it can query for any required services and load any non-graphic
        /// related content.  Calling base.Initialize will enumerate through any components
        /// and initialize them as well.
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();

            ErrorMessage = new GameMessage();
            Enemy.PreLoadStates();
            ObjectFactory.Init();

            SetMode(new Logo()); 
        }

        /// <summary>
        /// LoadContent will be called once per game and is the place to load
        /// all of your content.
        /// </summary>
        protected override void LoadContent()
        {
            // Create a new SpriteBatch, which can be used to draw textures.
            spriteBatch = new SpriteBatch(GraphicsDevice);

            SoundManager.Init();



            // debug
           BlackBox = instance.Content.Load<Texture2D>("BlackBox");
        }

        public void CacheContent()
        {
            CacheAnimations();
            CacheBackgrounds();
            CacheForegroundBlocks();

	    // start another thread to load songs
	    Thread t = new Thread(CacheSongs);
	    t.Start();
        }

	public static void CacheAnimations()
	{
            string[] animFiles = Directory.GetFiles("Content/Animation/", "*.xnb");
            foreach (string f in animFiles)
            {
                // The slice removes the leading "Content/" (8 characters) and the ".xnb" extension
                // (4 characters), giving a content-relative asset name.
                string name = f.Substring(8, f.Length - 8 - 4);
                instance.Content.Load<AnimationData>(name);
            }
	}

	public static void CacheBackgrounds()
	{
            string[] bgFiles = Directory.GetFiles("Content/Animation/bg/", "*.xnb");
            foreach (string f in bgFiles)
            {
                string name = f.Substring(8, f.Length - 8 - 4);
                instance.Content.Load<AnimationData>(name);
            }
	}

	public static void CacheForegroundBlocks()
	{
            string[] fgFiles = Directory.GetFiles("Content/Animation/bg/blocks", "*.xnb");
            foreach (string f in fgFiles)
            {
                string name = f.Substring(8, f.Length - 8 - 4);
                instance.Content.Load<AnimationData>(name);
            }

	}

	public static void CacheSongs()
	{
            string[] songFiles = Directory.GetFiles("Content/Music/", "*.xnb");
            foreach (string f in songFiles)
            {
                string name = f.Substring(8, f.Length - 8 - 4);
                instance.Content.Load<Song>(name);
            }
	}

        /// <summary>
        /// UnloadContent will be called once per game and is the place to unload
        /// all content.
        /// </summary>
        protected override void UnloadContent()
        {
        }

        /// <summary>
        /// Allows the game to run logic such as updating the world,
        /// checking for collisions, gathering input, and playing audio.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Update(GameTime gameTime)
        {
            base.Update(gameTime);

	    // Game logic is frozen while the system guide is open or the window is inactive.
	    if (Guide.IsVisible)
		return;

	    if (IsActive == false)
		return;

            GameInput.PollInput();

            GameState.RunningSlowly = gameTime.IsRunningSlowly;


            Storage.Update();
            // While an error message is shown, it takes all input and the game mode is not
            // updated.
            if (ErrorMessage.IsActive())
            {
                ErrorMessage.Process();
                return;
            }
            else if (Storage.IsError())
            {
                if (Storage.IsLoadError())
                {
                    ErrorMessage.DisplayMessage(Properties.Resources.load_error);
                }
                else
                {
                    ErrorMessage.DisplayMessage(Properties.Resources.save_error);
                }
                ErrorMessage.Process();
                // After the first storage error, storage is disabled, so the message is shown once
                // rather than on every following failed save.
                Storage.ClearErrors();
                Storage.SetStorageDisabled(true);
                return;
            }

            // Switch modes
            if (newMode != null)
            {
                if (currentMode != null)
                    currentMode.ExitMode();
                currentMode = newMode;
                newMode = null;
                currentMode.EnterMode();

                // The collection runs right after a mode change so that garbage from the previous
                // screen is freed at a transition rather than during play.
                System.GC.Collect();
            }

            currentMode.Update(); // do frame update

            Achievements.Update();

	    RumbleManager.Update();
        }

        /// <summary>
        /// This is called when the game should draw itself.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Draw(GameTime gameTime)
        {
            GraphicsDevice.Clear(Color.Black);

            base.Draw(gameTime);

            if (currentMode == null)
                return;

            currentMode.Display();

            if (ErrorMessage.IsActive())
            {
                // draw a dim black box over the screen and the error message
                Color dim = Color.White * .50f;
                spriteBatch.Begin();
                spriteBatch.Draw(BlackBox,
                                new Rectangle(0, 0, ScreenWidth, ScreenHeight),
                                dim);

                ErrorMessage.Draw(spriteBatch);
                spriteBatch.End();
            }

            Achievements.Draw(spriteBatch);
            Storage.Draw(spriteBatch);
        }

        public void SetMode(GameMode mode)
        {
            newMode = mode;
        }

        public static GameMode GetMode()
        {
            return instance.currentMode;
        }

        public static MainGame GetMainGame()
        {
            // Maingame is used in many places
            // Created per creation request, doesn't store instance in Game1
            if (instance.currentMode is MainGame)
                return (MainGame)instance.currentMode;

            return null;
        }

        protected override void EndRun()
        {
            Storage.RequestSave();

            // Storage is pumped synchronously here so the final save completes before the storage
            // device is released.
            while (Storage.IsRequestPending())
                Storage.Update();

            Storage.Exit();

            base.EndRun();
        }

        public void ToggleFullScreen()
        {
            /*
             * Toggle fullscreen option has been removed from the game menu, so don't go through
             * the trouble of recreating the game screen
             */
        }

        public void SetFullScreen()
        {
            /*
             * Toggle fullscreen option has been removed from the game menu, so don't go through
             * the trouble of recreating the game screen
             */
        }
    }
}
