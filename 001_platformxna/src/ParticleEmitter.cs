/*
 * Emits, moves and draws a pool of up to 64 sprite particles. Settings are looked up by name in a
 * dictionary that the first constructor call fills from the "particles" content asset.
 * SetParticleType copies one named definition into the emitter's fields; the setters can then
 * override individual values. Each Process call emits whole particles from a fractional per-frame
 * rate, counts down an optional emit time, and moves the live particles under the room's gravity.
 * Once the emitter is disabled and every particle has expired, it can remove itself from the game.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace platform_xna
{
	public class ParticleEmitter : GameObject
	{
		private const int VelocityRandMax = 4;
		private const int VelocityRandMin = 1;
		/// <summary>
		/// Fixed pool size; emission stops while all slots are in use.
		/// </summary>
		private const int MaxParticles = 64;
		public const int DefaultVelocityXScale = 1;
		public const int DefaultVelocityYScale = 3;
		public const float DefaultDepth = 0.25f;
		
		private struct Particle
		{
			public Vector2	pos;
			public Vector2	velocity;
			public int		timeToLive;

			public Texture2D		image;
			public SpriteEffects	flip;
		};
		
		private int				m_LifeSpan;
		private float			m_ParticlesPerFrame;
		private GameObject		m_TrackObj;
		private int				m_OffsetX;
		private int				m_OffsetY;
		private bool			m_Enabled;
		private Particle[]		m_Particles;
		/// <summary>
		/// Accumulates the fractional emission rate, so rates below one still emit. For example,
		/// 0.25 per frame gives one particle every fourth frame, and 2.5 gives 2 and 3 on
		/// alternating frames.
		/// </summary>
		private float			m_EmitCounter;
		private float			m_XVelScale;
		private float			m_YVelScale;
		private bool			m_RandomScatter;
		private bool			m_EmitTimeLimit;
		private int				m_EmitTimeRemaining;
		/// <summary>
		/// Live particles always occupy slots 0 to m_NumParticles-1.
		/// </summary>
		private int				m_NumParticles;
		private bool			m_RemoveWhenFinished;
		private float			m_Depth;
		
		private ParticleSettings	m_Settings;
		private Texture2D[]			m_Images;
		
		/// <summary>
		/// Static, so every emitter shares the definitions loaded once by the first constructor;
		/// Dictionary.Add throws if two definitions share a name.
		/// </summary>
		private static Dictionary<string,ParticleSettings> m_ParticleDefinitions;
		
		public ParticleEmitter()
		{
			if ( m_ParticleDefinitions == null )
			{
				ParticleSettingsArray particleArray = Game1.instance.Content.Load<ParticleSettingsArray>("particles");
				m_ParticleDefinitions = new Dictionary<string,ParticleSettings>();
				foreach ( ParticleSettings settings in particleArray.array )
				{
					m_ParticleDefinitions.Add( settings.name, settings );
				}
			}
			
			m_Particles = new Particle[MaxParticles];
		}
		
		public override void Init( Room room )
		{
			base.Init( room );
			m_TrackObj			= null;
			m_OffsetX			= m_OffsetY = 0;
			m_Enabled			= true;
			m_EmitCounter		= 0.0f;
			m_RandomScatter		= false;
			m_EmitTimeLimit		= false;
			m_EmitTimeRemaining	= 0;
			m_NumParticles		= 0;
			m_RemoveWhenFinished= false;
			m_Depth				= DefaultDepth;
			m_Images			= null;
			// Last, so the default type's images, depth and emit timer are kept.
			SetParticleType( "normal" );
		}
		
		public void SetEmitOffset( int x, int y )
		{
			m_OffsetX = x;
			m_OffsetY = y;
		}
		
		public void SetTrackingObject( GameObject obj )
		{
			m_TrackObj = obj;
		}
		
		public void SetVelocityScale( float x, float y )
		{
			m_XVelScale = x;
			m_YVelScale = y;
		}
		
		public bool IsEnabled()
		{
			return m_Enabled;
		}
		
		public void Enable()
		{
			// The emit time restarts only when the emitter goes from disabled to enabled, and it
			// uses the definition's emitTime, not a value passed to SetEmitTimeLimit.
			if ( m_Enabled == false )
			{
				m_EmitTimeLimit = ( m_Settings.emitTime > 0 );
				m_EmitTimeRemaining = m_Settings.emitTime;
			}
			
			m_Enabled = true;
		}
		
		public void Disable()
		{
			m_Enabled = false;
		}
		
		/// <summary>
		/// A limit of zero or less removes the time limit, so emission runs until Disable is
		/// called.
		/// </summary>
		public void SetEmitTimeLimit( int limit )
		{
			if ( limit > 0 )
			{
				m_EmitTimeLimit = true;
				m_EmitTimeRemaining = limit;
			}
			else
			{
				m_EmitTimeLimit = false;
				m_EmitTimeRemaining = 0;
			}
		}
		
		public override void Process()
		{
			// Both Process and Draw do nothing until a particle type has supplied images.
			if ( m_Images == null )
				return;
			
			if ( IsPaused() )
				return;
			
			float emitX;
			float emitY;
			
			if ( m_TrackObj != null )
			{
				emitX = m_TrackObj.m_X;
				emitY = m_TrackObj.m_Y;
			}
			else
			{
				emitX = m_X;
				emitY = m_Y;
			}
			
			float gravity = m_Room.GetGravity( emitX, emitY );
			
			if ( m_Enabled ) 
			{
				m_EmitCounter += m_ParticlesPerFrame;
				
				// When the pool is full, the counter keeps its leftover, and particles are emitted
				// on later frames as slots free up.
				while ( m_EmitCounter >= 1.0f && m_NumParticles < MaxParticles )
				{
					int dir;
					
					if ( m_TrackObj != null )
					{
						m_Particles[m_NumParticles].pos.X = m_TrackObj.m_X;
						m_Particles[m_NumParticles].pos.Y = m_TrackObj.m_Y;
						if ( m_RandomScatter )
						{
							dir = Utility.RandomNumber( 0, 2 );
							if ( dir == 0 )
								dir = -1;
						}
						else if ( m_TrackObj.m_VX < 0.0f ) 
						{
							dir = 1;
						}
						else 
						{
							dir = -1;
						}
						
					}
					else
					{
						m_Particles[m_NumParticles].pos.X = m_X;
						m_Particles[m_NumParticles].pos.Y = m_Y;
						dir = Utility.RandomNumber( 0, 2 );
						if ( dir == 0 )
							dir = -1;
					}
					
					m_Particles[m_NumParticles].pos.X += m_OffsetX;
					m_Particles[m_NumParticles].pos.Y += m_OffsetY;
					
					// With a scale of 1, the bounds passed are 1000 and 4001; dividing by 1000
					// gives a speed of about 1 to 4 in thousandths. A scale of 0 makes the bounds
					// 0 and 1.
					m_Particles[m_NumParticles].velocity.X = Utility.RandomNumber( (int)( 1000.0f * m_XVelScale ), (int)( 4000.0f * m_XVelScale ) + 1 ) / 1000.0f;
					m_Particles[m_NumParticles].velocity.Y = Utility.RandomNumber( (int)( 1000.0f * m_YVelScale ), (int)( 4000.0f * m_YVelScale ) + 1 ) / 1000.0f;
					
					m_Particles[m_NumParticles].velocity.X *= dir;
					// Negates the vertical speed when gravity is positive, so particles start
					// moving against the room's gravity.
					if ( gravity > 0.0f )
						m_Particles[m_NumParticles].velocity.Y *= -1.0f;
					
					m_Particles[m_NumParticles].flip = SpriteEffects.None;
					if ( m_Settings.randomFlip )
					{
						if ( Utility.RandomNumber( 0, 2 ) != 0 )
						{
							m_Particles[m_NumParticles].flip |= SpriteEffects.FlipHorizontally;
						}
						
						if ( Utility.RandomNumber( 0, 2 ) != 0 )
						{
							m_Particles[m_NumParticles].flip |= SpriteEffects.FlipVertically;
						}
					}
					
					int n = Utility.RandomNumber( 0, m_Images.Length );
					m_Particles[m_NumParticles].image = m_Images[n];
					// Shifts the position by half the image size, so the particle's centre lands
					// on the emit point.
					m_Particles[m_NumParticles].pos.X -= m_Particles[m_NumParticles].image.Width / 2;
					m_Particles[m_NumParticles].pos.Y -= m_Particles[m_NumParticles].image.Height / 2;
					
					m_Particles[m_NumParticles].timeToLive = m_LifeSpan;
					// Adds a small random change to the lifetime, so particles from the same frame
					// don't all vanish together.
					m_Particles[m_NumParticles].timeToLive += Utility.RandomNumber(-1, 2);
					
					m_NumParticles++;
					m_EmitCounter -= 1.0f;
				}
				
				// The emit time counts down only on frames where the emitter is enabled; when it
				// runs out, the emitter disables itself.
				if ( m_EmitTimeLimit )
				{
					m_EmitTimeRemaining--;
					if ( m_EmitTimeRemaining <= 0 )
					{
						m_EmitTimeLimit = false;
						m_Enabled = false;
					}
				}
			}
			
			// Expired particles are swap-removed: the last live slot moves into the gap, and n is
			// decremented so that the moved particle is processed in the same pass. The order of
			// particles is not preserved.
			for ( int n = 0; n < m_NumParticles; n++ ) {
				if ( ( --m_Particles[n].timeToLive ) <= 0 ) {
					if ( n < m_NumParticles - 1 ) {
						m_Particles[n] = m_Particles[m_NumParticles-1];
					}
					m_NumParticles--;
					n--;
				}
				else {
					// Gravity changes the velocity before the velocity moves the particle, so a
					// particle's fall speeds up each frame.
					m_Particles[n].velocity.Y += gravity;
					m_Particles[n].pos += m_Particles[n].velocity;
				}
			}
			
			// remove?
			if ( m_Enabled == false && m_NumParticles == 0 && m_RemoveWhenFinished )
			{
				// Removes the emitter only after emission has stopped and the last particle has
				// expired, and only when the owner asked for removal.
				Game1.GetMainGame().RemoveObject( this );
				return;
			}
		}
		
		public override void Draw( SpriteBatch spriteBatch )
		{
			if ( m_Images == null )
				return;
			
			Color color = Color.White;
			
			for ( int n = 0; n < m_NumParticles; n++ ) {
				Vector2 pos = m_Particles[n].pos;
				pos.X -= m_Room.GetCameraX();
				pos.Y -= m_Room.GetCameraY();
				
				color.A = (byte)( 255 );
				
				spriteBatch.Draw( m_Particles[n].image, pos, null, color, 0.0f, Vector2.Zero, 1.0f, m_Particles[n].flip, m_Depth );
			}
		}
		
		public void SetRandomScatter( bool scatter )
		{
			m_RandomScatter = scatter;
		}
		
		public void SetParticleType( string type )
		{
			// An unknown name throws KeyNotFoundException from the dictionary. This call
			// overwrites any earlier velocity scale, rate, depth or scatter setting.
			m_Settings			= m_ParticleDefinitions[type];
			m_LifeSpan			= m_Settings.lifeSpan;
			m_ParticlesPerFrame	= m_Settings.particlesPerFrame;
			m_XVelScale			= m_Settings.xVelScale;
			m_YVelScale			= m_Settings.yVelScale;
			m_Images			= m_Settings.images;
			m_Depth				= m_Settings.depth;
			m_EmitTimeLimit		= ( m_Settings.emitTime > 0 );
			m_EmitTimeRemaining	= m_Settings.emitTime;
			m_RandomScatter		= m_Settings.randomScatter;
		}
		
		public void SetRemoveWhenFinished( bool remove )
		{
			m_RemoveWhenFinished = remove;
		}
		
		public void SetDepth( float depth )
		{
			m_Depth = depth;
		}
		
		public void SetParticlesPerFrame( float value )
		{
			m_ParticlesPerFrame = value;
		}
	}
}
