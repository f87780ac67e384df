/*
 * Runs a player shot that flies without gravity until it hits something, reaches its range limit
 * or leaves the room. RejectCollision does not remove the shot itself: it sets m_Destroy or starts
 * a spark, and the next Process call acts on that flag. A sparking shot stops moving and being
 * solid, and it is removed once the spark animation finishes. The spark is centred on the overlap
 * between the shot and the object it hit.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using antipole;

namespace platform_xna
{
	public class Projectile : GameObject
	{
		private const int MaxOffscreenDistance = 64;
		private const float ObjectImpulseAmount = 6.0f;
		private const float DrawingDepth = 0.25f;
		private const int ArmTimer = 30;
		
		/// <summary>
		/// Range limit, measured from the camera's left edge; only the rightward direction is
		/// checked.
		/// </summary>
		private const float MaxDistance = 1344.0f;
		
		public enum ProjectileType
		{
			PlayerShot
		};
		
		private int		m_Damage;
		
		private ProjectileType	m_Type;
		private bool	m_HasMaxDistance;
		private bool	m_DieWhenHitWall;
		private bool	m_DamagePlayer;
		private bool	m_DamageEnemies;
		private bool	m_Sparking;
		/// <summary>
		/// Set during collision handling and acted on at the start of the next Process call, so the
		/// shot survives until then.
		/// </summary>
		private bool	m_Destroy;

		public override void Init( Room room )
		{
			// The parameterless Init makes a player shot.
			Init( room, ProjectileType.PlayerShot );
		}
		
		public void Init( Room room, ProjectileType type )
		{
			base.Init( room );
			m_Floating	= true;
			m_Solid		= true;
			m_Heavy		= false;
			m_Type		= type;
			
			m_HasMaxDistance	= false;
			m_Damage			= 1;
			m_DieWhenHitWall	= true;
			m_DamagePlayer		= false;
			m_DamageEnemies		= true;
			m_Sparking			= false;
			m_Destroy			= false;

			// Only PlayerShot sets a box, speed cap, animation file and range limit; any other
			// type would keep the base defaults.
			if ( m_Type == ProjectileType.PlayerShot )
			{
				// config settings
				m_BoundingBox = new BoundingBox( -15.0f, -31.0f, 16.0f, 0.0f );
				m_MaxVelocity = 2.0f * Config.MaxXVelocity;
				
				m_Animation.SetFile( "Animation/playershot" );
				
				// derived settings
				m_HasMaxDistance	= true;
			}

			m_Animation.SetAnimation( "idle" );
			m_Animation.SetDepth( DrawingDepth );
		}
		
		public override void Process()
		{
			if ( false == m_Active )
				return;
			
			if ( IsPaused() )
			{
				m_Animation.SetPaused( true );
				return;
			}
			
			m_Animation.SetPaused( false );
			
			// Until the spark animation ends, Process returns here, so a sparking shot neither
			// moves nor runs its other checks.
			if ( m_Sparking )
			{
				if ( false == m_Animation.IsAnimating() )
				{
					m_Destroy = true;
				}
				else
				{
					return;
				}
			}
			
			// process destruction
			if ( m_Destroy )
			{
				// m_Active is cleared along with the removal, so any later Process call returns at
				// once.
				Game1.GetMainGame().RemoveObject( this );
				m_Active = false;
				return;
			}
			
			ObjectState end = UpdatePhysics();
			
			// A spark can start during this physics step, and then the state returned by
			// UpdatePhysics is thrown away.
			if ( m_Sparking )
			{
				return;
			}
			
			if ( m_DieWhenHitWall ) 
			{
				// Any rejected movement counts as hitting a wall; the shot is removed before its
				// new state is applied.
				if ( end.m_RejectedXMovement || end.m_RejectedYMovement )
				{
					m_Active = false;
					Game1.GetMainGame().RemoveObject( this );
					return;
				}
			}

			SetState( end );

			// check max range
			if ( m_HasMaxDistance )
			{
				// This check runs after SetState, so it uses the position from this frame's
				// physics step.
				if ( ( m_X ) > ( m_Room.GetCameraX() + MaxDistance ) )
				{
					m_Active = false;
					Game1.GetMainGame().RemoveObject( this );
					return;
				}
				
				BoundingBox boundBox = m_BoundingBox.Translate( m_X, m_Y );
				
				// A shot whose box overlaps the room's collision geometry after moving is removed.
				if ( m_Room.TestCollisionBox( ref boundBox ) )
				{
					m_Active = false;
					Game1.GetMainGame().RemoveObject( this );
					return;
				}
			}
			
			// check out of bounds
			if ( m_X < -MaxOffscreenDistance || m_X > m_Room.GetWidth() + MaxOffscreenDistance || m_Y < -MaxOffscreenDistance || m_Y > m_Room.GetHeight() + MaxOffscreenDistance )
			{
				// Allows a 64-pixel margin outside the room on each side before removal.
				m_Active = false;
				Game1.GetMainGame().RemoveObject( this );
				return;
			}
		}
		
		public override void Draw( SpriteBatch spriteBatch )
		{
			base.Draw( spriteBatch );
		}
		
		public override void UseSettings( int id )
		{
			base.UseSettings( id );
		}
		
		public override bool RejectCollision(ref ObjectState myState, GameObject obj, ref ObjectState objState)
		{
			bool result = false;
			
			if ( obj is Enemy )
			{
				// Type checks run in order, and the first match wins. A recoiling enemy is pushed
				// 6 units in the shot's direction of travel and takes no damage; there is no push
				// when the horizontal velocity is zero.
				if ( true == ( (Enemy)obj ).CanRecoil() && GetProjectileType() == ProjectileType.PlayerShot )
				{
					if ( myState.valid )
					{
						// impulse enemy away from player
						float xImpulse = 0.0f;
						if ( myState.m_VX > 0.0f )
						{
							xImpulse = ObjectImpulseAmount;
						}
						else if ( myState.m_VX < 0.0f )
						{
							xImpulse = -ObjectImpulseAmount;
						}
						
						obj.ApplyImpulse( xImpulse, 0.0f );
					}
						
					result = false;
					m_Destroy = true;
				}
				else if ( m_DamageEnemies )
				{
					obj.GetHit( this, m_Damage );
					// Cleared after the first hit, so each shot damages at most one enemy.
					m_DamageEnemies = false;
					
					result = false;
					m_Destroy = true;
				}
				else
				{
					result = false;
				}
			}
			else if ( obj is Projectile )
			{
				result = false;
			}
			else if ( obj is MovableObject )
			{
				result = false;
				
				// A damageable object takes the hit but does not destroy the shot. Any other
				// object is pushed and makes the shot spark.
				if ( myState.valid && GetProjectileType() == ProjectileType.PlayerShot )
				{
					if ( true == ( (MovableObject)obj ).IsDamagable() )
					{
						obj.GetHit( this );
					}
					else
					{
						// separate from object
						float v = 0.0f;
						if ( myState.m_VX > 0.0f )
						{
							v = ObjectImpulseAmount;
						}
						else if ( myState.m_VX < 0.0f )
						{
							v = -ObjectImpulseAmount;
						}
						obj.ApplyImpulse( v, 0.0f );
						
						Spark();
						
						result = false;
						m_Destroy = true;
					}
				}
			}
			else if ( obj is MovingObject )
			{
				// Another moving object destroys the shot only when that object's state is
				// invalid.
				m_Destroy = m_Destroy || ( objState.valid == false );
			}
			else
			{
				if ( m_DamagePlayer && obj is Player )
				{
					obj.GetHit( this );
					result = false;
				}
			}
			
			if ( m_Sparking )
			{
				m_Solid = false;
				m_Animation.SetAnimation( "spark" );
				
				float left, right, top, bottom;
				// Finds the overlap of the two boxes. If myState is invalid, the shot's current
				// position is used together with the other object's pending state; otherwise the
				// pending state of the shot is used with the other object's current position.
				if ( !myState.valid )
				{
					left	= Math.Max( m_X + m_BoundingBox.x1,	objState.m_X + obj.GetBoundingBox().x1 );
					right	= Math.Min( m_X + m_BoundingBox.x2,	objState.m_X + obj.GetBoundingBox().x2 );
					top		= Math.Max( m_Y + m_BoundingBox.y1,	objState.m_Y + obj.GetBoundingBox().y1 );
					bottom	= Math.Min( m_Y + m_BoundingBox.y2,	objState.m_Y + obj.GetBoundingBox().y2 );
				}
				else
				{
					left	= Math.Max( myState.m_X + m_BoundingBox.x1,	obj.m_X + obj.GetBoundingBox().x1 );
					right	= Math.Min( myState.m_X + m_BoundingBox.x2,	obj.m_X + obj.GetBoundingBox().x2 );
					top		= Math.Max( myState.m_Y + m_BoundingBox.y1,	obj.m_Y + obj.GetBoundingBox().y1 );
					bottom	= Math.Min( myState.m_Y + m_BoundingBox.y2,	obj.m_Y + obj.GetBoundingBox().y2 );
				}
				// Moves the spark to the centre of the overlap. For example, a shot at X 100 spans
				// 85 to 116; against an object spanning 110 to 140, the spark sits at 113.
				m_X = (left+right)/2.0f;
				m_Y = (top+bottom)/2.0f;
			}
			
			return result;
		}
		
		public override CollisionPriority GetCollisionPriority()
		{
			return CollisionPriority.Projectile;
		}
		
		public ProjectileType GetProjectileType()
		{
			return m_Type;
		}
		
		public bool IsDamagingPlayer()
		{
			return m_DamagePlayer;
		}
		
		public void Spark()
		{
			m_Sparking = true;
		}

		/// <summary>
		/// A projectile never counts as standing on another object.
		/// </summary>
		protected override bool CanGroundOn( GameObject obj )
		{
			return false;
		}
	}
}
