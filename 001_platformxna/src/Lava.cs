/*
 * Runs one block of lava as a game object. The block stretches while it falls, shrinks back to one
 * tile when it stops, and animates with goo frames and surface bubbles. All instances share the
 * textures, which the first constructor call loads into static fields. Each Process call runs
 * physics first, then sets m_Height from the distance fallen, advances the goo and bubble
 * animations, and resizes the bounding box to the height. Draw uses the same box and height to
 * place the sprites. RejectCollision damages players and enemies that touch the lava.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace platform_xna
{
	public class Lava : GameObject
	{
		// height constants
		private const int	MinHeight = Utility.TileHeight * 1;
		/// <summary>
		/// The height runs between one and two tiles. Falling grows it toward this cap, and
		/// settling shrinks it back to MinHeight.
		/// </summary>
		private const int	MaxHeight = Utility.TileHeight * 2;
		/// <summary>
		/// Pixels removed from the height per frame while the lava settles back toward MinHeight.
		/// </summary>
		private const int	SizeStep = 4;
		
		// damage variables
		private const int 	LavaDamage = 100;
		
		private const float	LavaDepth = 0.25f;
		private const float	BubbleDepth = 0.2f;
		
		private const float	LavaAlpha = 0.65f;
		
		// bubbles
		private const int	NumBubbleSets = 2;				// a and b sets
		/// <summary>
		/// Frame counts for the two bubble sequences; the texture name suffixes run from 00 up to
		/// count minus one.
		/// </summary>
		private const int	NumBubblesA = 11;
		private const int	NumBubblesB = 9;
		
		/// <summary>
		/// Bounds passed to Utility.RandomNumber when choosing how many frames each bubble image
		/// stays on screen.
		/// </summary>
		private const int	MinBubbleFrames = 2;
		private const int	MaxBubbleFrames = 8;
		/// <summary>
		/// Offset of the bubble sprite from the top-left of the lava rectangle.
		/// </summary>
		private const int	BubbleXOffset = -16;
		private const int	BubbleYOffset = -32;
		
		// falling goo images
		private const int	NumGooImages = 8;
		
		/// <summary>
		/// Static, so every lava block shares one loaded copy of each texture.
		/// </summary>
		private static Texture2D 	m_StillImage;
		private static Texture2D[]	m_BubbleImagesA;
		private static Texture2D[]	m_BubbleImagesB;
		private static Texture2D[][]	m_BubbleImages;
		private static Texture2D[]	m_FallingImages;
		private static Texture2D[]	m_Falling6Alts;
		private static Texture2D[]	m_Falling7Alts;
		/// <summary>
		/// Current height in pixels, kept as a float; it is rounded whenever it sizes the box or
		/// the drawn rectangle.
		/// </summary>
		private float 				m_Height;
		private int					m_BubbleNum;
		private int					m_BubbleFrames;
		private Texture2D[] 		m_CurrentBubbleImages;
		
		private static Color		LavaDrawColor;
		
		/// <summary>
		/// Frames left before the goo animation steps to its next frame.
		/// </summary>
		private int					m_FallFrameTime;
		private int					m_FallFrame;
		/// <summary>
		/// Chooses the image for goo frames 6 and 7 in Draw: 1 and 2 pick the two alternates, and
		/// any other value keeps the base frame.
		/// </summary>
		private int					m_FallFrameAlt;
		
		private const int			FallingFrameTime = 3;
		private const int			FallingFrameVariance = 3;
		private const int			SettlingFrameTime = 2;
		private const int			SettlingFrameVariance = 2;
		private const int			SettleFrame = 4;
		/// <summary>
		/// After the last goo frame, the falling animation jumps back here, so frames 4 to 7 repeat
		/// for as long as the fall lasts.
		/// </summary>
		private const int			FallLoopFrame = 4;
		
		private bool				m_FallingAnimation;
		
		private SpriteEffects		m_Effects;
		
		private bool				m_GravityReversed;
		
		/// <summary>
		/// Set by Init, and stops the first Process call from counting the spawn frame as a fall.
		/// </summary>
		private bool				m_FirstFrame;

		public Lava()
		{
			// The still image stands in for the whole texture set: once it is loaded, later
			// instances skip all the loading.
			if ( m_StillImage == null )
			{
				LavaDrawColor = Color.White * LavaAlpha;
				
				m_StillImage = Game1.instance.Content.Load<Texture2D>("Sprite/Lava/Goo");
				
				m_BubbleImagesA = new Texture2D[NumBubblesA];
				for ( int n = 0; n < NumBubblesA; n++ )
				{
					string bubbleName = "Sprite/Lava/bubbles_A_";
					// Pads to two digits, so index 3 loads "bubbles_A_03" and index 10 loads
					// "bubbles_A_10".
					if ( n < 10 ) bubbleName += "0";
					bubbleName += n.ToString();
					m_BubbleImagesA[n] = Game1.instance.Content.Load<Texture2D>( bubbleName );
				}
				
				m_BubbleImagesB = new Texture2D[NumBubblesB];
				for ( int n = 0; n < NumBubblesB; n++ )
				{
					string bubbleName = "Sprite/Lava/bubbles_B_";
					if ( n < 10 ) bubbleName += "0";
					bubbleName += n.ToString();
					m_BubbleImagesB[n] = Game1.instance.Content.Load<Texture2D>( bubbleName );
				}
				
				m_BubbleImages = new Texture2D[NumBubbleSets][];
				m_BubbleImages[0] = m_BubbleImagesA;
				m_BubbleImages[1] = m_BubbleImagesB;
				
				m_FallingImages = new Texture2D[NumGooImages];
				
				for ( int n = 0; n < NumGooImages; n++ ) {
					string gooName = "Sprite/Lava/Goo_0" + n.ToString();
					m_FallingImages[n] = Game1.instance.Content.Load<Texture2D>( gooName );
				}
				
				m_Falling6Alts = new Texture2D[2];
				m_Falling6Alts[0] = Game1.instance.Content.Load<Texture2D>("Sprite/Lava/Goo_06a");
				m_Falling6Alts[1] = Game1.instance.Content.Load<Texture2D>("Sprite/Lava/Goo_06b");
				m_Falling7Alts = new Texture2D[2];
				m_Falling7Alts[0] = Game1.instance.Content.Load<Texture2D>("Sprite/Lava/Goo_07a");
				m_Falling7Alts[1] = Game1.instance.Content.Load<Texture2D>("Sprite/Lava/Goo_07b");
			}
		}
		
		public override void Init( Room room )
		{
			base.Init( room );
			m_Height = MinHeight;
			// Box one tile wide with its bottom edge at m_Y; Process later moves y1 upward as the
			// height grows.
			m_BoundingBox = new BoundingBox( -Utility.HalfTileWidth, -(Utility.TileHeight-1.0f), Utility.HalfTileWidth-1.0f, 0.0f );
			m_Solid = true;
			m_BubbleFrames = 0;
			m_CurrentBubbleImages = m_BubbleImagesA;
			m_FallingAnimation = false;
			m_FirstFrame = true;
		}
		
		public override void Process()
		{
			ObjectState initial = GetState();
			ObjectState final = UpdatePhysics();
			
			if ( IsPaused() )
				return;
			
			float gravity = m_Room.GetGravity( m_X, m_Y );
			m_GravityReversed = ( gravity < 0.0f );			
			
			// Growing only happens while physics reports a fall, and never on the first frame.
			if ( final.m_Falling && !m_FirstFrame ) 
			{
				// falling
				
				// adjust height
				if ( m_Height < MaxHeight )
				{
					// Vertical distance moved by this frame's physics step; the height grows by
					// that amount. For example, with 10 pixels of room below MaxHeight and a
					// 6-pixel drop, the height grows by 6; a 14-pixel drop clamps it to MaxHeight.
					int distance = (int)System.Math.Abs( initial.m_Y - final.m_Y );
					if ( m_Height + distance <= MaxHeight )
					{
						m_Height += distance;
						// With gravity reversed, Y stays where it started, so the bottom edge
						// stays put and the top edge moves by the fallen distance.
						if ( gravity < 0.0f )
						{
							final.m_Y = initial.m_Y;
						}
					}
					else if ( m_Height < MaxHeight )
					{
						m_Height = MaxHeight;
						if ( gravity < 0.0f )
						{
							final.m_Y = initial.m_Y;
						}
					}
				}
				
				// animation
				if ( !m_FallingAnimation )
				{
					m_FallingAnimation = true;
					m_FallFrameTime = FallingFrameTime;
					m_FallFrameTime += Utility.RandomNumber( 0, FallingFrameVariance );
					m_FallFrame = 0;
				}
				else if ( ( --m_FallFrameTime ) <= 0 )
				{
					if ( m_FallFrame < NumGooImages-1 )
					{
						m_FallFrame++;
					}
					else 
					{
						// Loops back to FallLoopFrame instead of running past the eight goo
						// images.
						m_FallFrame = FallLoopFrame;
					}
					
					int n = Utility.RandomNumber( 0, 4 );
					if ( n == 0 )
						m_Effects = SpriteEffects.None;
					else if ( n == 1 )
						m_Effects = SpriteEffects.FlipHorizontally;
					else if ( n == 2 )
						m_Effects = SpriteEffects.FlipVertically;
					else
						m_Effects = SpriteEffects.FlipHorizontally | SpriteEffects.FlipVertically;
					
					// Only frames 6 and 7 have alternates, so only they pick a new variant.
					if ( m_FallFrame == 6 || m_FallFrame == 7 )
					{
						m_FallFrameAlt = Utility.RandomNumber( 0, 3 );
					}
					
					m_FallFrameTime = FallingFrameTime;
					m_FallFrameTime += Utility.RandomNumber( 0, FallingFrameVariance );
				}
			}
			else if ( m_Height > MinHeight )
			{
				// falling off
				float distance;
				// The last step is cut short so the height lands exactly on MinHeight; for
				// example, Min+6 shrinks by 4 and then by 2.
				if ( m_Height - SizeStep < MinHeight ) {
					distance = ( m_Height - MinHeight );
				}
				else {
					distance = SizeStep;
				}
				m_Height -= distance;
				// Under reversed gravity, Y moves up by the same amount so that the top edge (m_Y
				// plus y1) stays fixed while the block shrinks.
				if ( gravity < 0.0f )
				{
					final.m_Y -= distance;
				}
				
				// animation
				if ( ( --m_FallFrameTime ) <= 0 ) {
					if ( m_FallFrame > 0 ) {
						m_FallFrame--;
						int n = Utility.RandomNumber( 0, 4 );
						if ( n == 0 )
							m_Effects = SpriteEffects.None;
						else if ( n == 1 )
							m_Effects = SpriteEffects.FlipHorizontally;
						else if ( n == 2 )
							m_Effects = SpriteEffects.FlipVertically;
						else
							m_Effects = SpriteEffects.FlipHorizontally | SpriteEffects.FlipVertically;
					}
					
					m_FallFrameTime = FallingFrameTime;
					m_FallFrameTime += Utility.RandomNumber( 0, FallingFrameVariance );
				}
			}
			else if ( m_FallingAnimation )
			{
				// fall animation
				if ( ( --m_FallFrameTime ) <= 0 )
				{
					if ( m_FallFrame > 0 )
					{
						m_FallFrame--;
						// Any frame above SettleFrame drops straight to 4, and then counts down
						// one step at a time to 0.
						if ( m_FallFrame > SettleFrame )
						{
							m_FallFrame = SettleFrame;
						}
						
						m_FallFrameTime = SettlingFrameTime;
						m_FallFrameTime += Utility.RandomNumber( 0, SettlingFrameVariance );
					}
					else
					{
						// The animation ends only after frame 0 has shown for its full time; Draw
						// then goes back to the still image.
						m_FallingAnimation = false;
					}
				}
			}
			
			m_FirstFrame = false;
			
			// process bubbles
			m_BubbleFrames--;
			// Each bubble image shows for a random number of frames. After the last image of a
			// set, playback restarts at 0 with a set chosen at random, which may be the same set.
			if ( m_BubbleFrames <= 0 )
			{
				m_BubbleFrames = Utility.RandomNumber( MinBubbleFrames, MaxBubbleFrames );
				m_BubbleNum++;
				
				if ( m_BubbleNum >= m_CurrentBubbleImages.Length )
				{
					m_BubbleNum = 0;
					
					// new bubble set
					int n = Utility.RandomNumber( 0, NumBubbleSets );
					m_CurrentBubbleImages = m_BubbleImages[n];
				}
			}
			
			// Rounds the height to whole pixels and places the top edge at -(height-1). For
			// example, a height of 33.6 rounds to 34, which gives y1 = -33.
			m_BoundingBox.y1 = -( (int)( m_Height + 0.5f ) - 1 );
			
			SetState( final );
		}
		
		public override void Draw( SpriteBatch spriteBatch )
		{
			Rectangle rect = new Rectangle();
			rect.X = (int)( m_X + m_BoundingBox.x1 - m_Room.GetCameraX() );
			rect.Y = (int)( m_Y + m_BoundingBox.y1 - m_Room.GetCameraY() );
			rect.Width = (int)( m_BoundingBox.x2 - m_BoundingBox.x1 ) + 1;
			// Uses the same rounding as the box in Process, so the drawn image follows the current
			// height.
			rect.Height = (int)( m_Height + 0.5f ) + 1;
			
			if ( m_FallingAnimation )
			{
				Texture2D img = m_FallingImages[m_FallFrame];
				if ( m_FallFrame == 6 )
				{
					if ( m_FallFrameAlt == 1 )
					{
						img = m_Falling6Alts[0];
					}
					else if ( m_FallFrameAlt == 2 )
					{
						img = m_Falling6Alts[1];
					}
				}
				else if ( m_FallFrame == 7 )
				{
					if ( m_FallFrameAlt == 1 )
					{
						img = m_Falling7Alts[0];
					}
					else if ( m_FallFrameAlt == 2 )
					{
						img = m_Falling7Alts[1];
					}
				}
				
				spriteBatch.Draw( img, rect, null, LavaDrawColor, 0.0f, Vector2.Zero, m_Effects, LavaDepth );
			}
			else
			{
				spriteBatch.Draw( m_StillImage, rect, null, LavaDrawColor, 0.0f, Vector2.Zero, SpriteEffects.None, LavaDepth );
			}
			
			// Bubbles appear only once the lava has fully settled at its minimum height.
			if ( m_Height == MinHeight )
			{
				Vector2 bubblePos = new Vector2();
				
				bubblePos.X = rect.X + BubbleXOffset;
				bubblePos.Y = rect.Y + BubbleYOffset;
				
				SpriteEffects effects = SpriteEffects.None;
				if ( m_GravityReversed )
				{
					effects = SpriteEffects.FlipVertically;
					
					// For a vertical flip, the bubble is shifted down by the image height minus
					// the lava height, so it sits on the other side of the block.
					bubblePos.Y += ( m_CurrentBubbleImages[m_BubbleNum].Height - m_Height );
				}
				
				spriteBatch.Draw( m_CurrentBubbleImages[m_BubbleNum], bubblePos, null, Color.White, 0.0f, Vector2.Zero, 1.0f, effects, BubbleDepth );
			}
		}
		
		public override CollisionPriority GetCollisionPriority()
		{
			return CollisionPriority.Lava;
		}
		
		public override bool RejectCollision(ref ObjectState myState, GameObject obj, ref ObjectState objState)
		{
			// Returns false for players, enemies and collectible items, and true for other lava
			// and any other object type. Players and enemies also take LavaDamage on each call.
			if ( obj is Lava )
			{
				return true;
			}
			else if ( obj is Player )
			{
				( (Player)obj ).GetHit( this, LavaDamage );
				return false;
			}
			else if ( obj is Enemy )
			{
				( (Enemy)obj ).GetHit( this, LavaDamage );
				return false;
			}
			else if ( obj is CollectibleItem )
			{
				return false;
			}
			else
			{
				return true;
			}
		}
	}
}
