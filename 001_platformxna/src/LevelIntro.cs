/*
 * Shows a level's intro text under a portrait. The screen fades in from black, types the text with
 * a looping key-click sound, then fades back to black and switches to LevelTitle. EnterMode looks
 * up the text for GameState.CurrentLevel and goes straight to LevelTitle when there is none.
 * Otherwise it builds the text box and starts the fade-in. Update runs a three-state machine on
 * one shared counter, and Display reads the same state and counter to draw the black overlay's
 * opacity.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace platform_xna {
    public class LevelIntro : GameMode {
        #region Definitions
        /// <summary>
        /// Number of Update calls each fade lasts. Display divides the counter by this to get the
        /// overlay's alpha, so the fade runs over 0x20 steps.
        /// </summary>
        private const int FadeCounter = 0x20;
        /// <summary>
        /// The text box is a strip near the bottom: x 256, y 582, 768 wide, 76 tall.
        /// </summary>
        private const int TextHeight = 64 + 12;
        private const int TextYOffset = 576 + 6;
        private const int TextXOffset = 256;
        private const int TextWidth = 768;
        #endregion

	    private SpriteBatch spriteBatch;
	    private GameText introDisplay;
	    private State state;

	    private Texture2D blackBox;
        private Texture2D portrait;

        /// <summary>
        /// Fade progress shared by Update and Display. It counts down from FadeCounter to 0 during
        /// FADE_IN and up from 0 to FadeCounter during FADE_OUT.
        /// </summary>
        private int counter;

	    SoundEffect keyClick = null;
        /// <summary>
        /// Created the first time typing needs the click, then reused and restarted. ExitMode
        /// disposes it.
        /// </summary>
        SoundEffectInstance keyClickInstance = null;

	    public LevelIntro() {
		    IGraphicsDeviceService graphicsService =
			    (IGraphicsDeviceService)Game1.instance.Services.GetService(typeof(IGraphicsDeviceService));
		    spriteBatch = new SpriteBatch(graphicsService.GraphicsDevice);

		    blackBox = Game1.instance.Content.Load<Texture2D>("BlackBox");
            portrait = Game1.instance.Content.Load<Texture2D>("LevelIntroPortrait");

            keyClick = Game1.instance.Content.Load<SoundEffect>("SFX/Text_Type");
	    }

	    public void EnterMode() {

		    // The resource key is built from the level number, so level 3 looks up
		    // "level_intro_3".
		    string levelIntro =	"level_intro_" + GameState.CurrentLevel;
		    string text = Properties.Resources.ResourceManager.GetString(levelIntro);

		    // With no text, introDisplay is not built here, and Update and Display return early
		    // while it is null.
		    if (text == null || text.Length <= 0) {
			    Game1.instance.SetMode(new LevelTitle());
			    return;
		    }

		    GameText.TextOptions options = new GameText.TextOptions();
		    options.bounds = new Rectangle(TextXOffset, TextYOffset, TextWidth, TextHeight);
		    options.color = Color.White;
            options.typewriter = true;
            options.tickDelay = 3;
            options.font = "MessageFont";
            options.halign = GameText.HAlign.Left;
            introDisplay = new GameText( text, options );

    		// The counter starts at FadeCounter so the overlay begins fully opaque.
    		state = State.FADE_IN;
            counter = FadeCounter;
	    }

	    public void ExitMode() {
	    	if( keyClickInstance != null ) {
	    		keyClickInstance.Dispose();
	    	}
	    }

	    public void Update() {
		    if( introDisplay == null ) {
                return;
            }
		    if( state == State.DISPLAY ) {
    			introDisplay.Update();
		    	// First dismiss press while the text is still incomplete calls Finish. A press
		    	// once it is finished starts the fade-out from 0. Either press silences the click.
		    	if( ( GameInput.GetNewButtons() & GameInput.GameButtons.MessageDismiss ) != 0 ) {
		    		if( introDisplay.IsFinished() ) {
		    			state = State.FADE_OUT;
                        counter = 0;
		    		} else {
		    			introDisplay.Finish();
		    		}
		    		if( keyClickInstance != null ) {
		    			keyClickInstance.Stop();
		    		}
		    	} else if( !introDisplay.IsFinished() ) {
		    		if( keyClickInstance == null ) {
		    			keyClickInstance = keyClick.CreateInstance();
		    			keyClickInstance.Play();
		    		} else if( keyClickInstance.State == SoundState.Stopped ) {
		    			keyClickInstance.Play();
		    		}
		    	}
		    } else if( state == State.FADE_OUT ) {
                // After FadeCounter increments, the mode is handed to LevelTitle.
                ++counter;
                if( counter >= FadeCounter ) {
                    Game1.instance.SetMode( new LevelTitle() );
                }
		    } else {
                --counter;
			    if( counter <= 0 ) {
				    state = State.DISPLAY;
			    }
		    }
	    }

	    public void Display() {
		    if( introDisplay == null ) {
                return;
            }

		    spriteBatch.Begin();

            Vector2 pos = new Vector2();
            // The portrait is centred horizontally and drawn 64 pixels above the top edge.
            pos.X = ( MainGame.SCREEN_WIDTH - portrait.Width ) / 2;
            pos.Y = -64;
            spriteBatch.Draw( portrait, pos, Color.White );

            // The text stays hidden during the fade-in but is drawn under the overlay during the
            // fade-out.
            if( state != State.FADE_IN ) {
			    introDisplay.Draw(spriteBatch);
		    }
		    if( state != State.DISPLAY ) {
                Color fade = Color.White;
                // Alpha is counter / FadeCounter × 255. For example, counter 16 gives 16/32 × 255
                // = 127.5, truncated to 127. The overlay covers the whole screen after everything
                // else is drawn.
                fade.A = (byte)( ( (float)counter / FadeCounter ) * 255 );
			    spriteBatch.Draw( blackBox, new Rectangle( 0, 0, MainGame.SCREEN_WIDTH, MainGame.SCREEN_HEIGHT ), fade );
		    }
		    spriteBatch.End();
	    }

	    private enum State {
		    FADE_IN,
		    FADE_OUT,
		    DISPLAY,
	    };
    }
}
