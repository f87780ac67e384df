/*
 * Runs a heavy, floating platform that paces between bounds given in tiles and pushes lighter
 * solid objects as it moves. UseSettings reads speed, size and pace offsets, and it can hold the
 * motion until the player lands on the platform, which GroundedOn reports through PlayerGrounded.
 * Each Process reverses speed at the bounds or when physics blocks it, then applies physics. It
 * pushes each solid, active, non-heavy object that a one-pixel vertical offset test finds in
 * contact, plus one layer of objects in contact with those. RejectCollision lets players, enemies
 * and movable blocks be pushed aside and rejects the move only when the push fails.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using platform_xna;

namespace antipole
{
    public class MovingObject : GameObject
    {
        /// <summary>
        /// Bounds are in world pixels; pacing on an axis is enabled only when its range is not
        /// empty.
        /// </summary>
        private float m_LeftBounds, m_RightBounds, m_UpBounds, m_DownBounds;
        private bool m_HPacing, m_VPacing;

        private enum StartMoving
        {
            Immediate,
            PlayerGrounded
        }

        /// <summary>
        /// Carried over from the previous frame: it is set when a vertical reversal was forced, so
        /// the next frame's push uses no vertical movement.
        /// </summary>
        private bool m_NoYPush;

        // Activation
        private StartMoving m_StartWhen;
        /// <summary>
        /// The configured start motion, kept here while the platform waits for the player and
        /// restored by PlayerGrounded.
        /// </summary>
        private float m_InitialVX, m_InitialVY;
        private float m_InitialAX, m_InitialAY;

        public override void Init(Room room)
        {
            base.Init(room);

            // These values hold until UseSettings replaces them. Heavy objects are excluded by the
            // push loops, so one moving object never pushes another.
            m_BoundingBox = new BoundingBox(-32, -60, 32, 0 );
            m_X = 192;
            m_Y = 127;
            m_VX = -0.75f;
            m_VY = 0;
            m_Floating = true;
            m_Solid = true;
            m_Heavy = true;

            m_HPacing = m_VPacing = false;
            m_LeftBounds = m_RightBounds = 0.0f;

            m_StartWhen = StartMoving.Immediate;
            m_InitialVX = m_InitialVY = 0.0f;
            m_InitialAX = m_InitialAY = 0.0f;
            m_NoYPush = false;
        }

        public override void Process()
        {
            if (!m_Active)
                return;

            if (IsPaused())
            {
                m_Animation.SetPaused(true);
                return;
            }
            m_Animation.SetPaused(false);

            // Reverses only when at or past a bound and still heading outward; e.g. with
            // m_LeftBounds 100, X 98 and VX -0.75, VX becomes 0.75, and on the next frame it is
            // left alone because VX is positive.
            if (m_HPacing)
            {
                if (m_LeftBounds >= m_X && m_VX < 0 )
                {
                    m_VX = -m_VX;
                }
                else if( m_RightBounds <= m_X && m_VX > 0 )
                {
                    m_VX = -m_VX;
                }
            }

            if (m_VPacing)
            {
                if (m_UpBounds >= m_Y && m_VY < 0)
                {
                    m_VY = -m_VY;
                }
                else if (m_DownBounds <= m_Y && m_VY > 0)
                {
                    m_VY = -m_VY;
                }
            }

            ObjectState prevState = GetState();
            ObjectState newState = UpdatePhysics(); 

            // If can't pace this turn, reverse
            if (m_HPacing && newState.m_VX == 0)
            {
                newState.m_VX = -prevState.m_VX;
            }

            bool noYPush = false;
            if (m_VPacing && newState.m_VY == 0 )
            {
                newState.m_VY = -prevState.m_VY;
                noYPush = true;
            }

            // Check if we should push any objects
            float dx = newState.m_X - prevState.m_X;
            float dy = newState.m_Y - prevState.m_Y;

            if (m_NoYPush)
            {
                dy = 0;
            }

            SetState(newState);

            // Objects are pushed by the same deltas as the platform. Objects in contact with a
            // pushed object are pushed too, but only one level deep.
            if (dx != 0 || dy != 0)
            {
                List<GameObject> objList = Game1.GetMainGame().GetObjects();

                foreach (GameObject obj in objList)
                {
                    if (obj != this && obj.IsSolid() && obj.IsActive() && !obj.IsHeavy() && CheckCanCollide(obj))
                    {
                        // Sideways motion pushes objects that the offset test finds in contact one
                        // pixel below or above, so riders and objects under it are carried along.
                        if (dx != 0)
                        {
                            // Moving left/right
                            if (obj.CollisionTest(this, new Vector2(0, -1)))
                            {
                                // Hitting bottom of crate, push it
                                obj.Push(dx, dy, this);

                                foreach (GameObject stackedObj in objList)
                                {
                                    if (stackedObj != this && stackedObj.IsSolid() && stackedObj.IsActive() && !stackedObj.IsHeavy() && stackedObj != obj && stackedObj.CollisionTest(obj, new Vector2(0, -1)))
                                    {
                                        stackedObj.Push(dx, dy, obj);
                                    }
                                }
                            }
                            else if (obj.CollisionTest(this, new Vector2(0, 1)))
                            {
                                // Hitting top of crate, push it
                                obj.Push(dx, dy, this);

                                foreach (GameObject stackedObj in objList)
                                {
                                    if (stackedObj != this && stackedObj.IsSolid() && stackedObj.IsActive() && !stackedObj.IsHeavy() && stackedObj != obj && stackedObj.CollisionTest(obj, new Vector2(0, 1)))
                                    {
                                        stackedObj.Push(dx, dy, obj);
                                    }
                                }
                            }
                        }

                        // For vertical moves the offset subtracts dy first, so contact is tested
                        // at the position before the move; e.g. a dy of 2 gives offsets of -3 and
                        // -1.
                        if (dy != 0)
                        {
                            // Moving down 
                            if (obj.CollisionTest(this, new Vector2(0, -dy + -1)))
                            {
                                // Hitting bottom of crate, push it
                                obj.Push(dx, dy, this);

                                foreach (GameObject stackedObj in objList)
                                {
                                    if (stackedObj != this && stackedObj.IsSolid() && stackedObj.IsActive() && !stackedObj.IsHeavy() && stackedObj != obj && stackedObj.CollisionTest(obj, new Vector2(0, -dy + -1)))
                                    {
                                        stackedObj.Push(dx, dy, obj);
                                    }
                                }
                            }
                            else if (obj.CollisionTest(this, new Vector2(0, -dy + 1)))
                            {
                                // Hitting top of crate, push it
                                obj.Push(dx, dy, this);

                                foreach (GameObject stackedObj in objList)
                                {
                                    if (stackedObj != this && stackedObj.IsSolid() && stackedObj.IsActive() && !stackedObj.IsHeavy() && stackedObj != obj && stackedObj.CollisionTest(obj, new Vector2(0, -dy + 1)))
                                    {
                                        stackedObj.Push(dx, dy, obj);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            m_NoYPush = noYPush;

            // The margin here is 20 pixels on the sides and bottom, and there is no upper limit.
            if( m_X < -20 || m_X > m_Room.GetWidth() + 20 || m_Y > m_Room.GetHeight() + 20 )
            {
                m_Active = false;
            }
        }

        /// <summary>
        /// Recursively pushes objects in contact: each one is added to the shared
        /// GameObject.m_PushList, pushed by the same deltas and then used as the next pusher.
        /// </summary>
        private void CheckForPushObjs(float dx, float dy, GameObject pusher)
        {
            List<GameObject> objList = Game1.GetMainGame().GetObjects();

            foreach (GameObject obj in objList)
            {
                if (obj != pusher && obj.IsSolid() && obj.IsActive() && !obj.IsHeavy())
                {
                    if (dx != 0)
                    {
                        // Moving left/right
                        if (obj.CollisionTest(pusher, new Vector2(0, -1)) ||
                            obj.CollisionTest(pusher, new Vector2(0, 1)))
                        {
                            GameObject.m_PushList.Add(obj);
                            obj.Push(dx, dy, this);
                            CheckForPushObjs(dx, dy, obj);
                        }
                    }

                    if (dy != 0)
                    {
                        // Moving down 
                        if (obj.CollisionTest(this, new Vector2(0, -dy + -1)) ||
                            obj.CollisionTest(this, new Vector2(0, -dy + +1)))
                        {
                            GameObject.m_PushList.Add(obj);
                            obj.Push(dx, dy, this);
                            CheckForPushObjs(dx, dy, obj);
                        }
                    }
                }
            }
        }

        private void AddToPushList(GameObject obj, List<GameObject> list)
        {
        }

        public override void UseSettings(int id)
        {
            base.UseSettings(id);

            Settings settings = Game1.ObjectSettings.GetSettings(id);

            if (settings == null)
            {
                System.Console.Out.WriteLine("Unable to find settings id #" + id);
                return;
            }

            m_Animation.SetFile(settings["spriteset"]);
            m_Animation.SetAnimation(settings["idle_anim"]);

            settings.TryParseFloat("vx", out m_VX );
            settings.TryParseFloat("vy", out m_VY );
            settings.TryParseFloat("ax", out m_AX);
            settings.TryParseFloat("ay", out m_AY);

            // Unlike the TryParseFloat reads above, these use float.Parse, so width and height
            // must be present and numeric in invariant format or UseSettings throws.
            float hw = float.Parse(settings["width"], System.Globalization.CultureInfo.InvariantCulture) / 2;
            float h = float.Parse(settings["height"], System.Globalization.CultureInfo.InvariantCulture);

            m_BoundingBox.x1 = -hw;
            m_BoundingBox.y1 = -h;
            m_BoundingBox.x2 = hw;
            m_BoundingBox.y2 = 0;

            // Shifts the position by half the width and the full height, turning a top-left
            // placement into the box's bottom-centre origin; e.g. an X of 64 with a width of 64
            // becomes 96.
            m_X += hw;
            m_Y += h;

            // Offsets count tiles from the adjusted position; e.g. a left_offset of 2 and a
            // right_offset of 0 give a range from two tiles left of the start up to the start.
            m_LeftBounds = m_X - float.Parse(settings["left_offset"], System.Globalization.CultureInfo.InvariantCulture) * Room.TILE_SIZE;
            m_RightBounds = m_X + float.Parse(settings["right_offset"], System.Globalization.CultureInfo.InvariantCulture) * Room.TILE_SIZE;
            m_UpBounds = m_Y - float.Parse(settings["up_offset"], System.Globalization.CultureInfo.InvariantCulture) * Room.TILE_SIZE;
            m_DownBounds = m_Y + float.Parse(settings["down_offset"], System.Globalization.CultureInfo.InvariantCulture) * Room.TILE_SIZE;

            // Zero offsets on both sides give equal bounds, so that axis does not pace.
            if (m_LeftBounds < m_RightBounds)
            {
                m_HPacing = true;
            }

            if (m_UpBounds < m_DownBounds)
            {
                m_VPacing = true;
            }

            // An empty value keeps Immediate from Init, and any value other than player_grounded
            // also means Immediate.
            if (settings["start_moving"].Length > 0)
            {
                if (settings["start_moving"] == "player_grounded")
                {
                    // Wait for player to land
                    m_StartWhen = StartMoving.PlayerGrounded;
                    m_InitialVX = m_VX;
                    m_InitialVY = m_VY;
                    m_InitialAX = m_AX;
                    m_InitialAY = m_AY;
                    // Motion is zeroed here because PlayerGrounded restores it only while both
                    // speeds are zero.
                    m_VX = m_VY = m_AX = m_AY = 0.0f;
                }
                else
                {
                    m_StartWhen = StartMoving.Immediate;
                }
            }
        }

        /// <summary>
        /// myState is the proposed move, and its offset from the current position is passed to
        /// Push; false lets the move go ahead, and true rejects it. An invalid state is always
        /// rejected for these object types, and spikes always block.
        /// </summary>
        public override bool RejectCollision(ref ObjectState myState, GameObject obj, ref ObjectState objState)
        {
            if (obj is Player || obj is Enemy || obj is MovableObject )
            {
                if (!myState.valid)
                {
                    return true;
                }

                float dx = myState.m_X - m_X;
                float dy = myState.m_Y - m_Y;

                if (obj.Push(dx, dy, this))
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            else if (obj is Spike)
            {
                return true;
            }
            
            return false;
        }

        public override GameObject.CollisionPriority GetCollisionPriority()
        {
            return GameObject.CollisionPriority.MovingObject;
        }

        /// <summary>
        /// Restores the stored motion only while both speeds are zero; after the first landing that
        /// is false unless the stored speeds were zero.
        /// </summary>
        public void PlayerGrounded()
        {
            if (m_StartWhen == StartMoving.PlayerGrounded &&
                m_VX == 0.0f && m_VY == 0.0f)
            {
                m_VX = m_InitialVX;
                m_VY = m_InitialVY;
                m_AX = m_InitialAX;
                m_AY = m_InitialAY;
            }
        }

        public override void GroundedOn(GameObject obj, bool passedIsGround)
        {
            base.GroundedOn(obj, passedIsGround);

            if (obj is Player)
            {
                PlayerGrounded();
            }
        }

        /// <summary>
        /// Enemies that report no platform collision pass through; every other object may collide.
        /// </summary>
        protected override bool CanCollide( GameObject obj )
        {
            if (obj is Enemy &&
                !((Enemy)obj).CanPlatCollide() )
            {
                return false;
            }

            return true;
        }
    }
}
