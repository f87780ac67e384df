/*
 * Runs the title screen as a game mode. It shows an animated starfield and a logo that fades in
 * after a delay, then a pulsing prompt that waits for Accept. After that it runs a sign-in and
 * save-data load step, and finally a stack of menus that fade in and out: play, level select,
 * challenges, options, music test and an achievements list. Update moves the star cross-fade
 * forward and then dispatches on m_State; Display draws everything from the same fields in a
 * single sprite batch. CreateMenus builds the menus as plain data, and an item's action string
 * either names another menu, which SetCurrentMenu pushes, or a command that UpdateMenu carries
 * out. Two static fields outlive each instance, so a later visit skips the intro and can reopen
 * the level or challenge menu it was left from.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Storage;
using platform_xna.Properties;

namespace platform_xna {

    public class TitleScreen : GameMode {
        /// <summary>
        /// All timings are counted in Update calls. The logo fades over 60 steps in and again out,
        /// after a 45-step delay. The prompt fades over 32 steps and holds for 64, so one full
        /// prompt cycle (fade in, hold, fade out, hold hidden) takes 32 + 64 + 32 + 64 = 192
        /// updates. A menu change takes 24 updates to fade out and 24 more to fade in.
        /// </summary>
        const int LogoFadeSteps = 60;
        const int LogoFadeStartDelay = 45;
        const int PressStartFadeSteps = 32;
        const int PressStartHoldSteps = 64;
        const int MenuFadeSteps = 24;
        const int TitleXOffset = 0;
        const int TitleYOffset = 0;
        const int CopyrightYPos = 460;

        /// <summary>
        /// Four star textures cross-fade in pairs. Each fade phase lasts a random 40 to 80 updates
        /// and each hold phase a random 120 to 180. The frame picker in Update excludes two
        /// textures, so it needs at least three textures to be able to leave its loop.
        /// </summary>
        const int NumStars = 4;
        const int StarFadeMin = 40;
        const int StarFadeMax = 80;
        const int StarHoldMin = 120;
        const int StarHoldMax = 180;

        /// <summary>
        /// Standard menus stack their buttons downward from y 260 in steps of 64. A trial-mode main
        /// menu with five buttons therefore puts them at 260, 324, 388, 452 and 516.
        /// </summary>
        const int ButtonXPos = 426;
        const int ButtonYStart = 260;
        const int ButtonYSpacing = 64;
        const int MenuTitleYPos = 200;
        const int ListTitleYPos = 200;

        /// <summary>
        /// List rows start at y 290 and are 70 apart, so the three visible rows sit at 290, 360 and
        /// 430. Each row's icon is drawn at x 992, 8 pixels below its row's top. The scroll arrows
        /// sit at 274 and 492, just above and below the rows.
        /// </summary>
        const int ListItemXPos = 320;
        const int ListItemYStart = 290;
        const int ListItemYSpacing = 70;
        const int ListItemTextWidth = 640;
        const int ListItemTextHeight = 64;

        const int ListIconXPos = 992;
        const int ListIconYOffset = 8;

        /// <summary>
        /// This is the number of rows DisplayList draws at once. It also sets the scroll limit:
        /// with N items, m_ListScrollPos can reach at most N - 3.
        /// </summary>
        const int ListNumItemsVisible = 3;
        const int ListUpArrowYPos = 274;
        const int ListDownArrowYPos = 492;

        const string ListTitleFont = "MenuFont";
        const string ListItemFont = "MessageFont";

        const string MusicTestNameFont = "MessageFont";
        const int MusicTestNameXPos = 430;
        const int MusicTestNameYPos = 290;
        const int MusicTestNameWidth = 420;
        const int MusicTestNameHeight = 32;

        const string LevelInfoFont = "MessageFont";
        const int LevelInfoLineSpacing = 40;
        const int LevelInfoLineWidth = 420;
        const int LevelInfoLineXPos = 430;

        const int LevelInfoTitleXPos = 384;
        const int LevelInfoTitleYPos = 290;
        const int LevelInfoTitleWidth = 512;
        const int LevelInfoTitleHeight = 32;

        const int LevelInfoCoinYPos = 442;
        const int LevelInfoCoinSpacing = 48;
        const int LevelInfoCoinXPos = 584;

        const int LevelInfoMedalXPos = 750;
        const int LevelInfoMedalYPos = 370;

        const int ChallengeCoinsCollectedXPos = 950;
        const int ChallengeCoinsCollectedYPos = 241;

        const int ChallengeCoinsCollectedTextXPos = 990;
        const int ChallengeCoinsCollectedTextYPos = 212;

        const int ChallengeCoinsRequiredXPos = 446;
        const int ChallengeCoinsRequiredYPos = 441;

        const int ChallengeCoinsRequiredTextXPos = 486;
        const int ChallengeCoinsRequiredTextYPos = 410;

        /// <summary>
        /// Static, so it keeps its value across TitleScreen instances. UpdatePressStart sets it
        /// when Accept is pressed, and it is never cleared. Every later EnterMode therefore skips
        /// the logo, the prompt and the load step, and builds the menus straight away.
        /// </summary>
        static bool m_SelectedController = false;

        /// <summary>
        /// Index 0 is the Yes button. It is also the default button passed to the message box, and
        /// it is the only result that AskSignIn treats as a request to sign in.
        /// </summary>
        static string[] YesNoButtons = { Resources.yes, Resources.no };
        /// <summary>
        /// Content paths for the music test. Song index i is labelled with the resource string
        /// music_name_(i+1), so this order must match those strings. Left and Right keep the
        /// selection between 0 and Length - 1.
        /// </summary>
        static string[] MusicTestSongs = {
                                             "Music/AntipoleTitle",
                                             "Music/Intro_Levels",
                                             "Music/Area_Two",
                                             "Music/ChemicalLab_Loop",
                                             "Music/GravityTricks_Loop",
                                             "Music/FinalArea_Loop",
                                             "Music/AntipoleIntermission",
                                             "Music/Anti_Boss",
                                             "Music/Finale"
                                         };

        /// <summary>
        /// The order of these values matters. UpdatePressStart increments the enum to go from
        /// FadeIn to HoldIn and from FadeOut to HoldOut, so each fade value must sit directly
        /// before its hold value.
        /// </summary>
        enum FadeStep {
            Off,
            FadeIn,
            HoldIn,
            FadeOut,
            HoldOut
        }

        /// <summary>
        /// The intro runs in the listed order. LoadData is reached only when LogoFadeOut finishes.
        /// Menu is reached from LoadData, or directly from EnterMode when a controller was chosen
        /// on an earlier visit.
        /// </summary>
        enum State {
            LogoFadeIn,
            PressStart,
            LogoFadeOut,
            LoadData,
            Menu
        }

        /// <summary>
        /// Sub-states used only while m_State is LoadData. Every path through them ends in Waiting,
        /// and Waiting is what builds the menus.
        /// </summary>
        enum LoadDataState {
            Init,
            AskSignIn,
            ShowSignInPrompt,
            SignInPrompt,
            Waiting
        }

        /// <summary>
        /// action either names a menu, which opens it, or is a command word that UpdateMenu's
        /// switch handles. name is set only on items that are later found by it; the stereo and
        /// rumble toggles use this to relabel their own buttons.
        /// </summary>
        class MenuItem {
            public String action;
            public String name;
            public MenuButton button;
        }

        /// <summary>
        /// name is the key used by SetCurrentMenu, by the saved menu path and by the per-menu
        /// branches in UpdateMenu and DisplayMenu. hasList makes the list active whenever this menu
        /// becomes current.
        /// </summary>
        class Menu {
            public string name;
            public string title;
            public bool hasList;
            public List<MenuItem> items;

            /// <summary>
            /// A new menu starts with no items and no list; CreateMenus fills it in afterwards.
            /// </summary>
            public Menu() {
                items = new List<MenuItem>();
                hasList = false;
            }
        }

        /// <summary>
        /// One row of the achievements list. text holds the title and the description separated by
        /// a newline, displayText is the prebuilt text object for that string, and iconColor shows
        /// whether the achievement is complete.
        /// </summary>
        class MenuListItem {
            public String text;
            public Texture2D icon;
            public Color iconColor;
            public GameText displayText;
        }

        Texture2D m_TitleScreen;
        Texture2D m_Logo;
        Texture2D m_AchievementIcon;
        Texture2D m_ListBacking;
        Texture2D m_DownArrow;
        Texture2D m_LeftArrow;

        SpriteBatch spriteBatch;

        /// <summary>
        /// Counts from 0 to 60 for the logo fade-in, and again from 0 to 60 for the fade-out after
        /// Accept. Display turns it into an alpha value.
        /// </summary>
        int m_LogoFadeStep;
        /// <summary>
        /// Remaining wait before the logo starts fading in; it starts at 45 and counts down to 0.
        /// </summary>
        int m_FadeStartDelay;
        /// <summary>
        /// Counts updates within the current m_PressStartStep phase. It is reset to 0 at every
        /// phase change.
        /// </summary>
        int m_PressStartFadeStep;
        GameText m_PressStart;
        GameText m_Copyright;

        GameText m_MusicTestName;

        GameText m_LevelSelectName;
        GameText m_ChallengeName;
        GameText m_LevelSelectTargetTimeLabel;
        GameText m_LevelSelectTargetTimeNumber;
        GameText m_LevelSelectBestTimeLabel;
        GameText m_LevelSelectBestTimeNumber;
        GameText m_ChallengeSelectCoinsRequiredLabel;
        GameText m_ChallengeSelectCoinsRequiredNumber;
        GameText m_CoinsCollectedNumber;
        FadeStep m_PressStartStep;

        /// <summary>
        /// m_MenuActive decides whether Display draws the menu. m_ListActive decides whether the
        /// achievements list is drawn and scrolled; it is set from the current menu's hasList
        /// whenever a menu is swapped in.
        /// </summary>
        bool m_MenuActive;
        bool m_ListActive;
        /// <summary>
        /// m_Menus holds every built menu. m_MenuStack is the path the player navigated, with the
        /// top entry last. m_CurrentMenu is the menu on screen. m_NextMenu is only set while the
        /// current menu fades out before a swap.
        /// </summary>
        List<Menu> m_Menus;
        Menu m_CurrentMenu;
        Menu m_NextMenu;
        List<Menu> m_MenuStack;
        /// <summary>
        /// Challenges are levels 30 to 37. Each needs 6 more collected coins than the one before:
        /// level 30 needs 6 and level 37 needs 8 × 6 = 48.
        /// </summary>
        const int MinChallengeLevel = 30;
        const int MaxChallengeLevel = 37;
        const int CoinsPerChallengeLevel = 6;
        /// <summary>
        /// Both fields are static, so they outlive the instance. They are written when a level or
        /// challenge starts and read and cleared by the next CreateMenus. That lets the next title
        /// screen reopen the same menu path with the same level selected.
        /// </summary>
        static List<string> m_SavedMenuStack;
        static int m_SavedLevelSelection;
        /// <summary>
        /// -1 means no button is highlighted, which is the case throughout a fade. The first update
        /// after a fade ends sets it to 0.
        /// </summary>
        int m_MenuPos;
        bool m_MenuFading;
        bool m_MenuBackingVisible;
        /// <summary>
        /// Counts 0 to 24 within the current half of a menu transition.
        /// </summary>
        int m_MenuFadeCounter;
        State m_State;

        Texture2D m_TitleScreenBack;
        Texture2D m_TitleScreenTop;
        Texture2D[] m_TitleScreenStars;
        /// <summary>
        /// m_StarAnimCount is the number of updates left in the current star phase.
        /// m_StarAnimCountMax is that phase's full length; Display divides one by the other to get
        /// the fade fraction.
        /// </summary>
        int m_StarAnimCount;
        int m_StarAnimCountMax;
        /// <summary>
        /// Star layer 1 brightens during FadeIn and is fully lit during HoldIn. Layer 2 does the
        /// opposite, so one layer always fades in while the other fades out.
        /// </summary>
        int m_StarFrame1;
        int m_StarFrame2;
        FadeStep m_StarFadeStep;

        List<MenuListItem> m_ListItems;
        /// <summary>
        /// Index of the first visible list row.
        /// </summary>
        int m_ListScrollPos;

        GameText m_MenuTitle;
        /// <summary>
        /// Title of the menu waiting to be shown. ActivateCurrentMenu stores it, and UpdateMenu
        /// turns it into m_MenuTitle at the moment the menus swap.
        /// </summary>
        String m_NewMenuTitle;

        LoadDataState m_LoadDataState;
        /// <summary>
        /// Handle from BeginShowMessageBox, polled in the AskSignIn state.
        /// </summary>
        IAsyncResult m_ASyncResult;

        /// <summary>
        /// The Displayed fields record the selection the on-screen text was built for. Setting one
        /// to -1 forces the text to be rebuilt on the next UpdateMenu.
        /// </summary>
        int m_MusicTestSelectedSong;
        int m_MusicTestDisplayedSong;
        int m_MusicTestPlayingSong;

        /// <summary>
        /// Level select and challenges share the same selected and displayed values.
        /// m_MaxLevelSelectLevel is copied from GameState.LastUnlockedLevel when the menus are
        /// built.
        /// </summary>
        int m_LevelSelectSelectedLevel;
        int m_LevelSelectDisplayedLevel;
        int m_MaxLevelSelectLevel;

        /// <summary>
        /// State for the three coins of the selected level. The alpha values run from 0 to 255 and
        /// are multiplied by the menu fade when the coins are drawn.
        /// </summary>
        bool[] m_LevelSelectCoinCollected;
        float[] m_LevelSelectCoinAlpha;
        Animation[] m_LevelSelectCoins;
        Animation m_TimeMedal;

        Animation m_CoinsCollected;
        Animation m_CoinsRequired;
        /// <summary>
        /// m_CurrentChallengeUnlocked is worked out in UpdateMenu for the selected challenge.
        /// m_NumCoinsCollected is counted once in CreateMenus, over every coin of levels 1 up to
        /// the last unlocked level.
        /// </summary>
        bool m_CurrentChallengeUnlocked;
        int m_NumCoinsCollected;

        bool m_FullscreenButtonOn;

        /// <summary>
        /// Menu actions set these two fields, and StartGame passes both to GameState.InitState.
        /// </summary>
        GameState.StartPoint m_GameStartPoint;
        GameState.GamePlayMode m_GamePlayMode;




        /// <summary>
        /// Gets the graphics device from Game1's services to create the sprite batch; all content
        /// loading waits until EnterMode.
        /// </summary>
        public TitleScreen() {
            IGraphicsDeviceService service = (IGraphicsDeviceService)Game1.instance.Services.GetService(typeof(IGraphicsDeviceService));
            spriteBatch = new SpriteBatch(service.GraphicsDevice);
        }

        /// <summary>
        /// The menus' list rows need m_AchievementIcon, so the textures are loaded here before
        /// CreateMenus can run further down.
        /// </summary>
        public void EnterMode() {
            m_TitleScreen = Game1.instance.Content.Load<Texture2D>("TitleScreen");
            m_Logo = Game1.instance.Content.Load<Texture2D>("antipolelogo");
            m_AchievementIcon = Game1.instance.Content.Load<Texture2D>("Medal_0");
            m_ListBacking = Game1.instance.Content.Load<Texture2D>("LevelSummary");
            m_DownArrow = Game1.instance.Content.Load<Texture2D>("Sprite/ArrowDown");
            m_LeftArrow = Game1.instance.Content.Load<Texture2D>("Sprite/ArrowLeft");

            // Resets the intro. The prompt stays hidden (Off) until the logo fade-in finishes, and
            // no menu is drawn until m_MenuActive is set.
            m_LogoFadeStep = 0;
            m_FadeStartDelay = LogoFadeStartDelay;
            m_PressStartStep = FadeStep.Off;
            m_MenuActive = false;
            m_MenuPos = -1;
            m_MenuBackingVisible = false;
            m_NewMenuTitle = null;

            m_FullscreenButtonOn = false;

            // On a repeat visit the intro and load step are skipped. CreateMenus starts a fade-in
            // of the main menu, or of the restored menu.
            if (m_SelectedController) {
                CreateMenus();
                m_State = State.Menu;
                m_MenuActive = true;
            }
            else {
                m_State = State.LogoFadeIn;
            }

            m_TitleScreenBack = Game1.instance.Content.Load<Texture2D>("TitleScreen_OuterSpace");
            m_TitleScreenTop = Game1.instance.Content.Load<Texture2D>("TitleScreen_Top");
            m_TitleScreenStars = new Texture2D[NumStars];
            for (int i = 0; i < NumStars; i++) {
                m_TitleScreenStars[i] = Game1.instance.Content.Load<Texture2D>("TitleScreen_Stars_0" + i);
            }

            // The starfield begins with frame 0 fading in over frame 1 for 40 updates. After that,
            // Update picks phases and lengths at random.
            m_StarFadeStep = FadeStep.FadeIn;
            m_StarAnimCount = m_StarAnimCountMax = StarFadeMin;
            m_StarFrame1 = 0;
            m_StarFrame2 = 1;

            GameText.TextOptions options = new GameText.TextOptions();
            options.font = ListTitleFont;
            options.bounds = new Rectangle(0, 540, MainGame.SCREEN_WIDTH, 64);
            options.color = Color.White;
            options.halign = GameText.HAlign.Center;
            options.typewriter = false;

            m_PressStart = new GameText(Resources.title_press_start, options);

            options.bounds.X = 128;
            options.bounds.Width = MainGame.SCREEN_WIDTH - 2 * options.bounds.X;
            options.bounds.Y = CopyrightYPos;
            options.bounds.Height = 64;
            options.halign = GameText.HAlign.Right;
            options.valign = GameText.VAlign.Top;
            options.font = "CopyrightFont";
            m_Copyright = new GameText(Resources.copyright_text, options);

            // Three coin animations for the level-select panel, placed at x 584, 632 and 680 on y
            // 442. ExitMode frees them together with the medal and both challenge coin icons.
            m_LevelSelectCoinCollected = new bool[3];
            m_LevelSelectCoinAlpha = new float[3];
            m_LevelSelectCoins = new Animation[3];
            for (int i = 0; i < 3; i++) {
                m_LevelSelectCoins[i] = ObjectFactory.CreateAnimation();
                m_LevelSelectCoins[i].SetFile("Animation/CollectibleItems");
                m_LevelSelectCoins[i].SetPos(LevelInfoCoinXPos + LevelInfoCoinSpacing * i, LevelInfoCoinYPos);
                m_LevelSelectCoins[i].SetAnimation("coin_idle");
            }
            // The medal is given a file and a position here; UpdateMenu makes it visible by
            // setting its alpha to 0 or 1.
            m_TimeMedal = ObjectFactory.CreateAnimation();
            m_TimeMedal.SetFile("Animation/LevelReward");
            m_TimeMedal.SetPos(LevelInfoMedalXPos, LevelInfoMedalYPos);

            m_CoinsCollected = ObjectFactory.CreateAnimation();
            m_CoinsCollected.SetFile("Animation/CollectibleItems");
            m_CoinsCollected.SetPos(ChallengeCoinsCollectedXPos, ChallengeCoinsCollectedYPos);
            m_CoinsCollected.SetAnimation("coin_idle");

            m_CoinsRequired = ObjectFactory.CreateAnimation();
            m_CoinsRequired.SetFile("Animation/CollectibleItems");
            m_CoinsRequired.SetPos(ChallengeCoinsRequiredXPos, ChallengeCoinsRequiredYPos);
            m_CoinsRequired.SetAnimation("coin_idle");

            // The title track loops. Leaving the music test restarts it the same way.
            Song song = Game1.instance.Content.Load<Song>("Music/AntipoleTitle");
            MediaPlayer.IsRepeating = true;
            MediaPlayer.Play(song);
        }

        /// <summary>
        /// Builds all eight menus, computing each button's position as items are added. It then
        /// counts collected coins and either restores a saved menu path or opens the main menu. It
        /// reads saved progress from GameState, so it runs only after loading finishes or when
        /// EnterMode finds a controller already chosen.
        /// </summary>
        void CreateMenus() {
            Menu m;
            MenuItem item;

            m_Menus = new List<Menu>();
            m_ListItems = new List<MenuListItem>();

            m = new Menu();
            m.title = Resources.menu_main_title;
            m.name = "mainmenu";

            // StartYPos moves down only when an item is actually added, so optional buttons leave
            // no gaps. Without the purchase item, Exit sits at 452 instead of 516.
            int StartYPos = ButtonYStart;
            item = new MenuItem();
            item.button = new MenuButton(ButtonXPos, StartYPos, Resources.menu_play_game);
            item.action = "playgame";
            m.items.Add(item);

            item = new MenuItem();
            StartYPos += ButtonYSpacing;
            item.button = new MenuButton(ButtonXPos, StartYPos, Resources.menu_achievements);
            item.action = "achievements";
            m.items.Add(item);

            item = new MenuItem();
            StartYPos += ButtonYSpacing;
            item.button = new MenuButton(ButtonXPos, StartYPos, Resources.menu_options);
            item.action = "options";
            m.items.Add(item);

            // The purchase entry exists only in trial mode. The purchase action re-creates the
            // title screen, so this check runs again afterwards.
            if (Guide.IsTrialMode) {
                item = new MenuItem();
                StartYPos += ButtonYSpacing;
                item.button = new MenuButton(ButtonXPos, StartYPos, Resources.menu_purchase);
                item.action = "purchase";
                m.items.Add(item);
            }

            item = new MenuItem();
            StartYPos += ButtonYSpacing;
            item.button = new MenuButton(ButtonXPos, StartYPos, Resources.menu_exit);
            item.action = "exit";
            m.items.Add(item);

            m_Menus.Add(m);

            m = new Menu();
            m.title = Resources.menu_achievements;
            m.name = "achievements";
            m.hasList = true;

            // The achievements menu's only button is Back, fixed at y 516 below the three list
            // rows.
            StartYPos = 516;
            item = new MenuItem();
            item.button = new MenuButton(ButtonXPos, StartYPos, Resources.menu_back);
            item.action = "pop";
            m.items.Add(item);

            m_Menus.Add(m);

            m = new Menu();
            m.title = Resources.menu_play_title;
            m.name = "playgame";

            StartYPos = ButtonYStart;
            // Continue appears only when a saved level exists, and then New Game drops one slot.
            // New Game's action is gamemode, so it opens the mode menu rather than starting play.
            if (GameState.SavedLevel > 0) {
                item = new MenuItem();
                item.button = new MenuButton(ButtonXPos, StartYPos, Resources.menu_continue);
                item.action = "continue";
                m.items.Add(item);

                StartYPos += ButtonYSpacing;
            }

            item = new MenuItem();
            item.button = new MenuButton(ButtonXPos, StartYPos, Resources.menu_new_game);
            item.action = "gamemode";
            m.items.Add(item);

            // Level select is offered only once at least one level is unlocked, matching the range
            // 1 to LastUnlockedLevel that Left and Right allow.
            if (GameState.LastUnlockedLevel > 0) {
                item = new MenuItem();
                StartYPos += ButtonYSpacing;
                item.button = new MenuButton(ButtonXPos, StartYPos, Resources.menu_level_select);
                item.action = "levelselect";
                m.items.Add(item);
            }

            item = new MenuItem();
            StartYPos += ButtonYSpacing;
            item.button = new MenuButton(ButtonXPos, StartYPos, Resources.menu_challenges);
            item.action = "challenges";
            m.items.Add(item);

            item = new MenuItem();
            StartYPos += ButtonYSpacing;
            item.button = new MenuButton(ButtonXPos, StartYPos, Resources.menu_back);
            item.action = "pop";
            m.items.Add(item);

            m_Menus.Add(m);

            m = new Menu();
            m.title = Resources.menu_game_mode;
            m.name = "gamemode";

            StartYPos = ButtonYStart;
            item = new MenuItem();
            item.button = new MenuButton(ButtonXPos, StartYPos, Resources.menu_normal_mode);
            item.action = "normalmode";
            item.name = "normalmode";
            m.items.Add(item);

            item = new MenuItem();
            StartYPos += ButtonYSpacing;
            item.button = new MenuButton(ButtonXPos, StartYPos, Resources.menu_hard_mode);
            item.action = "hardmode";
            item.name = "hardmode";
            m.items.Add(item);

            // The Infinite mode button is added only after that mode is unlocked; Back then moves
            // down one slot.
            if (GameState.InfiniteModeUnlocked) {
                item = new MenuItem();
                StartYPos += ButtonYSpacing;
                item.button = new MenuButton(ButtonXPos, StartYPos, Resources.menu_infinite_mode);
                item.action = "infinitemode";
                item.name = "infinitemode";
                m.items.Add(item);
            }

            item = new MenuItem();
            StartYPos += ButtonYSpacing;
            item.button = new MenuButton(ButtonXPos, StartYPos, Resources.menu_back);
            item.action = "pop";
            m.items.Add(item);

            m_Menus.Add(m);

            m = new Menu();
            m.title = Resources.menu_options_title;
            m.name = "options";

            StartYPos = ButtonYStart;
            item = new MenuItem();
            // The toggle labels show the setting currently saved in GameState. UpdateMenu flips
            // the setting and rewrites the label when the item is chosen.
            if (GameState.StereoDisabled) {
                item.button = new MenuButton(ButtonXPos, StartYPos, Resources.menu_mono_mode);
            }
            else {
                item.button = new MenuButton(ButtonXPos, StartYPos, Resources.menu_stereo_mode);
            }
            item.action = "stereo";
            item.name = "stereo";
            m.items.Add(item);

            item = new MenuItem();
            StartYPos += ButtonYSpacing;
            if (GameState.RumbleDisabled) {
                item.button = new MenuButton(ButtonXPos, StartYPos, Resources.rumble_off);
            }
            else {
                item.button = new MenuButton(ButtonXPos, StartYPos, Resources.rumble_on);
            }
            item.action = "rumble";
            item.name = "rumble";
            m.items.Add(item);

            item = new MenuItem();
            StartYPos += ButtonYSpacing;
            item.button = new MenuButton(ButtonXPos, StartYPos, Resources.menu_music_test);
            item.action = "musictest";
            item.name = "musictest";
            m.items.Add(item);

            item = new MenuItem();
            StartYPos += ButtonYSpacing;
            item.button = new MenuButton(ButtonXPos, StartYPos, Resources.menu_credits);
            item.action = "credits";
            item.name = "credits";
            m.items.Add(item);

            item = new MenuItem();
            StartYPos += ButtonYSpacing;
            item.button = new MenuButton(ButtonXPos, StartYPos, Resources.menu_back);
            item.action = "pop";
            m.items.Add(item);

            m_Menus.Add(m);

            m = new Menu();
            m.title = Resources.menu_options_title;
            m.name = "musictest";

            // The music test, level select and challenge menus put their two buttons at 452 and
            // 516. That leaves the area from y 290 down for the information DisplayMenu draws.
            StartYPos = 452;

            item = new MenuItem();
            item.button = new MenuButton(ButtonXPos, StartYPos, Resources.menu_play_song);
            item.action = "playsong";
            item.name = "playsong";
            m.items.Add(item);

            item = new MenuItem();
            StartYPos += ButtonYSpacing;
            item.button = new MenuButton(ButtonXPos, StartYPos, Resources.menu_back);
            item.action = "pop";
            m.items.Add(item);

            m_Menus.Add(m);

            m = new Menu();
            m.title = Resources.menu_level_select;
            m.name = "levelselect";

            StartYPos = 452;

            item = new MenuItem();
            item.button = new MenuButton(ButtonXPos, StartYPos, Resources.menu_play_level);
            item.action = "playlevel";
            item.name = "playlevel";
            m.items.Add(item);

            item = new MenuItem();
            StartYPos += ButtonYSpacing;
            item.button = new MenuButton(ButtonXPos, StartYPos, Resources.menu_back);
            item.action = "pop";
            m.items.Add(item);

            m_Menus.Add(m);

            m = new Menu();
            m.title = Resources.menu_challenges;
            m.name = "challenges";

            StartYPos = 452;

            item = new MenuItem();
            item.button = new MenuButton(ButtonXPos, StartYPos, Resources.menu_play_challenge);
            item.action = "playchallenge";
            item.name = "playchallenge";
            m.items.Add(item);

            item = new MenuItem();
            StartYPos += ButtonYSpacing;
            item.button = new MenuButton(ButtonXPos, StartYPos, Resources.menu_back);
            item.action = "pop";
            m.items.Add(item);

            m_Menus.Add(m);

            m_MenuStack = new List<Menu>();

            // Counts saved coin flags for levels 1 to LastUnlockedLevel, three per level. For
            // example, with two unlocked levels and three of those six flags set, the count is 3,
            // which is below the 6 that the first challenge needs.
            m_MaxLevelSelectLevel = GameState.LastUnlockedLevel;

            m_NumCoinsCollected = 0;
            for (int i = 1; i <= m_MaxLevelSelectLevel; i++) {
                for (int j = 1; j <= 3; j++) {
                    int item_id = GameState.GetItemIDForCoin(j, i);
                    if (GameState.SavedHasItemID[item_id]) {
                        m_NumCoinsCollected++;
                    }
                }
            }

            // Text for the collected-coin total, left-aligned at (990, 212) beside the coin icon
            // at (950, 241). It is built once here, so it shows the count from when the menus were
            // built.
            GameText.TextOptions options = new GameText.TextOptions();
            options.font = MusicTestNameFont;
            options.bounds.X = ChallengeCoinsCollectedTextXPos;
            options.bounds.Y = ChallengeCoinsCollectedTextYPos;
            options.bounds.Width = MusicTestNameWidth;
            options.bounds.Height = 40;
            options.valign = GameText.VAlign.Top;
            options.halign = GameText.HAlign.Left;

            m_CoinsCollectedNumber = new GameText(m_NumCoinsCollected.ToString(), options);

            // Created once and reused by every later instance.
            if (m_SavedMenuStack == null) {
                m_SavedMenuStack = new List<string>(10);
            }

            // Restores the saved path. Every name except the last is pushed directly, with no
            // entry side effects. The last one goes through SetCurrentMenu so that its setup and
            // fade-in run. Names that match no menu are skipped. Clearing the list means a saved
            // path is used only once.
            if (m_SavedMenuStack.Count > 0) {
                for (int i = 0; i < m_SavedMenuStack.Count - 1; i++) {
                    for (int j = 0; j < m_Menus.Count; j++) {
                        if (m_SavedMenuStack[i] == m_Menus[j].name) {
                            m_MenuStack.Add(m_Menus[j]);
                            break;
                        }
                    }
                }
                string last_menu_name = m_SavedMenuStack[m_SavedMenuStack.Count - 1];
                SetCurrentMenu(last_menu_name);
                // SetCurrentMenu has just reset the selection to 1 or 30, so the saved level has
                // to be written after that call, not before.
                if (last_menu_name == "challenges" || last_menu_name == "levelselect") {
                    m_LevelSelectSelectedLevel = m_SavedLevelSelection;
                }
                m_SavedMenuStack.Clear();
            }
            else {
                SetCurrentMenu("mainmenu");
            }

        }

        /// <summary>
        /// Looks a menu up by name, runs its entry setup, pushes it and starts the transition. With
        /// duplicate names the first match wins. It returns false when no menu has that name, and
        /// UpdateMenu uses that result to treat the action as a command instead.
        /// </summary>
        bool SetCurrentMenu(string name) {
            foreach (Menu m in m_Menus) {
                if (m.name == name) {
                    switch (name) {
                        // Entering the music test stops whatever is playing and selects the first
                        // song. A displayed index of -1 makes UpdateMenu build the song name on
                        // its next call.
                        case "musictest":
                            m_MusicTestSelectedSong = 0;
                            m_MusicTestDisplayedSong = -1;
                            m_MusicTestPlayingSong = 1;
                            m_MusicTestName = null;
                            MediaPlayer.Stop();
                            break;
                        case "levelselect":
                            // Level select always opens on level 1 and challenges on level 30. A
                            // restored path then replaces the selection with the saved one.
                            m_LevelSelectSelectedLevel = 1;
                            m_LevelSelectDisplayedLevel = -1;
                            break;
                        case "challenges":
                            m_LevelSelectSelectedLevel = MinChallengeLevel;
                            m_LevelSelectDisplayedLevel = -1;
                            m_CurrentChallengeUnlocked = false;
                            break;
                        // The achievement rows are built before the menu is pushed, so they
                        // already exist when the swap sets m_ListActive.
                        case "achievements": {
                                StartList("achievements");
                                break;
                            }
                    }
                    m_MenuStack.Add(m);
                    ActivateCurrentMenu();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Whatever is on top of the stack becomes the next menu, and the transition restarts from
        /// counter 0. It is called after both pushes and pops, so the stack must not be empty. If
        /// no menu is current yet, UpdateMenu swaps at once and only the fade-in is shown.
        /// </summary>
        void ActivateCurrentMenu() {
            m_NextMenu = m_MenuStack[m_MenuStack.Count - 1];
            m_MenuPos = -1;
            m_MenuFading = true;
            m_MenuFadeCounter = 0;
            m_NewMenuTitle = m_NextMenu.title;
        }

        /// <summary>
        /// Stops the music and frees the five animations created in EnterMode, so EnterMode must
        /// have run first.
        /// </summary>
        public void ExitMode() {
            m_TitleScreen = null;
            MediaPlayer.Stop();
            for (int i = 0; i < 3; i++) {
                ObjectFactory.FreeObject(m_LevelSelectCoins[i]);
            }
            ObjectFactory.FreeObject(m_TimeMedal);
            ObjectFactory.FreeObject(m_CoinsCollected);
            ObjectFactory.FreeObject(m_CoinsRequired);
        }

        /// <summary>
        /// Called once per update. It moves the stars, then runs the handler for the current state,
        /// then updates every panel animation whether or not it is visible.
        /// </summary>
        public void Update() {
            // Stars
            if (--m_StarAnimCount <= 0) {
                // Advances the star cycle FadeIn, HoldIn, FadeOut, HoldOut and back to FadeIn.
                // Each phase gets a new random length, and the timer is set to that length.
                switch (m_StarFadeStep) {
                    case FadeStep.FadeIn:
                        m_StarFadeStep = FadeStep.HoldIn;
                        m_StarAnimCountMax = Utility.RandomNumber(StarHoldMin, StarHoldMax);
                        m_StarAnimCount = m_StarAnimCountMax;
                        break;
                    case FadeStep.FadeOut:
                        m_StarFadeStep = FadeStep.HoldOut;
                        m_StarAnimCountMax = Utility.RandomNumber(StarHoldMin, StarHoldMax);
                        m_StarAnimCount = m_StarAnimCountMax;
                        break;
                    case FadeStep.HoldIn: {
                            m_StarFadeStep = FadeStep.FadeOut;

                            // Picks a new layer-2 frame that is neither the frame on layer 1 nor
                            // the one layer 2 just showed, so every fade reveals a different
                            // texture. With four textures at most two are excluded, so the loop
                            // always ends.
                            int prev_star = m_StarFrame2;
                            do {
                                m_StarFrame2 = Utility.RandomNumber(0, m_TitleScreenStars.Length);
                            } while (m_StarFrame2 == m_StarFrame1 || m_StarFrame2 == prev_star);
                            m_StarAnimCountMax = Utility.RandomNumber(StarFadeMin, StarFadeMax);
                            m_StarAnimCount = m_StarAnimCountMax;
                            break;
                        }
                    case FadeStep.HoldOut: {
                            m_StarFadeStep = FadeStep.FadeIn;

                            // Mirrors the layer-2 pick: the new layer-1 frame differs from layer
                            // 2's frame and from layer 1's previous frame.
                            int prev_star = m_StarFrame1;
                            do {
                                m_StarFrame1 = Utility.RandomNumber(0, m_TitleScreenStars.Length);
                            } while (m_StarFrame2 == m_StarFrame1 || m_StarFrame1 == prev_star);
                            m_StarAnimCountMax = Utility.RandomNumber(StarFadeMin, StarFadeMax);
                            m_StarAnimCount = m_StarAnimCountMax;
                            break;
                        }
                }
            }

            // Logo FSM
            switch (m_State) {
                case State.LogoFadeIn:
                    UpdateLogoFadeIn();
                    break;

                case State.PressStart:
                    UpdatePressStart();
                    break;

                case State.LogoFadeOut:
                    UpdateLogoFadeOut();
                    break;

                case State.LoadData:
                    UpdateLoading();
                    break;

                case State.Menu:
                    UpdateMenu();
                    break;
            }

            for (int i = 0; i < 3; i++) {
                m_LevelSelectCoins[i].Update();
            }
            m_TimeMedal.Update();
            m_CoinsCollected.Update();
            m_CoinsRequired.Update();
        }

        /// <summary>
        /// Waits 45 updates and then counts 60 fade steps, so the prompt starts fading in 105
        /// updates after entry.
        /// </summary>
        void UpdateLogoFadeIn() {
            if (m_FadeStartDelay > 0) {
                m_FadeStartDelay--;
                return;
            }

            if (m_LogoFadeStep < LogoFadeSteps) {
                m_LogoFadeStep++;
                if (m_LogoFadeStep == LogoFadeSteps) {
                    m_PressStartStep = FadeStep.FadeIn;
                    m_PressStartFadeStep = 0;
                    m_State = State.PressStart;
                    // Make sure we get a new controller
                    GameInput.ClearActiveController();
                }
            }
        }

        /// <summary>
        /// Cycles the prompt through its four phases and watches for Accept, which is checked in
        /// every phase, including while the prompt is hidden.
        /// </summary>
        void UpdatePressStart() {
            // In a fade phase the counter runs up to 32. The increment then moves to the matching
            // hold phase, as the FadeStep order allows.
            if (m_PressStartStep == FadeStep.FadeIn || m_PressStartStep == FadeStep.FadeOut) {
                if (m_PressStartFadeStep < PressStartFadeSteps) {
                    m_PressStartFadeStep++;
                    if (m_PressStartFadeStep == PressStartFadeSteps) {
                        m_PressStartStep++;
                        m_PressStartFadeStep = 0;
                    }
                }
            }
            else {
                // In a hold phase, after 64 updates HoldOut starts a new fade-in and HoldIn starts
                // a fade-out.
                m_PressStartFadeStep++;
                if (m_PressStartFadeStep == PressStartHoldSteps) {
                    if (m_PressStartStep == FadeStep.HoldOut) {
                        m_PressStartStep = FadeStep.FadeIn;
                    }
                    else {
                        m_PressStartStep = FadeStep.FadeOut;
                    }
                    m_PressStartFadeStep = 0;
                }
            }

            // Accept starts the logo fade-out from step 0 and sets the static flag that skips the
            // intro on every later visit.
            if ((GameInput.GetNewButtons() & GameInput.GameButtons.Accept) != 0) {
                SoundManager.PlayEffect("menu_accept");
                m_State = State.LogoFadeOut;
                m_LogoFadeStep = 0;
                m_SelectedController = true;
            }
        }

        /// <summary>
        /// After 60 fade-out steps the screen moves to the load step, always starting from Init.
        /// </summary>
        void UpdateLogoFadeOut() {
            if (m_LogoFadeStep < LogoFadeSteps) {
                m_LogoFadeStep++;
                if (m_LogoFadeStep == LogoFadeSteps) {
                    m_State = State.LoadData;
                    m_LoadDataState = LoadDataState.Init;
                }
            }
        }

        /// <summary>
        /// Handles one sign-in or load step per update. Every path finishes in Waiting, which
        /// builds the menus once storage is idle.
        /// </summary>
        void UpdateLoading() {
            switch (m_LoadDataState) {
                case LoadDataState.Init: {
                        // With no signed-in profile for the active player, a Yes/No box offers
                        // sign-in. With a profile, loading starts at once.
                        SignedInGamer gamer = Gamer.SignedInGamers[GameInput.GetActivePlayer()];
                        if (gamer == null) {
                            // If opening the box throws, the state stays Init and the next update
                            // checks and tries again.
                            try {
                                m_ASyncResult = Guide.BeginShowMessageBox(
                                    GameInput.GetActivePlayer(),
                                    "Sign In",
                                    "You must be signed in to save your progress. Would you like to sign in now?",
                                    YesNoButtons,
                                    0,
                                    MessageBoxIcon.Alert,
                                    null,
                                    null);
                                m_LoadDataState = LoadDataState.AskSignIn;
                            }
                            catch {
                            }
                        }
                        else {
                            // BEGIN LOAD >>>>
                            Storage.NewPlayer();
                            Storage.RequestLoad();
                            // <<<<< END LOAD

                            m_LoadDataState = LoadDataState.Waiting;
                        }
                        break;
                    }

                case LoadDataState.AskSignIn: {
                        // Polls until the box closes. Only button 0 (Yes) leads to the sign-in
                        // guide. No, or closing the box with no choice (null), loads at once.
                        if (m_ASyncResult.IsCompleted) {
                            int? button = Guide.EndShowMessageBox(m_ASyncResult);
                            if (button.HasValue) {
                                if (button == 0) {
                                    m_LoadDataState = LoadDataState.ShowSignInPrompt;
                                    break;
                                }
                            }

                            // BEGIN LOAD >>>>
                            Storage.NewPlayer();
                            Storage.RequestLoad();
                            // <<<<< END LOAD

                            m_LoadDataState = LoadDataState.Waiting;
                        }
                        break;
                    }

                case LoadDataState.ShowSignInPrompt: {
                        // Shows the sign-in guide with one pane, allowing profiles that are not
                        // online. If the call throws, the state does not change, so it is retried
                        // on the next update.
                        try {
                            Guide.ShowSignIn(1, false);
                            m_LoadDataState = LoadDataState.SignInPrompt;
                        }
                        catch {
                        }
                        break;
                    }

                case LoadDataState.SignInPrompt: {
                        // Whatever the player did in the guide, loading starts once the guide is
                        // closed.
                        if (!Guide.IsVisible) {
                            // BEGIN LOAD >>>>
                            Storage.NewPlayer();
                            Storage.RequestLoad();
                            // <<<<< END LOAD

                            m_LoadDataState = LoadDataState.Waiting;
                        }
                        break;
                    }

                case LoadDataState.Waiting: {
                        // Waits both for the storage request and for any error message on screen
                        // to be closed.
                        if (Storage.IsRequestPending()) {
                            break;
                        }

                        if (Game1.ErrorMessage.IsActive()) {
                            break;
                        }

                        // On error, storage is turned off for the session, the matching message is
                        // shown and the errors are cleared. The next update then waits on that
                        // message. Once it is closed, IsError is false and the menus are built, so
                        // a failed load still reaches the menu.
                        if (Storage.IsError()) {
                            Storage.SetStorageDisabled(true);
                            String error_string;
                            if (Storage.IsLoadError()) {
                                error_string = Resources.load_error;
                            }
                            else {
                                error_string = Resources.save_error;
                            }
                            Game1.ErrorMessage.DisplayMessage(error_string);
                            Storage.ClearErrors();
                            break;
                        }

                        // The menus are built only now because CreateMenus reads the loaded
                        // progress: saved level, unlocks and coin flags.
                        CreateMenus();
                        m_State = State.Menu;
                        m_MenuActive = true;
                        break;
                    }
            }
        }

        /// <summary>
        /// Works in three stages. First it rebuilds the information text for a selector menu whose
        /// selection changed. Then, while fading, it runs the transition and ignores input.
        /// Otherwise it handles input for the menu and the list.
        /// </summary>
        void UpdateMenu() {
            if (m_CurrentMenu != null && m_CurrentMenu.name == "musictest") {
                // Rebuilds only when the selection differs from the one displayed. For example,
                // song 2 is looked up as music_name_3.
                if (m_MusicTestName == null || m_MusicTestSelectedSong != m_MusicTestDisplayedSong) {
                    GameText.TextOptions options = new GameText.TextOptions();
                    options.bounds.Width = ListItemTextWidth;
                    options.bounds.Height = ListItemTextHeight;
                    options.color = Color.White;
                    options.font = MusicTestNameFont;
                    options.bounds.X = MusicTestNameXPos;
                    options.bounds.Y = MusicTestNameYPos;
                    options.bounds.Width = MusicTestNameWidth;
                    options.bounds.Height = MusicTestNameHeight;
                    options.halign = GameText.HAlign.Center;
                    options.valign = GameText.VAlign.Center;
                    options.color = Color.White;

                    string str = "music_name_" + (m_MusicTestSelectedSong + 1);

                    m_MusicTestName = new GameText(Resources.ResourceManager.GetString(str), options);
                    m_MusicTestDisplayedSong = m_MusicTestSelectedSong;
                }
            }
            else if (m_CurrentMenu != null && m_CurrentMenu.name == "levelselect") {
                // Builds the level panel: the title centred at y 290, then target time at 330 and
                // best time at 370. Each row's label is left-aligned and its value right-aligned
                // in the same 420-pixel bounds.
                if (m_LevelSelectName == null || m_LevelSelectSelectedLevel != m_LevelSelectDisplayedLevel) {
                    GameText.TextOptions options = new GameText.TextOptions();
                    options.bounds.Width = LevelInfoTitleWidth;
                    options.bounds.Height = LevelInfoTitleHeight;
                    options.color = Color.White;
                    options.font = LevelInfoFont;
                    options.bounds.X = LevelInfoTitleXPos;
                    options.bounds.Y = LevelInfoTitleYPos;
                    options.halign = GameText.HAlign.Center;
                    options.valign = GameText.VAlign.Center;
                    options.color = Color.White;

                    string str = GameState.GetLevelTitle(m_LevelSelectSelectedLevel);
                    m_LevelSelectName = new GameText(str, options);

                    options.bounds.Y += LevelInfoLineSpacing;
                    options.bounds.X = LevelInfoLineXPos;
                    options.bounds.Width = LevelInfoLineWidth;
                    options.halign = GameText.HAlign.Left;
                    str = Resources.target_time;
                    m_LevelSelectTargetTimeLabel = new GameText(str, options);

                    // Formats the time as minutes:seconds with the seconds padded to two digits.
                    // For example, 125 becomes "2:05" and 600 becomes "10:00".
                    int seconds = GameState.GetLevelTargetSeconds(m_LevelSelectSelectedLevel);
                    str = (seconds / 60) + ":";
                    seconds = seconds % 60;
                    if (seconds < 10) {
                        str += "0";
                    }
                    str += seconds;
                    options.halign = GameText.HAlign.Right;
                    m_LevelSelectTargetTimeNumber = new GameText(str, options);

                    options.bounds.Y += LevelInfoLineSpacing;
                    options.halign = GameText.HAlign.Left;
                    str = Resources.best_time;
                    m_LevelSelectBestTimeLabel = new GameText(str, options);

                    seconds = GameState.SavedBestTime[m_LevelSelectSelectedLevel];
                    // The medal shows when the level has a recorded best time no longer than the
                    // target. A best time of 0 means the level was never finished and shows the
                    // unfinished text.
                    if (seconds > 0 && seconds <= GameState.GetLevelTargetSeconds(m_LevelSelectSelectedLevel)) {
                        m_TimeMedal.SetAlpha(1.0f);
                    }
                    else {
                        m_TimeMedal.SetAlpha(0.0f);
                    }
                    if (seconds == 0) {
                        str = Resources.menu_best_time_unfinished;
                    }
                    else {
                        str = (seconds / 60) + ":";
                        seconds = seconds % 60;
                        if (seconds < 10) {
                            str += "0";
                        }
                        str += seconds;
                    }
                    options.halign = GameText.HAlign.Right;
                    m_LevelSelectBestTimeNumber = new GameText(str, options);

                    // A collected coin gets alpha 255 and a missing one 255/4, which integer
                    // division makes 63, about a quarter. On a level without coins all three get
                    // 0, which hides them.
                    if (GameState.GetLevelHasCoins(m_LevelSelectSelectedLevel)) {
                        for (int i = 1; i <= 3; i++) {
                            int item_id = GameState.GetItemIDForCoin(i, m_LevelSelectSelectedLevel);
                            m_LevelSelectCoinCollected[i - 1] = GameState.SavedHasItemID[item_id];
                            if (m_LevelSelectCoinCollected[i - 1]) {
                                m_LevelSelectCoinAlpha[i - 1] = 255;
                            }
                            else {
                                m_LevelSelectCoinAlpha[i - 1] = 255 / 4;
                            }
                        }
                    }
                    else {
                        for (int i = 0; i < 3; i++) {
                            m_LevelSelectCoinAlpha[i] = 0;
                        }

                    }

                    m_LevelSelectDisplayedLevel = m_LevelSelectSelectedLevel;
                }
            }
            else if (m_CurrentMenu != null && m_CurrentMenu.name == "challenges") {
                // Builds the same panel as level select, minus the coins, and adds the
                // coins-required line for the selected challenge.
                if (m_ChallengeName == null || m_LevelSelectSelectedLevel != m_LevelSelectDisplayedLevel) {
                    GameText.TextOptions options = new GameText.TextOptions();
                    options.bounds.Width = LevelInfoTitleWidth;
                    options.bounds.Height = LevelInfoTitleHeight;
                    options.color = Color.White;
                    options.font = LevelInfoFont;
                    options.bounds.X = LevelInfoTitleXPos;
                    options.bounds.Y = LevelInfoTitleYPos;
                    options.halign = GameText.HAlign.Center;
                    options.valign = GameText.VAlign.Center;
                    options.color = Color.White;

                    string str = GameState.GetLevelTitle(m_LevelSelectSelectedLevel);
                    m_ChallengeName = new GameText(str, options);

                    options.bounds.Y += LevelInfoLineSpacing;
                    options.bounds.X = LevelInfoLineXPos;
                    options.bounds.Width = LevelInfoLineWidth;
                    options.halign = GameText.HAlign.Left;
                    str = Resources.target_time;
                    m_LevelSelectTargetTimeLabel = new GameText(str, options);

                    int seconds = GameState.GetLevelTargetSeconds(m_LevelSelectSelectedLevel);
                    str = (seconds / 60) + ":";
                    seconds = seconds % 60;
                    if (seconds < 10) {
                        str += "0";
                    }
                    str += seconds;
                    options.halign = GameText.HAlign.Right;
                    m_LevelSelectTargetTimeNumber = new GameText(str, options);

                    options.bounds.Y += LevelInfoLineSpacing;
                    options.halign = GameText.HAlign.Left;
                    str = Resources.best_time;
                    m_LevelSelectBestTimeLabel = new GameText(str, options);

                    seconds = GameState.SavedBestTime[m_LevelSelectSelectedLevel];
                    if (seconds > 0 && seconds <= GameState.GetLevelTargetSeconds(m_LevelSelectSelectedLevel)) {
                        m_TimeMedal.SetAlpha(1.0f);
                    }
                    else {
                        m_TimeMedal.SetAlpha(0.0f);
                    }
                    if (seconds == 0) {
                        str = Resources.menu_best_time_unfinished;
                    }
                    else {
                        str = (seconds / 60) + ":";
                        seconds = seconds % 60;
                        if (seconds < 10) {
                            str += "0";
                        }
                        str += seconds;
                    }
                    options.halign = GameText.HAlign.Right;
                    m_LevelSelectBestTimeNumber = new GameText(str, options);

                    options.bounds.X = ChallengeCoinsRequiredTextXPos;
                    options.bounds.Y = ChallengeCoinsRequiredTextYPos;
                    options.halign = GameText.HAlign.Left;
                    m_ChallengeSelectCoinsRequiredLabel = new GameText(Resources.menu_coins_required, options);

                    options.bounds.X = ChallengeCoinsRequiredXPos;
                    options.halign = GameText.HAlign.Right;

                    // Each challenge needs 6 coins per step past level 30. Level 33 needs (33 - 30
                    // + 1) × 6 = 24, so it unlocks only if at least 24 coins are collected.
                    int num_required = ((m_LevelSelectSelectedLevel - MinChallengeLevel + 1) * CoinsPerChallengeLevel);
                    m_CurrentChallengeUnlocked = m_NumCoinsCollected >= num_required;

                    m_ChallengeSelectCoinsRequiredNumber = new GameText(num_required.ToString(), options);

                    m_LevelSelectDisplayedLevel = m_LevelSelectSelectedLevel;
                }
            }

            // During the first half the current menu fades out while the counter rises. At 24 the
            // pending menu swaps in and the counter restarts for the fade-in. When a half ends
            // with no pending menu, fading stops, so a full change takes 48 updates.
            if (m_MenuFading) {
                bool menu_changed = false;
                if (m_CurrentMenu == null) {
                    m_CurrentMenu = m_NextMenu;
                    m_NextMenu = null;
                    menu_changed = true;
                    m_ListActive = m_CurrentMenu.hasList;
                }

                m_MenuFadeCounter++;
                if (m_MenuFadeCounter >= MenuFadeSteps) {
                    m_MenuFadeCounter = 0;
                    if (m_NextMenu != null) {
                        m_CurrentMenu = m_NextMenu;
                        m_NextMenu = null;
                        menu_changed = true;
                        m_ListActive = m_CurrentMenu.hasList;
                    }
                    else {
                        m_MenuFading = false;
                    }
                }

                // The title text is rebuilt only when a swap happens, from the title
                // ActivateCurrentMenu stored.
                if (menu_changed) {
                    GameText.TextOptions options = new GameText.TextOptions();
                    options.bounds.Width = ListItemTextWidth;
                    options.bounds.Height = ListItemTextHeight;
                    options.color = Color.White;
                    options.font = ListTitleFont;
                    options.bounds.X = ListItemXPos;
                    options.bounds.Y = ListTitleYPos;
                    options.bounds.Width = ListItemTextWidth;
                    options.bounds.Height = ListItemTextHeight;
                    options.halign = GameText.HAlign.Center;
                    options.valign = GameText.VAlign.Top;
                    options.color = Color.White;

                    m_MenuTitle = new GameText(m_NewMenuTitle, options);
                }

                // With the highlight cleared, UpdateMenuColors turns every button off for the
                // whole fade. The return means no input is read until the fade ends.
                if (m_MenuPos != -1) {
                    m_MenuPos = -1;
                }
                UpdateMenuColors();
                return;
            }
            else {
                bool need_update = false;
                // The first update after a fade highlights the first item.
                if (m_MenuPos < 0) {
                    m_MenuPos = 0;
                    need_update = true;
                }

                if (!m_MenuFading) {
                    if ((GameInput.GetNewButtons() & GameInput.GameButtons.Accept) != 0) {
                        // Every accepted action plays the accept sound except playchallenge, which
                        // plays accept or cancel depending on whether the challenge is unlocked.
                        string action = m_CurrentMenu.items[m_MenuPos].action;
                        if (action != "playchallenge") {
                            SoundManager.PlayEffect("menu_accept");
                        }

                        // Back saves settings when leaving options and restarts the looping title
                        // track when leaving the music test. The bottom menu on the stack is never
                        // popped.
                        if (action == "pop") {
                            if (m_CurrentMenu.name == "options") {
                                Storage.RequestSave();
                            }
                            else if (m_CurrentMenu.name == "musictest") {
                                Song song = Game1.instance.Content.Load<Song>("Music/AntipoleTitle");
                                MediaPlayer.IsRepeating = true;
                                MediaPlayer.Play(song);
                            }
                            if (m_MenuStack.Count > 1) {
                                m_MenuStack.RemoveAt(m_MenuStack.Count - 1);
                                ActivateCurrentMenu();
                            }

                        }
                        else if (!SetCurrentMenu(m_CurrentMenu.items[m_MenuPos].action)) {
                            switch (m_CurrentMenu.items[m_MenuPos].action) {
                                case "continue":
                                    m_MenuActive = false;
                                    m_GameStartPoint = GameState.StartPoint.Continue;
                                    StartGame();
                                    break;
                                // The mode choices set only m_GamePlayMode; m_GameStartPoint keeps
                                // whatever value the field already holds.
                                case "normalmode":
                                    m_MenuActive = false;
                                    m_GamePlayMode = GameState.GamePlayMode.Normal;
                                    StartGame();
                                    break;
                                case "hardmode":
                                    m_MenuActive = false;
                                    m_GamePlayMode = GameState.GamePlayMode.Hard;
                                    StartGame();
                                    break;
                                case "infinitemode":
                                    m_MenuActive = false;
                                    m_GamePlayMode = GameState.GamePlayMode.Infinite;
                                    StartGame();
                                    break;
                                case "newgame":
                                    m_MenuActive = false;
                                    m_GameStartPoint = GameState.StartPoint.NewGame;
                                    StartGame();
                                    break;
                                case "playlevel":
                                    {
                                        // Saves the names on the menu path and the selected level
                                        // in the static fields. The next title screen then reopens
                                        // level select on this level.
                                        for (int i = 0; i < m_MenuStack.Count; i++) {
                                            m_SavedMenuStack.Add(m_MenuStack[i].name);
                                        }
                                        m_SavedLevelSelection = m_LevelSelectSelectedLevel;
                                        m_MenuActive = false;
                                        m_GameStartPoint = GameState.StartPoint.LevelSelect;
                                        StartGame();
                                    }
                                    break;
                                case "playchallenge":
                                    // A locked challenge only plays the cancel sound and stays in
                                    // the menu.
                                    if (m_CurrentChallengeUnlocked) {
                                        for (int i = 0; i < m_MenuStack.Count; i++) {
                                            m_SavedMenuStack.Add(m_MenuStack[i].name);
                                        }
                                        m_SavedLevelSelection = m_LevelSelectSelectedLevel;
                                        SoundManager.PlayEffect("menu_accept");
                                        m_MenuActive = false;
                                        m_GameStartPoint = GameState.StartPoint.LevelSelect;
                                        StartGame();
                                    }
                                    else {
                                        SoundManager.PlayEffect("menu_cancel");
                                    }
                                    break;
                                case "stereo": {
                                        // Flips the setting and rewrites the label on the item
                                        // named stereo. The change is saved when the options menu
                                        // is left by Back or Cancel.
                                        GameState.StereoDisabled = !GameState.StereoDisabled;
                                        for (int i = 0; i < m_CurrentMenu.items.Count; i++) {
                                            if (m_CurrentMenu.items[i].name == "stereo") {
                                                if (GameState.StereoDisabled) {
                                                    m_CurrentMenu.items[i].button.SetText(Resources.menu_mono_mode);
                                                }
                                                else {
                                                    m_CurrentMenu.items[i].button.SetText(Resources.menu_stereo_mode);
                                                }
                                                break;
                                            }
                                        }
                                        break;
                                    }
                                case "rumble": {
                                        GameState.RumbleDisabled = !GameState.RumbleDisabled;
                                        for (int i = 0; i < m_CurrentMenu.items.Count; i++) {
                                            if (m_CurrentMenu.items[i].name == "rumble") {
                                                if (GameState.RumbleDisabled) {
                                                    m_CurrentMenu.items[i].button.SetText(Resources.rumble_off);
                                                }
                                                else {
                                                    m_CurrentMenu.items[i].button.SetText(Resources.rumble_on);
                                                }
                                                break;
                                            }
                                        }
                                        break;
                                    }
                                case "exit":
                                    Game1.instance.Exit();
                                    break;
                                // A signed-in non-guest with purchase rights gets the marketplace,
                                // and the title screen is replaced with a new instance, so the
                                // menus are rebuilt and trial mode is checked again. With no
                                // profile, reading its properties throws, and the catch shows the
                                // same message as a refused purchase.
                                case "purchase": {
                                        bool have_error = false;
                                        try {
                                            SignedInGamer gamer = Gamer.SignedInGamers[(int)GameInput.GetActivePlayer()];
                                            if (!gamer.IsGuest && gamer.Privileges.AllowPurchaseContent) {
                                                Guide.ShowMarketplace(GameInput.GetActivePlayer());
                                                Game1.instance.SetMode(new TitleScreen());
                                            }
                                            else {
                                                have_error = true;
                                            }
                                        }
                                        catch {
                                            have_error = true;
                                        }
                                        if (have_error) {
                                            Game1.ErrorMessage.DisplayMessage(Resources.purchase_not_signed_in);
                                        }
                                        break;
                                    }
                                case "playsong": {
                                        // The chosen song plays once without looping; leaving the
                                        // music test brings back the looping title track.
                                        Song song = Game1.instance.Content.Load<Song>(MusicTestSongs[m_MusicTestSelectedSong]);
                                        MediaPlayer.IsRepeating = false;
                                        MediaPlayer.Play(song);
                                        break;
                                    }
                                case "credits": {
                                        // Settings are saved before switching to the credits mode.
                                        Storage.RequestSave();
                                        Game1.instance.SetMode(new Credits());
                                        break;
                                    }
                            }
                        }
                    }
                    else if (GameInput.TestNewButtons(GameInput.GameButtons.Up)) {
                        // Up and Down wrap around; for example, Up on item 0 of five moves to item
                        // 4. While the list is active the move sound is skipped here, because
                        // scrolling plays its own sound.
                        if (!m_ListActive) {
                            SoundManager.PlayEffect("menu_move");
                        }
                        m_CurrentMenu.items[m_MenuPos].button.Deactivate();
                        m_MenuPos--;
                        if (m_MenuPos < 0) {
                            m_MenuPos = m_CurrentMenu.items.Count - 1;
                        }
                        need_update = true;
                    }
                    else if (GameInput.TestNewButtons(GameInput.GameButtons.Down)) {
                        if (!m_ListActive) {
                            SoundManager.PlayEffect("menu_move");
                        }
                        m_MenuPos++;
                        if (m_MenuPos >= m_CurrentMenu.items.Count) {
                            m_MenuPos = 0;
                        }
                        need_update = true;
                    }
                    else if (GameInput.TestNewButtons(GameInput.GameButtons.Cancel)) {
                        // Cancel behaves like Back, except that it plays the cancel sound and does
                        // nothing on the bottom menu.
                        if (m_MenuStack.Count > 1) {
                            if (m_CurrentMenu.name == "musictest") {
                                Song song = Game1.instance.Content.Load<Song>("Music/AntipoleTitle");
                                MediaPlayer.IsRepeating = true;
                                MediaPlayer.Play(song);
                            }
                            else if (m_CurrentMenu.name == "options") {
                                Storage.RequestSave();
                            }
                            SoundManager.PlayEffect("menu_cancel");
                            m_MenuStack.RemoveAt(m_MenuStack.Count - 1);
                            ActivateCurrentMenu();
                        }
                    }
                    else if (GameInput.TestNewButtons(GameInput.GameButtons.Left)) {
                        // Left and Right change the selection in the three selector menus, clamped
                        // to each menu's range. The move sound plays even when at the limit. The
                        // panel text is rebuilt on the next update because the displayed value no
                        // longer matches.
                        if (m_CurrentMenu.name == "musictest") {
                            SoundManager.PlayEffect("menu_move");
                            if (m_MusicTestSelectedSong > 0) {
                                m_MusicTestSelectedSong--;
                            }
                        }
                        else if (m_CurrentMenu.name == "levelselect") {
                            SoundManager.PlayEffect("menu_move");
                            if (m_LevelSelectSelectedLevel > 1) {
                                m_LevelSelectSelectedLevel--;
                            }
                        }
                        else if (m_CurrentMenu.name == "challenges") {
                            SoundManager.PlayEffect("menu_move");
                            if (m_LevelSelectSelectedLevel > MinChallengeLevel) {
                                m_LevelSelectSelectedLevel--;
                            }
                        }
                    }
                    else if (GameInput.TestNewButtons(GameInput.GameButtons.Right)) {
                        if (m_CurrentMenu.name == "musictest") {
                            SoundManager.PlayEffect("menu_move");
                            if (m_MusicTestSelectedSong < MusicTestSongs.Length - 1) {
                                m_MusicTestSelectedSong++;
                            }
                        }
                        else if (m_CurrentMenu.name == "levelselect") {
                            SoundManager.PlayEffect("menu_move");
                            if (m_LevelSelectSelectedLevel < m_MaxLevelSelectLevel) {
                                m_LevelSelectSelectedLevel++;
                            }
                        }
                        else if (m_CurrentMenu.name == "challenges") {
                            SoundManager.PlayEffect("menu_move");
                            if (m_LevelSelectSelectedLevel < MaxChallengeLevel) {
                                m_LevelSelectSelectedLevel++;
                            }
                        }
                    }
                }

                // The list is handled in the same update as the menu, so Up and Down both move the
                // button highlight and scroll the list. The scroll stops at count - 3; ten items
                // allow positions 0 to 7.
                if (m_ListActive) {
                    if (GameInput.TestNewButtons(GameInput.GameButtons.Up)) {
                        if (m_ListScrollPos > 0) {
                            m_ListScrollPos--;
                            SoundManager.PlayEffect("menu_move");
                        }
                    }
                    else if (GameInput.TestNewButtons(GameInput.GameButtons.Down)) {
                        if (m_ListScrollPos + ListNumItemsVisible < m_ListItems.Count) {
                            m_ListScrollPos++;
                            SoundManager.PlayEffect("menu_move");
                        }
                    }
                    else if ((GameInput.GetNewButtons() & (GameInput.GameButtons.Jump
                                                          | GameInput.GameButtons.Start
                                                          | GameInput.GameButtons.Fire
                                                          | GameInput.GameButtons.Cancel)) != 0) {
                        m_ListActive = false;
                    }
                }

                // Buttons are updated on every update that is not fading.
                foreach (MenuItem item in m_CurrentMenu.items) {
                    item.button.Update();
                }

                if (need_update) {
                    UpdateMenuColors();
                }
            }
        }

        /// <summary>
        /// Turns on the button at m_MenuPos and turns all the others off. With -1 every button ends
        /// up off.
        /// </summary>
        void UpdateMenuColors() {

            for (int i = 0; i < m_CurrentMenu.items.Count; i++) {
                if (m_MenuPos == i) {
                    m_CurrentMenu.items[i].button.Activate();
                }
                else {
                    m_CurrentMenu.items[i].button.Deactivate();
                }
            }
        }

        /// <summary>
        /// Passes the start point, the shared selected level and the play mode to GameState, then
        /// switches to the level intro mode. The selected level is passed even for Continue and the
        /// mode choices.
        /// </summary>
        void StartGame() {
            GameState.InitState(m_GameStartPoint, m_LevelSelectSelectedLevel, m_GamePlayMode);
            Game1.instance.SetMode(new LevelIntro());
        }

        /// <summary>
        /// Draws everything inside one Begin/End pair, back to front: the space background, two
        /// star layers, the top layer, the logo, the menu, the intro texts and finally the list.
        /// </summary>
        public void Display() {
            Color logoColor = new Color();
            Color buttonsColor = new Color();

            Vector2 pos = new Vector2();
            // Centres the logo horizontally and places its vertical centre at y 240.
            pos.Y = 240 - m_Logo.Height / 2;
            pos.X = (MainGame.SCREEN_WIDTH - m_Logo.Width) / 2;

            // During the fade-in the logo's alpha is step/60; step 30 gives 0.5. During the
            // fade-out the top layer and the logo both fade by 1 - step/60. In LoadData and Menu
            // neither branch runs, so both colours stay at the default transparent black and those
            // two layers draw as invisible.
            if (m_State == State.LogoFadeIn || m_State == State.PressStart) {
                logoColor = Color.White * ((float)m_LogoFadeStep / LogoFadeSteps);
                buttonsColor = Color.White;
            }
            else if (m_State == State.LogoFadeOut) {
                buttonsColor = logoColor = Color.White * (1.0f - (float)m_LogoFadeStep / LogoFadeSteps);
            }

            spriteBatch.Begin();

            // Draw stars
            float star_fade_perc;
            // The fraction is layer 1's brightness, and layer 2 gets the remainder. In FadeIn with
            // 10 of 40 updates left, layer 1 is at 0.75 and layer 2 at 0.25.
            if (m_StarFadeStep == FadeStep.FadeIn) {
                star_fade_perc = 1.0f - (float)m_StarAnimCount / m_StarAnimCountMax;
            }
            else if (m_StarFadeStep == FadeStep.FadeOut) {
                star_fade_perc = (float)m_StarAnimCount / m_StarAnimCountMax;
            }
            else if (m_StarFadeStep == FadeStep.HoldOut) {
                star_fade_perc = 0.0f;
            }
            else {
                star_fade_perc = 1.0f;
            }
            Color c1 = Color.White * star_fade_perc;
            Color c2 = Color.White * (1.0f - star_fade_perc);
            Vector2 starpos = new Vector2(0, 0);

            spriteBatch.Draw(m_TitleScreenBack, starpos, Color.White);
            spriteBatch.Draw(m_TitleScreenStars[m_StarFrame1], starpos, c1);
            spriteBatch.Draw(m_TitleScreenStars[m_StarFrame2], starpos, c2);
            spriteBatch.Draw(m_TitleScreenTop, starpos, buttonsColor);

            spriteBatch.Draw(m_Logo, pos, logoColor);

            if (m_MenuActive) {
                DisplayMenu(spriteBatch);
            }

            if (m_State == State.LogoFadeIn || m_State == State.PressStart) {
                m_Copyright.Draw(spriteBatch);

                if (m_PressStartStep != FadeStep.Off) {
                    DisplayPressStart(spriteBatch);
                }
            }

            if (m_ListActive) {
                DisplayList();
            }
            spriteBatch.End();
        }

        /// <summary>
        /// Gets the prompt's alpha from progress through the current phase; step 8 of 32 gives 0.25
        /// when fading in and 0.75 when fading out. HoldOut draws nothing.
        /// </summary>
        void DisplayPressStart(SpriteBatch spriteBatch) {
            Color pressstartColor = Color.White;

            switch (m_PressStartStep) {
                case FadeStep.FadeIn:
                    pressstartColor *= (float)m_PressStartFadeStep / PressStartFadeSteps;
                    m_PressStart.SetColor(pressstartColor);
                    m_PressStart.Draw(spriteBatch);
                    break;
                case FadeStep.FadeOut:
                    pressstartColor *= 1.0f - (float)m_PressStartFadeStep / PressStartFadeSteps;
                    m_PressStart.SetColor(pressstartColor);
                    m_PressStart.Draw(spriteBatch);
                    break;
                case FadeStep.HoldIn:
                    m_PressStart.SetColor(Color.White);
                    m_PressStart.Draw(spriteBatch);
                    break;
            }
        }

        /// <summary>
        /// Draws the backing, title, panel and buttons of the current menu, faded by the transition
        /// alpha. It does nothing before the first menu has been swapped in.
        /// </summary>
        void DisplayMenu(SpriteBatch spriteBatch) {
            if (m_CurrentMenu == null) {
                return;
            }

            Color c = GetMenuFadeColor();
            Color backingColor;
            // The backing fades in with the first menu only. Once that first fade ends it stays
            // fully opaque, and later transitions fade only what is drawn on top of it.
            if (m_MenuBackingVisible) {
                backingColor = Color.White;
            }
            else {
                if (!m_MenuFading) {
                    m_MenuBackingVisible = true;
                }
                backingColor = c;
            }

            Vector2 backingpos = new Vector2();
            backingpos.X = (MainGame.SCREEN_WIDTH - m_ListBacking.Width) / 2;
            backingpos.Y = (MainGame.SCREEN_HEIGHT - m_ListBacking.Height) / 2;

            spriteBatch.Draw(m_ListBacking, backingpos, backingColor);

            if (m_MenuTitle != null) {
                m_MenuTitle.SetColor(c);
                m_MenuTitle.Draw(spriteBatch);
            }

            if (m_CurrentMenu.name == "musictest") {
                if (m_MusicTestName != null) {
                    m_MusicTestName.Draw(spriteBatch);
                    Rectangle pos = m_MusicTestName.GetBounds();

                    // The arrows sit 4 pixels outside the text bounds, and the right arrow is the
                    // left texture flipped. Each is drawn only when the selection can move that
                    // way.
                    Vector2 arrowpos = new Vector2(pos.X - m_LeftArrow.Width - 4, pos.Y);
                    if (m_MusicTestSelectedSong > 0) {
                        spriteBatch.Draw(m_LeftArrow, arrowpos, c);
                    }

                    arrowpos.X = pos.X + pos.Width + 4;
                    if (m_MusicTestSelectedSong < MusicTestSongs.Length - 1) {
                        spriteBatch.Draw(m_LeftArrow, arrowpos, null, c, 0, Vector2.Zero, 1.0f, SpriteEffects.FlipHorizontally, 0.0f);
                    }
                }
            }
            else if (m_CurrentMenu.name == "levelselect") {
                if (m_LevelSelectName != null) {
                    m_LevelSelectName.SetColor(c);
                    m_LevelSelectName.Draw(spriteBatch);
                    Rectangle pos = m_LevelSelectName.GetBounds();

                    Vector2 arrowpos = new Vector2(pos.X - m_LeftArrow.Width - 4, pos.Y);
                    if (m_LevelSelectSelectedLevel > 1) {
                        spriteBatch.Draw(m_LeftArrow, arrowpos, c);
                    }

                    arrowpos.X = pos.X + pos.Width + 4;
                    if (m_LevelSelectSelectedLevel < m_MaxLevelSelectLevel) {
                        spriteBatch.Draw(m_LeftArrow, arrowpos, null, c, 0, Vector2.Zero, 1.0f, SpriteEffects.FlipHorizontally, 0.0f);
                    }

                    m_LevelSelectTargetTimeLabel.SetColor(c);
                    m_LevelSelectTargetTimeLabel.Draw(spriteBatch);
                    m_LevelSelectTargetTimeNumber.SetColor(c);
                    m_LevelSelectTargetTimeNumber.Draw(spriteBatch);

                    m_LevelSelectBestTimeLabel.SetColor(c);
                    m_LevelSelectBestTimeLabel.Draw(spriteBatch);
                    m_LevelSelectBestTimeNumber.SetColor(c);
                    m_LevelSelectBestTimeNumber.Draw(spriteBatch);

                    // The coin alpha is its panel value times the menu fade. A missing coin at
                    // full fade gets 63/255 ≈ 0.25; halfway through a fade, with c.A near 127,
                    // that drops to about 0.12.
                    for (int i = 0; i < 3; i++) {
                        float a = (m_LevelSelectCoinAlpha[i] / 255.0f) * (c.A / 255.0f);
                        m_LevelSelectCoins[i].SetAlpha(a);
                        m_LevelSelectCoins[i].Draw(spriteBatch);
                    }

                    m_TimeMedal.Draw(spriteBatch);
                }
            }
            else if (m_CurrentMenu.name == "challenges" && m_ChallengeName != null) {
                m_ChallengeName.SetColor(c);
                m_ChallengeName.Draw(spriteBatch);
                Rectangle pos = m_ChallengeName.GetBounds();

                Vector2 arrowpos = new Vector2(pos.X - m_LeftArrow.Width - 4, pos.Y);
                if (m_LevelSelectSelectedLevel > MinChallengeLevel) {
                    spriteBatch.Draw(m_LeftArrow, arrowpos, c);
                }

                arrowpos.X = pos.X + pos.Width + 4;
                if (m_LevelSelectSelectedLevel < MaxChallengeLevel) {
                    spriteBatch.Draw(m_LeftArrow, arrowpos, null, c, 0, Vector2.Zero, 1.0f, SpriteEffects.FlipHorizontally, 0.0f);
                }

                m_LevelSelectTargetTimeLabel.SetColor(c);
                m_LevelSelectTargetTimeLabel.Draw(spriteBatch);
                m_LevelSelectTargetTimeNumber.SetColor(c);
                m_LevelSelectTargetTimeNumber.Draw(spriteBatch);

                m_LevelSelectBestTimeLabel.SetColor(c);
                m_LevelSelectBestTimeLabel.Draw(spriteBatch);
                m_LevelSelectBestTimeNumber.SetColor(c);
                m_LevelSelectBestTimeNumber.Draw(spriteBatch);

                m_ChallengeSelectCoinsRequiredLabel.SetColor(c);
                m_ChallengeSelectCoinsRequiredLabel.Draw(spriteBatch);
                m_ChallengeSelectCoinsRequiredNumber.SetColor(c);
                m_ChallengeSelectCoinsRequiredNumber.Draw(spriteBatch);

                m_CoinsCollectedNumber.SetColor(c);
                m_CoinsCollectedNumber.Draw(spriteBatch);
                m_CoinsCollected.SetAlpha(c.A / 255.0f);
                m_CoinsCollected.Draw(spriteBatch);
                m_CoinsRequired.SetAlpha(c.A / 255.0f);
                m_CoinsRequired.Draw(spriteBatch);

                m_TimeMedal.Draw(spriteBatch);
            }

            // Menu
            for (int i = 0; i < m_CurrentMenu.items.Count; i++) {
                MenuItem item = m_CurrentMenu.items[i];
                item.button.SetAlpha(c.A);
                item.button.Draw(spriteBatch);
            }
        }

        /// <summary>
        /// Returns 1 when not fading. While fading out with a menu pending it returns (24 -
        /// counter)/24, so counter 6 gives 0.75. While fading in it returns counter/24.
        /// </summary>
        float GetMenuFadeAlpha() {
            float faderatio = 1.0f;
            if (m_MenuFading) {
                if (m_NextMenu == null) {
                    faderatio = (float)m_MenuFadeCounter / MenuFadeSteps;
                }
                else {
                    faderatio = (float)(MenuFadeSteps - m_MenuFadeCounter) / MenuFadeSteps;
                }
            }
            return faderatio;
        }

        Color GetMenuFadeColor() {
            return Color.White * GetMenuFadeAlpha();
        }

        /// <summary>
        /// Rebuilds the rows for a named list; only achievements is known, and any other name
        /// leaves the list empty. It uses m_ListItems, which CreateMenus creates, and always resets
        /// scrolling to the top.
        /// </summary>
        void StartList(string listname) {
            m_ListItems.Clear();

            if (listname == "achievements") {
                List<string> achievements = Achievements.GetAchievementNames();
                MenuListItem item;

                foreach (string str in achievements) {
                    item = new MenuListItem();
                    // Each row's text is looked up from the resource keys achievement_<name>_title
                    // and achievement_<name>_desc and joined with a newline. Completed
                    // achievements get a white icon and the rest a gray one.
                    item.text = Resources.ResourceManager.GetString("achievement_" + str + "_title");
                    item.text += "\n";
                    item.text += Resources.ResourceManager.GetString("achievement_" + str + "_desc");
                    item.icon = m_AchievementIcon;
                    if (Achievements.IsAchievementComplete(str)) {
                        item.iconColor = Color.White;
                    }
                    else {
                        item.iconColor = Color.Gray;
                    }
                    m_ListItems.Add(item);
                }
            }
            else {
                return;
            }

            {
                GameText.TextOptions options = new GameText.TextOptions();
                options.font = ListItemFont;
                options.bounds.Width = ListItemTextWidth;
                options.bounds.Height = ListItemTextHeight;
                options.halign = GameText.HAlign.Left;
                options.valign = GameText.VAlign.Top;
                options.color = Color.White;

                foreach (MenuListItem item in m_ListItems) {
                    // Each row's text object is built and updated once here. DisplayList only
                    // moves and recolours it.
                    item.displayText = new GameText(item.text, options);
                    item.displayText.Update();
                }

                m_ListScrollPos = 0;
            }
        }

        /// <summary>
        /// Draws up to three rows starting at the scroll position, with an up arrow when rows are
        /// hidden above and a down arrow when rows are hidden below. With five items at scroll 2,
        /// rows 2, 3 and 4 appear at y 290, 360 and 430, and only the up arrow is shown.
        /// </summary>
        void DisplayList() {
            Vector2 pos = new Vector2();

            int x = ListItemXPos;
            int y = ListItemYStart;

            Color c = GetMenuFadeColor();

            if (m_ListScrollPos > 0) {
                pos.X = (MainGame.SCREEN_WIDTH - m_DownArrow.Width) / 2;
                pos.Y = ListUpArrowYPos;
                // The up arrow is the down-arrow texture flipped vertically.
                spriteBatch.Draw(m_DownArrow, pos, null, c, 0, Vector2.Zero, 1.0f, SpriteEffects.FlipVertically, 0.0f);
            }

            if (m_ListScrollPos + ListNumItemsVisible < m_ListItems.Count) {
                pos.X = (MainGame.SCREEN_WIDTH - m_DownArrow.Width) / 2;
                pos.Y = ListDownArrowYPos;
                spriteBatch.Draw(m_DownArrow, pos, c);
            }

            for (int i = m_ListScrollPos; i < m_ListScrollPos + ListNumItemsVisible; i++) {
                // The loop stops early when fewer than three rows are left after the scroll
                // position.
                if (i >= m_ListItems.Count) {
                    return;
                }

                MenuListItem item = m_ListItems[i];

                item.displayText.SetPos(x, y);
                item.displayText.SetColor(c);
                item.displayText.Draw(spriteBatch);

                pos.X = ListIconXPos;
                pos.Y = y + ListIconYOffset;
                // The icon's completion colour is scaled by the same fade alpha as the text.
                Color iconc = item.iconColor * GetMenuFadeAlpha();
                spriteBatch.Draw(item.icon, pos, iconc);
                y += ListItemYSpacing;
            }
        }
    }
}
