/*
 * Rope sprite that follows the player while repelling, held 64 units above the player. Once
 * repelling stops, it rises 4 units per frame and removes itself when its Y drops below 0.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using AnimationDataTypes;

namespace platform_xna
{
	/// <summary>
	/// Center of repel rope animation
	/// Centered on player
	/// Removes itself when top of wall/landing reached
	/// </summary>
	public class RepelRope : GameObject
	{
        private const float AnimationDepth = 0.9f;
        private const float PlayerYOffset = 64;
        private const float RecoilYVel = -4;
		
		public override void Init(Room room)
		{
			base.Init(room);
            // Box is 32 wide and 32 tall above the origin; the rope is non-solid.
            m_BoundingBox = new BoundingBox(-16, -32, 16, 0);
            m_Solid = false;
			
			m_Animation.SetFile("Animation/RepelRope");
			m_Animation.SetAnimation("idle");
	    	m_Animation.SetDepth(AnimationDepth);
		}
		
		public override void Process()
		{
		    if (m_Active == false || IsPaused())
			return;

		    // Requires the current mode to be MainGame, since GetMainGame returns null otherwise.
		    Player player = Game1.GetMainGame().GetPlayer();
		    if (player.IsRepelling())
		    {
			m_X = player.m_X;
			m_Y = player.m_Y - PlayerYOffset;
		    }
		    else
		    {
			if (m_Y >= 0)
				m_Y += RecoilYVel;
			else
			    Game1.GetMainGame().RemoveObject(this);
		    }
		}
		
		protected override bool CanCollide(GameObject obj)
		{
			return false;
		}

        public override GameObject.CollisionPriority GetCollisionPriority()
		{
            return GameObject.CollisionPriority.Default;
		}
	}
}
