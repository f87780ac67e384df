/*
 * Models a timed laser gate made of two facing pieces: an emitter pointing Left or Up and a
 * receiver pointing Right or Down. SetDirection decides which role a piece has. On each Process,
 * an unpaired emitter scans the object list for the nearest free receiver in line with it, links
 * both ways and stretches its bounding box over the gap. A paired emitter then toggles the beam
 * every LaserChangeDelay Process calls, becoming solid while the beam is on. Draw renders the beam
 * from three stretched or flipped sprites between the two pieces.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace platform_xna
{
    public class LaserEmitter : GameObject
    {
        /// <summary>
        /// Left and Up mark emitters whose beam runs toward larger x or larger y; Right and Down
        /// mark receivers.
        /// </summary>
        public enum Direction
        {
            Up,
            Down,
            Left,
            Right
        }

        /// <summary>
        /// Number of Process calls between beam toggles: on for 60, then off for 60.
        /// </summary>
        const int LaserChangeDelay = 60;
        const float LaserDepth = 0.3f;
        const float EmitterDepth = 0.31f;

        bool m_IsEmitter;
        /// <summary>
        /// The partner piece; it is set on both sides once pairing succeeds and is null before
        /// that.
        /// </summary>
        LaserEmitter m_Other;

        Texture2D m_BeamEnd, m_BeamMiddle;
        Texture2D m_BeamEndVert, m_BeamMiddleVert;

        Rectangle m_LightDrawBox;
        Rectangle m_LightSrcBox;

        bool m_LaserEnabled;
        Direction m_Direction;

        /// <summary>
        /// Not set in Init, so it starts at 0 and the first Process after pairing switches the beam
        /// on at once. After each toggle it is reloaded with LaserChangeDelay.
        /// </summary>
        int m_LaserCounter;

        public override void Init(Room room)
        {
 	        base.Init(room);

            // Covers a single 32-pixel tile, 0 to 31 inclusive. An emitter widens the box along
            // its beam when paired.
            m_BoundingBox = new BoundingBox(0, 0, 31,31);
            m_VX = m_VY = 0.0f;
            m_AX = m_AY = 0.0f;
            m_Floating = true;
            m_Solid = false;
            m_Heavy = false;
            m_Other = null;
            // Every piece begins as an emitter, and SetDirection turns Down and Right pieces into
            // receivers. SetDirection must therefore run after Init, which would otherwise reset
            // this flag.
            m_IsEmitter = true;

            m_LightDrawBox = new Rectangle();
            m_LightSrcBox = new Rectangle();

            m_LaserEnabled = false;

            m_BeamEnd = Game1.instance.Content.Load<Texture2D>("Sprite/Projectiles/Laser_Blast_Small_00");
            m_BeamMiddle = Game1.instance.Content.Load<Texture2D>("Sprite/Projectiles/Laser_Blast_Small_01");
            m_BeamEndVert = Game1.instance.Content.Load<Texture2D>("Sprite/Projectiles/Laser_Blast_Small_vert_00");
            m_BeamMiddleVert = Game1.instance.Content.Load<Texture2D>("Sprite/Projectiles/Laser_Blast_Small_vert_01");
        
            m_Animation.SetFile("Animation/LaserEmitter");
            m_Animation.SetAnimation("idle_horiz");
            m_Animation.SetDepth(EmitterDepth);
        }

        public bool IsEmitter()
        {
            return m_IsEmitter;
        }

        public override void Process()
        {
            if (!m_Active)
            {
                return;
            }
            // While paused, the animation freezes and no pairing or toggling happens.
            if (IsPaused())
            {
                m_Animation.SetPaused(true);
                return;
            }
            m_Animation.SetPaused(false);
            
            List<GameObject> objs = Game1.GetMainGame().GetObjects();

            // Pairing is retried on each Process until a receiver is found, so pieces created in
            // any order still link up.
            if (m_IsEmitter && m_Other == null)
            {
                foreach (GameObject obj in objs)
                {
                    if ((obj is LaserEmitter) && obj != this)
                    {
                        if (m_Direction == Direction.Left)
                        {
                            LaserEmitter other = (LaserEmitter)obj;

                            // A Left emitter accepts only a receiver facing Right, on exactly the
                            // same y and strictly to its right, and keeps the nearest one.
                            // Example: receivers at x 300 and x 200 on the emitter's row both
                            // qualify; 300 may be taken first, but 200 replaces it because its x
                            // is smaller.
                            if (!other.IsEmitter() &&
                             other.m_Direction == Direction.Right)
                            {
                                // A matching receiver that already has a partner is skipped.
                                if (other.m_Other != null)
                                {
                                    continue;
                                }
                                if (obj.m_X > m_X && obj.m_Y == m_Y &&
                                 (m_Other == null || other.m_X < m_Other.m_X))
                                {
                                    m_Other = other;
                                }
                            }
                        }
                        else if (m_Direction == Direction.Up)
                        {
                            // The same search turned vertical: a free receiver facing Down, with
                            // the same x, below the emitter, nearest first.
                            LaserEmitter other = (LaserEmitter)obj;

                            if (!other.IsEmitter() &&
                             other.m_Direction == Direction.Down)
                            {
                                if (other.m_Other != null)
                                {
                                    continue;
                                }
                                if (obj.m_Y > m_Y && obj.m_X == m_X &&
                                 (m_Other == null || other.m_Y < m_Other.m_Y))
                                {
                                    m_Other = other;
                                }
                            }
                        }
                    }
                }
                if (m_Other != null)
                {
                    // Linking back marks the receiver as taken, so other emitters skip it.
                    m_Other.m_Other = this;
                    if (m_Direction == Direction.Left)
                    {
                        // Stretches the box to the far edge of the receiver. Example: an emitter
                        // at x 64 and a receiver at x 256 give x2 = 223, covering 64 to 287, where
                        // the receiver's own 0 to 31 box ends.
                        m_BoundingBox.x2 = m_Other.m_X - m_X + 31;
                    }
                    else if (m_Direction == Direction.Up)
                    {
                        m_BoundingBox.y2 = m_Other.m_Y - m_Y + 31;
                    }
                }
            }
            // Only an emitter with a partner toggles; receivers and unpaired emitters never toggle
            // and never turn solid.
            if (m_IsEmitter && m_Other != null)
            {
                m_LaserCounter--;
                if (m_LaserCounter <= 0)
                {
                    m_LaserEnabled = !m_LaserEnabled;
                    m_LaserCounter = LaserChangeDelay;
                    m_Solid = m_LaserEnabled;
                    m_ForceCollisionTest = m_LaserEnabled;
                }
            }
        }

        public override void Draw(SpriteBatch spriteBatch)
        {
            // The piece's own sprite is drawn first; the beam uses LaserDepth, a slightly smaller
            // layer depth than EmitterDepth.
            base.Draw(spriteBatch);

            // m_LaserEnabled becomes true only for a paired emitter, so m_Other is set here and
            // receivers never draw a beam.
            if (m_LaserEnabled)
            {
                if (m_Direction == Direction.Left)
                {
                    Vector2 pos = new Vector2();
                    // The start cap begins half a tile into the emitter.
                    pos.X = (int)(m_X - m_Room.GetCameraX()) + Utility.HalfTileWidth;
                    pos.Y = (int)(m_Y - m_Room.GetCameraY());
                    spriteBatch.Draw(m_BeamEnd, pos, null, Color.White, 0, Vector2.Zero, 1, SpriteEffects.None, LaserDepth);

                    m_LightDrawBox.X = (int)pos.X + m_BeamEnd.Width;
                    // The middle width works out to receiver x − emitter x − 2 × cap width, so the
                    // flipped end cap finishes half a tile into the receiver. Example: for an
                    // emitter at screen x 100 and a receiver at 300, the start cap begins at 100 +
                    // half and the end cap ends at 300 + half.
                    m_LightDrawBox.Width = (int)(m_Other.m_X - m_Room.GetCameraX() - m_LightDrawBox.X + Utility.HalfTileWidth - m_BeamEnd.Width);
                    m_LightDrawBox.Y = (int)pos.Y;
                    m_LightDrawBox.Height = m_BeamMiddle.Height;

                    spriteBatch.Draw(m_BeamMiddle, m_LightDrawBox, null, Color.White, 0, Vector2.Zero, SpriteEffects.None, LaserDepth);
                
                    pos.X = m_LightDrawBox.X + m_LightDrawBox.Width;
                    spriteBatch.Draw(m_BeamEnd, pos, null, Color.White, 0, Vector2.Zero, 1, SpriteEffects.FlipHorizontally, LaserDepth);
                }
                else if (m_Direction == Direction.Up)
                {
                    Vector2 pos = new Vector2();
                    pos.X = (int)(m_X - m_Room.GetCameraX());
                    pos.Y = (int)(m_Y - m_Room.GetCameraY()) + Utility.HalfTileWidth;
                    spriteBatch.Draw(m_BeamEndVert, pos, null, Color.White, 0, Vector2.Zero, 1, SpriteEffects.None, LaserDepth);

                    m_LightDrawBox.X = (int)pos.X;
                    m_LightDrawBox.Width = m_BeamMiddleVert.Width;
                    m_LightDrawBox.Y = (int)pos.Y + m_BeamEndVert.Height;
                    // The middle height works out to receiver y − emitter y − cap height. The
                    // flipped end cap therefore starts half a tile into the receiver and reaches
                    // one cap height past that point.
                    m_LightDrawBox.Height = (int)(m_Other.m_Y - m_Room.GetCameraY() + Utility.HalfTileWidth - m_LightDrawBox.Y);

                    spriteBatch.Draw(m_BeamMiddleVert, m_LightDrawBox, null, Color.White, 0, Vector2.Zero, SpriteEffects.None, LaserDepth);

                    pos.Y = m_LightDrawBox.Y + m_LightDrawBox.Height;
                    spriteBatch.Draw(m_BeamEndVert, pos, null, Color.White, 0, Vector2.Zero, 1, SpriteEffects.FlipVertically, LaserDepth);
                }
            }
        }

        /// <summary>
        /// Takes no piece-specific options; direction comes only from SetDirection.
        /// </summary>
        public override void UseSettings(int id)
        {
            base.UseSettings(id);
        }

        public override CollisionPriority GetCollisionPriority()
        {
            return CollisionPriority.Default;
        }

        /// <summary>
        /// Picks the animation and flips for the direction and, for Down and Right, marks the piece
        /// as a receiver. Up flips the vertical sprite so it faces the opposite way to a Down
        /// receiver.
        /// </summary>
        public void SetDirection(Direction dir)
        {
            m_Direction = dir;

            switch (m_Direction)
            {
                case Direction.Up:
                    m_Animation.SetAnimation("idle_vert");
                    SetVFlip(true);
                    SetHFlip(false);
                    break;
                case Direction.Down:
                    m_Animation.SetAnimation("idle_vert");
                    SetVFlip(false);
                    SetHFlip(false);
                    m_IsEmitter = false;
                    break;
                case Direction.Left:
                    m_Animation.SetAnimation("idle_horiz");
                    SetVFlip(false);
                    SetHFlip(false);
                    break;
                case Direction.Right:
                    m_Animation.SetAnimation("idle_horiz");
                    SetVFlip(false);
                    SetHFlip(true);
                    m_IsEmitter = false;
                    break;
            }
        }
    }
}
