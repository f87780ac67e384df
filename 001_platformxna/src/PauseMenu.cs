/*
 * Modal pause menu drawn over the game. Activate opens it on Continue, Restart and Quit, and
 * Restart or Quit each lead to a No/Yes confirmation. Process reads newly pressed buttons, moves a
 * wrapping cursor, switches state on Accept and then highlights the button under the cursor.
 * Update and Draw only animate and render the buttons for the current state. Choosing Yes closes
 * the menu and raises a request flag, read through IsQuitRequested or IsRestartRequested, that
 * stays set until the next Activate.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace platform_xna
{
    class PauseMenu
    {
        const int ButtonXPos = 427;
        const int TitleWidth  = 600;
        const int TitleXPos = (MainGame.SCREEN_WIDTH-TitleWidth)/2;
        const int BoxTop = 256;
        const int BoxBottom = 570;
        const int TitleTop = BoxTop-32;
        const int TitleHeight = 96;
        const int ButtonHeight = 64;
        /// <summary>
        /// TitleTop is 256 - 32 = 224, so Continue sits at 224 + 96 + 58 = 378, Restart at 442 and
        /// Quit at 570 - 64 = 506.
        /// </summary>
        const int ContinueYPos = TitleTop + TitleHeight + 58;
        const int RestartYPos  = ContinueYPos + ButtonHeight;
        const int QuitYPos    = BoxBottom - ButtonHeight;
        const int YesYPos     = BoxBottom - ButtonHeight;
        const int NoYPos      = RestartYPos;

        enum State
        {
            Inactive,
            Paused,
            ConfirmQuit,
            ConfirmRestart
        }

        Texture2D m_MenuBacking;
        MenuButton m_Continue;
        MenuButton m_Quit;
        MenuButton m_Restart;
        MenuButton m_Yes;
        MenuButton m_No;
        GameText m_Paused;
        GameText m_ConfirmQuit;
        GameText m_ConfirmRestart;

        /// <summary>
        /// Inactive makes Update, Draw and Process return immediately.
        /// </summary>
        State m_State;
        /// <summary>
        /// Index of the highlighted choice: in Paused, 0 is Continue, 1 Restart and 2 Quit; in the
        /// confirmation states, 0 is No and 1 is Yes.
        /// </summary>
        int m_CursorPos;
        /// <summary>
        /// 3 in Paused and 2 in the confirmation states; bounds the cursor's wrap-around.
        /// </summary>
        int m_NumChoices;
        /// <summary>
        /// Set only by a Yes confirmation and cleared only by Activate.
        /// </summary>
        bool m_QuitRequested;
        bool m_RestartRequested;

        public PauseMenu()
        {
            m_MenuBacking = Game1.instance.Content.Load<Texture2D>("LevelSummary");

            m_Continue = new MenuButton(ButtonXPos, ContinueYPos, platform_xna.Properties.Resources.pause_continue);
            m_Restart = new MenuButton(ButtonXPos, RestartYPos, platform_xna.Properties.Resources.pause_restart);
            m_Quit = new MenuButton(ButtonXPos, QuitYPos, platform_xna.Properties.Resources.pause_quit);
            // No and Yes reuse the Restart and Quit positions. During confirmation, No is
            // therefore the upper choice at 442 and Yes the lower at 506, which is why cursor 0
            // means No.
            m_No = new MenuButton(ButtonXPos, RestartYPos, platform_xna.Properties.Resources.no);
            m_Yes = new MenuButton(ButtonXPos, QuitYPos, platform_xna.Properties.Resources.yes);

            var textOptions = new GameText.TextOptions();
            textOptions.font = "MenuFont";
            textOptions.color = Color.White;
            // All three titles share one options object and occupy the same centred rectangle;
            // only one is drawn per state.
            textOptions.bounds = new Rectangle(TitleXPos, TitleTop, TitleWidth, TitleHeight);
            textOptions.halign = GameText.HAlign.Center;
            textOptions.valign = GameText.VAlign.Center;
            m_Paused = new GameText(platform_xna.Properties.Resources.pause_title, textOptions);
            m_ConfirmQuit = new GameText(platform_xna.Properties.Resources.pause_confirm_quit, textOptions);
            m_ConfirmRestart = new GameText(platform_xna.Properties.Resources.pause_confirm_restart, textOptions);

            m_State = State.Inactive;
        }

        /// <summary>
        /// Buttons are updated in every active state, including those not drawn in it.
        /// </summary>
        public void Update()
        {
            if (m_State == State.Inactive)
            {
                return;
            }

            m_Continue.Update();
            m_Restart.Update();
            m_Quit.Update();
            m_Yes.Update();
            m_No.Update();
        }

        /// <summary>
        /// Issues no Begin/End, so it must be called inside a batch the caller has already begun.
        /// The backing is centred with integer division, which drops half a pixel when the size
        /// difference is odd.
        /// </summary>
        public void Draw(SpriteBatch spriteBatch)
        {
            if (m_State == State.Inactive)
            {
                return;
            }

            Vector2 pos = new Vector2();
            pos.X = (MainGame.SCREEN_WIDTH - m_MenuBacking.Width) / 2;
            pos.Y = (MainGame.SCREEN_HEIGHT - m_MenuBacking.Height) / 2;
            spriteBatch.Draw(m_MenuBacking, pos, Color.White);

            //Text
            if (m_State == State.Paused)
            {
                m_Paused.Draw(spriteBatch);
                m_Continue.Draw(spriteBatch);
                m_Restart.Draw(spriteBatch);
                m_Quit.Draw(spriteBatch);
            }
            else if(m_State == State.ConfirmQuit)
            {
                m_ConfirmQuit.Draw(spriteBatch);
                m_Yes.Draw(spriteBatch);
                m_No.Draw(spriteBatch);
            }
            else if (m_State == State.ConfirmRestart)
            {
                m_ConfirmRestart.Draw(spriteBatch);
                m_Yes.Draw(spriteBatch);
                m_No.Draw(spriteBatch);
            }
        }

        public bool IsActive()
        {
            return m_State != State.Inactive;
        }

        /// <summary>
        /// Runs the menu's input for one call. Up wins over Down when both are reported. Accept is
        /// checked afterwards in the same call and acts on the already-moved cursor.
        /// </summary>
        public void Process()
        {
            if(m_State == State.Inactive)
            {
                return;
            }

            if ((GameInput.GetNewButtons() & GameInput.GameButtons.Up) != 0)
            {
                if (m_CursorPos > 0)
                {
                    m_CursorPos--;
                }
                else
                {
                    // Wraps to the last choice, e.g. from Continue (0) up to Quit (2).
                    m_CursorPos = m_NumChoices - 1;
                }
                SoundManager.PlayEffect("menu_move");
            }
            else if ((GameInput.GetNewButtons() & GameInput.GameButtons.Down) != 0)
            {
                if (m_CursorPos < m_NumChoices - 1)
                {
                    m_CursorPos++;
                }
                else
                {
                    m_CursorPos = 0;
                }
                SoundManager.PlayEffect("menu_move");
            }
            if ((GameInput.GetNewButtons() & GameInput.GameButtons.Accept) != 0)
            {
                if (m_State == State.Paused)
                {
                    // Choice indices follow the top-to-bottom order set by the Y positions.
                    if (m_CursorPos == 0) //Continue
                    {
                        m_State = State.Inactive;
                    }
                    else if(m_CursorPos == 1) //Restart
                    {
                        m_State = State.ConfirmRestart;
                        m_NumChoices = 2;
                        // Both confirmation buttons are cleared so the highlight block below
                        // lights only No, since the cursor is reset to 0.
                        m_Yes.Deactivate();
                        m_No.Deactivate();
                    }
                    else //Quit
                    {
                        m_State = State.ConfirmQuit;
                        m_NumChoices = 2;
                        m_Yes.Deactivate();
                        m_No.Deactivate();
                    }
                    SoundManager.PlayEffect("menu_accept");
                }
                else if(m_State == State.ConfirmRestart)
                {
                    if (m_CursorPos == 0) //No
                    {
                        m_State = State.Paused;
                        // Returning to Paused clears stale highlights; the highlight block then
                        // activates Continue for cursor 0.
                        m_NumChoices = 3;
                        m_Continue.Deactivate();
                        m_Quit.Deactivate();
                    }
                    else //Yes
                    {
                        // Yes closes the menu in the same call, so the owner sees IsActive false
                        // and the request flag together.
                        m_State = State.Inactive;
                        m_RestartRequested = true;
                    }
                    SoundManager.PlayEffect("menu_accept");
                }
                else
                {
                    if (m_CursorPos == 0) //No
                    {
                        m_State = State.Paused;
                        m_NumChoices = 3;
                        m_Continue.Deactivate();
                        m_Quit.Deactivate();
                    }
                    else //Yes
                    {
                        m_State = State.Inactive;
                        m_QuitRequested = true;
                    }
                    SoundManager.PlayEffect("menu_accept");
                }
                // Every Accept, whatever the choice, puts the cursor back on the first entry of
                // the resulting state.
                m_CursorPos = 0;
            }

            // Sets every button of the current state so exactly one matches the cursor. It runs
            // after any state change above, so a newly entered state is highlighted in the same
            // call.
            if(m_State == State.Paused)
            {
                if(m_CursorPos == 0)
                {
                    m_Continue.Activate();
                    m_Restart.Deactivate();
                    m_Quit.Deactivate();
                }
                else if(m_CursorPos == 1)
                {
                    m_Continue.Deactivate();
                    m_Restart.Activate();
                    m_Quit.Deactivate();
                }
                else
                {
                    m_Continue.Deactivate();
                    m_Restart.Deactivate();
                    m_Quit.Activate();
                }
            }
            else if(m_State == State.ConfirmQuit || m_State == State.ConfirmRestart)
            {
                if (m_CursorPos == 0)
                {
                    m_Yes.Deactivate();
                    m_No.Activate();
                }
                else
                {
                    m_Yes.Activate();
                    m_No.Deactivate();
                }
            }
        }

        /// <summary>
        /// Opens the menu on Continue and clears any earlier request. Restart's highlight is left
        /// to the next Process call, which sets all three buttons.
        /// </summary>
        public void Activate()
        {
            m_State = State.Paused;
            m_CursorPos = 0;
            m_NumChoices = 3;
            m_Continue.Activate();
            m_Quit.Deactivate();
            m_QuitRequested = false;
            m_RestartRequested = false;
        }

        public bool IsQuitRequested()
        {
            return m_QuitRequested;
        }

        public bool IsRestartRequested()
        {
            return m_RestartRequested;
        }
    }
}
