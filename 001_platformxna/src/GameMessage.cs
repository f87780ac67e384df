/*
 * Queues message strings and shows the oldest one in a fixed box over a translucent black backing
 * until the dismiss button is pressed. Process must run once per update before callers ask
 * IsFinished, because each call resets the flag. Draw builds the GameText for the message at the
 * head of the queue on first use. Process drops that text when it dismisses the message, so the
 * next Draw lays out the following message.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace platform_xna
{
    /// <summary>
    /// A message box that waits for the player to dismiss it. Messages shown while one is up wait
    /// their turn.
    /// </summary>
    public class GameMessage
    {
        private const int BoxWidth = 800;
        private const int BoxHeight = 240;
        private const int Margin = 32;

        /// <summary>
        /// The head of the queue is the message on screen; later ones wait behind it.
        /// </summary>
        private Queue<string> m_Messages = new Queue<string>();
        private GameText m_Text;
        private bool m_Finished;
        private Texture2D m_Backing;

        public void DisplayMessage(string message)
        {
            m_Messages.Enqueue(message);
        }

        public bool IsActive()
        {
            return m_Messages.Count > 0;
        }

        /// <summary>
        /// Reads the dismiss buttons. IsFinished tells whether this call dismissed a message.
        /// </summary>
        public void Process()
        {
            // Cleared on every call, so IsFinished is true only for the update in which a message
            // was dismissed.
            m_Finished = false;
            if (IsActive() && (GameInput.GetNewButtons() & GameInput.GameButtons.MessageDismiss) != 0)
            {
                m_Messages.Dequeue();
                // Dropping the laid-out text makes the next Draw build one for the new head of the
                // queue.
                m_Text = null;
                m_Finished = true;
            }
        }

        public bool IsFinished()
        {
            return m_Finished;
        }

        public void Draw(SpriteBatch spriteBatch)
        {
            if (!IsActive())
            {
                return;
            }

            // Centred on screen; with a 1280-wide screen, for example, X is (1280 - 800) / 2 =
            // 240.
            Rectangle box = new Rectangle((MainGame.SCREEN_WIDTH - BoxWidth) / 2, (MainGame.SCREEN_HEIGHT - BoxHeight) / 2, BoxWidth, BoxHeight);
            if (m_Text == null)
            {
                GameText.TextOptions options = new GameText.TextOptions();
                options.font = "MessageFont";
                // The text area is the box inset by Margin on every side: 800 - 64 = 736 wide and
                // 240 - 64 = 176 high.
                options.bounds = new Rectangle(box.X + Margin, box.Y + Margin, box.Width - 2 * Margin, box.Height - 2 * Margin);
                options.color = Color.White;
                options.halign = GameText.HAlign.Center;
                options.valign = GameText.VAlign.Center;
                m_Text = new GameText(m_Messages.Peek(), options);
                m_Backing = Game1.instance.Content.Load<Texture2D>("BlackBox");
            }

            // Multiplying White by 0.8 draws the backing at 80% opacity, so the scene shows
            // faintly through it.
            spriteBatch.Draw(m_Backing, box, Color.White * 0.8f);
            m_Text.Draw(spriteBatch);
        }
    }
}
