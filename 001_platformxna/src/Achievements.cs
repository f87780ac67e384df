/*
 * Tracks named integer counters loaded from the achievement_vars table and tests them against the
 * comparison rows of the achievement_conditions table. An achievement is marked complete once
 * every one of its rows holds. Game code feeds counters through SetVariable, EventHappened and
 * NewLevel. Update, called each frame, first applies any freshly loaded save, then evaluates
 * conditions and queues new completions. Queued completions are shown one at a time as a fading
 * notice, advanced by UpdateDisplayState and rendered by Draw, and a save is requested once the
 * queue empties. All state is static, so Init must run before any other member.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace platform_xna
{
    public class Achievements
    {
        /// <summary>
        /// Fade-in and fade-out each last this many Update calls, so alpha moves in steps of 1/10.
        /// </summary>
        private const int FadeSteps = 10;
        /// <summary>
        /// Number of Update calls the notice stays fully opaque between the two fades.
        /// </summary>
        private const int FadeHoldTime = 120;

        private const int NoticeWidth = 400;
        private const int NoticeHeight = 64;
        private const int NoticeXPos = MainGame.SCREEN_WIDTH - NoticeWidth - 129; //1280 (total width) - 400 (width of notice) - 129 (pad from edge)
        private const int NoticeYPos = MainGame.SCREEN_HEIGHT - NoticeHeight - 73; //720 (total height) - 64 (notice height) - 73 (pad from bottom)
        /// <summary>
        /// Backing alpha is scaled by this, so at full fade the backing reaches 255 * 0.4 = 102
        /// while the text and medal reach 255.
        /// </summary>
        private const float NoticeBackingAlphaFactor = 0.4f;
        private const int MedalXOffset = 0;
        /// <summary>
        /// Added to the notice's top edge in Draw to place the medal vertically.
        /// </summary>
        private const float MedalYOffset = 16;
        private const int TextXPos = NoticeXPos + 48; //Offset after medal
        private const int TextYPos = NoticeYPos + 8;
        /// <summary>
        /// Text starts 48 pixels in and is 336 wide, so 48 + 336 = 384 leaves 16 pixels of the
        /// 400-wide notice on the right.
        /// </summary>
        private const int TextWidth = 336;
        private const int TextHeight = 48;

        /// <summary>
        /// Save-file snapshot of achievement progress, registered with Storage in Init. It works on
        /// the outer class's static lists. UpdateSaveData copies them out before writing.
        /// LoadSaveData and InitSaveData only stage data and set a flag, so that UpdateIfNeeded can
        /// push it into the live lists later.
        /// </summary>
        public class AchievementsSaveData : ISavable
        {
            public struct SaveVar
            {
                public string name;
                public int value;
            }

            /// <summary>
            /// Name/value pairs for Global-scope counters only; Level-scope counters are never
            /// written here.
            /// </summary>
            public List<SaveVar> m_SaveVars;
            /// <summary>
            /// Names of completed achievements, copied from m_CompletedAchievements.
            /// </summary>
            public List<string> m_SaveCompleted;
            /// <summary>
            /// Set when staged data has not yet been applied to the live counters; cleared by
            /// UpdateIfNeeded.
            /// </summary>
            private bool m_UpdateRequired;

            public string GetSaveName()
            {
                return "Achievements";
            }

            public AchievementsSaveData()
            {
                m_SaveVars = new List<SaveVar>();
                m_SaveCompleted = new List<string>();
            }

            /// <summary>
            /// Rebuilds both save lists from the live state, replacing rather than merging their
            /// previous contents.
            /// </summary>
            public void UpdateSaveData()
            {
                //Write objects to save data
                m_SaveVars.Clear();
                m_SaveCompleted.Clear();
                foreach(AchievementVariable v in m_Variables)
                {
                    if(v.scope == AchievementScope.Global)
                    {
                        SaveVar saveVar = new SaveVar();
                        saveVar.name = v.name;
                        saveVar.value = v.value;
                        m_SaveVars.Add(saveVar);
                    }
                }
                foreach(string c in m_CompletedAchievements)
                {
                    m_SaveCompleted.Add(c);
                }
            }

            /// <summary>
            /// Starts from empty save data; the flag makes the next Update zero every counter and
            /// clear the completed list.
            /// </summary>
            public void InitSaveData()
            {
                m_SaveVars.Clear();
                m_SaveCompleted.Clear();
                m_UpdateRequired = true;
            }

            /// <summary>
            /// Takes the loaded object's lists as its own and defers applying them to the live
            /// counters until the next UpdateIfNeeded. The cast throws InvalidCastException if a
            /// different ISavable type is passed.
            /// </summary>
            public void LoadSaveData(ISavable loaded)
            {
                var achievements = (AchievementsSaveData)loaded;
                m_SaveVars = achievements.m_SaveVars;
                m_SaveCompleted = achievements.m_SaveCompleted;
                m_UpdateRequired = true;
            }

            //Only called after entire game is loaded
            public void UpdateIfNeeded()
            {
                // Applies staged data once; later calls do nothing until another load or init sets
                // the flag again.
                if(m_UpdateRequired)
                {
                    UpdateGameState();
                    m_UpdateRequired = false;
                }
            }

            /// <summary>
            /// Zeroes every counter first so counters absent from the save, including all
            /// Level-scope ones, drop their current-session values. It then restores saved values
            /// by name; names no longer in the variable table are skipped by SetVariable.
            /// </summary>
            private void UpdateGameState()
            {
                //Update Achievements
                m_CompletedAchievements.Clear();
                foreach(AchievementVariable v in m_Variables)
                {
                    v.value = 0;
                }
                foreach(SaveVar v in m_SaveVars)
                {
                    SetVariable(v.name, v.value);
                }
                // Completed achievements restored here are not added to m_NotifyList, and Update
                // never re-queues a name already in this list, so loading replays no notices.
                m_CompletedAchievements.AddRange(m_SaveCompleted);
            }
        }

        public enum AchievementScope
        {
            Global,
            Level
        }

        public enum ConditionTest
        {
            EQUAL,
            NOT_EQUAL,
            LESS,
            LESS_EQUAL,
            GREATER,
            GREATER_EQUAL
        }

        /// <summary>
        /// One named counter. NewLevel zeroes Level-scope counters; Global-scope ones persist
        /// across levels and into the save.
        /// </summary>
        public class AchievementVariable
        {
            public string name;
            public int value;
            public AchievementScope scope;
        }

        /// <summary>
        /// One comparison row. It passes when variable.value compared with value by testCondition
        /// holds. An achievement may have several rows, and all must pass.
        /// </summary>
        public class AchievementCondition
        {
            public string achievement;
            public AchievementVariable variable;
            public ConditionTest testCondition;
            public AchievementScope scope;
            public int value;

            /// <summary>
            /// Example: GREATER_EQUAL with value 3 passes once the counter reaches 3. Any unlisted
            /// enum value returns false.
            /// </summary>
            public bool Test()
            {
                switch(testCondition)
                {
                    case ConditionTest.EQUAL:
                        return (variable.value == value);
                    case ConditionTest.NOT_EQUAL:
                        return (variable.value != value);
                    case ConditionTest.LESS:
                        return (variable.value < value);
                    case ConditionTest.LESS_EQUAL:
                        return (variable.value <= value);
                    case ConditionTest.GREATER:
                        return (variable.value > value);
                    case ConditionTest.GREATER_EQUAL:
                        return (variable.value >= value);
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Live counters, shared with AchievementsSaveData.
        /// </summary>
        private static List<AchievementVariable> m_Variables;
        /// <summary>
        /// Sorted by achievement name after loading so each achievement's rows are adjacent, which
        /// Update's grouping loop depends on.
        /// </summary>
        private static List<AchievementCondition> m_Conditions;
        /// <summary>
        /// Every achievement completed so far; checked so that nothing is completed or notified
        /// twice.
        /// </summary>
        private static List<string> m_CompletedAchievements;
        /// <summary>
        /// FIFO queue of achievements awaiting their notice. Index 0 is the one on screen, and it
        /// is removed only when its fade-out ends.
        /// </summary>
        private static List<string> m_NotifyList;
        /// <summary>
        /// Distinct achievement names, in the order they first appear in the conditions table.
        /// </summary>
        private static List<string> m_AchievementNames;

        /// <summary>
        /// Must run once before Update, Draw or any counter method, since every static list is null
        /// until then.
        /// </summary>
        public static void Init()
        {
            m_CompletedAchievements = new List<string>();
            m_NotifyList = new List<string>();
            m_DisplayState = NoticeDisplayState.None;
            m_BackingDisplayColor = Color.White;
            m_DisplayColor = Color.White;

            // Variables must be loaded first because LoadConditions resolves each row's variable
            // by name through FindVariable.
            LoadVariables();
            LoadConditions();

            m_SaveData = new AchievementsSaveData();
            Storage.AddSaveItem(m_SaveData);
        }

        private static void LoadVariables()
        {
            m_Variables = new List<AchievementVariable>();

            // Each CSV row becomes one counter starting at 0. Scope text other than "level" or
            // "global" leaves the enum default, Global.
            var table = Game1.instance.Content.Load<CSVData>("achievement_vars");
            for(int i = 0; i < table.values.Count; i++)
            {
                var newVar = new AchievementVariable();
                newVar.name = table.GetData(i, "variable");
                newVar.value = 0;
                string varScope = table.GetData(i, "scope");
                if(varScope == "level")
                {
                    newVar.scope = AchievementScope.Level;
                }
                else if(varScope == "global")
                {
                    newVar.scope = AchievementScope.Global;
                }
                m_Variables.Add(newVar);
            }
        }

        private static void LoadConditions()
        {
            m_Conditions = new List<AchievementCondition>();
            m_AchievementNames = new List<string>();

            // Rows whose scope text is neither global nor level are logged and skipped, so they
            // add neither a condition nor an achievement name.
            var table = Game1.instance.Content.Load<CSVData>("achievement_conditions");
            for (int i = 0; i < table.values.Count; i++)
            {
                var newCond = new AchievementCondition();
                newCond.achievement = table.GetData(i, "achievement");
                // FindVariable returns null when no counter has this name.
                newCond.variable = FindVariable(table.GetData(i, "variable"));
                newCond.testCondition = ParseConditionTest(table.GetData(i, "condition"));
                // int.Parse throws FormatException if the value column is not an integer.
                newCond.value = int.Parse(table.GetData(i, "value"));

                string scopeText = table.GetData(i, "scope");
                if(scopeText == "global")
                {
                    newCond.scope = AchievementScope.Global;
                }
                else if(scopeText == "level")
                {
                    newCond.scope = AchievementScope.Level;
                }
                else
                {
                    Console.WriteLine("Invalid achievement condition scope - " + scopeText);
                    continue;
                }
                
                m_Conditions.Add(newCond);

                // Names are recorded before the sort below, so GetAchievementNames keeps table
                // order.
                if(!m_AchievementNames.Contains(newCond.achievement))
                {
                    m_AchievementNames.Add(newCond.achievement);
                }
            }

            // LINQ OrderBy is stable, so rows of one achievement keep their table order while
            // becoming contiguous.
            m_Conditions = m_Conditions.OrderBy(c => c.achievement).ToList();
        }

        static private AchievementVariable FindVariable(string name)
        {
            foreach (AchievementVariable v in m_Variables)
            {
                if (v.name == name)
                {
                    return v;
                }
            }

            return null;
        }

        /// <summary>
        /// Maps the condition column's operator text to a ConditionTest; any unrecognised text
        /// falls back to EQUAL.
        /// </summary>
        static private ConditionTest ParseConditionTest(string test)
        {
            if(test == "=")
            {
                return ConditionTest.EQUAL;
            }
            else if(test == "!=")
            {
                return ConditionTest.NOT_EQUAL;
            }
            else if(test == "<")
            {
                return ConditionTest.LESS;
            }
            else if(test == "<=")
            {
                return ConditionTest.LESS_EQUAL;
            }
            else if(test == ">")
            {
                return ConditionTest.GREATER;
            }
            else if(test == ">=")
            {
                return ConditionTest.GREATER_EQUAL;
            }

            return ConditionTest.EQUAL;

        }

        /// <summary>
        /// Linear search by name. Only the first matching counter changes, and an unknown name is
        /// ignored without error.
        /// </summary>
        public static void SetVariable(string name, int value)
        {
            foreach(AchievementVariable v in m_Variables)
            {
                if(v.name == name)
                {
                    v.value = value;
                    return;
                }
            }
        }

        /// <summary>
        /// Adds one to the named counter, so three calls take it from 0 to 3; unknown names are
        /// ignored.
        /// </summary>
        public static void EventHappened(string name)
        {
            foreach(AchievementVariable v in m_Variables)
            {
                if(v.name == name)
                {
                    v.value++;
                    return;
                }
            }
        }

        public static void EventHappened(List<string> names)
        {
            foreach (var n in names)
            {
                EventHappened(n);
            }
        }

        /// <summary>
        /// Call at the start of each level. It zeroes Level-scope counters, then stores
        /// GameState.CurrentLevel in the current_level counter. Because the set comes after the
        /// reset, current_level keeps its value even if it is Level-scoped.
        /// </summary>
        public static void NewLevel()
        {
            //Reset Level-based achiements
            foreach(AchievementVariable v in m_Variables)
            {
                if(v.scope == AchievementScope.Level)
                {
                    v.value = 0;
                }
            }

            //Track the current level
            SetVariable("current_level", GameState.CurrentLevel);
        }

        /// <summary>
        /// Per-frame step, whose order matters. Staged save data is applied first so conditions see
        /// restored counters and completions. Conditions are evaluated next, and the notice
        /// animation advances last.
        /// </summary>
        public static void Update()
        {
            //Verify game state if just loaded
            m_SaveData.UpdateIfNeeded();

            //Check for newly-completed Achievements
            string currAchiev = null;
            bool complete = false;
            // Notice textures are loaded on the first Update. Draw only draws once a notice has
            // been started here, so they exist by then.
            if (m_StatusBacking == null)
            {
                m_StatusBacking = Game1.instance.Content.Load<Texture2D>("StatusBacking");
                m_StatusBackingSide = Game1.instance.Content.Load<Texture2D>("BlackBoxSide");
                m_Medal = Game1.instance.Content.Load<Texture2D>("Medal_0");
            }
            // Walks the sorted conditions as one group per achievement. complete is the AND of the
            // current group's tests. When the name changes, the finished group is judged and a new
            // group starts at true. Example: rows A(pass), A(fail), B(pass) give A false and B
            // true, so only B is queued. On the first row currAchiev is null and complete is
            // false, so nothing is judged.
            foreach (AchievementCondition c in m_Conditions)
            {
                if (c.achievement != currAchiev)
                {
                    //Check if completed
                    if (complete)
                    {
                        if(!m_CompletedAchievements.Contains(currAchiev))
                        {
                            m_NotifyList.Add(currAchiev);
                            m_CompletedAchievements.Add(currAchiev);
                        }
                    }

                    //Update condition
                    currAchiev = c.achievement;
                    complete = true;
                }

                complete &= c.Test();
            }
            // Judges the last group, which the loop never closes. With no conditions at all,
            // complete stays false.
            if (complete)
            {
                if (!m_CompletedAchievements.Contains(currAchiev))
                {
                    m_NotifyList.Add(currAchiev);
                    m_CompletedAchievements.Add(currAchiev);
                }
            }

            UpdateDisplayState();
        }

        /// <summary>
        /// Notice animation phases; UpdateDisplayState advances one step per Update call.
        /// </summary>
        private enum NoticeDisplayState
        {
            None,
            FadeIn,
            Hold,
            FadeOut
        }

        private static NoticeDisplayState m_DisplayState;
        /// <summary>
        /// Update calls spent in the current phase, reset to 0 on each phase change.
        /// </summary>
        private static int m_DisplayTime;
        private static Color m_BackingDisplayColor;
        private static Color m_DisplayColor;
        private static Texture2D m_StatusBacking;
        private static Texture2D m_StatusBackingSide;
        private static Texture2D m_Medal;
        private static GameText m_NoticeText;
        private static AchievementsSaveData m_SaveData;

        /// <summary>
        /// Advances the notice by one step and derives alpha from colorMult. FadeIn ramps from 0.1
        /// to 1.0 over 10 calls, Hold keeps 1 for 120 calls, and FadeOut ramps from 0.9 to 0.0 over
        /// 10 calls; None stays at 0. One notice therefore spans 140 calls after the call that
        /// starts it.
        /// </summary>
        private static void UpdateDisplayState()
        {
            float colorMult = 0f;
            switch(m_DisplayState)
            {
                case NoticeDisplayState.FadeIn:
                    m_DisplayTime++;
                    colorMult = (float)m_DisplayTime / FadeSteps;
                    if (m_DisplayTime >= FadeSteps)
                    {
                        m_DisplayState = NoticeDisplayState.Hold;
                        m_DisplayTime = 0;
                    }
                    break;
                case NoticeDisplayState.Hold:
                    m_DisplayTime++;
                    colorMult = 1;
                    if (m_DisplayTime >= FadeHoldTime)
                    {
                        m_DisplayState = NoticeDisplayState.FadeOut;
                        m_DisplayTime = 0;
                    }
                    break;
                case NoticeDisplayState.FadeOut:
                    m_DisplayTime++;
                    colorMult = 1 - ((float)m_DisplayTime / FadeSteps);
                    if (m_DisplayTime >= FadeSteps)
                    {
                        m_DisplayState = NoticeDisplayState.None;
                        // The finished notice leaves the queue here. Its text is dropped because
                        // Draw skips the None state.
                        m_NotifyList.RemoveAt(0);
                        m_NoticeText = null;
                        //Save after notification is complete
                        if (m_NotifyList.Count == 0)
                        {
                            Storage.RequestSave();
                        }
                    }
                    break;
                case NoticeDisplayState.None:
                    // Starts the next queued notice; its text comes from the resource string
                    // achievement_<name>_title and is built once here.
                    if (m_NotifyList.Count > 0)
                    {
                        m_DisplayState = NoticeDisplayState.FadeIn;
                        m_DisplayTime = 0;
                        var options = new GameText.TextOptions()
                        {
                            font = "MessageFont",
                            bounds = new Rectangle(
                                TextXPos,
                                TextYPos,
                                TextWidth,
                                TextHeight
                                ),
                            color = Color.White,
                            halign = GameText.HAlign.Center,
                            valign = GameText.VAlign.Center
                        };

                        string title = "achievement_" + m_NotifyList[0] + "_title";
                        string formatted = Properties.Resources.ResourceManager.GetString(title);
                        m_NoticeText = new GameText(formatted, options);

                        SoundManager.PlayEffect("achievement");
                    }
                    break;
            }
            // Only alpha changes; RGB stays white from Init. Example at colorMult 0.5: backing
            // alpha is (byte)(255 * 0.5 * 0.4) = 51 and text alpha is (byte)127.5 = 127.
            m_BackingDisplayColor.A = (byte)(255 * colorMult * NoticeBackingAlphaFactor);
            m_DisplayColor.A = (byte)(255 * colorMult);

            //Update text
            if(m_NoticeText != null)
            {
                m_NoticeText.Update();
                m_NoticeText.SetColor(m_DisplayColor);
            }
        }

        /// <summary>
        /// Wraps its drawing in its own Begin/End pair, so it must be called outside any other
        /// active SpriteBatch batch. It relies on m_NoticeText being set whenever the state is not
        /// None, which UpdateDisplayState maintains.
        /// </summary>
        public static void Draw(SpriteBatch spriteBatch)
        {
            if(m_DisplayState == NoticeDisplayState.None)
            {
                return;
            }
            spriteBatch.Begin();
            Rectangle header = new Rectangle();
            Rectangle sideBacking = new Rectangle();
            Rectangle sideBacking2 = new Rectangle();
            header.X = NoticeXPos;
            header.Y = NoticeYPos;
            header.Width = NoticeWidth;
            header.Height = NoticeHeight;
            // Side caps keep their texture's aspect ratio at the notice height. A 32x128 side
            // texture would give 64 / 128 * 32 = 16 pixels wide.
            sideBacking.Width = (int)((float)NoticeHeight / m_StatusBackingSide.Height* m_StatusBackingSide.Width);
            sideBacking.X = header.X - sideBacking.Width;
            sideBacking.Y = header.Y;
            sideBacking.Height = NoticeHeight;

            sideBacking2.X = header.X + header.Width;
            sideBacking2.Y = header.Y;
            sideBacking2.Height = sideBacking.Height;
            sideBacking2.Width = sideBacking.Width;
            Vector2 medalPosition = new Vector2();
            medalPosition.X = header.X;
            medalPosition.Y = header.Y + MedalYOffset;

            spriteBatch.Draw(m_StatusBackingSide, sideBacking, m_BackingDisplayColor);
            // The right cap reuses the left texture mirrored with FlipHorizontally, placed flush
            // against the notice's right edge.
            spriteBatch.Draw(m_StatusBackingSide, sideBacking2, null, m_BackingDisplayColor, 0, Vector2.Zero, SpriteEffects.FlipHorizontally, 0);
            spriteBatch.Draw(m_StatusBacking, header, m_BackingDisplayColor);
            // Medal and text use the full-alpha color, while the backing uses the reduced one.
            spriteBatch.Draw(m_Medal, medalPosition, m_DisplayColor);

            m_NoticeText.Draw(spriteBatch);

            spriteBatch.End();
        }

        /// <summary>
        /// Returns the internal list itself, so callers see later changes and any edits they make
        /// alter it.
        /// </summary>
        public static List<string> GetAchievementNames()
        {
            return m_AchievementNames;
        }

        public static bool IsAchievementComplete(string name)
        {
            return m_CompletedAchievements.Contains(name);
        }
    }
}
