using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;

namespace platform_xna
	{
	/// <summary>
	/// Mode that displays Game Over splash screen.
	/// </summary>
	public class GameOver : GameMode
		{
		enum State
			{
			FADE_IN,
			FADE_OUT,
			DISPLAY
			};

		// Texture to draw
		private Texture2D m_GameOverScreen;

		private SpriteBatch spriteBatch;

		// Countdowns for transitioning to new State
		private int countdown;
		// Present state of GameOver screen
		private State state;

		private Color drawColor;


		public GameOver()
			{
			IGraphicsDeviceService graphicsService = (IGraphicsDeviceService) Game1.instance.Services.GetService( typeof( IGraphicsDeviceService ) );
			spriteBatch = new SpriteBatch( graphicsService.GraphicsDevice );
			}

		/// <summary>
		/// Starts a 16-frame fade-in. DISPLAY then waits for a button press, and a further 16-frame
		/// fade-out leads to the title screen.
		/// </summary>
		public void EnterMode()
			{
			m_GameOverScreen = Game1.instance.Content.Load<Texture2D>("GameOver");

			state = State.FADE_IN;
			// The countdown is set before the first Update. Alpha rises by 16 each frame, from 16
			// up to 255, where it is clamped because 16 times 16 is 256.
			countdown = 16;
			}

		public void ExitMode()
			{
			m_GameOverScreen = null;
			}

		public void Update()
			{
			// Countdown until end of current state
			if (state != State.DISPLAY)
				{
				if (countdown > 0)
					{
					countdown--;
					if (state == State.FADE_IN)
						{
						int alpha = (16-countdown)*16;
						if (alpha > 255) alpha = 255;

						// drawColor is not set before the first Update, so a Display call made
						// before then draws with its default value.
						drawColor = new Color( 255, 255, 255, alpha );
						}
					else if (state == State.FADE_OUT)
						{
						int alpha = countdown*16;
						if (alpha > 255) alpha = 255;

						drawColor = new Color( 255, 255, 255, alpha );
						}
					}
				// End of state, transition to next state
				else
					{
					if (state == State.FADE_IN)
						{
						state = State.DISPLAY;
						// This countdown is not read during DISPLAY, which ends only on a new
						// button press.
						countdown = 60;
						}
					else if (state == State.FADE_OUT)
						{
						// Reached once the fade-out counts down to zero, so the alpha goes from
						// 240 down to 0 before the switch to the title screen.
						Game1.instance.SetMode( new TitleScreen() );
						}
					}
				}
			// If main screen, check for keypress or gamepad press
			// To exit game over
			else if (state == State.DISPLAY)
				{
				drawColor = Color.White;

				if (GameInput.GetNewButtons() != 0)
					{
					state = State.FADE_OUT;
					countdown = 16;
					}
                }
			}

		public void Display()
			{
			// The image is centred on a fixed 1280x720 screen, not the actual viewport size.
			Vector2 position = new Vector2((MainGame.SCREEN_WIDTH-m_GameOverScreen.Width)/2, (MainGame.SCREEN_HEIGHT-m_GameOverScreen.Height)/2);

			spriteBatch.Begin();
			spriteBatch.Draw( m_GameOverScreen, position, drawColor );
			spriteBatch.End();
			}
		}
}
