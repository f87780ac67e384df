/*
 * Holds one tile-based room: Init fetches the cached level data, turns each placed object record
 * into a game object, exit rectangle, background or lighting setting, and picks the tileset
 * texture from the current game state. Movement code then asks the room about point and box
 * collisions against the tile collision grid, friction per tile, and gravity at a point. That
 * gravity combines the room's base gravity with gravity sources that objects register and remove
 * at run time. Per frame, Update advances the aurora animation of those sources, SetFocus moves
 * the camera after a focus point, and Draw renders the visible tiles, animated spike tiles and
 * auroras offset by the camera. The constructor allocates the lists once and Init clears and
 * refills them, so a pooled Room can be reused; ReleaseToPool hands the lighting model back to the
 * factory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Storage;
using System.IO;
using antipole;

namespace platform_xna
{
    public class Room : DisplayObject, IPoolable
    {
        /// <summary>
        /// Cached level grid and object records from LevelCache; mapData is row-major with width
        /// tiles per row, and every lookup indexes it as y * width + x.
        /// </summary>
        private LevelData m_LevelData;
        /// <summary>
        /// World pixel shown at the screen's top-left corner; SetFocus makes it negative when the
        /// level is smaller than the screen, so the level sits centered.
        /// </summary>
        private Vector2 m_Camera;
        private string m_RoomName;
        /// <summary>
        /// One entry per connection id, each a pixel rectangle grown to enclose every connection
        /// tile that carries that id.
        /// </summary>
        private List<Exit> m_Exits;
        private Texture2D m_Tileset;
        /// <summary>
        /// Stretched over the screen margins by DrawOverlays.
        /// </summary>
        private Texture2D m_BlackBox;
        /// <summary>
        /// Static: one friction row per tile graphic index, shared by every Room and loaded only
        /// while it is still null.
        /// </summary>
        private static List<FrictionCoefficients> m_FrictionValues;
        /// <summary>
        /// Run-time gravity influences keyed by the GameObject that registered them; the add
        /// methods update an existing entry, so each object has at most one.
        /// </summary>
        private List<GravitySource> m_GravitySources;
        /// <summary>
        /// Every object built by LoadLevel, backgrounds included; GetObjects hands out this same
        /// list.
        /// </summary>
        private List<GameObject> roomObjects;
        /// <summary>
        /// Stays at Vector2.Zero unless the level holds a PlayerStart record; Init uses that to
        /// decide whether the room is a checkpoint.
        /// </summary>
        private Vector2 m_PlayerStart;
        private List<Background> m_Backgrounds;
        private LightingModel m_LightModel;
        /// <summary>
        /// Static aurora frames, loaded by the first Room constructed and shared by all later
        /// instances.
        /// </summary>
        private static Texture2D[] m_AuroraImages = null;

        /// <summary>
        /// Base gravity that GetGravity adds, or subtracts when inverted; starts at Config.Gravity
        /// and SetGravityMultiplier scales it.
        /// </summary>
        private float m_RoomGravity;
        private float m_JumpMultiplier;

        /// <summary>
        /// Edge length of a tile in pixels; every conversion between tile and pixel coordinates
        /// multiplies or divides by this.
        /// </summary>
        public const int TILE_SIZE = 32;

        private const int LEVEL_VERSION = 4;

        /// <summary>
        /// Numbered by declaration order from 0 (Connection) to 27 (LaserRight) and cast straight
        /// from the level data's integer type, so inserting or reordering entries changes how
        /// stored levels are read.
        /// </summary>
        private enum ObjectTypes
        {
            Connection,

            MovingObject,
            Enemy,
            MovableObject,
            PlayerStart,
            EnergyUpgrade,
            HealthUpgrade,
            GravityFlipAbility,
            LevelEnd,
            SpikeUp,
            SpikeDown,
            SpikeLeft,
            SpikeRight,
            HealthRefill,
            DirChangeObject,
            Background,
            Barrier,
            LightEmitter,
            LightSensor,
            LightModel,
            GravityModel,
            Lava,
            ShootAbility,
            CollectibleCoin,
            LaserUp,
            LaserDown,
            LaserLeft,
            LaserRight,
        };

		/// <summary>
		/// Pixel rectangle whose x and y give the top-left corner.
		/// </summary>
		private struct Rect
		{		
			public int x;
			public int y;
			public int width;
			public int height;

			private bool IsSet()
			{
				return (x != 0 || y != 0 || width != 0 || height != 0);
			}
		};

        private static readonly int[] GenericTileMap3 = { 0, 1, 2, 1, 0,
                                                   2, 0, 2, 1, 2,
                                                   0, 1, 2, 1, 0,
                                                   1, 2, 0 };

        private static readonly int[] GenericTileMap4 = {
            0, 1, 2, 3, 1, 3, 0, 2, 3, 1, 2, 0,
            0, 2, 3, 1, 2, 3, 1, 0, 3, 0, 2, 1,
            2, 1, 0, 3, 1, 0, 3, 2 };

		/// <summary>
		/// A level exit: the connection id shared by its tiles and the pixel rectangle that
		/// encloses them.
		/// </summary>
		private class Exit
		{
			public int id;
			public Rect bounds;
		};

        /// <summary>
        /// A flip source inverts the room gravity instead of adding value; radius is in pixels
        /// around src's position, and the two aurora fields hold this source's own animation phase.
        /// </summary>
        private class GravitySource
        {
            public bool flip;
            public float value;
            public float radius;
            public GameObject src;
            public int m_AuroraFrame;
            public int m_AuroraTime;
        };

        /// <summary>
        /// Aurora animation runs over 8 frames, each shown for 3 Update calls, and is drawn at half
        /// alpha.
        /// </summary>
        private const int NumAuroraFrames = 8;
        private const int AuroraFrameTime = 3;

        private const float AuroraAlpha = 0.5f;

        /// <summary>
        /// One row of the friction table: the acceleration and velocity factors that GetFriction
        /// reports for one tile index.
        /// </summary>
        private class FrictionCoefficients
        {
            public float acceleration;
            public float velocity;
        };

        /// <summary>
        /// SpriteBatch layer depths; animated spike tiles use a slightly smaller depth than the
        /// base tiles.
        /// </summary>
        private const float TILE_DEPTH = 0.85f;
        private const float TILE_ANIMATION_DEPTH = 0.84f;

        /// <summary>
        /// Tile index 0 is never drawn, so whatever lies behind shows through.
        /// </summary>
        private const int TransparentTile = 0;
        private const int GenericTile = 9;

        /// <summary>
        /// Tile indices 32 to 35 are the four spike orientations; both spike animations key off
        /// this range.
        /// </summary>
        private const int FirstSpikeTile = 32;
        private const int LastSpikeTile = 35;

        private const int SpikeUpTile = 32;
        private const int SpikeDownTile = 33;
        private const int SpikeLeftTile = 34;
        private const int SpikeRightTile = 35;

        /// <summary>
        /// Animated spike frames start at tile 36: six frames for up and down spikes, then six more
        /// for side spikes, each frame held for 5 game frames.
        /// </summary>
        private const int FirstSpikeAnimTile = 36;
        private const int SideSpikeAnimOffset = 6;
        private const int NumSpikeAnimFrames = 6;
        private const int SpikeAnimFrameTime = 5;

        /// <summary>
        /// Cycled spikes advance one frame every 8 Draw calls through 3 frames, and each frame
        /// shifts the spike tile index by 4.
        /// </summary>
        private const int SpikeCycleFrameTime = 8;
        private const int NumSpikeCycleFrames = 3;

        // Animated tiles
        private bool m_AnimateSpikes;
        private bool m_CycleSpikes;

        /// <summary>
        /// Current cycle frame (0 to 2) and its countdown, both advanced inside Draw.
        /// </summary>
        private int m_SpikeCycleFrame;
        private int m_SpikeCycleTimer;

        /// <summary>
        /// Allocates the reusable lists and loads textures; all per-level state is left to Init, so
        /// one instance can be initialized again and again.
        /// </summary>
        public Room()
        {
            // The aurora frames are loaded once into the static array, from content names ending
            // in a single-digit frame number 0 to 7.
            if(m_AuroraImages == null)
            {
                m_AuroraImages = new Texture2D[NumAuroraFrames];
                for(int i = 0; i < NumAuroraFrames; ++i)
                {
                    m_AuroraImages[i] = Game1.instance.Content.Load<Texture2D>("bg/aurora_0" + i);
                }
            }

            m_Exits = new List<Exit>();
            m_Backgrounds = new List<Background>();

            m_BlackBox = Game1.instance.Content.Load<Texture2D>("BlackBox");

            m_GravitySources = new List<GravitySource>();
        }

        /// <summary>
        /// Prepares the room for a level file; it must run before any Draw or collision query,
        /// since those read m_LevelData, m_Tileset and m_FrictionValues set here.
        /// </summary>
        public void Init(string filename)
        {
            m_Camera = Vector2.Zero;
            m_PlayerStart = Vector2.Zero;
            m_RoomName = filename;

            m_Exits.Clear();

            m_Backgrounds.Clear();

            // The lighting model is created inactive before the objects are loaded; a LightModel
            // record in the level is what activates it in LoadLevel.
            m_LightModel = ObjectFactory.CreateLightingModel();
            m_LightModel.Init(this);
            m_LightModel.Deactivate();

            m_RoomGravity = Config.Gravity;
            m_JumpMultiplier = 1.0f;

			// Both spike flags are reset before the tileset switch because only some tilesets turn
			// one of them on.
			m_AnimateSpikes = false;
			m_CycleSpikes = false;

			// Old Levels
			LoadLevel(filename);
            // The tileset number comes from GameState after LoadLevel; tilesets 22 and 5 animate
            // spikes, 4 cycles them, and any number without its own case, such as 8 or 14, falls
            // back to tileset1.
            int tileset = GameState.GetLevelTileset();
            switch(tileset)
            {
                case 22:
                    m_Tileset = Game1.instance.Content.Load<Texture2D>("Tilesets/tileset22");
                    m_AnimateSpikes = true;
                    break;
                case 18:
                    m_Tileset = Game1.instance.Content.Load<Texture2D>("Tilesets/tileset18");
                    break;
                case 17:
                    m_Tileset = Game1.instance.Content.Load<Texture2D>("Tilesets/tileset17");
                    break;
                case 16:
                    m_Tileset = Game1.instance.Content.Load<Texture2D>("Tilesets/tileset16");
                    break;
                case 15:
                    m_Tileset = Game1.instance.Content.Load<Texture2D>("Tilesets/tileset15");
                    break;
                case 13:
                    m_Tileset = Game1.instance.Content.Load<Texture2D>("Tilesets/tileset13");
                    break;
                case 12:
                    m_Tileset = Game1.instance.Content.Load<Texture2D>("Tilesets/tileset12");
                    break;
                case 11:
                    m_Tileset = Game1.instance.Content.Load<Texture2D>("Tilesets/tileset11");
                    break;
                case 10:
                    m_Tileset = Game1.instance.Content.Load<Texture2D>("Tilesets/tileset10");
                    break;
                case 9:
                    m_Tileset = Game1.instance.Content.Load<Texture2D>("Tilesets/tileset9");
                    break;
				case 7:
					m_Tileset = Game1.instance.Content.Load<Texture2D>("Tilesets/tileset7");
					break;
				case 6:
					m_Tileset = Game1.instance.Content.Load<Texture2D>("Tilesets/tileset6");
					break;
				case 5:
					m_Tileset = Game1.instance.Content.Load<Texture2D>("Tilesets/tileset5");
					m_AnimateSpikes = true;
					break;
				case 4:
					m_Tileset = Game1.instance.Content.Load<Texture2D>("Tilesets/tileset4");
					m_CycleSpikes = true;
					m_SpikeCycleFrame = m_SpikeCycleTimer = 0;
					break;
				case 3:
					m_Tileset = Game1.instance.Content.Load<Texture2D>("Tilesets/tileset3");
					break;
				case 2:
					m_Tileset = Game1.instance.Content.Load<Texture2D>("Tilesets/tileset2");
					break;
				case 1:
				default:
					m_Tileset = Game1.instance.Content.Load<Texture2D>("Tilesets/tileset1");
					break;
			}
	
            // Drops gravity sources left from an earlier use of this Room; this runs after
            // LoadLevel has created the level's objects.
            m_GravitySources.Clear();

            // Friction is read from the tileset1 table whichever tileset was picked, and only by
            // the first Room initialized, since the list is static.
            if(m_FrictionValues == null)
            {
                LoadFriction("Content/Tilesets/tileset1_friction.csv");
            }

            // A placed start never lands on the origin, because its y is at least 31 ((0 + 1) * 32
            // - 1), so this test means the level file contains a PlayerStart record.
            if(m_PlayerStart != Vector2.Zero)
            {
                GameState.AddCheckpoint(filename);
            }
        }

        /// <summary>
        /// Forwards the per-frame step to every background in the room.
        /// </summary>
        public void Process()
        {
            foreach(Background bg in m_Backgrounds)
            {
                bg.Process();
            }
        }

        /// <summary>
        /// Does nothing while paused. Each source's timer counts down from 3, so a new source
        /// (timer 0) moves to frame 1 on its first call, and frames wrap from 7 back to 0.
        /// </summary>
        public void Update()
        {
            MainGame game = Game1.GetMainGame();
            if(game.IsPaused())
                return;

            foreach(GravitySource src in m_GravitySources)
            {
                src.m_AuroraTime--;
                if(src.m_AuroraTime <= 0)
                {
                    src.m_AuroraTime = AuroraFrameTime;
                    src.m_AuroraFrame += 1;
                    if(src.m_AuroraFrame >= NumAuroraFrames)
                    {
                        src.m_AuroraFrame = 0;
                    }
                }
            }
        }

        // Draw the current room
        public void Draw(SpriteBatch spriteBatch)
        {
            // Draws the tiles covering the screen, then the spike animation layer, then an aurora
            // for each gravity source; world positions are shifted by the camera and rounded to
            // whole pixels.
            MainGame game = Game1.GetMainGame();

            int tileX, tileY;
            int endX, endY;
            int xIndex, yIndex;
            int tileIndex, drawTile;
            int drawOffset;
            SpriteEffects spriteEffects = SpriteEffects.None;

            // One extra column and two extra rows cover partly visible tiles when the camera is
            // not aligned to the tile grid.
            int numTilesX = (Config.ScreenWidth / TILE_SIZE) + 1;
            int numTilesY = (Config.ScreenHeight / TILE_SIZE) + 2;

            Vector2 pos = new Vector2();
            Rectangle srcRect = new Rectangle();

            srcRect.Width = TILE_SIZE;
            srcRect.Height = TILE_SIZE;

            // A negative camera (a level centered on a larger screen) would give a negative start
            // tile, so it is clamped to 0, and the end is clamped to the level size to keep
            // indexes inside mapData. With a 640-pixel-wide screen and camera.X 100, columns 3 up
            // to 23 are drawn, or fewer when the level is narrower.
            tileX = ((int)m_Camera.X) / TILE_SIZE;
            if(tileX < 0)
            {
                tileX = 0;
            }
            tileY = ((int)m_Camera.Y) / TILE_SIZE;
            if(tileY < 0)
            {
                tileY = 0;
            }

            endX = tileX + numTilesX;
            if(endX > m_LevelData.width)
            {
                endX = m_LevelData.width;
            }

            endY = tileY + numTilesY;
            if(endY > m_LevelData.height)
            {
                endY = m_LevelData.height;
            }

            // Animations speeds are current based on game ticks instead of real time
            if(m_CycleSpikes == true && !game.IsPaused())
            {
                // The cycle timer counts Draw calls, not updates, and stays frozen while paused.
                --m_SpikeCycleTimer;
                if(m_SpikeCycleTimer <= 0)
                {
                    m_SpikeCycleTimer = SpikeCycleFrameTime;
                    m_SpikeCycleFrame = (m_SpikeCycleFrame + 1);
                    if(m_SpikeCycleFrame >= NumSpikeCycleFrames)
                    {
                        m_SpikeCycleFrame = 0;
                    }
                }
            }
            for(yIndex = tileY; yIndex < endY; ++yIndex)
            {
                for(xIndex = tileX; xIndex < endX; ++xIndex)
                {
                    tileIndex = yIndex * m_LevelData.width + xIndex;
                    drawTile = (int)m_LevelData.mapData[tileIndex].tile;
                    if(drawTile != TransparentTile)
                    {
                        // With cycling on, spike tiles 32 to 35 shift by 4 per frame, so frame 2
                        // turns SpikeUpTile 32 into tile 40; while paused the unshifted tile is
                        // drawn.
                        if(m_CycleSpikes == true && !game.IsPaused() && drawTile >= FirstSpikeTile && drawTile <= LastSpikeTile)
                        {
                            drawTile += (4 * m_SpikeCycleFrame);
                        }
                        // The tileset is read row by row: with a 256-pixel-wide tileset (8
                        // columns), tile 40 sits at column 0, row 5, which is source pixel (0,
                        // 160).
                        srcRect.X = ((drawTile % (m_Tileset.Width / TILE_SIZE)) * TILE_SIZE);
                        srcRect.Y = ((drawTile / (m_Tileset.Width / TILE_SIZE)) * TILE_SIZE);

                        pos.X = (xIndex * TILE_SIZE) - ((int)m_Camera.X);
                        pos.Y = (yIndex * TILE_SIZE) - ((int)m_Camera.Y);

                        // Adding 0.5 before truncating rounds positive coordinates to the nearest
                        // pixel, so tiles do not land on half pixels.
                        pos.X = (int)(pos.X + 0.5f);
                        pos.Y = (int)(pos.Y + 0.5f);

                        spriteBatch.Draw(m_Tileset, pos, srcRect, Color.White, 0.0f, Vector2.Zero, 1.0f, spriteEffects, TILE_DEPTH);
                    }
                }
            }
            // Draw animations last so they are always on top of anything
            // Animations speeds are current based on game ticks instead of real time
            if(m_AnimateSpikes == true && !game.IsPaused())
            {
                // Global animation frame 0 to 5 from the elapsed frame count, advancing every 5
                // frames.
                int tileOffset = (GameState.GetFramesElapsed() / SpikeAnimFrameTime) % NumSpikeAnimFrames;
                for(yIndex = tileY; yIndex < endY; ++yIndex)
                {
                    for(xIndex = tileX; xIndex < endX; ++xIndex)
                    {
                        tileIndex = yIndex * m_LevelData.width + xIndex;
                        drawTile = (int)m_LevelData.mapData[tileIndex].tile;
                        // This will eventually handle all animations. For now do spikes
                        // Hack. Original tileset looks better if it's just one direction with no offset at all, but not enough time to redo it
                        // Do offset BEFORE we add animation start tile
                        if(drawTile >= FirstSpikeTile && drawTile <= LastSpikeTile)
                        {
                            spriteEffects = SpriteEffects.None;
                            // Each spike gets its own phase from its map index, and odd
                            // checkerboard cells run the frames in reverse, so neighbouring spikes
                            // differ. At x 3, y 2 in a 10-wide map with tileOffset 1: (23 + 1) % 6
                            // = 0, reversed to 5; a left spike adds 6 to give 11, and adding 36
                            // selects tile 47.
                            drawOffset = ((yIndex * m_LevelData.width + xIndex) + tileOffset) % NumSpikeAnimFrames;
                            if(((xIndex + yIndex) % 2) != 0)
                            {
                                drawOffset = (NumSpikeAnimFrames - drawOffset) - 1;
                            }
                            // Side spikes use the second block of six frames; right spikes mirror
                            // that art horizontally, and down spikes mirror the up frames
                            // vertically.
                            if(drawTile == SpikeLeftTile || drawTile == SpikeRightTile)
                            {
                                // Right
                                drawOffset += NumSpikeAnimFrames;
                                if(drawTile == SpikeRightTile)
                                    spriteEffects = SpriteEffects.FlipHorizontally;
                            }
                            if(drawTile == SpikeDownTile)
                            {
                                spriteEffects = SpriteEffects.FlipVertically;
                            }
                            drawOffset += FirstSpikeAnimTile;
                            srcRect.X = ((drawOffset % (m_Tileset.Width / TILE_SIZE)) * TILE_SIZE);
                            srcRect.Y = ((drawOffset / (m_Tileset.Width / TILE_SIZE)) * TILE_SIZE);

                            pos.X = (xIndex * TILE_SIZE) - m_Camera.X;
                            pos.Y = (yIndex * TILE_SIZE) - m_Camera.Y;

                            pos.X = (int)(pos.X + 0.5f);
                            pos.Y = (int)(pos.Y + 0.5f);

                            spriteBatch.Draw(m_Tileset, pos, srcRect, Color.White,0.0f,Vector2.Zero,1.0f,spriteEffects, TILE_ANIMATION_DEPTH);
                        }
                    }
                }
            }
            // An aurora is drawn for every source that has an object, red when that object is the
            // Player and blue otherwise, at half alpha.
            foreach(GravitySource src in m_GravitySources)
            {
                if(src.src != null)
                {
                    Color c;
                    if(src.src is Player)
                    {
                        c = Color.Red * AuroraAlpha;
                    }
                    else
                    {
                        c = Color.Blue * AuroraAlpha;
                    }

                    Texture2D aurora = m_AuroraImages[src.m_AuroraFrame];
                    Rectangle r = new Rectangle();
                    // Four quarter images, each radius by radius pixels and mirrored to meet at
                    // the source position, form a square reaching radius pixels each way:
                    // bottom-right first, then top-right, top-left and bottom-left. This matches
                    // the reach GetGravity tests with the same radius.
                    r.X = (int)((src.src.m_X - GetCameraX()) + 0.5f);
                    r.Y = (int)((src.src.m_Y - GetCameraY()) + 0.5f);
                    r.Width = r.Height = (int)src.radius;

                    spriteBatch.Draw(aurora, r, null, c, 0, Vector2.Zero, SpriteEffects.FlipVertically, 0.0f);

                    r.Y = r.Y - r.Height;
                    spriteBatch.Draw(aurora, r, null, c, 0, Vector2.Zero, SpriteEffects.None, 0.0f);

                    r.X = r.X - r.Width;
                    spriteBatch.Draw(aurora, r, null, c, 0, Vector2.Zero, SpriteEffects.FlipHorizontally, 0.0f);

                    r.Y = r.Y + r.Height;
                    spriteBatch.Draw(aurora, r, null, c, 0, Vector2.Zero, SpriteEffects.FlipHorizontally|SpriteEffects.FlipVertically, 0.0f);
                }
            }
        }

        /// <summary>
        /// Covers the screen margins left when the level is smaller than the screen, matching the
        /// centering that SetFocus applies. A 20-tile (640-pixel) level on an 800-pixel screen gets
        /// an 80-pixel bar on each side.
        /// </summary>
        public void DrawOverlays(SpriteBatch spriteBatch)
        {
            if(m_LevelData.width * TILE_SIZE < Config.ScreenWidth)
            {
                Rectangle borderLeft = new Rectangle();
                borderLeft.X = 0;
                borderLeft.Y = 0;
                borderLeft.Height = Config.ScreenHeight;
                borderLeft.Width = (Config.ScreenWidth - (m_LevelData.width * TILE_SIZE))/2;

                spriteBatch.Draw(m_BlackBox, borderLeft, Color.White);
                borderLeft.X = Config.ScreenWidth - borderLeft.Width;
                spriteBatch.Draw(m_BlackBox, borderLeft, Color.White);
            }
            if(m_LevelData.height * TILE_SIZE < Config.ScreenHeight)
            {
                Rectangle borderTop = new Rectangle();
                borderTop.X = 0;
                borderTop.Y = 0;
                borderTop.Width = Config.ScreenWidth;
                borderTop.Height = (Config.ScreenHeight - (m_LevelData.height * TILE_SIZE))/2;

                spriteBatch.Draw(m_BlackBox, borderTop, Color.White);
                borderTop.Y = Config.ScreenHeight - borderTop.Height;
                spriteBatch.Draw(m_BlackBox, borderTop, Color.White);
            }
        }
  
        /// <summary>
        /// Point test that discards the collision type; spikes count as hits here.
        /// </summary>
        public bool TestPointCollision(int x, int y)
        {
            CollisionType type;
            return TestPointCollision(x, y, out type);
        }

        /// <summary>
        /// Same point test, except that a spike tile does not count as a hit.
        /// </summary>
        public bool TestPointIsWall(int x, int y)
        {
            CollisionType type;
            bool collides = TestPointCollision(x, y, out type);
			// Don't hit spikes from inside a wall
            if(type == CollisionType.Spike)
            {
                return false;
            }
            return collides;
        }
        /// <summary>
        /// Returns the collision type of the tile holding the pixel. Tile coordinates are clamped
        /// to the level, so points past any edge take the collision of the nearest edge tile.
        /// </summary>
        public bool TestPointCollision(int x, int y, out CollisionType type)
        {
            int tileX = x / TILE_SIZE;
            int tileY = y / TILE_SIZE;
            int subX = x % TILE_SIZE;
            int subY = y % TILE_SIZE;

            if(tileX < 0)
            {
                tileX = 0;
            }
            else if(tileX >= m_LevelData.width)
            {
                tileX = m_LevelData.width - 1;
            }
            if(tileY < 0)
            {
                tileY = 0;
            }
            else if(tileY >= m_LevelData.height)
            {
                tileY = m_LevelData.height - 1;
            }


            // Wall and spike tiles are solid throughout. Diagonal tiles are solid on one side of
            // the line subX == subY, with y growing downward: DiagonalUpRight in the upper-right
            // triangle (sub (20, 5) hits), DiagonalDownRight in the lower-left one, and points
            // exactly on the diagonal are open.
            switch(m_LevelData.mapData[tileY * m_LevelData.width + tileX].collision)
            {
                case CollisionType.Wall:
                    type = CollisionType.Wall;
                    return true;
                case CollisionType.Spike:
                    type = CollisionType.Spike;
                    return true;
                case CollisionType.DiagonalUpRight:
                    if(subX > subY)
                    {
                        type = CollisionType.DiagonalUpRight;
                        return true;
                    }
                    type = CollisionType.None;
                    return false;
                case CollisionType.DiagonalDownRight:
                    if(subY > subX)
                    {
                        type = CollisionType.DiagonalDownRight;
                        return true;
                    }
                    type = CollisionType.None;
                    return false;
                default:
                    type = CollisionType.None;
                    return false;
            }
        }

        /// <summary>
        /// Box test that discards the collision type.
        /// </summary>
        public bool TestCollisionBox(ref GameObject.BoundingBox box)
        {
            CollisionType type;
            return TestCollisionBox(ref box, out type);
        }

        /// <summary>
        /// Samples one point per tile the box touches, starting from the top-left corner and
        /// stepping a tile at a time, and returns on the first hit with that hit's type.
        /// </summary>
        public bool TestCollisionBox(ref GameObject.BoundingBox box, out CollisionType type)
        {
			/* Testing collisions of the bounding box means testing all pixels within that box. We
			 * can assume that the box is NEVER smaller than 1 tile, so if we test all 4 corners and then
			 * perform collision detection on every tile the box touches we will have all collisions needed.
             */
			
			int y1 = (int)box.y1;
			// The corners are truncated to whole pixels, then x2 and y2 are rounded up to the next
			// tile boundary so the loops reach the last partly covered tile. For x1 10 and x2 70,
			// x2 becomes 96 and x samples 10, 42 and 74 (tiles 0 to 2); an x2 of 64 stays 64, so
			// only tiles 0 and 1 are tested.
			int y2 = (int)box.y2;
			int x1 = (int)box.x1;
			int x2 = (int)box.x2;

            // Don't perform farther collisions on any edge of the box that aligns with a tile boundary
            if(x2 % TILE_SIZE != 0) x2 = x2 - (x2 % TILE_SIZE) + TILE_SIZE;
            if(y2 % TILE_SIZE != 0) y2 = y2 - (y2 % TILE_SIZE) + TILE_SIZE;
			
			// Test every pixel row that is the edge of a tile. Will test 1 pixel per loop
			for(float y = y1; y < y2; y += TILE_SIZE)
			{
				for(float x = x1; x < x2; x += TILE_SIZE)
				{
					if(TestPointCollision((int)x, (int)y, out type))
					{
						return true;
					}
				}
			}
			type = CollisionType.None;
			return false;
		}
		
        /// <summary>
        /// Directional box test that discards the collision type.
        /// </summary>
        public bool TestCollisionBox(ref GameObject.BoundingBox box, MainGame.Direction dir)
        {
            CollisionType type;
            return TestCollisionBox(ref box, dir, out type);
        }
        //Overload for that bool
		public bool TestCollisionBox(ref GameObject.BoundingBox box, MainGame.Direction dir, out CollisionType type)
        {
            // Tests only the box edge facing dir: the x1 column for Left, x2 for Right, the y1 row
            // for Up and y2 for Down. Points are sampled a tile apart along that edge, and the
            // last step is clamped so the far corner is always tested.
            int subX;
            int subY;
            int endY;
            int endX;

			// This function examines one axis of movement at a time
			if(dir == MainGame.Direction.Left || dir == MainGame.Direction.Right)
			{
				// Assume box is at least 1 tile, or bounding box covers the entire level, don't test edges that are a multiple of 32
                subX = dir == MainGame.Direction.Left ? (int)box.x1 : (int)box.x2;
				subY = (int)box.y1;
				endY = (int)box.y2;
				
				// Move down at 32pixel boundries testing collision with each location
				while(true)
				{
                    // For y1 10 and y2 50 the samples are 10, 42 and then 50 (74 clamped); a box
                    // with y1 at or past y2 tests only its first point.
                    if (TestPointCollision(subX, subY, out type))
					{
						return true;
					}
					// Exit if this is the last y pixel to check
					if(subY >= endY)
					{
                        type = CollisionType.None;
						return false;
					}
					// Check next vertical tile, clamp at end of the level
					subY += TILE_SIZE;
					if(subY > endY)
					{
						subY = endY;
					}
				}
			}
			else
			{
				// Assume box is at least 1 tile, or bounding box covers the entire level, don't test edges that are a multiple of 32
                subY = (dir == MainGame.Direction.Up) ? (int)box.y1 : (int)box.y2;
				subX = (int)box.x1;
				endX = (int)box.x2;
				
				// Move right at 32pixel boundries testing collision with each location
				while(true)
				{
                    // Same walk along x; for x1 0 and x2 64 the samples are 0, 32 and 64.
                    if(TestPointCollision(subX, subY, out type))
					{
						return true;
					}
					// Exit if this is the last x pixel to check
					if(subX >= endX)
					{
                        type = CollisionType.None;
						return false;
					}
					// Check next horizontal tile, clamp at end of the level
					subX += TILE_SIZE;
					if(subX > endX)
					{
						subX = endX;
					}
				}			
			}
        }

        /// <summary>
        /// Level size in pixels.
        /// </summary>
        public int GetWidth()
        {
            return (m_LevelData.width * TILE_SIZE);
        }
        public int GetHeight()
        {
            return (m_LevelData.height * TILE_SIZE);
        }

		public float GetCameraX()
		{
			return m_Camera.X;
		}
		public float GetCameraY()
		{
			return m_Camera.Y;
		}

        /// <summary>
        /// Moves the camera after a focus point in world pixels, one axis at a time. A level
        /// smaller than the screen is centered by a negative camera offset; otherwise the camera
        /// moves only when the point leaves the zone between the edge margins, then is clamped so
        /// the view never passes the level.
        /// </summary>
        public void SetFocus(float x, float y)
        {
            float screenPos;

            if (m_LevelData.width * TILE_SIZE < Config.ScreenWidth)
            {
                m_Camera.X = -(Config.ScreenWidth - (m_LevelData.width * TILE_SIZE)) / 2;
            }
            else
            {
                // Screen-space x of the focus. With an 800-pixel screen and an EdgeApproachX of
                // 200, a focus at screen x 650 moves the camera right by 50 so the focus sits at
                // 600.
                screenPos = x - m_Camera.X;
                if (screenPos > Config.ScreenWidth - Config.EdgeApproachX)
                {
                    m_Camera.X += (screenPos - (Config.ScreenWidth - Config.EdgeApproachX));
                }
                if (screenPos < Config.EdgeApproachX)
                {
                    m_Camera.X -= (Config.EdgeApproachX - screenPos);
                }
                // Clamping to the range 0 to level width minus screen width comes after the margin
                // shift, so the view stops at the level edges.
                if (m_Camera.X < 0)
                {
                    m_Camera.X = 0;
                }
                if (m_Camera.X > ((m_LevelData.width * TILE_SIZE) - Config.ScreenWidth))
                {
                    m_Camera.X = ((m_LevelData.width * TILE_SIZE) - Config.ScreenWidth);
                }
            }



            // The vertical axis follows the same scheme but with separate top and bottom margins.
            if (m_LevelData.height * TILE_SIZE < Config.ScreenHeight)
            {
                m_Camera.Y = -(Config.ScreenHeight - (m_LevelData.height * TILE_SIZE)) / 2;
            }
            else
            {
                screenPos = y - m_Camera.Y;
                if (screenPos > (Config.ScreenHeight - Config.EdgeApproachBottom))
                {
                    m_Camera.Y += (screenPos - (Config.ScreenHeight - Config.EdgeApproachBottom));
                }
                if (screenPos < Config.EdgeApproachTop)
                {
                    m_Camera.Y -= (Config.EdgeApproachTop - screenPos);
                }
                if (m_Camera.Y < 0)
                {
                    m_Camera.Y = 0;
                }
                if (m_Camera.Y > (m_LevelData.height * TILE_SIZE - Config.ScreenHeight))
                {
                    m_Camera.Y = (m_LevelData.height * TILE_SIZE - Config.ScreenHeight);
                }
            }
        }
        /// <summary>
        /// Builds this room's content from the cached level; m_Exits and m_Backgrounds must already
        /// be cleared, as Init does, and roomObjects is replaced by a fresh list. Each record's x
        /// and y are tile coordinates turned into pixels, and a record whose type has no case
        /// creates nothing.
        /// </summary>
        private void LoadLevel(string filename)
        {
            m_LevelData = LevelCache.GetRoom(filename);

            roomObjects = new List<GameObject>();
            foreach (LevelObject obj in m_LevelData.objects)
            {
                Room.ObjectTypes t = (Room.ObjectTypes)(obj.type);

                switch (t)
                {
                    // Connection tiles with the same id merge into one exit that grows to their
                    // bounding box. For tiles (5,3) then (7,3): the first gives x 160 and width
                    // 32; the second lies past the right edge, so width becomes 224 + 32 - 160 =
                    // 96, covering the gap tile too.
                    case ObjectTypes.Connection:
                        {
                            Exit exit = null;
                            foreach (Exit e in m_Exits)
                            {
                                if (e.id == obj.id)
                                {
                                    exit = e;
                                    break;
                                }
                            }
                            if (exit == null)
                            {
                                exit = new Exit();
                                exit.id = obj.id;
                                exit.bounds.x = obj.x * TILE_SIZE;
                                exit.bounds.y = obj.y * TILE_SIZE;
                                exit.bounds.width = exit.bounds.height = TILE_SIZE;
                                m_Exits.Add(exit);
                            }
                            else
                            {
                                if (obj.x * TILE_SIZE < exit.bounds.x)
                                {
                                    exit.bounds.width += (exit.bounds.x - (obj.x * TILE_SIZE));
                                    exit.bounds.x = obj.x * TILE_SIZE;
                                }
                                else if (obj.x * TILE_SIZE >= (exit.bounds.x + exit.bounds.width))
                                {
                                    exit.bounds.width = (obj.x * TILE_SIZE + TILE_SIZE) - exit.bounds.x;
                                }
                                if (obj.y * TILE_SIZE < exit.bounds.y)
                                {
                                    exit.bounds.height += (exit.bounds.y - (obj.y * TILE_SIZE));
                                    exit.bounds.y = obj.y * TILE_SIZE;
                                }
                                else if (obj.y * TILE_SIZE >= (exit.bounds.y + exit.bounds.height))
                                {
                                    exit.bounds.height = (obj.y * TILE_SIZE + TILE_SIZE) - exit.bounds.y;
                                }
                            }
                            break;
                        }
                    case ObjectTypes.MovingObject:
                        {
                            MovingObject mo = ObjectFactory.CreateMovingObject();
                            mo.Init(this);
                            mo.SetPos(obj.x * TILE_SIZE, obj.y * TILE_SIZE);
                            mo.UseSettings(obj.settingsId);
                            mo.SetID(obj.id);
                            roomObjects.Add(mo);
                            break;
                        }
                    case ObjectTypes.Enemy:
                        {
                            Enemy e = ObjectFactory.CreateEnemy();
                            e.Init(this);
                            // Enemies, collectibles and the player start are anchored at the
                            // tile's horizontal centre and its bottom pixel row, so tile (2,3)
                            // gives (80, 127).
                            e.SetPos((obj.x * TILE_SIZE) + TILE_SIZE / 2, ((obj.y + 1) * TILE_SIZE) - 1);
                            e.UseSettings(obj.settingsId);
                            e.SetID(obj.id);
                            roomObjects.Add(e);
                            break;
                        }
                    case ObjectTypes.MovableObject:
                        {
                            // Movable objects keep the tile's left edge but share that bottom
                            // pixel row.
                            MovableObject m = ObjectFactory.CreateMovableObject();
                            m.Init(this);
                            // Align to pixels to avoid half pixel look
                            m.SetPos(obj.x * TILE_SIZE, ((obj.y + 1) * TILE_SIZE) - 1);
                            m.UseSettings(obj.settingsId);
                            roomObjects.Add(m);
                            m.SetID(obj.id);
                            break;
                        }
                    case ObjectTypes.PlayerStart:
                        {
                            m_PlayerStart.X = (obj.x * TILE_SIZE) + TILE_SIZE / 2;
                            m_PlayerStart.Y = ((obj.y + 1) * TILE_SIZE) - 1;
                            break;
                        }
                    case ObjectTypes.HealthUpgrade:
                    case ObjectTypes.HealthRefill:
                    case ObjectTypes.EnergyUpgrade:
                    case ObjectTypes.GravityFlipAbility:
                    case ObjectTypes.CollectibleCoin:
                    case ObjectTypes.ShootAbility:
                    case ObjectTypes.LevelEnd:
                        {
                            CollectibleItem c = ObjectFactory.CreateCollectibleItem();
                            // The collectible kind follows the record type; LevelEnd becomes an
                            // Orb, and anything reaching the final else is a coin.
                            if(obj.type == (int)ObjectTypes.EnergyUpgrade)
                                c.Init(this, CollectibleItem.CollectibleType.EnergyUpgrade, false);
                            else if(obj.type == (int)ObjectTypes.HealthUpgrade)
                                c.Init(this, CollectibleItem.CollectibleType.HealthUpgrade, false);
                            else if(obj.type == (int)ObjectTypes.GravityFlipAbility)
                                c.Init(this, CollectibleItem.CollectibleType.GravityFlip, false);
                            else if(obj.type == (int)ObjectTypes.LevelEnd)
                                c.Init(this, CollectibleItem.CollectibleType.Orb, false);
                            else if(obj.type == (int)ObjectTypes.HealthRefill)
                                c.Init(this, CollectibleItem.CollectibleType.HealthRefill, false);
                            else if(obj.type == (int)ObjectTypes.ShootAbility)
                                c.Init(this, CollectibleItem.CollectibleType.Shoot, false);
                            else
                                c.Init(this, CollectibleItem.CollectibleType.CollectibleCoin, false);
                            // Center above tile position
                            c.SetPos((obj.x * TILE_SIZE) + TILE_SIZE / 2, ((obj.y + 1) * TILE_SIZE) - 1);

                            c.UseSettings(obj.settingsId);
                            c.SetID(obj.id);
                            roomObjects.Add(c);
                            break;
                        }
                    // Spikes have direction encoded into the type so offset it to the actual spike tile
                    case ObjectTypes.SpikeUp:
                    case ObjectTypes.SpikeDown:
                    case ObjectTypes.SpikeLeft:
                    case ObjectTypes.SpikeRight:
                        {
                            // The spike's direction comes from which of the four spike record
                            // types was used, with SpikeUp as the final else.
                            Spike s = ObjectFactory.CreateSpike();
                            s.Init(this);
                            s.SetPos(obj.x * TILE_SIZE, obj.y * TILE_SIZE);
                            s.UseSettings(obj.settingsId);
                            if (obj.type == (int)ObjectTypes.SpikeDown)
                            {
                                s.SetSpikeDir(Spike.SpikeDir.Down);
                            }
                            else if (obj.type == (int)ObjectTypes.SpikeLeft)
                            {
                                s.SetSpikeDir(Spike.SpikeDir.Left);
                            }
                            else if (obj.type == (int)ObjectTypes.SpikeRight)
                            {
                                s.SetSpikeDir(Spike.SpikeDir.Right);
                            }
                            else
                            {
                                s.SetSpikeDir(Spike.SpikeDir.Up);
                            }
                            s.SetID(obj.id);
                            roomObjects.Add(s);
                            break;
                        }
                    case ObjectTypes.DirChangeObject:
                        {
                            DirChangeObject dc = ObjectFactory.CreateDirChangeObject();
                            dc.Init(this);
                            dc.SetPos(obj.x * TILE_SIZE, obj.y * TILE_SIZE);
                            dc.UseSettings(obj.settingsId);
                            dc.SetID(obj.id);
                            roomObjects.Add(dc);
                            break;
                        }
                    // Backgrounds go into both lists: m_Backgrounds for Process, and roomObjects
                    // along with everything else.
                    case Room.ObjectTypes.Background:
                        {
                            Background bg = ObjectFactory.CreateBackground();
                            bg.Init(this);
                            bg.SetPos(obj.x * TILE_SIZE, obj.y * TILE_SIZE);
                            bg.UseSettings(obj.settingsId);
                            bg.SetID(obj.id);
                            m_Backgrounds.Add(bg);
                            roomObjects.Add(bg);
                            break;
                        }
                    case ObjectTypes.Barrier:
                        {
                            Barrier b = ObjectFactory.CreateBarrier();
                            b.Init(this);
                            b.SetPos(obj.x * TILE_SIZE, obj.y * TILE_SIZE);
                            b.UseSettings(obj.settingsId);
                            b.SetID(obj.id);
                            roomObjects.Add(b);
                            break;
                        }
                    case ObjectTypes.LightEmitter:
                    case ObjectTypes.LightSensor:
                        {
                            LightSensor sensor = ObjectFactory.CreateLightSensor();
                            sensor.Init(this);
                            sensor.SetPos(obj.x * TILE_SIZE, obj.y * TILE_SIZE);
                            sensor.UseSettings(obj.settingsId);
                            sensor.SetID(obj.id);
                            // Emitters and sensors share one class; the record type only sets the
                            // emitter flag.
                            sensor.SetEmitter(obj.type == (int)ObjectTypes.LightEmitter);
                            roomObjects.Add(sensor);
                            break;
                        }
                    case ObjectTypes.LightModel:
                        {
                            // Reuses the model Init created instead of making a new one, so with
                            // several LightModel records the last one's settings remain.
                            m_LightModel.Activate();
                            m_LightModel.UseSettings(obj.settingsId);
                            m_LightModel.SetID(obj.id);
                            break;
                        }
                    case ObjectTypes.GravityModel:
                        {
                            GravityModel gm = ObjectFactory.CreateGravityModel();
                            gm.Init(this);
                            gm.UseSettings(obj.settingsId);
                            gm.SetID(obj.id);
                            roomObjects.Add(gm);
                            break;
                        }
                    case ObjectTypes.Lava:
                        {
                            Lava l = ObjectFactory.CreateLava();
                            l.Init(this);
                            // Lava sits on the tile's bottom boundary ((y + 1) * 32, without the -
                            // 1) and gets neither settings nor an id.
                            l.SetPos((obj.x * TILE_SIZE) + TILE_SIZE / 2, ((obj.y + 1) * TILE_SIZE));
                            roomObjects.Add(l);
                            break;
                        }
                    case ObjectTypes.LaserUp:
                    case ObjectTypes.LaserDown:
                    case ObjectTypes.LaserLeft:
                    case ObjectTypes.LaserRight:
                        {
                            LaserEmitter laser = ObjectFactory.CreateLaserEmitter();
                            laser.Init(this);
                            laser.SetPos(obj.x * TILE_SIZE, obj.y * TILE_SIZE);
                            laser.UseSettings(obj.settingsId);
                            laser.SetID(obj.id);
                            // The laser's direction follows the record type, with LaserRight as
                            // the final else.
                            if (obj.type == (int)ObjectTypes.LaserUp)
                            {
                                laser.SetDirection(LaserEmitter.Direction.Up);
                            }
                            else if (obj.type == (int)ObjectTypes.LaserDown)
                            {
                                laser.SetDirection(LaserEmitter.Direction.Down);
                            }
                            else if (obj.type == (int)ObjectTypes.LaserLeft)
                            {
                                laser.SetDirection(LaserEmitter.Direction.Left);
                            }
                            else
                            {
                                laser.SetDirection(LaserEmitter.Direction.Right);
                            }
                            roomObjects.Add(laser);
                            break;
                        }
                }
            }
            // Default background
            if(m_Backgrounds.Count == 0)
            {
                // A room with no Background record gets two backgrounds built from fixed settings
                // ids.
                Background bg = ObjectFactory.CreateBackground();
                bg.Init(this);
                bg.UseSettings(2000);
                m_Backgrounds.Add(bg);
                roomObjects.Add(bg);

                bg = ObjectFactory.CreateBackground();
                bg.Init(this);
                bg.UseSettings(2014);
                m_Backgrounds.Add(bg);
                roomObjects.Add(bg);
            }
        }
		public string GetRoomName()
		{
			return m_RoomName;
		}
		/// <summary>
		/// Finds the exit that holds the point after clamping it into the room; -1 means none.
		/// Bounds include all four edges, so a point on a border shared by two exits matches the
		/// one added first. adjust is the point's offset from the exit's top-left: (170, 100) in an
		/// exit at (160, 96) gives (10, 4).
		/// </summary>
		public int GetConnectionID(int x, int y, out Vector2 adjust)
		{
			adjust = Vector2.Zero;

            int roomWidth, roomHeight;
            roomWidth = GetWidth();
            roomHeight = GetHeight();

            // Clamp this to real room coordinates
            if(x > roomWidth) x = roomWidth;
            if(y > roomHeight) y = roomHeight;
            if(x < 0) x = 0;
            if(y < 0) y = 0;
            foreach(Exit exit in m_Exits)
            {
                if(x >= exit.bounds.x && y >= exit.bounds.y && x <= exit.bounds.x + exit.bounds.width && y <= exit.bounds.y + exit.bounds.height)
                {
                    adjust.X = x - exit.bounds.x;
                    adjust.Y = y - exit.bounds.y;
                    return exit.id;
                }
            }

			return -1;
		}
		/// <summary>
		/// Top-left pixel of the exit with this id, or (-1, -1) when no exit has it.
		/// </summary>
		public Vector2 GetConnectionPos(int id)
		{
			foreach(Exit e in m_Exits)
			{
				if(e.id == id)
				{
					return new Vector2(e.bounds.x, e.bounds.y);
				}
			}
			return new Vector2(-1, -1);
		}

        /// <summary>
        /// Adds the value of every non-flip source whose radius holds the point, comparing squared
        /// distances to avoid a square root. Each flip source in range toggles inversion, so two
        /// overlapping flips cancel. Only the base gravity is inverted: with base 0.5, one 0.2
        /// source and one flip in range, the result is 0.2 - 0.5 = -0.3.
        /// </summary>
        public float GetGravity(float x, float y)
        {
            float dist, xDiff, yDiff;

            bool invert = false;

            float grav = 0.0f;
            foreach (GravitySource src in m_GravitySources)
            {
                // Distance is measured from the registering object's current position, and the
                // test is strict, so a point exactly at radius lies outside.
                xDiff = src.src.m_X - x;
                yDiff = src.src.m_Y - y;
                dist = xDiff * xDiff + yDiff * yDiff;
                if (dist < src.radius * src.radius)
                {
                    if (src.flip)
                    {
                        invert = !invert;
                    }
                    else
                    {
                        grav += src.value;
                    }
                }
            }
            if (invert)
            {
                grav -= m_RoomGravity;
            }
            else
            {
                grav += m_RoomGravity;
            }

            return grav;
        }

        /// <summary>
        /// Registers or updates the single entry for src. An existing entry keeps its aurora phase
        /// and becomes a non-flip source; a new one starts at frame 0 with its timer at 0, so its
        /// first Update advances it.
        /// </summary>
        public void AddGravitySource(float g, float radius, GameObject src)
        {
            GravitySource s = null;
            foreach (GravitySource grav in m_GravitySources)
            {
                if (grav.src == src)
                {
                    s = grav;
                    break;
                }
            }
            if (s == null)
            {
                s = new GravitySource();
                m_GravitySources.Add(s);
                s.m_AuroraFrame = s.m_AuroraTime = 0;
            }
            s.value = g;
            s.radius = radius;
            s.src = src;
            s.flip = false;

        }
        /// <summary>
        /// Same lookup as AddGravitySource, but the entry becomes a flip source with no value of
        /// its own, so it only inverts base gravity within its reach.
        /// </summary>
        public void AddGravitySourceFlip(float radius, GameObject src)
        {
            GravitySource s = null;
            foreach (GravitySource grav in m_GravitySources)
            {
                if (grav.src == src)
                {
                    s = grav;
                    break;
                }
            }
            if (s == null)
            {
                s = new GravitySource();
                m_GravitySources.Add(s);
                s.m_AuroraFrame = s.m_AuroraTime = 0;
            }
            s.value = 0.0f;
            s.radius = radius;
            s.src = src;
            s.flip = true;
        }

        /// <summary>
        /// Removes the first entry for src and returns at once; leaving right after Remove keeps
        /// the enumerator from moving on over a changed List, which would throw.
        /// </summary>
        public void RemoveGravitySource(GameObject src)
        {
            foreach (GravitySource gravity in m_GravitySources)
            {
                if (gravity.src == src)
                {
                    m_GravitySources.Remove(gravity);
                    return;
                }
            }
        }

        /// <summary>
        /// Inside the level, both factors come from the friction row indexed by the tile's graphic
        /// index, so the table needs a row for every tile index the map uses. Outside the level the
        /// type is set to None, which gives acceleration 0.5 and velocity 0.99.
        /// </summary>
        public void GetFriction(float x, float y, out float frictionV, out float frictionA)
        {
            CollisionType type;
            uint tile;

            // The casts and division truncate toward zero, so an x or y above -32 but below 0
            // lands in tile 0 and reads the table.
            int xTile = (int)x / TILE_SIZE;
            int yTile = (int)y / TILE_SIZE;
            FrictionCoefficients f;

            if (xTile >= m_LevelData.width || yTile >= m_LevelData.height || xTile < 0 || yTile < 0)
            {
                type = CollisionType.None;
            }
            else
            {
                type = m_LevelData.mapData[yTile * m_LevelData.width + xTile].collision;
                tile = m_LevelData.mapData[yTile * m_LevelData.width + xTile].tile;
                f = m_FrictionValues[(int)tile];

                frictionA = f.acceleration;
                frictionV = f.velocity;

                return;
            }

            switch (type)
            {
                case CollisionType.None:
                    frictionA = 0.5f;
                    frictionV = 0.99f;
                    break;
                default:
                    frictionA = 0.9f;
                    frictionV = 0.95f;
                    break;
            }
        }

        public List<GameObject> GetObjects()
        {
            return roomObjects;
        }

        public Vector2 GetPlayerStart()
        {
            return m_PlayerStart;
        }

        /// <summary>
        /// Replaces the static table, so every Room sees the new values. All lines are read before
        /// parsing; if reading fails, a message is printed and the table stays empty but non-null,
        /// so Init does not retry.
        /// </summary>
        public void LoadFriction(string filename)
        {
            StreamReader f;
            m_FrictionValues = new List<FrictionCoefficients>();

            List<String> lines = new List<String>();

            try
            {
                using (f = new StreamReader(filename))
                while (!f.EndOfStream)
                {
                    lines.Add(f.ReadLine());
                }
            }
            catch
            {
                System.Console.Out.WriteLine("Unable to read from friction file.");
                return;
            }

            char[] split = { '\t' };

            // Empty lines and lines starting with '#' are skipped. Every other line gives
            // acceleration then velocity separated by a tab, and its position among the data lines
            // is the tile index it applies to. InvariantCulture makes '.' the decimal separator
            // whatever the system locale.
            foreach (String s in lines)
            {
                if (s.Length > 0 && s[0] != '#')
                {
                    string[] vals;
                    vals = s.Split(split);
                    FrictionCoefficients c = new FrictionCoefficients();
                    c.acceleration = Single.Parse(vals[0], System.Globalization.CultureInfo.InvariantCulture);
                    c.velocity = Single.Parse(vals[1], System.Globalization.CultureInfo.InvariantCulture);
                    m_FrictionValues.Add(c);
                }
            }
        }
        /// <summary>
        /// Lighting calls do nothing once ReleaseToPool has cleared the model.
        /// </summary>
        public void CreateLighting(SpriteBatch spriteBatch)
        {
            if(m_LightModel != null)
            {
                m_LightModel.CreateLighting(spriteBatch);
            }
        }

        public void DrawLighting(SpriteBatch spriteBatch)
        {
            if(m_LightModel != null)
            {
                m_LightModel.Draw(spriteBatch);
            }
        }
        public LightingModel GetLightingModel()
        {
            return m_LightModel;
        }

        public float GetJumpMultiplier()
        {
            return m_JumpMultiplier;
        }
        /// <summary>
        /// Scales base gravity and sets the jump multiplier to its inverse: mult 2 doubles gravity
        /// and gives a multiplier of 0.5. The scale always starts from Config.Gravity, so repeated
        /// calls do not compound.
        /// </summary>
        public void SetGravityMultiplier(float mult)
        {
            m_RoomGravity = Config.Gravity * mult;
            m_JumpMultiplier = 1.0f / mult;
        }
        /// <summary>
        /// Returns the lighting model to the factory; the room needs Init again before lighting is
        /// used, since Init is where a new model is created.
        /// </summary>
        public void ReleaseToPool()
        {
            ObjectFactory.FreeObject(m_LightModel);
            m_LightModel = null;
        }
    } // class Room
} // namespace platform_xna
