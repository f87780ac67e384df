/*
 * Draws a menu button from one of two textures, chosen by whether the button is active, with a
 * label and a white orb animation. While the button is active, the orb travels along a track over
 * the button. The constructor loads both textures, creates the orb through ObjectFactory and
 * builds the label, and Dispose or the finalizer hands the orb back. Each frame, Update advances
 * the orb and Draw renders the button, label and orb. SetAlpha scales the opacity of all of them.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace platform_xna
{
	class MenuButton : DisplayObject, IDisposable
	{
		private const int ItemTextXOffset = 30;
		/// <summary>
		/// The label box starts 30 pixels in and is 366 pixels wide, so it reaches 396 of the
		/// button's 426 pixels.
		/// </summary>
		private const int ItemTextWidth = 30 + 336;
		private const int ItemTextYOffset = 10;
		private const int ItemTextHeight = 56;
		private const int OrbXPos = 12;
		private const int OrbYPos = 60;
		private const int OrbTurn1Pos = 34;
		private const int OrbTurn2Pos = 48;
		private const int OrbTrackEnd = 442;
		private const int OrbFadeTime = 48;

		public const int ButtonWidth = 426;
		public const int ButtonHeight = 64;


		private Animation m_WhiteOrb;
		private Texture2D m_ButtonImage;
		private Texture2D m_ButtonImageInactive;
		private float m_X;
		private float m_Y;
		private int m_OrbPos;
	    private bool m_Active;
        private GameText m_Text;
        private GameText m_ButtonText;
        private byte m_Alpha;
        private bool m_IsConfigButton;

	    /// <summary>
	    /// Chains to the full constructor with isConfigButton false, so the label is centred.
	    /// </summary>
	    public MenuButton(float x, float y, string label):this(x, y, label, false)
	    {
	    }

	    public MenuButton(float x, float y, string label, bool isConfigButton)
	    {
	        m_X = x;
	        m_Y = y;

			m_Active = false;
			m_ButtonImage = Game1.instance.Content.Load<Texture2D>("Menu_Button");
			m_ButtonImageInactive = Game1.instance.Content.Load<Texture2D>("Menu_Button_Dead");
			m_WhiteOrb = ObjectFactory.CreateAnimation();
			m_WhiteOrb.SetFile("Animation/WhiteOrb");
			m_WhiteOrb.SetAnimation("idle");
            
            m_IsConfigButton = isConfigButton;
            // This call must come after m_IsConfigButton, m_X and m_Y are set, because SetText
            // reads them for the alignment and the label box.
            SetText(label);

            m_Alpha = 255;
	    }

		~MenuButton()
		{
			// Setting the field to null after freeing means that Dispose and this finalizer free
			// the orb at most once between them.
			if (m_WhiteOrb != null)
			{
				ObjectFactory.FreeObject(m_WhiteOrb);
				m_WhiteOrb = null;
			}
		}

		public void Dispose()
		{
			if (m_WhiteOrb != null)
			{
				ObjectFactory.FreeObject(m_WhiteOrb);
				m_WhiteOrb = null;
			}
		}

	    public void Activate()
	    {
	        // The orb restarts only when the button changes from inactive to active, so calling
	        // Activate again does not restart its run.
	        if (!m_Active)
	        {
				m_OrbPos = 0;
	        }
			m_Active = true;
	    }

		public void Deactivate()
		{
			m_OrbPos = 0;
			m_Active = false;
		}

		public void Update()
		{
			UpdateOrb();
		}

		private void UpdateOrb()
		{
			float x = m_X + OrbXPos;
			float y = m_Y + OrbYPos;

		    // The orb moves 2 units per update and wraps back to 0 once it passes 442.
		    m_OrbPos += 2;
		    if (m_OrbPos > OrbTrackEnd)
		    {
		        m_OrbPos = 0;
		    }

		    // The orb first rises straight up, then moves up and right on a diagonal, then moves
		    // right. At 40 it has risen 34+6=40 and moved right 6. At 100 it has risen 48 and
		    // moved right 14+52=66.
		    if (m_OrbPos <= OrbTurn1Pos)
		    {
		        y -= m_OrbPos;
		    }
		    else if (m_OrbPos <= OrbTurn2Pos)
		    {
		        y -= OrbTurn1Pos;
				y -= m_OrbPos - OrbTurn1Pos;
				x += m_OrbPos - OrbTurn1Pos;
		    }
		    else
		    {
		        y -= OrbTurn2Pos;
				x += OrbTurn2Pos - OrbTurn1Pos;
				x += m_OrbPos - OrbTurn2Pos;
		    }

		    float alpha = 1;
		    // The orb fades in over the first 48 units and out over the last 48. At 24, alpha is
		    // 0.5. At 420, alpha is 22/48, about 0.46. The result is then scaled by the button's
		    // alpha.
		    if (m_OrbPos < OrbFadeTime)
		    {
		        alpha = m_OrbPos/(float) OrbFadeTime;
		    }
		    else if (m_OrbPos > (OrbTrackEnd - OrbFadeTime))
		    {
                alpha = (OrbTrackEnd - m_OrbPos) / (float)OrbFadeTime;
		    }
		    m_WhiteOrb.SetAlpha(alpha * m_Alpha / 255.0f);

			m_WhiteOrb.SetPos(x, y);
			m_WhiteOrb.Update();
		}

		public void Draw(SpriteBatch spriteBatch)
		{
            Texture2D theImage;
            Vector2 position = new Vector2(m_X, m_Y);
            Color color = Color.White * (m_Alpha / 255.0f);

            if (m_Active)
		    {
		        theImage = m_ButtonImage;
		    }
		    else
		    {
		        theImage = m_ButtonImageInactive;
		    }
            spriteBatch.Draw(theImage, position, color);

            //adjust text color if not active
            if (!m_Active)
            {
                // The label of an inactive button is drawn dim gray, still scaled by the button's
                // alpha.
                color = Color.DimGray * (m_Alpha / 255.0f);
            }

            m_Text.SetColor(color);
            m_Text.Draw(spriteBatch);

            //draws the text above the button
            if (m_IsConfigButton && m_ButtonText != null)
            {
                m_ButtonText.SetColor(color);
                m_ButtonText.Draw(spriteBatch);
            }

		    if (m_Active)
		    {
				m_WhiteOrb.Draw(spriteBatch);
		    }
		}

        public void SetAlpha(byte a)
        {
            m_Alpha = a;
        }

		public void SetText(string label)
		{
            GameText.TextOptions opt = new GameText.TextOptions();
		    opt.font = "MenuFont";
            opt.bounds = new Rectangle(0,540,MainGame.SCREEN_WIDTH,ButtonHeight);
            opt.color = Color.White;

            if (!m_IsConfigButton)
            {
                opt.halign = GameText.HAlign.Center;
            }
            else
            {
                opt.halign = GameText.HAlign.Left;
            }
				opt.typewriter = false;

            // Places the label box 30 pixels right of and 10 pixels below the button's corner, 366
            // by 56 pixels.
            opt.bounds = new Rectangle
            (
                (int)(m_X + ItemTextXOffset),
                (int)(m_Y + ItemTextYOffset),
                ItemTextWidth,
                ItemTextHeight
            );

            m_Text = new GameText(label, opt);
		}

        public void SetButton(string button)
        {
        }
	}
}
