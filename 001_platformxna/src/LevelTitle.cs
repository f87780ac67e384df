/*
 * Shows a level's title as a strip of ten card textures with the title text on top. The strip
 * slides in from the right, eases to a stop, holds, slides off to the left and then hands over to
 * MainGame. EnterMode reads the title and places the text. Update advances m_XPos and moves the
 * text by the same step so both travel together. Display draws the cards starting at SCREEN_WIDTH
 * minus m_XPos. A null or empty title skips the sequence and goes straight to MainGame.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace platform_xna
{
    public class LevelTitle : GameMode
    {
        private const int NumCards          = 10;

        private const int TitleWidth        = 1024;
        private const int TitleMargin       = 128;
        private const int TitleHeight       = 160;
        private const int TitleYOffset      = 340;

        private const int XVelBase          = 64;
        private const int PauseTimer        = 60;

        SpriteBatch spriteBatch;
        GameText m_Title;
        Texture2D[] m_Cards;

        int m_XPos;
        int m_PauseTime;
        int m_CardYPos;

        public LevelTitle()
        {
            IGraphicsDeviceService graphicsService = (IGraphicsDeviceService)Game1.instance.Services.GetService(typeof(IGraphicsDeviceService));
            spriteBatch = new SpriteBatch(graphicsService.GraphicsDevice);

            // Textures are named by index with a zero before it, so card 3 loads title_card_a_03.
            m_Cards = new Texture2D[NumCards];
            for (int i = 0; i < NumCards; ++i)
            {
                string texName = "title_card_a_";
                if (i < NumCards)
                {
                    texName += "0";
                }
                texName += i.ToString();
                m_Cards[i] = Game1.instance.Content.Load<Texture2D>(texName);
            }
        }

        #region GameMode API

        public void EnterMode()
        {
            string sLevelTitle = GameState.GetLevelTitle();

            if (sLevelTitle == null || sLevelTitle.Length == 0)
            {
                Game1.instance.SetMode(new MainGame());
                return;
            }

            m_CardYPos = ( MainGame.SCREEN_HEIGHT - m_Cards[0].Height ) / 2;

            GameText.TextOptions options = new GameText.TextOptions();
            // The text box starts off-screen to the right, at the far end of the card strip as it
            // sits before sliding. Its right edge is SCREEN_WIDTH plus the strip width minus
            // TitleMargin, so the right-aligned title ends 128 units short of the strip's end.
            int xPos = MainGame.SCREEN_WIDTH + m_Cards[0].Width * m_Cards.Length - TitleWidth - TitleMargin;
            int yPos = m_CardYPos + TitleYOffset;
            options.bounds = new Rectangle( xPos, yPos, TitleWidth, TitleHeight );
            options.color = Color.White;
            options.typewriter = false;
            options.font = "LevelTitleFont";
            options.halign = GameText.HAlign.Right;
            options.valign = GameText.VAlign.Center;

            m_Title = new GameText(sLevelTitle, options);


            m_XPos = 0;
            m_PauseTime = 0;
        }

        public void ExitMode() { }

        public void Update()
        {
            // m_Title stays null until EnterMode finds a title, so Update and Display do nothing
            // before that.
            if (m_Title == null)
            {
                return;
            }

            if (m_XPos < m_Cards[0].Width * m_Cards.Length)
            {
                int totalWidth      = m_Cards[0].Width * m_Cards.Length;
                int xVel            = XVelBase;

                // Halves the step while fewer than four steps remain, which eases the strip into
                // its stop. For example, with 100 units left, 64 becomes 32 and then 16. The step
                // never drops below 1.
                while (totalWidth - m_XPos < xVel * 4 && xVel > 1)
                {
                    xVel /= 2;
                }

                m_XPos += xVel;
                // Clamped so the hold phase begins at exactly the full strip width.
                if (m_XPos > m_Cards[0].Width * m_Cards.Length)
                {
                    m_XPos = m_Cards[0].Width * m_Cards.Length;
                }

                m_Title.Move(-xVel, 0);
            }
            else
            {
                // Once the strip is in place it holds for PauseTimer (60) frames. It then slides
                // out at the full step until it has moved one more screen width, and after that
                // MainGame starts.
                if (m_PauseTime < PauseTimer)
                {
                    m_PauseTime++;
                }
                else if (m_XPos < m_Cards[0].Width * m_Cards.Length + MainGame.SCREEN_WIDTH)
                {
                    m_XPos += XVelBase;
                    m_Title.Move(-XVelBase, 0);
                }
                else
                {
                    Game1.instance.SetMode(new MainGame());
                }
            }
        }

        public void Display()
        {
            if (m_Title == null)
            {
                return;
            }

            spriteBatch.Begin();

            Vector2 pos = new Vector2();
            pos.Y = (MainGame.SCREEN_HEIGHT - m_Cards[0].Height) / 2;
            pos.X = MainGame.SCREEN_WIDTH - m_XPos;

            // Cards are laid side by side, each one starting where the previous card's width ends.
            foreach (Texture2D tex in m_Cards)
            {
                spriteBatch.Draw(tex, pos, Color.White);
                pos.X += tex.Width;
            }

            m_Title.Draw(spriteBatch);

            spriteBatch.End();

        }
        #endregion
    }
}
