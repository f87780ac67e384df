/*
 * Scrolls a block of credits text up the screen while the title music loops. It returns to the
 * title screen when the text has fully passed the top, or when jump, start or cancel is newly
 * pressed after a short lock-out. EnterMode builds the text and resets the scroll position and
 * skip counter. Update moves the text and checks both exits each frame, and Display draws it with
 * the sprite batch made in the constructor.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using antipole;

namespace platform_xna
{
    public class Credits : GameMode
    {
        /// <summary>
        /// Height of the layout box given to GameText; the end-of-scroll test uses the measured
        /// text height, not this value.
        /// </summary>
        const int TextHeight = 2000;

        const int TextXOffset = MainGame.SCREEN_WIDTH/5;

        const int TextWidth = MainGame.SCREEN_WIDTH - (TextXOffset*2);

        /// <summary>
        /// The text starts below the bottom edge of the screen so it scrolls in from off screen.
        /// </summary>
        const int CreditsStartYPos = MainGame.SCREEN_HEIGHT+72;
        const int CreditsEndBottomYPos = -(64+8);

        /// <summary>
        /// Pixels moved per Update call; being fractional, the position is kept as a float and
        /// truncated only when the text is placed.
        /// </summary>
        const float ScrollRate = 0.5f;

        /// <summary>
        /// Number of Update calls during which the skip buttons are ignored.
        /// </summary>
        const int ButtonSkipDelay = 60;

        private SpriteBatch spriteBatch;
        GameText m_Credits;
        float m_CreditsYPos;

        int m_SkipDelay;

        public Credits()
        {
            IGraphicsDeviceService graphicsService = (IGraphicsDeviceService)Game1.instance.Services.GetService(typeof(IGraphicsDeviceService));
            
            spriteBatch = new SpriteBatch( graphicsService.GraphicsDevice );
        }

        public void EnterMode()
        {
            string credits = "";
            // The bound is inclusive, so keys credits_0 through credits_CreditsLines are joined,
            // each followed by a newline; with CreditsLines at 2 that gives three lines.
            for (int i = 0; i <= Config.CreditsLines; ++i)
            {
                string key = "credits_" + i;
                credits += platform_xna.Properties.Resources.ResourceManager.GetString(key) + "\n";
            }

            GameText.TextOptions opts = new GameText.TextOptions();
            opts.bounds = new Rectangle(TextXOffset, CreditsStartYPos, TextWidth, TextHeight);
            opts.color = Color.White;
            opts.typewriter = false;
            opts.font = "MessageFont";
            opts.halign = GameText.HAlign.Center;
            m_Credits = new GameText(credits, opts);

            m_CreditsYPos =CreditsStartYPos;

            Song titleSong = Game1.instance.Content.Load<Song>("Music/AntipoleTitle");
            MediaPlayer.IsRepeating = true;
            MediaPlayer.Play(titleSong);

            // Prevent skipping too quickly
            m_SkipDelay = ButtonSkipDelay;
        }
        public void ExitMode() { }

        public void Update()
        {
            Rectangle bounds = m_Credits.GetBounds();

            m_CreditsYPos -= ScrollRate;
            m_Credits.SetPos(bounds.X, (int)m_CreditsYPos);

            // Ends once the text's bottom edge rises above CreditsEndBottomYPos; e.g. with a text
            // height of 1000 that happens when the Y position falls below -1072.
            if( m_CreditsYPos + m_Credits.GetTextHeight() < CreditsEndBottomYPos )
            {
                Game1.instance.SetMode( new TitleScreen() );
            }

            // Buttons are read only after the counter reaches zero, while the scroll-out exit
            // above is checked every frame.
            if (m_SkipDelay > 0)
            {
                --m_SkipDelay;
            }
            else
            {
                GameInput.GameButtons newButtons = GameInput.GetNewButtons();
                if ((newButtons & (GameInput.GameButtons.Jump | GameInput.GameButtons.Start | GameInput.GameButtons.Cancel)) != 0)
                {
                    Game1.instance.SetMode(new TitleScreen());
                }
            }
        }

        public void Display()
        {
            spriteBatch.Begin();

            m_Credits.Draw(spriteBatch);

            spriteBatch.End();
        }
    }
}
