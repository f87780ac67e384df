/*
 * Implements a solid door that moves between its configured initial state and the opposite state,
 * sliding its sprite in or out over time. UseSettings reads the level options, loads the sprite
 * and sets the starting state. Each frame, Process decides whether to change state, refuses to
 * close while something is inside, and advances the slide counter that Draw uses to crop the
 * sprite. Depending on its options, the door can also set or clear the game's flag for m_ID as it
 * opens or closes. A key-triggered door is unlocked through RejectCollision, which sets
 * m_ShouldUnlock for the next Process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using antipole;

namespace platform_xna
{
    public class Barrier : GameObject
    {
        /// <summary>
        /// Sets how the door leaves its initial state. None switches as soon as the player-position
        /// rule allows. GetGravityAbility switches once the player has the gravity flip. IDActive
        /// follows the game's flag for m_ID. Key opens after a MovableObject touches the closed
        /// door.
        /// </summary>
        private enum TriggerType
        {
            None,
            GetGravityAbility,
            IDActive,
            Key,
        }

        private enum PlayerPosition
        {
            Any,
            Left,
            Right,
        }

        /// <summary>
        /// Sets when the door raises the game's flag for m_ID: after an opening or closing slide
        /// finishes. The opposite transition clears the flag again as it starts.
        /// </summary>
        private enum ActivateIDWhen
        {
            Never,
            Open,
            Close,
        }

        /// <summary>
        /// Pixels the slide counter moves per Process call; a 128-pixel sprite takes 32 calls to
        /// close or open.
        /// </summary>
        const int CloseSpeed = 4;
        const int DefaultHeight = 128;

        Texture2D m_Image;

        bool m_Closed;
        bool m_Animating;
        /// <summary>
        /// Number of sprite rows shown during a slide, from 0 (open) up to m_Image.Height (closed).
        /// </summary>
        int m_AnimCounter;
        /// <summary>
        /// True until the first Process after setup, so the starting target is taken at once
        /// without a slide.
        /// </summary>
        bool m_FirstUpdate;

        int m_Height;

        TriggerType m_Trigger;
        PlayerPosition m_PlayerPos;
        /// <summary>
        /// Set from "initial_state"; any value other than "closed" counts as open.
        /// </summary>
        bool m_InitialOpen;

        ActivateIDWhen m_ActivateID;
        /// <summary>
        /// Set by RejectCollision when a key object hits a closed Key door, and read on the next
        /// Process to open it.
        /// </summary>
        bool m_ShouldUnlock;

        public override void Init(Room room)
        {
 	        base.Init(room);

            // The height set here is replaced by the configured one in UseSettings.
            m_BoundingBox = new BoundingBox(0, 0, Room.TILE_SIZE, DefaultHeight);
            m_VX = m_VY = 0.0f;
            m_AX = m_AY = 0.0f;
            m_Floating = true;
            m_Solid = true;
            m_Heavy = false;
            
            m_Closed = false;
            m_FirstUpdate = true;
            m_Animating = false;
            m_AnimCounter = 0;

            m_ActivateID = ActivateIDWhen.Never;
            m_ShouldUnlock = false;
        }

        public override void Process()
        {
            // m_Image stays null until UseSettings loads a sprite, so a barrier without settings
            // does nothing.
            if (!m_Active || IsPaused() || m_Image == null)
            {
                return;
            }

            Boolean condition_met = false;
            Boolean player_pos = false;
            // closed becomes the target state. Each trigger branch below sets it and decides,
            // through condition_met, whether the change may happen.
            Boolean closed = m_Closed;

            MainGame game = Game1.GetMainGame();

            // While the ability is held, the target is the opposite of the initial state:
            // m_InitialOpen true gives closed true.
            if(m_Trigger == TriggerType.GetGravityAbility)
            {
                condition_met = GameState.HasGravityFlip;
                closed = m_InitialOpen;
            }
            else if (m_Trigger == TriggerType.IDActive)
            {
                bool active = game.IsIDActive(m_ID);

                // A door that starts closed opens while the ID is active; one that starts open
                // closes while it is active. condition_met is true only when this target differs
                // from the current state.
                if (!m_InitialOpen)
                {
                    closed = !active;
                }
                else
                {
                    closed = active;
                }
                condition_met = (closed != m_Closed); 
            }
            else if (m_Trigger == TriggerType.None)
            {
                condition_met = true;
                closed = m_InitialOpen;
            }
            else if (m_ShouldUnlock)
            {
                condition_met = true;
                closed = false;
            }
            // Only the player's origin m_X is compared with the barrier's edges, not the player's
            // bounding box. Example: for a barrier at x=320, "right" needs player m_X > 320 +
            // m_BoundingBox.x2.
            if(m_PlayerPos != PlayerPosition.Any)
            {
                Player p = game.GetPlayer();
                if(m_PlayerPos == PlayerPosition.Right)
                {
                    float player_x = p.m_X;
                    if (player_x > m_X + m_BoundingBox.x2)
                    {
                        player_pos = true;
                    }
                }
                else if(m_PlayerPos == PlayerPosition.Left)
                {
                    float player_x = p.m_X;
                    if (player_x < m_X + m_BoundingBox.x1)
                    {
                        player_pos = true;
                    }
                }
            }
            else
            {
                player_pos = true;
            }

            if (condition_met)
            {
                if (player_pos && m_Closed != closed)
                {
                    bool collision = false;
                    // Closing is refused while any other active solid object overlaps the barrier.
                    // The check repeats on later Process calls until the space is clear.
                    if (closed)
                    {
                        // Don't close if an object is inside.
                        List<GameObject> objs = game.GetObjects();
                        foreach (GameObject obj in objs)
                        {
                            if (obj != this && obj.IsActive() && obj.IsSolid())
                            {
                                if(CollisionTest(obj))
                                {
                                    collision = true;
                                    break;
                                }
                            }
                        }
                    }
                    if (!collision)
                    {
                        // On the first update the state is set with no slide. If a slide is
                        // already running, the counter is not reset, so the new direction
                        // continues from the current row count.
                        if (!m_FirstUpdate && !m_Animating)
                        {
                            m_Animating = true;
                            if (closed)
                            {
                                m_AnimCounter = 0;
                            }
                            else
                            {
                                // An opening slide starts fully drawn and shrinks to 0 rows.
                                m_AnimCounter = m_Image.Height;
                            }
                        }

                        m_Closed = closed;
                        // Starting the transition opposite to m_ActivateID clears the flag that an
                        // earlier finished slide set.
                        if ((!m_Closed && m_ActivateID == ActivateIDWhen.Close) ||
                            (m_Closed && m_ActivateID == ActivateIDWhen.Open))
                        {
                            game.DeactivateID(m_ID);
                        }
                    }
                }
            }
            m_FirstUpdate = false;

            if(m_Animating)
            {
                if(m_Closed)
                {
                    m_AnimCounter += CloseSpeed;
                    // The ID is raised only when the slide completes, not when m_Closed changes.
                    if(m_AnimCounter >= m_Image.Height)
                    {
                        if (m_ActivateID == ActivateIDWhen.Close)
                        {
                            game.ActivateID(m_ID);
                        }
                        m_Animating = false;
                    }
                }
                else
                {
                    m_AnimCounter -= CloseSpeed;
                    if(m_AnimCounter <= 0)
                    {
                        if (m_ActivateID == ActivateIDWhen.Open)
                        {
                            game.ActivateID(m_ID);
                        }
                        m_Animating = false;
                    }
                }
            }
        }

        public override void Draw(SpriteBatch spriteBatch)
        {
            if (m_Image == null)
            {
                return;
            }
            // An open door is invisible except while sliding.
            if (m_Closed || m_Animating)
            {
                Vector2 pos = new Vector2(m_X - m_Room.GetCameraX(), m_Y - m_Room.GetCameraY());
                // Rounds the screen position to the nearest whole pixel.
                pos.X = (int)(pos.X + 0.5);
                pos.Y = (int)(pos.Y + 0.5);
                if (m_Animating)
                {
                    // Takes the bottom m_AnimCounter rows of the sprite and draws them at the
                    // door's top, so the door seems to slide down as the counter grows. Example:
                    // with height 128 and counter 40, source rows 88 to 127 are drawn.
                    Rectangle image_rect = new Rectangle(0, m_Image.Height - m_AnimCounter, m_Image.Width, m_AnimCounter);
                    spriteBatch.Draw(m_Image, pos, image_rect, Color.White);
                }
                else
                {
                    spriteBatch.Draw(m_Image, pos, Color.White);
                }
            }
        }

        public override void UseSettings(int id)
        {
            base.UseSettings(id);

            Settings settings = Game1.ObjectSettings.GetSettings(id);

            // The indexer returns null for a missing key, so an absent option falls through to the
            // last branch's default.
            if (settings["activated_by"] ==  "get_gravity_ability")
            {
                m_Trigger = TriggerType.GetGravityAbility;
            }
            else if (settings["activated_by"] == "id_active")
            {
                m_Trigger = TriggerType.IDActive;
            }
            else if (settings["activated_by"] == "key")
            {
                m_Trigger = TriggerType.Key;
            }
            else
            {
                m_Trigger = TriggerType.None;
            }

            if (settings["activate_id_when"] == "open")
            {
                m_ActivateID = ActivateIDWhen.Open;
            }
            else if (settings["activate_id_when"] == "close")
            {
                m_ActivateID = ActivateIDWhen.Close;
            }
            else
            {
                m_ActivateID = ActivateIDWhen.Never;
            }
            if (settings["player_position"] == "right")
            {
                m_PlayerPos = PlayerPosition.Right;
            }
            else if(settings["player_position"] ==  "left")
            {
                m_PlayerPos = PlayerPosition.Left;
            }
            else
            {
                m_PlayerPos = PlayerPosition.Any;
            }

            if (settings["initial_state"] == "closed")
            {
                m_InitialOpen = false;
            }
            else
            {
                m_InitialOpen = true;
            }

            // A value that fails to parse falls back to the default height.
            if(!settings.TryParseInt("height", out m_Height))
            {
                m_Height = DefaultHeight;
            }
            // Only a height of 32 keeps its value. Any other height is forced to DefaultHeight
            // (128), with the locked sprite used for Key doors.
            if (m_Height == 32)
            {
                m_Image = Game1.instance.Content.Load<Texture2D>("Sprite/DoorBarrierSmall");
            }
            else
            {
                if (m_Trigger == TriggerType.Key)
                {
                    m_Image = Game1.instance.Content.Load<Texture2D>("Sprite/DoorBarrierLocked");
                }
                else
                {
                    m_Image = Game1.instance.Content.Load<Texture2D>("Sprite/DoorBarrier");
                }
                m_Height = DefaultHeight;
            }
            m_BoundingBox.y2 = m_Height;

            // The starting state is applied here; m_FirstUpdate makes the first Process snap to
            // its target without a slide.
            m_Closed = !m_InitialOpen;
            m_FirstUpdate = true;
            m_Animating = false;
        }

        public override CollisionPriority GetCollisionPriority()
        {
            return CollisionPriority.Barrier;
        }

        public override Boolean RejectCollision(ref ObjectState myState, GameObject obj, ref ObjectState objState)
        {
            // A MovableObject touching a fully closed Key door is removed by Disappear and unlocks
            // the door, which opens on the next Process.
            if (m_Trigger == TriggerType.Key)
            {
                if (m_Closed && !m_Animating)
                {
                    // Unfortunately, have to do ugly casting stuff to see if the object is a MovableObject
                    if (obj is MovableObject)
                    {
                        ((MovableObject)obj).Disappear();
                        m_ShouldUnlock = true;
                    }
                }
            }
            // Objects that can move through walls are never blocked, even by a closed door.
            if (obj.CanMoveThroughWalls())
            {
                return false;
            }
            // The door blocks while closed and for the whole slide, including while opening.
            return (m_Closed || m_Animating);
        }
    }
}
