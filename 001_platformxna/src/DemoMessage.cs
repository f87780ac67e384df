/*
 * Shows a centered background image and, after a delay, a blinking prompt; pressing Start then
 * switches to a new TitleScreen. EnterMode must run before Update or Display, because it loads the
 * backing texture, creates the prompt text and resets every counter. Update first counts through a
 * fade-in phase, then runs the prompt delay and blink timers, and Display draws according to the
 * resulting flags.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace platform_xna
{
    class DemoMessage : GameMode
    {
        enum State
        {
            FADE_IN,
            FADE_OUT,
            DISPLAY
        }

        /// <summary>
        /// These are counts of Update calls: the prompt waits 300 calls, then toggles every 60
        /// calls.
        /// </summary>
        const int PressStartDelay = 300;
        const int PressStartBlinkCount = 60;
        const int FadeSteps = 16;

        Texture2D m_Backing;
        GameText m_PressStartText;

        SpriteBatch spriteBatch;

        private int m_PressStartCountdown;
        private bool m_DelayEnded;
        private int m_PressStartBlinkCount;
        private bool m_PressStartOn;

        private State m_FadeState;
        private int m_FadeCount;

        public DemoMessage()
        {
            IGraphicsDeviceService GraphicsService = (IGraphicsDeviceService)Game1.instance.Services.GetService(typeof(IGraphicsDeviceService));
            spriteBatch = new SpriteBatch(GraphicsService.GraphicsDevice);
        }

        public void EnterMode()
        {
            m_Backing = Game1.instance.Content.Load<Texture2D>("DemoBG");

            m_DelayEnded = false;
            // Resetting here makes each entry into this mode restart the fade, delay and blink
            // from the start.
            m_PressStartCountdown = PressStartDelay;
            m_PressStartOn = false;
            m_FadeState = State.FADE_IN;
            m_FadeCount = 0;

            GameText.TextOptions opts = new GameText.TextOptions();
            // The prompt box spans X 896 to 1216 and Y 648 to 720, with the text right-aligned and
            // vertically centered inside it.
            opts.bounds.X = 896;
            opts.bounds.Y = 648;
            opts.bounds.Width = 320;
            opts.bounds.Height = 72;
            opts.font = "MenuFont";
            opts.halign = GameText.HAlign.Right;
            opts.valign = GameText.VAlign.Center;
            opts.color = Color.White;
            m_PressStartText = new GameText(Properties.Resources.title_press_start, opts);
            m_PressStartText = new GameText("PRESS ENTER", opts);            
        }

        public void ExitMode()
        {

        }

        public void Update()
        {
            // Returning early holds the delay countdown and input checks until 16 fade-in calls
            // have passed.
            if(m_FadeState == State.FADE_IN)
            {
                m_FadeCount++;
                if(m_FadeCount >= FadeSteps)
                {
                    m_FadeState = State.DISPLAY;
                }
                return;
            }

            if(m_FadeState == State.FADE_OUT)
            {
                m_FadeCount--;
                if(m_FadeCount <= 0)
                {
                    Game1.instance.SetMode(new TitleScreen());
                }
                return;
            }

            // The prompt turns on at the 300th call after the fade-in ends, and the blink timer
            // starts then.
            if (m_PressStartCountdown > 0)
            {
                m_PressStartCountdown--;
                if (m_PressStartCountdown <= 0)
                {
                    m_DelayEnded = true;
                    m_PressStartOn = true;
                    m_PressStartBlinkCount = PressStartBlinkCount;
                }
            }
            if (m_DelayEnded)
            {
                if((GameInput.GetNewButtons()&GameInput.GameButtons.Start)!=0)
                {
                    Game1.instance.SetMode(new TitleScreen());
                }
                // After the delay, the prompt is visible for 60 calls and hidden for 60 calls, in
                // turn.
                m_PressStartBlinkCount--;
                if(m_PressStartBlinkCount <= 0)
                {
                    m_PressStartBlinkCount = PressStartBlinkCount;
                    m_PressStartOn = !m_PressStartOn;
                }
            }
        }   
     
        public void Display()
        {
            Vector2 pos = new Vector2();
            // With integer division, a 1280-wide screen and a 1024-wide texture give X = 128.
            pos.X = (Game1.ScreenWidth - m_Backing.Width) / 2;
            pos.Y = (Game1.ScreenHeight - m_Backing.Height) / 2;

            spriteBatch.Begin();
            spriteBatch.Draw(m_Backing, pos, Color.White);
            if (m_PressStartOn)
                m_PressStartText.Draw(spriteBatch);

            spriteBatch.End();
        }
    }
}
