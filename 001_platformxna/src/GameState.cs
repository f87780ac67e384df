/*
 * Holds the game's progress and per-run state as static fields, shared by gameplay code and the
 * save system. InitState picks the play mode, starting level and the health and energy caps, then
 * snapshots that state. StartLevel, AddCheckpoint, RestartLevel and BeginNextLevel move between
 * level start, checkpoints and the next level, while FrameElapsed runs the level clock. Level
 * metadata is read on first use from a "levels" CSV asset keyed by level number. SaveProgress
 * folds a finished level's time and coins into the saved record, and GameStateSaveData copies all
 * of it to and from a CurrentState object for Storage.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;
using Microsoft.Xna.Framework.GamerServices;

namespace platform_xna
{   
    public class GameState
    { 
        /// <summary>
        /// Controls how InitState picks mode and level: NewGame takes the passed mode and starts at
        /// level 1, Continue uses SavedGameMode and SavedLevel, and LevelSelect plays one level
        /// with hard and infinite rules off.
        /// </summary>
        public enum StartPoint
        {
            NewGame,
            Continue,
            LevelSelect
        }

        public enum GamePlayMode
        {
            Normal,
            Hard,
            Infinite
        }
		
        /// <summary>
        /// Plain snapshot of the persistent state. It serves as the begin-level restore point and
        /// as the object handed to Storage. Its arrays are sized to MaxItemID and MaxLevels on
        /// construction, but a loaded copy may carry other sizes.
        /// </summary>
        public class CurrentState
        {
            public bool HasGravityFlip;
            public bool HasShoot;
            public int SavedLevel;
            public GamePlayMode GameMode;
            public int LastUnlockedLevel;
            public int MaxEnergy;
            public int MaxHealth;
            public bool HardMode;
            public bool InfiniteMode;
            public bool StereoDisabled;
            public bool RumbleDisabled;
            public bool[] HasItemID;
            public int[] BestTime;
            public bool DisplayedCoinInfo;
            public bool InfiniteModeUnlocked;

            public CurrentState()
            {
                HasItemID = new bool[GameState.MaxItemID];
                BestTime = new int[GameState.MaxLevels];
            }
        }
        // structure for storage in the level structure
        private struct LevelData
        {
            public string filename;
            public int tileset;
            public int targetSeconds;
            public int song;
            public string title;
            public bool hasGravity;
            public bool hasShoot;
            public int numUpgrades;
            public bool hasCoins;
        }
    
        // Static declarations
	public const int MaxItemID = 100;
	/// <summary>
	/// Item IDs below this are non-coin items and IDs from here up are coins, three per level, so
	/// level n owns IDs 10+3(n-1) to 12+3(n-1); only levels 1 to 30 fit below MaxItemID.
	/// </summary>
	public const int CoinStartID = 10;
        public const int MaxLevels = 50;
        private const int CoinsPerLevel = 3;
        public const int LastTrialLevel = 3;

        public static int MaxHealth;
        public static int MaxEnergy;

        public static bool HasGravityFlip;
        public static bool HasShoot;

        // save states
        private static int FramesElapsed;
	private static int m_LastTimeSeconds;
        /// <summary>
        /// Frame count a level starts from; zeroed on a new run, a new level or a restart, and set
        /// by StoreTime.
        /// </summary>
        private static int StoredTime;
        public static StringBuilder TimeElapsedText;


	
	// level file data
	private static Dictionary<int, LevelData> LevelFiles;
	
	// canonical game progress
        public static int CurrentLevel;
        public static int NextLevel;			// next level in progression
        public static int SavedLevel;			// used for continue game
	public static GamePlayMode SavedGameMode;
        public static int LastUnlockedLevel;		// used for level select
        public static bool[] HasItemID;    	// Coins, gravity pickup (also energy/health upgradesbut they are discarded)
	/// <summary>
	/// Coin record kept across runs; SaveProgress ORs the run's coins into it, and StoreGameState
	/// saves coins from here rather than from HasItemID.
	/// </summary>
	public static bool[] SavedHasItemID;

	// encompass canoncial and temporary state
	private static Dictionary<string, int> Checkpoints;
        private static string LastCheckpoint;

	// temporary state in level
        public static bool RunningSlowly;
        public static int NumLives;
        public static int TotalDeathCount;
        public static int LevelDeathCount;

        public static bool LevelTitleDisplayed;
        public static bool DoRepelIntro;
        public static bool DisplayedCoinInfo;

        private static bool UseCheckpoint;		// resume from checkpoint instead of beginning of level
	/// <summary>
	/// Copy of HasItemID taken at the last checkpoint, restored by StartLevel when resuming there.
	/// </summary>
	private static bool[] CheckpointHasItemID;

	// global state
        public static bool StereoDisabled;
        public static bool RumbleDisabled;
        public static bool OneLevelMode;
        public static bool HardMode;
        public static bool InfiniteMode;
        public static bool InfiniteModeUnlocked;


	private static CurrentState BeginLevelState;

        /// <summary>
        /// Best completion time in whole seconds, indexed by level number; 0 means no time
        /// recorded.
        /// </summary>
        public static int[] SavedBestTime;

        public static bool DebugDrawCollisionBoxes;

        /// <summary>
        /// Must run before InitState or any save load, since those write into the arrays created
        /// here. It also registers the save item with Storage.
        /// </summary>
        public static void Init()
        {
            HasItemID = new bool[MaxItemID];
            SavedHasItemID = new bool[MaxItemID];
            SavedBestTime = new int[MaxLevels];
            BeginLevelState = new CurrentState();

            Storage.AddSaveItem(new GameStateSaveData());
            GameState.DebugDrawCollisionBoxes = false;

            TimeElapsedText = new StringBuilder(10); // max char for string is xx:yy or xx*10+8
        }


        /// <summary>
        /// Sets up a run. LevelSelect with a level above 0 plays only that level. LevelSelect with
        /// 0 or less falls into the new-game branch but keeps both modes off. Continue resumes at
        /// SavedLevel, clamped to LastTrialLevel in trial mode and treated as level 1 while still
        /// 0. The chosen level must have a row in the list, or the lookup further down throws.
        /// </summary>
        public static void InitState(StartPoint start, int levelNum, GamePlayMode mode)
        {
		if (LevelFiles == null)
			LoadLevelList();

		// Reset first because the LevelSelect path sets neither flag.
		HardMode = false;
		InfiniteMode = false;
		
		if (start == StartPoint.NewGame)			// new game was started in this mode
		{
			InfiniteMode = ( mode == GamePlayMode.Infinite );	    
			HardMode = ( mode == GamePlayMode.Hard );
		}
		else if (start == StartPoint.Continue)	// continue mode and object was played then
		{
			InfiniteMode = ( SavedGameMode == GamePlayMode.Infinite );
			HardMode = ( SavedGameMode == GamePlayMode.Hard );
		}

		// Base caps. For a level whose row lists 2 upgrades in normal mode, energy ends as
		// DefaultEnergyLevel plus 2 × EnergyUpgradeAmount; MaxHealth gets no such bonus.
		if (HardMode)
		{
			MaxHealth = Config.HardMaxHealth;
			MaxEnergy = Config.HardEnergyLevel;
		}
		else
		{
			MaxHealth = Config.DefaultMaxHealth;
			MaxEnergy = Config.DefaultEnergyLevel;
		}


		StoredTime = 0;

		if (start == StartPoint.LevelSelect && levelNum > 0)		// Playing a single level
		{
			CurrentLevel = NextLevel = levelNum;
			OneLevelMode = true;
		}
		else if (start == StartPoint.Continue)	// Playing game where it was left off
		{
		    if (Guide.IsTrialMode && SavedLevel > GameState.LastTrialLevel)
		    {
			SavedLevel = GameState.LastTrialLevel;
		    }

		    if (SavedLevel == 0)	// not set yet, start from beginning
			SavedLevel = 1;

		    CurrentLevel = NextLevel = SavedLevel;
		    OneLevelMode = false;
		}
		else	// Starting new game
		{
		    CurrentLevel = NextLevel = 1;
		    HasGravityFlip = HasShoot = false;
		    SavedLevel = 0;
		    OneLevelMode = false;
		    SavedGameMode = mode;
		    DisplayedCoinInfo = false;
		}


		NumLives = 10;
	
		LevelData data = LevelFiles[CurrentLevel];
 		
		// Abilities come from the level's row and overwrite whatever the branches above or a
		// loaded save left.
		HasGravityFlip = data.hasGravity;
		HasShoot = data.hasShoot;


		// Set energy based on the upgrades before this level and whether hard mode is on
		
		if (HardMode)
		    MaxEnergy += Config.HardEnergyUpgradeAmount * data.numUpgrades;
		else
		    MaxEnergy += Config.EnergyUpgradeAmount * data.numUpgrades;

		// New arrays replace the old ones, so items from an earlier run are dropped here;
		// SavedHasItemID keeps the persistent coin record.
		HasItemID = new bool[MaxItemID];
		CheckpointHasItemID = new bool[MaxItemID];
		for (int i=0 ; i < MaxItemID; i++ )
		    HasItemID[i] = CheckpointHasItemID[i] = false;

		LevelDeathCount = TotalDeathCount = 0;

		UseCheckpoint = false;
		LastCheckpoint = null;
		// Checkpoints stays null until StartLevel creates it, so AddCheckpoint must not run before
		// StartLevel.
		Checkpoints = null;
			
		LevelTitleDisplayed = false;
		DoRepelIntro = true;

		InitLevelAchievements();

		StoreGameState(BeginLevelState);
        }

	/// <summary>
	/// Starts a fresh achievement record for the level and passes the three mode flags as 0 or 1
	/// variables.
	/// </summary>
	private static void InitLevelAchievements()
	{
		Achievements.NewLevel();
		Achievements.SetVariable("oneoffmode", OneLevelMode ? 1 : 0);
		Achievements.SetVariable("hardmode", HardMode ? 1 : 0);
		Achievements.SetVariable("infinitemode", InfiniteMode ? 1 : 0);
	}

	// called only when profile is loaded after game had already been started
        public static void InitProfile()
        {
            // Replaces the saved coin record and best times with zeroed arrays; HasItemID and the
            // level progress fields are left untouched.
            SavedHasItemID = new bool[MaxItemID];
            SavedBestTime = new int[MaxLevels];
        }

        /// <summary>
        /// Raises the cap only the first time an id is collected in this run; the step size depends
        /// on HardMode.
        /// </summary>
        public static void AddEnergyUpgrade(int id)
        {
	    if (!HasItemID[id])		// collected for the first time
	    {
		 if (HardMode)
			MaxEnergy += Config.HardEnergyUpgradeAmount;
		else
			MaxEnergy += Config.EnergyUpgradeAmount;
		CollectItem(id);
	    }
        }

        public static void AddHealthUpgrade(int id)
        {
	    if (!HasItemID[id])		// collected for the first time
	    {
		MaxHealth +=  Config.HealthUpgradeAmount;
		CollectItem(id);
	    }
        }

        public static void CollectItem(int id)
        {
	    HasItemID[id] = true;
        }

        /// <summary>
        /// Without a pending checkpoint resume, it starts the clock at StoredTime, gives a new
        /// checkpoint table and shows 0:00. Otherwise it keeps the table and restores items to
        /// their checkpoint copy. Either way the level is cached last.
        /// </summary>
        public static void StartLevel()
        {
            // On the checkpoint path the text stays empty, which forces the next FrameElapsed to
            // rebuild it.
            TimeElapsedText.Remove(0, TimeElapsedText.Length);
		
	    if (!UseCheckpoint || LastCheckpoint == null)
	    {
	            FramesElapsed = StoredTime;	// Starting: Use saved time or 0
	            LevelDeathCount = 0;
	            TimeElapsedText.Append("0:00");

	            Checkpoints = new Dictionary<string, int>();
	            LastCheckpoint = null;
	            UseCheckpoint = false;
	    }
	    else
	    {
			// only use stored time after the first room / checkpoint.  The first one has the start time of level at 0
	            if (Checkpoints.Count > 1)
	                FramesElapsed = StoredTime;
	            else
	                FramesElapsed = 0;
		
		// restore item list to what it is at last checkpoint
		for (int i = 0; i < MaxItemID; i++)
		   HasItemID[i] = CheckpointHasItemID[i];
	    }

	    LevelCache.CacheLevel();
        }

	// Copies the current frame count in StoredTime.  This is used as a starting time offset
	// for restarting a level at or shifting to checkpoints.
        public static void StoreTime()
        {
		StoredTime = FramesElapsed;
        }

	// Frame count for the current level.
        public static int GetFramesElapsed()
        {
            return FramesElapsed;
        }

        /// <summary>
        /// Advances the clock one frame, at 60 frames per second, and rewrites TimeElapsedText in
        /// place. For example, frame 3725 is 62 seconds: minute 1, second 2, one minute digit,
        /// length 4, text 1:02. Frame 45000 is 750 seconds and gives 12:30.
        /// </summary>
        public static void FrameElapsed()
        {
            FramesElapsed++;
	    int totalSec = FramesElapsed/ 60;

	    // Rebuilds only when the whole second changes or the text was cleared, so most frames do
	    // no string work.
	    if (totalSec != m_LastTimeSeconds || TimeElapsedText.Length == 0)
	    {
			m_LastTimeSeconds = totalSec;
			int sec = totalSec % 60;
			int min = totalSec / 60;

			// count digits in minutes
			int digits = 0;
			int tmp = min;
			// Do-while so zero minutes still counts one digit and prints 0:ss.
			do
			{
			    digits++;
			    tmp /= 10;
			} while (tmp > 0);
			
			// Resizes the buffer to the minute digits plus colon plus two second digits before
			// each position is overwritten.
			TimeElapsedText.Length = digits + 3; // min + 3 = time string length

			// save after converting each character into the appropriate ascii value
			tmp = min;
			while (digits > 0)
			{
			    digits--;
			    TimeElapsedText[digits] = (char) ('0' + (tmp % 10));
			    tmp /= 10;
			}

			// add ':' minute separator
			TimeElapsedText[TimeElapsedText.Length - 3] = ':';

			// convert tens place of seconds, and ones place
			TimeElapsedText[TimeElapsedText.Length - 2] = (char)('0' + sec/10);
			TimeElapsedText[TimeElapsedText.Length - 1] = (char)('0' + sec%10);
	    }
        }

        /// <summary>
        /// Fills LevelFiles from the "levels" CSV asset, keyed by each row's number column. A row
        /// whose fields fail to parse, or whose number is already present, throws inside the try
        /// and is skipped silently, so the first row for a number wins.
        /// </summary>
        private static void LoadLevelList()
        {
            LevelFiles = new Dictionary<int, LevelData>();
	    // One struct value is reused for every row; Add stores a copy, so later rows leave earlier
	    // entries unchanged.
	    LevelData data = new LevelData();
	    List<string> list = new List<string>();

	    CSVData lvlData = Game1.instance.Content.Load<CSVData>("levels");
	    for (int i=0; i< lvlData.values.Count; i++)
	    {
		try
		{
		    data.targetSeconds = 60;
		    data.filename = lvlData.GetData(i, "file");
		    string.Intern(data.filename);

		    data.tileset = Int32.Parse(lvlData.GetData(i, "tileset"));
		    data.targetSeconds = Int32.Parse(lvlData.GetData(i, "target_completion_seconds"));
		    data.song = Int32.Parse(lvlData.GetData(i, "song"));
		    data.title = lvlData.GetData(i, "name");
		    string.Intern(data.title);

		    data.hasGravity = Boolean.Parse(lvlData.GetData(i, "hasgravity"));
		    data.hasShoot = Boolean.Parse(lvlData.GetData(i, "hasshoot"));
		    data.numUpgrades = Int32.Parse(lvlData.GetData(i, "upgrades"));
		    data.hasCoins = Boolean.Parse(lvlData.GetData(i, "hascoins"));

		    LevelFiles.Add(Int32.Parse(lvlData.GetData(i, "number")), data);
		}
		catch {}
	    }

	    char[] delim = { '\t' };
	    bool first = false;
	    foreach ( string str  in list)
	    {
		if (!first)	// skip title line
		{
		    first = true;
		    continue;
		}

		if (str.Length == 0 || str[0] == '#')
			continue;

		string[] tok = str.Split(delim);

		try
		{
		    data.targetSeconds = 60;
		    data.filename = tok[1];
		    string.Intern(data.filename);

		    data.tileset = Int32.Parse(tok[2]);
		    data.targetSeconds = Int32.Parse(tok[3]);
		    data.song = Int32.Parse(tok[4]);
		    data.title = tok[5];
		    string.Intern(data.title);

		    data.hasGravity = Boolean.Parse(tok[6]);
		    data.hasShoot = Boolean.Parse(tok[7]);
		    data.numUpgrades = Int32.Parse(tok[8]);
		    data.hasCoins = Boolean.Parse(tok[9]);

		    LevelFiles.Add(Int32.Parse(tok[0]), data);
		}
		catch
		{
		}
	    }
        }

        /// <summary>
        /// Returns the checkpoint room name when resuming from a checkpoint, otherwise the level's
        /// file, or null when the level has no row. It does not load the list itself, so InitState
        /// must have run first.
        /// </summary>
        public static string GetLevelFile()
        {
            LevelData data;

            if (LevelFiles.TryGetValue(CurrentLevel, out data))
            {
		if (UseCheckpoint && LastCheckpoint != null)
                	return LastCheckpoint;
		else
                	return data.filename;
            }

            return null;
        }

	// returns true if valid level, false if not
        private static bool CheckLevelExists(int level)
        {
            LevelData data;

            if (LevelFiles.TryGetValue(level, out data))
            {
		return true;
            }

            return false;
        }
		

        public static int GetLevelSong()
        {
            LevelData data;

            if (LevelFiles.TryGetValue(CurrentLevel, out data))
            {
		return data.song;
            }

	    return -1;
        }

        public static int GetLevelTargetSeconds()
        {
	    return GetLevelTargetSeconds(CurrentLevel);
        }

        public static int GetLevelTargetSeconds(int level)
        {
	    if (LevelFiles == null)
		LoadLevelList();

            LevelData data;

            if (LevelFiles.TryGetValue(level, out data))
            {
		return LevelFiles[level].targetSeconds;
            }

            return 0;
        }
		

        public static int GetLevelTileset()
        {
	    LevelData data;

            if (LevelFiles.TryGetValue(CurrentLevel, out data))
            {
	        return LevelFiles[CurrentLevel].tileset;
            }

            // no tileset / not valid - get tileset 1 to use for logo 
            return 1;
        }

        public static string GetLevelTitle()
        {
        	return GetLevelTitle(CurrentLevel);
        }

        /// <summary>
        /// The stored title is a key into the game's string resources; an unknown level or a
        /// missing title gives a single space.
        /// </summary>
        public static string GetLevelTitle(int level)
        {
	    if (LevelFiles == null)
		LoadLevelList();

            LevelData data;

            if (LevelFiles.TryGetValue(level, out data) && data.title != null)
            {
		return Properties.Resources.ResourceManager.GetString(data.title);
            }
            return " ";
        }

        public static bool GetLevelHasCoins()
        {
        	return GetLevelHasCoins(GameState.CurrentLevel);
        }

        public static bool GetLevelHasCoins(int level)
        {
	    if (LevelFiles == null)
		LoadLevelList();
            LevelData data;

            if (LevelFiles.TryGetValue(level, out data))
            {
		return data.hasCoins;
            }
	    return false;
        }

        /// <summary>
        /// The time target compares whole seconds. With a 60-second target, a finish at frame 3659
        /// (60 s) qualifies and one at frame 3660 (61 s) does not. Infinite mode never earns it.
        /// </summary>
        public static void EndLevel(int nextLevel)
        {
            GameState.NextLevel = nextLevel;
            Achievements.SetVariable("level_complete", GameState.CurrentLevel);

	    if (!InfiniteMode &&  GetFramesElapsed()/60 <= GetLevelTargetSeconds()) 
            {
		Achievements.SetVariable("level_timetarget_" + GameState.CurrentLevel, 1);
            }

	    // this level has coins and all 3 were collected during the level
            if (GameState.GetLevelHasCoins() )
            {
		// A coin counts if it was taken in this run or is already in the saved record, so the set
		// can be completed over several plays; level 1 checks items 10, 11 and 12.
		bool HasAllCoins = true;
		for (int coin=1; coin <= CoinsPerLevel; coin++)
		{
			if (!HasItemID[GetItemIDForCoin(coin)] && !SavedHasItemID[GetItemIDForCoin(coin)])
				HasAllCoins = false;
		}
	        if (HasAllCoins )
                    Achievements.SetVariable("level_coinscollected_" + GameState.CurrentLevel, 1);
            }
        }


        public static void IncDeathCount()
        {
            TotalDeathCount++;
            LevelDeathCount++;
        }

        /// <summary>
        /// Moves to NextLevel with a clean checkpoint table and clock, then snapshots the state so
        /// a restart returns here.
        /// </summary>
        public static void BeginNextLevel()
        {
            CurrentLevel = NextLevel;
            UseCheckpoint = false;
            LastCheckpoint = null;
            Checkpoints = null;
            LevelTitleDisplayed = false;
            StoredTime = 0;

	    StoreGameState(BeginLevelState);
	    InitLevelAchievements();
        }

        /// <summary>
        /// Restores the BeginLevelState snapshot, which brings back caps, abilities and items as
        /// they were at level start. The snapshot's coin entries came from the saved record, so
        /// this level's coins are then cleared from HasItemID, and the checkpoint item copy is
        /// cleared as well.
        /// </summary>
        public static void RestartLevel()
        {
            UseCheckpoint = false;
            LastCheckpoint = null;
            Checkpoints = null;
            LevelTitleDisplayed = false;
            StoredTime = 0;

	    UpdateGameState(BeginLevelState);

	    // reset coins that were collected in this level
	    if (GetLevelHasCoins())
	    {
              for (int coin=1; coin <= CoinsPerLevel; coin++)
                  HasItemID[GetItemIDForCoin(coin)] = false; 
	    }

	    // reset coins that were collected after last checkpoint to be same as level start
	    for (int i=0; i < CheckpointHasItemID.Length ; i++)
		CheckpointHasItemID[i] = false;

	    InitLevelAchievements();
        }

        /// <summary>
        /// Records a room only the first time it is entered, with the current frame count, and
        /// copies the current items as the restore point. Re-entering a known room changes nothing.
        /// </summary>
        public static void AddCheckpoint(string roomname)
        {
            if (!Checkpoints.ContainsKey(roomname))
            {
                Checkpoints[roomname] = FramesElapsed;
                LastCheckpoint = roomname;

		for (int i=0; i < MaxItemID; i++)
		    CheckpointHasItemID[i] = HasItemID[i];

            }
        }

        public static void SetUseCheckpoint()
        {
            UseCheckpoint = true;
        }

        public static int GetItemIDForCoin(int number)
        {
            return GetItemIDForCoin(number, GameState.CurrentLevel);
        }

        /// <summary>
        /// Example: level 3, coin 2 gives 10 + 6 + 1 = 17.
        /// </summary>
        public static int GetItemIDForCoin(int number, int level)
        {
            return CoinStartID + ((level - 1) * CoinsPerLevel) + (number - 1);
        }

        /// <summary>
        /// Commits a finished level. Outside infinite mode it keeps the best time and merges coins.
        /// Outside one-level mode it advances SavedLevel and LastUnlockedLevel. It then checks the
        /// Infinite unlock and requests a save.
        /// </summary>
        public static void SaveProgress()
        {
            if (!InfiniteMode)
	    {
                int elapsedSec = GetFramesElapsed() / 60;
                // Zero means no time yet, so any result replaces it; otherwise only a faster one
                // does, so a saved 75 and a run of 70 seconds store 70.
                if (SavedBestTime[CurrentLevel] == 0 || SavedBestTime[CurrentLevel] > elapsedSec)
                    SavedBestTime[CurrentLevel] = elapsedSec;

                // store all of the items the player has so far
                for (int i = CoinStartID; i < MaxItemID; i ++)
			SavedHasItemID[i] |=  HasItemID[i];
	    }


            if (!OneLevelMode)
	    {
	            if (CheckLevelExists(GameState.NextLevel))
	                GameState.SavedLevel = NextLevel;
	            else	// no next level stored, means the end of the trial version
	                GameState.SavedLevel = CurrentLevel;

                    if (GameState.LastUnlockedLevel < GameState.CurrentLevel)
                        GameState.LastUnlockedLevel = GameState.CurrentLevel;
	    }

            // check for all best times under target time to unlock Infinite mode
            if (!InfiniteModeUnlocked)
            { 
                // Walks level numbers from 1 up to the first number missing from the list. Each
                // level up to that gap needs a recorded best time at or under its target,
                // otherwise the loop stops early and nothing unlocks.
                int lvl = 1;
		bool all_good = true;
		LevelData data;
		bool found = true;
		while (found && all_good != false)
		{
			found = LevelFiles.TryGetValue(lvl, out data);
			if (found)
			{
			    if ( SavedBestTime[lvl] == 0 || 
					SavedBestTime[lvl] > LevelFiles[lvl].targetSeconds )
			    all_good = false;
			}
			lvl ++;
		    }

		    if (all_good)
			InfiniteModeUnlocked = true;
	    }

	    Storage.RequestSave();
       }


        /// <summary>
        /// Copies a snapshot into the static fields. Arrays are copied element by element into the
        /// existing arrays. Entries past the end of a shorter snapshot array become false or 0, and
        /// extra entries in a longer one are ignored. HasItemID and SavedHasItemID both receive the
        /// same item values.
        /// </summary>
        private static void UpdateGameState(CurrentState state)
        {
            GameState.HasGravityFlip = state.HasGravityFlip;
            GameState.HasShoot = state.HasShoot;
            GameState.SavedLevel = state.SavedLevel;
            GameState.LastUnlockedLevel = state.LastUnlockedLevel;
	    GameState.DisplayedCoinInfo = state.DisplayedCoinInfo;

            GameState.MaxEnergy = state.MaxEnergy;
            GameState.MaxHealth = state.MaxHealth;
            GameState.HardMode = state.HardMode;
            GameState.InfiniteMode = state.InfiniteMode;
            GameState.InfiniteModeUnlocked = state.InfiniteModeUnlocked;

            GameState.StereoDisabled = state.StereoDisabled;
            GameState.RumbleDisabled = state.RumbleDisabled;
            GameState.SavedGameMode = state.GameMode;


            for (int i = 0; i < GameState.MaxItemID; i++)
            {
                if (i < state.HasItemID.Length)
                {
                    GameState.HasItemID[i] = state.HasItemID[i];
                    GameState.SavedHasItemID[i] = state.HasItemID[i];
                }
                else
                {
                    GameState.HasItemID[i] = false;
                    GameState.SavedHasItemID[i] = false;
                }
            }
            for (int i = 0; i < GameState.MaxLevels; i++)
            {
                if (i < state.BestTime.Length)
                {
                    GameState.SavedBestTime[i] = state.BestTime[i];
                }
                else
                {
                    GameState.SavedBestTime[i] = 0;
                }
            }

        }

        /// <summary>
        /// Reverse of UpdateGameState, except for items. IDs below CoinStartID come from the run's
        /// HasItemID, while coin IDs come from SavedHasItemID, so coins not yet merged by
        /// SaveProgress are left out. The snapshot's arrays must hold at least MaxItemID and
        /// MaxLevels entries.
        /// </summary>
        private static void StoreGameState(CurrentState state)
        {
            state.HasGravityFlip = GameState.HasGravityFlip;
            state.HasShoot = GameState.HasShoot;
            state.SavedLevel = GameState.SavedLevel;
            state.LastUnlockedLevel = GameState.LastUnlockedLevel;
            state.MaxEnergy = GameState.MaxEnergy;
            state.MaxHealth = GameState.MaxHealth;
            state.StereoDisabled = GameState.StereoDisabled;
            state.RumbleDisabled = GameState.RumbleDisabled;
            state.HardMode = GameState.HardMode ;
            state.InfiniteMode = GameState.InfiniteMode ;
            state.InfiniteModeUnlocked = GameState.InfiniteModeUnlocked;
            state.GameMode = GameState.SavedGameMode;

            for (int i = 0; i < GameState.CoinStartID; i++) // Levels
            {
                state.HasItemID[i] = GameState.HasItemID[i];
            }
	    state.DisplayedCoinInfo = GameState.DisplayedCoinInfo;
            for (int i = GameState.CoinStartID; i < GameState.MaxItemID; i++)	// Coins
            {
                state.HasItemID[i] = GameState.SavedHasItemID[i];
            }

            for (int i = 0; i < GameState.MaxLevels; i++)
            {
                state.BestTime[i] = GameState.SavedBestTime[i];
            }
        }

        /// <summary>
        /// Links the static state to Storage under the name GameState: UpdateSaveData captures the
        /// statics, InitSaveData resets them to defaults, and LoadSaveData applies a loaded copy.
        /// </summary>
        public class GameStateSaveData : ISavable
        {
            public CurrentState m_State;

            public string GetSaveName()
            {
                return "GameState";
            }

            public GameStateSaveData()
            {
                m_State = new CurrentState();
            }

            public void UpdateSaveData()
            {
                GameState.StoreGameState(m_State);
            }

            public void InitSaveData()
            {
                m_State.HasGravityFlip = false;
                m_State.HasShoot = false;
		m_State.SavedLevel = 0;
		m_State.GameMode = GamePlayMode.Normal;
                m_State.LastUnlockedLevel = 0;
		m_State.DisplayedCoinInfo = false;
                m_State.MaxEnergy = Config.DefaultEnergyLevel;
                m_State.MaxHealth = Config.DefaultMaxHealth;
                m_State.StereoDisabled = false;
		m_State.RumbleDisabled = false;
                m_State.HardMode = false;
                m_State.InfiniteMode = false;
                m_State.InfiniteModeUnlocked = false;
                for (int i = 0; i < GameState.MaxItemID; i++)
                {
                    m_State.HasItemID[i] = false;
                }
                    
                for (int i = 0; i < GameState.MaxLevels; i++)
                {
                    m_State.BestTime[i] = 0;
                }

		GameState.UpdateGameState(m_State);
            }

            /// <summary>
            /// Adopts the loaded object's state, pads any array shorter than the current size with
            /// false or 0, then applies it to the statics.
            /// </summary>
            public void LoadSaveData(ISavable loaded)
            {
                GameStateSaveData loadedGameState = (GameStateSaveData)loaded;
                this.m_State = loadedGameState.m_State;
                if (this.m_State.HasItemID.Length < GameState.HasItemID.Length)
                {
                    // old size of array, expand to new size
                    bool[] temp = new bool[GameState.HasItemID.Length];
                    int i = 0;
                    for (; i < this.m_State.HasItemID.Length; i++)
                    {
                        temp[i] = m_State.HasItemID[i];
                    }
                    for (; i < temp.Length; i++)
                    {
                        temp[i] = false;
                    }
                    this.m_State.HasItemID = temp;
                }
                if (this.m_State.BestTime.Length < GameState.SavedBestTime.Length)
                {
                    // old size of array, expand to new size
                    int[] temp = new int[GameState.SavedBestTime.Length];
                    int i = 0;
                    for (; i < this.m_State.BestTime.Length; i++)
                    {
                        temp[i] = m_State.BestTime[i];
                    }
                    for (; i < temp.Length; i++)
                    {
                        temp[i] = 0;
                    }
                    this.m_State.BestTime = temp;
                }

                GameState.UpdateGameState(m_State);
            }
        }
    }
}
