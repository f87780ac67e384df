/*
 * Draws the in-game status display across the top of the safe area. Hearts for health sit at the
 * left, a gravity meter is centred when the flip ability is owned, and elapsed time with a watch
 * icon sits at the right. Three coin slots appear when the level has coins. Each panel follows the
 * same pattern: a translucent backing rectangle padded around the content, end caps from a side
 * texture scaled to the backing's height at both ends (the right one mirrored), then icons and
 * text on top. The constructor loads every texture and fixes the safe area once. Panel positions
 * are then derived from that safe area on each draw.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace platform_xna {
    class StatusDisplay : DisplayObject {
        #region Defintions
        /// <summary>
        /// Width reserved for a 32-pixel icon slot, and the row height text is centred in.
        /// </summary>
        const Int32 StatusHeight = 32;
        /// <summary>
        /// Color * float scales all four channels, so backings draw at 65% of full white and
        /// opacity.
        /// </summary>
        const Single StatusBackingAlpha = 0.65f;
        /// <summary>
        /// These alpha bytes are turned into 0–1 factors in DrawCoins: 255 gives full strength, and
        /// 64 gives about 0.25.
        /// </summary>
        public const Byte CoinAlphaCollected = 255;
        public const Byte CoinAlphaUncollected = 64;
        #endregion

        #region Members
        Player          m_Player;
        Texture2D       m_StatusBacking;
        Texture2D       m_StatusBackingSide;
        Texture2D       m_HeartFull;
        Texture2D       m_HeartEmpty;
        Texture2D       m_GravityBacking;
        Texture2D       m_Empty;
        Texture2D       m_Full;
        Texture2D       m_Head;
        Texture2D       m_Watch;
        Texture2D       m_GreenCoin;
        SpriteFont      m_Font;

        Color           m_BackColor;
        Rectangle       m_SafeArea;

        /// <summary>
        /// Cached " x N" text, rebuilt only when GameState.NumLives differs from m_StoredNumLives.
        /// </summary>
        String          m_LivesString;
        Int32           m_StoredNumLives;
        #endregion

        public StatusDisplay( Player player ) {
            m_Player = player;
            m_StatusBacking = Game1.instance.Content.Load<Texture2D>( "StatusBacking" );
            m_StatusBackingSide = Game1.instance.Content.Load<Texture2D>( "BlackBoxSide" );
            m_Font = Game1.instance.Content.Load<SpriteFont>( "MessageFont" );
            m_HeartEmpty = Game1.instance.Content.Load<Texture2D>( "Sprite/HeartEmpty" );
            m_HeartFull = Game1.instance.Content.Load<Texture2D>( "Sprite/Heart" );
            m_GravityBacking = Game1.instance.Content.Load<Texture2D>( "Sprite/GravityMeter" );
            m_Empty = Game1.instance.Content.Load<Texture2D>( "Sprite/GravityMeterEmpty" );
            m_Full = Game1.instance.Content.Load<Texture2D>( "Sprite/GravityMeterFull" );
            m_Head = Game1.instance.Content.Load<Texture2D>( "Sprite/Head" );
            m_Watch = Game1.instance.Content.Load<Texture2D>( "Sprite/watch" );
            m_GreenCoin = Game1.instance.Content.Load<Texture2D>( "Sprite/green_coin" );

            m_BackColor = Color.White * StatusBackingAlpha;

            // A nonzero title-safe X selects a fixed inset area: x 128, y 40, 1024 by 608.
            // Otherwise the full screen is used, shifted down 16 pixels.
            if( Game1.instance.GraphicsDevice.DisplayMode.TitleSafeArea.X != 0 ) {
                m_SafeArea.X = 128;
                m_SafeArea.Width = 1024;
                m_SafeArea.Y = 40;
                m_SafeArea.Height = 608;
            } else {
                m_SafeArea.X = 0;
                m_SafeArea.Y = 16;
                m_SafeArea.Width = MainGame.SCREEN_WIDTH;
                m_SafeArea.Height = MainGame.SCREEN_HEIGHT;
            }

            m_LivesString = null;
        }

        public void Update() {
        }

        public void Draw( SpriteBatch spriteBatch ) {
            DrawGravityMeter( spriteBatch );
            DrawHealthMeter( spriteBatch );
            DrawTime( spriteBatch );
            DrawCoins( spriteBatch );
        }

        private void DrawTime( SpriteBatch spriteBatch ) {
            Vector2 pos = new Vector2();
            Vector2 stringSize = m_Font.MeasureString( GameState.TimeElapsedText );

            // The time panel is right-aligned: text width, the 32-pixel watch slot and two 6-pixel
            // gaps are subtracted from the safe area's right edge. For example, Right 1152 and
            // text width 80 give x = 1152 − 80 − 6 − 32 − 6 = 1028.
            pos.X = m_SafeArea.Right - stringSize.X - 6 - StatusHeight - 6;
            // The text is centred vertically within the 32-pixel row.
            pos.Y = m_SafeArea.Y + ( StatusHeight - stringSize.Y ) / 2;

            // The backing starts 6 pixels left of the watch and 4 above the safe top. It is text
            // width + 12 + 32 + 6 wide and 40 tall.
            Rectangle location = new Rectangle( (Int32)pos.X - 6, m_SafeArea.Y - 4, (Int32)stringSize.X + 12 + StatusHeight + 6, StatusHeight + 8 );
            spriteBatch.Draw( m_StatusBacking, location, m_BackColor );

            Rectangle sideLocation = new Rectangle( location.X, location.Y, location.Width, location.Height );
            // The cap width keeps the side texture's aspect ratio at the backing height. For
            // example, a 16×32 side texture on a 40-tall backing gives 20. The left cap is shifted
            // left by the backing's height.
            sideLocation.Width = (Int32)( (Single)m_StatusBackingSide.Width * location.Height / m_StatusBackingSide.Height );
            sideLocation.X = sideLocation.X - location.Height;
            spriteBatch.Draw( m_StatusBackingSide, sideLocation, m_BackColor );
            sideLocation.X = location.X + location.Width;
            // The right cap sits just past the backing and is mirrored horizontally.
            spriteBatch.Draw( m_StatusBackingSide, sideLocation, null, m_BackColor, 0, Vector2.Zero, SpriteEffects.FlipHorizontally, 0 );

            spriteBatch.Draw( m_Watch, pos, Color.White );

            // The time text starts after the watch slot plus 6 pixels and is nudged 4 pixels down.
            pos.X = pos.X + StatusHeight + 6;
            pos.Y = pos.Y + 4;
            spriteBatch.DrawString( m_Font, GameState.TimeElapsedText, pos, Color.White );
        }

        private void DrawHealthMeter( SpriteBatch spriteBatch ) {
            Int32 health = m_Player.GetHealth();
            Int32 maxHealth = GameState.MaxHealth;
            Vector2 pos = new Vector2();

            // The backing spans maxHealth heart widths with 4 pixels of padding on every side.
            Rectangle location = new Rectangle( m_SafeArea.X - 4, m_SafeArea.Y - 4, maxHealth * m_HeartFull.Width + 8, m_HeartFull.Height + 8 );
            spriteBatch.Draw( m_StatusBacking, location, m_BackColor );

            Rectangle sideLocation = new Rectangle( location.X, location.Y, location.Width, location.Height );
            sideLocation.Width = (Int32)( (Single)m_StatusBackingSide.Width * location.Height / m_StatusBackingSide.Height );
            sideLocation.X = sideLocation.X - location.Height;
            spriteBatch.Draw( m_StatusBackingSide, sideLocation, m_BackColor );
            sideLocation.X = location.X + location.Width;
            spriteBatch.Draw( m_StatusBackingSide, sideLocation, null, m_BackColor, 0, Vector2.Zero, SpriteEffects.FlipHorizontally, 0 );

            pos.X = m_SafeArea.X;
            pos.Y = m_SafeArea.Y;

            Int32 i;
            // Full hearts are drawn for current health, then i carries on drawing empty hearts up
            // to maxHealth. For example, health 2 of 5 draws 2 full then 3 empty.
            for( i = 0; i < health; i++ ) {
                spriteBatch.Draw( m_HeartFull, pos, Color.White );
                pos.X = pos.X + m_HeartFull.Width;
            }
            for( ; i < maxHealth; i++ ) {
                spriteBatch.Draw( m_HeartEmpty, pos, Color.White );
                pos.X = pos.X + m_HeartFull.Width;
            }
        }

        private void DrawGravityMeter( SpriteBatch spriteBatch ) {
            // No meter is drawn until GameState.HasGravityFlip is set.
            if( !GameState.HasGravityFlip ) {
                return;
            }

            Vector2 pos = new Vector2();
            pos.X = ( MainGame.SCREEN_WIDTH - m_GravityBacking.Width ) / 2;
            pos.Y = m_SafeArea.Y;

            spriteBatch.Draw( m_GravityBacking, pos, Color.White );
            Int32 gravityMeter = m_Player.GetGravityMeter();
            Int32 maxEnergy = GameState.MaxEnergy;

            // The meter is scaled to 0–60 with integer division, so only a completely full meter
            // reaches 60. For example, 45 of 90 energy gives 30.
            Int32 meterValue = ( 60 * gravityMeter ) / maxEnergy;

            if( meterValue == 60 ) {
                spriteBatch.Draw( m_Full, pos, Color.White );
            } else if( meterValue == 0 ) {
                spriteBatch.Draw( m_Empty, pos, Color.White );
            } else {
                // The split point in pixels is (value + 4) × 4, so 30 gives 136. The full
                // texture's left 136 pixels are drawn, then the empty texture from 136 to its
                // right edge. Source and destination match, so the halves join exactly; value 1
                // splits at 20 and 59 at 252.
                Int32 meterXOffset = ( meterValue + 4 ) * 4;
                spriteBatch.Draw( m_Full, new Rectangle( (Int32)pos.X, (Int32)pos.Y, meterXOffset, m_Full.Height ), new Rectangle( 0, 0, meterXOffset, m_Full.Height ), Color.White );
                spriteBatch.Draw( m_Empty, new Rectangle( (Int32)pos.X + meterXOffset, (Int32)pos.Y, m_Full.Width - meterXOffset, m_Full.Height ), new Rectangle( meterXOffset, 0, m_Full.Width - meterXOffset, m_Full.Height ), Color.White );
            }
        }

        private void DrawLives( SpriteBatch spriteBatch ) {
            Vector2 pos = new Vector2();
            // The lives panel sits three quarters of the way to the safe area's right edge, with
            // the head icon followed by " x N".
            pos.X = m_SafeArea.Right * 3 / 4;
            pos.Y = m_SafeArea.Y;

            String livesString = " x " + GameState.NumLives;

            // The backing width comes from a freshly measured string on every call, independent of
            // the cache below.
            Rectangle location = new Rectangle( (Int32)( pos.X - 6 ), (Int32)( pos.Y - 4 ), (Int32)( StatusHeight + m_Font.MeasureString( livesString ).X + 12 ), m_Head.Height + 8 );
            spriteBatch.Draw( m_StatusBacking, location, m_BackColor );

            Rectangle sideLocation = new Rectangle( location.X, location.Y, location.Width, location.Height );
            sideLocation.Width = (Int32)( (Single)m_StatusBackingSide.Width * location.Height / m_StatusBackingSide.Height );
            sideLocation.X = sideLocation.X - location.Height;
            spriteBatch.Draw( m_StatusBackingSide, sideLocation, m_BackColor );
            sideLocation.X = location.X + location.Width;
            spriteBatch.Draw( m_StatusBackingSide, sideLocation, null, m_BackColor, 0, Vector2.Zero, SpriteEffects.FlipHorizontally, 0 );

            spriteBatch.Draw( m_Head, pos, Color.White );

            pos.X = pos.X + StatusHeight;
            pos.Y = pos.Y + ( StatusHeight - m_Font.LineSpacing ) / 2 + 2;

            // The cached string is rebuilt on first use or when the lives count has changed since
            // it was stored.
            if( m_LivesString == null || GameState.NumLives != m_StoredNumLives ) {
                m_LivesString = " x " + GameState.NumLives;
                m_StoredNumLives = GameState.NumLives;
            }
            spriteBatch.DrawString( m_Font, m_LivesString, pos, Color.White );
        }

        private void DrawCoins( SpriteBatch spriteBatch ) {
            if( !GameState.GetLevelHasCoins() ) {
                return;
            }

            Vector2 pos = new Vector2();
            Int32 i;
            // The panel fits three coins, each followed by a 4-pixel gap, plus 4 more pixels.
            Int32 width = 3 * ( m_GreenCoin.Width + 4 ) + 4;

            // Coins use the same three-quarters position as the lives panel.
            pos.X = m_SafeArea.Right * 3 / 4;
            pos.Y = m_SafeArea.Y;

            Rectangle location = new Rectangle( (Int32)pos.X - 6, m_SafeArea.Y - 4, width, m_GreenCoin.Height + 8 );
            spriteBatch.Draw( m_StatusBacking, location, m_BackColor );

            Rectangle sideLocation = new Rectangle( location.X, location.Y, location.Width, location.Height );
            sideLocation.Width = (Int32)( (Single)m_StatusBackingSide.Width * location.Height / m_StatusBackingSide.Height );
            sideLocation.X = sideLocation.X - location.Height;
            spriteBatch.Draw( m_StatusBackingSide, sideLocation, m_BackColor );
            sideLocation.X = location.X + location.Width;
            spriteBatch.Draw( m_StatusBackingSide, sideLocation, null, m_BackColor, 0, Vector2.Zero, SpriteEffects.FlipHorizontally, 0 );

            for( i = 0; i < 3; i++ ) {
                // Coin slots 1–3 map to item IDs. A coin shows as collected only when its ID is
                // inside HasItemID and that flag is set; an out-of-range ID draws faded.
                Int32 itemID = GameState.GetItemIDForCoin( i + 1 );
                Color drawColor = Color.White;
                if( itemID < GameState.HasItemID.Length && GameState.HasItemID[itemID] ) {
                    drawColor = drawColor * ( StatusDisplay.CoinAlphaCollected / 255f );
                } else {
                    drawColor = drawColor * ( StatusDisplay.CoinAlphaUncollected / 255f );
                }
                spriteBatch.Draw( m_GreenCoin, pos, drawColor );
                // Each coin is placed one coin width plus 4 pixels right of the previous one.
                pos.X = pos.X + m_GreenCoin.Width + 4;
            }
        }
    }
}
