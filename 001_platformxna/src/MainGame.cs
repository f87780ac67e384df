/*
 * Runs a level as a game mode. EnterMode loads the room, player, objects and looping song. Each
 * Update merges queued objects, performs any pending room switch, processes objects and frees
 * those queued for removal. It then routes input to the active message, pause menu or level
 * summary, and advances a fade that ends by switching Game1 to another mode. Display draws room,
 * objects and lighting, then overlays, status, fade and death tint. Objects are added and removed
 * through queues applied at fixed points in Update, and pausing is a counter, so each Pause needs
 * a matching Unpause.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.GamerServices;

namespace platform_xna {

    public class MainGame : GameMode {

        public enum Direction {
            Left,
            Right,
            Up,
            Down,
        }
        public enum PlayerEnterSide {
            EnterNone,
            EnterLeft,
            EnterRight,
            EnterTop,
            EnterBottom,
        }

        private enum FadeState {
            FADE_IN,
            DISPLAY,
            FADE_OUT,
        }

        private enum DeathPulseState {
            FadeIn,
            HoldIn,
            FadeOut,
            HoldOut
        }

        /// <summary>
        /// Frames per fade: a fade-out counts m_FadeCounter up from 0 to this value and a fade-in
        /// counts it down, with the black overlay's alpha at counter divided by steps.
        /// </summary>
        private const int FadeSteps = 16;
        /// <summary>
        /// Frame count for the slow fade started by EndLevel, also the length of the third death
        /// pulse's fade-in.
        /// </summary>
        private const int SlowFadeSteps = 60;
        private const int DefaultObjectListSize = 1024;
        public const int SCREEN_WIDTH  = 1280;
        public const int SCREEN_HEIGHT = 720;

        SpriteBatch          spriteBatch;
        Room m_Room;
        Player m_Player;
        Vector2 camera;
        Vector2 m_ConnectionAdjust;
        /// <summary>
        /// Non-null means a room switch is pending; Update performs it on its next call and resets
        /// this to null.
        /// </summary>
        string m_NextRoom;
        PlayerEnterSide m_EnterSide;
        int m_ConnectionID;
        List<GameObject> m_Objects;
        List<GameObject> m_AddObjects;
        List<GameObject> m_DestroyObjects;
        StatusDisplay m_StatusDisplay;
        GameMessage m_Message;
        PauseMenu m_PauseMenu;
        LevelSummary m_LevelSummary;
        bool m_Finished;
        /// <summary>
        /// Number of outstanding Pause calls; the game counts as paused while it is above zero.
        /// </summary>
        int m_PauseCount;
        Song m_Music;
        FadeState m_FadeState;
        int m_FadeCounter;
        bool m_SlowFade;
        bool m_PlayerDead;
        Texture2D m_BlackBox;
        Texture2D m_RedBox;
        /// <summary>
        /// On/off state per ID for the current room; cleared on every room switch, and an ID with
        /// no entry reads as inactive.
        /// </summary>
        Dictionary<int, bool> m_ActiveIDs;
        /// <summary>
        /// Death tint pulse state: frames elapsed in the current phase, that phase's length, how
        /// many pulses have started, and the red overlay alpha computed from them.
        /// </summary>
        int m_DeathPulseLevel;
        int m_DeathPulseMax;
        int m_DeathPulseCount;
        float m_DeathPulseAlpha;
        DeathPulseState m_DeathPulseState;

        public MainGame() {

            // The graphics device comes from Game1's service container and is used here only to
            // build this mode's sprite batch.
            GraphicsDevice device = ((IGraphicsDeviceService)Game1.instance.Services.GetService(typeof(IGraphicsDeviceService))).GraphicsDevice;

            spriteBatch  = new SpriteBatch(device);

            m_BlackBox = Game1.instance.Content.Load<Texture2D>("BlackBox");
            m_RedBox   = Game1.instance.Content.Load<Texture2D>("RedBox");
        }

        public void EnterMode() {

            camera = Vector2.Zero;

            // Each entry starts with empty object lists; the capacity only reserves room up front.
            m_Objects = new List<GameObject>(DefaultObjectListSize);
            m_DestroyObjects = new List<GameObject>(DefaultObjectListSize);
            m_AddObjects = new List<GameObject>(DefaultObjectListSize);

            // Level state is started before the room is built, since the room is initialized from
            // GameState.GetLevelFile().
            GameState.StartLevel();

            m_Room = ObjectFactory.CreateRoom();
            m_Room.Init(GameState.GetLevelFile());

            m_ActiveIDs = new Dictionary<int, bool>();

            // The player is added to m_Objects first, so each frame it is processed and updated
            // before the room's objects.
            m_Player = ObjectFactory.CreatePlayer();
            m_Player.Init(m_Room);
            Vector2 start = m_Room.GetPlayerStart();
            m_Player.SetPos(start.X, start.Y);

            m_Objects.Add(m_Player);
            m_Objects.AddRange(m_Room.GetObjects());

            m_StatusDisplay = new StatusDisplay(m_Player);

            m_Message = new GameMessage();
            m_PauseMenu = new PauseMenu();
            m_LevelSummary = new LevelSummary();

            m_Finished = false;
            m_PauseCount = 0;

            int songID = GameState.GetLevelSong();
            String songTitle = "";
            // Maps the level's song number to an asset; 1 and any number outside 2 to 8 fall
            // through to the intro-level track.
            switch (songID) {
                case 1:
                default:
                    songTitle = "Music/Intro_Levels";
                    break;
                case 2:
                    songTitle = "Music/Area_Two";
                    break;
                case 3:
                    songTitle = "Music/AntipoleTitle";
                    break;
                case 4:
                    songTitle = "Music/ChemicalLab_Loop";
                    break;
                case 5:
                    songTitle = "Music/GravityTricks_Loop";
                    break;
                case 6:
                    songTitle = "Music/Anti_Boss";
                    break;
                case 7:
                    songTitle = "Music/FinalArea_Loop";
                    break;
                case 8:
                    songTitle = "Music/Finale";
                    break;
            }
            m_Music = Game1.instance.Content.Load<Song>(songTitle);

            MediaPlayer.IsRepeating = true;
            MediaPlayer.Play(m_Music);

            // The fade-in starts at FadeSteps. The first Update lowers it to FadeSteps-1 and
            // pauses, and the pause is released when the counter reaches 0, so the game stays
            // paused for the whole fade. With 16 steps, the pause lasts from the first Update
            // through the sixteenth.
            m_FadeState = FadeState.FADE_IN;
            m_SlowFade = false;
            m_PlayerDead = false;
            m_FadeCounter = FadeSteps;

        }

        /// <summary>
        /// Frees every object this mode still holds and stops music and rumble, so nothing outlives
        /// the mode. An object queued for removal is freed once, from the destroy list.
        /// </summary>
        public void ExitMode() {

            MediaPlayer.Stop();

            foreach (GameObject obj in m_Objects) {
                if (!m_DestroyObjects.Contains(obj)) ObjectFactory.FreeObject(obj);
            }
            m_Objects.Clear();
            foreach (GameObject obj in m_AddObjects) {
                ObjectFactory.FreeObject(obj);
            }
            m_AddObjects.Clear();
            foreach (GameObject obj in m_DestroyObjects) {
                ObjectFactory.FreeObject(obj);
            }
            m_DestroyObjects.Clear();

            RumbleManager.ClearRumbles();
            // The sprite batch is created only in the constructor, so once it is disposed here
            // this instance cannot draw again; Update creates a new MainGame for a restart or a
            // respawn.
            spriteBatch.Dispose();
        }

        public void Update() {

            // Objects queued by AddObject during the last frame join here, so each is first
            // processed one frame after being added.
            m_Objects.AddRange(m_AddObjects);
            m_AddObjects.Clear();

            // Room switch: every object except the player is freed along with the old room, and
            // the player carries over with its room reference updated.
            if (m_NextRoom != null) {

                m_Objects.Remove(m_Player);
                foreach (GameObject obj in m_Objects) {
                    ObjectFactory.FreeObject(obj);
                }
                m_Objects.Clear();

                ObjectFactory.FreeObject(m_Room);
                m_Room = ObjectFactory.CreateRoom();
                m_Room.Init(m_NextRoom);
                // Switch states do not carry over between rooms.
                m_ActiveIDs.Clear();

                m_Objects.Add(m_Player);
                m_Objects.AddRange(m_Room.GetObjects());
                m_Player.SetRoom(m_Room);

                // With EnterNone the player keeps its coordinates. Otherwise it lands 2 units
                // inside the entered edge, with the other coordinate taken from the connection
                // position plus the adjust. For example, EnterRight in a room 640 wide with
                // entry.Y 96 and adjust.Y 4 gives (638, 100).
                float px = m_Player.GetX();
                float py = m_Player.GetY();
                Vector2 entry = m_Room.GetConnectionPos(m_ConnectionID);
                switch (m_EnterSide) {
                    case PlayerEnterSide.EnterRight:
                        px = m_Room.GetWidth()-2;
                        py = entry.Y + m_ConnectionAdjust.Y;
                        break;
                    case PlayerEnterSide.EnterLeft:
                        px = 2;
                        py = entry.Y + m_ConnectionAdjust.Y;
                        break;
                    case PlayerEnterSide.EnterTop:
                        px = entry.X + m_ConnectionAdjust.X;
                        py = 2;
                        break;
                    case PlayerEnterSide.EnterBottom:
                        px = entry.X + m_ConnectionAdjust.X;
                        py = m_Room.GetHeight()-2;
                        break;
                }

                System.GC.Collect();

                m_Player.SetPos(px,py);
                // Releases the player pause taken in SetRoom; clearing m_NextRoom lets SetRoom
                // accept the next request.
                m_Player.Unpause();
                m_NextRoom = null;
            }

            // All objects are processed before any queued removal is applied, so RemoveObject
            // calls made during this loop do not change the list being iterated.
            foreach (GameObject obj in m_Objects) {
                obj.Process();
            }

            // A queued object is removed and freed here only if it is found in m_Objects; the
            // search stops at the first match.
            foreach (GameObject obj in m_DestroyObjects) {
                for (int i = 0; i < m_Objects.Count; ++i) {
                    if (m_Objects[i] == obj) {
                        m_Objects.RemoveAt(i);
                        ObjectFactory.FreeObject(obj);
                        break;
                    }
                }
            }
            m_DestroyObjects.Clear();

            // The room is processed after all objects and updated after them, with each pass
            // finishing before the next starts.
            m_Room.Process();

            foreach (GameObject obj in m_Objects) {
                obj.Update();
            }
            m_Room.Update();

            // GameState.FrameElapsed runs only on unpaused frames, so fades, messages and menus
            // are not counted.
            if (!this.IsPaused()) {
                GameState.FrameElapsed();
            }

            // Only one overlay gets the frame, checked in this order: message, pause menu, level
            // summary. The pause button is read only when none of them is active.
            if (m_Message.IsActive()) {
                m_Message.Process();
                if (m_Message.IsFinished()) {
                    // A message that closes a finished level starts a fast fade-out; otherwise the
                    // unpause matches the pause taken in DisplayMessage.
                    if (m_Finished) {
                        m_FadeState = FadeState.FADE_OUT;
                        m_SlowFade = false;
                        m_FadeCounter = 0;
                    }
                    else {
                        UnpauseGame();
                    }
                }
            }

            else if (m_PauseMenu.IsActive()) {
                m_PauseMenu.Process();
                m_PauseMenu.Update();
                if (!m_PauseMenu.IsActive()) {
                    // Quit and restart both mark the level finished and start a fast fade-out, and
                    // the choice is read again once the fade completes. Closing the menu any other
                    // way releases the pause taken when it opened.
                    if (m_PauseMenu.IsQuitRequested()) {
                        m_Finished = true;
                        m_FadeState = FadeState.FADE_OUT;
                        m_SlowFade = false;
                        m_FadeCounter = 0;
                    }
                    else if (m_PauseMenu.IsRestartRequested()) {
                        m_Finished = true;
                        m_FadeState = FadeState.FADE_OUT;
                        m_SlowFade = false;
                        m_FadeCounter = 0;
                    }
                    else {
                        UnpauseGame();
                    }
                }
            }

            else if (m_LevelSummary.IsActive()) {
                m_LevelSummary.Process();
                m_LevelSummary.Update();
            }

            else {
                bool controller_disconnected = false;
                controller_disconnected = GameInput.IsControllerDisconnected();
                if ((GameInput.GetNewButtons() & GameInput.GameButtons.Pause) != 0 ||
                    controller_disconnected) {
                    // The menu opens only when nothing else holds a pause, such as a fade-in or a
                    // message. A disconnected controller opens it the same way as the pause
                    // button.
                    if (!this.IsPaused()) {
                        m_PauseMenu.Activate();
                        PauseGame();
                    }
                }
            }

            if (m_FadeState == FadeState.FADE_IN) {
                --m_FadeCounter;
                if (m_FadeCounter == FadeSteps-1) {
                    this.Pause();
                }
                if (m_FadeCounter <= 0) {
                    m_FadeState = FadeState.DISPLAY;
                    this.Unpause();
                }
            }
            else if (m_FadeState == FadeState.FADE_OUT) {
                // During a death fade-out the red pulse advances every frame, including frames
                // after the black fade is full.
                if (m_PlayerDead) {
                    UpdateDeathFlash();
                }
                // The counter climbs to its step count first; after that the branches below run
                // each frame until one switches mode.
                if ((!m_SlowFade && m_FadeCounter < FadeSteps) ||
                    ( m_SlowFade && m_FadeCounter < SlowFadeSteps)) {
                    ++m_FadeCounter;
                }
                else if (m_PlayerDead && !m_Player.IsDeathSoundPlaying()) {
                    // After a death, once the death sound has stopped, the death is counted and
                    // the level restarts from a checkpoint as a new MainGame.
                    GameState.IncDeathCount();
                    GameState.SetUseCheckpoint();
                    Game1.instance.SetMode(new MainGame());
                }
                else if (m_Finished) {
                    // Waits frame after frame while a storage request is pending, such as the save
                    // started in EndLevel.
                    if (Storage.IsRequestPending()) {
                        return;
                    }
                    if (m_PauseMenu.IsQuitRequested()) {
                        Game1.instance.SetMode(new TitleScreen());
                    }
                    else if (m_PauseMenu.IsRestartRequested()) {
                        // Restart replays the current level by making it the next one before
                        // starting a new MainGame.
                        GameState.NextLevel = GameState.CurrentLevel;
                        GameState.RestartLevel();
                        Game1.instance.SetMode(new MainGame());
                    }
                    else if (m_LevelSummary.IsFinished()) {
                        // A completed level moves on only after the summary finishes. One-level
                        // mode returns to the title, trial mode stops past level 3, and a null
                        // level file leads to the credits. Otherwise the next level's intro is
                        // shown.
                        if (GameState.OneLevelMode) {
                            Game1.instance.SetMode(new TitleScreen());
                            return;
                        }

                        GameState.BeginNextLevel();

                        if (Guide.IsTrialMode && GameState.NextLevel > 3) {
                            Game1.ErrorMessage.DisplayMessage(Properties.Resources.end_of_demo_message);
                            Game1.instance.SetMode(new TitleScreen());
                        }

                        else if (GameState.GetLevelFile() == null) {
                            Game1.instance.SetMode(new Credits());
                        }
                        else {
                            Game1.instance.SetMode(new LevelIntro());
                        }

                    }

                }
            }
        }

        /// <summary>
        /// Keeps the player between 80 and 176 horizontally and between 80 and 112 vertically
        /// relative to the camera, then clamps the camera inside the room less a 256 by 192 view.
        /// For example, camera.X 0 and player X 200 give relx 200, so camera.X becomes 24.
        /// </summary>
        private void UpdateCamera() {

            float relx = m_Player.m_X - camera.X;
            if (relx > 176) {
                camera.X += relx - 176;
            }
            if (relx < 80) {
                camera.X -= 80 - relx;
            }
            if (camera.X < 0) { camera.X = 0; }
            if (camera.X > m_Room.GetWidth()-256) {
                camera.X = m_Room.GetWidth()-256;
            }

            float rely = m_Player.m_Y - camera.Y;
            if (rely > 112) {
                camera.Y += rely - 112;
            }
            if (rely < 80) {
                camera.Y -= 80 - rely;
            }
            if (camera.Y < 0) { camera.Y = 0; }
            if (camera.Y > m_Room.GetHeight()-192) {
                camera.Y = m_Room.GetHeight()-192;
            }
        }

        /// <summary>
        /// Lighting is built before the main batch, and room and objects are drawn sorted back to
        /// front. Lighting is drawn over them, and a second batch then draws overlays, status,
        /// fade, death tint and the message, menu and summary on top, in that order.
        /// </summary>
        public void Display() {

            m_Room.CreateLighting(spriteBatch);

            spriteBatch.Begin(SpriteSortMode.BackToFront, BlendState.AlphaBlend);

            m_Room.Draw(spriteBatch);

            foreach (GameObject obj in m_Objects) {
                obj.Draw(spriteBatch);
            }

            spriteBatch.End();

            m_Room.DrawLighting(spriteBatch);

            spriteBatch.Begin();

            m_Room.DrawOverlays(spriteBatch);

            m_StatusDisplay.Draw(spriteBatch);

            if (m_FadeState != FadeState.DISPLAY) {
                float percent;
                // The black overlay's strength is the counter's fraction of its step count; for
                // example, a slow-fade counter of 30 gives 30/60, half strength.
                if (m_SlowFade)
                    percent = (float)m_FadeCounter / SlowFadeSteps;
                else
                    percent = (float)m_FadeCounter / FadeSteps;
                Color color = Color.White * percent;
                spriteBatch.Draw(m_BlackBox, new Rectangle(0,0,SCREEN_WIDTH,SCREEN_HEIGHT), color);
            }

            if (m_PlayerDead) {
                Color color = Color.White * m_DeathPulseAlpha;
                spriteBatch.Draw(m_RedBox, new Rectangle(0,0,SCREEN_WIDTH,SCREEN_HEIGHT), color);
            }

            m_Message.Draw(spriteBatch);
            m_PauseMenu.Draw(spriteBatch);
            m_LevelSummary.Draw(spriteBatch);

            spriteBatch.End();
        }

        /// <summary>
        /// Queues a room switch for the next Update. While a non-empty name is pending, later calls
        /// are ignored, so the first request wins. The player stays paused until the switch is
        /// done.
        /// </summary>
        public void SetRoom(string name, PlayerEnterSide side, Vector2 adjust, int id) {
            if (m_NextRoom != null && m_NextRoom.Length != 0) {
                return;
            }
            m_NextRoom = name;
            m_EnterSide = side;
            m_ConnectionID = id;
            m_ConnectionAdjust = adjust;

            m_Player.Pause();
        }

        /// <summary>
        /// Queued for removal after the current object pass; duplicates are dropped so that an
        /// object is freed once.
        /// </summary>
        public void RemoveObject(GameObject obj) {
            if (!m_DestroyObjects.Contains(obj)) {
                m_DestroyObjects.Add(obj);
            }
        }

        /// <summary>
        /// Queued until the start of the next Update, so the object does not appear in GetObjects()
        /// before then.
        /// </summary>
        public void AddObject(GameObject obj) {
            m_AddObjects.Add(obj);
        }

        /// <summary>
        /// Returns the live list itself; it stays unchanged while objects iterate it during
        /// Process, because additions and removals are deferred.
        /// </summary>
        public List<GameObject> GetObjects() {
            return m_Objects;
        }

        public Player GetPlayer() {
            return m_Player;
        }

        public Room GetRoom() {
            return m_Room;
        }

        /// <summary>
        /// Both calls go through Game1.GetMainGame(), and each moves that instance's pause counter
        /// by one.
        /// </summary>
        public void PauseGame() {
            Game1.GetMainGame().Pause();
        }

        public void UnpauseGame() {
            Game1.GetMainGame().Unpause();
        }

        /// <summary>
        /// Pauses until the message finishes; Update then releases the pause or, on a finished
        /// level, starts the fade-out.
        /// </summary>
        public void DisplayMessage(string msg) {
            m_Message.DisplayMessage(msg);
            this.PauseGame();
        }

        /// <summary>
        /// Opens the summary, pauses, starts a slow fade-out and saves progress. The game then
        /// stays paused until Update switches mode, after the summary finishes and storage is idle.
        /// </summary>
        public void EndLevel(int id) {
            m_LevelSummary.Activate();
            PauseGame();
            m_Player.EndLevel();
            m_Finished = true;
            m_FadeState = FadeState.FADE_OUT;
            m_SlowFade = true;
            m_FadeCounter = 0;
            GameState.EndLevel(id);
            GameState.SaveProgress();
        }

        public bool IsPaused() {
            return m_PauseCount > 0;
        }

        public void Pause() {
            ++m_PauseCount;
        }

        public void Unpause() {
            --m_PauseCount;
        }

        /// <summary>
        /// Pauses and starts a fast fade-out. The death pulse is primed in HoldOut with a length of
        /// 0, so the first UpdateDeathFlash call moves straight into the first fade-in.
        /// </summary>
        public void PlayerDeath() {
            GameState.StoreTime();
            Pause();
            m_FadeState = FadeState.FADE_OUT;
            m_PlayerDead = true;
            m_FadeCounter = 0;

            m_DeathPulseCount = 0;
            m_DeathPulseLevel = 0;
            m_DeathPulseMax = 0;
            m_DeathPulseState = DeathPulseState.HoldOut;
            m_DeathPulseAlpha = 0.0f;
        }
        /// <summary>
        /// ID 1000 also ends the level.
        /// </summary>
        public void ActivateID(int id) {
            m_ActiveIDs[id] = true;
            if (id == 1000) {
                EndLevel(id);
            }
        }
        public void DeactivateID(int id) {
            m_ActiveIDs[id] = false;
        }
        public void SetIDActive(int id, bool active) {
            m_ActiveIDs[id] = active;
        }
        /// <summary>
        /// IDs never set read as inactive.
        /// </summary>
        public bool IsIDActive(int id) {
            bool is_active;
            if (m_ActiveIDs.TryGetValue(id, out is_active)) {
                return is_active;
            }
            return false;
        }

        /// <summary>
        /// Advances the red pulse by one frame, cycling through HoldOut, FadeIn, HoldIn and
        /// FadeOut. The first two pulses fade in over 30 frames, hold for 2, fade out over 15 and
        /// stay dark for 30, each starting with a short rumble. The third fades in over 60 frames
        /// with a long rumble. Its hold length is 1000000000 frames, so it stays full red.
        /// </summary>
        private void UpdateDeathFlash() {
            ++m_DeathPulseLevel;
            // m_DeathPulseLevel is reset to 0 after each phase change, so the new phase starts
            // from its first value.
            if (m_DeathPulseLevel >= m_DeathPulseMax) {
                switch (m_DeathPulseState) {
                    case DeathPulseState.HoldIn:
                        m_DeathPulseState = DeathPulseState.FadeOut;
                        m_DeathPulseMax = 15;
                        m_DeathPulseAlpha = 1.0f;
                        break;
                    case DeathPulseState.FadeIn:
                        m_DeathPulseState = DeathPulseState.HoldIn;
                        if (m_DeathPulseCount > 2) {
                            m_DeathPulseMax = 1000000000;
                        }
                        else {
                            m_DeathPulseMax = 2;
                        }
                        m_DeathPulseAlpha = (float)m_DeathPulseLevel / m_DeathPulseMax;
                        break;
                    case DeathPulseState.FadeOut:
                        m_DeathPulseState = DeathPulseState.HoldOut;
                        m_DeathPulseMax = 30;
                        m_DeathPulseAlpha = 1.0f - (float)m_DeathPulseLevel / m_DeathPulseMax;
                        break;
                    case DeathPulseState.HoldOut:
                    default:
                        ++m_DeathPulseCount;
                        m_DeathPulseState = DeathPulseState.FadeIn;
                        if (m_DeathPulseCount > 2) {
                            m_DeathPulseMax = SlowFadeSteps;
                            RumbleManager.Rumble("death_long");
                        }
                        else {
                            m_DeathPulseMax = 30;
                            RumbleManager.Rumble("death_short");
                        }
                        m_DeathPulseAlpha = 1.0f - (float)m_DeathPulseLevel / m_DeathPulseMax;
                        break;
                }
                m_DeathPulseLevel = 0;
            }
            // This switch alone sets the frame's alpha and overwrites any value set during a phase
            // change; for example, FadeIn at level 15 of 30 gives 0.5.
            switch (m_DeathPulseState) {
                case DeathPulseState.HoldIn:
                    m_DeathPulseAlpha = 1.0f;
                    break;
                case DeathPulseState.FadeIn:
                    m_DeathPulseAlpha = (float)m_DeathPulseLevel / m_DeathPulseMax;
                    break;
                case DeathPulseState.FadeOut:
                    m_DeathPulseAlpha = 1.0f - (float)m_DeathPulseLevel / m_DeathPulseMax;
                    break;
                default:
                    m_DeathPulseAlpha = 0.0f;
                    break;
            }
        }

    }

}
