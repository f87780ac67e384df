/*
 * Runs a block that falls under the shared physics and can be pushed or destroyed. When blocked
 * sideways it reverses its horizontal speed, and if it was already reversed on the previous frame
 * it stops instead. UseSettings sizes its bounding box, chooses normal, reversed or no gravity,
 * can lock horizontal motion and sets health; health of exactly zero makes it player-pushable and
 * health above zero makes it damageable. Process pauses with the game, skips physics while the die
 * animation plays and deactivates the block once it drifts past the room's side or bottom margins.
 */
using System;
using Microsoft.Xna.Framework;
using platform_xna;

namespace antipole
{
    public class MovableObject : GameObject
    {
        /// <summary>
        /// Pixels beyond the room's left, right and bottom edges that the block may travel before
        /// it is deactivated.
        /// </summary>
        const int OffscreenDeactiveDistance = 128;

        bool m_xLocked;
        /// <summary>
        /// Set for one frame after a reversal, so a block still stuck on the next frame halts
        /// instead of bouncing back and forth.
        /// </summary>
        bool m_ReflectedLastFrame;

        /// <summary>
        /// Rumble name from settings; the rumble is skipped only when this is null.
        /// </summary>
        string m_DeathRumble;

        public override void Init(Room room)
        {
            base.Init(room);

            // The default box is 64 pixels wide and 64 tall, with its origin at the bottom centre.
            m_BoundingBox = new BoundingBox(-32, -64, 32, 0);
            m_VX = m_VY = 0.0f;
            m_AX = m_AY = 0.0f;
            m_Floating = false;
            m_Solid = true;
            m_Heavy = false;
            m_ReflectedLastFrame = false;

            m_Animation.SetFile( "Animation/MovableBlock64" );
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

            // While dying, physics is skipped and the block is removed once the die animation
            // stops playing.
            if (m_Animation.GetAnimationName() == "die")
            {
                if (!m_Animation.IsAnimating())
                {
                    TrueDeath();
                }
                
                m_ReflectedLastFrame = false;
                return;
            }

            ObjectState prevState = GetState();
            ObjectState newState = UpdatePhysics();

            bool reflectedThisFrame = false;

            // A locked block keeps only vertical motion, since horizontal speed and acceleration
            // are zeroed after each physics step.
            if (m_xLocked)
            {
                newState.m_AX = newState.m_VX = 0.0f;
            }

            // Nonzero speed with no change in position means the move was blocked; e.g. a VX of 2
            // against a wall becomes -2, and if the block is still stuck on the next frame it
            // drops to 0.
            if (prevState.m_VX != 0.0f && prevState.m_X == newState.m_X)
            {
                if (!m_ReflectedLastFrame)
                {
                    newState.m_VX = -newState.m_VX;
                    reflectedThisFrame = true;
                }
                else
                {
                    newState.m_VX = 0;
                }
            }
            // Vertical blocking only stops the block; it never bounces.
            if (prevState.m_VY != 0.0f && prevState.m_Y == newState.m_Y)
            {
                newState.m_VY = 0;
            }

            m_ReflectedLastFrame = reflectedThisFrame;

            SetState(newState);

            // The left, right and bottom margins are OffscreenDeactiveDistance; there is no upper
            // limit.
            if (m_X < -OffscreenDeactiveDistance || m_X > m_Room.GetWidth() + OffscreenDeactiveDistance || m_Y > m_Room.GetHeight() + OffscreenDeactiveDistance )
            {
                m_Active = false;
                return;
            }

            m_Animation.SetPos(m_X - m_Room.GetCameraX(), m_Y - m_Room.GetCameraY());
        }

        private void Die()
        {
            m_Animation.SetAnimation("die");
        }

        private void TrueDeath()
        {
            Game1.GetMainGame().RemoveObject(this);
        }

        /// <summary>
        /// Zero damage does nothing. Any other hit lowers health, starts the die animation when
        /// health reaches zero or below, and throws block particles from the centre of the box.
        /// </summary>
        public override void GetHit(GameObject obj, int damage)
        {
            if (damage != 0)
            {
                m_Health -= damage;

                if (m_Health <= 0)
                {
                    Die();

                    SoundManager.PlayEffect("explosion", m_X, m_Y);

                    if (m_DeathRumble != null)
                    {
                        RumbleManager.Rumble(m_DeathRumble);
                    }
                }
                else
                {
                    SoundManager.PlayEffect("enemy_get_hit", m_X, m_Y);
                }

                if (obj is Projectile)
                {
                    ((Projectile)obj).Spark();
                }

                ParticleEmitter particle = ObjectFactory.CreateParticleEmitter();
                particle.Init(m_Room);
                particle.SetParticleType("block");
                // The centre is the midpoint of the box; e.g. the default box (-32, -64, 32, 0)
                // gives an offset of (0, -32) from the position.
                particle.SetPos(m_X + (m_BoundingBox.x1 + m_BoundingBox.x2) / 2, m_Y + (m_BoundingBox.y1 + m_BoundingBox.y2) / 2);
                particle.SetTrackingObject(null);
                particle.SetRemoveWhenFinished(true);
                Game1.GetMainGame().AddObject(particle);
            }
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

            float hw;

            if (!settings.TryParseFloat("width", out hw))
            {
                hw = 14;
            }

            // Width is halved for the symmetric box; e.g. a width of 48 gives x from -24 to 24,
            // while the height spans from -h up to the origin.
            hw /= 2;

            float h;

            if (!settings.TryParseFloat("height", out h))
            {
                h = 14;
            }

            m_BoundingBox.x1 = -hw;
            m_BoundingBox.y1 = -h;
            m_BoundingBox.x2 = hw;
            m_BoundingBox.y2 = 0;

            // A missing or unreadable health leaves 0, which makes the block pushable rather than
            // damageable.
            if (!settings.TryParseInt("health", out m_Health))
            {
                m_Health = 0;
            }

            // Any value other than up or none gives normal falling.
            switch (settings["fall"])
            {
                case "up":
                    m_ReversedGravity = true;
                    m_Floating = false;
                    break;

                case "none":
                    m_Floating = true;
                    m_ReversedGravity = false;
                    break;

                default:
                    m_Floating = false;
                    m_ReversedGravity = false;
                    break;
            }

            if (settings["vx"] == "lock")
            {
                m_xLocked = true;
            }
            else
            {
                m_xLocked = false;
            }

            m_DeathRumble = settings["death_rumble"];
        }

        public override GameObject.CollisionPriority GetCollisionPriority()
        {
            return GameObject.CollisionPriority.MovableObject;
        }

        public bool IsDamagable()
        {
            return m_Health > 0;
        }

        public bool IsPlayerPushable()
        {
            return m_Health == 0;
        }

        /// <summary>
        /// Removes the block at once, with no die animation, and marks it inactive so any later
        /// Process call returns immediately.
        /// </summary>
        public void Disappear()
        {
            ParticleEmitter particle = ObjectFactory.CreateParticleEmitter();
            particle.Init(m_Room);
            particle.SetParticleType("keydisappear");
            particle.SetPos(m_X + (m_BoundingBox.x1 + m_BoundingBox.x2) / 2, m_Y + (m_BoundingBox.y1 + m_BoundingBox.y2) / 2);
            particle.SetRemoveWhenFinished(true);
            Game1.GetMainGame().AddObject(particle);

            Game1.GetMainGame().RemoveObject(this);
            m_Active = false;

            SoundManager.PlayEffect("key_unlock");

            if (m_DeathRumble != null)
            {
                RumbleManager.Rumble(m_DeathRumble);
            }
        }
    }
}
