/*
 * An invisible, non-solid object that does nothing per frame. Its only effect comes in
 * UseSettings, which reads "gravity_multiplier" from its settings, falls back to 1.0 when that is
 * absent or unparsable, and passes the value to its room.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;

namespace platform_xna
{
	public class GravityModel : GameObject
	{
		private float m_GravityMultiplier;

		public override void Init( Room room )
		{
			base.Init( room );

			m_GravityMultiplier = 1.0f;

			m_Solid = false;
		}

		public override void Process()
		{
			// Do nothing
		}

		public override void Draw( SpriteBatch spriteBatch )
		{
			// Do nothing
		}

		public override void UseSettings( int id )
		{
			base.UseSettings( id );

			Settings settings = Game1.ObjectSettings.GetSettings( id );

			if (!settings.TryParseFloat( "gravity_multiplier", out m_GravityMultiplier ))
				m_GravityMultiplier = 1.0f;

			m_Room.SetGravityMultiplier( m_GravityMultiplier );
		}
	}
}
