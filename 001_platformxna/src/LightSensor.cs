/*
 * Emitter and receiver sensors form pairs. An emitter looks among the live objects for the nearest
 * receiver to its right at exactly the same Y and casts a beam toward it. Each frame the beam area
 * is tested against every active solid object, and any overlap breaks the beam. The beam is drawn
 * only up to the nearest blocker. The result drives SetIDActive for this sensor's ID, which is
 * active while the beam is blocked.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;

namespace platform_xna
{
public class LightSensor : GameObject
	{
		private bool m_IsEmitter;
		private LightSensor m_Receiver;

		private Texture2D m_LightBeam;
		private Rectangle m_LightDrawBox;
		private Rectangle m_LightSrcBox;
		private bool m_LightEnabled;
		private bool m_LightVisible;

		public override void Init( Room room )
		{
			base.Init( room );

			m_BoundingBox = new BoundingBox( 2, 2, 30, 30 );

			m_VX = m_VY = 0;
			m_AX = m_AY = 0;
			m_Floating = true;
			m_Solid = false;
			m_Heavy = false;

			m_Receiver = null;

			m_IsEmitter = true;

			m_LightDrawBox = new Rectangle();
			m_LightSrcBox = new Rectangle();

			m_LightBeam = Game1.instance.Content.Load<Texture2D>("Sprite/light_beam_horiz");

			m_Animation.SetFile( "Animation/LightSensor" );
			m_Animation.SetAnimation( "idle_horiz" );
		}

		public bool IsEmitter() { return m_IsEmitter; }

		/// <summary>
		/// Receivers are drawn flipped horizontally.
		/// </summary>
		public void SetEmitter( bool emitter )
		{
			m_IsEmitter = emitter;
			SetHFlip( !emitter );
		}

		public override void Process()
		{
			if (!m_Active) return;
			if (IsPaused()) { m_Animation.SetPaused(true); return; }
			m_Animation.SetPaused( false );

			List<GameObject> objects = Game1.GetMainGame().GetObjects();

			// Search for receiver if we are emitter
			if (m_IsEmitter && m_Receiver == null)
			{
				foreach (GameObject obj in objects)
				{
					if (obj is LightSensor && obj != this)
					{
						LightSensor s = (LightSensor) obj;

						if (!s.IsEmitter() && obj.m_X > m_X && obj.m_Y == m_Y)
						{
							if (m_Receiver == null || s.m_X < m_Receiver.m_X)
								m_Receiver = s;
						}
					}
				}
			}


			m_LightEnabled = m_LightVisible = false;

			// Check beam
			if (m_IsEmitter && m_Receiver != null)
			{
				// min is the receiver's left edge and left is the emitter's right edge; the test
				// box spans from the emitter's top to the receiver's bottom.
				float min = m_Receiver.m_X + m_Receiver.m_BoundingBox.x1;
				float xmin = min;

				float left = m_X + m_BoundingBox.x2;

				BoundingBox box = new BoundingBox();
				box.x1 = m_X + m_BoundingBox.x2;
				box.y1 = m_Y + m_BoundingBox.y1;
				box.x2 = m_Receiver.m_X + m_Receiver.m_BoundingBox.x1;
				box.y2 = m_Receiver.m_Y + m_Receiver.m_BoundingBox.y2;

				m_LightEnabled = true;

				foreach (GameObject other in objects)
				{
					if (other.IsActive() && other.IsSolid())
					{
						BoundingBox otherBox = other.GetBoundingBox();
						otherBox = otherBox.Translate( other.m_X, other.m_Y );

						if (box.Collides( otherBox ))
						{
							xmin = System.Math.Min( xmin, otherBox.x1 );
							m_LightEnabled = false;
						}
					}
				}

				// The blocker edge is clamped to at least the emitter's edge, then extended 5
				// pixels but never past the receiver. For example, with left 130, min 322 and a
				// blocker at 200, xmin becomes 205: the drawn width is 75 and the source width is
				// the beam texture width times 75/192.
				xmin = System.Math.Max( left, xmin );
				xmin = System.Math.Min( xmin + 5, min );

				if (xmin > left)
				{
					m_LightDrawBox.X = (int) (m_X + m_BoundingBox.x2 - m_Room.GetCameraX());
					m_LightDrawBox.Y = (int) (m_Y + m_BoundingBox.y1 - m_Room.GetCameraY());
					m_LightDrawBox.Height = (int) (m_BoundingBox.y2 - m_BoundingBox.y1);
					m_LightDrawBox.Width = (int) (xmin - (m_X + m_BoundingBox.x2));
					m_LightSrcBox.X = m_LightSrcBox.Y = 0;
					m_LightSrcBox.Width = (int) (m_LightBeam.Width * (xmin - left) / (min - left));
					m_LightSrcBox.Height = m_LightBeam.Height;
					m_LightVisible = true;
				}

				// The ID is set active while the beam is blocked and inactive while it reaches the
				// receiver.
				Game1.GetMainGame().SetIDActive( m_ID, !m_LightEnabled );
			}
		}

		public override void Draw( SpriteBatch spriteBatch )
		{
			base.Draw( spriteBatch );

			// The beam is drawn after the sensor sprite, and only when at least part of it is
			// visible.
			if (m_LightVisible)
				spriteBatch.Draw( m_LightBeam, m_LightDrawBox, m_LightSrcBox, Color.White );
 		}

		public override void UseSettings( int id )
		{
			base.UseSettings( id );
		}

		public override CollisionPriority GetCollisionPriority()
		{
			return CollisionPriority.Default;
		}
	}
}
