/*
 * Drives data-configured enemies. PreLoadStates parses every settings entry once into a static
 * PreloadedState per id. UseSettings then copies one of those into the current slot of a ten-slot
 * AIState stack, spawns any children and rebinds the reaction list. Each frame Process runs death
 * checks, queued animations, first-frame setup, acceleration, physics that carries children along,
 * vision and off-level tests, and then applies any AI change queued in m_ChangingAI. Reactions are
 * delegates indexed by ReactionTypes: EventHappens and the timer checks fire those whose WhenData
 * trigger matches, and every WhenData is borrowed from a shared static pool and handed back
 * through FreeWhenData.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using System.Diagnostics;
using antipole;
namespace platform_xna
{
    public class Enemy : GameObject, IPoolable
    {
        /// <summary>
        /// Number of WhenData objects the pool creates on its first request. PreLoadStates takes 23
        /// per settings entry (21 inside the AIState plus the parent and children triggers), and
        /// every live state slot filled by UseSettings holds another 23 copies, so peak use grows
        /// with both the number of settings and the number of enemies alive.
        /// </summary>
        const int WhenDataPoolSize = 10000;
        /// <summary>
        /// When the queue is empty, GetWhenDataFromPool adds this many fresh objects in one go
        /// rather than one at a time, so the next 999 requests after a growth are served without
        /// allocating.
        /// </summary>
        const int WhenDataPoolGrowSize = 1000;

        /// <summary>
        /// Bit flags combined in SpriteRotationHandling: ROTATION adds the accumulated
        /// m_angleOffset to the sprite angle, DIRECTION adds the angle of the current velocity, and
        /// the "both" setting stores 3 so both terms are summed before the result is normalised and
        /// converted to radians.
        /// </summary>
        [Flags]
        public enum RotationType
        {
            NONE = 0,
            ROTATION = 1,
            DIRECTION = 2,
        };

        enum ShootWhere
        {
            FORWARD = 0,
            BACKWARD,
            PLAYER,
        };
        /// <summary>
        /// Used by TrueRotateDir. RANDOM picks clockwise or counterclockwise afresh on every
        /// rotation, CYCLE follows Rotation.rotateClock and reflects off the angle window instead
        /// of clamping to it, and the other two always turn the same way.
        /// </summary>
        enum Direction
        {
            CLOCKWISE = 0,
            COUNTERCLOCKWISE,
            CYCLE,
            RANDOM,
        }
        /// <summary>
        /// The values double as indices into m_Reactions, so this order must match the order in
        /// which the constructor adds Reaction objects: DIE is 0, RUMBLE is 22, and
        /// NUM_REACTION_TYPES (23) is the bound of every loop over the list. Adding a reaction
        /// means adding it in both places at the same position.
        /// </summary>
        enum ReactionTypes
        {
            DIE = 0,
            SHOOT,
            FLIP_GRAV,
            CHANGE_AI,
            CHANGE_AI_2,
            JUMP,
            RANHTURN,
            HTURN,
            VTURN,
            RTURN,
            ROTATE,
            ACTIVATE,
            ALPHA,
            TATTLE,
            COMMAND,
            COLLISION,
            PAUSE,
            TINT,
            REPORT,
            REPORT_2,
            REPORT_3,
            SOUND,
            RUMBLE,
            NUM_REACTION_TYPES
        };

        /// <summary>
        /// Each value is a single bit, so one WhenData.trigger can hold several events and
        /// AIState.EventsToWatchFor can hold the union of every trigger in the state. Callers test
        /// EventsToWatchFor first as a cheap filter, then EventHappens scans the 23 reactions for
        /// the matching bit. ParseWhen maps each keyword of a "when" setting to one bit.
        /// </summary>
        [Flags]
        public enum EventTime
        {
            NEVER = 0,
            START = 1,
            HIT_WALL = 2,
            HIT_V_WALL = 4,
            HIT_R_WALL = 8,
            EVERY = 16,
            RANDOM = 32,
            CLIFF = 64,
            SEE_WALL = 128,
            GRAV_FLIP = 256,
            FREED = 512,
            COMMANDED = 1024,
            TATTLED = 2048,
            ANIM_END = 4096,
            DEATH = 8192,
            HIT_PLAYER = 16384,
            GET_HIT = 32768,
            OFFLEVEL = 65536,
            FALL = 131072,
            LAND = 262144,
            ID_ACTIVATED = 524288,
            PAUSED = 1048576,
            PLAYER_JUMP = 2097152,
            PLAYER_GRAV = 4194304,
            PLAYER_SHOOT = 8388608,
            PLAYER_KILL = 16777216,
            ENEMY_KILL = 33554432,
            ENVIRO_KILL = 67108864
        };
        /// <summary>
        /// Indices into AnimHandler.anims, which PreLoadStates fills with exactly twelve names in
        /// this order (start_anim through alt_anim). NONE (-1) means no animation is queued.
        /// Because AnimationCheck compares with FALL numerically, the ANIM_END event is allowed
        /// when the queued value is NONE, START, IDLE, WALK or FALL, and suppressed for any
        /// reaction animation.
        /// </summary>
        enum AnimTypes
        {
            START = 0,
            IDLE = 1,
            WALK = 2,
            FALL = 3,
            JUMP = 4,
            SHOOT = 5,
            DIE = 6,
            GRAV = 7,
            HTURN = 8,
            VTURN = 9,
            RTURN = 10,
            ALT = 11,
            NUM_ANIM_TYPES = 12,
            NONE = -1
        };
        /// <summary>
        /// How a Thought changes the state stack in TrueChangeAI. ParseAI sets NONE when it cannot
        /// read a number from an entry; such a thought still reaches TrueChangeAI and goes down the
        /// non-POP branch.
        /// </summary>
        enum AIVal
        {
            NONE = 0,
            PUSH = 1,
            REPLACE = 2,
            POP = 3
        }

        /// <summary>
        /// EQUAL, GREATER, LESS and NOT are single bits (1, 2, 4, 8); every other name is their
        /// union, for example GREATER_OR_EQUAL is 3 = GREATER | EQUAL. PreLoadStates builds the
        /// value from the characters "=", "&gt;", "&lt;" and "!" in dist_mod, and LookAround tests
        /// each bit on its own, with NOT inverting the whole result.
        /// </summary>
        [Flags]
        enum ComparisonType
        {
            NONE = 0,
            EQUAL = 1,
            GREATER = 2,
            GREATER_OR_EQUAL = 3,
            LESS = 4,
            LESS_OR_EQUAL = 5,
            UNEQUAL = 6,
            ANY = 7,
            NOT = 8,
            NOT_EQUAL = 9,
            NOT_GREATER = 10,
            NOT_GREATER_OR_EQUAL = 11,
            NOT_LESS = 12,
            NOT_LESS_OR_EQUAL = 13,
            NOT_UNEQUAL = 14,
            NOT_ANY = 15,
        };
        /// <summary>
        /// Decides where GetHit sends damage: SELF applies it here, PARENT forwards the whole hit
        /// to the parent with immunities skipped, and CHILDREN spreads it one point at a time
        /// across the children in turn.
        /// </summary>
        enum TakeDamage
        {
            SELF = 0,
            PARENT,
            CHILDREN,
        }
        /// <summary>
        /// Margin in pixels beyond the bounding box and room edges that an unparented enemy may
        /// travel before Process treats it as off-level; Die uses the same margin to decide whether
        /// the explosion sound is audible.
        /// </summary>
        const int INACTIVITY_DIST = 20;
        /// <summary>
        /// Horizontal impulse given to a recoiling enemy struck by a player shot; RejectCollision
        /// uses the positive value when the shot moves right and the negative one when it moves
        /// left.
        /// </summary>
        public const float OBJ_IMPULSE_AMOUNT = 6.0f;
        /// <summary>
        /// Signature of every reaction: each one reads its parameters from the current AIState
        /// rather than taking arguments, which lets one list of delegates serve every state.
        /// </summary>
        public delegate void funcCaller();
        /// <summary>
        /// One layer of the behaviour stack. Being a struct, each array slot owns its own copy, and
        /// assigning new AIState() resets every field to zero, false or null. The WhenData fields
        /// are references to pooled objects owned by this slot, and must be returned through
        /// FreeWhenData before the slot is discarded or reused.
        /// </summary>
        struct AIState
        {
            public bool Recoil;
            public bool ThroughPlats;
            public bool ThroughWalls;
            public bool IsAlwaysSolid;
            public bool FlippedGravity;
            public bool HitEnemies;
            public bool HitBlocks;
            public bool NoHFlip;
            public bool NoVFlip;
            public bool ParentHFlip;
            public bool ParentVFlip;
            public bool HealthReset;
            public bool GetHitSound;
            public bool ExplodeSound;
            public float VFlipOffset;
            public float HFlipOffset;
            public float SettingsVXMin;
            public float SettingsVYMin;
            public float SettingsVRMin;
            public float SettingsVXMax;
            public float SettingsVYMax;
            public float SettingsVRMax;
            public float SettingsAX;
            public float SettingsAY;
            public float SettingsAR;
            public float WallTestDist;
            public float DropRate;
            public float MaxVelocity;
            public float depth;
            public int Damage;
            public int SpikeDamage;
            public int ID;
            public int moveDelay;
            public List<ParentMove> delayedMoves;
            public List<int> Immunities;
            public List<Vuln> Vulnerabilities;
            public List<int> NoCollide;
            public string SpriteSet;
            public TakeDamage TakeDamage;
            public Movement Movement;
            public Vision Vision;
            public RotationOffset rotOff;
            public AnimHandler AnimHandler;
            public PlayerReaction Reaction;
            public OtherMovement PlayerMovement;
            public OtherMovement CameraMovement;
            public SparkleData Sparkle;
            public TurnData HTurn;
            public TurnData VTurn;
            public TurnData RTurn;
            public AIChange AIChange;
            public AIChange AIChange2;
            public Shooting Shooting;
            public DeathData Death;
            public GravData FlipGrav;
            public Jumping JumpingData;
            public RotateData Rotation;
            public ActivateIDInfo ActivateID;
            public AlphaData Alpha;
            public CollisionData Collision;
            public PauseData Pause;
            public TintColor Tint;
            public ReportData Report;
            public ReportData Report2;
            public ReportData Report3;
            public SoundData Sound;
            public RumbleData Rumble;
            public EventTime EventsToWatchFor;
            /// <summary>
            /// Returns all 21 WhenData references of this state to the pool. The ref overload nulls
            /// each field, so calling this twice, as Init and ReleaseToPool both do over all ten
            /// slots, never enqueues the same object twice. Because it is called on array elements,
            /// it changes the stored slot itself rather than a copy. The parent and children
            /// triggers live outside the state and are not freed here.
            /// </summary>
            public void FreeWhenData()
            {
                FreeWhenDataToPool(ref this.Collision.when);
                FreeWhenDataToPool(ref this.Tint.when);
                FreeWhenDataToPool(ref this.Report.when);
                FreeWhenDataToPool(ref this.Report2.when);
                FreeWhenDataToPool(ref this.Report3.when);
                FreeWhenDataToPool(ref this.Shooting.when);
                FreeWhenDataToPool(ref this.Death.when);
                FreeWhenDataToPool(ref this.Sound.when);
                FreeWhenDataToPool(ref this.Rumble.when);
                FreeWhenDataToPool(ref this.FlipGrav.when);
                FreeWhenDataToPool(ref this.AIChange.when);
                FreeWhenDataToPool(ref this.AIChange2.when);
                FreeWhenDataToPool(ref this.JumpingData.when);
                FreeWhenDataToPool(ref this.HTurn.ranWhen);
                FreeWhenDataToPool(ref this.HTurn.when);
                FreeWhenDataToPool(ref this.VTurn.when);
                FreeWhenDataToPool(ref this.RTurn.when);
                FreeWhenDataToPool(ref this.Rotation.when);
                FreeWhenDataToPool(ref this.ActivateID.when);
                FreeWhenDataToPool(ref this.Pause.when);
                FreeWhenDataToPool(ref this.Alpha.when);
            }
        };
        /// <summary>
        /// A class rather than a struct, so one parsed list of thoughts is shared by the preloaded
        /// state and every enemy using it; m_ChangingAI holding a reference is what marks an AI
        /// change as pending.
        /// </summary>
        private class NextAI
        {
            public List<Thought> Thoughts;
        }
        /// <summary>
        /// One candidate outcome of an AI change. For PUSH and REPLACE, newAI is a settings id
        /// passed to UseSettings; for POP it is the number of states to pop.
        /// </summary>
        struct Thought
        {
            public AIVal how;
            public int newAI;
        }
        /// <summary>
        /// Timer state for one reaction: interval and timer drive EVERY, minRan, maxRan and
        /// ranTimer drive RANDOM, id names the game ID watched by ID_ACTIVATED, and trigger is the
        /// mask of events that fire it.
        /// </summary>
        private class WhenData
        {
            public int id;
            public int interval;
            public int timer;
            public int minRan;
            public int maxRan;
            public int ranTimer;
            public EventTime trigger;
            public WhenData()
            {
            }
            /// <summary>
            /// Copies the trigger settings and draws a fresh random countdown, so two copies of the
            /// same preload do not fire in lockstep. ranTimer stays 0 unless both bounds are
            /// positive.
            /// </summary>
            public WhenData(WhenData when)
            {
                id = when.id;
                interval = when.interval;
                timer = when.timer;
                minRan = when.minRan;
                maxRan = when.maxRan;
                trigger = when.trigger;
                if (minRan > 0 && maxRan > 0)
                {
                    ranTimer = Utility.RandomNumber(minRan, maxRan);
                }
                else
                {
                    ranTimer = 0;
                }
            }
            /// <summary>
            /// Same copy as the constructor but into an existing pooled instance; InitWhenData uses
            /// it so each live state counts down its own timers while the preloaded template keeps
            /// its starting values.
            /// </summary>
            public void CopyFromWhenData(WhenData when)
            {
                id = when.id;
                interval = when.interval;
                timer = when.timer;
                minRan = when.minRan;
                maxRan = when.maxRan;
                trigger = when.trigger;
                if (minRan > 0 && maxRan > 0)
                {
                    ranTimer = Utility.RandomNumber(minRan, maxRan);
                }
                else
                {
                    ranTimer = 0;
                }
            }
        }
        /// <summary>
        /// One entry of m_Reactions. restartTimer says whether the EVERY and RANDOM countdowns
        /// reload after firing, anim is the animation shown before or while the function runs, and
        /// when is rebound to the current state's WhenData by UseSettings and TrueChangeAI.
        /// </summary>
        private class Reaction
        {
            public bool restartTimer;
            public funcCaller function;
            public WhenData when;
            public AnimTypes anim;
        }
        // Bundle of if data to expand memory
        struct Movement
        {
            /// <summary>
            /// The pacing flags are set at preload when the low bound is not above the high bound.
            /// The bounds start as offsets and UseSettings adds the start position, so left_offset
            /// 32 and right_offset 64 give -32 and 64, and at a start x of 100 the enemy paces
            /// between 68 and 164.
            /// </summary>
            public bool pacing;
            public bool vPacing;
            public bool rPacing;
            public bool seekPlayer;
            public bool rightward;
            public bool downward;
            public bool clockwise;
            /// <summary>
            /// With no offsets set, leftBounds becomes 1 (the default -1 negated) and rightBounds
            /// stays -1, so left is above right and pacing stays off.
            /// </summary>
            public float leftBounds;
            public float rightBounds;
            public float upBounds;
            public float downBounds;
            public float counterBounds;
            public float clockBounds;
            public float maxFlyingTurn;
        }

        /// <summary>
        /// The link from a child to its parent. The move weights scale every displacement the
        /// parent passes to ChildMove (settings are percentages divided by 100, default 1.0), and
        /// the three NextAI lists are the reactions to being commanded, tattling and being freed.
        /// </summary>
        struct ParentData
        {
            public bool exists;
            public float xMoveWeight;
            public float yMoveWeight;
            public float rMoveWeight;
            public Enemy parent;
            public NextAI commandAI;
            public NextAI tattleAI;
            public NextAI freeAI;
            public WhenData when;
        }
        /// <summary>
        /// Children are created by UseSettings from the preloaded IDs and removed from this list by
        /// their own TrueDeath; when is the trigger for the Command reaction.
        /// </summary>
        struct ChildData
        {
            public List<int> IDs;
            public List<Enemy> children;
            public WhenData when;
        }
        /// <summary>
        /// Angles are in degrees. When rotatePerFrame is non-zero, LookAround sweeps startAngle and
        /// endAngle together between minStartAngle and maxStartAngle, reversing at each end; sawYou
        /// holds whether the reaction condition was met on the previous frame.
        /// </summary>
        struct Vision
        {
            public bool blind;
            public bool omni;
            public bool rotateClock;
            public bool sawYou;
            public float startAngle;
            public float endAngle;
            public float maxStartAngle;
            public float minStartAngle;
            public float rotatePerFrame;
        }
        /// <summary>
        /// The pivot, in room coordinates, that RotateAround turns the enemy about; it is moved
        /// along with the enemy and its parent so the pivot stays attached to the group.
        /// </summary>
        struct RotationOffset
        {
            public float x;
            public float y;
        }
        /// <summary>
        /// anims is indexed by AnimTypes, with an empty string meaning the enemy has no such
        /// animation. nextAnim holds a queued animation until the current one stops. dontWait makes
        /// EventHappens run reactions at once instead of queueing them behind their animation.
        /// </summary>
        struct AnimHandler
        {
            public bool dontWait;
            public AnimTypes nextAnim;
            public List<string> anims;
        }
        /// <summary>
        /// reactAt is a distance in pixels (react_at tiles multiplied by Room.TILE_SIZE), compared
        /// with distMod in LookAround; reactAI is the change queued when the comparison holds.
        /// </summary>
        struct PlayerReaction
        {
            public float reactAt;
            public NextAI reactAI;
            public ComparisonType distMod;
        }
        /// <summary>
        /// Weights are fractions (percent settings divided by 100). PlayerMovement turns the
        /// player's left and right input into acceleration; CameraMovement adds the camera's
        /// movement since lastX and lastY, scaled by the weight.
        /// </summary>
        struct OtherMovement
        {
            public float xWeight;
            public float yWeight;
            public float lastX;
            public float lastY;
        }
        /// <summary>
        /// Offsets are pixels from the enemy position and are mirrored when the sprite flips; type
        /// names the particle type, defaulting to "normal".
        /// </summary>
        struct SparkleData
        {
            public bool on;
            public bool random;
            public int xOff;
            public int yOff;
            public string type;
        }
        /// <summary>
        /// flip is set by the turn reactions and consumed once in PhysicsHandling after the physics
        /// step, so several requests in one frame still produce a single turn.
        /// </summary>
        struct TurnData
        {
            public bool flip;
            public WhenData when;
            public WhenData ranWhen;
        }
        /// <summary>
        /// minTime and maxTime are frames of upward push; a minTime of -1 marks the "player"
        /// setting, which makes Jump use the player's jump length. maxTime is stored as a float but
        /// truncated when used.
        /// </summary>
        struct Jumping
        {
            public float minVY;
            public float maxVY;
            public int minTime;
            public float maxTime;
            public int jumpLeft;
            public WhenData when;
        }
        /// <summary>
        /// The thoughts to choose from and the trigger that queues them; the enemy holds two such
        /// pairs.
        /// </summary>
        struct AIChange
        {
            public NextAI nextAI;
            public WhenData when;
        }
        /// <summary>
        /// what lists settings ids of enemies used as bullets, one chosen at random per shot; the
        /// angle fields are parsed from shoot_where with -1 when unset.
        /// </summary>
        struct Shooting
        {
            public List<int> what;
            public WhenData when;
            public float where;
            public float minRanAngle;
            public float maxRanAngle;
        }
        /// <summary>
        /// If nextAI has any thoughts, dying turns into an AI change and the enemy stays in the
        /// level.
        /// </summary>
        struct DeathData
        {
            public WhenData when;
            public NextAI nextAI;
        }
        struct GravData
        {
            public WhenData when;
        }
        /// <summary>
        /// prevAngle is the current heading in degrees, kept in step with the velocity by
        /// RotateAround and TrueRotateDir. strength 0 means keep the current speed; amplitude
        /// multiplies VY after each heading change and is divided out again before the next one.
        /// </summary>
        struct RotateData
        {
            public bool rotateClock;
            public float minAngleChange;
            public float maxAngleChange;
            public float minAngle;
            public float maxAngle;
            public float amplitude;
            public float strength;
            public float prevAngle;
            public RotationType rotSprite;
            public Direction dir;
            public WhenData when;
        }
        /// <summary>
        /// alphaPerFrame is (end - start) / frames, so fading 1.0 to 0.0 over 20 frames steps by
        /// -0.05; AlphaCheck sets end exactly on the final frame so rounding never leaves a
        /// residue.
        /// </summary>
        struct AlphaData
        {
            public float start;
            public float end;
            public float currAlpha;
            public float alphaPerFrame;
            public int frames;
            public int timeLeft;
            public WhenData when;
        }
        /// <summary>
        /// Result of a rotation: whether part of it was blocked, the rotational velocity and
        /// acceleration before it, and the angle actually turned.
        /// </summary>
        struct RotateStateChange
        {
            public bool RejectedRMovement;
            public float oldVR;
            public float oldAR;
            public float totalRotated;
        }
        /// <summary>
        /// multiplier scales damage from the attacker whose id matches; id is PLAYER_ID for hits
        /// from the player or its projectiles.
        /// </summary>
        private struct Vuln
        {
            public int id;
            public int multiplier;
        }
        /// <summary>
        /// Range of the random spawn offset in pixels, mirrored for flipped spawns; relative to the
        /// parent when the enemy is a child.
        /// </summary>
        struct RelativeOffset
        {
            public float xMin;
            public float xMax;
            public float yMin;
            public float yMax;
        }
        /// <summary>
        /// A single light source per settings entry, registered with the room's lighting model at
        /// the given offset when shine is set.
        /// </summary>
        struct LightData
        {
            public bool shine;
            public float xPos;
            public float yPos;
            public LightingModel.LightingType type;
        }
        /// <summary>
        /// Everything parsed from one settings entry. Values outside the AIState apply to the enemy
        /// as a whole, and UseSettings copies them into the enemy and the current slot each time
        /// this id is used.
        /// </summary>
        struct PreloadedState
        {
            public bool Floating;
            public bool Solid;
            public bool ReversedGravity;
            public bool GravEffectVFlip;
            public bool Override_Dir;
            public int Health;
            public BoundingBox BoundingBox;
            public AIState state;
            public ParentData Parent;
            public ChildData Children;
            public SparkleData Sparkle;
            public RelativeOffset Offset;
            public LightData Light;
        }
        /// <summary>
        /// Tint applied by the Tint reaction; each channel defaults to 255 (no tint).
        /// </summary>
        struct TintColor
        {
            public byte red;
            public byte green;
            public byte blue;
            public WhenData when;
        }
        /// <summary>
        /// data is the string handed to Achievements.EventHappened.
        /// </summary>
        struct ReportData
        {
            public string data;
            public WhenData when;
        }
        struct SoundData
        {
            public string what;
            public WhenData when;
        }
        struct RumbleData
        {
            public string what;
            public WhenData when;
        }
        struct CollisionData
        {
            public WhenData when;
        }
        struct ActivateIDInfo
        {
            public WhenData when;
            public int what;
        }
        struct PauseData
        {
            public WhenData when;
            public bool Paused;
        }
        /// <summary>
        /// Returned by ChildMove: each PercentMissed is the fraction, from 0 to 1, of the requested
        /// movement on that axis that the child could not make, so the parent can back off by the
        /// same share.
        /// </summary>
        struct ChildCollision
        {
            public bool collided;
            public float xPercentMissed;
            public float yPercentMissed;
            public float rPercentMissed;
        }
        /// <summary>
        /// One parent move recorded for a delayed child: displacement, rotation and rotation pivot,
        /// replayed moveDelay calls later.
        /// </summary>
        struct ParentMove
        {
            public float xDist;
            public float yDist;
            public float rDist;
            public float rX;
            public float rY;
        }
        /// <summary>
        /// The camera adder applied to velocity in the previous frame; PhysicsHandling adds only
        /// the change from it, so the adder's total share of the velocity always equals the latest
        /// value.
        /// </summary>
        struct PrevMovement
        {
            public float x;
            public float y;
        }

        /// <summary>
        /// Tint shown while m_DamageFlashTime is positive, for DamageFlashTime (10) frames after a
        /// hit.
        /// </summary>
        static Color DamageFlashColor = Color.Red;
        const int DamageFlashTime = 10;
        /// <summary>
        /// Starting capacity of each enemy's children list, which List grows past as needed.
        /// </summary>
        const int DefaultChildrenCapacity = 20;
        const int StateStackSize = 10;
        /// <summary>
        /// Keyed by settings id; filled by PreLoadStates, which must run before any enemy calls
        /// UseSettings.
        /// </summary>
        private static Dictionary<int, PreloadedState> m_PreloadedStates;
        private static Queue<WhenData> m_WhenDataPool;
        /// <summary>
        /// m_WhenDataUsed counts objects handed out and not yet returned; m_WhenDataMaxUsed keeps
        /// the highest count seen.
        /// </summary>
        private static int m_WhenDataUsed;
        private static int m_WhenDataMaxUsed;

        /// <summary>
        /// Set by UseSettings and cleared by FirstFrame after the START event, so per-state
        /// first-frame setup runs once for every settings change, not only once per spawn.
        /// </summary>
        bool m_FirstFrame;
        /// <summary>
        /// Whether the room gravity at the enemy's position was negative on the last check;
        /// SpriteFlipHandling fires GRAV_FLIP only when this changes.
        /// </summary>
        bool m_upGrav;
        bool m_GravEffectVFlip;
        /// <summary>
        /// m_dead is set by TrueDeath when the enemy is removed and checked by DeathCheck next
        /// frame; m_dying is set by Die and makes EventHappens ignore further events.
        /// </summary>
        bool m_dead;
        bool m_dying;
        /// <summary>
        /// Set when a death AI is taking over instead of removal, so DeathCheck applies the pending
        /// AI change rather than running TrueDeath.
        /// </summary>
        bool m_posthumous;
        /// <summary>
        /// True while AnimationCheck runs a queued reaction, so a Die called from it leaves the DIE
        /// animation for AnimationCheck to set.
        /// </summary>
        bool m_ChangingAnim;
        /// <summary>
        /// Set by the RotateDir reaction and consumed after SetState in PhysicsHandling, so the new
        /// heading is computed from the committed velocity.
        /// </summary>
        bool m_angleRot;

        /// <summary>
        /// Total degrees turned since spawn, compared with the rotation pacing bounds;
        /// m_angleOffset is the same rotation kept in the 0 to 360 range for the sprite.
        /// </summary>
        float m_angleFromStart;
        float m_angleOffset;
        /// <summary>
        /// The flip offsets currently added to the position, kept separately so unflipping
        /// subtracts exactly what was added even after a settings change alters the configured
        /// offset.
        /// </summary>
        float m_currVFlipOffset;
        float m_currHFlipOffset;
        // For the normal enemy, the starting positions are kept to allow
        // for the overriding of the direction of movement on spawn
        float m_startX;
        /// <summary>
        /// -1 in both start coordinates marks an enemy not yet spawned; UseSettings records the
        /// spawn position on its first call and uses it to make pacing bounds and the pivot
        /// absolute.
        /// </summary>
        float m_startY;
        /// <summary>
        /// Rotational velocity and acceleration in degrees per frame, integrated by RotateAround.
        /// </summary>
        float m_VR;
        float m_AR;

        /// <summary>
        /// Shoot sets it to 16 for reactions triggered by the player's fire button, and
        /// PlayerButtonChecks counts it down by one each frame.
        /// </summary>
        int m_shotCooldown; // Limits how fast bullets are shot in a row
        /// <summary>
        /// Total damage taken across AI changes. UseSettings subtracts it from the new state's
        /// health, so with 3 damage taken a state with health 5 starts at 2, while a state with
        /// health 3 or less dies at once.
        /// </summary>
        int m_DamageTaken;

        /// <summary>
        /// A pending AI change; while it is non-null ChangeAI ignores further requests, so the
        /// first change queued in a frame wins until TrueChangeAI applies it.
        /// </summary>
        NextAI m_ChangingAI;
        /// <summary>
        /// Index of the active slot in m_AIStates; 0 is the base state, PUSH raises it and POP
        /// lowers it.
        /// </summary>
        int m_currStateIndex;

        /// <summary>
        /// Kept outside the state stack so pushing or popping a state never detaches an enemy from
        /// its parent or children.
        /// </summary>
        ParentData m_Parent;
        ChildData m_Children;

        MainGame m_MainGame;
        AIState[] m_AIStates;

        // At the end, add the stuff we should include in a state that we will
        // only have 1 of (probably nothing)
        public bool m_LightRegistered;

        /// <summary>
        /// Stands for the player in the immunity, vulnerability and no-collide id lists.
        /// </summary>
        const int PLAYER_ID = -1;
        const int NOTHING = -1;
        // I didn't want to dig through the code to make it take both ids, so I took the brute
        // force approach:
        const int INPUT_OFFSET = 9000;
        const int INPUT1 = 9001;
        const int INPUT2 = 9002;
        /// <summary>
        /// Particle emitters processed and drawn with the enemy; both are returned to ObjectFactory
        /// in TrueDeath and ReleaseToPool.
        /// </summary>
        ParticleEmitter m_Sparkle;
        ParticleEmitter m_HitSparkle;
        /// <summary>
        /// Settings id used when the requested id has no settings entry.
        /// </summary>
        const int DEFAULT_ID = 100;

        /// <summary>
        /// Built once in the constructor; only the when fields change afterwards.
        /// </summary>
        List<Reaction> m_Reactions;
        PrevMovement m_PrevAdder;
        int m_DamageFlashTime;

        /// <summary>
        /// Marks this enemy and, recursively, every descendant active, so a whole group wakes up
        /// together.
        /// </summary>
        public void Activate()
        {
            this.m_Active = true; // Don't call SetActive() so that it doesn't loop through children twice
            for (int i = 0; i < m_Children.children.Count; i++)
            {
                m_Children.children[i].Activate(); // The children aren't necessarily going to trigger the level change
            }
        }
        public Enemy()
            : base()
        {
            // The state stack has StateStackSize (10) slots. Index 0 is the base state, each PUSH
            // moves m_currStateIndex up one slot and each POP moves it back down, so at most ten
            // states can be stacked.
            m_AIStates = new AIState[StateStackSize];
            // The list is created once per object and cleared by Init, so pooled enemies reuse it.
            m_Children.children = new List<Enemy>(DefaultChildrenCapacity);

            m_Reactions = new List<Reaction>();

            // Adds one Reaction per ReactionTypes value, in that enum's order, because the enum
            // values are used as indices into this list. Die, ChangeAI and ChangeAI2 have
            // restartTimer false, so an EVERY or RANDOM trigger on them fires only once; the rest
            // reload their countdown after firing.
            Reaction r = new Reaction();
            r.function = Die;
            r.restartTimer = false;
            r.anim = AnimTypes.DIE;
            this.m_Reactions.Add(r);

            r = new Reaction();
            r.function = Shoot;
            r.restartTimer = true;
            r.anim = AnimTypes.SHOOT;
            this.m_Reactions.Add(r);

            r = new Reaction();
            r.function = FlipGravity;
            r.restartTimer = true;
            r.anim = AnimTypes.GRAV;
            this.m_Reactions.Add(r);

            r = new Reaction();
            r.function = ChangeAI;
            r.restartTimer = false;
            r.anim = AnimTypes.NONE;
            this.m_Reactions.Add(r);

            r = new Reaction();
            r.function = ChangeAI2;
            r.restartTimer = false;
            r.anim = AnimTypes.NONE;
            this.m_Reactions.Add(r);

            r = new Reaction();
            r.function = Jump;
            r.restartTimer = true;
            r.anim = AnimTypes.JUMP;
            this.m_Reactions.Add(r);

            r = new Reaction();
            r.function = RanHTurn;
            r.restartTimer = true;
            r.anim = AnimTypes.HTURN;
            this.m_Reactions.Add(r);

            r = new Reaction();
            r.function = HTurn;
            r.restartTimer = true;
            r.anim = AnimTypes.HTURN;
            this.m_Reactions.Add(r);

            r = new Reaction();
            r.function = VTurn;
            r.restartTimer = true;
            r.anim = AnimTypes.VTURN;
            this.m_Reactions.Add(r);

            r = new Reaction();
            r.function = RTurn;
            r.restartTimer = true;
            r.anim = AnimTypes.RTURN;
            this.m_Reactions.Add(r);

            r = new Reaction();
            r.function = RotateDir;
            r.restartTimer = true;
            r.anim = AnimTypes.NONE;
            this.m_Reactions.Add(r);

            r = new Reaction();
            r.function = ActivateID;
            r.restartTimer = true;
            r.anim = AnimTypes.NONE;
            this.m_Reactions.Add(r);

            r = new Reaction();
            r.function = this.AlphaChange;
            r.restartTimer = true;
            r.anim = AnimTypes.NONE;
            this.m_Reactions.Add(r);

            r = new Reaction();
            r.function = Tattle;
            r.restartTimer = true;
            r.anim = AnimTypes.NONE;
            this.m_Reactions.Add(r);

            r = new Reaction();
            r.function = Command;
            r.restartTimer = true;
            r.anim = AnimTypes.NONE;
            this.m_Reactions.Add(r);

            r = new Reaction();
            r.function = Collide;
            r.restartTimer = true;
            r.anim = AnimTypes.NONE;
            this.m_Reactions.Add(r);

            r = new Reaction();
            r.function = PauseReaction;
            r.restartTimer = true;
            r.anim = AnimTypes.NONE;
            this.m_Reactions.Add(r);

            r = new Reaction();
            r.function = Tint;
            r.restartTimer = true;
            r.anim = AnimTypes.NONE;
            this.m_Reactions.Add(r);

            r = new Reaction();
            r.function = Report;
            r.restartTimer = true;
            r.anim = AnimTypes.NONE;
            this.m_Reactions.Add(r);

            r = new Reaction();
            r.function = Report2;
            r.restartTimer = true;
            r.anim = AnimTypes.NONE;
            this.m_Reactions.Add(r);

            r = new Reaction();
            r.function = Report3;
            r.restartTimer = true;
            r.anim = AnimTypes.NONE;
            this.m_Reactions.Add(r);

            r = new Reaction();
            r.function = Sound;
            r.restartTimer = true;
            r.anim = AnimTypes.NONE;
            this.m_Reactions.Add(r);

            r = new Reaction();
            r.function = Rumble;
            r.restartTimer = true;
            r.anim = AnimTypes.NONE;
            this.m_Reactions.Add(r);
        }

        /// <summary>
        /// Prepares a new or recycled enemy; must run before SetParent and UseSettings, since it
        /// clears the child list, the parent link and the spawn sentinel those rely on.
        /// </summary>
        public override void Init(Room room)
        {
            base.Init(room);
            // Don't take out these three variables. They need not be inside the state
            m_BoundingBox = new BoundingBox();

            // A recycled enemy may still hold pooled WhenData in any of its ten slots, so every
            // slot returns them before slot 0 is reset.
            for (int i = 0; i < m_AIStates.Length; i++)
            {
                m_AIStates[i].FreeWhenData();
            }

            m_currStateIndex = 0;
            // Assigning a fresh struct zeroes every field of slot 0, so the lines below set only
            // the values whose defaults are not zero or false.
            m_AIStates[m_currStateIndex] = new AIState();
            m_angleFromStart = 0.0f;
            m_AIStates[m_currStateIndex].JumpingData.jumpLeft = 0;

            m_AIStates[m_currStateIndex].Movement.rightward = m_AIStates[m_currStateIndex].Movement.downward = m_AIStates[m_currStateIndex].Movement.clockwise = true;
            m_AIStates[m_currStateIndex].Pause.Paused = false;
            m_AIStates[m_currStateIndex].Alpha.currAlpha = 1.0f;
            m_DamageTaken = 0;
            m_LightRegistered = false;
            m_currVFlipOffset = m_currHFlipOffset = 0.0f;
            m_Children.children.Clear();
            m_AIStates[m_currStateIndex].delayedMoves = null;
            m_Parent.exists = false;
            m_dead = false;
            m_dying = false;
            m_posthumous = false;
            // Marks the enemy as not yet spawned; the first UseSettings records the position and
            // picks initial directions from the spawn velocity.
            m_startX = m_startY = -1;
            m_MainGame = Game1.GetMainGame(); // Get the pointer now instead of later on to save CPU
            m_upGrav = false;
            m_angleRot = false;
            m_shotCooldown = 0;
            m_DamageFlashTime = 0;
        }
        /// <summary>
        /// Must be called before UseSettings, which checks m_Parent.exists to place the child
        /// relative to the parent and to copy the parent weights and AI lists.
        /// </summary>
        public void SetParent(Enemy parent)
        {
            m_Parent.parent = parent;
            m_Parent.exists = true;
        }

        /// <summary>
        /// The steps run in a fixed order and most can end the frame early when the enemy dies.
        /// Flips and acceleration are set before PhysicsHandling moves the enemy; vision and
        /// off-level checks follow the move; the queued AI change is applied last so every change
        /// requested during the frame lands at once.
        /// </summary>
        public override void Process()
        {
            // Runs first so that a death or AI change recorded on the previous frame completes
            // before any new behaviour.
            DeathCheck();

            m_Animation.SetDepth(m_AIStates[m_currStateIndex].depth);
            // Inactive or paused enemies do nothing else this frame.
            if (ActivityCheck())
            {
                return;
            }
            // While the death animation shows, only DyingProcess runs, which finishes the death
            // when the animation stops.
            if (m_Animation.GetAnimationName() == m_AIStates[m_currStateIndex].AnimHandler.anims[(int)AnimTypes.DIE])
            {
                DyingProcess();
                return;
            }
            // Queued animations and their reactions wait until the current animation has stopped.
            if (!m_Animation.IsAnimating())
            {
                if (AnimationCheck())
                {
                    return;
                }
            }
            if (m_FirstFrame)
            {
                if (FirstFrame())
                {
                    return;
                }
            }
            AlphaCheck();
            PlayerButtonChecks();

            SpriteFlipHandling();

            // A floating enemy with a max speed of 0 has its vertical velocity cleared every
            // frame.
            if (m_Floating && m_MaxVelocity == 0.0f)
            {
                m_VY = 0.0f;
            }

            AccelerationHandling();
            // For floating enemies the vertical acceleration is applied here and reset, and VY is
            // clamped to plus or minus m_MaxVelocity.
            if (m_Floating)
            {
                m_VY += m_AY;
                m_AY = 0.0f;
                m_VY = MathHelper.Clamp(m_VY, -m_MaxVelocity, m_MaxVelocity);
            }
            PacingZeroCheck();




            // A paused enemy skips movement, timers, wall events and pacing, but still seeks,
            // looks and can go off-level. PhysicsHandling returns true when the enemy died during
            // it.
            if (!m_AIStates[m_currStateIndex].Pause.Paused)
            {
                if (PhysicsHandling())
                {
                    return;
                }
            }
            if (m_AIStates[m_currStateIndex].Movement.seekPlayer)
            {
                SeekPlayer();
            }
            if (!m_AIStates[m_currStateIndex].Vision.blind)
            {
                LookAround();
            }
            // FALL fires on every frame spent falling, not only when the fall begins.
            if (m_Falling && (m_AIStates[m_currStateIndex].EventsToWatchFor & EventTime.FALL) != 0)
            {
                EventHappens(EventTime.FALL);
                if (m_dead)
                {
                    return;
                }
            }

            // Test to see if it left the bounds of the level - if so, then remove the enemy entirely after its settings have been
            // spent.
            // Regular enemies will be handled normally, while child enemies will instead be tested to see if the parent has left
            // the level. In the former case, there's no incentive to change the code, but in the latter case, it's easier to change
            // the placement of this code than to rewrite every single instance of it. So there will be some tests for whether the
            // object that moves off level is the parent or not.
            if ((!m_Parent.exists && (m_X < m_BoundingBox.x1 + -INACTIVITY_DIST ||
                m_X > m_Room.GetWidth() + (m_BoundingBox.x2 + INACTIVITY_DIST) ||
                m_Y < m_BoundingBox.y1 + -INACTIVITY_DIST ||
                m_Y > m_Room.GetHeight() + (m_BoundingBox.y2 + INACTIVITY_DIST))) ||
                (m_Parent.exists && !(m_Parent.parent.m_Active)))
            {
                // Reached when an unparented enemy is more than INACTIVITY_DIST pixels beyond its
                // bounding box off any room edge (with x1 of -7, when m_X drops below -27), or
                // when a child's parent is no longer active.
                OfflevelHandling();
                return;
            }
            // Ignore the first & set this at the end so all future code that may require a anim change works correctly

            if (m_AIStates[m_currStateIndex].AnimHandler.nextAnim == AnimTypes.NONE)
            {
                // Picks an idle, walk or fall animation only when no reaction animation is queued.
                DecideNextAnim();
            }

            if (m_Sparkle != null)
                m_Sparkle.Process();
            if (m_HitSparkle != null)
                m_HitSparkle.Process();
            if (m_ChangingAI != null)
            {
                // Applied at the end of the frame, after all events that could have queued a
                // change.
                this.TrueChangeAI();
            }

            // No one is using this at the moment. If they do, I want to right the code though
            if (m_AIStates[m_currStateIndex].Rotation.rotSprite != RotationType.NONE)
            {
                SpriteRotationHandling();
            }
            // Counts down the damage flash that Draw shows.
            if (m_DamageFlashTime > 0)
            {
                m_DamageFlashTime--;
            }

        }
        /// <summary>
        /// Finishes the death once the DIE animation stops, while still running the emitters and
        /// any queued AI change.
        /// </summary>
        private void DyingProcess()
        {
            if (!m_Animation.IsAnimating())
            {
                TrueDeath();
            }
            if (m_Sparkle != null)
                m_Sparkle.Process();
            if (m_HitSparkle != null)
                m_HitSparkle.Process();
            if (m_ChangingAI != null)
            {
                this.TrueChangeAI();
            }
        }
        /// <summary>
        /// Returns true when the enemy died. ANIM_END fires only after the first frame and only
        /// when no reaction animation is queued. A queued animation is cleared before its reaction
        /// runs, so the reaction can queue another; if it does, the animation here is not started.
        /// </summary>
        private bool AnimationCheck()
        {
            if ((m_AIStates[m_currStateIndex].EventsToWatchFor & EventTime.ANIM_END) != 0 &&
                (int)m_AIStates[m_currStateIndex].AnimHandler.nextAnim <= (int)AnimTypes.FALL && !m_FirstFrame)
            {
                EventHappens(EventTime.ANIM_END);
                if (m_dead)
                {
                    return true;
                }
            }
            if (m_AIStates[m_currStateIndex].AnimHandler.nextAnim != AnimTypes.NONE && m_ChangingAI == null)
            {
                m_ChangingAnim = true;
                AnimTypes anim = m_AIStates[m_currStateIndex].AnimHandler.nextAnim;
                m_AIStates[m_currStateIndex].AnimHandler.nextAnim = AnimTypes.NONE; // This is done to make sure the next animation is neither level based
                // nor is is an oscillation back to the main animation. It must be a new animation.
                StoredEventHappens(anim);
                if (m_dead)
                {
                    return true;
                }
                if (m_AIStates[m_currStateIndex].AnimHandler.nextAnim == AnimTypes.NONE)
                {
                    // A shot while walking switches to the alternative animation at the same frame.
                    if (anim == AnimTypes.SHOOT && m_AIStates[m_currStateIndex].AnimHandler.anims[(int)AnimTypes.ALT] != "" &&
                        (m_AIStates[m_currStateIndex].AnimHandler.anims[(int)AnimTypes.WALK] == m_Animation.GetAnimationName() ||
                            m_AIStates[m_currStateIndex].AnimHandler.anims[(int)AnimTypes.ALT] == m_Animation.GetAnimationName()))
                    {
                        // Swapping to the alternative animation keeps the frame number, so the
                        // walk cycle continues while shooting.
                        int frame = m_Animation.GetFrameNumber();
                        m_Animation.SetAnimation(m_AIStates[m_currStateIndex].AnimHandler.anims[(int)AnimTypes.ALT], true);
                        m_Animation.SetFrameNumber(frame);
                    }
                    else
                    {
                        m_Animation.SetAnimation(m_AIStates[m_currStateIndex].AnimHandler.anims[(int)anim], true);
                    }
                }
                m_ChangingAnim = false;
            }
            return false;
        }
        /// <summary>
        /// Advances a fade started by AlphaChange: each frame adds alphaPerFrame, and the last
        /// frame snaps to the end value.
        /// </summary>
        private void AlphaCheck()
        {
            if (m_AIStates[m_currStateIndex].Alpha.timeLeft > 0)
            {
                if (0 == --m_AIStates[m_currStateIndex].Alpha.timeLeft)
                {
                    m_AIStates[m_currStateIndex].Alpha.currAlpha = m_AIStates[m_currStateIndex].Alpha.end;
                }
                else
                {
                    m_AIStates[m_currStateIndex].Alpha.currAlpha += m_AIStates[m_currStateIndex].Alpha.alphaPerFrame;
                }
                m_Animation.SetAlpha(m_AIStates[m_currStateIndex].Alpha.currAlpha);
            }
        }
        /// <summary>
        /// Applies the flip offsets: flipping adds the state's offset to the position and records
        /// it, unflipping subtracts the recorded amount. With an HFlipOffset of 8, turning left
        /// moves x by +8 and turning back moves it by -8. Horizontal flip follows NoHFlip, then the
        /// parent, then the movement direction; vertical flip follows NoVFlip, the parent, gravity
        /// regions, then reversed gravity.
        /// </summary>
        private void SpriteFlipHandling()
        {
            // Figure out if the sprite needs to be flipped on a whim by pacing enemies or by respecting its parent
            if (m_AIStates[m_currStateIndex].NoHFlip)
            {
                if (m_HFlip) // Incase a child is chopped off from its parent, the states will change and the child must fix accordingly
                {
                    m_X -= m_currHFlipOffset;
                    m_currHFlipOffset = 0;
                    m_HFlip = false;
                }
            }
            else if (m_AIStates[m_currStateIndex].ParentHFlip)
            {
                if (m_Parent.parent.m_HFlip)
                {
                    if (!m_HFlip)
                    {
                        m_X += m_AIStates[m_currStateIndex].HFlipOffset;
                        m_currHFlipOffset = m_AIStates[m_currStateIndex].HFlipOffset;
                        m_HFlip = true;
                    }
                }
                else
                {
                    if (m_HFlip) // Incase a child is chopped off from its parent, the states will change and the child must fix accordingly
                    {
                        m_X -= m_currHFlipOffset;
                        m_currHFlipOffset = 0;
                        m_HFlip = false;
                    }
                }
            }
            else
            {
                if (!m_AIStates[m_currStateIndex].Movement.rightward)
                {
                    if (!m_HFlip)
                    {
                        m_X += m_AIStates[m_currStateIndex].HFlipOffset;
                        m_currHFlipOffset = m_AIStates[m_currStateIndex].HFlipOffset;
                        m_HFlip = true;
                    }
                }
                else
                {
                    if (m_HFlip) // Incase a child is chopped off from its parent, the states will change and the child must fix accordingly
                    {
                        m_X -= m_currHFlipOffset;
                        m_currHFlipOffset = 0;
                        m_HFlip = false;
                    }
                }
            }


            // Figure out if an enemy needs to be reversed by a leveltile
            if (m_Room.GetGravity(m_X, m_Y) < 0.0f)
            {
                // GRAV_FLIP fires only when the gravity sign under the enemy changes, never on the
                // first frame, because m_upGrav holds the previous sign.
                if ((m_AIStates[m_currStateIndex].EventsToWatchFor & EventTime.GRAV_FLIP) != 0 && !m_FirstFrame && !m_upGrav)
                {
                    EventHappens(EventTime.GRAV_FLIP);
                    if (m_dead)
                    {
                        return;
                    }
                }
                m_upGrav = true;
            }
            else
            {
                if ((m_AIStates[m_currStateIndex].EventsToWatchFor & EventTime.GRAV_FLIP) != 0 && !m_FirstFrame && m_upGrav)
                {
                    EventHappens(EventTime.GRAV_FLIP);
                    if (m_dead)
                    {
                        return;
                    }
                }
                m_upGrav = false;
            }

            // Same principle as above, except using VFlip
            if (m_AIStates[m_currStateIndex].NoVFlip)
            {
                if (m_VFlip) // Incase a child is chopped off from its parent, the states will change and the child must fix accordingly
                {
                    m_Y -= m_currVFlipOffset;
                    m_currVFlipOffset = 0;
                    m_VFlip = false;
                }
            }
            else if (m_AIStates[m_currStateIndex].ParentVFlip)
            {
                if (m_Parent.parent.m_VFlip)
                {
                    if (!m_VFlip)
                    {
                        m_Y += m_AIStates[m_currStateIndex].VFlipOffset;
                        m_currVFlipOffset = m_AIStates[m_currStateIndex].VFlipOffset;
                        m_VFlip = true;
                    }
                }
                else
                {
                    if (m_VFlip) // Incase a child is chopped off from its parent, the states will change and the child must fix accordingly
                    {
                        m_Y -= m_currVFlipOffset;
                        m_currVFlipOffset = 0;
                        m_VFlip = false;
                    }
                }
            }
            else if (m_GravEffectVFlip)
            {
                // If using a floating enemy, it can be set to use up grav to determine vertical flipping, or it can have the gravity attributes changed just by virtue of having floating be set to "true"
                if (m_upGrav ^ m_ReversedGravity)
                {
                    // XOR: a reversed-gravity enemy inside an upward region counts as unflipped,
                    // and a normal one inside it counts as flipped.
                    if (!m_VFlip)
                    {
                        m_Y += m_AIStates[m_currStateIndex].VFlipOffset;
                        m_currVFlipOffset = m_AIStates[m_currStateIndex].VFlipOffset;
                        m_VFlip = true;
                    }
                }
                else
                {
                    if (m_VFlip)
                    {
                        m_Y -= m_currVFlipOffset;
                        m_currVFlipOffset = 0;
                        m_VFlip = false;
                    }
                }
            }
            else
            {
                if (m_ReversedGravity)
                {
                    if (!m_VFlip)
                    {
                        m_Y += m_AIStates[m_currStateIndex].VFlipOffset;
                        m_currVFlipOffset = m_AIStates[m_currStateIndex].VFlipOffset;
                        m_VFlip = true;
                    }
                }
                else
                {
                    if (m_VFlip)
                    {
                        m_Y -= m_currVFlipOffset;
                        m_currVFlipOffset = 0;
                        m_VFlip = false;
                    }
                }
            }

            // Reposition the particle flow to match the direction the enemy is facing
            if (m_Sparkle != null)
            {
                // When flipped vertically, yOff is measured from the top of the box: with y1 of
                // -14 and yOff of 4, yoff becomes -(-14 - 4) = 18.
                int xoff = m_AIStates[m_currStateIndex].Sparkle.xOff, yoff = m_AIStates[m_currStateIndex].Sparkle.yOff;

                // Invert the flow if the sprite is flipped
                if (m_HFlip)
                {
                    xoff = (-1) * (xoff);
                }
                if (m_VFlip)
                {
                    yoff = (int)m_BoundingBox.y1 - yoff;
                    yoff = (-1) * (yoff);
                }
                m_Sparkle.SetEmitOffset(xoff, yoff);
            }
        }
        /// <summary>
        /// Queues one base animation in priority order: nothing while dying, fall while falling,
        /// idle when VX is 0, otherwise walk. Each is queued only if the enemy has it and it is not
        /// already playing, and AnimationCheck starts it once the current animation stops.
        /// </summary>
        private void DecideNextAnim()
        {
            // Since dying is the highest priority, it gets first dibs on the animation. If its not done yet and isn't done playing, don't bother changing it.
            if (m_AIStates[m_currStateIndex].AnimHandler.anims[(int)AnimTypes.DIE] != "" && (m_Animation.GetAnimationName() == m_AIStates[m_currStateIndex].AnimHandler.anims[(int)AnimTypes.DIE]))
            {
            }
            // Same thing as above - falling is the next highest priority, so if it's not time to fall yet, don't change the anim.
            else if (m_Falling && m_AIStates[m_currStateIndex].AnimHandler.anims[(int)AnimTypes.FALL] != "")
            {
                if (m_Animation.GetAnimationName() != m_AIStates[m_currStateIndex].AnimHandler.anims[(int)AnimTypes.FALL] || !m_Animation.IsAnimating())
                {
                    m_AIStates[m_currStateIndex].AnimHandler.nextAnim = AnimTypes.FALL;
                    m_Animation.DisableLooping(true);
                }
            }
            else if (m_VX == 0.0f && m_AIStates[m_currStateIndex].AnimHandler.anims[(int)AnimTypes.IDLE] != "")
            {
                if (m_Animation.GetAnimationName() != m_AIStates[m_currStateIndex].AnimHandler.anims[(int)AnimTypes.IDLE] || !m_Animation.IsAnimating())
                {
                    m_AIStates[m_currStateIndex].AnimHandler.nextAnim = AnimTypes.IDLE;
                    m_Animation.DisableLooping(true);
                }
            }
            else if (m_AIStates[m_currStateIndex].AnimHandler.anims[(int)AnimTypes.WALK] != "")
            {
                if (m_Animation.GetAnimationName() != m_AIStates[m_currStateIndex].AnimHandler.anims[(int)AnimTypes.WALK] || !m_Animation.IsAnimating())
                {
                    m_AIStates[m_currStateIndex].AnimHandler.nextAnim = AnimTypes.WALK;
                    m_Animation.DisableLooping(true);
                }
            }
        }
        /// <summary>
        /// Sums the configured components in degrees, normalises, and hands the sprite radians.
        /// </summary>
        private void SpriteRotationHandling()
        {
            float angle = 0;
            if ((m_AIStates[m_currStateIndex].Rotation.rotSprite & RotationType.ROTATION) != 0)
            {
                angle += m_angleOffset;
            }
            if ((m_AIStates[m_currStateIndex].Rotation.rotSprite & RotationType.DIRECTION) != 0)
            {
                angle += GetAngle(0, 0, m_VX, m_VY);
            }
            NormalizeAngle(ref angle);
            m_Animation.SetRotation(MathHelper.ToRadians(angle));
        }
        /// <summary>
        /// Draws nothing while inactive. The damage flash tints only sprites whose tint is white,
        /// so a tinted enemy keeps its tint, and the original tint is restored straight after
        /// drawing.
        /// </summary>
        public override void Draw(SpriteBatch spriteBatch)
        {
            if (m_Active == false)
            {
                return;
            }
            // We don't want to use states for the alpha because it's not related to a particular sprite - it's just one alpha to represent the entire AI
            m_Animation.SetAlpha(m_AIStates[m_currStateIndex].Alpha.currAlpha);
            if (m_DamageFlashTime > 0)
            {
                // Flash if damaged
                Color origTint = m_Animation.GetTint();
                if ((origTint.R != Microsoft.Xna.Framework.Color.White.R) ||
                    (origTint.G != Microsoft.Xna.Framework.Color.White.G) ||
                    (origTint.B != Microsoft.Xna.Framework.Color.White.B))
                {
                    base.Draw(spriteBatch);
                }
                else
                {
                    m_Animation.SetTint(DamageFlashColor);
                    base.Draw(spriteBatch);
                    m_Animation.SetTint(origTint);
                }
            }
            else
            {
                base.Draw(spriteBatch);
            }
            if (m_Sparkle != null)
                m_Sparkle.Draw(spriteBatch);
            if (m_HitSparkle != null)
                m_HitSparkle.Draw(spriteBatch);
        }
        /// <summary>
        /// Returns true when the START event killed the enemy. A negative configured acceleration
        /// becomes a reversed direction flag with a positive magnitude: SettingsAX of -0.2 with
        /// rightward true gives rightward false, SettingsAX 0.2 and m_AX negated. The start
        /// animation is set before START fires so that reactions can replace it.
        /// </summary>
        private bool FirstFrame()
        {
            if (m_AIStates[m_currStateIndex].SettingsAX < 0)
            {
                m_AIStates[m_currStateIndex].Movement.rightward = !m_AIStates[m_currStateIndex].Movement.rightward;
                m_AIStates[m_currStateIndex].SettingsAX *= -1;
                m_AX *= -1;
            }
            if (m_AIStates[m_currStateIndex].SettingsAY < 0)
            {
                m_AIStates[m_currStateIndex].Movement.downward = !m_AIStates[m_currStateIndex].Movement.downward;
                m_AIStates[m_currStateIndex].SettingsAY *= -1;
                m_AY *= -1;
            }
            if (m_AIStates[m_currStateIndex].SettingsAR < 0)
            {
                m_AIStates[m_currStateIndex].Movement.clockwise = !m_AIStates[m_currStateIndex].Movement.clockwise;
                m_AIStates[m_currStateIndex].SettingsAR *= -1;
                m_AR *= -1;
            }
            if (m_AIStates[m_currStateIndex].AnimHandler.anims[(int)AnimTypes.START] != "")
            {
                m_Animation.SetAnimation(m_AIStates[m_currStateIndex].AnimHandler.anims[(int)AnimTypes.START], true);
            }
            // If you have an event to happen on the first frame, we want this to be the last thing you do so that it doesn't screw
            // up the animations.
            if ((m_AIStates[m_currStateIndex].EventsToWatchFor & EventTime.START) != 0)
            {
                EventHappens(EventTime.START);
                if (m_dead)
                {
                    return true;
                }
            }


            m_FirstFrame = false; // Either way, you should switch off the first frame mode

            // Aligns the velocity signs with the direction flags: VX of 2 with rightward false
            // becomes -2.
            if (m_AIStates[m_currStateIndex].Movement.rightward == (m_VX < 0))
            {
                m_VX *= -1;
            }
            if (m_AIStates[m_currStateIndex].Movement.downward == (m_VY < 0))
            {
                m_VY *= -1;
            }
            if (m_AIStates[m_currStateIndex].Movement.clockwise == (m_VR < 0))
            {
                m_VR *= -1;
            }



            // Get these values for the first time. They will be updated every frame thereafter.
            if (m_AIStates[m_currStateIndex].PlayerMovement.xWeight != 0)
            {
                m_AIStates[m_currStateIndex].PlayerMovement.lastX = Game1.GetMainGame().GetPlayer().GetX();
            }
            if (m_AIStates[m_currStateIndex].PlayerMovement.yWeight != 0)
            {
                m_AIStates[m_currStateIndex].PlayerMovement.lastY = Game1.GetMainGame().GetPlayer().GetY();
            }

            // Check if the enemy is "canceled out" by its gravity. If so, it re-records its last known position.
            if (m_AIStates[m_currStateIndex].VFlipOffset != 0)
            {
                // On the first frame the vertical flip offset is applied at once if the enemy is
                // flipped by its parent, by a gravity region or by reversed gravity.
                if ((m_AIStates[m_currStateIndex].ParentVFlip && m_Parent.parent.m_VFlip) || (m_GravEffectVFlip && (m_upGrav ^ m_ReversedGravity)) || (m_ReversedGravity))
                {
                    m_Y += m_AIStates[m_currStateIndex].VFlipOffset;
                    m_currVFlipOffset = m_AIStates[m_currStateIndex].VFlipOffset;
                    m_VFlip = true;
                }
            }
            return false;
        }
        /// <summary>
        /// Adds the configured acceleration in the direction of travel and records that direction:
        /// with VX of -1 and SettingsAX of 0.1, rightward becomes false and m_AX drops by 0.1. At
        /// zero speed the stored flag decides, and vertically only floating enemies may keep an
        /// upward flag while at rest.
        /// </summary>
        private void AccelerationHandling()
        {
            // This section figures out if the enemy is going the same way as it's acceleration. If it is not, it will just cancel out its current acceleration
            if (m_VX < 0 || (m_VX == 0 && !m_AIStates[m_currStateIndex].Movement.rightward))
            {
                m_AIStates[m_currStateIndex].Movement.rightward = false;
                m_AX -= m_AIStates[m_currStateIndex].SettingsAX;
            }
            else
            {
                m_AIStates[m_currStateIndex].Movement.rightward = true;
                m_AX += m_AIStates[m_currStateIndex].SettingsAX;
            }
            if (m_VY < 0 || (m_Floating && m_VY == 0 && !m_AIStates[m_currStateIndex].Movement.downward))
            {
                m_AIStates[m_currStateIndex].Movement.downward = false;
                m_AY -= m_AIStates[m_currStateIndex].SettingsAY;
            }
            else
            {
                m_AIStates[m_currStateIndex].Movement.downward = true;
                m_AY += m_AIStates[m_currStateIndex].SettingsAY;
            }
            if (m_VR < 0 || (m_VR == 0 && !m_AIStates[m_currStateIndex].Movement.clockwise))
            {
                m_AIStates[m_currStateIndex].Movement.clockwise = false;
                m_AR -= m_AIStates[m_currStateIndex].SettingsAR;
            }
            else
            {
                m_AIStates[m_currStateIndex].Movement.clockwise = true;
                m_AR += m_AIStates[m_currStateIndex].SettingsAR;
            }
        }
        /// <summary>
        /// Bounds that are equal on a pacing axis pin the enemy on that axis by zeroing its
        /// velocity and acceleration, for example both offsets set to 0.
        /// </summary>
        private void PacingZeroCheck()
        {
            if (m_AIStates[m_currStateIndex].Movement.pacing && m_AIStates[m_currStateIndex].Movement.leftBounds == m_AIStates[m_currStateIndex].Movement.rightBounds)
            {
                m_VX = m_AX = 0;
            }
            if (m_AIStates[m_currStateIndex].Movement.vPacing && m_AIStates[m_currStateIndex].Movement.upBounds == m_AIStates[m_currStateIndex].Movement.downBounds)
            {
                m_VY = m_AY = 0;
            }
            if (m_AIStates[m_currStateIndex].Movement.rPacing && m_AIStates[m_currStateIndex].Movement.counterBounds == m_AIStates[m_currStateIndex].Movement.clockBounds)
            {
                m_VR = m_AR = 0;
            }
        }
        /// <summary>
        /// Returns true when the enemy died. Builds input and camera adders, rotates, runs
        /// UpdatePhysics, pushes the displacement into each child and backs off by what any child
        /// missed, then fires timer, ID, wall, see-wall and cliff events before pacing turns and
        /// queued flips change the pending state. SetState commits it, after which queued rotation
        /// and landing are handled.
        /// </summary>
        private bool PhysicsHandling()
        {
            // Set up stuff that moves the enemy based on other nearby entities
            float finalX = 0, finalY = 0, finalR = 0;
            float weight = 0;

            // Figure out how to move the enemy based on the adders
            if (m_AIStates[m_currStateIndex].PlayerMovement.xWeight != 0)
            {
                // Only the size of the weight scales the input response; its sign picks whether
                // the enemy follows the player's left and right buttons or mirrors them.
                weight = m_AIStates[m_currStateIndex].PlayerMovement.xWeight;
                if (weight < 0)
                {
                    weight *= -1;
                }
                if ((GameInput.TestButtons(GameInput.GameButtons.Right) && m_AIStates[m_currStateIndex].PlayerMovement.xWeight > 0) || (GameInput.TestButtons(GameInput.GameButtons.Left) && m_AIStates[m_currStateIndex].PlayerMovement.xWeight < 0))
                {
                    if (m_VX >= 0)
                    {
                        m_AX += Config.PlayerAccel * weight;
                    }
                    else if (m_VX <= 1.5f * Config.PlayerDecel * weight)
                    {
                        m_AX -= 1.5f * Config.PlayerDecel * weight;
                        if (m_AIStates[m_currStateIndex].AnimHandler.anims[(int)AnimTypes.HTURN] != "" && (m_Animation.GetAnimationName() == m_AIStates[m_currStateIndex].AnimHandler.anims[(int)AnimTypes.WALK]))
                        {
                            m_Animation.SetAnimation(m_AIStates[m_currStateIndex].AnimHandler.anims[(int)AnimTypes.HTURN], true);
                        }
                    }
                    else if (m_VX <= Config.PlayerDecel * weight)
                    {
                        m_AX -= Config.PlayerDecel * weight;
                        if (m_AIStates[m_currStateIndex].AnimHandler.anims[(int)AnimTypes.HTURN] != "" && (m_Animation.GetAnimationName() == m_AIStates[m_currStateIndex].AnimHandler.anims[(int)AnimTypes.WALK]))
                        {
                            m_Animation.SetAnimation(m_AIStates[m_currStateIndex].AnimHandler.anims[(int)AnimTypes.HTURN], true);
                        }
                    }
                    else
                    {
                        m_AX -= 2 * m_VX * weight;
                    }
                }
                else if ((GameInput.TestButtons(GameInput.GameButtons.Right) && m_AIStates[m_currStateIndex].PlayerMovement.xWeight < 0) || (GameInput.TestButtons(GameInput.GameButtons.Left) && m_AIStates[m_currStateIndex].PlayerMovement.xWeight > 0))
                {
                    if (m_VX <= 0)
                    {
                        m_AX -= Config.PlayerAccel * weight;
                    }
                    else if (m_VX >= -1.5f * Config.PlayerDecel * weight)
                    {
                        m_AX += 1.5f * Config.PlayerDecel * weight;
                        if (m_AIStates[m_currStateIndex].AnimHandler.anims[(int)AnimTypes.HTURN] != "" && (m_Animation.GetAnimationName() == m_AIStates[m_currStateIndex].AnimHandler.anims[(int)AnimTypes.WALK]))
                        {
                            m_Animation.SetAnimation(m_AIStates[m_currStateIndex].AnimHandler.anims[(int)AnimTypes.HTURN], true);
                        }
                    }
                    else if (m_VX >= -Config.PlayerDecel * weight)
                    {
                        m_AX += Config.PlayerDecel * weight;
                        if (m_AIStates[m_currStateIndex].AnimHandler.anims[(int)AnimTypes.HTURN] != "" && (m_Animation.GetAnimationName() == m_AIStates[m_currStateIndex].AnimHandler.anims[(int)AnimTypes.WALK]))
                        {
                            m_Animation.SetAnimation(m_AIStates[m_currStateIndex].AnimHandler.anims[(int)AnimTypes.HTURN], true);
                        }
                    }
                    else
                    {
                        m_AX -= 2 * m_VX * weight;
                    }
                }
                else
                {
                    // With neither button held, the enemy slows; if the braking would overshoot,
                    // AX is set to -VX so the velocity lands exactly on zero.
                    if (m_VX > 0)
                    {
                        m_AX += Config.PlayerDecel * weight;
                    }
                    else if (m_VX < 0)
                    {
                        m_AX -= Config.PlayerDecel * weight;
                    }
                    if (Math.Abs(m_AX) > Math.Abs(m_VX))
                    {
                        m_AX = -m_VX;
                        if (m_AIStates[m_currStateIndex].AnimHandler.anims[(int)AnimTypes.IDLE] != "" && (m_Animation.GetAnimationName() == m_AIStates[m_currStateIndex].AnimHandler.anims[(int)AnimTypes.WALK]))
                        {
                            m_Animation.SetAnimation(m_AIStates[m_currStateIndex].AnimHandler.anims[(int)AnimTypes.IDLE], true);
                            m_AIStates[m_currStateIndex].AnimHandler.nextAnim = AnimTypes.NONE;
                        }
                        // Don't change the animation to the idle animation - that will cause
                        // a problem when the enemy likes to stop every once in a while
                        m_AIStates[m_currStateIndex].AnimHandler.nextAnim = AnimTypes.NONE;
                    }
                }
            }
            // Moves with the camera: with a weight of 0.5 and the camera moved 10 pixels since
            // last frame, finalX gains 5.
            if (m_AIStates[m_currStateIndex].CameraMovement.xWeight != 0)
            {
                float cameraX = m_Room.GetCameraX();
                finalX += (cameraX - m_AIStates[m_currStateIndex].CameraMovement.lastX) * m_AIStates[m_currStateIndex].CameraMovement.xWeight;
                m_AIStates[m_currStateIndex].CameraMovement.lastX = cameraX;
            }
            if (m_AIStates[m_currStateIndex].CameraMovement.yWeight != 0)
            {
                float cameraY = m_Room.GetCameraY();
                finalY += (cameraY - m_AIStates[m_currStateIndex].CameraMovement.lastY) * m_AIStates[m_currStateIndex].CameraMovement.yWeight;
                m_AIStates[m_currStateIndex].CameraMovement.lastY = cameraY;
            }
            // This allows the velocity an enemy obtains to be limited by the velocity of the player, another level object - whatever. It changes the
            // velocity gradually so that there is no jerkiness.
            if (finalX != 0 || m_PrevAdder.x != 0)
            {
                // Only the change from last frame's adder is added, so a camera adder of 5
                // followed by 3 reduces VX by 2, leaving the adder's share of VX at 3.
                m_VX += (finalX - m_PrevAdder.x);
                m_PrevAdder.x = finalX;
            }
            if (finalY != 0 || m_PrevAdder.y != 0)
            {
                m_VY += (finalY - m_PrevAdder.y);
                m_PrevAdder.y = finalY;
            }

            // The rotation happens before GetState, so prevState already includes it and the child
            // moves below carry only the linear displacement plus totalRotated.
            RotateStateChange rotChange = RotateAround(); // Thus far, the enemy can only
            // rotate around its own midpoint. However, a point around which to "rotate" may be handy in the future.
            ObjectState prevState = GetState();
            ObjectState updateState = UpdatePhysics();

            ChildCollision collide;
            bool xCollide = false;
            bool yCollide = false;
            bool rCollide = false;
            int i;
            float xUnmoved, yUnmoved, rUnmoved;
            int k;
            // Try to move the child to the new coordinates
            for (i = 0; i < m_Children.children.Count; i++)
            {
                // If a child is blocked, the parent gives back the same share: moving 10 pixels
                // right with a child missing 0.4 leaves the parent 6 pixels further, and children
                // already moved this frame are shifted back 4 pixels.
                collide = m_Children.children[i].ChildMove(updateState.m_X - prevState.m_X, updateState.m_Y - prevState.m_Y, rotChange.totalRotated, m_AIStates[m_currStateIndex].rotOff.x, m_AIStates[m_currStateIndex].rotOff.y, this);
                if (collide.collided)
                {
                    // First fix the current physics state. This assumes that all objects can only move orthogonally
                    xUnmoved = (updateState.m_X - prevState.m_X) * collide.xPercentMissed;
                    updateState.m_X -= xUnmoved;
                    yUnmoved = (updateState.m_Y - prevState.m_Y) * collide.yPercentMissed;
                    updateState.m_Y -= yUnmoved;
                    rUnmoved = (m_VR - rotChange.oldVR) * collide.rPercentMissed;
                    RotateAround(m_AIStates[m_currStateIndex].rotOff.x, m_AIStates[m_currStateIndex].rotOff.y, -rUnmoved);

                    // Record which collisions happened
                    if (xUnmoved != 0)
                    {
                        xCollide = true;
                    }
                    if (yUnmoved != 0)
                    {
                        yCollide = true;
                    }
                    if (rUnmoved != 0)
                    {
                        rCollide = true;
                    }

                    // Then fix the preexisting children
                    for (k = 0; k < i; k++)
                    {
                        m_Children.children[k].ChildMove(-xUnmoved, -yUnmoved, -rUnmoved, m_AIStates[m_currStateIndex].rotOff.x, m_AIStates[m_currStateIndex].rotOff.y, this); // They can only rotate around the parent so if we're sure the child has
                        // succeeded in figuring out a good movement, the amount it missed should be applied to only the parent
                    }
                }
            }

            // The pivot moves with the enemy so rotation stays about the same point of the group.
            m_AIStates[m_currStateIndex].rotOff.x += updateState.m_X - prevState.m_X; // The centroid of the parent and the parent's children
            m_AIStates[m_currStateIndex].rotOff.y += updateState.m_Y - prevState.m_Y; // is maintained. Updated here at zero

            if (updateState.m_Falling && updateState.m_Floating)
            {
                updateState.m_Falling = false;
            }
            // This handles jumping
            bool force;
            // Jumping lasts jumpLeft frames, during which the enemy is kept from falling. A jump
            // triggered by the player's jump button also ends as soon as that button is released.
            if (m_Jumping)
            {
                force = false;
                if (m_AIStates[m_currStateIndex].JumpingData.jumpLeft <= 0)
                {
                    force = true;
                }
                if ((m_AIStates[m_currStateIndex].JumpingData.when.trigger & EventTime.PLAYER_JUMP) != 0 && !GameInput.TestButtons(GameInput.GameButtons.Jump))
                {
                    force = true;
                }
                if (!force)
                {
                    updateState.m_Falling = false;
                    m_AIStates[m_currStateIndex].JumpingData.jumpLeft--;
                }
                else
                {
                    updateState.m_Falling = m_Falling = true;
                    updateState.m_Jumping = false;
                }
            }
            int index;

            // Handles Reactions
            if ((m_AIStates[m_currStateIndex].EventsToWatchFor & (EventTime.EVERY | EventTime.RANDOM)) != 0)
            {
                // Counts down the EVERY and RANDOM timers of all 23 reactions once per frame.
                for (index = 0; index < (int)ReactionTypes.NUM_REACTION_TYPES; index++)
                {
                    CheckWhenTimer(index);
                }
            }
            if ((m_AIStates[m_currStateIndex].EventsToWatchFor & EventTime.ID_ACTIVATED) != 0)
            {
                for (index = 0; index < (int)ReactionTypes.NUM_REACTION_TYPES; index++)
                {
                    // ID-triggered reactions fire on every frame the ID stays active, not only
                    // when it becomes active.
                    CheckForIDActivation(index);
                }
            }

            // Apparently hitting a wall doesn't prevent a child from triggering certain events
            if (updateState.m_RejectedXMovement || xCollide)
            {
                if ((m_AIStates[m_currStateIndex].EventsToWatchFor & EventTime.HIT_WALL) != 0)
                {
                    EventHappens(EventTime.HIT_WALL);
                    if (m_dead)
                    {
                        return true;
                    }
                }
            }

            // Vertical walls can have anim toggles as well. Possibly should eventually be combined
            // with the wall test though
            if (updateState.m_RejectedYMovement || yCollide)
            {
                // A vertical block while moving toward the floor side (down when unflipped, up
                // when flipped) ends a fall or jump.
                if (((prevState.m_VY < 0) == m_VFlip))
                {
                    if (prevState.m_Falling || prevState.m_Jumping)
                    {
                        m_Falling = false;
                        m_Jumping = false;
                        m_JumpTimer = 0;
                    }
                }
                updateState.m_Falling = false; // In the case of floating enemies and walls, sometimes their vertical position is put "off-limits" by their gravity. Thus we should see them as ground for better emulation.
                if ((m_AIStates[m_currStateIndex].EventsToWatchFor & EventTime.HIT_V_WALL) != 0)
                {
                    EventHappens(EventTime.HIT_V_WALL);
                    if (m_dead)
                    {
                        return true;
                    }
                }
            }

            if (rotChange.RejectedRMovement || rCollide)
            {
                if ((m_AIStates[m_currStateIndex].EventsToWatchFor & EventTime.HIT_R_WALL) != 0)
                {
                    EventHappens(EventTime.HIT_R_WALL);
                    if (m_dead)
                    {
                        return true;
                    }
                }
            }


            // Handles pacing
            if (m_AIStates[m_currStateIndex].Movement.pacing)
            {
                // Turns once the enemy passes the bound on the side it is heading toward; the turn
                // itself is applied further down.
                if ((!m_AIStates[m_currStateIndex].Movement.rightward && m_AIStates[m_currStateIndex].Movement.leftBounds > updateState.m_X) || (m_AIStates[m_currStateIndex].Movement.rightward && m_AIStates[m_currStateIndex].Movement.rightBounds < updateState.m_X))
                {
                    this.HTurn();
                }
            }
            if (m_AIStates[m_currStateIndex].Movement.vPacing)
            {
                if ((!m_AIStates[m_currStateIndex].Movement.downward && m_AIStates[m_currStateIndex].Movement.upBounds > updateState.m_Y) || (m_AIStates[m_currStateIndex].Movement.downward && m_AIStates[m_currStateIndex].Movement.downBounds < updateState.m_Y))
                {
                    this.VTurn();
                }
            }

            int wxPixels, wyPixels;
            // Probes one point at mid-height, WallTestDist tiles (times Room.TILE_SIZE) beyond the
            // leading edge of the bounding box, and fires SEE_WALL if it collides.
            if (m_AIStates[m_currStateIndex].WallTestDist > 0 && ((m_AIStates[m_currStateIndex].EventsToWatchFor & EventTime.SEE_WALL) != 0))
            {
                wyPixels = (int)(m_Y + (m_BoundingBox.y1 + m_BoundingBox.y2) / 2);
                if (m_AIStates[m_currStateIndex].Movement.rightward)
                {
                    wxPixels = (int)(m_X + (m_BoundingBox.x2) + (m_AIStates[m_currStateIndex].WallTestDist * Room.TILE_SIZE));
                }
                else
                {
                    wxPixels = (int)(m_X + (m_BoundingBox.x1) - (m_AIStates[m_currStateIndex].WallTestDist * Room.TILE_SIZE));
                }
                if (m_Room.TestPointCollision(wxPixels, wyPixels))
                {
                    EventHappens(EventTime.SEE_WALL);
                    if (m_dead)
                    {
                        return true;
                    }
                }
            }
            // update after that in { } which is all the stuff to do with walking (platformed) enemies.
            bool cliff;
            int ytest, xtest1, xtest2;
            // A cliff needs ground one pixel below the centre, ground under the trailing edge and
            // none under the leading edge: moving right, the left corner must be over ground and
            // the right corner not.
            if ((m_AIStates[m_currStateIndex].EventsToWatchFor & EventTime.CLIFF) != 0)
            {
                cliff = false;
                // The "cliff" check is made to be helpful for platformed enemies, since they can't fall off their platform
                if (m_VFlip) // Won't have to worry about direction of gravity, just the flipping
                {
                    ytest = (int)(m_Y + m_BoundingBox.y1 - 1);
                }
                else
                {
                    ytest = (int)(m_Y + m_BoundingBox.y2 + 1);
                }
                if (m_Room.TestPointIsWall((int)((m_X + m_BoundingBox.x1 + m_X + m_BoundingBox.x2) / 2), ytest))
                {
                    xtest1 = (int)(m_X + m_BoundingBox.x1);
                    xtest2 = (int)(m_X + m_BoundingBox.x2);
                    if (m_VX > 0 && m_Room.TestPointIsWall(xtest1, ytest) && !m_Room.TestPointIsWall(xtest2, ytest))
                    {
                        cliff = true;
                    }
                    else if (m_VX < 0 && !m_Room.TestPointIsWall(xtest1, ytest) && m_Room.TestPointIsWall(xtest2, ytest))
                    {
                        cliff = true;
                    }
                    if (cliff)
                    {
                        EventHappens(EventTime.CLIFF);
                        if (m_dead)
                        {
                            return true;
                        }
                    }
                }
            }
            // Certain things are supposed to be changed after the other physics to hopefully come up with a valid solution
            if (m_AIStates[m_currStateIndex].HTurn.flip)
            {
                // Turns are applied to the pending state here, after the events: VX reverses, and
                // the heading is mirrored horizontally, so 30 degrees becomes 150.
                updateState.m_VX = -prevState.m_VX;
                m_AIStates[m_currStateIndex].HTurn.flip = false;
                m_AIStates[m_currStateIndex].Movement.rightward = !m_AIStates[m_currStateIndex].Movement.rightward;
                m_AIStates[m_currStateIndex].Rotation.rotateClock = !m_AIStates[m_currStateIndex].Rotation.rotateClock;
                m_AIStates[m_currStateIndex].Rotation.prevAngle = 180 - m_AIStates[m_currStateIndex].Rotation.prevAngle;
                NormalizeAngle(ref m_AIStates[m_currStateIndex].Rotation.prevAngle);
            }
            if (m_AIStates[m_currStateIndex].VTurn.flip)
            {
                // A vertical turn mirrors the heading about the horizontal axis: 30 degrees
                // becomes 330.
                updateState.m_VY = -prevState.m_VY;
                m_AIStates[m_currStateIndex].VTurn.flip = false;
                m_AIStates[m_currStateIndex].Movement.downward = !m_AIStates[m_currStateIndex].Movement.downward;
                m_AIStates[m_currStateIndex].Rotation.rotateClock = !m_AIStates[m_currStateIndex].Rotation.rotateClock;
                m_AIStates[m_currStateIndex].Rotation.prevAngle = 360 - m_AIStates[m_currStateIndex].Rotation.prevAngle;
                NormalizeAngle(ref m_AIStates[m_currStateIndex].Rotation.prevAngle);
            }
            if (m_AIStates[m_currStateIndex].RTurn.flip)
            {
                m_VR = -rotChange.oldVR;
                m_AIStates[m_currStateIndex].RTurn.flip = false;
                m_AIStates[m_currStateIndex].Movement.clockwise = !m_AIStates[m_currStateIndex].Movement.clockwise;
                m_AIStates[m_currStateIndex].Rotation.rotateClock = !m_AIStates[m_currStateIndex].Rotation.rotateClock;
            }
            // Fix the jumping state
            if (m_Jumping && !m_Falling)
            {
                // Carries into the pending state any change to m_VY made after UpdatePhysics, for
                // example by a Jump reaction, so the jump impulse survives SetState.
                updateState.m_VY += (m_VY - prevState.m_VY);
                updateState.m_Jumping = m_Jumping;
            }



            // Upon all the smoke clearing, it's time to change the state
            SetState(updateState);
            // A rotation requested during this frame's events is applied now, using the velocity
            // just committed.
            if (m_angleRot)
            {
                m_angleRot = false;
                TrueRotateDir();
            }
            // Handling falling other things
            if (prevState.m_Falling && !updateState.m_Falling && (prevState.m_VY < 0) == m_upGrav)
            {
                // LAND fires when a fall ends against a surface while moving in the gravity
                // direction.
                if (updateState.m_RejectedYMovement || yCollide)
                {
                    if ((m_AIStates[m_currStateIndex].EventsToWatchFor & EventTime.LAND) != 0)
                    {
                        EventHappens(EventTime.LAND);
                        if (m_dead)
                        {
                            return true;
                        }
                    }
                }
            }
            return false; // False for death check in collision, true is return from process()
        }
        /// <summary>
        /// Pushing a child pushes its whole group through the parent. An unparented enemy moves by
        /// the push through ChildMove and returns true only if nothing blocked it.
        /// </summary>
        public override bool Push(float x, float y, GameObject pusher)
        {
            if (m_Parent.exists)
            {
                // If you try to push a child around, the parent will be the one to "technically" go. In
                // the event other children try to push this child around also, the parent subroutine will
                // take care of that in the same manner as the other movements
                return m_Parent.parent.Push(x, y, pusher); // This will adjust this childs offset also, and use the weight factor
                // to determine the newly desired adder.
            }
            return !ChildMove(x, y, 0, 0, 0, pusher).collided;
        }
        /// <summary>
        /// Moves the enemy by an exact displacement: velocities become the displacement,
        /// accelerations zero, UpdatePhysics runs, and the saved values are restored afterwards.
        /// Children are moved in turn and the parent backs off by whatever they miss. When obj is
        /// the parent, the parent weights scale the move.
        /// </summary>
        private ChildCollision ChildMove(float x, float y, float r, float rX, float rY, GameObject obj)
        {
            if (m_Parent.exists && obj == m_Parent.parent)
            {
                x *= m_Parent.xMoveWeight;
                y *= m_Parent.yMoveWeight;
                r *= m_Parent.rMoveWeight;
            }
            ChildCollision result;
            result.collided = false;
            result.xPercentMissed = 0;
            result.yPercentMissed = 0;
            result.rPercentMissed = 0;
            ChildCollision childCollision;
            // A delayed child replays the parent's moves moveDelay calls late. With a delay of 3,
            // the first three calls move nothing and only record; the fourth applies the first
            // recorded move, and so on.
            if (m_AIStates[m_currStateIndex].moveDelay > 0)
            {
                ParentMove parentMove = new ParentMove();
                parentMove.xDist = x;
                parentMove.yDist = y;
                parentMove.rDist = r;
                parentMove.rX = rX;
                parentMove.rY = rY;
                if (m_AIStates[m_currStateIndex].delayedMoves == null)
                {
                    m_AIStates[m_currStateIndex].delayedMoves = new List<ParentMove>();
                }
                if (m_AIStates[m_currStateIndex].delayedMoves.Count == m_AIStates[m_currStateIndex].moveDelay)
                {
                    // Pull out the oldest recorded move note
                    x = m_AIStates[m_currStateIndex].delayedMoves[0].xDist;
                    y = m_AIStates[m_currStateIndex].delayedMoves[0].yDist;
                    r = m_AIStates[m_currStateIndex].delayedMoves[0].rDist;
                    rX = m_AIStates[m_currStateIndex].delayedMoves[0].rX;
                    rY = m_AIStates[m_currStateIndex].delayedMoves[0].rY;
                    m_AIStates[m_currStateIndex].delayedMoves.RemoveAt(0);
                }
                else
                {
                    r = y = x = 0;
                }
                // Record the latest note
                m_AIStates[m_currStateIndex].delayedMoves.Add(parentMove);
            }
            // Nothing to do for a zero move, which also covers the first calls of a delayed child.
            if (x == 0 && y == 0 && r == 0)
            {
                return result;
            }
            // Solid and floating are saved too, since UpdatePhysics and the collision code it
            // triggers may change them.
            float savedVX = m_VX, savedVY = m_VY, savedVR = m_VR, savedAX = m_AX, savedAY = m_AY, savedAR = m_AR;
            bool savedSolid = m_Solid;
            bool savedFloating = m_Floating;
            m_VX = x;
            m_VY = y;
            m_VR = r;
            m_AX = m_AY = m_AR = 0;
            RotateStateChange rotChange;
            if (r != 0)
            {
                rotChange = RotateAround(rX, rY, r);
            }
            else
            {
                rotChange.oldVR = m_VR;
                rotChange.oldAR = m_AR;
                rotChange.RejectedRMovement = false;
                rotChange.totalRotated = r;
            }
            ObjectState oState = GetState(), uState = UpdatePhysics();
            // Direction flags follow the push only when the enemy had no velocity of its own on
            // that axis.
            if (savedVX == 0 && x != 0) //No need to switch the direction if there was an x velocity
            {
                m_AIStates[m_currStateIndex].Movement.rightward = x > 0;
            }
            if (savedVY == 0 && y != 0) //No need to switch the direction if there was a y velocity
            {
                m_AIStates[m_currStateIndex].Movement.downward = y >= 0; // Normally it would be > 0, but if
                // the level is designed badly, this makes the enemy do the right thing
            }
            if (savedVR == 0 && r != 0) //No need to switch the direction if there was a rotational velocity
            {
                m_AIStates[m_currStateIndex].Movement.clockwise = r >= 0;
            }
            for (int i = 0; i < m_Children.children.Count; i++)
            {
                childCollision = m_Children.children[i].ChildMove(uState.m_X - oState.m_X, uState.m_Y - oState.m_Y, m_VR - rotChange.oldVR, rX, rY, this);
                if (childCollision.collided)
                {
                    result.collided = true;
                    // First fix the current physics state. This assumes that all objects can only move orthogonally
                    float xUnmoved = (uState.m_X - oState.m_X) * childCollision.xPercentMissed;
                    uState.m_X -= xUnmoved;
                    float yUnmoved = (uState.m_Y - oState.m_Y) * childCollision.yPercentMissed;
                    uState.m_Y -= yUnmoved;
                    float rUnmoved = (m_VR - rotChange.oldVR) * childCollision.rPercentMissed;
                    RotateAround(rX, rY, -rUnmoved);

                    // Then fix the preexisting children
                    for (int k = 0; k < i; k++)
                    {
                        m_Children.children[k].ChildMove(-xUnmoved, -yUnmoved, -rUnmoved, rX, rY, this); // They can only rotate around the parent so if we're sure the child has
                        // succeeded in figuring out a good movement, the amount it missed should be applied to only the parent
                    }
                }
            }
            // A child's pacing bounds travel with the parent, so it keeps pacing relative to the
            // parent.
            if (m_Parent.exists && obj == m_Parent.parent)
            {
                m_AIStates[m_currStateIndex].Movement.leftBounds += uState.m_X - oState.m_X;
                m_AIStates[m_currStateIndex].Movement.rightBounds += uState.m_X - oState.m_X;
                m_AIStates[m_currStateIndex].Movement.upBounds += uState.m_Y - oState.m_Y;
                m_AIStates[m_currStateIndex].Movement.downBounds += uState.m_Y - oState.m_Y;
            }
            // Moves made by this enemy's own rotation steps leave the pivot where it is.
            if (obj != this)
            {
                m_AIStates[m_currStateIndex].rotOff.x += uState.m_X - oState.m_X; // The centroid of the parent and the parent's children
                m_AIStates[m_currStateIndex].rotOff.y += uState.m_Y - oState.m_Y; // is maintained
            }
            // Handling falling other things
            if (!result.collided)
            {
                // Wall events fire only when this enemy itself was blocked, not when a child's
                // collision already set the result.
                if (uState.m_RejectedXMovement && x != 0)
                {
                    if ((m_AIStates[m_currStateIndex].EventsToWatchFor & EventTime.HIT_WALL) != 0)
                    {
                        EventHappens(EventTime.HIT_WALL);
                    }
                    result.collided = true;
                }
                if (uState.m_RejectedYMovement && y != 0)
                {
                    if ((m_AIStates[m_currStateIndex].EventsToWatchFor & EventTime.HIT_V_WALL) != 0)
                    {
                        EventHappens(EventTime.HIT_V_WALL);
                    }
                    result.collided = true;
                }
                if (rotChange.RejectedRMovement && r != 0)
                {
                    if ((m_AIStates[m_currStateIndex].EventsToWatchFor & EventTime.HIT_R_WALL) != 0)
                    {
                        EventHappens(EventTime.HIT_R_WALL);
                    }
                    result.collided = true;
                }
            }
            // Else we won't send any events, because they don't really apply to the situation.

            // Figure out what percent of an actual collision this new thing is - useful for moving child enemies at the next level down but
            // can't apply to the root enemy
            if (result.collided)
            {
                // The missed share on each blocked axis: asked to move 10 and moved 6 gives 0.4.
                if (x != 0 && uState.m_RejectedXMovement)
                {
                    result.xPercentMissed = 1 - ((uState.m_X - oState.m_X) / x);
                }
                if (y != 0 && uState.m_RejectedYMovement)
                {
                    result.yPercentMissed = 1 - (uState.m_Y - oState.m_Y) / y;
                    uState.m_Falling = false; // Occasionally, a moving platforms also pushes the enemy, in which case the enemy shall
                    // be the one dislodged, and not the platform (the result is still the same as the platform stuck a child).
                }
                if (r != 0 && rotChange.RejectedRMovement)
                {
                    result.rPercentMissed = 1 - (rotChange.totalRotated)/r;
                }
            }


            // Commits the new position and restores the enemy's own motion, so being carried never
            // changes its velocity or acceleration.
            SetState(uState);
            m_VX = savedVX;
            m_VY = savedVY;
            m_VR = savedVR;
            m_AX = savedAX;
            m_AY = savedAY;
            m_AR = savedAR;
            m_Solid = savedSolid;
            m_Floating = savedFloating;
            return result; // May have been changed in physics handling, doesn't matter
        }

       
        /// <summary>
        /// True means the rest of Process is skipped; a paused game also pauses the animation, and
        /// it resumes on the next unpaused frame.
        /// </summary>
        private bool ActivityCheck()
        {
            if (!m_Active)
            {
                return true;
            }

            if (IsPaused())
            {
                this.m_Animation.SetPaused(true);
                return true;
            }

            m_Animation.SetPaused(false);
            return false;
        }

        /// <summary>
        /// A walker reverses VX whenever it moves away from the player. A flyer turns its heading
        /// toward the player by at most maxFlyingTurn degrees per frame, taking the shorter way
        /// round and keeping its speed: heading 350, target 10 and a limit of 5 give 355.
        /// </summary>
        private void SeekPlayer()
        {
            if (!m_Floating)
            {
                if ((Game1.GetMainGame().GetPlayer().GetX() < m_X) != (m_VX < 0))
                {
                    m_VX = -m_VX;
                }
            }
            else
            {
                float currAngle = GetAngle(0, 0, m_VX, m_VY);
                float desiredAngle = GetAngle(
                    m_X,
                    m_Y,
                    Game1.GetMainGame().GetPlayer().GetX(),
                    Game1.GetMainGame().GetPlayer().GetY()
                    );
                if (currAngle != desiredAngle)
                {
                    float currSpeed = (float)Math.Sqrt(m_VX * m_VX + m_VY * m_VY);
                    float diff = currAngle - desiredAngle;
                    bool posAngle = false;
                    if (diff < 0)
                    {
                        diff *= -1;
                        posAngle = !posAngle;
                    }
                    if (diff > 180)
                    {
                        diff = 360 - diff;
                        posAngle = !posAngle;
                    }
                    if (diff > m_AIStates[m_currStateIndex].Movement.maxFlyingTurn)
                    {
                        if (posAngle)
                        {
                            desiredAngle = currAngle + m_AIStates[m_currStateIndex].Movement.maxFlyingTurn;
                        }
                        else
                        {
                            desiredAngle = currAngle - m_AIStates[m_currStateIndex].Movement.maxFlyingTurn;
                        }
                        NormalizeAngle(ref desiredAngle);
                    }
                    SetAngleAndSpeed(this, desiredAngle, currSpeed);
                }
            }
            // The following little check is to make the enemy face the player no matter what its velocity happens to be.
            if (m_VX == 0)
            {
                // With no horizontal speed, the enemy still faces the player.
                if (Game1.GetMainGame().GetPlayer().GetX() > m_X)
                {
                    m_AIStates[m_currStateIndex].Movement.rightward = true;
                }
                else
                {
                    m_AIStates[m_currStateIndex].Movement.rightward = false;
                }
            }
        }
        /// <summary>
        /// Fires OFFLEVEL, then finishes a death already under way and applies any queued AI
        /// change.
        /// </summary>
        private void OfflevelHandling()
        {
            if (((int)m_AIStates[m_currStateIndex].EventsToWatchFor & (int)EventTime.OFFLEVEL) > 0)
            {
                EventHappens(EventTime.OFFLEVEL);
                if (m_dead)
                {
                    return;
                }
            }
            if (m_AIStates[m_currStateIndex].AnimHandler.nextAnim == AnimTypes.DIE || m_Animation.GetAnimationName() == m_AIStates[m_currStateIndex].AnimHandler.anims[(int)AnimTypes.DIE])
            {
                TrueDeath(); // Ignore the event timings because we're making it a special
                // case
            }
            if (m_ChangingAI != null)
            {
                TrueChangeAI();
            }
        }

        /// <summary>
        /// Returns the emitters, the animation and all WhenData of the ten slots to their pools
        /// before the enemy is reused.
        /// </summary>
        public override void ReleaseToPool()
        {
            base.ReleaseToPool();
            if (m_Sparkle != null)
            {
                ObjectFactory.FreeObject(m_Sparkle);
                m_Sparkle = null;
            }
            if (m_HitSparkle != null)
            {
                ObjectFactory.FreeObject(m_HitSparkle);
                m_HitSparkle = null;
            }
            if (m_Animation != null)
            {
                ObjectFactory.FreeObject(m_Animation);
                m_Animation = null;
            }
            for (int i = 0; i < m_AIStates.Length; i++)
            {
                m_AIStates[i].FreeWhenData();
            }
        }
        /// <summary>
        /// Integrates AR into VR, clamps VR to plus or minus m_MaxVelocity, rotates about the pivot
        /// and adds the angle turned to m_angleFromStart. AR is reset each call, and VR drops to
        /// zero when the rotation is blocked. Rotation pacing then requests a turn when the total
        /// passes the bound on the side it is turning toward.
        /// </summary>
        private RotateStateChange RotateAround()
        {
            float oldVR = this.m_VR;
            this.m_VR += this.m_AR;
            if (this.m_VR > this.m_MaxVelocity)
            {
                this.m_VR = this.m_MaxVelocity;
            }
            if (this.m_VR < -this.m_MaxVelocity)
            {
                this.m_VR = -this.m_MaxVelocity;
            }
            RotateStateChange change = new RotateStateChange();
            if (m_VR != 0)
            {
                change = RotateAround(this.m_AIStates[m_currStateIndex].rotOff.x, this.m_AIStates[m_currStateIndex].rotOff.y, this.m_VR);
            }
            else
            {
                change.RejectedRMovement = false;
                change.totalRotated = this.m_VR;
            }
            m_angleFromStart += change.totalRotated; // Not an angle to SPIN. Just total amount rotated.
            change.oldVR = oldVR;
            change.oldAR = this.m_AR;
            this.m_AR = 0.0f;
            if (change.RejectedRMovement)
            {
                this.m_VR = 0.0f;
            }

            // Handling pacing
            if (m_AIStates[m_currStateIndex].Movement.rPacing)
            {
                if ((!m_AIStates[m_currStateIndex].Movement.clockwise && m_AIStates[m_currStateIndex].Movement.counterBounds > m_angleFromStart) || (m_AIStates[m_currStateIndex].Movement.clockwise && m_AIStates[m_currStateIndex].Movement.clockBounds < m_angleFromStart))
                {
                    this.RTurn();
                }
            }

            return change;
        }
        /// <summary>
        /// Turns the enemy's centre about a pivot in steps of less than 15 degrees: 40 degrees
        /// gives 3 steps of about 13.3. Each step moves the body through ChildMove with the
        /// children detached and the speed limit lifted. The first blocked step ends the turn,
        /// counting only part of that step. The heading advances by the angle turned and the
        /// velocity is rebuilt from it.
        /// </summary>
        private RotateStateChange RotateAround(float xPoint, float yPoint, float angle)
        {
            float oldMaxVelocity = this.m_MaxVelocity;
            this.m_MaxVelocity = float.MaxValue;
            float xCenter = this.m_X + (m_BoundingBox.x1 + m_BoundingBox.x2) / 2, yCenter = this.m_Y + (m_BoundingBox.y1 + m_BoundingBox.y2) / 2;
            RotateStateChange change;
            change.oldAR = 0;
            change.oldVR = angle;
            change.RejectedRMovement = false;
            change.totalRotated = 0;
            int iters = Math.Abs((int)(angle / 15)) + 1; // Does it matter if iterations is a float?
            // People keep complaining about the physics
            float stepAngle = angle / iters;

            Matrix rotateMatrix = Matrix.CreateRotationZ(MathHelper.ToRadians(stepAngle));
            Vector2 initVector, relativeVector;
            initVector = new Vector2();
            relativeVector = new Vector2();
            initVector.X = xCenter;
            initVector.Y = yCenter;
            relativeVector.X = xPoint;
            relativeVector.Y = yPoint;

            List<Enemy> savedChildren = this.m_Children.children; // Calling ChildMove() will move the children as well, and I don't
            // want to trigger that code yet
            this.m_Children.children = null;

            // Set up a temporary list in the event a child collides

            int i;
            Vector2 result;
            ChildCollision collision;
            float percentMissed;
            int j, k;
            for (i = 0; i < iters; i++)
            {
                // Rotates the centre's offset from the pivot, then subtracts the old offset,
                // giving the displacement for this step.
                result = Vector2.Transform(initVector - relativeVector, rotateMatrix);
                result += relativeVector - initVector; // The parent was already moved by the rotation, drat. This moves it back
                collision = ChildMove(result.X, result.Y, 0, 0, 0, this); // It won't have any traction with the parent like this

                if (collision.collided)
                {
                    // If this is after the first collision, grab the lower percentage - that way there is no false admittance of movement success
                    percentMissed = 0;
                    if (result.X != 0)
                    {
                        percentMissed = 1 - collision.xPercentMissed;
                    }
                    if (result.Y != 0) // Intentionally not an else as the average is desired
                    {
                        if (result.X != 0) // If there weren't any X results, this should be meaningless
                        {
                            percentMissed += 1 - collision.yPercentMissed;
                            percentMissed /= 2;
                        }
                        else
                        {
                            percentMissed = 1 - collision.yPercentMissed;
                        }
                    }
                    // The value named percentMissed holds the achieved share of the step, averaged
                    // over both axes when both moved: missing 0.25 on x and 0.75 on y counts half
                    // the step.
                    change.totalRotated += stepAngle * percentMissed;
                    change.RejectedRMovement = true;
                    // Most important: fix the goddamn offset
                    if (savedChildren == null)
                    {
                        break;
                    }
                    // Children keep following the pivot by the part of the step that was made.
                    for (j = 0; j < savedChildren.Count; j++)
                    {
                        savedChildren[j].m_AIStates[m_currStateIndex].rotOff.x += result.X * (1 - collision.xPercentMissed);
                        savedChildren[j].m_AIStates[m_currStateIndex].rotOff.y += result.Y * (1 - collision.yPercentMissed);
                    }
                    break;
                }
                else
                {
                    change.totalRotated += stepAngle;
                    initVector.X += result.X;
                    initVector.Y += result.Y;


                    if (savedChildren != null)
                    {
                        for (k = 0; k < savedChildren.Count; k++)
                        {
                            savedChildren[k].m_AIStates[m_currStateIndex].rotOff.x += result.X;
                            savedChildren[k].m_AIStates[m_currStateIndex].rotOff.y += result.Y;
                        }
                    }
                }
            }
            // Update the info
            m_angleOffset += change.totalRotated;
            NormalizeAngle(ref m_angleOffset);

            this.m_Children.children = savedChildren;

            // Update the default max velocity
            this.m_MaxVelocity = oldMaxVelocity;

            // Adjust speed & angle
            float strength;
            if (this.m_AIStates[m_currStateIndex].Rotation.strength > 0)
            {
                strength = this.m_AIStates[m_currStateIndex].Rotation.strength;
            }
            else // or not
            {
                strength = (float)Math.Sqrt(m_VX * m_VX + m_VY * m_VY);
            }
            m_AIStates[m_currStateIndex].Rotation.prevAngle += change.totalRotated;
            NormalizeAngle(ref m_AIStates[m_currStateIndex].Rotation.prevAngle);
            SetAngleAndSpeed(this, m_AIStates[m_currStateIndex].Rotation.prevAngle, strength);
            m_VY *= m_AIStates[m_currStateIndex].Rotation.amplitude;

            return change;
        }
        /// <summary>
        /// Picks a new heading for the RotateDir reaction. It first undoes the amplitude scaling of
        /// VY, and turns wrapped ranges into negative starts: a window of 300 to 60 becomes -60 to
        /// 60, and a heading of 330 is read as -30. Leftward movement shifts the window by 180
        /// degrees. A random change is applied, then the result is clamped to the window, or
        /// reflected for CYCLE.
        /// </summary>
        private void TrueRotateDir()
        {
            m_VY /= m_AIStates[m_currStateIndex].Rotation.amplitude;
            float newAngle = m_AIStates[m_currStateIndex].Rotation.prevAngle;
            float angleChangeMin = m_AIStates[m_currStateIndex].Rotation.minAngleChange;
            if (angleChangeMin > m_AIStates[m_currStateIndex].Rotation.maxAngleChange)
            {
                angleChangeMin -= 360;
            }
            float minAngle = m_AIStates[m_currStateIndex].Rotation.minAngle;
            if (minAngle > m_AIStates[m_currStateIndex].Rotation.maxAngle)
            {
                minAngle -= 360;
            }
            float maxAngle = m_AIStates[m_currStateIndex].Rotation.maxAngle;
            if (m_VX < 0)
            {
                minAngle += 180;
                maxAngle += 180;
            }
            if (minAngle < 0)
            {
                if (newAngle - 360 >= minAngle)
                {
                    newAngle -= 360;
                }
            }
            Direction dir = m_AIStates[m_currStateIndex].Rotation.dir;
            if (dir == Direction.RANDOM)
            {
                if (Utility.RandomNumber(0, 2) == 1)
                {
                    dir = Direction.CLOCKWISE;
                }
                else
                {
                    dir = Direction.COUNTERCLOCKWISE;
                }
            }
            else if (dir == Direction.CYCLE)
            {
                if (m_AIStates[m_currStateIndex].Rotation.rotateClock)
                {
                    dir = Direction.CLOCKWISE;
                }
                else
                {
                    dir = Direction.COUNTERCLOCKWISE;
                }
            }
            switch (dir)
            {
                case Direction.CLOCKWISE:
                    {
                        // The change is drawn between the two configured change amounts, truncated
                        // to whole degrees; a wrapped change range such as 350 to 10 becomes -10
                        // to 10.
                        newAngle += Utility.RandomNumber((int)angleChangeMin, (int)m_AIStates[m_currStateIndex].Rotation.maxAngleChange);
                        break;
                    }
                case Direction.COUNTERCLOCKWISE:
                    {
                        newAngle -= Utility.RandomNumber((int)angleChangeMin, (int)m_AIStates[m_currStateIndex].Rotation.maxAngleChange);
                        break;
                    }
            }
            m_AIStates[m_currStateIndex].Rotation.rotateClock = (dir == Direction.CLOCKWISE);
            // CYCLE bounces back inside the window and reverses: window 0 to 90 and a result of
            // 100 gives 80, with the next turn going the other way.
            if (newAngle < minAngle)
            {
                if (m_AIStates[m_currStateIndex].Rotation.dir == Direction.CYCLE)
                {
                    newAngle = minAngle - newAngle + minAngle;
                    m_AIStates[m_currStateIndex].Rotation.rotateClock = !m_AIStates[m_currStateIndex].Rotation.rotateClock;
                }
                else
                {
                    newAngle = minAngle;
                }
            }
            else if (newAngle > maxAngle)
            {
                if (m_AIStates[m_currStateIndex].Rotation.dir == Direction.CYCLE)
                {
                    newAngle = maxAngle - (newAngle - maxAngle);
                    m_AIStates[m_currStateIndex].Rotation.rotateClock = !m_AIStates[m_currStateIndex].Rotation.rotateClock;
                }
                else
                {
                    newAngle = maxAngle;
                }
            }
            float strength;
            if (m_AIStates[m_currStateIndex].Rotation.strength > 0)
            {
                strength = m_AIStates[m_currStateIndex].Rotation.strength;
            }
            else // or not
            {
                strength = (float)Math.Sqrt(m_VX * m_VX + m_VY * m_VY);
            }
            NormalizeAngle(ref newAngle);
            SetAngleAndSpeed(this, newAngle, strength);
            m_VY *= m_AIStates[m_currStateIndex].Rotation.amplitude;
            m_AIStates[m_currStateIndex].Rotation.prevAngle = newAngle;
        }
        /// <summary>
        /// Fires the player-input events on a new button press, or on the first frame if the button
        /// is already held, so an enemy spawned mid-press still reacts.
        /// </summary>
        private void PlayerButtonChecks()
        {
            if ((m_AIStates[m_currStateIndex].EventsToWatchFor & EventTime.PLAYER_JUMP) != 0)
            {
                if (GameInput.TestNewButtons(GameInput.GameButtons.Jump) || (m_FirstFrame && GameInput.TestButtons(GameInput.GameButtons.Jump)))
                {
                    EventHappens(EventTime.PLAYER_JUMP);
                }
            }
            if ((m_AIStates[m_currStateIndex].EventsToWatchFor & EventTime.PLAYER_GRAV) != 0)
            {
                if (GameInput.TestNewButtons(GameInput.GameButtons.Gravity) || (m_FirstFrame && GameInput.TestButtons(GameInput.GameButtons.Gravity)))
                {
                    EventHappens(EventTime.PLAYER_GRAV);
                }
            }
            // Flipped gravity tied to the gravity button lasts only while the button is held and
            // the player's gravity meter is above zero.
            if (m_AIStates[m_currStateIndex].FlippedGravity && (m_AIStates[m_currStateIndex].FlipGrav.when.trigger & EventTime.PLAYER_GRAV) != 0)
            {
                // If you're holding said gravity button, and you have juice in the tank, then the enemy should gravity flip
                if (!(GameInput.TestButtons(GameInput.GameButtons.Gravity) && Game1.GetMainGame().GetPlayer().GetGravityMeter() > 0))
                {
                    this.FlipGravity();
                }
            }
            if ((m_AIStates[m_currStateIndex].EventsToWatchFor & EventTime.PLAYER_SHOOT) != 0)
            {
                if (GameInput.TestNewButtons(GameInput.GameButtons.Fire) || (m_FirstFrame && GameInput.TestButtons(GameInput.GameButtons.Fire)))
                {
                    EventHappens(EventTime.PLAYER_SHOOT);
                }
            }
            if (m_shotCooldown > 0)
            {
                m_shotCooldown--;
            }
        }
        /// <summary>
        /// Fires the reaction whenever the game reports its ID active.
        /// </summary>
        private void CheckForIDActivation(int index)
        {
            if ((m_Reactions[index].when.trigger & EventTime.ID_ACTIVATED) != 0)
            {
                if (m_MainGame.IsIDActive(m_Reactions[index].when.id))
                {
                    m_Reactions[index].function();
                }
            }
        }
        /// <summary>
        /// Sweeps the vision cone, mirrors it for the sprite flips, and checks whether the player
        /// is in it at the configured distance. The reaction is queued only when the condition has
        /// also held on the previous frame; held continuously, it fires every second frame.
        /// </summary>
        private void LookAround()
        {
            Player player = Game1.GetMainGame().GetPlayer();
            float startAngle = 0, endAngle = 0, midX = 0, midY = 0;
            if (!m_AIStates[m_currStateIndex].Vision.omni)
            {
                if (m_AIStates[m_currStateIndex].Vision.rotatePerFrame != 0)
                {
                    if (m_AIStates[m_currStateIndex].Vision.rotateClock)
                    {
                        // On reaching a limit the cone stops exactly on it and reverses: at 28
                        // with a limit of 30 and a step of 4, it moves by 2.
                        if ((m_AIStates[m_currStateIndex].Vision.startAngle + m_AIStates[m_currStateIndex].Vision.rotatePerFrame) >= m_AIStates[m_currStateIndex].Vision.maxStartAngle)
                        {
                            m_AIStates[m_currStateIndex].Vision.rotateClock = false;
                            float rotatedTooFar = m_AIStates[m_currStateIndex].Vision.maxStartAngle - m_AIStates[m_currStateIndex].Vision.startAngle;
                            m_AIStates[m_currStateIndex].Vision.startAngle += rotatedTooFar;
                            m_AIStates[m_currStateIndex].Vision.endAngle += rotatedTooFar;
                        }
                        else
                        {
                            m_AIStates[m_currStateIndex].Vision.startAngle += m_AIStates[m_currStateIndex].Vision.rotatePerFrame;
                            m_AIStates[m_currStateIndex].Vision.endAngle += m_AIStates[m_currStateIndex].Vision.rotatePerFrame;
                        }
                    }
                    else
                    {
                        if ((m_AIStates[m_currStateIndex].Vision.startAngle - m_AIStates[m_currStateIndex].Vision.rotatePerFrame) <= m_AIStates[m_currStateIndex].Vision.minStartAngle)
                        {
                            m_AIStates[m_currStateIndex].Vision.rotateClock = true;
                            float rotatedTooFar = m_AIStates[m_currStateIndex].Vision.startAngle - m_AIStates[m_currStateIndex].Vision.minStartAngle;
                            m_AIStates[m_currStateIndex].Vision.startAngle -= rotatedTooFar;
                            m_AIStates[m_currStateIndex].Vision.endAngle -= rotatedTooFar;
                        }
                        else
                        {
                            m_AIStates[m_currStateIndex].Vision.startAngle -= m_AIStates[m_currStateIndex].Vision.rotatePerFrame;
                            m_AIStates[m_currStateIndex].Vision.endAngle -= m_AIStates[m_currStateIndex].Vision.rotatePerFrame;
                        }
                    }

                }
                startAngle = m_AIStates[m_currStateIndex].Vision.startAngle;
                endAngle = m_AIStates[m_currStateIndex].Vision.endAngle;

                NormalizeAngle(ref startAngle);
                NormalizeAngle(ref endAngle);
                // Mirrors the cone about the horizontal axis and swaps its ends: 30 to 60 becomes
                // 300 to 330. 0 stays 0 rather than becoming 360.
                if (m_VFlip)
                {
                    if (startAngle != 0)
                    {
                        startAngle = 360 - startAngle;
                    }
                    if (endAngle != 0)
                    {
                        endAngle = 360 - endAngle;
                    }

                    float temp = startAngle;
                    startAngle = endAngle;
                    endAngle = temp;
                }
                // Mirrors the cone about the vertical axis and swaps its ends: 30 to 60 becomes
                // 120 to 150.
                if (m_HFlip)
                {
                    if (startAngle < 180)
                    {
                        startAngle = 180 - startAngle;
                    }
                    else if (startAngle > 180)
                    {
                        startAngle = 180 - startAngle + 360;
                    }
                    if (endAngle < 180)
                    {
                        endAngle = 180 - endAngle;
                    }
                    else if (endAngle > 180)
                    {
                        endAngle = 180 - endAngle + 360;
                    }

                    float temp = startAngle;
                    startAngle = endAngle;
                    endAngle = temp;
                }

                midX = m_X + (m_BoundingBox.x1 + m_BoundingBox.x2) / 2;
                midY = m_Y + (m_BoundingBox.y1 + m_BoundingBox.y2) / 2;
            }

            bool withinReactionArea = false;
            // This little tidbit of code figures out if the player is close enough to cause a reaction
            // from the enemy
            if (m_AIStates[m_currStateIndex].Vision.omni || IsWithinAngles(midX, midY, player, startAngle, endAngle))
            {
                double distance = this.Distance(this, player);
                // Each distMod bit admits its own comparison, so "<=" reacts when the distance is
                // below or equal to reactAt.
                if ((distance < m_AIStates[m_currStateIndex].Reaction.reactAt && (m_AIStates[m_currStateIndex].Reaction.distMod & ComparisonType.LESS) != 0) ||
                    (distance > m_AIStates[m_currStateIndex].Reaction.reactAt && (m_AIStates[m_currStateIndex].Reaction.distMod & ComparisonType.GREATER) != 0) ||
                    ((distance == m_AIStates[m_currStateIndex].Reaction.reactAt && (m_AIStates[m_currStateIndex].Reaction.distMod & ComparisonType.EQUAL) != 0)))
                {
                    withinReactionArea = true;
                }
            }
            // Owell, this little line of code is how the XOR operator apparently works. The
            // ".NOT" is accessible at all times in AIState, and hence any reaction we can have
            // can be reversed by this party.
            if (((m_AIStates[m_currStateIndex].Reaction.distMod & ComparisonType.NOT) != 0) ^ withinReactionArea)
            {
                if (m_AIStates[m_currStateIndex].Vision.sawYou)
                {
                    float tempVX = m_VX;
                    float tempVY = m_VY;

                    this.ChangeAI(m_AIStates[m_currStateIndex].Reaction.reactAI);

                    if (tempVX != 0)
                    {
                        m_VX = tempVX;
                    }
                    if (tempVY != 0)
                    {
                        m_VY = tempVY;
                    }
                    m_AIStates[m_currStateIndex].Vision.sawYou = false;
                }
                else
                {
                    m_AIStates[m_currStateIndex].Vision.sawYou = true;
                }
            }
            else
            {
                m_AIStates[m_currStateIndex].Vision.sawYou = false;
            }
        }
        /// <summary>
        /// An EVERY reaction fires when its timer reaches 0: with an interval of 60 it fires on
        /// frames 60, 120 and so on. Reactions without restartTimer fire once, after which the
        /// timer runs negative. RANDOM works the same way with a countdown redrawn between minRan
        /// and maxRan.
        /// </summary>
        private void CheckWhenTimer(int index)
        {
            if ((m_Reactions[index].when.trigger & EventTime.EVERY) != 0)
            {
                m_Reactions[index].when.timer--;
                // Delete your timer to get a reaction - so that only one happens
                if (m_Reactions[index].when.timer == 0)
                {
                    m_Reactions[index].function();
                    if (m_Reactions[index].restartTimer)
                        m_Reactions[index].when.timer = m_Reactions[index].when.interval;
                }
            }
            if ((m_Reactions[index].when.trigger & EventTime.RANDOM) != 0)
            {
                m_Reactions[index].when.ranTimer--;
                if (m_Reactions[index].when.ranTimer == 0)
                {
                    m_Reactions[index].function();
                    if (m_Reactions[index].restartTimer)
                        m_Reactions[index].when.ranTimer = Utility.RandomNumber(
                            m_Reactions[index].when.minRan, m_Reactions[index].when.maxRan);
                }
            }
        }

        /// <summary>
        /// Returns true when any reaction matched or the event is COMMANDED; a dying enemy ignores
        /// all events. If the reaction has an animation and the state waits for animations, the
        /// animation is queued and AnimationCheck runs the reaction later. If that animation is
        /// already playing, the reaction neither queues nor runs. Otherwise the animation starts
        /// and the reaction runs now, with shooting held back during its cooldown.
        /// </summary>
        public bool EventHappens(EventTime when)
        {
            bool did_nothing = true;
            if (m_dying) // Some events are meaningless now
            {
                return false;
            }
            for (int i = 0; i < (int)ReactionTypes.NUM_REACTION_TYPES; i++)
            {
                if ((m_Reactions[i].when.trigger & when) != 0)
                {
                    if (!m_AIStates[m_currStateIndex].AnimHandler.dontWait && m_Reactions[i].anim != AnimTypes.NONE && m_AIStates[m_currStateIndex].AnimHandler.anims[(int)m_Reactions[i].anim] != "")
                    {
                        if (m_Animation.GetAnimationName() != m_AIStates[m_currStateIndex].AnimHandler.anims[(int)m_Reactions[i].anim])
                        {
                            m_AIStates[m_currStateIndex].AnimHandler.nextAnim = m_Reactions[i].anim;
                            m_Animation.DisableLooping(true);
                        }
                    }
                    else if (m_AIStates[m_currStateIndex].Shooting.when != m_Reactions[i].when || m_shotCooldown == 0)
                    {
                        if (m_Reactions[i].anim != AnimTypes.NONE && m_AIStates[m_currStateIndex].AnimHandler.anims[(int)m_Reactions[i].anim] != "")
                        {
                            m_Animation.DisableLooping(true);

                            /** This section has to do with the potential existence of an alternative shoot animation. Check to
                                * see if we're in an idle or walk animation, and should thereby switch over to an alternative *
                                * shooting animation. Don't do this if the alternative anim already exists because it will cause *
                                * it to pause.
                                **/

                            bool usedAltAnim = false;
                            // The shooting reaction is recognised by its WhenData reference, since
                            // each reaction's when is a distinct object.
                            if (m_Reactions[i].when == m_AIStates[m_currStateIndex].Shooting.when)
                            {
                                if (m_AIStates[m_currStateIndex].AnimHandler.anims[(int)AnimTypes.WALK] == m_Animation.GetAnimationName() || m_AIStates[m_currStateIndex].AnimHandler.anims[(int)AnimTypes.ALT] == m_Animation.GetAnimationName())
                                {
                                    if (m_AIStates[m_currStateIndex].AnimHandler.anims[(int)AnimTypes.ALT] != "")
                                    {
                                        int frame = m_Animation.GetFrameNumber();
                                        m_Animation.SetAnimation(m_AIStates[m_currStateIndex].AnimHandler.anims[(int)AnimTypes.ALT], true);
                                        m_Animation.SetFrameNumber(frame);
                                        usedAltAnim = true;
                                    }
                                }
                            }
                            if (!usedAltAnim)
                            {
                                m_Animation.SetAnimation(m_AIStates[m_currStateIndex].AnimHandler.anims[(int)m_Reactions[i].anim], true);
                            }
                        }
                        m_Reactions[i].function();
                    }
                    did_nothing = false;
                }
            }
            // For now, we can only use the commanded time when it's on the fly
            if (when == EventTime.COMMANDED)
            {
                did_nothing = false;
                // A commanded child may answer with its parent-assigned command AI in addition to
                // any reaction.
                if (m_Parent.commandAI.Thoughts.Count > 0)
                {
                    this.ChangeAI(m_Parent.commandAI);
                }
            }
            return !did_nothing; // Should return false if nothing happens
        }
        /// <summary>
        /// Runs the reaction behind a queued animation. Only these seven animation types carry
        /// reactions; reactions without an animation are never queued.
        /// </summary>
        void StoredEventHappens(AnimTypes type)
        {
            if (m_dying) // Certain things are meaningless now
            {
                return;
            }
            switch (type)
            {
                case AnimTypes.DIE:
                    {
                        Die();
                        break;
                    }
                case AnimTypes.GRAV:
                    {
                        FlipGravity();
                        break;
                    }
                case AnimTypes.SHOOT:
                    {
                        Shoot();
                        break;
                    }
                case AnimTypes.JUMP:
                    {
                        Jump();
                        break;
                    }
                case AnimTypes.HTURN:
                    {
                        HTurn();
                        break;
                    }
                case AnimTypes.VTURN:
                    {
                        VTurn();
                        break;
                    }
                case AnimTypes.RTURN:
                    {
                        RTurn();
                        break;
                    }
                default:
                    break;
            }
        }
        /// <summary>
        /// Only records the request; PhysicsHandling applies it once per frame after SetState.
        /// </summary>
        private void RotateDir()
        {
            m_angleRot = true;
        }
        private void ActivateID()
        {
            Game1.GetMainGame().ActivateID(m_AIStates[m_currStateIndex].ActivateID.what);
        }
        /// <summary>
        /// Starts a fade from the start alpha; AlphaCheck advances it every frame.
        /// </summary>
        private void AlphaChange()
        {
            m_AIStates[m_currStateIndex].Alpha.timeLeft = m_AIStates[m_currStateIndex].Alpha.frames;
            m_AIStates[m_currStateIndex].Alpha.currAlpha = m_AIStates[m_currStateIndex].Alpha.start;
        }

        // Turns
        private void RanHTurn()
        {
            // Turns only when Utility.RandomNumber(0, 2) returns 0.
            if (Utility.RandomNumber(0, 2) == 0)
            {
                this.HTurn();
            }
        }
        /// <summary>
        /// Sets a flag that PhysicsHandling consumes once, so repeated requests within a frame give
        /// a single turn.
        /// </summary>
        private void HTurn()
        {
            m_AIStates[m_currStateIndex].HTurn.flip = true;
        }
        private void VTurn()
        {
            m_AIStates[m_currStateIndex].VTurn.flip = true;
        }
        private void RTurn()
        {
            m_AIStates[m_currStateIndex].RTurn.flip = true;
        }
        /// <summary>
        /// Toggles the flag and registers this enemy as a reversing gravity source of
        /// Config.GravityReverseRadius, or removes it; TrueDeath calls this to remove a source left
        /// on.
        /// </summary>
        private void FlipGravity()
        {
            m_AIStates[m_currStateIndex].FlippedGravity = !m_AIStates[m_currStateIndex].FlippedGravity;
            // Update the appropriate target areas
            if (m_AIStates[m_currStateIndex].FlippedGravity)
                m_Room.AddGravitySourceFlip(Config.GravityReverseRadius, this);
            else
                m_Room.RemoveGravitySource(this);
        }
        private void Tint()
        {
            m_Animation.SetTint(m_AIStates[m_currStateIndex].Tint.red, m_AIStates[m_currStateIndex].Tint.green, m_AIStates[m_currStateIndex].Tint.blue);
        }
        private void Report()
        {
            Achievements.EventHappened(m_AIStates[m_currStateIndex].Report.data);
        }
        private void Report2()
        {
            Achievements.EventHappened(m_AIStates[m_currStateIndex].Report2.data);
        }
        private void Report3()
        {
            Achievements.EventHappened(m_AIStates[m_currStateIndex].Report3.data);
        }
        private void Sound()
        {
            SoundManager.PlayEffect(m_AIStates[m_currStateIndex].Sound.what, this);
        }
        private void Rumble()
        {
            RumbleManager.Rumble(m_AIStates[m_currStateIndex].Rumble.what);
        }
        /// <summary>
        /// Spawns a bullet as another Enemy at this enemy's centre, with settings picked at random
        /// from Shooting.what and the shooter's flips. Nothing happens without a list or during the
        /// cooldown. An enemy that never flips its sprite passes its movement direction as the flip
        /// instead.
        /// </summary>
        private void Shoot()
        {
            if (m_AIStates[m_currStateIndex].Shooting.what == null)
            {
                // Exit the function entirely if nothing is to be done.
                return;
            }
            if (m_shotCooldown > 0)
            {
                return;
            }
            if ((m_AIStates[m_currStateIndex].Shooting.when.trigger & EventTime.PLAYER_SHOOT) != 0)
            {
                m_shotCooldown = 16;
            }
            Enemy bullet = ObjectFactory.CreateEnemy();
            bullet.Init(this.m_Room);
            float midX = m_X + (m_BoundingBox.x1 + m_BoundingBox.x2) / 2,
                    midY = m_Y + (m_BoundingBox.y1 + m_BoundingBox.y2) / 2;
            bullet.SetPos(midX, midY);


            int i = Utility.RandomNumber(0, m_AIStates[m_currStateIndex].Shooting.what.Count);
            // If RandomNumber returns its upper bound, the last entry is used.
            if (i == m_AIStates[m_currStateIndex].Shooting.what.Count)
            {
                i--;
            }
            // The problem here is the bullets currently create in the wrong direction
            bool hflip = m_HFlip;
            if (m_AIStates[m_currStateIndex].NoHFlip)
            {
                hflip = !m_AIStates[m_currStateIndex].Movement.rightward;
            }
            bullet.UseSettings(m_AIStates[m_currStateIndex].Shooting.what[i], hflip, m_VFlip);

            m_MainGame.AddObject(bullet);
        }
        public void ChangeAI()
        {
            this.ChangeAI(m_AIStates[m_currStateIndex].AIChange.nextAI);
        }
        public void ChangeAI2()
        {
            this.ChangeAI(m_AIStates[m_currStateIndex].AIChange2.nextAI);
        }
        /// <summary>
        /// Only queues the change; TrueChangeAI applies it at the end of the frame. Requests are
        /// ignored while dying, after a death AI took over, or when a change is already pending.
        /// Unpausing here keeps a paused enemy from staying paused under its new AI.
        /// </summary>
        private void ChangeAI(NextAI ai)
        {
            // If an enemy is already dying in the same frame after having an AI change occur, the m_ChangingAI event needs to be overridden
            if (m_dying || m_posthumous || m_ChangingAI != null)
            {
                return;
            }
            // Unpause to ensure that a parent doesn't stay paused
            m_AIStates[m_currStateIndex].Pause.Paused = false;
            m_ChangingAI = ai;
        }
        /// <summary>
        /// On the ground, sets the jump length in frames (player length times the room multiplier
        /// for minTime -1, otherwise random) and a random upward speed at 1/128 resolution, upward
        /// for the enemy's flip. In the air it only queues the JUMP animation, whose reaction tries
        /// again when the animation ends.
        /// </summary>
        private void Jump()
        {
            if (!m_Falling && !m_Jumping) // If you're on the ground
            {
                if (this.m_AIStates[m_currStateIndex].JumpingData.minTime == (-1))
                {
                    m_AIStates[m_currStateIndex].JumpingData.jumpLeft = (int)(Config.MaxJumpFrames * m_Room.GetJumpMultiplier());
                }
                else
                {
                    m_AIStates[m_currStateIndex].JumpingData.jumpLeft = (int)(Utility.RandomNumber(
                        m_AIStates[m_currStateIndex].JumpingData.minTime,
                        (int)m_AIStates[m_currStateIndex].JumpingData.maxTime) * m_Room.GetJumpMultiplier());
                }
                float yChange = Utility.RandomNumber((int)(128 * m_AIStates[m_currStateIndex].JumpingData.minVY), (int)(128 * m_AIStates[m_currStateIndex].JumpingData.maxVY)) / 128f;
                m_Jumping = true;
                if (m_VFlip)
                {
                    m_AIStates[m_currStateIndex].Movement.downward = true;
                    m_VY += yChange;
                }
                else
                {
                    m_AIStates[m_currStateIndex].Movement.downward = false;
                    m_VY -= yChange;
                }
            }
            else
            {
                m_AIStates[m_currStateIndex].AnimHandler.nextAnim = AnimTypes.JUMP;
            }
        }
        /// <summary>
        /// A child with a tattle AI changes its parent's AI directly; otherwise the parent receives
        /// TATTLED.
        /// </summary>
        public void Tattle()
        {
            // I'm 99% confident that this function only gets called when it should, so no need to rerun any checks
            if (m_Parent.exists)
            {
                // When a child tattles to its parent, it uses its own "Tattled" EventTime, if it exists.
                // No special need to make the event restricted to not work before the parent triggers their
                // own Tattle, because the time this function is called, the child has finished everything
                // else anyways. All that's left to do is tell the parent
                if (m_Parent.tattleAI.Thoughts.Count > 0)
                {
                    m_Parent.parent.ChangeAI(m_Parent.tattleAI);
                }
                else
                {
                    m_Parent.parent.EventHappens(EventTime.TATTLED);
                }

            }

        }
        /// <summary>
        /// Toggles pausing and fires PAUSED on both pause and unpause.
        /// </summary>
        public void PauseReaction()
        {
            m_AIStates[m_currStateIndex].Pause.Paused = !(m_AIStates[m_currStateIndex].Pause.Paused);
            if ((m_AIStates[m_currStateIndex].EventsToWatchFor & EventTime.PAUSED) != 0)
            {
                EventHappens(EventTime.PAUSED);
            }
        }
        /// <summary>
        /// Sends COMMANDED to every child.
        /// </summary>
        public void Command()
        {
            // Simply triggers objects as commanded
            for (int i = 0; i < m_Children.children.Count; i++)
            {
                m_Children.children[i].EventHappens(EventTime.COMMANDED);
            }
        }
        /// <summary>
        /// Starts death once. A death AI makes TrueDeath run without removal, queues the AI change
        /// and marks the enemy posthumous, so it lives on as the new AI. Otherwise death is
        /// immediate when there is no DIE animation, or the DIE animation is queued and
        /// DyingProcess finishes it. The explosion sound plays only inside the level, or for a
        /// child of an active parent.
        /// </summary>
        private void Die()
        {
            // If you want to have a death event and it's either already changing AI into a death AI, leave
            if (m_dying || (m_ChangingAI != null && (m_ChangingAI == m_AIStates[m_currStateIndex].Death.nextAI)))
            {
                return;
            }
            m_ChangingAI = null; // Otherwise you'll step on its toes

            // If your AI will change because of your death (I have no idea if it will), then don't destroy
            // the enemy now because it will mess up properties like vertical/horizontal flip that have
            // been saved in the state structure and now for some reason no longer explicitly exist in the
            // code anymore
            if (m_AIStates[m_currStateIndex].Death.nextAI.Thoughts.Count > 0)
            {
                // Damage is forgiven here so the new state's health is not reduced by it in
                // UseSettings.
                m_DamageTaken = 0;
                this.TrueDeath();
                this.ChangeAI(m_AIStates[m_currStateIndex].Death.nextAI);
                m_posthumous = true;
            }
            else
            {
                if (m_AIStates[m_currStateIndex].AnimHandler.anims[(int)AnimTypes.DIE] == "")
                {
                    TrueDeath();
                }
                else if (!m_ChangingAnim)
                {
                    m_AIStates[m_currStateIndex].AnimHandler.nextAnim = AnimTypes.DIE;
                    m_Animation.DisableLooping(true);
                }
            }
            m_dying = true; // Want to prevent all additional death effects

            if (m_AIStates[m_currStateIndex].ExplodeSound)
            {
                // Try our best to not play the sound if destroying the bullet offlevel.
                if (m_Parent.exists || (m_X >= m_BoundingBox.x1 + -INACTIVITY_DIST && m_X <= m_Room.GetWidth() + (m_BoundingBox.x2 + INACTIVITY_DIST) &&
                    m_Y >= m_BoundingBox.y1 + -INACTIVITY_DIST && m_Y <= m_Room.GetHeight() + (m_BoundingBox.y2 + INACTIVITY_DIST)))
                {
                    if (!m_Parent.exists || ((m_Parent.parent.m_Active)))
                    {
                        SoundManager.PlayEffect("explosion", this);
                    }
                }

            }
            m_DamageFlashTime = 0;
        }
        /// <summary>
        /// Clears m_dead every frame. A posthumous enemy gets its pending AI change applied; any
        /// other dead enemy goes through TrueDeath.
        /// </summary>
        private void DeathCheck()
        {
            // Code to control the death effect
            if (m_dead)
            {
                if (m_posthumous) // That's right - this function will actually allow us to see if it's dead in real time
                {
                    m_posthumous = false; // For once, we want this thing to die when we want it to.
                    if (m_ChangingAI != null)
                    {
                        this.TrueChangeAI();
                    }
                }
                else
                {
                    this.TrueDeath();
                }
            }
            m_dead = false;
        }
        /// <summary>
        /// Picks one thought at random and applies it. POP lowers the stack by newAI states,
        /// freeing each slot's WhenData and restoring the speed limit and settings id from the slot
        /// below, then rebinds every reaction to the lower state. Anything else optionally pushes a
        /// fresh slot and calls UseSettings with the new id. Facing, rotation direction and
        /// non-zero velocity carry over either way.
        /// </summary>
        private void TrueChangeAI()
        {
            // Figure out what this thing is going to change to.
            if (m_ChangingAI.Thoughts.Count == 0)
            {
                m_ChangingAI = null;
                return;
            }
            int rand = Utility.RandomNumber(0, m_ChangingAI.Thoughts.Count);
            // Handling pops - probably the hardest thing in the mod.
            if (m_ChangingAI.Thoughts[rand].how == AIVal.POP)
            {
                // Popping more states than are stacked above the first kills the enemy.
                if (m_currStateIndex < m_ChangingAI.Thoughts[rand].newAI)
                {
                    this.Die();
                }
                else
                {
                    bool tempRight = m_AIStates[m_currStateIndex].Movement.rightward;
                    bool tempClock = m_AIStates[m_currStateIndex].Movement.clockwise;
                    float tempVX = m_VX, tempVY = m_VY;
                    int jumps = m_AIStates[m_currStateIndex].JumpingData.jumpLeft;
                    m_AIStates[m_currStateIndex].JumpingData.jumpLeft = 0;
                    AnimTypes tempAnim = m_AIStates[m_currStateIndex].AnimHandler.nextAnim;
                    for (int i = 0; i < m_ChangingAI.Thoughts[rand].newAI; i++)
                    {
                        m_AIStates[m_currStateIndex].FreeWhenData();
                        m_currStateIndex--;
                        m_MaxVelocity = m_AIStates[m_currStateIndex].MaxVelocity; // Returns the speed limit to what the other state defined, so that we can avoid messing it up during state fixes below
                        m_SettingsID = m_AIStates[m_currStateIndex].ID; // This returns the enemy ID to the last time there
                        // was an AIState change because UseSettings() specifically uses m_SettingsID. The problem however, is that
                        // due to the ID change, callees will see the wrong ID. Luckily, this statement is the only thing that changes it.
                    }

                    // Now, basically, AIState[m_currStateIndex - index] must be updated for all reactions involving force, for all values. Fun.
                    m_Reactions[(int)ReactionTypes.DIE].when = m_AIStates[m_currStateIndex].Death.when;
                    m_Reactions[(int)ReactionTypes.SHOOT].when = m_AIStates[m_currStateIndex].Shooting.when;
                    m_Reactions[(int)ReactionTypes.FLIP_GRAV].when = m_AIStates[m_currStateIndex].FlipGrav.when;
                    m_Reactions[(int)ReactionTypes.CHANGE_AI].when = m_AIStates[m_currStateIndex].AIChange.when;
                    m_Reactions[(int)ReactionTypes.CHANGE_AI_2].when = m_AIStates[m_currStateIndex].AIChange2.when;
                    m_Reactions[(int)ReactionTypes.JUMP].when = m_AIStates[m_currStateIndex].JumpingData.when;
                    m_Reactions[(int)ReactionTypes.RANHTURN].when = m_AIStates[m_currStateIndex].HTurn.ranWhen;
                    m_Reactions[(int)ReactionTypes.HTURN].when = m_AIStates[m_currStateIndex].HTurn.when;
                    m_Reactions[(int)ReactionTypes.VTURN].when = m_AIStates[m_currStateIndex].VTurn.when;
                    m_Reactions[(int)ReactionTypes.RTURN].when = m_AIStates[m_currStateIndex].RTurn.when;
                    m_Reactions[(int)ReactionTypes.ROTATE].when = m_AIStates[m_currStateIndex].Rotation.when;
                    m_Reactions[(int)ReactionTypes.ACTIVATE].when = m_AIStates[m_currStateIndex].ActivateID.when;
                    m_Reactions[(int)ReactionTypes.ALPHA].when = m_AIStates[m_currStateIndex].Alpha.when;
                    m_Reactions[(int)ReactionTypes.TATTLE].when = m_Parent.when;
                    m_Reactions[(int)ReactionTypes.COMMAND].when = m_Children.when;
                    m_Reactions[(int)ReactionTypes.COLLISION].when = m_AIStates[m_currStateIndex].Collision.when;
                    m_Reactions[(int)ReactionTypes.PAUSE].when = m_AIStates[m_currStateIndex].Pause.when;
                    m_Reactions[(int)ReactionTypes.TINT].when = m_AIStates[m_currStateIndex].Tint.when;
                    m_Reactions[(int)ReactionTypes.REPORT].when = m_AIStates[m_currStateIndex].Report.when;
                    m_Reactions[(int)ReactionTypes.REPORT_2].when = m_AIStates[m_currStateIndex].Report2.when;
                    m_Reactions[(int)ReactionTypes.REPORT_3].when = m_AIStates[m_currStateIndex].Report3.when;
                    m_Reactions[(int)ReactionTypes.SOUND].when = m_AIStates[m_currStateIndex].Sound.when;
                    m_Reactions[(int)ReactionTypes.RUMBLE].when = m_AIStates[m_currStateIndex].Rumble.when;

                    // For good measure:
                    if (tempVX != 0)
                    {
                        m_VX = tempVX;
                    }
                    if (tempVY != 0)
                    {
                        m_VY = tempVY;
                    }
                    m_AIStates[m_currStateIndex].Movement.rightward = tempRight;
                    m_AIStates[m_currStateIndex].Movement.clockwise = tempClock;
                    m_AIStates[m_currStateIndex].AnimHandler.nextAnim = tempAnim; // Not really that valid to have the next state change the anim in case it's a pop. Hmmm.
                    m_AIStates[m_currStateIndex].JumpingData.jumpLeft = jumps;
                }
            }
            else
            {
                // Preserve certain aspects of the enemy. This seems like a general statement but it really will only matter
                // cht this handles combines too.
                bool tempRight = m_AIStates[m_currStateIndex].Movement.rightward;
                bool tempClock = m_AIStates[m_currStateIndex].Movement.clockwise;
                bool tempVFlip = m_VFlip;
                float tempVX = m_VX, tempVY = m_VY;

                // Pushes involve the whole brain being a little hygenic and keeping its stuff for later in its view.
                if (m_ChangingAI.Thoughts[rand].how == AIVal.PUSH)
                {
                    int jumps = m_AIStates[m_currStateIndex].JumpingData.jumpLeft;
                    m_AIStates[m_currStateIndex].JumpingData.jumpLeft = 0;

                    m_currStateIndex++;
                    m_AIStates[m_currStateIndex] = new AIState();
                    m_AIStates[m_currStateIndex].Alpha.currAlpha = 1.0f;
                    m_AIStates[m_currStateIndex].JumpingData.jumpLeft = jumps;
                    m_AIStates[m_currStateIndex].Pause.Paused = false;
                    m_AIStates[m_currStateIndex].delayedMoves = null;
                }
                UseSettings(m_ChangingAI.Thoughts[rand].newAI, m_HFlip); // Pushes and replaces both need UseSettings()

                // For good measure:
                if (tempVX != 0)
                {
                    m_VX = tempVX;
                }
                if (tempVY != 0)
                {
                    m_VY = tempVY;
                }
                m_VFlip = tempVFlip;
                m_AIStates[m_currStateIndex].Movement.rightward = tempRight;
                m_AIStates[m_currStateIndex].Movement.clockwise = tempClock;
            }
            m_ChangingAI = null;
        }

        /// <summary>
        /// Detaches a child, stops it following the parent's flips, fires FREED and queues the free
        /// AI if one exists.
        /// </summary>
        public void Free()
        {
            // This function is used by the player to free this enemy if it's a child. You don't want to wall an enemy to its parent after freeing it,
            // so to know that, we need to create an event that happens that tells you to free. That event is stored in the ParentData structure in tattleWhen.
            if (m_Parent.exists)
            {
                m_Parent.parent = null;
                m_Parent.exists = false;
                // Erase whatever potential offset the parent created:
                m_AIStates[m_currStateIndex].ParentHFlip = false;
                m_AIStates[m_currStateIndex].ParentVFlip = false;
                if ((m_AIStates[m_currStateIndex].EventsToWatchFor & EventTime.FREED) != 0)
                {
                    EventHappens(EventTime.FREED);
                }
                if (m_Parent.freeAI.Thoughts.Count > 0)
                {
                    this.ChangeAI(m_Parent.freeAI);
                }
            }
        }
        /// <summary>
        /// Fires DEATH, detaches from the parent, frees all children so they carry on alone,
        /// removes any gravity source, rolls the item drop and releases lights and emitters. The
        /// enemy leaves the level only when there is no death AI.
        /// </summary>
        private void TrueDeath()
        {
            bool removeFromlevel = m_AIStates[m_currStateIndex].Death.nextAI.Thoughts.Count == 0;
            // You don't end up here if you changed AI upon death
            if ((m_AIStates[m_currStateIndex].EventsToWatchFor & EventTime.DEATH) != 0)
            {
                EventHappens(EventTime.DEATH);
                // Problem: the reason this is here is because presumably, these events don't need to
                // surpass the testing. Also potential problem: cause this enemy to remove from level,
                // and you could trip something. However, you can also use killing to a desired end,
                // as well every single reaction the player ever has.
            }
            // If this enemy has a parent, and the parent didn't die, tell it that this child died.
            if (m_Parent.exists)
            {
                m_Parent.parent.m_Children.children.Remove(this);
            }

            for (int i = 0; i < m_Children.children.Count; i++)
            {
                m_Children.children[i].Free();
            }
            m_Children.children.Clear();
            if (m_AIStates[m_currStateIndex].FlippedGravity)
            {
                FlipGravity();
            }
            // This functionality is now complete:
            if (m_AIStates[m_currStateIndex].DropRate > 0 && (Utility.RandomNumber(1, 100) <= m_AIStates[m_currStateIndex].DropRate))
            {
                CollectibleItem item = ObjectFactory.CreateCollectibleItem();
                item.Init(m_Room, CollectibleItem.CollectibleType.HealthRefill, true);
                item.SetPos(m_X, m_Y);
                m_MainGame.AddObject(item);
            }
            if (m_LightRegistered)
            {
                m_Room.GetLightingModel().UnregisterLightSource(this);
                m_LightRegistered = false;
            }
            if (m_Sparkle != null)
            {
                ObjectFactory.FreeObject(m_Sparkle);
                m_Sparkle = null;
            }
            if (m_HitSparkle != null)
            {
                ObjectFactory.FreeObject(m_HitSparkle);
                m_HitSparkle = null;
            }
            if (removeFromlevel)
            {
                m_MainGame.RemoveObject(this); // Not sure what this is used for, and I don't have a clue why it exists, but I
                // don't think it will hurt
                m_dead = true;
            }
        }

        /// <summary>
        /// Both shorter overloads forward to the three-argument form with no flip.
        /// </summary>
        public override void UseSettings(int id)
        {
            UseSettings(id, false);
        }
        public void UseSettings(int id, bool flip)
        {
            UseSettings(id, flip, false);
        }
        /// <summary>
        /// Loads settings id into the current state slot and applies the preloaded template to the
        /// whole enemy. It also handles first spawn versus later AI changes, spawns children,
        /// rebinds reactions and carries damage over.
        /// </summary>
        public void UseSettings(int id, bool hFlip, bool vFlip)
        {
            Settings enemySettings = Game1.EnemySettings.GetSettings(id);
            base.UseSettings(id);
            // Reviving a dying enemy clears m_dying and sets m_dead, so the next DeathCheck either
            // applies a pending change (posthumous) or finishes the death.
            if (this.m_dying)
            {
                // If an enemy is trying to use settings and it's dying, bring it back to 2 means
                // that it's going to survive the removal process.
                this.m_dead = true;
            }
            this.m_dying = false;
            if (enemySettings == null)
            {
                // Debug
                Console.Out.WriteLine("Unable to find settings id #" + id);

                // Possibly, instead of resorting to the weird stuff above, it would make more sense to just change m_SettingsID
                // and then call UseSettings() on it again.
                UseSettings(DEFAULT_ID, hFlip, vFlip);
                return;
            }
            PreloadedState preload = m_PreloadedStates[id]; // I'm going to use the preloaded state as a way to represent the normal enemy's
            // state, unfortunately - while the current enemy state is a mixture of this enemy type and it's children.
            m_ChangingAI = null;      // Prevent PostUseSettings() Problems

            m_AIStates[m_currStateIndex].ID = id;
            // The animation file is reloaded only when the sprite set differs, and the animation
            // object is created on first use.
            if (m_AIStates[m_currStateIndex].SpriteSet != preload.state.SpriteSet)
            {
                m_AIStates[m_currStateIndex].SpriteSet = preload.state.SpriteSet;
                if (m_Animation == null)
                {
                    this.m_Animation = ObjectFactory.CreateAnimation();
                }
                m_Animation.SetFile(m_AIStates[m_currStateIndex].SpriteSet);
            }

            m_BoundingBox.x1 = preload.BoundingBox.x1;
            m_BoundingBox.y1 = preload.BoundingBox.y1;
            m_BoundingBox.x2 = preload.BoundingBox.x2;
            m_BoundingBox.y2 = preload.BoundingBox.y2;

            m_AIStates[m_currStateIndex].depth = preload.state.depth;
            m_Animation.SetDepth(m_AIStates[m_currStateIndex].depth);
            if (m_LightRegistered)
            {
                m_Room.GetLightingModel().UnregisterLightSource(this);
                m_LightRegistered = false;
            }
            if (preload.Light.shine)
            {
                m_Room.GetLightingModel().RegisterLightSource(this, preload.Light.xPos, preload.Light.yPos, preload.Light.type);
                m_LightRegistered = true;
            }

            m_Health = preload.Health;
            m_AIStates[m_currStateIndex].HealthReset = preload.state.HealthReset;
            if (m_AIStates[m_currStateIndex].HealthReset)
            {
                m_DamageTaken = 0;
            }
            m_AIStates[m_currStateIndex].GetHitSound = preload.state.GetHitSound;
            m_AIStates[m_currStateIndex].Damage = preload.state.Damage;
            m_AIStates[m_currStateIndex].SpikeDamage = preload.state.SpikeDamage;
            m_AIStates[m_currStateIndex].HitEnemies = preload.state.HitEnemies;
            m_Solid = preload.Solid;
            m_AIStates[m_currStateIndex].IsAlwaysSolid = preload.state.IsAlwaysSolid;
            m_AIStates[m_currStateIndex].HitBlocks = preload.state.HitBlocks;
            m_AIStates[m_currStateIndex].ThroughPlats = preload.state.ThroughPlats;
            m_AIStates[m_currStateIndex].Immunities = preload.state.Immunities;
            m_AIStates[m_currStateIndex].Vulnerabilities = preload.state.Vulnerabilities;
            m_AIStates[m_currStateIndex].Recoil = preload.state.Recoil;
            m_AIStates[m_currStateIndex].NoCollide = preload.state.NoCollide;
            m_AIStates[m_currStateIndex].SettingsVXMin = preload.state.SettingsVXMin;
            m_AIStates[m_currStateIndex].SettingsVYMin = preload.state.SettingsVYMin;
            m_AIStates[m_currStateIndex].SettingsVXMax = preload.state.SettingsVXMax;
            m_AIStates[m_currStateIndex].SettingsVYMax = preload.state.SettingsVYMax;
            m_AIStates[m_currStateIndex].SettingsVRMin = preload.state.SettingsVRMin;
            m_AIStates[m_currStateIndex].SettingsVRMax = preload.state.SettingsVRMax;
            // The accelerations go into both the live values and the state, since FirstFrame may
            // flip both.
            m_AX = m_AIStates[m_currStateIndex].SettingsAX = preload.state.SettingsAX;
            m_AY = m_AIStates[m_currStateIndex].SettingsAY = preload.state.SettingsAY;
            m_AR = m_AIStates[m_currStateIndex].SettingsAR = preload.state.SettingsAR;
            m_MaxVelocity = m_AIStates[m_currStateIndex].MaxVelocity = preload.state.MaxVelocity;

            // Calculate the absolute velocity bounds first - determine a final starting velocity next
            if (hFlip)
            {
                // A horizontal flip negates and swaps the velocity range, so 1 to 3 becomes -3 to
                // -1. The direction flag flips only before the first spawn, since later changes
                // keep their direction.
                m_AX *= -1; // Flip the direction of movement even if the enemy is set to face the left.
                if (m_startX == -1 && m_startY == -1)
                {
                    m_AIStates[m_currStateIndex].Movement.rightward = !m_AIStates[m_currStateIndex].Movement.rightward;
                }
                float swap = m_AIStates[m_currStateIndex].SettingsVXMin;
                m_AIStates[m_currStateIndex].SettingsVXMin = -m_AIStates[m_currStateIndex].SettingsVXMax;
                m_AIStates[m_currStateIndex].SettingsVXMax = -swap;
            }
            if (vFlip)
            {
                m_AY *= -1; // Flip the direction of movement even if the enemy is set to face the left.
                if ((m_startX == -1 && m_startY == -1) || preload.Override_Dir)
                {
                    m_AIStates[m_currStateIndex].Movement.downward = !m_AIStates[m_currStateIndex].Movement.downward;
                }
                float swap = m_AIStates[m_currStateIndex].SettingsVYMin;
                m_AIStates[m_currStateIndex].SettingsVYMin = -m_AIStates[m_currStateIndex].SettingsVYMax;
                m_AIStates[m_currStateIndex].SettingsVYMax = -swap;
            }
            // Duplication, but :/
            m_VX = Utility.RandomNumber((int)(m_AIStates[m_currStateIndex].SettingsVXMin * 1024.0f), (int)(m_AIStates[m_currStateIndex].SettingsVXMax * 1024.0f)) / 1024.0f;
            m_VY = Utility.RandomNumber((int)(m_AIStates[m_currStateIndex].SettingsVYMin * 1024.0f), (int)(m_AIStates[m_currStateIndex].SettingsVYMax * 1024.0f)) / 1024.0f;
            m_VR = Utility.RandomNumber((int)(m_AIStates[m_currStateIndex].SettingsVRMin * 1024.0f), (int)(m_AIStates[m_currStateIndex].SettingsVRMax * 1024.0f)) / 1024.0f;

            m_ReversedGravity = preload.ReversedGravity;
            m_Floating = preload.Floating;
            m_ThroughWalls = preload.state.ThroughWalls;
            m_GravEffectVFlip = preload.GravEffectVFlip;
            // Gravity-driven flipping and floating reversed gravity start flipped here; m_VFlip is
            // assigned again from vFlip and the flip settings further down.
            if (m_GravEffectVFlip || (m_Floating && m_ReversedGravity))
            {
                m_VFlip = true;
            }

            // Determine the spawn offset first, because it will influence the starting location until a parent is determined to exist or not
            float xmin = preload.Offset.xMin;
            float xmax = preload.Offset.xMax;
            float ymin = preload.Offset.yMin;
            float ymax = preload.Offset.yMax;
            if (hFlip)
            {
                // Mirrors the spawn offset range: -4 to 10 becomes -10 to 4.
                float swap = xmin * -1;
                xmin = xmax * -1;
                xmax = swap;
            }
            if (vFlip)
            {
                // A vertical flip also shifts the range by the box height: with y1 of -14, an
                // offset of 0 becomes 14.
                float swp = ymin * -1;
                ymin = ymax * -1;
                ymax = swp;
                ymin -= m_BoundingBox.y1;
                ymax -= m_BoundingBox.y1;
            }
            float x_off = Utility.RandomNumber((int)xmin, (int)xmax);
            float y_off = Utility.RandomNumber((int)ymin, (int)ymax);
            if (m_Parent.exists)
            {
                // A child is placed from its parent's unflipped position plus the offset; an
                // offset of 0 leaves the position from SetPos, which is the parent's.
                if (x_off != 0)
                {
                    m_X = m_Parent.parent.m_X -
                        m_Parent.parent.m_currHFlipOffset + x_off - m_currHFlipOffset;
                }
                if (y_off != 0)
                {
                    m_Y = m_Parent.parent.m_Y -
                         m_Parent.parent.m_currVFlipOffset + y_off + m_currVFlipOffset;
                }
            }
            else
            {
                // Adjust the starting position, not the physics.
                m_X += x_off;
                m_Y += y_off;
            }
            // The AIState data is being rewritten. To handle the issue of relative directions,
            // handle some special situations
            bool preserveDirection = false;
            bool prevRight = m_AIStates[m_currStateIndex].Movement.rightward,
                prevDown = m_AIStates[m_currStateIndex].Movement.downward,
                prevRotate = m_AIStates[m_currStateIndex].Movement.clockwise;
            if (m_startX != -1 || m_startY != -1)
            {
                if (preload.Override_Dir == false)
                {
                    preserveDirection = true;

                }
            }
            m_AIStates[m_currStateIndex].Movement = preload.state.Movement;
            if (preserveDirection)
            {
                m_AIStates[m_currStateIndex].Movement.rightward = prevRight;
                m_AIStates[m_currStateIndex].Movement.downward = prevDown;
                m_AIStates[m_currStateIndex].Movement.clockwise = prevRotate;
            }

            if (m_startX == -1 && m_startY == -1 || preload.Override_Dir)
            {
                // Runs on first spawn or when direction is overridden; && binds tighter than ||.
                // The start position is recorded only once, and the flags follow the signs of the
                // velocities just drawn.
                if (m_startX == -1 && m_startY == -1)
                {
                    m_startX = m_X;
                    m_startY = m_Y;
                    // Check if poised horizonally on the right or left of bounds to determine initial movement direction
                    if (m_VX < 0)
                    {
                        m_AIStates[m_currStateIndex].Movement.rightward = false;
                    }
                    else
                    {
                        m_AIStates[m_currStateIndex].Movement.rightward = true;
                    }
                }
                // Check if poised vertically at the top or bottom of bounds to determine initial movement direction. Want to
                // be careful not to overwrite an enemy's initial directional status in case it's a floating enemy and affected
                // by gravity.
                if (m_VY <= 0)
                {
                    m_AIStates[m_currStateIndex].Movement.downward = false;
                }
                else
                {
                    m_AIStates[m_currStateIndex].Movement.downward = true;
                }
                // Same for rotation
                if (m_VR <= 0)
                {
                    m_AIStates[m_currStateIndex].Movement.clockwise = false;
                }
                else
                {
                    m_AIStates[m_currStateIndex].Movement.clockwise = true;
                }
                // Figure out the initial direction for the spriterotation
                if (m_startX == -1 && m_startY == -1)
                {
                    m_AIStates[m_currStateIndex].Rotation.prevAngle = GetAngle(0, 0, m_VX, m_VY);
                }
            }
            // Movement was copied fresh from the template above, so adding the start position
            // makes the bounds absolute exactly once per call.
            m_AIStates[m_currStateIndex].rotOff.x = preload.state.rotOff.x + m_startX;
            m_AIStates[m_currStateIndex].rotOff.y = preload.state.rotOff.y + m_startY;

            m_AIStates[m_currStateIndex].Movement.rightBounds += m_startX;
            m_AIStates[m_currStateIndex].Movement.leftBounds += m_startX;
            m_AIStates[m_currStateIndex].Movement.downBounds += m_startY;
            m_AIStates[m_currStateIndex].Movement.upBounds += m_startY;
            m_AIStates[m_currStateIndex].EventsToWatchFor = preload.state.EventsToWatchFor;
            m_AIStates[m_currStateIndex].Reaction = preload.state.Reaction;
            m_AIStates[m_currStateIndex].Vision = preload.state.Vision;
            // Each state gets its own WhenData copies, so timers count down independently and the
            // template keeps its starting values.
            InitWhenData(ref m_AIStates[m_currStateIndex].Collision.when, preload.state.Collision.when);

            InitWhenData(ref m_AIStates[m_currStateIndex].Tint.when, preload.state.Tint.when);
            m_AIStates[m_currStateIndex].Tint.red = preload.state.Tint.red;
            m_AIStates[m_currStateIndex].Tint.green = preload.state.Tint.green;
            m_AIStates[m_currStateIndex].Tint.blue = preload.state.Tint.blue;

            InitWhenData(ref m_AIStates[m_currStateIndex].Report.when, preload.state.Report.when);
            m_AIStates[m_currStateIndex].Report.data = preload.state.Report.data;

            InitWhenData(ref m_AIStates[m_currStateIndex].Report2.when, preload.state.Report2.when);
            m_AIStates[m_currStateIndex].Report2.data = preload.state.Report2.data;

            InitWhenData(ref m_AIStates[m_currStateIndex].Report3.when, preload.state.Report3.when);
            m_AIStates[m_currStateIndex].Report3.data = preload.state.Report3.data;

            m_AIStates[m_currStateIndex].Shooting.what = preload.state.Shooting.what;
            InitWhenData(ref m_AIStates[m_currStateIndex].Shooting.when, preload.state.Shooting.when);
            m_AIStates[m_currStateIndex].Shooting.where = preload.state.Shooting.where;
            InitWhenData(ref m_AIStates[m_currStateIndex].Death.when, preload.state.Death.when);
            m_AIStates[m_currStateIndex].Death.nextAI = preload.state.Death.nextAI;
            m_AIStates[m_currStateIndex].ExplodeSound = preload.state.ExplodeSound;

            InitWhenData(ref m_AIStates[m_currStateIndex].Sound.when, preload.state.Sound.when);
            m_AIStates[m_currStateIndex].Sound.what = preload.state.Sound.what;

            InitWhenData(ref m_AIStates[m_currStateIndex].Rumble.when, preload.state.Rumble.when);
            m_AIStates[m_currStateIndex].Rumble.what = preload.state.Rumble.what;

            InitWhenData(ref m_AIStates[m_currStateIndex].FlipGrav.when, preload.state.FlipGrav.when);
            InitWhenData(ref m_AIStates[m_currStateIndex].AIChange.when, preload.state.AIChange.when);
            m_AIStates[m_currStateIndex].AIChange.nextAI = preload.state.AIChange.nextAI;
            InitWhenData(ref m_AIStates[m_currStateIndex].AIChange2.when, preload.state.AIChange2.when);
            m_AIStates[m_currStateIndex].AIChange2.nextAI = preload.state.AIChange2.nextAI;
            InitWhenData(ref m_AIStates[m_currStateIndex].JumpingData.when, preload.state.JumpingData.when);
            m_AIStates[m_currStateIndex].JumpingData.minVY = preload.state.JumpingData.minVY;
            m_AIStates[m_currStateIndex].JumpingData.maxVY = preload.state.JumpingData.maxVY;
            m_AIStates[m_currStateIndex].JumpingData.minTime = preload.state.JumpingData.minTime;
            m_AIStates[m_currStateIndex].JumpingData.maxTime = preload.state.JumpingData.maxTime;
            InitWhenData(ref m_AIStates[m_currStateIndex].HTurn.ranWhen, preload.state.HTurn.ranWhen);
            InitWhenData(ref m_AIStates[m_currStateIndex].HTurn.when, preload.state.HTurn.when);
            InitWhenData(ref m_AIStates[m_currStateIndex].VTurn.when, preload.state.VTurn.when);
            InitWhenData(ref m_AIStates[m_currStateIndex].RTurn.when, preload.state.RTurn.when);

            // Position needs to be simply updated by removing old offset, and adding new offset
            m_AIStates[m_currStateIndex].VFlipOffset = preload.state.VFlipOffset;
            // Moves the enemy by the difference between old and new flip offsets: from 8 to 12
            // shifts it by 4 and records 12.
            if (m_currVFlipOffset != 0)
            {
                float change = m_AIStates[m_currStateIndex].VFlipOffset - m_currVFlipOffset;
                m_Y += change;
                m_currVFlipOffset += change;
            }
            m_AIStates[m_currStateIndex].HFlipOffset = preload.state.HFlipOffset;
            if (m_currHFlipOffset != 0)
            {
                float change = m_AIStates[m_currStateIndex].HFlipOffset - m_currHFlipOffset;
                m_X += change;
                m_currHFlipOffset += change;
            }
            // AnimType shouldn't change. When idle, the enemy should still not attempt to shoot, for example.
            InitWhenData(ref m_AIStates[m_currStateIndex].Rotation.when, preload.state.Rotation.when);
            m_AIStates[m_currStateIndex].Rotation.minAngle = preload.state.Rotation.minAngle;
            m_AIStates[m_currStateIndex].Rotation.maxAngle = preload.state.Rotation.maxAngle;
            m_AIStates[m_currStateIndex].Rotation.minAngleChange = preload.state.Rotation.minAngleChange;
            m_AIStates[m_currStateIndex].Rotation.maxAngleChange = preload.state.Rotation.maxAngleChange;
            m_AIStates[m_currStateIndex].Rotation.amplitude = preload.state.Rotation.amplitude;
            m_AIStates[m_currStateIndex].Rotation.strength = preload.state.Rotation.strength;
            m_AIStates[m_currStateIndex].Rotation.dir = preload.state.Rotation.dir;
            m_AIStates[m_currStateIndex].Rotation.rotSprite = preload.state.Rotation.rotSprite;
            // Each child is initialised, linked to this enemy, placed on it, given the same flips
            // and registered with the game; id 0 is skipped.
            if (preload.Children.IDs != null)
            {
                foreach (int n in preload.Children.IDs)
                {
                    if (n != 0)
                    {
                        Enemy child = ObjectFactory.CreateEnemy();
                        child.Init(m_Room);
                        child.SetParent(this);
                        child.SetPos(m_X, m_Y); // ChildMove wasn't working for the extra enemies because
                        // I was testing for if something was 0/0, not defined
                        child.UseSettings(n, hFlip, vFlip);
                        m_Children.children.Add(child);
                        m_MainGame.AddObject(child);
                    }
                }
            }
            // The command and tattle triggers live outside the state stack, so they are
            // reinitialised on every settings change.
            InitWhenData(ref m_Children.when, preload.Children.when);
            InitWhenData(ref m_Parent.when, preload.Parent.when); // Sorry for the change to m_parent.xMoveWeight being saved in a state - state takes up
            // a lot of memory so we only want one seed.
            if (m_Parent.exists)
            {
                // The parent weights, AI lists and move delay apply only to children.
                m_Parent.freeAI = preload.Parent.freeAI;
                m_Parent.tattleAI = preload.Parent.tattleAI;
                m_Parent.commandAI = preload.Parent.commandAI;
                m_Parent.xMoveWeight = preload.Parent.xMoveWeight;
                m_Parent.yMoveWeight = preload.Parent.yMoveWeight;
                m_Parent.rMoveWeight = preload.Parent.rMoveWeight;
                m_AIStates[m_currStateIndex].moveDelay = preload.state.moveDelay;
            }
            m_AIStates[m_currStateIndex].PlayerMovement.xWeight = preload.state.PlayerMovement.xWeight;
            m_AIStates[m_currStateIndex].PlayerMovement.yWeight = preload.state.PlayerMovement.yWeight;
            m_AIStates[m_currStateIndex].CameraMovement.xWeight = preload.state.CameraMovement.xWeight;
            // Camera positions are recorded now so the first frame's camera adder is zero.
            if (m_AIStates[m_currStateIndex].CameraMovement.xWeight != 0)
            {
                m_AIStates[m_currStateIndex].CameraMovement.lastX = m_Room.GetCameraX();
            }
            m_AIStates[m_currStateIndex].CameraMovement.yWeight = preload.state.CameraMovement.yWeight;
            if (m_AIStates[m_currStateIndex].CameraMovement.yWeight != 0)
            {
                m_AIStates[m_currStateIndex].CameraMovement.lastY = m_Room.GetCameraY();
            }
            m_AIStates[m_currStateIndex].TakeDamage = preload.state.TakeDamage;

            m_AIStates[m_currStateIndex].ActivateID.what = preload.state.ActivateID.what;
            InitWhenData(ref m_AIStates[m_currStateIndex].ActivateID.when, preload.state.ActivateID.when);
            InitWhenData(ref m_AIStates[m_currStateIndex].Pause.when, preload.state.Pause.when);
            m_AIStates[m_currStateIndex].Alpha.frames = preload.state.Alpha.frames;
            m_AIStates[m_currStateIndex].Alpha.start = preload.state.Alpha.start;
            m_AIStates[m_currStateIndex].Alpha.end = preload.state.Alpha.end;
            m_AIStates[m_currStateIndex].Alpha.alphaPerFrame = preload.state.Alpha.alphaPerFrame;
            m_AIStates[m_currStateIndex].Alpha.timeLeft = 0; // If the opacity changes whilst the code is halfway done, the enemy will be stuck
            // in limbo forever. best to just clear out the change queue so it can be retriggered
            InitWhenData(ref m_AIStates[m_currStateIndex].Alpha.when, preload.state.Alpha.when);
            m_AIStates[m_currStateIndex].AnimHandler.anims = preload.state.AnimHandler.anims;
            m_AIStates[m_currStateIndex].AnimHandler.dontWait = preload.state.AnimHandler.dontWait;

            m_AIStates[m_currStateIndex].WallTestDist = preload.state.WallTestDist;
            m_AIStates[m_currStateIndex].DropRate = preload.state.DropRate;

            m_AIStates[m_currStateIndex].NoHFlip = preload.state.NoHFlip;
            m_AIStates[m_currStateIndex].ParentHFlip = preload.state.ParentHFlip;
            // Following a parent's flip needs a parent.
            if (!m_Parent.exists && m_AIStates[m_currStateIndex].ParentHFlip)
            {
                m_AIStates[m_currStateIndex].ParentHFlip = false;
            }
            // A flip is taken only when requested and allowed, and following the parent overrides
            // both.
            if (m_AIStates[m_currStateIndex].NoHFlip || !hFlip)
            {
                m_HFlip = false;
            }
            else
            {
                m_HFlip = true;
            }
            if (m_AIStates[m_currStateIndex].ParentHFlip)
            {
                m_HFlip = m_Parent.parent.m_HFlip;
            }

            m_AIStates[m_currStateIndex].NoVFlip = preload.state.NoVFlip;
            m_AIStates[m_currStateIndex].ParentVFlip = preload.state.ParentVFlip;
            if (!m_Parent.exists && m_AIStates[m_currStateIndex].ParentVFlip)
            {
                m_AIStates[m_currStateIndex].ParentVFlip = false;
            }
            if (m_AIStates[m_currStateIndex].NoVFlip || !vFlip)
            {
                m_VFlip = false;
            }
            else
            {
                m_VFlip = true;
            }
            if (m_AIStates[m_currStateIndex].ParentVFlip)
            {
                m_VFlip = m_Parent.parent.m_VFlip;
            }

            // Emitters are recreated for each settings change, with offsets mirrored for the
            // flips.
            if (m_Sparkle != null)
            {
                ObjectFactory.FreeObject(m_Sparkle);
                m_Sparkle = null;
            }
            if (preload.Sparkle.on)
            {
                m_AIStates[m_currStateIndex].Sparkle = preload.Sparkle;
                m_Sparkle = ObjectFactory.CreateParticleEmitter();
                m_Sparkle.Init(m_Room);
                m_Sparkle.SetTrackingObject(this);
                int xoff = preload.Sparkle.xOff, yoff = preload.Sparkle.yOff;
                if (m_HFlip)
                {
                    xoff *= -1;
                }
                if (m_VFlip)
                {
                    yoff *= -1;
                }
                m_Sparkle.SetEmitOffset(xoff, yoff);
                m_Sparkle.SetParticleType(preload.Sparkle.type);
            }





            this.m_FirstFrame = true;
            this.m_Jumping = false; // Since any falling child could have been mistaken as jumping, check if that was the case by forcing this to be false
            // and then updating it when analyzing the new physics solution

            this.m_Reactions[(int)ReactionTypes.DIE].when = this.m_AIStates[m_currStateIndex].Death.when;
            // Rebinds all 23 reactions to the WhenData of the current slot; TrueChangeAI repeats
            // this list after a POP, so the two must change together.
            this.m_Reactions[(int)ReactionTypes.SHOOT].when = this.m_AIStates[m_currStateIndex].Shooting.when;
            this.m_Reactions[(int)ReactionTypes.FLIP_GRAV].when = this.m_AIStates[m_currStateIndex].FlipGrav.when;
            this.m_Reactions[(int)ReactionTypes.CHANGE_AI].when = this.m_AIStates[m_currStateIndex].AIChange.when;
            this.m_Reactions[(int)ReactionTypes.CHANGE_AI_2].when = this.m_AIStates[m_currStateIndex].AIChange2.when;
            this.m_Reactions[(int)ReactionTypes.JUMP].when = this.m_AIStates[m_currStateIndex].JumpingData.when;
            this.m_Reactions[(int)ReactionTypes.RANHTURN].when = this.m_AIStates[m_currStateIndex].HTurn.ranWhen;
            this.m_Reactions[(int)ReactionTypes.HTURN].when = this.m_AIStates[m_currStateIndex].HTurn.when;
            this.m_Reactions[(int)ReactionTypes.VTURN].when = this.m_AIStates[m_currStateIndex].VTurn.when;
            this.m_Reactions[(int)ReactionTypes.RTURN].when = this.m_AIStates[m_currStateIndex].RTurn.when;
            this.m_Reactions[(int)ReactionTypes.ROTATE].when = this.m_AIStates[m_currStateIndex].Rotation.when;
            this.m_Reactions[(int)ReactionTypes.ACTIVATE].when = this.m_AIStates[m_currStateIndex].ActivateID.when;
            this.m_Reactions[(int)ReactionTypes.ALPHA].when = this.m_AIStates[m_currStateIndex].Alpha.when;
            this.m_Reactions[(int)ReactionTypes.TATTLE].when = this.m_Parent.when;
            this.m_Reactions[(int)ReactionTypes.COMMAND].when = this.m_Children.when;
            this.m_Reactions[(int)ReactionTypes.COLLISION].when = this.m_AIStates[m_currStateIndex].Collision.when;
            this.m_Reactions[(int)ReactionTypes.PAUSE].when = m_AIStates[m_currStateIndex].Pause.when;
            this.m_Reactions[(int)ReactionTypes.TINT].when = m_AIStates[m_currStateIndex].Tint.when;
            this.m_Reactions[(int)ReactionTypes.REPORT].when = m_AIStates[m_currStateIndex].Report.when;
            this.m_Reactions[(int)ReactionTypes.REPORT_2].when = m_AIStates[m_currStateIndex].Report2.when;
            this.m_Reactions[(int)ReactionTypes.REPORT_3].when = m_AIStates[m_currStateIndex].Report3.when;
            this.m_Reactions[(int)ReactionTypes.SOUND].when = m_AIStates[m_currStateIndex].Sound.when;
            this.m_Reactions[(int)ReactionTypes.RUMBLE].when = m_AIStates[m_currStateIndex].Rumble.when;

            // Apply the "if health is zero" hack
            if (m_Health > 0)
            {
                // Carries damage taken into the new health, as described at m_DamageTaken; a
                // health of 0 in the settings means no health tracking here.
                if (m_Health <= m_DamageTaken)
                {
                    this.Die();
                    return;
                }
                else
                {
                    m_Health -= m_DamageTaken;
                }
            }
        }

        public override void GetHit(GameObject obj, int damage)
        {
            GetHit(obj, damage, false);
        }

        /// <summary>
        /// Player and projectile hits are matched against PLAYER_ID; other attackers by their
        /// settings id. ignoreImmune lets a parent or child forward a hit without a second immunity
        /// check.
        /// </summary>
        public void GetHit(GameObject obj, int damage, bool ignoreImmune)
        {
            bool playerhit = obj is Player || obj is Projectile;
            if (!ignoreImmune)
            {
                for (int i = 0; i < m_AIStates[m_currStateIndex].Immunities.Count; i++)
                {
                    if ((playerhit && m_AIStates[m_currStateIndex].Immunities[i] == PLAYER_ID) ||
                        (!playerhit && obj.GetSettingsID() == m_AIStates[m_currStateIndex].Immunities[i]))
                    {
                        // Whoever's trying to damage this enemy is considered immune
                        if (playerhit)
                        {
                            SoundManager.PlayEffect("enemy_immune", this);
                        }
                        return;
                    }
                }
            }
            // Possibly transfer the hit to the parent
            if (m_AIStates[m_currStateIndex].TakeDamage == TakeDamage.PARENT && m_Parent.exists)
            {
                // The whole hit goes to the parent with immunity skipped, and this child takes
                // nothing.
                m_Parent.parent.GetHit(obj, damage, true); // If the parent is an immune type, then it would have been shielded from the hit anyways,
                return;
            }
            else if (m_AIStates[m_currStateIndex].TakeDamage == TakeDamage.CHILDREN && m_Children.children.Count > 0)
            {
                int i = 0;
                // Damage is dealt one point per child in turn: 3 damage with two children hits
                // child 0, child 1, child 0. A child killed along the way leaves the list, and the
                // index wraps.
                while (damage > 0 && m_Children.children.Count > 0)
                {
                    if (i >= m_Children.children.Count)
                    {
                        i = 0;
                    }
                    m_Children.children[i].GetHit(obj, 1, true);
                    i++;
                    damage--;
                }
            }
            else
            {
                // The enemy is now hit.
                if (m_Health == 0 && m_DamageTaken == 0)
                {
                    // An enemy with no health that has never been damaged cannot be hurt.
                    return;
                }
                // The first matching vulnerability multiplies the damage.
                for (int i = 0; i < m_AIStates[m_currStateIndex].Vulnerabilities.Count; i++)
                {
                    if ((playerhit && (m_AIStates[m_currStateIndex].Vulnerabilities[i].id == PLAYER_ID)) || obj.GetSettingsID() == m_AIStates[m_currStateIndex].Vulnerabilities[i].id)
                    {
                        // Whoever's trying to damage this enemy is a WEAKLING!
                        damage *= m_AIStates[m_currStateIndex].Vulnerabilities[i].multiplier;
                        break;
                    }
                }
                m_Health -= damage;
                m_DamageTaken += damage;
                if (m_HitSparkle != null)
                {
                    ObjectFactory.FreeObject(m_HitSparkle);
                    m_HitSparkle = null;
                }

                // Flash if hit the current enemy or its topolevel parent (for some reason, parents don't flash)
                Enemy actualTarget = this;
                // The flash starts from the topmost ancestor and spreads to all its descendants,
                // so the whole group flashes together.
                while (actualTarget.m_Parent.exists && actualTarget.m_Parent.parent != null)
                {
                    actualTarget = actualTarget.m_Parent.parent;
                }
                DamageFlash(actualTarget);
                if (obj is Projectile)
                {
                    ((Projectile)obj).Spark();
                }
                // A kill reports who did it (player, enemy or anything else) before Die starts the
                // death.
                if (m_Health <= 0)
                {
                    // Supposedly we want to mark the total amount of damage done to kill the enemy as a GetHit type event.
                    if (!m_dying && damage != 0)
                    {
                        if (obj is Player || obj is Projectile)
                        {
                            if ((m_AIStates[m_currStateIndex].EventsToWatchFor & EventTime.PLAYER_KILL) != 0)
                            {
                                EventHappens(EventTime.PLAYER_KILL);
                            }
                        }
                        else if (obj is Enemy)
                        {
                            if ((m_AIStates[m_currStateIndex].EventsToWatchFor & EventTime.ENEMY_KILL) != 0)
                            {
                                EventHappens(EventTime.ENEMY_KILL);
                            }
                        }
                        else
                        {
                            if ((m_AIStates[m_currStateIndex].EventsToWatchFor & EventTime.ENVIRO_KILL) != 0)
                            {
                                EventHappens(EventTime.ENVIRO_KILL);
                            }
                        }
                    }
                    Die();
                }
                else
                {
                    if (m_AIStates[m_currStateIndex].GetHitSound)
                    {
                        SoundManager.PlayEffect("enemy_get_hit", this);
                    }
                    if ((m_AIStates[m_currStateIndex].EventsToWatchFor & EventTime.GET_HIT) != 0)
                    {
                        // GET_HIT needs damage already taken, so a 0-damage hit on an undamaged
                        // enemy fires nothing.
                        if (m_DamageTaken != 0)
                        {
                            EventHappens(EventTime.GET_HIT);
                        }
                    }// For when you hit a child itself, a little hacky
                }
            }
        }
        /// <summary>
        /// Starts the flash on this enemy and every descendant.
        /// </summary>
        private static void DamageFlash(Enemy obj)
        {
            obj.m_DamageFlashTime = DamageFlashTime;
            foreach (Enemy child in obj.m_Children.children)
            {
                DamageFlash(child);
            }
        }
        /// <summary>
        /// Sets the base class flag m_ForceCollisionTest.
        /// </summary>
        public void Collide()
        {
            m_ForceCollisionTest = true;
        }
        /// <summary>
        /// Dead or dying enemies never reject. Moving platforms are rejected unless a push can make
        /// way. Items pass. Enemies exchange damage per HitEnemies and can recoil-push each other.
        /// Spikes deal spike damage. Player shots knock back recoiling enemies. Movable blocks can
        /// be damaged and pushed.
        /// </summary>
        public override bool RejectCollision(ref ObjectState myState, GameObject obj,
            ref ObjectState objState)
        {
            if (m_dead || m_dying)
            {
                return false;
            }
            if (obj is MovingObject)
            {
                if (myState.valid)
                {
                    return true;
                }
                // Used to be that enemies would collide with bad mixtures of velocities
                float xdiff = objState.m_X - obj.m_X;
                float ydiff = objState.m_Y - obj.m_Y;
                if (CanPush(xdiff, ydiff, obj))
                {
                    return false;
                }
                return true;
            }
            else if (obj is CollectibleItem)
            {
                return false;
            }
            else if (obj is Enemy)
            {
                // Make sure the enemy we're colliding with isn't dead either
                Enemy enemy = ((Enemy)obj);
                if (enemy.m_dead || enemy.m_dying)
                {
                    return false;
                }
                // A harmless enemy defers to CollisionTest for the answer.
                if (m_AIStates[m_currStateIndex].Damage == 0)
                {

                    return !CollisionTest(obj);
                }
                if (m_AIStates[m_currStateIndex].HitEnemies)
                {
                    // Make its hub be considered "Dying" for starters. The whole thing should just go away.
                    obj.GetHit(this, m_AIStates[m_currStateIndex].Damage);
                    if ((m_AIStates[m_currStateIndex].EventsToWatchFor & EventTime.HIT_PLAYER) != 0)
                    {
                        EventHappens(EventTime.HIT_PLAYER);
                    }
                }
                if (enemy.m_AIStates[m_currStateIndex].HitEnemies)
                {
                    GetHit(enemy, enemy.m_AIStates[m_currStateIndex].Damage);
                    if ((enemy.m_AIStates[m_currStateIndex].EventsToWatchFor & EventTime.HIT_PLAYER) != 0)
                    {
                        enemy.EventHappens(EventTime.HIT_PLAYER);
                    }
                }
                // When the other enemy recoils and can be pushed by this enemy's velocity, it gets
                // that velocity as an impulse and this enemy a tenth of it backwards.
                if (enemy.m_AIStates[m_currStateIndex].Recoil && obj.Push(myState.m_VX, myState.m_VY, this)) // This might cause rexogi-no desu price problems
                {
                    obj.ApplyImpulse(myState.m_VX, 0.0f);
                    ApplyImpulse(myState.m_VX * (-0.1f), 0.0f);
                    return false;
                }
                return false;
            }
            else if (obj is Spike)
            {
                if (m_AIStates[m_currStateIndex].SpikeDamage > 0)
                {
                    GetHit(obj, m_AIStates[m_currStateIndex].SpikeDamage);
                }
                // Unlike how it is with player spikes, enemies gather their immunity status from spike presence, and
                // can pass through them if alredy immune (No, the enemy cannot be damaged at the same time. Sorry.)
                return true;
            }
            else if (obj is Projectile)
            {
                if (m_AIStates[m_currStateIndex].Recoil)
                {
                    if (((Projectile)obj).GetProjectileType() == Projectile.ProjectileType.PlayerShot)
                    {
                        float force = 0.0f;
                        if (obj.m_VX > 0)
                        {
                            force = OBJ_IMPULSE_AMOUNT;
                        }
                        else if (obj.m_VX < 0)
                        {
                            force = -OBJ_IMPULSE_AMOUNT;
                        }
                        ApplyImpulse(force, 0.0f);
                    }
                }
            }
            if (obj is MovableObject)
            {
                if (m_AIStates[m_currStateIndex].HitBlocks && ((MovableObject)obj).IsDamagable())
                {
                    obj.GetHit(this, m_AIStates[m_currStateIndex].Damage);
                }
                // A pushable block in the way is shoved the same way as a recoiling enemy.
                if (myState.valid && ((MovableObject)obj).IsPlayerPushable() && obj.Push(myState.m_VX, myState.m_VY, this))
                {
                    obj.ApplyImpulse(myState.m_VX, 0.0f);
                    ApplyImpulse(myState.m_VX * (-0.1f), 0.0f);
                    return false;
                }
            }
            // If the collision is false, then we want physics handling to stop the collision.
            // If it's true, we don't need to intervene.
            return true;
        }
        public bool CanRecoil()
        {
            return m_AIStates[m_currStateIndex].Recoil;
        }
        public bool CanPlatCollide()
        {
            return !m_AIStates[m_currStateIndex].ThroughPlats;
        }
        /// <summary>
        /// Two enemies collide when either hits enemies and the other's id is not in this enemy's
        /// no-collide list. The player is skipped only when listed. Moving objects are skipped by
        /// enemies that pass through platforms.
        /// </summary>
        protected override bool CanCollide(GameObject obj)
        {
            if (obj is Enemy)
            {
                return ((m_AIStates[m_currStateIndex].HitEnemies || ((Enemy)obj).m_AIStates[m_currStateIndex].HitEnemies)
                    && !m_AIStates[m_currStateIndex].NoCollide.Contains(obj.GetSettingsID()));
            }
            else if (obj is Player)
            {
                return !m_AIStates[m_currStateIndex].NoCollide.Contains(PLAYER_ID);
            }
            else if (obj is MovingObject)
            {
                // To enemies, moving blocks can't be anything but platforms
                if (!CanPlatCollide())
                {
                    return false;
                }
            }
            return true;
        }
        public bool IsAlwaysSolid()
        {
            return m_AIStates[m_currStateIndex].IsAlwaysSolid;
        }
        /// <summary>
        /// Fires HIT_PLAYER, deals any damage and always reports the hit.
        /// </summary>
        public bool HitPlayer(Player player)
        {
            if ((m_AIStates[m_currStateIndex].EventsToWatchFor & EventTime.HIT_PLAYER) != 0)
            {
                EventHappens(EventTime.HIT_PLAYER);
            }
            if (m_AIStates[m_currStateIndex].Damage > 0)
            {
                player.GetHit(this, m_AIStates[m_currStateIndex].Damage);
            }
            return true;
        }
        public override CollisionPriority GetCollisionPriority()
        {
            return CollisionPriority.Enemy;
        }

        /// <summary>
        /// Parses comma-separated thoughts: "pop" or "push" in an entry chooses the operation,
        /// otherwise replace, and the number starting at the first digit is newAI. "push12,pop1"
        /// gives PUSH 12 and POP 1. An empty string gives no thoughts. An entry without any digit
        /// ends parsing, dropping it and every later entry.
        /// </summary>
        private static void ParseAI(string dataToParse, ref NextAI nextAI)
        {
            nextAI = new NextAI();
            nextAI.Thoughts = new List<Thought>();
            if (dataToParse.Length == 0)
            {
                return;
            }
            string[] splitStr = dataToParse.Split(',');
            Thought thought;
            for (int i = 0; i < splitStr.Length; i++)
            {
                if (splitStr[i].Contains("pop"))
                {
                    thought.how = AIVal.POP;
                }
                else if (splitStr[i].Contains("push"))
                {
                    thought.how = AIVal.PUSH;
                }
                else
                {
                    thought.how = AIVal.REPLACE;
                }
                int j = 0;
                while (splitStr[i][j] < '0' || splitStr[i][j] > '9')
                {
                    j++;
                    if (j >= splitStr[i].Length)
                    {
                        thought.how = AIVal.NONE;
                        return;
                    }
                }
                if (!TryParseInt(splitStr[i].Substring(j, splitStr[i].Length - j), out thought.newAI))
                {
                    thought.how = AIVal.NONE;
                }
                nextAI.Thoughts.Add(thought);
            }
        }
        /// <summary>
        /// Builds one trigger from comma-separated tokens, and ORs each bit into events as well so
        /// the state's watch mask stays complete. A number sets EVERY with that interval, "min_max"
        /// sets RANDOM, "idN" watches game ID N, and known keywords set their event. "60,hit_wall"
        /// fires every 60 frames and on hitting a wall.
        /// </summary>
        private static void ParseWhen(string dataToParse, ref WhenData when, ref EventTime events)
        {
            when.trigger = EventTime.NEVER;
            if ((dataToParse == null) || (dataToParse.Length == 0))
            {
                return;
            }
            string[] splitStr = dataToParse.Split(',');
            for (int i = 0; i < splitStr.Length; i++)
            {
                if (splitStr[i][0] >= '0' && splitStr[i][0] <= '9')
                {
                    if (splitStr[i].Contains("_"))
                    {
                        when.trigger |= EventTime.RANDOM;
                        events |= EventTime.RANDOM;
                        string[] splitStr2 = splitStr[i].Split('_');
                        if (!TryParseInt(splitStr2[0], out when.minRan))
                        {
                            when.minRan = 0;
                        }
                        if (!TryParseInt(splitStr2[1], out when.maxRan))
                        {
                            when.maxRan = 0;
                        }
                    }
                    else
                    {
                        when.trigger |= EventTime.EVERY;
                        events |= EventTime.EVERY;
                        if (!TryParseInt(splitStr[i], out when.interval))
                        {
                            when.interval = 0;
                        }
                        when.timer = when.interval;
                    }
                }
                else if (splitStr[i][0] == 'i' && splitStr[i][1] == 'd')
                {
                    // Splitting "id12" on 'd' gives "i" and "12".
                    string[] splitStr2 = splitStr[i].Split('d');
                    when.trigger |= EventTime.ID_ACTIVATED;
                    events |= EventTime.ID_ACTIVATED;
                    if (!TryParseInt(splitStr2[1], out when.id))
                    {
                        when.id = 0;
                    }
                }
                else
                {
                    switch (splitStr[i])
                    {
                        case "start":
                            when.trigger |= EventTime.START;
                            events |= EventTime.START;
                            break;

                        case "hit_wall":
                            when.trigger |= EventTime.HIT_WALL;
                            events |= EventTime.HIT_WALL;
                            break;

                        case "hit_v_wall":
                            when.trigger |= EventTime.HIT_V_WALL;
                            events |= EventTime.HIT_V_WALL;
                            break;

                        case "hit_r_wall":
                            when.trigger |= EventTime.HIT_R_WALL;
                            events |= EventTime.HIT_R_WALL;
                            break;

                        case "cliff":
                            when.trigger |= EventTime.CLIFF;
                            events |= EventTime.CLIFF;
                            break;

                        case "see_wall":
                            when.trigger |= EventTime.SEE_WALL;
                            events |= EventTime.SEE_WALL;
                            break;

                        case "grav_flip":
                            when.trigger |= EventTime.GRAV_FLIP;
                            events |= EventTime.GRAV_FLIP;
                            break;

                        case "anim_end":
                            when.trigger |= EventTime.ANIM_END;
                            events |= EventTime.ANIM_END;
                            break;

                        case "death":
                            when.trigger |= EventTime.DEATH;
                            events |= EventTime.DEATH;
                            break;

                        case "hit_player":
                            when.trigger |= EventTime.HIT_PLAYER;
                            events |= EventTime.HIT_PLAYER;
                            break;

                        case "get_hit":
                            when.trigger |= EventTime.GET_HIT;
                            events |= EventTime.GET_HIT;
                            break;

                        case "commanded":
                            when.trigger |= EventTime.COMMANDED;
                            events |= EventTime.COMMANDED;
                            break;

                        case "tattled":
                            when.trigger |= EventTime.TATTLED;
                            events |= EventTime.TATTLED;
                            break;

                        case "freed":
                            when.trigger |= EventTime.FREED;
                            events |= EventTime.FREED;
                            break;

                        case "offlevel":
                            when.trigger |= EventTime.OFFLEVEL;
                            events |= EventTime.OFFLEVEL;
                            break;

                        case "fall":
                            when.trigger |= EventTime.FALL;
                            events |= EventTime.FALL;
                            break;

                        case "land":
                            when.trigger |= EventTime.LAND;
                            events |= EventTime.LAND;
                            break;

                        case "paused":
                            when.trigger |= EventTime.PAUSED;
                            events |= EventTime.PAUSED;
                            break;

                        case "player_jump":
                            when.trigger |= EventTime.PLAYER_JUMP;
                            events |= EventTime.PLAYER_JUMP;
                            break;

                        case "player_grav":
                            when.trigger |= EventTime.PLAYER_GRAV;
                            events |= EventTime.PLAYER_GRAV;
                            break;

                        case "player_shoot":
                            when.trigger |= EventTime.PLAYER_SHOOT;
                            events |= EventTime.PLAYER_SHOOT;
                            break;

                        case "player_kill":
                            when.trigger |= EventTime.PLAYER_KILL;
                            events |= EventTime.PLAYER_KILL;
                            break;

                        case "enemy_kill":
                            when.trigger |= EventTime.ENEMY_KILL;
                            events |= EventTime.ENEMY_KILL;
                            break;

                        case "enviro_kill":
                            when.trigger |= EventTime.ENVIRO_KILL;
                            events |= EventTime.ENVIRO_KILL;
                            break;
                    }

                }
            }
        }

        /// <summary>
        /// Invariant culture, so "1.5" parses the same on any system; a parse exception yields
        /// false with value 0.
        /// </summary>
        public static bool TryParseFloat(string data, out float value)
        {
            value = 0;
            if (data == null)
            {
                return false;
            }
            if (data.Length == 0)
            {
                return false;
            }
            try
            {
                value = Single.Parse(data, CultureInfo.InvariantCulture);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Uses the current culture; failure or exception yields false with value 0.
        /// </summary>
        public static bool TryParseInt(string data, out int value)
        {
            value = 0;
            if (data == null)
            {
                return false;
            }
            if (data.Length == 0)
            {
                return false;
            }
            try
            {
                value = Int32.Parse(data);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a PreloadedState for every enemy settings entry, with a default for every missing
        /// field. Must run once before any enemy uses settings. Every WhenData taken here stays
        /// checked out, since the templates are never freed.
        /// </summary>
        public static void PreLoadStates()
        {
            m_PreloadedStates = new Dictionary<int, PreloadedState>();
            Dictionary<int, Settings> mySettings = Game1.EnemySettings.GetObjects();
            PreloadedState preload;
            foreach (KeyValuePair<int, Settings> pair in mySettings)
            {
                preload = new PreloadedState();
                preload.state = new AIState();
                preload.state.ID = pair.Key;
                preload.state.SpriteSet = pair.Value["spriteset"];
                // Interning makes every enemy with the same sprite set share one string instance.
                preload.state.SpriteSet = string.Intern(preload.state.SpriteSet); // Next project, make our own hashtable lookup
                // for this specific case. Intern is apparently a "sin" to
                // the stylish computer science guru

                float width;
                float height;
                if (!pair.Value.TryParseFloat("width", out width))
                    // Ignoring the resolution: bounding box exists for other reasons than geometry
                    // Set x2 coordinate to x1 - (-width) = width, and vise versa for the y coordinate
                    width = 14;// So we won't confuse bounding boxes
                width /= 2; // But we'll get it closer to the correct box by halfing it
                if (!pair.Value.TryParseFloat("height", out height))
                    height = 14;
                // The box is centred horizontally with its bottom edge on the position: width 20
                // and height 30 give x from -10 to 10 and y from -30 to 0.
                preload.BoundingBox = new BoundingBox();
                preload.BoundingBox.x1 = -width;
                preload.BoundingBox.y1 = -height;
                preload.BoundingBox.x2 = width;
                preload.BoundingBox.y2 = 0;

                // Draw depth defaults to 0.5.
                if (!pair.Value.TryParseFloat("depth", out preload.state.depth))
                {
                    preload.state.depth = 0.5f;
                }
                string[] light_types = null, light_x = null, light_y = null;
                char[] commaChar = { ',' };
                string lt = pair.Value["light_type"];
                if (lt != null && lt.Length > 0)
                {
                    light_types = lt.Split(commaChar);
                }
                string lx = pair.Value["light_x"];
                if (lx != null && lx.Length > 0)
                {
                    light_x = lx.Split(commaChar);
                }
                string ly = pair.Value["light_y"];
                if (ly != null && ly.Length > 0)
                {
                    light_y = ly.Split(commaChar);
                }
                float lightX;
                float lightY;
                // light_type, light_x and light_y are parallel lists that must have equal lengths.
                // Each entry overwrites the single light, so the last one decides, and an unknown
                // type last turns the light off.
                if (light_types != null && light_x != null && light_y != null && light_types.Length == light_x.Length
                    && light_types.Length == light_y.Length)
                {
                    for (int x2 = 0; x2 < light_types.Length; x2++)
                    {
                        LightingModel.LightingType type = LightingModel.LightingType.None;
                        if (light_types[x2] == "spotlight")
                        {
                            type = LightingModel.LightingType.Spotlight;
                        }
                        else if (light_types[x2] == "horizontal_cone")
                        {
                            type = LightingModel.LightingType.HorizontalCone;
                        }
                        else if (light_types[x2] == "vertical_cone")
                        {
                            type = LightingModel.LightingType.VerticalCone;
                        }
                        if (type != LightingModel.LightingType.None)
                        {
                            if (!TryParseFloat(light_x[x2], out lightX))
                            {
                                lightX = 0.0f;
                            }
                            if (!TryParseFloat(light_y[x2], out lightY))
                            {
                                lightY = 0.0f;
                            }
                            preload.Light.shine = true;
                            preload.Light.xPos = lightX;
                            preload.Light.yPos = lightY;
                            preload.Light.type = type;
                        }
                        else
                        {
                            preload.Light.shine = false;
                        }
                    }
                }
                if (!pair.Value.TryParseInt("health", out preload.Health))
                {
                    preload.Health = 0;
                }
                // Only "yes" makes the enemy forget damage taken when it switches to this state.
                if (pair.Value["health_reset"] == "yes")
                {
                    preload.state.HealthReset = true;
                }
                else
                {
                    preload.state.HealthReset = false; // trigger a reset if supposed, but don't allow
                    // texts to trigger a reset...
                }
                preload.state.GetHitSound = true;
                if (!pair.Value.TryParseInt("damage", out preload.state.Damage))
                {
                    preload.state.Damage = 0;
                }
                if (!pair.Value.TryParseInt("spike_damage", out preload.state.SpikeDamage))
                {
                    preload.state.SpikeDamage = 0;
                }
                // "no" makes the enemy non-solid, "always" adds IsAlwaysSolid, and anything else
                // is plain solid.
                preload.Solid = true;
                preload.state.IsAlwaysSolid = false;
                if (pair.Value["solid"] == "no")
                {
                    preload.Solid = false;
                }
                else if (pair.Value["solid"] == "always")
                {
                    preload.state.IsAlwaysSolid = true;
                }
                if (pair.Value["hit_enemies"] == "yes")
                {
                    preload.state.HitEnemies = true;
                }
                else
                {
                    preload.state.HitEnemies = false;
                }
                if (pair.Value["hit_blocks"] == "yes")
                {
                    preload.state.HitBlocks = true;
                }
                else
                {
                    preload.state.HitBlocks = false;
                }
                // Entries are "player", a single id, or an inclusive "a_b" range: "player,3_5"
                // gives -1, 3, 4 and 5.
                if (preload.state.Immunities == null)
                {
                    preload.state.Immunities = new List<int>();
                }
                preload.state.Immunities.Clear();
                string[] impSplit = pair.Value["immune"].Split(',');
                for (int i = 0; i < impSplit.Length; i++)
                {
                    if (impSplit[i] == "player")
                    {
                        preload.state.Immunities.Add(PLAYER_ID);
                    }
                    else if (impSplit[i].Contains("_"))
                    {
                        string[] immunitySplit2 = impSplit[i].Split('_');
                        int a, b;
                        if (TryParseInt(immunitySplit2[0], out a))
                        {
                            if (TryParseInt(immunitySplit2[1], out b))
                            {
                                for (int v = a; v <= b; v++)
                                {
                                    preload.state.Immunities.Add(v);
                                }
                            }
                        }
                    }
                    else
                    {
                        int immuneId;
                        if (TryParseInt(impSplit[i], out immuneId))
                        {
                            preload.state.Immunities.Add(immuneId);
                        }
                    }
                }



                if (preload.state.Vulnerabilities == null)
                {
                    preload.state.Vulnerabilities = new List<Vuln>();
                }
                preload.state.Vulnerabilities.Clear();
                // Entries are "id:multiplier", "a_b:multiplier" or "player:multiplier"; entries
                // without a colon, or with an unreadable multiplier, are skipped.
                string[] vulnSplit = pair.Value["vulnerable"].Split(',');
                for (int u = 0; u < vulnSplit.Length; u++)
                {
                    if (vulnSplit[u].Contains(":"))
                    {
                        if (vulnSplit[u].Contains("player"))
                        {
                            string[] vulnParams = vulnSplit[u].Split(':');
                            Vuln v;
                            v.id = PLAYER_ID;
                            if (TryParseInt(vulnParams[1], out v.multiplier))
                            {
                                preload.state.Vulnerabilities.Add(v);
                            }
                        }
                        else
                        {
                            string[] vulnParams = vulnSplit[u].Split(':');
                            Vuln v;
                            if (TryParseInt(vulnParams[1], out v.multiplier))
                            {
                                if (vulnParams[0].Contains("_"))
                                {
                                    string[] vulnSplit2 = vulnParams[0].Split('_');
                                    int a, b;
                                    if (TryParseInt(vulnSplit2[0], out a))
                                    {
                                        if (TryParseInt(vulnSplit2[1], out b))
                                        {
                                            for (int r = a; r <= b; r++)
                                            {
                                                v.id = r;
                                                preload.state.Vulnerabilities.Add(v);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    if (TryParseInt(vulnParams[0], out v.id))
                                    {
                                        preload.state.Vulnerabilities.Add(v);
                                    }
                                }
                            }
                        }
                    }
                }




                if (preload.state.NoCollide == null)
                {
                    preload.state.NoCollide = new List<int>();
                }
                preload.state.NoCollide.Clear();
                preload.state.Recoil = false;
                preload.state.ThroughPlats = false;
                preload.state.ThroughWalls = false;
                // Besides ids, ranges and "player", the keywords "recoil", "walls" and "platform"
                // set flags instead of list entries.
                string[] noSplit = pair.Value["no_collide"].Split(',');
                for (int i = 0; i < noSplit.Length; i++)
                {
                    if (noSplit[i] == "player")
                    {
                        preload.state.NoCollide.Add(PLAYER_ID);
                    }
                    else if (noSplit[i] == "recoil")
                    {
                        preload.state.Recoil = true;
                    }
                    else if (noSplit[i] == "walls")
                    {
                        preload.state.ThroughWalls = true;
                    }
                    else if (noSplit[i] == "platform")
                    {
                        preload.state.ThroughPlats = true;
                    }
                    else if (noSplit[i].Contains("_"))
                    {
                        string[] noSplit2 = noSplit[i].Split('_');
                        int a, b;
                        if (TryParseInt(noSplit2[0], out a))
                        {
                            if (TryParseInt(noSplit2[1], out b))
                            {
                                for (int j = a; j <= b; j++)
                                {
                                    preload.state.NoCollide.Add(j);
                                }
                            }
                        }
                    }
                    else
                    {
                        int noCollideId;
                        if (TryParseInt(noSplit[i], out noCollideId))
                        {
                            preload.state.NoCollide.Add(noCollideId);
                        }

                    }
                }
                // Speeds are a single value or a "min_max" range, and a missing value gives 0; the
                // same pattern repeats for vy and vr.
                if (pair.Value["vx"].Contains("_"))
                {
                    string[] vxSplit = pair.Value["vx"].Split('_');
                    if (!TryParseFloat(vxSplit[0], out preload.state.SettingsVXMin))
                    {
                        preload.state.SettingsVXMin = 0;
                    }
                    if (!TryParseFloat(vxSplit[1], out preload.state.SettingsVXMax))
                    {
                        preload.state.SettingsVXMax = 0;
                    }
                }
                else
                {
                    if (!pair.Value.TryParseFloat("vx", out preload.state.SettingsVXMin))
                    {
                        preload.state.SettingsVXMin = preload.state.SettingsVXMax = 0;
                    }
                    else
                    {
                        preload.state.SettingsVXMax = preload.state.SettingsVXMin;
                    }
                }
                if (pair.Value["vy"].Contains("_"))
                {
                    string[] vySplit = pair.Value["vy"].Split('_');
                    if (!TryParseFloat(vySplit[0], out preload.state.SettingsVYMin))
                    {
                        preload.state.SettingsVYMin = 0;
                    }
                    if (!TryParseFloat(vySplit[1], out preload.state.SettingsVYMax))
                    {
                        preload.state.SettingsVYMax = 0;
                    }
                }
                else
                {
                    if (!pair.Value.TryParseFloat("vy", out preload.state.SettingsVYMin))
                    {
                        preload.state.SettingsVYMin = preload.state.SettingsVYMax = 0;
                    }
                    else
                    {
                        preload.state.SettingsVYMax = preload.state.SettingsVYMin;
                    }
                }
                if (pair.Value["vr"].Contains("_"))
                {
                    string[] vrSplit = pair.Value["vr"].Split('_');
                    if (!TryParseFloat(vrSplit[0], out preload.state.SettingsVRMin))
                    {
                        preload.state.SettingsVRMin = 0;
                    }
                    if (!TryParseFloat(vrSplit[1], out preload.state.SettingsVRMax))
                    {
                        preload.state.SettingsVRMax = 0;
                    }

                }
                else
                {
                    if (!pair.Value.TryParseFloat("vr", out preload.state.SettingsVRMin))
                    {
                        preload.state.SettingsVRMin = preload.state.SettingsVRMax = 0;
                    }
                    else
                    {
                        preload.state.SettingsVRMax = preload.state.SettingsVRMin;
                    }
                }
                if (!pair.Value.TryParseFloat("ax", out preload.state.SettingsAX))
                {
                    preload.state.SettingsAX = 0;
                }
                if (!pair.Value.TryParseFloat("ay", out preload.state.SettingsAY))
                {
                    preload.state.SettingsAY = 0;
                }
                if (!pair.Value.TryParseFloat("ar", out preload.state.SettingsAR))
                {
                    preload.state.SettingsAR = 0;
                }
                if (!pair.Value.TryParseFloat("max_speed", out preload.state.MaxVelocity))
                {
                    preload.state.MaxVelocity = 0.0f;
                }
                if (!pair.Value.TryParseFloat("rotation_offset_x", out preload.state.rotOff.x))
                {
                    preload.state.rotOff.x = 0;
                }
                if (!pair.Value.TryParseFloat("rotation_offset_y", out preload.state.rotOff.y))
                {
                    preload.state.rotOff.y = 0;
                }
                string overrideStr = pair.Value["override_dir"];
                switch (overrideStr)
                {
                    case "yes":
                        {
                            preload.Override_Dir = true;
                            break;
                        }
                    default:
                        {
                            preload.Override_Dir = false;
                            break;
                        }
                }
                // Sets floating, reversed gravity and gravity-driven flipping together. "none"
                // floats, "up" and "invert" reverse gravity, and "ceiling" and "bizarre" float
                // reversed. The default, like "up", flips with gravity regions but without
                // reversed gravity.
                string fallType = pair.Value["fall"];
                switch (fallType)
                {
                    case "up":
                        {
                            preload.Floating = false;
                            preload.GravEffectVFlip = true;
                            preload.ReversedGravity = true;
                            break;
                        }
                    case "none":
                        {
                            preload.Floating = true;
                            preload.GravEffectVFlip = false;
                            preload.ReversedGravity = false;
                            break;
                        }
                    case "flip":
                        {
                            preload.Floating = true;
                            preload.GravEffectVFlip = true;
                            preload.ReversedGravity = false;
                            break;
                        }
                    case "no_flip":
                        {
                            preload.Floating = false;
                            preload.GravEffectVFlip = false;
                            preload.ReversedGravity = false;
                            break;
                        }
                    case "invert":
                        {
                            preload.Floating = false;
                            preload.GravEffectVFlip = false;
                            preload.ReversedGravity = true;
                            break;
                        }
                    case "ceiling":
                        {
                            preload.Floating = true;
                            preload.GravEffectVFlip = false;
                            preload.ReversedGravity = true;
                            break;
                        }
                    case "bizarre":
                        {
                            preload.Floating = true;
                            preload.GravEffectVFlip = true;
                            preload.ReversedGravity = true;
                            break;
                        }
                    default:
                        {
                            preload.Floating = false;
                            preload.GravEffectVFlip = true;
                            preload.ReversedGravity = false;
                            break;
                        }
                }

                if (pair.Value["relative_x"].Contains("_"))
                {
                    string[] xSplit = pair.Value["relative_x"].Split('_');
                    float x;
                    if (!TryParseFloat(xSplit[0], out x))
                    {
                        x = 0.0f;
                    }
                    float x2;
                    if (!TryParseFloat(xSplit[1], out x2))
                    {
                        x2 = 0.0f;
                    }
                    preload.Offset.xMin = x;
                    preload.Offset.xMax = x2;
                }
                else
                {
                    float x;
                    if (pair.Value.TryParseFloat("relative_x", out x))
                    {
                        preload.Offset.xMin = x;
                        preload.Offset.xMax = preload.Offset.xMin;
                    }
                }
                if (pair.Value["relative_y"].Contains("_"))
                {
                    // A half of a y range that fails to parse becomes -1, while a failed x half
                    // becomes 0.
                    string[] splitStr = pair.Value["relative_y"].Split('_');
                    float y;
                    if (!TryParseFloat(splitStr[0], out y))
                    {
                        y = -1;
                    }
                    float y2;
                    if (!TryParseFloat(splitStr[1], out y2))
                    {
                        y2 = -1;
                    }
                    preload.Offset.yMin = y;
                    preload.Offset.yMax = y2;
                }
                else
                {
                    float y;
                    if (pair.Value.TryParseFloat("relative_y", out y))
                    {
                        preload.Offset.yMin = y;
                        preload.Offset.yMax = preload.Offset.yMin;
                    }
                }
                switch (pair.Value["seek_player"])
                {
                    case "yes":
                        {
                            preload.state.Movement.seekPlayer = true;
                            break;
                        }
                    default:
                        {
                            preload.state.Movement.seekPlayer = false;
                            break;
                        }
                }

                if (!pair.Value.TryParseFloat("max_turn", out preload.state.Movement.maxFlyingTurn))
                {
                    preload.state.Movement.maxFlyingTurn = 0;
                }
                NormalizeAngle(ref preload.state.Movement.maxFlyingTurn);
                // A turn limit of 0 or missing becomes 360, so a seeking flyer can turn straight
                // to the player.
                if (preload.state.Movement.maxFlyingTurn == 0)
                {
                    preload.state.Movement.maxFlyingTurn = 360; // Easy sanity check
                }
                if (!pair.Value.TryParseFloat("left_offset", out preload.state.Movement.leftBounds))
                {
                    preload.state.Movement.leftBounds = -1;
                    // Pacing will be determinable based solely on the bounding conditions starting off
                    // with their current value
                }
                preload.state.Movement.leftBounds *= -1;

                if (!pair.Value.TryParseFloat("right_offset", out preload.state.Movement.rightBounds))
                {
                    preload.state.Movement.rightBounds = -1;
                }
                if (preload.state.Movement.leftBounds <= preload.state.Movement.rightBounds)
                {
                    preload.state.Movement.pacing = true;
                }
                else
                {
                    preload.state.Movement.pacing = false;
                }

                if (!pair.Value.TryParseFloat("up_offset", out preload.state.Movement.upBounds))
                {
                    preload.state.Movement.upBounds = -1;
                }
                preload.state.Movement.upBounds *= -1;

                if (!pair.Value.TryParseFloat("down_offset", out preload.state.Movement.downBounds))
                {
                    preload.state.Movement.downBounds = -1;
                }
                if (preload.state.Movement.upBounds <= preload.state.Movement.downBounds)
                {
                    preload.state.Movement.vPacing = true;
                }
                else
                {
                    preload.state.Movement.vPacing = false;
                }


                if (!pair.Value.TryParseFloat("counter_offset", out preload.state.Movement.counterBounds))
                {
                    preload.state.Movement.counterBounds = -1;
                }
                preload.state.Movement.counterBounds *= -1;
                if (!pair.Value.TryParseFloat("clock_offset", out preload.state.Movement.clockBounds))
                {
                    preload.state.Movement.clockBounds = -1;
                }
                if (preload.state.Movement.counterBounds <= preload.state.Movement.clockBounds)
                {
                    preload.state.Movement.rPacing = true;
                }
                else
                {
                    preload.state.Movement.rPacing = false;
                }
                preload.state.Movement.downward = preload.state.Movement.rightward = preload.state.Movement.clockwise = true;

                // Tiles in the settings become pixels here.
                if (!pair.Value.TryParseFloat("react_at", out preload.state.Reaction.reactAt))
                {
                    preload.state.Reaction.reactAt = 0;
                }
                // According to the level editor,
                preload.state.Reaction.reactAt *= Room.TILE_SIZE;
                ParseAI(pair.Value["react_ai"], ref preload.state.Reaction.reactAI);

                preload.state.Vision.blind = false;
                preload.state.Vision.omni = false;
                // "a_b" gives a cone, a single number a one-angle cone, "all" or "omni" all-round
                // vision, and anything else blindness.
                if (pair.Value["vision"].Contains("_"))
                {
                    string[] splitStr = pair.Value["vision"].Split('_');
                    if (!TryParseFloat(splitStr[0], out preload.state.Vision.startAngle))
                    {
                        preload.state.Vision.blind = true;
                    }
                    if (!TryParseFloat(splitStr[1], out preload.state.Vision.endAngle))
                    {
                        preload.state.Vision.blind = true;
                    }
                    NormalizeAngle(ref preload.state.Vision.startAngle);
                    NormalizeAngle(ref preload.state.Vision.endAngle);
                }
                else
                {
                    if (!pair.Value.TryParseFloat("vision", out preload.state.Vision.startAngle))
                    {
                        switch (pair.Value["vision"])
                        {
                            case "all":
                            case "omni":
                                {
                                    preload.state.Vision.omni = true;
                                    break;
                                }
                            default:
                                {
                                    preload.state.Vision.blind = true;
                                    break;
                                }
                        }
                    }
                    else
                    {
                        NormalizeAngle(ref preload.state.Vision.startAngle);
                        preload.state.Vision.endAngle = preload.state.Vision.startAngle;
                    }
                }
                preload.state.Vision.minStartAngle = preload.state.Vision.maxStartAngle = preload.state.Vision.startAngle;
                preload.state.Vision.rotatePerFrame = 0;

                if (!preload.state.Vision.blind && !preload.state.Vision.omni)
                {
                    float clock;
                    float counter;
                    int scanCycleFrame;
                    // A sweep needs all three scan settings and a non-zero cycle: start 90, clock
                    // 30, counter 30 and a cycle of 120 frames give 60 to 120 at 1 degree per
                    // frame, out and back in 120 frames.
                    if (!pair.Value.TryParseFloat("vision_scan_clock", out clock) ||
                        !pair.Value.TryParseFloat("vision_scan_counter", out counter) ||
                        !pair.Value.TryParseInt("vision_scan_cycle", out scanCycleFrame) ||
                        scanCycleFrame == 0)
                    {
                        preload.state.Vision.rotatePerFrame = 0;
                    }
                    else
                    {
                        preload.state.Vision.minStartAngle = preload.state.Vision.startAngle - counter;
                        preload.state.Vision.maxStartAngle = preload.state.Vision.startAngle + clock;
                        preload.state.Vision.rotatePerFrame = (preload.state.Vision.maxStartAngle - preload.state.Vision.minStartAngle) * 2 / scanCycleFrame;
                        preload.state.Vision.rotateClock = true;
                    }
                }

                preload.state.Vision.sawYou = false;
                preload.state.Reaction.distMod = ComparisonType.NONE;
                if (pair.Value["dist_mod"].Contains("="))
                {
                    preload.state.Reaction.distMod |= ComparisonType.EQUAL;
                }
                if (pair.Value["dist_mod"].Contains(">"))
                {
                    preload.state.Reaction.distMod |= ComparisonType.GREATER;
                }
                if (pair.Value["dist_mod"].Contains("<"))
                {
                    preload.state.Reaction.distMod |= ComparisonType.LESS;
                }
                if (pair.Value["dist_mod"].Contains("!"))
                {
                    preload.state.Reaction.distMod |= ComparisonType.NOT;
                }

                // Each trigger gets its own pooled WhenData, and its bits also go into the state's
                // watch mask.
                preload.state.Collision.when = GetWhenDataFromPool();
                ParseWhen(pair.Value["collision_check_when"], ref preload.state.Collision.when, ref preload.state.EventsToWatchFor);

                preload.state.Tint.when = GetWhenDataFromPool();
                ParseWhen(pair.Value["tint_when"], ref preload.state.Tint.when, ref preload.state.EventsToWatchFor);
                // Channels default to 255; the byte cast keeps only the low 8 bits, so 300 becomes
                // 44.
                preload.state.Tint.red = preload.state.Tint.green = preload.state.Tint.blue = 255;
                int param;
                if (pair.Value.TryParseInt("tint_r", out param))
                    preload.state.Tint.red = (byte)param;
                if (pair.Value.TryParseInt("tint_g", out param))
                    preload.state.Tint.green = (byte)param;
                if (pair.Value.TryParseInt("tint_b", out param))
                    preload.state.Tint.blue = (byte)param;

                preload.state.Report.when = GetWhenDataFromPool();
                ParseWhen(pair.Value["report_when"], ref preload.state.Report.when, ref preload.state.EventsToWatchFor);
                preload.state.Report.data = pair.Value["report_what"];

                preload.state.Report2.when = GetWhenDataFromPool();
                ParseWhen(pair.Value["report_when_2"], ref preload.state.Report2.when, ref preload.state.EventsToWatchFor);
                preload.state.Report2.data = pair.Value["report_what_2"];

                preload.state.Report3.when = GetWhenDataFromPool();
                ParseWhen(pair.Value["report_when_3"], ref preload.state.Report3.when, ref preload.state.EventsToWatchFor);
                preload.state.Report3.data = pair.Value["report_what_3"];

                // A list of ids separated by commas, or one id; unreadable entries are skipped.
                preload.state.Shooting.what = new List<int>();
                if (pair.Value["shoot_what"].Contains(","))
                {
                    string[] whatSplit = pair.Value["shoot_what"].Split(',');
                    foreach (string s in whatSplit)
                    {
                        int enemyId = 0;
                        if (TryParseInt(s, out enemyId))
                        {
                            preload.state.Shooting.what.Add(enemyId);
                        }
                    }
                }
                else
                {
                    if (pair.Value.TryParseInt("shoot_what", out param))
                        preload.state.Shooting.what.Add(param);
                }
                preload.state.Shooting.when = GetWhenDataFromPool();
                ParseWhen(pair.Value["shoot_when"], ref preload.state.Shooting.when, ref preload.state.EventsToWatchFor);
                preload.state.Shooting.minRanAngle = preload.state.Shooting.maxRanAngle = preload.state.Shooting.where = -1.0f;
                if (pair.Value["shoot_where"].Contains("_"))
                {
                    string[] whereSplit2 = pair.Value["shoot_where"].Split('_');
                    if (!TryParseFloat(whereSplit2[0], out preload.state.Shooting.minRanAngle)) preload.state.Shooting.minRanAngle = preload.state.Shooting.maxRanAngle = preload.state.Shooting.where = -1.0f;
                    if (!TryParseFloat(whereSplit2[1], out preload.state.Shooting.maxRanAngle)) preload.state.Shooting.minRanAngle = preload.state.Shooting.maxRanAngle = preload.state.Shooting.where = -1.0f;
                }
                else
                {
                    if (!pair.Value.TryParseFloat("shoot_where", out preload.state.Shooting.where)) preload.state.Shooting.minRanAngle =
                        preload.state.Shooting.maxRanAngle = preload.state.Shooting.where = -1.0f;
                }
                preload.state.Death.when = GetWhenDataFromPool();
                ParseWhen(pair.Value["die_when"], ref preload.state.Death.when, ref preload.state.EventsToWatchFor);
                ParseAI(pair.Value["death_ai"], ref preload.state.Death.nextAI);

                // An empty death_sound turns the explosion off; any other value enables the same
                // "explosion" effect in Die.
                if (pair.Value["death_sound"] == "")
                {
                    preload.state.ExplodeSound = false;
                }
                else
                {
                    preload.state.ExplodeSound = true;
                }

                preload.state.Sound.when = GetWhenDataFromPool();
                ParseWhen(pair.Value["sound_when"], ref preload.state.Sound.when, ref preload.state.EventsToWatchFor);
                preload.state.Sound.what = pair.Value["sound_what"];

                preload.state.Rumble.when = GetWhenDataFromPool();
                ParseWhen(pair.Value["rumble_when"], ref preload.state.Rumble.when, ref preload.state.EventsToWatchFor);
                preload.state.Rumble.what = pair.Value["rumble_what"];



                preload.state.FlipGrav.when = GetWhenDataFromPool();
                ParseWhen(pair.Value["grav_when"], ref preload.state.FlipGrav.when, ref preload.state.EventsToWatchFor);

                preload.state.AIChange.when = GetWhenDataFromPool();
                ParseWhen(pair.Value["ai_when"], ref preload.state.AIChange.when, ref preload.state.EventsToWatchFor);
                ParseAI(pair.Value["next_ai"], ref preload.state.AIChange.nextAI);

                preload.state.AIChange2.when = GetWhenDataFromPool();
                ParseWhen(pair.Value["ai_when_2"], ref preload.state.AIChange2.when, ref preload.state.EventsToWatchFor);
                ParseAI(pair.Value["next_ai_2"], ref preload.state.AIChange2.nextAI);

                preload.state.JumpingData.when = GetWhenDataFromPool();
                ParseWhen(pair.Value["jump_when"], ref preload.state.JumpingData.when, ref preload.state.EventsToWatchFor);
                if (pair.Value["jump_vy"].Contains("_"))
                {
                    string[] splitStr = pair.Value["jump_vy"].Split('_');
                    if (!TryParseFloat(splitStr[0], out preload.state.JumpingData.minVY))
                    {
                        preload.state.JumpingData.minVY = preload.state.JumpingData.maxVY = 0.0f;
                    }
                    if (!TryParseFloat(splitStr[1], out preload.state.JumpingData.maxVY))
                    {
                        preload.state.JumpingData.minVY = preload.state.JumpingData.maxVY = 0.0f;
                    }
                }
                else if (pair.Value["jump_vy"].Contains("player"))
                {
                    // "player" uses the player's jump speed, upward.
                    preload.state.JumpingData.minVY = preload.state.JumpingData.maxVY = -Config.JumpSpeed;
                }
                else
                {
                    if (!pair.Value.TryParseFloat("jump_vy", out preload.state.JumpingData.minVY))
                    {
                        preload.state.JumpingData.minVY = preload.state.JumpingData.maxVY = 0.0f;
                    }
                    else
                    {
                        preload.state.JumpingData.maxVY = preload.state.JumpingData.minVY;
                    }
                }
                if (pair.Value["jump_time"].Contains("_"))
                {
                    string[] splitStr = pair.Value["jump_time"].Split('_');
                    // An unreadable jump time disables the jump trigger.
                    if (!TryParseInt(splitStr[0], out preload.state.JumpingData.minTime))
                    {
                        preload.state.JumpingData.when.trigger = EventTime.NEVER;
                    }
                    if (!TryParseFloat(splitStr[1], out preload.state.JumpingData.maxTime))
                    {
                        preload.state.JumpingData.when.trigger = EventTime.NEVER;
                    }
                }
                else if (pair.Value["jump_time"].Contains("player"))
                {
                    // The -1 markers make Jump use the player's jump length.
                    preload.state.JumpingData.minTime = -1;
                    preload.state.JumpingData.maxTime = -1.0f;
                }
                else
                {
                    if (!pair.Value.TryParseInt("jump_time", out preload.state.JumpingData.minTime))
                    {
                        preload.state.JumpingData.minTime = 0;
                        preload.state.JumpingData.maxTime = 0.0f;
                    }
                    else
                    {
                        preload.state.JumpingData.maxTime = preload.state.JumpingData.minTime;
                    }
                }

                preload.state.HTurn.ranWhen = GetWhenDataFromPool();
                ParseWhen(pair.Value["ran_hdir_when"], ref preload.state.HTurn.ranWhen, ref preload.state.EventsToWatchFor);
                preload.state.HTurn.when = GetWhenDataFromPool();
                ParseWhen(pair.Value["hturn_when"], ref preload.state.HTurn.when, ref preload.state.EventsToWatchFor);

                preload.state.VTurn.when = GetWhenDataFromPool();
                ParseWhen(pair.Value["vturn_when"], ref preload.state.VTurn.when, ref preload.state.EventsToWatchFor);

                preload.state.RTurn.when = GetWhenDataFromPool();
                ParseWhen(pair.Value["rturn_when"], ref preload.state.RTurn.when, ref preload.state.EventsToWatchFor);
                if (!pair.Value.TryParseFloat("vflip_offset", out preload.state.VFlipOffset))
                {
                    preload.state.VFlipOffset = 0;
                }
                if (!pair.Value.TryParseFloat("hflip_offset", out preload.state.HFlipOffset))
                {
                    preload.state.HFlipOffset = 0;
                }

                preload.state.Rotation.when = GetWhenDataFromPool();
                ParseWhen(pair.Value["rotate_when"], ref preload.state.Rotation.when, ref preload.state.EventsToWatchFor);
                // Amplitude defaults to 1 (no scaling) and strength to 0 (keep the current speed).
                if (!TryParseFloat(pair.Value["rotate_amplitude"], out preload.state.Rotation.amplitude))
                {
                    preload.state.Rotation.amplitude = 1.0f;
                }
                if (!TryParseFloat(pair.Value["rotate_strength"], out preload.state.Rotation.strength))
                {
                    preload.state.Rotation.strength = 0.0f;
                }
                if (pair.Value["rotate_angle"].Contains("_"))
                {
                    string[] splitStr = pair.Value["rotate_angle"].Split('_');
                    if (!TryParseFloat(splitStr[0], out preload.state.Rotation.minAngleChange))
                    {
                        // An unreadable angle change disables the rotate trigger.
                        preload.state.Rotation.when.trigger = EventTime.NEVER;
                    }
                    if (!TryParseFloat(splitStr[1], out preload.state.Rotation.maxAngleChange))
                    {
                        preload.state.Rotation.when.trigger = EventTime.NEVER;
                    }
                    NormalizeAngle(ref preload.state.Rotation.minAngleChange);
                    NormalizeAngle(ref preload.state.Rotation.maxAngleChange);
                }
                else
                {
                    if (!pair.Value.TryParseFloat("rotate_angle", out preload.state.Rotation.minAngleChange))
                    {
                        preload.state.Rotation.when.trigger = EventTime.NEVER;
                    }
                    else
                    {
                        NormalizeAngle(ref preload.state.Rotation.minAngleChange);
                        preload.state.Rotation.maxAngleChange = preload.state.Rotation.minAngleChange;
                    }
                }
                if (pair.Value["rotate_between"].Contains("_"))
                {
                    string[] splitStr = pair.Value["rotate_between"].Split('_');
                    if (!TryParseFloat(splitStr[0], out preload.state.Rotation.minAngle))
                    {
                        preload.state.Rotation.when.trigger = EventTime.NEVER;
                    }
                    if (!TryParseFloat(splitStr[1], out preload.state.Rotation.maxAngle))
                    {
                        preload.state.Rotation.when.trigger = EventTime.NEVER;
                    }
                    NormalizeAngle(ref preload.state.Rotation.minAngle);
                    NormalizeAngle(ref preload.state.Rotation.maxAngle);
                }
                else
                {
                    if (!pair.Value.TryParseFloat("rotate_between", out preload.state.Rotation.minAngle))
                    {
                        // Without a window the heading may take any angle.
                        preload.state.Rotation.minAngle = 0;
                        preload.state.Rotation.maxAngle = 360;
                    }
                    else
                    {
                        NormalizeAngle(ref preload.state.Rotation.minAngle);
                        preload.state.Rotation.maxAngle = preload.state.Rotation.minAngle;
                    }
                }
                // "count" is tested before "clock" because "counterclockwise" also contains
                // "clock"; anything else means random.
                if (pair.Value["rotate_direction"].Contains("count"))
                {
                    preload.state.Rotation.dir = Direction.COUNTERCLOCKWISE;
                }
                else if (pair.Value["rotate_direction"].Contains("clock"))
                {
                    preload.state.Rotation.dir = Direction.CLOCKWISE;
                }
                else if (pair.Value["rotate_direction"].Contains("cycle"))
                {
                    preload.state.Rotation.dir = Direction.CYCLE;
                }
                else
                {
                    preload.state.Rotation.dir = Direction.RANDOM;
                }
                switch (pair.Value["rotate_sprite"])
                {
                    case "rotation":
                        {
                            preload.state.Rotation.rotSprite = RotationType.ROTATION;
                            break;
                        }
                    case "direction":
                        {
                            preload.state.Rotation.rotSprite = RotationType.DIRECTION;
                            break;
                        }
                    case "both":
                        {
                            preload.state.Rotation.rotSprite = RotationType.ROTATION | RotationType.DIRECTION;
                            break;
                        }
                    default:
                        {
                            preload.state.Rotation.rotSprite = RotationType.NONE;
                            break;
                        }
                }
                // Child ids separated by commas, with inclusive "a_b" ranges; the list stays null
                // when there are none.
                string[] subSplit = pair.Value["sub_ids"].Split(',');
                for (int i = 0; i < subSplit.Length; i++)
                {
                    if (subSplit[i].Contains("_"))
                    {
                        string[] subSplit2 = subSplit[i].Split('_');
                        int a, b;
                        if (TryParseInt(subSplit2[0], out a))
                        {
                            if (TryParseInt(subSplit2[1], out b))
                            {
                                for (int j = a; j <= b; j++)
                                {
                                    if (preload.Children.IDs == null)
                                    {
                                        preload.Children.IDs = new List<int>();
                                    }
                                    preload.Children.IDs.Add(j);
                                }
                            }
                        }
                    }
                    else
                    {
                        int childId;
                        if (TryParseInt(subSplit[i], out childId))
                        {
                            if (preload.Children.IDs == null)
                            {
                                preload.Children.IDs = new List<int>();
                            }
                            preload.Children.IDs.Add(childId);
                        }
                    }
                }

                preload.Children.when = GetWhenDataFromPool();
                ParseWhen(pair.Value["command_when"], ref preload.Children.when, ref preload.state.EventsToWatchFor);
                preload.Parent.when = GetWhenDataFromPool();
                ParseWhen(pair.Value["tattle_when"], ref preload.Parent.when, ref preload.state.EventsToWatchFor);
                ParseAI(pair.Value["free_ai"], ref preload.Parent.freeAI);
                ParseAI(pair.Value["tattle_ai"], ref preload.Parent.tattleAI);
                ParseAI(pair.Value["command_ai"], ref preload.Parent.commandAI);

                // Percentages become fractions: 50 gives 0.5, and missing means the child follows
                // the parent fully.
                if (!TryParseFloat(pair.Value["parent_x_weight"], out preload.Parent.xMoveWeight))
                {
                    preload.Parent.xMoveWeight = 1.0f;
                }
                else
                {
                    preload.Parent.xMoveWeight /= 100;
                }
                if (!TryParseFloat(pair.Value["parent_y_weight"], out preload.Parent.yMoveWeight))
                {
                    preload.Parent.yMoveWeight = 1.0f;
                }
                else
                {
                    preload.Parent.yMoveWeight /= 100;
                }
                if (!TryParseFloat(pair.Value["parent_r_weight"], out preload.Parent.rMoveWeight))
                {
                    preload.Parent.rMoveWeight = 1.0f;
                }
                else
                {
                    preload.Parent.rMoveWeight /= 100;
                }

                if (!TryParseInt(pair.Value["parent_move_delay"], out preload.state.moveDelay))
                {
                    preload.state.moveDelay = 0;
                }
                switch (pair.Value["take_damage"])
                {
                    case "parent":
                        {
                            preload.state.TakeDamage = TakeDamage.PARENT;
                            break;
                        }
                    case "child":
                        {
                            preload.state.TakeDamage = TakeDamage.CHILDREN;
                            break;
                        }
                    default:
                        {
                            preload.state.TakeDamage = TakeDamage.SELF;
                            break;
                        }
                }
                // Percentages become fractions, as for the parent weights.
                if (!TryParseFloat(pair.Value["player_x_weight"], out preload.state.PlayerMovement.xWeight))
                {
                    preload.state.PlayerMovement.xWeight = 0;
                }
                else
                {
                    preload.state.PlayerMovement.xWeight = preload.state.PlayerMovement.xWeight / 100; // convert from percent
                }
                if (!TryParseFloat(pair.Value["player_y_weight"], out preload.state.PlayerMovement.yWeight))
                {
                    preload.state.PlayerMovement.yWeight = 0;
                }
                else
                {
                    preload.state.PlayerMovement.yWeight = preload.state.PlayerMovement.yWeight / 100; // convert from percent
                }
                if (!TryParseFloat(pair.Value["camera_x_weight"], out preload.state.CameraMovement.xWeight))
                {
                    preload.state.CameraMovement.xWeight = 0;
                }
                else
                {
                    preload.state.CameraMovement.xWeight = preload.state.CameraMovement.xWeight / 100; // convert from percent
                }
                if (!TryParseFloat(pair.Value["camera_y_weight"], out preload.state.CameraMovement.yWeight))
                {
                    preload.state.CameraMovement.yWeight = 0;
                }
                else
                {
                    preload.state.CameraMovement.yWeight = preload.state.CameraMovement.yWeight / 100; // convert from percent
                }
                // Added in AnimTypes order, since that enum indexes this list.
                preload.state.AnimHandler.anims = new List<string>();
                preload.state.AnimHandler.anims.Clear();
                preload.state.AnimHandler.anims.Add(pair.Value["start_anim"]);
                preload.state.AnimHandler.anims.Add(pair.Value["idle_anim"]);
                preload.state.AnimHandler.anims.Add(pair.Value["walk_anim"]);
                preload.state.AnimHandler.anims.Add(pair.Value["fall_anim"]);
                preload.state.AnimHandler.anims.Add(pair.Value["jump_anim"]);
                preload.state.AnimHandler.anims.Add(pair.Value["shoot_anim"]);
                preload.state.AnimHandler.anims.Add(pair.Value["die_anim"]);
                preload.state.AnimHandler.anims.Add(pair.Value["grav_anim"]);
                preload.state.AnimHandler.anims.Add(pair.Value["hturn_anim"]);
                preload.state.AnimHandler.anims.Add(pair.Value["vturn_anim"]);
                preload.state.AnimHandler.anims.Add(pair.Value["rturn_anim"]);
                preload.state.AnimHandler.anims.Add(pair.Value["alt_anim"]);
                // "yes" makes reactions run at once without waiting for their animation.
                if (pair.Value["ignore_anim_wait"] == "yes")
                {
                    preload.state.AnimHandler.dontWait = true;
                }
                else
                {
                    preload.state.AnimHandler.dontWait = false;
                }

                preload.Sparkle.on = false;
                // Particles need "yes"; the type defaults to "normal".
                if (pair.Value["particles"] == "yes")
                {
                    preload.Sparkle.on = true;
                    if (!pair.Value.TryParseInt("particle_offset_x", out preload.Sparkle.xOff))
                    {
                        preload.Sparkle.xOff = 0;
                    }
                    if (!pair.Value.TryParseInt("particle_offset_y", out preload.Sparkle.yOff))
                    {
                        preload.Sparkle.yOff = 0;
                    }
                    preload.Sparkle.type = pair.Value["particle_type"];
                    if (preload.Sparkle.type == null || preload.Sparkle.type == "")
                    {
                        preload.Sparkle.type = "normal";
                    }
                }
                if (!pair.Value.TryParseFloat("wall_dist", out preload.state.WallTestDist))
                {
                    preload.state.WallTestDist = 0;
                }
                if (!pair.Value.TryParseFloat("drop_rate", out preload.state.DropRate))
                {
                    preload.state.DropRate = 0;
                }
                // "no" never flips, "parent" copies the parent's flip, and anything else flips
                // with the movement direction.
                switch (pair.Value["hflip"])
                {
                    case "no":
                        {
                            preload.state.NoHFlip = true;
                            preload.state.ParentHFlip = false;
                            break;
                        }
                    case "parent":
                        {
                            preload.state.ParentHFlip = true;
                            preload.state.NoHFlip = false;
                            break;
                        }
                    default:
                        {
                            preload.state.NoHFlip = false;
                            preload.state.ParentHFlip = false;
                            break;
                        }
                }
                switch (pair.Value["vflip"])
                {
                    case "no":
                        {
                            preload.state.NoVFlip = true;
                            preload.state.ParentVFlip = false;
                            break;
                        }
                    case "parent":
                        {
                            preload.state.ParentVFlip = true;
                            preload.state.NoVFlip = false;
                            break;
                        }
                    default:
                        {
                            preload.state.NoVFlip = false;
                            preload.state.ParentVFlip = false;
                            break;
                        }
                }
                preload.state.ActivateID.when = GetWhenDataFromPool();
                ParseWhen(pair.Value["activate_id_when"], ref preload.state.ActivateID.when, ref preload.state.EventsToWatchFor);
                if (!pair.Value.TryParseInt("activate_id", out preload.state.ActivateID.what))
                {
                    preload.state.ActivateID.what = 0;
                }

                preload.state.Pause.when = GetWhenDataFromPool();
                ParseWhen(pair.Value["pause_when"], ref preload.state.Pause.when, ref preload.state.EventsToWatchFor);

                preload.state.Alpha.when = GetWhenDataFromPool();
                ParseWhen(pair.Value["alpha_when"], ref preload.state.Alpha.when, ref preload.state.EventsToWatchFor);
                // Fade from start to end over the given frames; with 0 frames the alpha trigger is
                // disabled, which also avoids dividing by zero.
                if (!pair.Value.TryParseFloat("alpha_start", out preload.state.Alpha.start))
                {
                    preload.state.Alpha.start = 1.0f;
                }
                if (!pair.Value.TryParseFloat("alpha_end", out preload.state.Alpha.end))
                {
                    preload.state.Alpha.end = 1.0f;
                }
                if (!pair.Value.TryParseInt("alpha_frames", out preload.state.Alpha.frames))
                {
                    preload.state.Alpha.frames = 0;
                }
                if (preload.state.Alpha.frames != 0)
                {
                    preload.state.Alpha.alphaPerFrame = (preload.state.Alpha.end - preload.state.Alpha.start) / preload.state.Alpha.frames;
                }
                else
                {
                    preload.state.Alpha.when.trigger = EventTime.NEVER;
                }
                m_PreloadedStates.Add(pair.Key, preload); // Add in the new state for this enemy
            }
        }

        /// <summary>
        /// Creates the pool lazily on first use, adds a batch when it runs dry, and tracks the
        /// current and peak number of objects handed out.
        /// </summary>
        private static WhenData GetWhenDataFromPool()
        {
            if (m_WhenDataPool == null)
            {
                m_WhenDataUsed = m_WhenDataMaxUsed = 0;
                m_WhenDataPool = new Queue<WhenData>(WhenDataPoolSize);
                for (int i = 0; i < WhenDataPoolSize; i++)
                {
                    m_WhenDataPool.Enqueue(new WhenData());
                }
            }
            if (m_WhenDataPool.Count == 0)
            {
                for (int i = 0; i < WhenDataPoolGrowSize; i++)
                {
                    m_WhenDataPool.Enqueue(new WhenData());
                }
            }
            m_WhenDataUsed++;
            if (m_WhenDataMaxUsed < m_WhenDataUsed)
            {
                m_WhenDataMaxUsed = m_WhenDataUsed;
            }
            return m_WhenDataPool.Dequeue();
        }
        /// <summary>
        /// Leaves the caller's reference pointing at the returned object, so the caller must
        /// replace it straight away, as InitWhenData does.
        /// </summary>
        private static void FreeWhenDataToPool(WhenData when)
        {
            if (when != null)
            {
                m_WhenDataPool.Enqueue(when);
                m_WhenDataUsed--;
            }
        }
        /// <summary>
        /// Nulls the caller's field after returning it, so a later free of the same field does
        /// nothing.
        /// </summary>
        private static void FreeWhenDataToPool(ref WhenData when)
        {
            if (when != null)
            {
                m_WhenDataPool.Enqueue(when);
                when = null;
                m_WhenDataUsed--;
            }
        }
        /// <summary>
        /// Swaps the destination for a fresh pooled copy of the source, returning the old one first
        /// so repeated UseSettings calls do not drain the pool.
        /// </summary>
        private static void InitWhenData(ref WhenData dest, WhenData source)
        {
            FreeWhenDataToPool(dest);
            dest = GetWhenDataFromPool();
            dest.CopyFromWhenData(source);
        }
    }
}
