/*
 * Drives the player character once per frame. Process reads GameInput and spends or refills the
 * gravity meter while adding or removing the player's gravity-flip source in the room. It then
 * turns held directions and the jump button into ApplyImpulse calls, spawns shots, runs hit stun
 * and the invincibility flash, calls UpdatePhysics and picks an animation from the result. When
 * the player leaves the room bounds, MainGame is switched to the connected room. Collision
 * callbacks decide pushing, grounding and damage, and GetHit applies knockback, invincibility and
 * health loss. Init creates the particle emitter that SetRoom, Process and Draw use, so Init must
 * run before them.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Audio;
using platform_xna;
using antipole;

namespace platform_xna
{
    public class Player : GameObject, IPoolable
    {
        enum AnimationType
        {
            A_IDLE,
            A_RUNNING,
            A_JUMPING,
            A_FALLING
        }
        enum State
        {
            IDLE,
            RUNNING,
            JUMPING,
            FALLING
        }
        enum TestDirection
        {
            TD_LEFT,
            TD_RIGHT,
            TD_TOP,
            TD_BOTTOM
        }

        /// <summary>
        /// The meter refills by 2 per grounded frame instead of 1 once the horizontal speed reaches
        /// 75% of m_MaxVelocity.
        /// </summary>
        private const float HighSpeedFactor			    = 0.75f;
        private const float DrawingDepth				= 0.1f;
        private const float RepelYVel				    = 4f;
        /// <summary>
        /// During the repel intro the player moves down 4 units a frame for 90 frames, 360 units in
        /// all, before the landing animation plays.
        /// </summary>
        private const int RepelFallFrames				= 90;
        /// <summary>
        /// Damage invincibility lasts 60 frames, and hit stun lasts only the first 10 of them.
        /// </summary>
        private const int DamageInvincibilityCountdownTime   = 60;
        private const int HitStunCountdownTime			= 10;
        private const float HitStunKnockbackX				= 10f;
        private const float HitStunKnockbackY				= 8f;
        /// <summary>
        /// While invincible, the alpha switches between 0.2 and 0.75 every 12 frames, about five
        /// switches over the 60 frames.
        /// </summary>
        private const int HitStunFlashTime				= 12;
        private const float HitStunFlashAlphaLow			= 0.2f;
        private const float HitStunFlashAlphaHigh			= 0.75f;
        /// <summary>
        /// The land animation plays only when the vertical speed just before physics was above 8.
        /// </summary>
        private const float MinLandAnimationSpeed			= 8f;
        private const int NumRunShootFrames				= 30;

        public const int SHOT_COOLDOWN = 15;
        public const float TurnDecelMultiplier				= 1.5f;

        /// <summary>
        /// Shot heights are measured from the bounding box. Under normal gravity a shot spawns at
        /// the feet (y2 = 0) minus 46. Under reversed gravity it spawns at the head (y1 = -108)
        /// plus 78, which is m_Y minus 30.
        /// </summary>
        private const int ShotYOffsetGravityDown		= -46;
        private const int ShotYOffsetGravityUp			= (96 - 18);
        private const int ShotXOffset					= 24;
        private const float ShotVX						= 24f;

		private const string RepelRoomName                = "intro1/entrance";

        /// <summary>
        /// The gravity meter loses one unit per frame while a flip is held, unless InfiniteMode is
        /// on, and refills while the player is grounded and not flipping.
        /// </summary>
        private int m_GravityMeter;

        bool      m_HitStun;
	    bool	  m_DamageInvincibility;
        int       m_HitStunCountdown;
	    int	      m_DamageInvincibilityCountdown;
        int       m_HitStunFlashCountdown;
	    bool	  m_HitStunFlashOff;
        float     m_HitStunVX;
        float     m_HitStunVY;
	    int	      m_ShotCooldown;
        ParticleEmitter m_ParticleEmitter;
        SoundEffectInstance m_DeathSoundInstance;

        bool      m_FlippingGravity;
	    bool	  m_Repelling;
	    int	  m_RepelTimer;
	    bool	  m_Dying;
	    bool	  m_ShowMovementMessage;

        // GameObject
        public override void ReleaseToPool()
        {
	        // The emitter goes back to the factory and the field is cleared. Because SetRoom,
	        // Process and Draw use the emitter, Init must run again before this object is used
	        // again.
	        base.ReleaseToPool();
	        ObjectFactory.FreeObject(m_ParticleEmitter);
            m_ParticleEmitter = null;
        }

        public override void Init(Room room)
        {
            base.Init(room);

	        m_X    = 0;
	        m_Y    = 0;
	        m_VX   = m_VY = 0f;
	        m_Falling 	= false;
	        m_Jumping	= false;
	        m_HFlip		= m_VFlip = false;
	        m_Solid		= true;
	        m_Heavy		= false;
            // Every spawn or respawn starts with a full meter and full health.
            m_GravityMeter = GameState.MaxEnergy;

            m_HitStun = false;
            m_DamageInvincibility = false;

            m_ShotCooldown = 0;
            m_Health = GameState.MaxHealth;

            m_FlippingGravity = false;
            m_Repelling = false;
            m_RepelTimer = 0;
            m_Dying = false;
            m_ShowMovementMessage = false;

	        // If you are in the intro repel room, get in your super cool repel rope and fall down.
	        if (GameState.DoRepelIntro && GameState.GetLevelFile() == RepelRoomName && m_Room.GetRoomName() == RepelRoomName)
            {
		        m_Repelling = true;
                // Cleared at once, so the intro plays once a new game, not again on a respawn.
                GameState.DoRepelIntro = false;

                RepelRope repelRope = ObjectFactory.CreateRepelRope();
                repelRope.Init(room);
                Game1.GetMainGame().AddObject(repelRope);
                
		        m_RepelTimer = RepelFallFrames;
                m_ShowMovementMessage = true;
	        }
            
	        // The box is 36 wide and 108 tall, with its origin at the bottom centre, so m_Y is the
	        // player's feet.
	        m_BoundingBox = new BoundingBox(-18, -108, 18, 0);

            m_Animation = ObjectFactory.CreateAnimation();
            // Chooses the armed or unarmed sprite set by HasShoot. CollectGun switches to the
            // armed set later on.
            if (GameState.HasShoot)
            {
                m_Animation.SetFile("Animation/Player");
            }
            else
            {
                m_Animation.SetFile("Animation/PlayerNoGun");
            }
	        m_Animation.SetDepth(DrawingDepth);
            if (m_Repelling)
            {
                m_Animation.SetAnimation("repel");
            }

	        // The trail emitter starts disabled and follows this object.
	        m_ParticleEmitter = ObjectFactory.CreateParticleEmitter();
	        m_ParticleEmitter.Init(m_Room);
	        m_ParticleEmitter.SetParticleType("playertrail");
	        m_ParticleEmitter.Disable();
	        m_ParticleEmitter.SetTrackingObject(this);
        }

        public override void SetRoom(Room room)
        {
            // Keeps the emitter in the same room as the player.
            base.SetRoom(room);
	        m_ParticleEmitter.SetRoom(m_Room);
        }

        public override void Process()
        {
            // While paused the animation is frozen too, and no other processing runs.
            if (IsPaused())
            {
                m_Animation.SetPaused(true);
                return;
            }
            else
            {
                m_Animation.SetPaused(false);
            }

	        // Hacky way to make this work well. Process the repel stuff, then skip the rest of the gameobject processing.
	        if (m_Repelling)
            {
		        // Focus on up high
		        m_Room.SetFocus(m_X, m_Y);

		        // Each repel frame keeps the camera on the player and skips everything else.
		        // Processing returns early while the fall timer runs and while the repel animation
		        // plays.
		        if (m_RepelTimer > 0)
                {
			        // Fall up there
			        m_RepelTimer--;
			        m_Y += RepelYVel;
			        return;
		        }
		        else if (m_Animation.IsAnimating())
                {
			        // repel and roll
			        return;
		        }
		        else
                {
			        // Once the repel animation ends, normal processing continues in this same
			        // frame.
			        m_Repelling = false;
		        }
                
	        }
            else if (m_ShowMovementMessage && !m_Falling)
            {
                // The movement hint is shown once, on the first frame the player is not falling.
                // The keyboard text is used only when GameInput reports the active controller as
                // disconnected.
                if (GameInput.IsControllerDisconnected())
                {
                    Game1.GetMainGame().DisplayMessage(platform_xna.Properties.Resources.explain_movement_keyboard);
                }
                else
                {
                    Game1.GetMainGame().DisplayMessage(platform_xna.Properties.Resources.explain_movement_gamepad);
                }
                m_ShowMovementMessage = false;
            }

            #region Variables

            float accel		= 0f;
            float impulse	= 0f;

	        bool	newShootState		= false;
            bool    turning             = false;

	        // A flip is in progress while the "flip" animation is still playing.
	        bool	doingGravityShift	= (m_Animation.GetAnimationName() == "flip" && m_Animation.IsAnimating());
	        #endregion

	        #region Gravity Switching
            if (GameState.HasGravityFlip)
            {
                // Continues while the button is held, or while a flip this player started is still
                // animating.
                if (GameInput.TestButtons(GameInput.GameButtons.Gravity) ||
                    (doingGravityShift && m_FlippingGravity))
                {
                    // With energy left, each frame costs one unit and AddGravitySourceFlip is
                    // called again. An empty meter removes the source and stops the flip sound.
                    if (m_GravityMeter > 0)
                    { 
                        if (!doingGravityShift || (doingGravityShift && m_FlippingGravity))
                        {
                            if (!GameState.InfiniteMode)
                            {
                                m_GravityMeter--;
                            } 
                            m_Room.AddGravitySourceFlip(Config.GravityReverseRadius, this);
                            m_FlippingGravity = true;

                            if (m_Dying == false)
                            {
                                SoundManager.PlayEffect("player_gravity_shift", this);
                            }   
                        }                 
                    }
                    else
                    {
                        m_Room.RemoveGravitySource(this);
                        SoundManager.StopEffect("player_gravity_shift", this);
                        m_FlippingGravity = false;
                    }
                }
                else
                {
                    // The meter refills only on the ground. For example, at high speed with the
                    // meter at one below MaxEnergy, adding 2 goes past the maximum and is clamped
                    // back to MaxEnergy.
                    if (!m_Falling && m_GravityMeter < GameState.MaxEnergy)
                    {
                        if (Math.Abs(m_VX) >= m_MaxVelocity * HighSpeedFactor)
                        {
                            m_GravityMeter += 2;
                            if (m_GravityMeter > GameState.MaxEnergy)
                            {
                                m_GravityMeter = GameState.MaxEnergy;
                            }
                        }
                        else
                        {
                            m_GravityMeter++;
                        }
                    }

                    m_Room.RemoveGravitySource(this);
                    SoundManager.StopEffect("player_gravity_shift", this);
                    m_FlippingGravity = false;
                }
            }

            // are we grounded or upside down?
	        bool	normalPhysics		= (m_Room.GetGravity(m_X, m_Y) >= 0f);

	        #endregion

	        #region handle input
	        // Input is ignored during hit stun and while dying, and acceleration is also skipped
	        // during a gravity flip.
	        if (!m_HitStun && !m_Dying)
            {
		        if (!doingGravityShift)
                {
                    #region Left and right
			        if (GameInput.TestButtons(GameInput.GameButtons.Right))
                    {
				        // Pressing against current motion applies a stronger braking force
				        // (TurnDecelMultiplier times PlayerDecel) and marks the frame as turning,
				        // which selects the "turn" animation.
				        if (m_VX >= 0f)
                        {
					        accel = Config.PlayerAccel;
				        }
                        else if (m_VX <= TurnDecelMultiplier * Config.PlayerDecel)
                        {
					        accel = TurnDecelMultiplier * -Config.PlayerDecel;
					        turning = true;
				        }
                        else if (m_VX <= Config.PlayerDecel)
                        {
					        accel = -Config.PlayerDecel;
					        turning = true;
				        }
                        else
                        {
					        // When neither brake threshold applies, accel is set to twice the
					        // negated velocity.
					        accel = 2 * -m_VX;
				        }
			        }
                    else if (GameInput.TestButtons(GameInput.GameButtons.Left))
                    {
				        if (m_VX <= 0f)
                        {
					        accel = -Config.PlayerAccel;
				        }
                        else if (m_VX >= TurnDecelMultiplier * -Config.PlayerDecel)
                        {
					        accel = TurnDecelMultiplier * Config.PlayerDecel;
					        turning = true;
				        }
                        else if (m_VX >= -Config.PlayerDecel)
                        {
					        accel = Config.PlayerDecel;
					        turning = true;
				        }
                        else 
                        {
					        accel = 2 * -m_VX;
				        }
			        }
                    else
                    {
				        // With no direction held, the player brakes by PlayerDecel against the
				        // current motion.
				        if (m_VX > 0f)
                        {
					        accel = Config.PlayerDecel;
				        }
                        else if (m_VX < 0f)
                        {
					        accel = -Config.PlayerDecel;
				        }

				        // Clamps the brake so its size never exceeds the speed it opposes.
				        if (Math.Abs(accel) > Math.Abs(m_VX))
                        {
					        accel = -m_VX;
				        }
			        }
                    #endregion

			        #region Jumping
			        // A jump can only start or continue while the player is not already falling.
			        if (!m_Falling)
                    {
				        if (GameInput.TestButtons(GameInput.GameButtons.Jump))
                        {
					        if (m_Jumping)
                            {
                                // A held jump ends after MaxJumpFrames times the room's jump
                                // multiplier. For example, 10 frames with a multiplier of 1.5
                                // gives 15 frames.
                                m_JumpTimer++;
                                
						        if (m_JumpTimer >= Config.MaxJumpFrames * m_Room.GetJumpMultiplier())
                                {
							        m_Jumping = false;
							        m_Falling = true;
						        }
					        }
                            else if (GameInput.TestNewButtons(GameInput.GameButtons.Jump))
                            {
						        // TestNewButtons needs a fresh press, so holding Jump through a
						        // landing does not jump again.
						        m_Falling = false;
						        m_Jumping = true;
						        impulse = Config.JumpSpeed;

						        if (!normalPhysics)
                                {
							        // Under reversed gravity the impulse points the other way.
							        impulse = -impulse;
						        }

                                m_JumpTimer = 0;

						        SoundManager.PlayEffect("player_jump", m_X, m_Y);
					        }
				        }

				        // Letting go of Jump early cuts the jump short.
				        if (m_Jumping && !GameInput.TestButtons(GameInput.GameButtons.Jump))
                        {
					        m_Jumping = false;
					        m_Falling = true;
				        }
			        }
			        #endregion

                    ApplyImpulse(accel, impulse);
                }
		        else
                {
			        // cannot apply accel while doing a gravity shift
		        }
	        }
            else if (m_HitStun)
            {
                // During hit stun the knockback velocity replaces the velocity every frame until
                // the countdown reaches zero.
                m_HitStunCountdown--;

                if (m_HitStunCountdown <= 0)
                {
                    m_HitStun = false;
                }

                m_VX = m_HitStunVX;
                m_VY = m_HitStunVY;
            }

            if (m_DamageInvincibility)
            {
                m_DamageInvincibilityCountdown--;

                if (m_DamageInvincibilityCountdown <= 0)
                {
                    m_DamageInvincibility = false;	        
                }

                m_HitStunFlashCountdown--;
                if (m_HitStunFlashCountdown <= 0)
                {
                    m_HitStunFlashOff = !m_HitStunFlashOff;
                    m_HitStunFlashCountdown = HitStunFlashTime;
                }
                
                if (m_HitStunFlashOff)
                {
                    m_Animation.SetAlpha(HitStunFlashAlphaLow);
                }
                else
                {
                    m_Animation.SetAlpha(HitStunFlashAlphaHigh);
                }
            }
            else
            {
                m_Animation.SetAlpha(1f);
            }
	        #endregion

	        #region shooting
	        // Fires only on a fresh press, outside a flip or hit stun, once the cooldown is zero
	        // and the gun has been collected. Otherwise the cooldown counts down one frame at a
	        // time.
	        if (!doingGravityShift && m_ShotCooldown == 0 && !m_HitStun && GameState.HasShoot)
	        {
		        if (GameInput.TestNewButtons(GameInput.GameButtons.Fire))
		        {
			        Projectile projectile = ObjectFactory.CreateProjectile();
			        Achievements.EventHappened("shots_fired");
			        projectile.Init(m_Room, Projectile.ProjectileType.PlayerShot);

			        projectile.m_X = m_X;
			        if (normalPhysics)
                    {
				        projectile.m_Y = m_Y + m_BoundingBox.y2 + ShotYOffsetGravityDown;
			        }
                    else 
                    {
				        projectile.m_Y = m_Y + m_BoundingBox.y1 + ShotYOffsetGravityUp;
			        }
				
			        projectile.m_VX = ShotVX;
			        // The shot spawns 24 units ahead of the player in the facing direction and
			        // travels at 24 units a frame that way.
			        if (m_HFlip)
                    {
				        projectile.m_VX = -projectile.m_VX;
				        projectile.m_X -= ShotVX;
			        }
                    else
                    {
				        projectile.m_X += ShotVX;
			        }

			        projectile.m_VY = 0f;

			        // A new shot can follow no sooner than SHOT_COOLDOWN (15) frames later.
			        m_ShotCooldown = SHOT_COOLDOWN;

			        Game1.GetMainGame().AddObject(projectile);
			        SoundManager.PlayEffect("player_shoot", m_X, m_Y);

			        newShootState = true;
		        }
	        }
	        else if (m_ShotCooldown > 0)
            {
		        m_ShotCooldown--;
	        }
	        #endregion handle input

	        #region apply physics

	        #region do jump land sound
	        // The state before physics is captured here for the land animation and for the
	        // blocked-movement check below.
	        bool    falling         = m_Falling || m_Jumping;
	        float	beforeVY	    = m_VY;
	        float   beforeX	    = m_X;

	        #endregion

            SetState(UpdatePhysics());
            
            // If physics left the x position unchanged, the player was blocked, so the horizontal
            // speed is cleared.
            if (m_VX != 0f && m_VX != 0f && m_X == beforeX)
            {
                m_VX = 0;
            }

	        // On the ground, facing follows the velocity. In the air it follows the held
	        // direction, and Right wins if both are held.
	        if (!doingGravityShift && !m_HitStun && m_VX != 0f)
            {
		        if (!m_Falling && !m_Jumping)
                {
			        m_HFlip = (m_VX < 0f);
		        }
                else
                {
			        if ((GameInput.GetButtons() & GameInput.GameButtons.Left) != 0)
                    {
				        m_HFlip = true;
			        }
                    if ((GameInput.GetButtons() & GameInput.GameButtons.Right) != 0)
                    {
				        m_HFlip = false;
			        }
		        }    
	        }

	        m_Room.SetFocus(m_X, m_Y);

	        // The flip starts when the gravity under the player reverses, so m_VFlip no longer
	        // matches its direction.
	        if (m_VFlip == normalPhysics)
            {
		        // The flip starts when the gravity under the player reverses, so m_VFlip no longer
		        // matches its direction.
		        doingGravityShift = true;
	        }

	        // m_VFlip records the current gravity direction so that the next frame can detect a
	        // change.
	        m_VFlip = !normalPhysics;
	        #endregion

	        #region update animation state based on motion
	        if (!doingGravityShift && !m_HitStun)
            {
                if (!m_Falling && !m_Jumping)
                {
		            if ( m_VX == 0f )
                    {
			            if (newShootState)
                        {
				            m_Animation.SetAnimation("shoot");
			            }
                        else if (m_Animation.GetAnimationName() != "shoot" ||
			                     (m_Animation.GetAnimationName() == "shoot" && !m_Animation.IsAnimating()))
                        {
				            // A landing is detected when the player was airborne before physics
				            // and now stands still.
				            if (falling && beforeVY > MinLandAnimationSpeed)
                            {
					            m_Animation.SetAnimation("land");
				            }
                            else if (m_Animation.GetAnimationName() != "land" || !m_Animation.IsAnimating())
                            {
                                if (GameState.HasGravityFlip)
                                {
                                    m_Animation.SetAnimation("standwithcoin");
                                }
                                else
                                {
					                m_Animation.SetAnimation("stand");
                                }
				            }
			            }
		            }
                    else if (turning)
                    {
			            m_Animation.SetAnimation("turn");
		            }
                    else if (newShootState)
                    {
			            m_Animation.SetAnimation("run");
			            m_Animation.SetAltAnimation("runshoot", NumRunShootFrames);
		            }
                    else if (m_Animation.GetAnimationName() != "run")
                    {
			            // A running start skips ahead in the run cycle. For example, a speed of
			            // five times PlayerAccel starts at frame 5.
			            if ( m_VX > 2 * Config.PlayerAccel )
                        {
				            int whatFrame = (int)(m_VX / Config.PlayerAccel);
				            m_Animation.SetAnimation("run");
				            m_Animation.SetFrameNumber(whatFrame);
			            }
                        else
                        {
				            m_Animation.SetAnimation("run");
			            }
		            }
	            }
                else if (newShootState)
                {
		            // The shooting jump plays from the start each time a shot is fired in the air.
		            m_Animation.SetAnimation("jumpshoot", true);
	            }
                else if (m_Animation.GetAnimationName() != "jumpshoot" ||
			             (m_Animation.GetAnimationName() == "jumpshoot" && !m_Animation.IsAnimating()))
                {
		            m_Animation.SetAnimation("jump");
	            }
	        }
            else if (doingGravityShift)
            {
		        m_Animation.SetAnimation("flip");
	        }
	        #endregion

	        // The emitter is processed every frame, including frames in hit stun or during a flip.
	        m_ParticleEmitter.Process();

	        // Go to new room if off screen

	        if (m_X < 0 || m_X > m_Room.GetWidth() || m_Y < 0 || m_Y > m_Room.GetHeight())
            {
		        Vector2 vExitPosition;
		        // The exit point selects a connection ID, and Connections maps that ID to the next
		        // room's name. A null name leaves the player out of bounds without changing rooms.
		        int iConnectionID = m_Room.GetConnectionID((int)m_X, (int)m_Y, out vExitPosition);
		        string sNextRoom = Connections.GetRoomConnection(m_Room.GetRoomName(), iConnectionID);

		        if (sNextRoom != null)
                {
		            MainGame.PlayerEnterSide enterSide;

                    // The player enters the new room on the side opposite the edge it left. The x
                    // checks come first, so a corner exit counts as left or right.
                    if (m_X < 0)
                    {
                       enterSide = MainGame.PlayerEnterSide.EnterRight; 
                    }
                    else if (m_X > m_Room.GetWidth())
                    {
                        enterSide = MainGame.PlayerEnterSide.EnterLeft; 
                    }
                    else if (m_Y < 0)
                    {
                        enterSide = MainGame.PlayerEnterSide.EnterBottom; 
                    }
                    else if (m_Y > m_Room.GetHeight())
                    {
                        enterSide = MainGame.PlayerEnterSide.EnterTop; 
                    }
                    else
                    {
                        enterSide = MainGame.PlayerEnterSide.EnterLeft; 
                    }

                    MainGame mainGame = Game1.GetMainGame();
                    mainGame.SetRoom(sNextRoom, enterSide, vExitPosition, iConnectionID);
                }
	        }
        }

        public int GetGravityMeter() { return m_GravityMeter; }

        // Response to collision with other object
        public override bool RejectCollision(ref ObjectState myState, GameObject obj, ref ObjectState objState)
        {
	        // Moving objects always reject the collision.
	        if (obj is MovingObject)
            {
		        if (myState.valid)
                {
			        return true;
		        }

		        return true;
	        }

	        // A pushable object takes the player's horizontal velocity, and the player recoils by
	        // a tenth of it. For example, a speed of 8 pushes the object with 8 and the player
	        // with -0.8. The collision is then not rejected.
	        if (obj is MovableObject)
	        {
		        if (!myState.valid)
                {
			        return true;
		        }

                if (!((MovableObject)obj).IsPlayerPushable())
                {
                    return true;
                }

                if (obj.Push(myState.m_VX, myState.m_VY, this))
                {
                    obj.ApplyImpulse(myState.m_VX, 0f);
                    ApplyImpulse(myState.m_VX * -0.1f, 0f);
                    return false;
                }

                return true;
	        }

	        if (obj is Enemy)
            {
		        // An enemy that can recoil is pushed like a movable object. Otherwise it damages
		        // the player, unless the player is invincible, in which case only always-solid
		        // enemies block.
		        if (myState.valid && ((Enemy)obj).CanRecoil() && obj.Push(myState.m_VX, myState.m_VY, this))
                {
			        obj.ApplyImpulse(myState.m_VX, 0f);
			        ApplyImpulse(myState.m_VX * -0.1f, 0f);
			        return false;
		        }
		        else if (!m_DamageInvincibility)
                {
			        ((Enemy)obj).HitPlayer(this);
			        return obj.IsSolid();
		        }
                else
                {
			        return ((Enemy)obj).IsAlwaysSolid();
		        }
	        }

	        if (obj is Spike)
            {
		        // Spikes deal 1 damage and always block.
		        GetHit(obj, 1);
		        return true;
	        }

            if (obj is Projectile)
            {
                // Projectiles never block, and only those that damage the player cause a hit.
                if (((Projectile)obj).IsDamagingPlayer())
                {
                    GetHit(obj);
                }
                return false;
            }
    
	        return false;
        }

        public override void GroundedOn(GameObject obj, bool passedIsGround)
        {
            base.GroundedOn(obj, passedIsGround);

            // Standing on a spike also deals damage, and a moving platform is told the player is
            // on it.
            if (obj is Spike)
            {
                GetHit(obj, 1);
            }
    
            if (obj is MovingObject)
            {
                ((MovingObject)obj).PlayerGrounded();
            }
        }

        protected override bool CanGroundOn(GameObject obj)
        {
            // The player can stand on an enemy only if it is always solid, and can never stand on
            // lava.
            if (obj is Enemy)
            {
			    return ((Enemy)obj).IsAlwaysSolid();
            }
            if (obj is Lava)
            {
                return false;
            }
		    return base.CanGroundOn(obj);
        }

        public override void GetHit(GameObject obj, int damage)
        {
	        // Hits during invincibility are ignored entirely, so there is no knockback, no health
	        // loss and no enemy event.
	        if (m_DamageInvincibility)
            {
		        return;
	        }

	        float	relativeVX		= obj.m_VX - m_VX;

	        m_HitStun	        = true;
	        m_DamageInvincibility 	= true;
	        m_DamageInvincibilityCountdown  	= DamageInvincibilityCountdownTime;
            m_HitStunCountdown              = HitStunCountdownTime;
            m_HitStunFlashCountdown         = HitStunFlashTime;
            m_HitStunFlashOff               = true;

	        // Knockback pushes along the hitter's velocity relative to the player, and a tie
	        // pushes toward +X. The upward kick is negative because y grows downward.
	        if (relativeVX >= 0f)
            {
		        m_HitStunVX = HitStunKnockbackX;
	        }
            else
            {
		        m_HitStunVX = -HitStunKnockbackX;
	        }

	        m_HitStunVY = -HitStunKnockbackY;

	        m_Animation.SetAnimation("gethit");

	        // lose health
            if (m_Health > 0)
            {
	            m_Health -= damage;

	            if (m_Health <= 0)
                {
                    // On death the flip sound, the music and the rumbles stop, and the death sound
                    // instance is kept for IsDeathSoundPlaying.
                    m_Dying = true;
                    Game1.GetMainGame().PlayerDeath();
                    SoundManager.StopEffect("player_gravity_shift", this);

                    m_DeathSoundInstance = SoundManager.GetEffectInstance("player_death");
                    m_DeathSoundInstance.Play();

                    MediaPlayer.Stop();
                    RumbleManager.ClearRumbles();
                }
                else
                {
	                SoundManager.PlayEffect("player_get_hit", m_X, m_Y);
	                RumbleManager.Rumble("get_hit");
	            }
            }

            if (obj is Enemy)
	        {
		        ((Enemy)obj).EventHappens(Enemy.EventTime.HIT_PLAYER);
	        }

        }

        public override void Draw(SpriteBatch spriteBatch)
        {
            base.Draw(spriteBatch);

            m_ParticleEmitter.Draw(spriteBatch);
        }

        public void RefillEnergy()
        {
	        m_GravityMeter = GameState.MaxEnergy;
        }

        public void RefillHealth()
        {
	        m_Health = GameState.MaxHealth;
        }

        public void AddHealth(int amount)
        {
            // Healing is capped at MaxHealth.
            m_Health += amount;
            if (m_Health > GameState.MaxHealth)
            {
                m_Health = GameState.MaxHealth;
            }
        }

        public override CollisionPriority GetCollisionPriority() { return CollisionPriority.Player; }
        public bool IsDeathSoundPlaying() 
        { 
            // Returns false before any death sound has started.
            return (m_DeathSoundInstance != null) && m_DeathSoundInstance.State == SoundState.Playing; 
        }

        public bool IsRepelling() { return m_Repelling; }
        public void CollectGun()
        {
            // Swaps to the armed sprite set while keeping the current animation, so the change is
            // seamless. Nothing happens if the armed set is already in use.
            if (m_Animation.GetFile() != "Animation/Player")
            {
                string animation = m_Animation.GetAnimationName();
                m_Animation.SetFile("Animation/Player");
                m_Animation.SetDepth(DrawingDepth);
                m_Animation.SetAnimation(animation);
            }
        }

        public bool IsDying() { return m_Dying; }

        public void EndLevel()
        {
            // Stops the looping flip sound when the level ends.
            SoundManager.StopEffect("player_gravity_shift", this);
        }
    }
}
