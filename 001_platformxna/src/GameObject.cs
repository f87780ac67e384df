/*
 * Keeps the motion, collision and drawing state shared by every object in a room, and works out
 * each step of movement for it. UpdatePhysics takes a snapshot with GetState, then applies
 * friction, acceleration, horizontal and vertical collision, a ground probe and gravity, and
 * returns the new ObjectState instead of writing it back; SetState copies such a state onto the
 * fields. Contacts between two objects (rejection, can-collide, grounding) go through a priority
 * dispatch: the object whose CollisionPriority has the lower value makes the decision. CanPush and
 * Push move objects through chains of other objects, using one static push list to stop cycles.
 * There are also helpers for angles, distances and point tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace platform_xna
{
    //
    // GameObject is the base class to all instances and provides most
    // of the method to simulate different types of games, including handling the view
    // 
    public class GameObject : IPoolable
    {
        /// <summary>
        /// Order matters. The underlying values run from Barrier at 0 up to Default at 9, and in
        /// every dispatch below the side with the smaller value decides. Default objects therefore
        /// give way to any other kind.
        /// </summary>
        public enum CollisionPriority
        {
            Barrier,
            CollectibleItem,
            Lava,
            Projectile,
            MovingObject,
            Player,
            Enemy,
            MovableObject,
            Spike,
            Default
        }
        /// <summary>
        /// Holds corner offsets relative to the object's origin; Translate by the object's position
        /// gives world coordinates. Collides treats the edges as inclusive.
        /// </summary>
        public struct BoundingBox
        {
            public float x1, y1, x2, y2;
            //
            // Copy constructor
            //
            public BoundingBox(BoundingBox box)
            {
                x1 = box.x1;
                y1 = box.y1;
                x2 = box.x2;
                y2 = box.y2;
            }
            //
            // Constructor
            //
            public BoundingBox(float _x1, float _y1, float _x2, float _y2)
            {
                x1 = _x1;
                y1 = _y1;
                x2 = _x2;
                y2 = _y2;
            }
            //
            // Returns a translated version of the bounding box
            //
            public BoundingBox Translate(float x, float y)
            {
                // `this` is a struct value, so the copy is changed and returned, and the box it
                // was called on stays as it was.
                BoundingBox tmp = new BoundingBox(this);
                tmp.x1 += x;
                tmp.x2 += x;
                tmp.y1 += y;
                tmp.y2 += y;
                return tmp;
            }
            //
            // Check collision with a boundingbox
            //
            public bool Collides(BoundingBox box)
            {
                // Boxes that only touch still collide, because the tests are strict. Example: x
                // 0..10 and x 10..20 overlap at x = 10.
                if (x1 > box.x2)
                    return false;
                if (x2 < box.x1)
                    return false;
                if (y2 < box.y1)
                    return false;
                if (y1 > box.y2)
                    return false;
                return true;
            }
            public float GetArea()
            {
                // Math.Abs keeps the area positive even if x1 > x2 or y1 > y2.
                return Math.Abs((x2 - x1) * (y2 - y1));
            }

        }

        /// <summary>
        /// A value snapshot of the motion fields that UpdatePhysics, GetState, SetState and
        /// RejectCollision pass around, so a proposed move can be checked before it is applied.
        /// </summary>
        public struct ObjectState
        {
            public bool valid;
            public float m_X;
            public float m_Y;
            public float m_VX;
            public float m_VY;
            public float m_AX;
            public float m_AY;
            public bool m_Falling;
            public bool m_Jumping;
            public bool m_Floating;
            public bool m_RejectedXMovement;
            public bool m_RejectedYMovement;
            /// <summary>
            /// Never assigned here, so it keeps its default value with valid false. It is passed by
            /// ref to stand for the side of a collision that has no proposed state, and any write
            /// made to it through that ref changes this one shared static.
            /// </summary>
            public static ObjectState InvalidState;
        }
        //
        // Position
        //
        public float m_X;
        public float m_Y;

        //
        // Velocity
        //
        public float m_VX;
        public float m_VY;

        //
        // Acceleration
        //
        public float m_AX;
        public float m_AY;

        //
        // Is this object falling?
        //
        protected bool m_Falling;

        //
        // Does this object have an upwards velocity due
        // to jumping from ground?
		// When the object falls again, this flag becomes false so
		// it does not propagate to the next player's jump
        //
        protected bool m_Jumping;

        //
        // Floating physics
        //
        protected bool m_Floating;
        //
        // How long the object has been in the jump arc?
        // Used for more natural jumping
        //
        protected int m_JumpTimer;
        
        //
        // Paused?
        //
        protected bool m_Paused;

        //
        // Is this object usable by the system
        //
        protected bool m_Active;
        
        //
        // Can this object collide with others?
        //
        protected bool m_Collidable;
        
        //
        // Is this object a solid?
        //
        protected bool m_Solid;

        //
        // Is this object immovable?
        //
        protected bool m_Heavy;

        //
        // Can you move through walls?
        // This flag overrides all else
        //
        protected bool m_ThroughWalls;

        //
        // Object's bounding box around origin
        //
        protected BoundingBox m_BoundingBox;

        //
        // Animation to display
        //
        public bool m_HFlip;
        public bool m_VFlip;
        protected Animation m_Animation;

        /// <summary>
        /// The limit on the size of the horizontal velocity in UpdatePhysics; Init sets it from
        /// Config.MaxXVelocity. Vertical speed is limited by Config.TerminalVelocity instead.
        /// </summary>
        protected float m_MaxVelocity;
        //
        // Does gravity pull up or down?
        //
        protected bool m_ReversedGravity;

        //
        // Current health -- not always used
        //
        protected int m_Health;

        //
        // Count of pauses
        //
        private int m_PauseCount;

        //
        // ID
        //
        protected int m_ID;

        //
        // Settings ID
        //
        protected int m_SettingsID;

        //
        // Handle to the room
        //
        protected Room m_Room;
        
        //
        // Movement rejection variables.  These are useful for objects that require
        // to know whether their movement was stopped
        //
        protected bool m_RejectedXMovement;
        protected bool m_RejectedYMovement;

        //
        // Object to use in collision tests against spikes
        //
        private static Spike m_CollisionSpike;
        /// <summary>
        /// Static, so every object shares one collision spike, and it is created only on the first
        /// Init of any object.
        /// </summary>
        private static bool m_CollisionSpikeInited;

        //
        // List of objects already checked for pushes
        //
        protected static List<GameObject> m_PushList;

        //
        // Force this object to do collision detection
        // Usually for things that don't need lots of updates to do detection
        // but need to be collision tested anyways
        //
        public bool m_ForceCollisionTest;

        /// <summary>
        /// Returns the animation to the factory and drops the reference. Update and Draw use
        /// m_Animation without a null check, so Init must run again before the object is reused.
        /// </summary>
        public virtual void ReleaseToPool()
        {
            if (m_Animation != null)
            {
                ObjectFactory.FreeObject(m_Animation);
                m_Animation = null;
            }
            SoundManager.StopAllSounds(this);
        }
        
        //
        // Init object
        //
        public virtual void Init(Room room)
        {
            // Resets the per-instance state so a pooled object starts fresh. The object starts
            // with m_Falling true, so its first physics pass applies gravity, and it settles when
            // a downward move is rejected.
            m_ThroughWalls = false;
            m_Paused = false;
            m_HFlip = m_VFlip = false;
            m_X = m_Y = 0;
            m_VX = m_VY = 0;
            m_AX = m_AY = 0;
            m_Jumping = false;
            m_Falling = true;
            m_JumpTimer = 0;
            m_Active = true;
            m_Collidable = true;
            m_Solid = false;
            m_Heavy = false;
            m_Animation = ObjectFactory.CreateAnimation();
            m_MaxVelocity = Config.MaxXVelocity;
            m_ReversedGravity = false;
            m_PauseCount = 0;
            m_ID = 0;
            m_Room = room;
            m_RejectedXMovement = m_RejectedYMovement = false;
            // The push list is static and created lazily by the first Init; CanPush depends on it
            // being non-null.
            if (m_PushList == null)
                m_PushList = new List<GameObject>();
            m_ForceCollisionTest = false;
            //
            // Used for all spiky collisions
            //
            if (!m_CollisionSpikeInited)
            {
                // The flag is set before the spike is created and initialised, so a nested Init on
                // that spike skips this block. The spike gets no room here; SetRoom is called just
                // before each use.
                m_CollisionSpikeInited = true;
                m_CollisionSpike = ObjectFactory.CreateSpike();
                m_CollisionSpike.Init(null);
            }
        }

        //
        // Set the room for the guy
        //
        public virtual void SetRoom(Room room)
        {
            m_Room = room;
        }

        //
        // Perform physics calculation and collision detection
        //
        public ObjectState UpdatePhysics()
        {
            // Every calculation works on this copy; apart from m_Falling below, the object's
            // fields are not changed.
            ObjectState state = GetState();
            CollisionType collisionType;
            bool collided = false;
            GameObject collisionObject = null;

            MainGame.Direction dir;

            // Gravity is sampled at the current position and flipped for reversed objects. `down`
            // is true only when the pull is toward +Y, so zero gravity counts as up for the probes
            // below.
            float gravity = m_Room.GetGravity(state.m_X, state.m_Y);

            if (m_ReversedGravity)
                gravity = -gravity;
            bool down = (gravity > 0);

            //
            // Floating objects have no friction nor gravity
            //
            float friction;
            float ourFriction;
            // Friction is sampled one pixel outside the edge that faces gravity: below y2 when
            // down, above y1 when reversed. `friction` scales the existing velocity and
            // `ourFriction` scales the applied acceleration.
            if (!m_Floating)
            {
                if (down)
                    m_Room.GetFriction(state.m_X, state.m_Y + m_BoundingBox.y2 + 1, out friction, out ourFriction);
                else
                    m_Room.GetFriction(state.m_X, state.m_Y + m_BoundingBox.y1 - 1, out friction, out ourFriction);
            }
            else
                ourFriction = friction = 1;

            //
            // Apply friction
            //
            float nextVX = state.m_VX * friction + state.m_AX * ourFriction;

            //
            // Cap velocity here
            //
            if (nextVX > m_MaxVelocity)
                nextVX = m_MaxVelocity;
            if (nextVX < -m_MaxVelocity)
                nextVX = -m_MaxVelocity;

            // Vertical acceleration is added with no friction. Gravity is added at the end of this
            // method, so it moves the object only on the next call.
            float nextVY = state.m_VY + state.m_AY;

            float nextX = state.m_X;
            float nextY = state.m_Y;

            //
            // If any movement to be done?
            //
            if (nextVX != 0 || (nextVX == 0 && nextVY == 0 && m_ForceCollisionTest))
            {
                //
                // Update movement
                //
                nextX += nextVX;

                // This block also runs when the object is fully at rest and m_ForceCollisionTest
                // is set; nextVX is then 0 and dir becomes Left.
                if (nextVX > 0)
                    dir = MainGame.Direction.Right;
                else
                    dir = MainGame.Direction.Left;

                //
                // Begin horizontal collision detection
                //
                collided = false;
                // Only the horizontal part of the move is tested here, at the current Y. nextState
                // is the proposed state (new X, new VX, AX cleared) that gets handed to the
                // rejection decision.
                BoundingBox nextBox = m_BoundingBox.Translate(nextX, m_Y);
                ObjectState nextState = GetState();
                nextState.m_X = nextX;
                nextState.m_VX = nextVX;
                nextState.m_AX = 0;

                //
                // Test for collision with walls
                //
                if (!m_ThroughWalls)
                {
                    // A tile hit counts at once, except for spike tiles, where the shared spike
                    // object decides through the priority dispatch whether the move is rejected.
                    if (m_Room.TestCollisionBox(ref nextBox, dir, out collisionType))
                    {
                        collided = true;
                        if (collisionType == CollisionType.Spike)
                        {
                            //
                            // Set our test spike to our room
                            //
                            m_CollisionSpike.SetRoom(m_Room);
                            collided = RejectCollision(ref nextState, m_CollisionSpike);
                        }
                    }
                }

                //
                // Test for collision with objects
                //
                if (m_Solid)
                {
                    // Only solid movers test against objects, and a target must be solid, active
                    // and allowed by CheckCanCollide. CollisionTest shifts this object's box by
                    // the proposed dx. The loop stops at the first object that rejects, so later
                    // objects are not consulted.
                    List<GameObject> gameObjects = Game1.GetMainGame().GetObjects();

                    foreach (GameObject gameObject in gameObjects)
                    {
                        if (gameObject != this &&
                            gameObject.m_Solid &&
                            gameObject.m_Active &&
                            CheckCanCollide(gameObject) &&
                            gameObject.CollisionTest(this, new Vector2(nextX - m_X, 0)))
                        {
                            // Overlapping is not enough to block the move: the move is blocked
                            // only if the higher-priority side of the pair rejects it.
                            if (RejectCollision(ref nextState, gameObject))
                            {
                                collided = true;
                                break;
                            }
                        }
                    }
                }

                // A rejected move leaves X unchanged. The object does not slide up to the
                // obstacle.
                if (!collided)
                {
                    state.m_X = nextX;
                }
                else
                {
                    state.m_VX = 0;
                }

                // Written only when the horizontal pass runs; otherwise the earlier value, copied
                // by GetState, carries over.
                state.m_RejectedXMovement = collided;
            }

            //
            // Is there Y movement?
            //
            if (nextVY != 0)
            {
                // nextY is the target of the vertical move, and snapping below measures from it.
                nextY += nextVY;

                collided = false;

                if (nextVY > 0)
                    dir = MainGame.Direction.Down;
                else
                    dir = MainGame.Direction.Up;

                // The box is placed at the pre-move m_X, so this vertical test does not include
                // this call's horizontal step.
                BoundingBox nextBox = m_BoundingBox.Translate(m_X, nextY);
                ObjectState nextState = GetState();
                nextState.m_Y = nextY;
                nextState.m_VY = nextVY;
                nextState.m_AY = 0;

                if (!m_ThroughWalls)
                {
                    if (m_Room.TestCollisionBox(ref nextBox, dir, out collisionType))
                    {
                        collided = true;
                        if (collisionType == CollisionType.Spike)
                        {
                            //
                            // Set our test spike to our room
                            //
                            m_CollisionSpike.SetRoom(m_Room);
                            collided = RejectCollision(ref nextState, m_CollisionSpike);
                        }
                    }
                }

                // Objects are checked only when no tile blocked the move, so collisionObject is
                // set only for an object hit.
                if (!collided && m_Solid)
                {
                    List<GameObject> gameObjects;

                    gameObjects = Game1.GetMainGame().GetObjects();
                    foreach (GameObject gameObject in gameObjects)
                    {
                        if (gameObject != this &&
                            gameObject.m_Solid &&
                            gameObject.m_Active &&
                            CheckCanCollide(gameObject) &&
                            gameObject.CollisionTest(this, new Vector2(0, (nextY - m_Y))))
                        {
                            if (RejectCollision(ref nextState, gameObject))
                            {
                                // Kept so the landing snap below can line up with this object's
                                // edges instead of the tile grid.
                                collisionObject = gameObject;
                                collided = true;
                                break;
                            }
                        }
                    }
                }

                //
                // If rejected, adjust to tile
                // 
                if (!collided)
                {
                    state.m_Y = nextY;
                }
                else
                {
                    // The move was toward gravity (down while falling down, or up while reversed),
                    // so this is a landing. The other branch is a hit against a ceiling.
                    if (nextVY == 0 || (nextVY > 0) == (down == true))
                    {
                        state.m_Falling = false;
                        state.m_VX = 0;

                        int edgeY;
                        
                        if (collisionObject != null)
                        {
                            // This branch is taken when the mover's bottom edge at the proposed Y
                            // lies within the other object's vertical span; otherwise the mover is
                            // placed just below that object.
                            if (nextY + m_BoundingBox.y2 >= collisionObject.m_Y + collisionObject.m_BoundingBox.y1 &&
                                nextY + m_BoundingBox.y2 < collisionObject.m_Y + collisionObject.m_BoundingBox.y2)
                            {
                                // Rests the bottom edge one pixel above the other object's top.
                                // Example: top at 100.6 and y2 = 16 gives 100 - 1 - 16 = 83, with
                                // the bottom edge at 99.
                                state.m_Y = (int)(collisionObject.m_Y + collisionObject.m_BoundingBox.y1) - 1;
                                state.m_Y -= m_BoundingBox.y2;
                            }
                            else
                            {
                                // Places the top edge one pixel below the other object's bottom:
                                // int(bottom) - y1 + 1.
                                state.m_Y = (int)(collisionObject.m_Y + collisionObject.m_BoundingBox.y2) - m_BoundingBox.y1 + 1;
                            }

                            // Unlike the rest of this method, this line writes the live field as
                            // well as the state.
                            m_Falling = false;
                        }
                        else
                        if (down)
                        {
                            edgeY = (int)(nextY + m_BoundingBox.y2);
                            // Snaps the bottom edge down to the row just above a 32-pixel tile
                            // boundary: -32 clears the low five bits, then 1 is subtracted.
                            // Example: nextY + y2 = 70 gives 64 - 1 = 63.
                            edgeY = (edgeY & -Room.TILE_SIZE) - 1;
                            state.m_Y = edgeY;
                            // Y is the bottom edge less y2, as in the upward case.
                            state.m_Y -= m_BoundingBox.y2;
                        }
                        else
                        {
                            // Reversed gravity: the top edge is rounded up to the next tile
                            // boundary.
                            edgeY = (int)(nextY + m_BoundingBox.y1);
                            // With the 32-pixel tiles of the downward case, a top edge at 70 gives
                            // (70 + 32) & -32 = 96. A top edge already on a boundary, such as 64,
                            // moves a whole tile to 96. The mask only works if TILE_SIZE is a
                            // power of two.
                            edgeY = (edgeY + Room.TILE_SIZE) & -Room.TILE_SIZE;
                            state.m_Y = edgeY - m_BoundingBox.y1;
                        }
                    }
                    else 
                    {
                        // Hitting a ceiling ends the jump: m_Jumping is cleared and the object
                        // falls, so the jump flag does not carry into later frames.
                        state.m_Falling = true;
                        state.m_Jumping = false;
                    }
                    // Vertical speed is zeroed on any rejected vertical move; it becomes
                    // state.m_VY at the end.
                    nextVY = 0;
                }
                // Like the X flag, this is updated only when there was vertical movement.
                state.m_RejectedYMovement = collided;
            }

            //
            // Gravity + Friction pass
            //
            if (!state.m_Floating)
            {
                //
                // Are we supposed to fall?
                //
                if (!state.m_Falling && !state.m_Jumping)
                {
                    // The gravity pass is skipped for floating objects. Objects that are standing
                    // and not jumping probe one pixel toward gravity from their new position to
                    // check they are still supported. Jumping objects skip the probe, so a jump
                    // that has just started is not cancelled.
                    bool grounded = false;

                    int feelerTileOffset;

                    if (down)
                    {
                        dir = MainGame.Direction.Down;
                        feelerTileOffset = 1;
                    }
                    else
                    {
                        dir = MainGame.Direction.Up;
                        feelerTileOffset = -1;
                    }

                    // feelerTileOffset moves the box one pixel toward the floor, +1 for down and
                    // -1 for up.
                    BoundingBox nextBox = m_BoundingBox.Translate(state.m_X, state.m_Y + feelerTileOffset);

                    //
                    // A tile below us?
                    //
                    if (!m_ThroughWalls && m_Room.TestCollisionBox(ref nextBox, dir, out collisionType))
                    {
                        // Tiles are checked first; objects are scanned only when no tile is under
                        // the feeler.
                        grounded = true;
                        if (collisionType == CollisionType.Spike)
                        {
                            //
                            // Set our test spike to our room
                            //
                            m_CollisionSpike.SetRoom(m_Room);
                            // Standing on a spike tile is reported through the shared spike, so
                            // spike tiles and spike objects get the same GroundedOn handling.
                            GroundedOn(m_CollisionSpike);
                        }
                    }
                    else
                    {
                        // The loop does not break: every supporting object that overlaps the
                        // feeler gets its own GroundedOn call.
                        grounded = false;
                        List<GameObject> gameObjects = Game1.GetMainGame().GetObjects();
                        foreach (GameObject gameObject in gameObjects)
                        {
                            if (gameObject != this &&
                                gameObject.m_Solid &&
                                gameObject.m_Active &&
                                CanGroundOn(gameObject))
                            {
                                // Offset from the object's current fields to its new position,
                                // plus the feeler step, so CollisionTest sees the box where it
                                // will be after this update.
                                Vector2 distance = new Vector2(state.m_X - m_X, state.m_Y - m_Y + feelerTileOffset);

                                // CanGroundOn decides which objects can support this one; by
                                // default it uses the same rule as CheckCanCollide.
                                if (gameObject.CollisionTest(this, distance))
                                {
                                    grounded = true;
                                    GroundedOn(gameObject);
                                }
                            }
                        }
                    }
                    //
                    // Did we not encounter a solid wall?
                    // falling is set to true!
                    // reset jumping force
                    // 
                    if (!grounded)
                    { 
                        // Nothing underneath: the object starts falling, and gravity is applied
                        // below in this same call.
                        state.m_Falling = true;
                    }
                    else
                    {
                        // Supported objects do not build up vertical speed from gravity.
                        nextVY = 0;
                        state.m_Falling = false;
                    }
                }

                //
                // Apply gravity
                //
                if (state.m_Falling)
                {
                    // Gravity can add speed in either direction, so the limit is symmetric.
                    // Example: VY 9.5 plus gravity 1 with a terminal velocity of 10 gives 10.
                    nextVY += gravity;

                    // The `nextVY > 0` part only guards the sign; the limit applies to each
                    // direction on its own.
                    if (nextVY > 0 && nextVY > Config.TerminalVelocity) 
			                                  nextVY = Config.TerminalVelocity;
                    else if (nextVY < 0 && nextVY < -Config.TerminalVelocity) 
			                                       nextVY = -Config.TerminalVelocity;
                }
            }

            //
            // Update final state, reset impulse
            //
            state.m_VX = nextVX;
            // nextVX, the capped value, is written here as the final VX.
            state.m_VY = nextVY;
            // Acceleration is cleared, so ApplyImpulse affects only the next UpdatePhysics call.
            state.m_AX = 0;
            state.m_AY = 0;

            // Nothing here calls SetState; the caller applies the returned state.
            return state;
        }

        //
        // Get state
        //
        protected ObjectState GetState()
        {
            ObjectState state;

            // Marks a real snapshot, so it can be told apart from ObjectState.InvalidState.
            state.valid = true;
            state.m_X = m_X;
            state.m_Y = m_Y;
            state.m_VX = m_VX;
            state.m_VY = m_VY;
            state.m_AX = m_AX;
            state.m_AY = m_AY;
            state.m_Falling = m_Falling;
            state.m_Jumping = m_Jumping;
            state.m_Floating = m_Floating;
            state.m_RejectedXMovement = m_RejectedXMovement;
            state.m_RejectedYMovement = m_RejectedYMovement;

            return state;
        }

        //
        // Set state
        //
        protected void SetState(ObjectState state)
        {
            // Copies the same fields as GetState, except valid, which has no field on the object.
            m_X = state.m_X;
            m_Y = state.m_Y;
            m_VX = state.m_VX;
            m_VY = state.m_VY;
            m_AX = state.m_AX;
            m_AY = state.m_AY;
            m_Falling = state.m_Falling;
            m_Jumping = state.m_Jumping;
            m_Floating = state.m_Floating;
            m_RejectedXMovement = state.m_RejectedXMovement;
            m_RejectedYMovement = state.m_RejectedYMovement;
        }

        //
        // Hflip the animation
        //
        public void SetHFlip(bool flip)
        {
            m_HFlip = flip;
        }

        //
        // Vflip the animation
        //
        public void SetVFlip(bool flip)
        {
            m_VFlip = flip;
        }
		
        /// <summary>
        /// An empty hook for subclasses.
        /// </summary>
        public virtual void Process()
        {
        }

        //
        // Update objects
        //
        public virtual void Update()
        {
            // Inactive objects keep their animation frame frozen.
            if (!m_Active)
                return;
            //
            // Update animation
            //
            m_Animation.Update();
        }


        //
        // Handle drawing this object
        //
        public virtual void Draw(SpriteBatch spriteBatch)
        {
            // Inactive objects are not drawn.
            if (!m_Active)
                return;

            // Converts world position to screen position by subtracting the room camera.
            m_Animation.SetPos(m_X - m_Room.GetCameraX(), m_Y - m_Room.GetCameraY());

            m_Animation.SetHFlip(m_HFlip);
            m_Animation.SetVFlip(m_VFlip);
            m_Animation.Draw(spriteBatch);

            // A debug overlay: the world bounding box, drawn as a half-transparent white tint of
            // the "BlackBox" texture.
            if (GameState.DebugDrawCollisionBoxes)
            {
                Rectangle r = new Rectangle(
                    (int)(m_X + m_BoundingBox.x1 - m_Room.GetCameraX()),
                    (int)(m_Y + m_BoundingBox.y1 - m_Room.GetCameraY()),
                    (int)(m_BoundingBox.x2 - m_BoundingBox.x1),
                    (int)(m_BoundingBox.y2 - m_BoundingBox.y1));
                Color c = Color.White * 0.5f;
                // ContentManager.Load caches assets by name, so loading here on every draw returns
                // the same texture.
                Texture2D blackBox = Game1.instance.Content.Load<Texture2D>("BlackBox");
                spriteBatch.Draw(blackBox,
                    r, null, c,
                    0.0f,
                    Vector2.Zero,
                    SpriteEffects.None,
                    0.001f);
            }
        }

        //
        // Pausing and resuming
        //
        public bool IsPaused()
        {
            // An object counts as paused if the whole game is paused, or if its own pause count is
            // positive.
            if (Game1.GetMainGame().IsPaused())
                return true;
            return m_PauseCount > 0;
        }
        public void SetPaused(bool paused)
        {
            if (paused)
                Pause();
            else
                Unpause();
        }
        public void Pause()
        {
            // Pauses nest: Pause, Pause, Unpause leaves the object paused. Init resets the count
            // to 0.
            m_PauseCount++;
        }
        public void Unpause()
        {
            // Nothing stops the count going negative; a later Pause then only brings it back
            // toward zero.
            m_PauseCount--;
        }

        //
        // Set the object position
        //
        public void SetPos(float x, float y)
        {
            m_X = x;
            m_Y = y;
        }

        //
        // Get the object position
        //
        public float GetX()
        {
            return m_X;
        }

        //
        // Get the object position
        //
        public float GetY()
        {
            return m_Y;
        }

        //
        // Is this object active?
        //
        public bool IsActive()
        {
            return m_Active;
        }

        public bool IsSolid()
        {
            return m_Solid;
        }

        public bool IsHeavy()
        {
            return m_Heavy;
        }

        public bool CanMoveThroughWalls()
        {
            return m_ThroughWalls;
        }

        public static void NormalizeAngle(ref float angle)
        {
            // Wraps an angle into [0, 360). Example: -90 becomes 270 and 720 becomes 0.
            while (angle < 0)
                angle += 360;
            while (angle >= 360)
                angle -= 360;
        }

        public static bool SetAngleAndSpeed(GameObject a, float angle, float speed)
        {
            // The exact axis angles set the components directly, which also avoids tan going
            // infinite at 90 and 270. With +Y down the screen, 90 points down. The method always
            // returns true.
            if (angle == 0)
            {
                a.m_VX = speed;
                a.m_VY = 0;
            }
            else
            if (angle == 90)
            {
                a.m_VX = 0;
                a.m_VY = speed;
            }
            else
            if (angle == 180)
            {
                a.m_VX = -speed;
                a.m_VY = 0;
            }
            else
            if (angle == 270)
            {
                a.m_VX = 0;
                a.m_VY = -speed;
            }
            else
            {
                // For angles other than the four axes, the direction comes from tan. direction.X is the
                // sign of cos, then the vector is normalized. Example: 45 degrees gives (0.707,
                // 0.707) * speed. The angle is expected in 0..360, with +Y pointing down the
                // screen.
                Vector2 direction;
                direction = new Vector2();
                direction.X = 1.0f;
                if (angle > 90 && angle < 270)
                    direction.X = -1.0f;
                // `angle` is reused in radians. Example: 135 gives X = -1 and tan = -1, so Y = 1,
                // and normalizing gives (-0.707, 0.707).
                angle = MathHelper.ToRadians(angle);
                direction.Y = (float)Math.Tan(angle);
                direction.Y *= direction.X;
                direction.Normalize();
                a.m_VY = speed * direction.Y;
                a.m_VX = speed * direction.X;
            }

            return true;
        }

        //
        // Compute distance between 2 object
        //
        public double Distance(GameObject a, GameObject b)
        {
            // Measures the gap between the two world boxes, not between their positions. The flags
            // record on which side of b's box a lies for each axis; an axis with no flag set means
            // the boxes overlap on it.
            bool above = false;
            bool below = false;
            bool after = false;
            bool before = false;

            if (a.m_BoundingBox.x1 + a.GetX() > b.m_BoundingBox.x2 + b.GetX())
                after = true;
            else if (a.m_BoundingBox.x2 + a.GetX() < b.m_BoundingBox.x1 + b.GetX())
                before = true;

            if (a.m_BoundingBox.y1 + a.GetY() > b.m_BoundingBox.y2 + b.GetY())
                above = true;
            else if (a.m_BoundingBox.y2 + a.GetY() < b.m_BoundingBox.y1 + b.GetY())
                below = true;


            // The difference in positions, later corrected by box offsets so that it measures
            // between the nearest edges.
            double x = b.GetX() - a.GetX();
            double y = b.GetY() - a.GetY();

            // If the boxes are separated on both axes, the result is the Euclidean distance
            // between the nearest corners. If they are separated on only one axis, it is the gap
            // along that axis.
            if (above)
            {
                y += b.m_BoundingBox.y2 - a.m_BoundingBox.y1;
                if (after)
                {
                    x += b.m_BoundingBox.x2 - a.m_BoundingBox.x1;
                }
                else if (before)
                {
                    x += b.m_BoundingBox.x1 - a.m_BoundingBox.x2;
                }
                else
                {
                    if (y > 0)
                        return y;
                    return -y;
                }
            }
            else if (below)
            {
                y += b.m_BoundingBox.y1 - a.m_BoundingBox.y2;

                if (after)
                {
                    x += b.m_BoundingBox.x2 - a.m_BoundingBox.x1;
                }
                else if (before)
                {
                    x += b.m_BoundingBox.x1 - a.m_BoundingBox.x2;
                }
                else
                {
                    if (y > 0)
                        return y;
                    return -y;
                }
            }
            else
            {
                // Overlapping vertically: the horizontal gap. Example: a's box 0..10 at x 0 and
                // b's box 0..10 at x 20 give 20 + (0 - 10) = 10. Overlapping on both axes returns
                // 0.
                if (after)
                {
                    x += b.m_BoundingBox.x2 - a.m_BoundingBox.x1;
                    if (x > 0)
                        return x;
                    return -x;
                }
                else if (before)
                {
                    x += b.m_BoundingBox.x1 - a.m_BoundingBox.x2;
                    if (x > 0)
                        return x;
                    return -x;
                }
                else
                    return 0;
            }

            // Reached only in the diagonal cases, after both x and y have been corrected.
            x = x * x;
            y = y * y;
            double total = x + y;

            return Math.Sqrt(total);
        }

        //
        // Get angle between 2 points
        //
        public float GetAngle(float x1, float y1, float x2, float y2)
        {
            // Returns the angle from (x1, y1) to (x2, y2) in degrees in [0, 360), with +Y down, so
            // (0,0) to (1,1) gives 45. Identical points return 0.
            double x = x2 - x1;
            double y = y2 - y1;
            double deg = 0;

            // The axis-aligned cases return exact values and skip Atan2.
            if (y == 0)
            {
                if (x >= 0)
                    return 0;
                return 180;
            }
            else if (x == 0)
            {
                if (y > 0)
                    return 90;
                return 270;
            }

            // Atan2 returns a value in (-180, 180] degrees; the loops below fold it into [0, 360).
            deg = Math.Atan2(y, x);
            deg = MathHelper.ToDegrees((float)deg);

            while (deg >= 360)
                deg -= 360;

            while (deg < 0)
                deg += 360;

            return (float)deg;
        }

        //
        // Determine if a target resides within a given angle window
        //
        public bool IsWithinAngles(float x, float y, GameObject target, float angle1, float angle2)
        {
            // Checks whether the angle window from angle1 to angle2 seen from (x, y) overlaps the
            // angular span that the target's box covers from that point.
            NormalizeAngle(ref angle1);
            NormalizeAngle(ref angle2);

            bool above = false;
            bool below = false;
            bool after = false;
            bool before = false;

            // Each flag records on which side of the target's box the point lies; this choice
            // picks the two corners that bound the span below.
            if (x > target.m_BoundingBox.x2 + target.GetX())
                after = true;
            else if (x < target.m_BoundingBox.x1 + target.GetX())
                before = true;

            if (y > target.m_BoundingBox.y2 + target.GetY())
                above = true;
            else if (y < target.m_BoundingBox.y1 + target.GetY())
                below = true;

            // A window that wraps past 0 is unwrapped, for example 350..10 becomes 350..370.
            if (angle2 < angle1)
                angle2 += 360;

            float left, right;
            // For a point above, below, or to one side of the box, left and right are the angles
            // to the two corners that mark the edges of the box as seen from the point.
            if (above)
            {
                if (before)
                {
                    left = GetAngle(x, y, target.GetX() + target.m_BoundingBox.x1, target.GetY() + target.m_BoundingBox.y1);
                    right = GetAngle(x, y, target.GetX() + target.m_BoundingBox.x2, target.GetY() + target.m_BoundingBox.y2);
                }
                else if (after)
                {
                    left = GetAngle(x, y, target.GetX() + target.m_BoundingBox.x1, target.GetY() + target.m_BoundingBox.y2);
                    right = GetAngle(x, y, target.GetX() + target.m_BoundingBox.x2, target.GetY() + target.m_BoundingBox.y1);
                }
                else
                {
                    left = GetAngle(x, y, target.GetX() + target.m_BoundingBox.x1, target.GetY() + target.m_BoundingBox.y2);
                    right = GetAngle(x, y, target.GetX() + target.m_BoundingBox.x2, target.GetY() + target.m_BoundingBox.y2);
                }
            }
            else if (below)
            {
                if (before)
                {
                    left = GetAngle(x, y, target.GetX() + target.m_BoundingBox.x2, target.GetY() + target.m_BoundingBox.y1);
                    right = GetAngle(x, y, target.GetX() + target.m_BoundingBox.x1, target.GetY() + target.m_BoundingBox.y2);
                }
                else if (after)
                {
                    left = GetAngle(x, y, target.GetX() + target.m_BoundingBox.x2, target.GetY() + target.m_BoundingBox.y2);
                    right = GetAngle(x, y, target.GetX() + target.m_BoundingBox.x1, target.GetY() + target.m_BoundingBox.y1);
                }
                else
                {
                    left = GetAngle(x, y, target.GetX() + target.m_BoundingBox.x2, target.GetY() + target.m_BoundingBox.y1);
                    right = GetAngle(x, y, target.GetX() + target.m_BoundingBox.x1, target.GetY() + target.m_BoundingBox.y1);
                }
            }
            else if (before)
            {
                left = GetAngle(x, y, target.GetX() + target.m_BoundingBox.x1, target.GetY() + target.m_BoundingBox.y1);
                right = GetAngle(x, y, target.GetX() + target.m_BoundingBox.x1, target.GetY() + target.m_BoundingBox.y2);
            }
            else if (after)
            {
                left = GetAngle(x, y, target.GetX() + target.m_BoundingBox.x2, target.GetY() + target.m_BoundingBox.y2);
                right = GetAngle(x, y, target.GetX() + target.m_BoundingBox.x2, target.GetY() + target.m_BoundingBox.y1);
            }
            else
            {
                // A point inside the box sees it in every direction.
                return true;
            }

            // The span is unwrapped the same way, so left <= right and right can exceed 360.
            if (right < left)
                right += 360;

            // Overlap exists if either end of the window lies inside the span, or if the window
            // covers the whole span.
            if (angle1 <= right && angle1 >= left)
                return true;

            if (angle2 <= right && angle2 >= left)
                return true;

            if (angle1 < left && angle2 > right)
                return true;

            // The span wraps past 360 but the window does not, so the window is shifted up by 360
            // and tested again. Example: span 340..380 and window 5..15 become 365..375, which
            // lies inside.
            if (right > 360 && angle2 <= 360)
            {
                angle1 += 360;
                angle2 += 360;
                if (angle1 <= right && angle1 >= left)
                    return true;

                if (angle2 <= right && angle2 >= left)
                    return true;
            }

            return false;
        }

        //
        // Test a point for collision
        //
        public bool TestPointInBounds(float x, float y)
        {
            // Non-solid objects never contain points. All four edges are inclusive.
            if (!m_Solid)
                return false;
            if (x < m_X + m_BoundingBox.x1)
                return false;
            if (x > m_X + m_BoundingBox.x2)
                return false;
            if (y < m_Y + m_BoundingBox.y1)
                return false;
            if (y > m_Y + m_BoundingBox.y2)
                return false;
            return true;
        }

        //
        // Returns whether we can actually push this object
        // Does not do the actual pushing!  Use push for that
        //
        public bool CanPush(float x, float y, GameObject pusher)
        {
            // Tests the push without applying it: the object's position is changed only for the
            // length of each scan and then put back. A zero push and a heavy object both fail.
            if (x == 0 && y == 0)
                return false;

            if (m_Heavy)
                return false;

            //
            // In the push list means this block is already pushing so we
            // cannot participate in the push.  Prevents unnecessary
            // recursion!
            //
            if (m_PushList.Contains(this))
                return false;

            // Joining the static list marks this object as part of the current chain; every return
            // after this point removes it first.
            m_PushList.Add(this);

            List<GameObject> gameObjects = Game1.GetMainGame().GetObjects();
            bool collided = false;

            MainGame.Direction dir;

            // Box at the horizontal target, used for the wall test.
            BoundingBox nextBox = m_BoundingBox.Translate(m_X + x, m_Y);

            if (x != 0)
            {
                if (x < 0)
                    dir = MainGame.Direction.Left;
                else
                    dir = MainGame.Direction.Right;

                if (!m_ThroughWalls && m_Room.TestCollisionBox(ref nextBox, dir))
                {
                    collided = true;
                }
                else
                {
                    // m_X is shifted during the scan and restored after it, so GetState in the
                    // loop reports the pushed position.
                    m_X += x;
                    foreach (GameObject gameObject in gameObjects)
                    {
                        if (gameObject == this || gameObject == pusher)
                            continue;

                        if (gameObject.IsSolid() &&
                            gameObject.IsActive() &&
                            CheckCanCollide(gameObject) &&
                            gameObject.CollisionTest(this, new Vector2(x, 0)))
                        {
                            ObjectState state = GetState();
                            // Blocked only if rejection applies and the object that was hit
                            // cannot be pushed on in turn. As in the vertical check below, an
                            // object that can be pushed is moved here.
                            if (RejectCollision(ref state, gameObject) && !gameObject.Push(x, 0, this))
                            {
                                collided = true;
                                break;
                            }
                        }
                    }
                    m_X -= x;
                }
            }

            // A blocked horizontal push fails at once, and the vertical part is not tried.
            if (collided)
            {
                m_PushList.Remove(this);
                return false;
            }

            if (y != 0)
            {
                if (y < 0)
                    dir = MainGame.Direction.Up;
                else
                    dir = MainGame.Direction.Down;

                // The vertical box includes the x offset, so a diagonal push is tested at its
                // final corner.
                nextBox = m_BoundingBox.Translate(m_X + x, m_Y + y);

                if (!m_ThroughWalls && m_Room.TestCollisionBox(ref nextBox, dir))
                {
                    collided = true;
                }
                else
                {
                    m_Y += y;

                    foreach (GameObject gameObject in gameObjects)
                    {
                        // Only the vertical scan skips spike objects.
                        if (gameObject is Spike)
                            continue;
                        if (gameObject == this || gameObject == pusher)
                            continue;

                        if (gameObject.IsSolid() &&
                            gameObject.IsActive() &&
                            CheckCanCollide(gameObject) &&
                            gameObject.CollisionTest(this, new Vector2(0, y)))
                        {
                            ObjectState state = GetState();
                            if (RejectCollision(ref state, gameObject))
                            {
                                // A blocking object must itself be pushable with this object as
                                // the pusher, through a recursive call. If it is, it is pushed at
                                // once, before this push is known to succeed.
                                if (!gameObject.CanPush(0, y, this))
                                {
                                    collided = true;
                                    break;
                                }
                                else
                                {
                                    gameObject.Push(0, y, this);
                                }
                            }
                        }
                    }

                    m_Y -= y;
                }
            }

            // Leaving the list lets the next, separate push include this object again.
            m_PushList.Remove(this);

            return !collided;
        }

        //
        // Since objects can both set their own positions or ask for some force
        // to propagate them, we need to test if any movement force can be exerted
        // on all objects.
        //
        public virtual bool Push(float x, float y, GameObject pusher)
        {
            // All or nothing: the object moves by the whole (x, y) only when CanPush passes; there
            // is no partial step.
            bool canPush = CanPush(x, y, pusher);
            if (canPush)
            {
                m_X += x;
                m_Y += y;
            }
            return canPush;
        }
        /// <summary>
        /// Always returns true and ignores its arguments.
        /// </summary>
        public bool ChainPushObjsOnTop(float x, float y, float yAdjust)
        {
            return true;
        }
        //
        // Exerts some force on a table to check if that object is being grounded on it.  If so,
        // perform some force on that object to make it move
        // Subclass this method for more specific behavior!
        //
        private void GroundedOn(GameObject obj)
        {
            // Priority dispatch. If the support has the lower priority value, it handles the event
            // with this object as obj and passedIsGround false. Example: a Player (5) standing on
            // a MovingObject (4) calls the MovingObject's GroundedOn(player, false).
            if (obj.GetCollisionPriority() < GetCollisionPriority())
            {
                obj.GroundedOn(this, false);
                return;
            }
            GroundedOn(obj, true);
        }
        /// <summary>
        /// A hook with no behaviour here. passedIsGround is true when obj is the ground under the
        /// receiver, and false when obj stands on the receiver.
        /// </summary>
        public virtual void GroundedOn(GameObject obj, bool passedIsGround)
        {
        }

        //
        // Global collision test without ordering
        //
        public bool CollisionTest(GameObject obj)
        {
            // Compares both boxes at their current positions.
            return CollisionTest(obj, Vector2.Zero);
        }
        /// <summary>
        /// Tests this object's box against obj's box shifted by objTranslation. Edges are
        /// inclusive, so boxes that only touch count as colliding.
        /// </summary>
        public bool CollisionTest(GameObject obj, Vector2 objTranslation)
        {
            // Each test rules out overlap on one side; only when all four fail do the boxes
            // overlap.
            if (m_BoundingBox.x1 + m_X > obj.m_BoundingBox.x2 + obj.m_X + objTranslation.X)
                return false;
            if (m_BoundingBox.x2 + m_X < obj.m_BoundingBox.x1 + obj.m_X + objTranslation.X)
                return false;
            if (m_BoundingBox.y1 + m_Y > obj.m_BoundingBox.y2 + obj.m_Y + objTranslation.Y)
                return false;
            if (m_BoundingBox.y2 + m_Y < obj.m_BoundingBox.y1 + obj.m_Y + objTranslation.Y)
                return false;
            return true;
        }

        //
        // Applies an acceleration to an object
        // Useful for firing objects from other objects and to simulate the affects of external
        // forces like wind.
        //
        public void ApplyImpulse(float x, float y)
        {
            // Impulses add up until the next UpdatePhysics call, which uses them and clears them.
            // The horizontal part is scaled by the ground's ourFriction; the vertical part is not.
            m_AX += x;
            m_AY += y;
        }

        //
        // Rejection test that ensures higher priority objects are tested first
        // Ordering test is undefined by default but subclasses will add ordering
        // tests based on their type
        //
        private bool RejectCollision(ref ObjectState state, GameObject obj)
        {
            // Priority dispatch. If the other object has the lower value, it decides, its own
            // state is InvalidState and the mover's proposed state arrives as objState. Otherwise
            // the mover decides with its own state. With equal priority the mover decides.
            if (obj.GetCollisionPriority() < GetCollisionPriority())
                return obj.RejectCollision(ref ObjectState.InvalidState, this, ref state);
            return RejectCollision(ref state, obj, ref ObjectState.InvalidState);
        }
        /// <summary>
        /// By default the deciding object rejects the move whenever it is solid.
        /// </summary>
        public virtual bool RejectCollision(ref ObjectState myState, GameObject obj, ref ObjectState objState)
        {
            return m_Solid;
        }

        //
        // Applies ordering test for both geometry of collision test and the collision test itself
        //
        public bool CheckCanCollide(GameObject obj)
        {
            // The same lower-value-decides dispatch as RejectCollision, applied to the CanCollide
            // hook.
            if (obj.GetCollisionPriority() < GetCollisionPriority())
                return obj.CanCollide(this);
            return CanCollide(obj);
        }
        /// <summary>
        /// By default any pair can collide.
        /// </summary>
        protected virtual bool CanCollide(GameObject obj)
        {
            return true;
        }
        /// <summary>
        /// By default an object can stand on anything it can collide with.
        /// </summary>
        protected virtual bool CanGroundOn(GameObject obj)
        {
            return CheckCanCollide(obj);
        }
        //
        // Use settings for an object
        //
        public virtual void UseSettings(int id)
        {
            // Only records the id here; subclasses that override it can apply the settings.
            m_SettingsID = id;
        }

        //
        // Hit an object
        //
        public virtual void GetHit(GameObject obj)
        {
            // A hit with no damage given deals 1.
            GetHit(obj, 1);
        }

        //
        // Hit an object with a given damage
        //
        public virtual void GetHit(GameObject obj, int damage)
        {
        }

        //
        // Get Health
        //
        public int GetHealth()
        {
            return m_Health;
        }

        //
        // Get ID
        //
        public int GetID()
        {
            return m_ID;
        }

        //
        // Set ID
        //
        public virtual void SetID(int id)
        {
            m_ID = id;
        }

        //
        // Get Room Set id
        //
        public int GetSettingsID()
        {
            return m_SettingsID;
        }

        /// <summary>
        /// Default has the highest value, so an object that does not override this gives way to
        /// every other kind in the dispatches.
        /// </summary>
        public virtual CollisionPriority GetCollisionPriority()
        {
            return CollisionPriority.Default;
        }
        //
        // Get Bounding box
        //
        public BoundingBox GetBoundingBox()
        {
            // BoundingBox is a struct, so the caller gets a copy; changing it does not change the
            // object.
            return m_BoundingBox;
        }

        //
        // Activate object
        //
        public void Activate()
        {
            // Inactive objects skip Update and Draw, and UpdatePhysics and CanPush skip them as
            // collision targets.
            m_Active = true;
        }
        //
        // Deactivate object
        //
        public void Deactivate()
        {
            m_Active = false;
        }
        /// <summary>
        /// The same as Activate or Deactivate, chosen by the flag.
        /// </summary>
        public void SetActive(bool active)
        {
            m_Active = active;
        }
    }
}
