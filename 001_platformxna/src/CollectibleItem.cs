/*
 * A pickup object whose Init picks its physics and idle animation by type and whose SetID ties it
 * to saved item state. Each frame, Process moves it and calls Collect when the player overlaps it.
 * Collect applies the item's effect to GameState or the player, plays a sound and removes the item
 * from the game. Random drops pop upward, fall under gravity and can expire after a time-to-live,
 * while placed items float in place. An origin room and id can be recorded and read back.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;

namespace platform_xna
{
	/// <summary>
	/// Base class for all items that the player can collect.
	/// </summary>
	public class CollectibleItem : GameObject
	{
		public enum CollectibleType
		{
			GravityFlip,
			EnergyUpgrade,
			HealthUpgrade,
			Orb,
			HealthRefill,
			CollectibleCoin,
			Shoot
		};

		public const float CollectedCoinAlpha = 0.75f;
		public static Color CollectedCoinColor = Color.Gray;

		private CollectibleType m_Type;
		/// <summary>
		/// Frames left before the item removes itself; 0 means it never expires.
		/// </summary>
		private int m_TimeToLive;

		private bool m_RandomDrop;
		/// <summary>
		/// Frames left during which Process forces a vertical acceleration of -3, so a dropped item
		/// keeps rising briefly before it falls.
		/// </summary>
		private int m_FallCountdown;
		private string m_OriginRoom;
		private int m_OriginID;

		public void Init( Room room, CollectibleType type, bool randomDrop )
		{
			base.Init( room );

			// A 32-pixel-wide box standing on the origin: x from -16 to 15, y from -31 to 0.
			m_BoundingBox = new BoundingBox( -16, -31, 15, 0 );

			m_RandomDrop = randomDrop;
			if (randomDrop)
			{
				m_VY = -3;
				m_AX = m_AY = 0;
				m_Floating = false;

				// TimeToLive
				if (type != CollectibleType.Orb)
					m_TimeToLive = 5 * 60; // 5 seconds
				else
					m_TimeToLive = 0;

				m_FallCountdown = 3;
			}
			else
			{
				m_VX = m_VY = 0;
				m_AX = m_AY = 0;
				m_Floating = true;

				m_TimeToLive = 0;
				m_FallCountdown = 0;
			}

			m_Solid = true;
			m_Heavy = false;

			// Type
			m_Type = type;

			// Default animation
			m_Animation.SetFile( "Animation/CollectibleItems");

			switch (m_Type)
			{
				case CollectibleType.GravityFlip:
					m_Animation.SetAnimation("gravity_idle");
					// A gravity flip or shoot item that is already owned starts inactive, so it is
					// not offered again.
					if (GameState.HasGravityFlip)
						m_Active = false;
					break;
				case CollectibleType.Shoot:
					m_Animation.SetAnimation("shoot_idle");
					if (GameState.HasShoot)
						m_Active = false;
					break;
				case CollectibleType.Orb:
					m_Animation.SetAnimation("exit_idle");
					// Raises the orb's top edge to 192 above its origin, which gives it a much
					// taller pickup area than other items.
					m_BoundingBox.y1 = -192;
					break;
				case CollectibleType.HealthUpgrade:
					m_Animation.SetAnimation("health_idle");
					break;
				case CollectibleType.HealthRefill:
					m_Animation.SetAnimation("health_idle");
					break;
				case CollectibleType.CollectibleCoin:
					m_Animation.SetAnimation("coin_idle");
					m_Animation.SetDepth( 0.7f );
					break;
				default:
					m_Animation.SetAnimation("energy_idle");
					break;
			}
		}

		public override void Process()
		{
			if (!m_Active) return;
			if (IsPaused()) { m_Animation.SetPaused(true); return; }
			m_Animation.SetPaused( false );

			if (m_FallCountdown > 0)
			{
				m_AY = -3;
				m_FallCountdown--;
			}

			GetState();
			ObjectState state = UpdatePhysics();
			SetState( state );

			// Only a positive value counts down, and the item removes itself on the frame it
			// reaches zero, before the pickup check can run.
			if (m_TimeToLive > 0)
			{
				if ((--m_TimeToLive) == 0)
				{
					m_Active = false;
					Game1.GetMainGame().RemoveObject( this );
					return;
				}
			}

			// Check for pickup
			Player player = Game1.GetMainGame().GetPlayer();
			// A dying player cannot pick anything up.
			if (!player.IsDying() && CollisionTest( player ))
				Collect();
		}

		public override void UseSettings( int id )
		{
			base.UseSettings( id );
		}

		/// <summary>
		/// Coins turn the given id into an item index through GetItemIDForCoin. Only energy
		/// upgrades, health upgrades and coins then consult HasItemID, and those already collected
		/// start inactive. A coin that was held in the saved session but not yet in this one stays
		/// collectable but is drawn faded grey.
		/// </summary>
		public override void SetID( int id )
		{
			// If this is a coin, convert type ID into item index
			if (m_Type == CollectibleType.CollectibleCoin)
				m_ID = GameState.GetItemIDForCoin( id );
			else
				m_ID = id;

			// Orbs, health refills, gravity flips and shoot items return here and skip the
			// collected check entirely.
			switch (m_Type)
			{
				case CollectibleType.EnergyUpgrade:
				case CollectibleType.HealthUpgrade:
				case CollectibleType.CollectibleCoin:
					break;
				case CollectibleType.Orb:
				case CollectibleType.HealthRefill:
					return;
				default:
					return;
			}

			// Check if collected
			if (GameState.HasItemID[m_ID])
			{
				m_Active = false;
			}
			else
			{
				// Game from a saved session?
				if ((m_Type == CollectibleType.CollectibleCoin) && GameState.SavedHasItemID[m_ID])
				{
					m_Animation.SetAlpha( CollectedCoinAlpha );
					m_Animation.SetTint( CollectedCoinColor );
				}
			}
		}

		/// <summary>
		/// Each type applies its own effect. Special items swap the sound to "special_item". The
		/// orb ends the level with the next level number and is neither removed nor given the
		/// generic pickup sound. Everything else is deactivated and removed after its sound plays.
		/// </summary>
		public void Collect()
		{
			Player player = Game1.GetMainGame().GetPlayer();

			bool remove = true;
			bool playsound = true;		// Should the generic item pickup sound play?
			string soundEffect = "item_pickup";

			switch (m_Type)
			{
				case CollectibleType.GravityFlip:
					GameState.HasGravityFlip = true;
					if (GameInput.IsControllerDisconnected())
						Game1.GetMainGame().DisplayMessage( platform_xna.Properties.Resources.acquired_gravity_flip_keyboard );
					else
						Game1.GetMainGame().DisplayMessage( platform_xna.Properties.Resources.acquired_gravity_flip_gamepad );
					soundEffect = "special_item";
					break;
				case CollectibleType.Shoot:
					GameState.HasShoot = true;
					Game1.GetMainGame().GetPlayer().CollectGun();
					if (GameInput.IsControllerDisconnected())
						Game1.GetMainGame().DisplayMessage( platform_xna.Properties.Resources.acquired_shoot_keyboard );
					else
						Game1.GetMainGame().DisplayMessage( platform_xna.Properties.Resources.acquired_shoot_gamepad );
					soundEffect = "special_item";
					break;
				case CollectibleType.CollectibleCoin:
					// The coin description message appears only for the first coin collected.
					if (!GameState.DisplayedCoinInfo)
					{
						GameState.DisplayedCoinInfo = true;
						Game1.GetMainGame().DisplayMessage( platform_xna.Properties.Resources.coin_description );
					}
					GameState.CollectItem( m_ID );
					break;
				case CollectibleType.HealthUpgrade:
					GameState.AddHealthUpgrade( m_ID );
					player.RefillHealth();
					break;
				case CollectibleType.EnergyUpgrade:
					GameState.AddEnergyUpgrade( m_ID );
					player.RefillEnergy();
					Game1.GetMainGame().DisplayMessage( platform_xna.Properties.Resources.acquired_energy_upgrade );
					soundEffect = "special_item";
					break;
				case CollectibleType.Orb:
					// Trigger end of level
					Game1.GetMainGame().EndLevel( 1 + GameState.CurrentLevel );
					remove = false;
					playsound = false;
					break;
				case CollectibleType.HealthRefill:
					player.AddHealth( 1 );
					break;
			}

			// Sound
			if (playsound)
				SoundManager.PlayEffect( soundEffect, m_X, m_Y );

			// Remove
			if (remove)
			{
				m_Active = false;
				Game1.GetMainGame().RemoveObject( this );
			}
		}

		protected override bool CanCollide( GameObject obj )
		{
			return false;
		}

		public void SetTimeToLive( int time )
		{
			m_TimeToLive = time;
		}

		public override CollisionPriority GetCollisionPriority()
		{
			return CollisionPriority.CollectibleItem;
		}

		public void SetOrigin( string room, int id )
		{
			m_OriginRoom = room;
			m_OriginID = id;
		}

		/// <summary>
		/// Returns false with null and -1 when no non-null origin room has been set.
		/// </summary>
		public bool GetOrigin( out string room, out int id )
		{
			if (m_OriginRoom == null)
			{
				room = null; id = -1;
				return false;
			}

			room = m_OriginRoom;
			id = m_OriginID;
			return true;
		}
	}
}
