/*
 * Shows a splash logo that fades in over 16 updates, stays for 60, fades out over 16, and is then
 * replaced by a centred loading message. Update drives this by counting down and changing state
 * whenever the countdown reaches zero. Display draws the logo with the tint from Update, or draws
 * the loading text and sets loadingDrawn. Update waits for that flag before calling CacheContent
 * and moving to the title screen, so the message is on screen while the content loads. EnterMode
 * must run before Display because it loads the texture.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace platform_xna
{
	public class Logo : GameMode
	{
		Texture2D logo;
		SpriteBatch spriteBatch;

		int countdown;
		enum State
		{
			FADE_IN,
			FADE_OUT,
			DISPLAY,
			LOADING,
		}
		State state;

		Color drawColor;

		GameText loadingText;
		bool loadingDrawn = false;

		public Logo()
		{
			IGraphicsDeviceService graphics = (IGraphicsDeviceService) Game1.instance.Services.GetService(typeof(IGraphicsDeviceService));
			spriteBatch = new SpriteBatch(graphics.GraphicsDevice);
		}

		public void EnterMode()
		{
			logo = Game1.instance.Content.Load<Texture2D>("SaturnineLogo");

			state = State.FADE_IN;
			// Sixteen steps of 16 alpha each take the logo from nearly clear to opaque.
			countdown = 16;

			loadingDrawn = false;
			loadingText = null;
		}

		public void ExitMode()
		{
			logo = null;
		}

		public void Update()
		{
			if (state == State.LOADING)
			{
				// Make sure loading screen has been drawn
				if (!loadingDrawn)
				{
					return;
				}

				// Preload needed Content and save progress
				Game1.instance.CacheContent();

				Game1.instance.SetMode(new TitleScreen());
			}

			if (countdown > 0)
			{
				countdown--;

				if (state == State.FADE_IN)
				{
					// The countdown has already been decremented here. On the first update it is
					// 15, giving 16. On the last it is 0, giving 256, which is clamped to 255.
					int alpha = (16 - countdown) * 16;
					if (alpha > 255)
					{
						alpha = 255;
					}
					drawColor = new Color(0xFF, 0xFF, 0xFF, alpha);
				}
				else if (state == State.FADE_OUT)
				{
					// The alpha drops from 240 on the first update to 0 on the last.
					int alpha = countdown * 16;

					if (alpha > 255)
					{
						alpha = 255;
					}

					drawColor = new Color(0xFF, 0xFF, 0xFF, alpha);
				}
				else
				{
					drawColor = new Color(0xFF, 0xFF, 0xFF, 255);
				}

				// This is to get rid of white artifacts
				drawColor = Color.FromNonPremultiplied(drawColor.R, drawColor.G, drawColor.B, drawColor.A);
			}
			else
			{
				if (state == State.FADE_IN)
				{
					state = State.DISPLAY;
					countdown = 60;
				}
				else if (state == State.DISPLAY)
				{
					state = State.FADE_OUT;
					countdown = 16;
				}
				else
				{
					// Transition move to loading state

					state = State.LOADING;

					GameText.TextOptions options = new GameText.TextOptions();
					options.bounds.X = 0;
					options.bounds.Y = 0;
					options.bounds.Width = MainGame.SCREEN_WIDTH;
					options.bounds.Height = MainGame.SCREEN_HEIGHT;
					options.font = "MenuFont";
					options.halign = GameText.HAlign.Center;
					options.valign = GameText.VAlign.Center;
					options.color = Color.White;

					loadingText = new GameText(Properties.Resources.startup_loading, options);

					loadingDrawn = false;
				}
			}
		}

		public void Display()
		{
			Vector2 pos = new Vector2();
			// Integer division centres the logo, rounding down when the leftover space is odd.
			pos.X = (MainGame.SCREEN_WIDTH - logo.Width) / 2;
			pos.Y = (MainGame.SCREEN_HEIGHT - logo.Height) / 2;

			spriteBatch.Begin();

			if (state == State.LOADING)
			{
				loadingText.Draw(spriteBatch);
				loadingDrawn = true;
			}
			else
			{
				spriteBatch.Draw(logo, pos, drawColor);
			}

			spriteBatch.End();
		}
	}
}
