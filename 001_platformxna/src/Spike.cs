/*
 * Defines a stationary spike hazard. Init makes it floating, solid and heavy, with no velocity or
 * acceleration, loads the spike animation and faces it up. SetSpikeDir picks the vertical or
 * horizontal idle animation and mirrors it for the other directions. Process only pauses or
 * resumes the animation to match the game's pause state, and the collision priority reports Spike.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using System;

namespace platform_xna {
    public class Spike : GameObject {

        #region Internal enum definitions
        public enum SpikeDir {
            Up,
            Down,
            Left,
            Right,
        } ;
        #endregion

        #region Member variables
        private SpikeDir m_Dir;
        #endregion

        #region Public methods
        public override void Init( Room room ) {
            base.Init( room );
            m_BoundingBox = new BoundingBox( 4, 2, 28, 30 );
            m_VX = m_VY = 0.0f;
            m_AX = m_AY = 0.0f;
            m_Floating = true;
            m_Solid = true;
            m_Heavy = true;

            m_Animation.SetFile( "Animation/Spikes" );
            // Up is the facing until SetSpikeDir is called again.
            SetSpikeDir( SpikeDir.Up );
        }

        public override void Process() {
            if( !m_Active ) {
                return;
            }

            // The pause state is copied into the animation on every call, so the spikes freeze and
            // resume with the game.
            if( IsPaused() ) {
                m_Animation.SetPaused( true );
                return;
            } else {
                m_Animation.SetPaused( false );
            }
        }

        public override void UseSettings( Int32 id ) {
            base.UseSettings( id );
        }

        public void SetSpikeDir( SpikeDir dir ) {
            m_Dir = dir;
            // Up and Left use the artwork unflipped. Down flips the vertical art vertically, and
            // Right flips the horizontal art horizontally. Any other value stores m_Dir but leaves
            // the animation and flips unchanged.
            if( dir == SpikeDir.Up ) {
                m_Animation.SetAnimation( "idle_vert" );
                SetVFlip( false );
                SetHFlip( false );
            } else if( dir == SpikeDir.Down ) {
                m_Animation.SetAnimation( "idle_vert" );
                SetVFlip( true );
                SetHFlip( false );
            } else if( dir == SpikeDir.Left ) {
                m_Animation.SetAnimation( "idle_horiz" );
                SetVFlip( false );
                SetHFlip( false );
            } else if( dir == SpikeDir.Right ) {
                m_Animation.SetAnimation( "idle_horiz" );
                SetVFlip( false );
                SetHFlip( true );
            }
        }

        /// <summary>
        /// Reports this object under the Spike collision priority.
        /// </summary>
        public override GameObject.CollisionPriority GetCollisionPriority() {
            return GameObject.CollisionPriority.Spike;
        }
        #endregion
    }
}
