/*
 * Holds gameplay tuning values as static fields, which Init fills from the "settings" content
 * asset: a table whose rows pair a Property name with a Value. Until Init runs, and for any
 * property missing from the table, a field keeps its default of zero. Screen size is the
 * exception, fixed at compile time from MainGame rather than read from the table.
 */
using System;
using System.Globalization;

namespace platform_xna
{
    class Config
    {
        /// <summary>
        /// Being const, these are taken from MainGame at compile time and are not affected by the
        /// settings table.
        /// </summary>
        public const int ScreenWidth = MainGame.SCREEN_WIDTH;
        public const int ScreenHeight = MainGame.SCREEN_HEIGHT;

        // Player
        public static float WalkSpeed;
        /// <summary>
        /// Float fields such as these are parsed with the invariant culture, so a value like "0.5"
        /// reads as one half even where the system uses a comma as the decimal separator.
        /// </summary>
        public static float PlayerAccel;
        public static float PlayerDecel;

        // GameObject
        public static float Gravity;
        public static float TerminalVelocity;

        // Player
        public static float JumpSpeed;
        /// <summary>
        /// Int fields are parsed with int.Parse and the current culture; plain digit strings read
        /// the same everywhere.
        /// </summary>
        public static int MaxJumpFrames;
        public static float MaxXVelocity;
        public static float FallingXVel;
        public static int EdgeApproachX;
        public static int EdgeApproachTop;
        public static int EdgeApproachBottom;

        // GravityChanger
        public static int GravityReverseRadius;

        // EnergyManager
        public static int DefaultEnergyLevel;
        public static int HardEnergyLevel;
        public static int EnergyUpgradeAmount;
        public static int HardEnergyUpgradeAmount;

        // HealthManager
        public static int DefaultMaxHealth;
        public static int HardMaxHealth;
        public static int HealthUpgradeAmount;

        // Particle
        public static int DefaultParticleLifespan;

        // MainGame
        public static int DefaultLives;

        // CreditsRoller
        public static int CreditsLines;


        /// <summary>
        /// Walks every row in order, matching the Property column exactly, with case counting. When
        /// a name appears twice, the later row overwrites the earlier one. A malformed number makes
        /// Parse throw a FormatException, which ends the loop and leaves later rows unapplied.
        /// </summary>
        public static void Init()
        {
            CSVData settings = Game1.instance.Content.Load<CSVData>( "settings" );
            // The count of rows in the table; each row is looked up by index and column name.
            for (int i = 0; i < settings.values.Count; i++)
            {
                String key = settings.GetData(i, "Property");
                String val = settings.GetData(i, "Value");

                switch (key)
                {
                    case "WalkSpeed":
                        WalkSpeed = float.Parse(val, CultureInfo.InvariantCulture);
                        break;
                    case "PlayerAccel":
                        PlayerAccel = float.Parse(val, CultureInfo.InvariantCulture);
                        break;
                    case "PlayerDecel":
                        PlayerDecel = float.Parse(val, CultureInfo.InvariantCulture);
                        break;
                    case "Gravity":
                        Gravity = float.Parse(val, CultureInfo.InvariantCulture);
                        break;
                    case "TerminalVelocity":
                        TerminalVelocity = float.Parse(val, CultureInfo.InvariantCulture);
                        break;
                    case "JumpSpeed":
                        JumpSpeed = float.Parse(val, CultureInfo.InvariantCulture);
                        break;
                    case "MaxJumpFrames":
                        MaxJumpFrames = int.Parse(val);
                        break;
                    case "MaxXVelocity":
                        MaxXVelocity = float.Parse(val, CultureInfo.InvariantCulture);
                        break;
                    case "FallingXVel":
                        FallingXVel = float.Parse(val, CultureInfo.InvariantCulture);
                        break;
                    case "EdgeApproachX":
                        EdgeApproachX = int.Parse(val);
                        break;
                    case "EdgeApproachTop":
                        EdgeApproachTop = int.Parse(val);
                        break;
                    case "EdgeApproachBottom":
                        EdgeApproachBottom = int.Parse(val);
                        break;
                    case "GravityReverseRadius":
                        GravityReverseRadius = int.Parse(val);
                        break;
                    case "DefaultEnergyLevel":
                        DefaultEnergyLevel = int.Parse(val);
                        break;
                    case "HardEnergyLevel":
                        HardEnergyLevel = int.Parse(val);
                        break;
                    case "EnergyUpgradeAmount":
                        EnergyUpgradeAmount = int.Parse(val);
                        break;
                    case "HardEnergyUpgradeAmount":
                        HardEnergyUpgradeAmount = int.Parse(val);
                        break;
                    case "DefaultMaxHealth":
                        DefaultMaxHealth = int.Parse(val);
                        break;
                    case "HardMaxHealth":
                        HardMaxHealth = int.Parse(val);
                        break;
                    case "HealthUpgradeAmount":
                        HealthUpgradeAmount = int.Parse(val);
                        break;
                    case "DefaultParticleLifespan":
                        DefaultParticleLifespan = int.Parse(val);
                        break;
                    case "DefaultLives":
                        DefaultLives = int.Parse(val);
                        break;
                    case "CreditsLines":
                        CreditsLines = int.Parse(val);
                        break;
                    // Unrecognised property names are ignored rather than reported.
                    default:
                        break;
                }
            }
        }
    }
}
