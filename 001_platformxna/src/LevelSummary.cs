/*
 * Shows an end-of-level results panel, revealing one item at a time: title, lives used, target
 * time, elapsed time with a medal when at or under target, best time, and a blinking continue
 * prompt. Activate resets the reveal state and starts the looping intermission music. Process
 * reveals the next item after a fixed delay and toggles the prompt's blink. Update ticks every
 * created item, and Draw paints the backing and all items, skipping the prompt while it is blinked
 * off. Once all six items are shown, a new button press sets the flag that IsFinished reports.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace platform_xna {
    public class LevelSummary : DisplayObject, IPoolable {
        #region Display items
        /// <summary>
        /// Each bit is one item, and the bit position sets the reveal order, because UpdateItems
        /// shows 1 &lt;&lt; m_LastItem next. The order is Title, LivesUsed, TargetTime,
        /// TimeElapsed, BestTime, Continue, not the order of the switch cases.
        /// </summary>
        [Flags]
        private enum DisplayItems {
            None		= 0,
            Title       = 1 << 0,
            LivesUsed   = 1 << 1,
            TargetTime  = 1 << 2,
            TimeElapsed = 1 << 3,
            BestTime    = 1 << 4,
            Continue    = 1 << 5,
            AllItems    = Title | LivesUsed | TargetTime | TimeElapsed | BestTime | Continue,
        };
        #endregion

        #region Definitions
        private const Int32 FadeCounter     = 0x20;
        /// <summary>
        /// Process calls to wait between revealed items, and between blink toggles of the prompt.
        /// </summary>
        private const Int32 ItemDelayCounter = 30;
        private const Int32 BlinkDelay      = 30;
        private const Int32 SummaryWidth    = 736;
        private const Int32 SummaryTitleYPos= 220;
        private const Int32 SummaryXPos     = 288;
        /// <summary>
        /// Value rows start at y 308 and step by 40: lives 308, target time 348, elapsed 388, best
        /// 428.
        /// </summary>
        private const Int32 SummaryYStart   = 308;
        private const Int32 SummaryLineHeight = 40;
        /// <summary>
        /// Top-left position of the medal animation added beside the elapsed-time row.
        /// </summary>
        private const Int32 MedalXPos       = 900;
        private const Int32 MedalYPos       = 390;
        private const Int32 SummaryContinueYPos = 520;
        #endregion

        #region Member variables
        private Texture2D               m_Backing;
        /// <summary>
        /// Every GameText and Animation created during the reveal; Update and Draw walk it in
        /// insertion order.
        /// </summary>
        private List<DisplayObject>     m_DisplayItems;
        private Int32                   m_ItemDelayCounter;
        private DisplayItems            m_ItemsDisplayed;
        /// <summary>
        /// Bit index of the next item to reveal, from 0 up to 6.
        /// </summary>
        private Int32                   m_LastItem;
        /// <summary>
        /// The continue prompt, once created. It is kept so Process can blink it and Draw can skip
        /// it.
        /// </summary>
        private GameText                m_BlinkText;
        private Int32                   m_BlinkCounter;
        private Boolean                 m_BlinkVisible;
        /// <summary>
        /// Stays false until Activate, so Process and Draw do nothing before then.
        /// </summary>
        private Boolean                 m_Active;
        private Boolean                 m_Finished;
        #endregion

        public LevelSummary() {
            m_Backing = Game1.instance.Content.Load<Texture2D>( "LevelSummary" );
            m_DisplayItems = new List<DisplayObject>();
            m_Active = false;
            m_Finished = false;
        }

        public void Activate() {
            // A zero delay makes the title appear on the first Process after activation.
            m_ItemDelayCounter = 0;
            m_ItemsDisplayed = DisplayItems.None;
            m_LastItem = 0;
            m_BlinkText = null;
            m_BlinkCounter = 0;
            m_BlinkVisible = false;
            m_Active = true;

            // Stops whatever is playing and loops the intermission track.
            MediaPlayer.Stop();
            Song mySong = Game1.instance.Content.Load<Song>( "Music/AntipoleIntermission" );
            MediaPlayer.IsRepeating = true;
            MediaPlayer.Play( mySong );
        }

        public void ReleaseToPool() {
            // Only Animation items (the medal) came from ObjectFactory, so only they are returned
            // to it.
            foreach( DisplayObject display in m_DisplayItems ) {
                if( display is Animation ) {
                    ObjectFactory.FreeObject( display );
                }
            }
        }

        public void Process() {
            if( !m_Active ) {
                return;
            }

            UpdateItems();

            // Blinking starts once the prompt exists. Its counter starts at 0, so the first toggle
            // makes it visible; after that it flips every BlinkDelay calls.
            if( m_BlinkText != null ) {
                if( m_BlinkCounter > 0 ) {
                    m_BlinkCounter--;
                }
                if( m_BlinkCounter <= 0 ) {
                    m_BlinkCounter = BlinkDelay;
                    m_BlinkVisible = !m_BlinkVisible;
                }
            }
        }

        public void Update() {
            foreach( DisplayObject display in m_DisplayItems ) {
                display.Update();
            }
        }

        private void UpdateItems() {
            if( m_ItemDelayCounter > 0 ) {
                m_ItemDelayCounter--;
                return;
            }

            // When all six bits are set, no more items are made. Any newly pressed button then
            // sets m_Finished, which stays true.
            if( ( m_ItemsDisplayed & DisplayItems.AllItems ) == DisplayItems.AllItems ) {
                if( GameInput.GetNewButtons() != 0 ) {
                    m_Finished = true;
                }
                return;
            }

            GameText.TextOptions options = new GameText.TextOptions();
            options.color = Color.White;
            options.typewriter = false;
            options.tickDelay = 3;
            options.font = "SummaryFont";

            // For example, m_LastItem 2 gives mask 4, which is TargetTime.
            DisplayItems itemMask = (DisplayItems)( 1 << m_LastItem );
            m_LastItem++;
            m_ItemsDisplayed |= itemMask;

            GameText text;

            switch( itemMask ) {
                case DisplayItems.Title: {
                    options.bounds = new Rectangle( SummaryXPos, SummaryTitleYPos, SummaryWidth, SummaryLineHeight );
                    options.halign = GameText.HAlign.Center;
                    text = new GameText( platform_xna.Properties.Resources.level_summary_title, options );
                    m_DisplayItems.Add( text );
                } break;

                case DisplayItems.LivesUsed: {
                    options.bounds = new Rectangle( SummaryXPos, SummaryYStart, SummaryWidth, SummaryLineHeight );
                    options.halign = GameText.HAlign.Left;
                    text = new GameText( platform_xna.Properties.Resources.lives_used, options );
                    m_DisplayItems.Add( text );

                    options.halign = GameText.HAlign.Right;
                    // The value reuses the label's bounds but is right-aligned, so label and
                    // number sit at opposite ends of one row.
                    text = new GameText( GameState.LevelDeathCount.ToString(), options );
                    m_DisplayItems.Add( text );
                } break;

                case DisplayItems.TimeElapsed: {
                    options.bounds = new Rectangle( SummaryXPos, SummaryYStart + ( SummaryLineHeight * 2 ), SummaryWidth, SummaryLineHeight );
                    options.halign = GameText.HAlign.Left;
                    text = new GameText( platform_xna.Properties.Resources.time_elapsed, options );
                    m_DisplayItems.Add( text );

                    options.halign = GameText.HAlign.Right;
                    text = new GameText( GameState.TimeElapsedText.ToString(), options );
                    m_DisplayItems.Add( text );

                    // Frames are turned into whole seconds at 60 per second, truncating. For
                    // example, 3659 frames gives 60, which earns the medal against a 60-second
                    // target.
                    if( ( GameState.GetFramesElapsed() / 60 ) <= GameState.GetLevelTargetSeconds() ) {
                        Animation medalAnim = ObjectFactory.CreateAnimation();
                        medalAnim.SetFile( "Animation/LevelReward" );
                        medalAnim.SetPos( MedalXPos, MedalYPos );
                        m_DisplayItems.Add( medalAnim );
                    }
                } break;

                case DisplayItems.TargetTime: {
                    options.bounds = new Rectangle( SummaryXPos, SummaryYStart + ( SummaryLineHeight * 1 ), SummaryWidth, SummaryLineHeight );
                    options.halign = GameText.HAlign.Left;
                    text = new GameText( platform_xna.Properties.Resources.target_time, options );
                    m_DisplayItems.Add( text );

                    // Seconds are formatted as m:ss, padding single-digit seconds. So 125 gives
                    // "2:05" and 600 gives "10:00".
                    Int32 targetTime = GameState.GetLevelTargetSeconds();
                    Int32 targetTimeMins = targetTime / 60;
                    Int32 targetTimeSecs = targetTime % 60;
                    String timeString = targetTimeMins + ":";
                    if( targetTimeSecs < 10 ) {
                        timeString += "0";
                    }
                    timeString += targetTimeSecs;

                    options.halign = GameText.HAlign.Right;
                    text = new GameText( timeString, options );
                    m_DisplayItems.Add( text );
                } break;

                case DisplayItems.BestTime: {
                    options.bounds = new Rectangle( SummaryXPos, SummaryYStart + ( SummaryLineHeight * 3 ), SummaryWidth, SummaryLineHeight );
                    options.halign = GameText.HAlign.Left;
                    text = new GameText( platform_xna.Properties.Resources.best_time, options );
                    m_DisplayItems.Add( text );

                    // The saved best time for the current level, in seconds, formatted the same
                    // way as the target time.
                    Int32 bestTime = GameState.SavedBestTime[GameState.CurrentLevel];
                    Int32 bestTimeMins = bestTime / 60;
                    Int32 bestTimeSecs = bestTime % 60;
                    String timeString = bestTimeMins + ":";
                    if( bestTimeSecs < 10 ) {
                        timeString += "0";
                    }
                    timeString += bestTimeSecs;

                    options.halign = GameText.HAlign.Right;
                    text = new GameText( timeString, options );
                    m_DisplayItems.Add( text );
                } break;

                case DisplayItems.Continue: {
                    options.bounds = new Rectangle( SummaryXPos, SummaryContinueYPos, SummaryWidth, SummaryLineHeight );
                    options.halign = GameText.HAlign.Center;
                    text = new GameText( platform_xna.Properties.Resources.level_summary_continue, options );
                    m_DisplayItems.Add( text );
                    m_BlinkText = text;
                } break;
            }

            // The delay is re-armed after each reveal, so the next item waits ItemDelayCounter
            // more calls.
            m_ItemDelayCounter = ItemDelayCounter;
        }

        public void Draw( SpriteBatch spriteBatch ) {
            if( !m_Active ) {
                return;
            }

            Vector2 pos = new Vector2();
            // The backing is centred on the screen.
            pos.X = ( MainGame.SCREEN_WIDTH - m_Backing.Width ) / 2;
            pos.Y = ( MainGame.SCREEN_HEIGHT - m_Backing.Height ) / 2;

            spriteBatch.Draw( m_Backing, pos, Color.White );

            foreach( DisplayObject item in m_DisplayItems ) {
                // Every item draws each frame except the prompt, which draws only while
                // m_BlinkVisible is set.
                if( item != m_BlinkText || m_BlinkVisible ) {
                    item.Draw( spriteBatch );
                }
            }
        }

        public Boolean IsActive() {
            return m_Active;
        }

        public Boolean IsFinished() {
            return m_Finished;
        }
    }
}
