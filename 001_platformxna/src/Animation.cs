/*
 * Plays frame-timed sprite animations whose data is loaded from content files and cached in one
 * static dictionary shared by every instance. SetFile loads or reuses the data and resets
 * playback, and SetAnimation picks a named animation and primes its first frame. Update is meant
 * to be called once per tick: it counts down the current frame's timer, then advances, loops back
 * or stops. Draw renders the current frame and every frame chained after it, applying flips,
 * rotation, tint, alpha and depth. SetAltAnimation makes Draw show another animation at the same
 * frame index for a given number of Update calls, while the main animation keeps its timing.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;

using AnimationDataTypes;

namespace platform_xna
{
    public class Animation : DisplayObject
    {
        private bool m_Animating;
        /// <summary>
        /// Draw shows nothing while this is false, which covers the time between SetFile and the
        /// first frame becoming valid.
        /// </summary>
        private bool m_Ready;
        private int m_FrameNumber;
        /// <summary>
        /// Ticks left on the current frame; the Update that finds it at zero moves to the next
        /// frame.
        /// </summary>
        private int m_FrameTimer;
        private int m_CurrentAnimation;
        /// <summary>
        /// While m_AltAnimationFrames is above zero, Draw takes the frame at m_FrameNumber from
        /// this animation instead of the current one.
        /// </summary>
        private int m_AltAnimation;
        private int m_AltAnimationFrames;
        private bool m_Inited;

        private Vector2 m_Position;
        private bool m_HFlip;
        private bool m_VFlip;
        private bool m_Paused;

        private AnimationData m_AnimationData;
        private bool m_DisableLooping;

        private float m_Alpha;
        private float m_Depth;
        private float m_Rotation;
        private Color m_Tint;
        private string m_Filename;

        /// <summary>
        /// Keyed by the exact file string passed to SetFile, so two spellings of one file load
        /// twice; entries are only added here.
        /// </summary>
        static private Dictionary<string, AnimationData> m_AnimationCache;

        public Animation()
        {
            Init();
            // Keeps Update, Draw and SetAnimation as no-ops until SetFile has loaded data.
            m_Inited = false;
        }

        public Animation(string xmlfile)
        {
            Init();
            SetFile(xmlfile);
        }

        private void Init()
        {
            m_Position = Vector2.Zero;
            m_Alpha = 1.0f;
            m_Tint = Color.White;
            m_Depth = 0.0f;
            m_HFlip = m_VFlip = false;
            m_Rotation = 0.0f;
            m_Paused = false;
        }

        public string GetFile()
        {
            if (null == m_AnimationData)
                return null;
            return m_Filename;
        }

        public void SetFile(string xmlfile)
        {
            // Resets position, alpha, tint, depth, flips, rotation and pause, so any of these set
            // before SetFile are lost and callers must set them afterwards.
            Init();

            if (null == m_AnimationCache)
                m_AnimationCache = new Dictionary<string, AnimationData>();

            if (false == m_AnimationCache.ContainsKey(xmlfile))
                m_AnimationCache[xmlfile] = Game1.instance.Content.Load<AnimationData>(xmlfile);
            m_AnimationData = m_AnimationCache[xmlfile];
            m_Filename = xmlfile;

            m_Animating = true;
            // Starting at -1 lets the first Update step onto frame 0 and set m_Ready; until then
            // Draw draws nothing.
            m_FrameNumber = -1;
            m_FrameTimer = 0;
            m_CurrentAnimation = 0;
            m_AltAnimationFrames = 0;
            m_Ready = false;

            m_Inited = true;
        }

        public void Update()
        {
            if (false == m_Inited)
                return;

            if (false == m_Animating || true == m_Paused)
                return;

            // The alt countdown runs on every unpaused Update, including ticks where the frame
            // timer only counts down.
            if (m_AltAnimationFrames > 0)
            {
                m_AltAnimationFrames--;
            }

            // A frame with time 3 gets a timer of 3; three Updates count it down to 0 and the
            // fourth moves on, so a frame lasts time + 1 Updates.
            if (m_FrameTimer > 0)
            {
                m_FrameTimer--;
                return;
            }

            if (m_FrameNumber < (m_AnimationData.animations[m_CurrentAnimation].frames.Count - 1)) // end of list
            {
                m_FrameNumber++;
                m_FrameTimer = m_AnimationData.animations[m_CurrentAnimation].frames[m_FrameNumber].time;

                if (m_AnimationData.animations[m_CurrentAnimation].frames[m_FrameNumber].timeVariance > 0)
                {
                    m_FrameTimer += Utility.RandomNumber(0, m_AnimationData.animations[m_CurrentAnimation].frames[m_FrameNumber].timeVariance + 1);
                }

                m_Ready = true;
            }
            else
            {
                // Reached only on the last frame with its timer spent: looping animations restart
                // at loopFrame unless looping was disabled; otherwise playback stops with
                // m_FrameNumber left on the last frame, so Draw keeps showing it.
                if ((m_AnimationData.animations[m_CurrentAnimation].loop == true) && (m_DisableLooping == false)) // loop
                {
                    m_FrameNumber = m_AnimationData.animations[m_CurrentAnimation].loopFrame;
                    m_FrameTimer = m_AnimationData.animations[m_CurrentAnimation].frames[m_FrameNumber].time;

                    if (m_AnimationData.animations[m_CurrentAnimation].frames[m_FrameNumber].timeVariance > 0)
                    {
                        m_FrameTimer += Utility.RandomNumber(0, m_AnimationData.animations[m_CurrentAnimation].frames[m_FrameNumber].timeVariance + 1);
                    }
                }
                else // animation is finished
                {
                    m_Animating = false;
                }
            }
        }

        public int GetFrameNumber()
        {
            return m_FrameNumber;
        }

        /// <summary>
        /// Does not jump to an index: it runs num Updates from the current state, so the frame
        /// reached depends on frame times and random variance. It stops early once the animation
        /// finishes and advances nothing while paused.
        /// </summary>
        public void SetFrameNumber(int num)
        {
            for (int i = 0; i < num; i++)
            {
                Update();
                if (false == m_Animating)
                    return;
            }
        }

        public void Draw(SpriteBatch spriteBatch)
        {
            if (false == m_Inited)
                return;

            SpriteEffects effects = SpriteEffects.None;

            if (true == m_HFlip)
                effects |= SpriteEffects.FlipHorizontally;
            if (true == m_VFlip)
                effects |= SpriteEffects.FlipVertically;

            Draw(spriteBatch, effects);
        }

        public void Draw(SpriteBatch spriteBatch, SpriteEffects effects)
        {
            if (true != m_Inited)
                return;
            // Skips drawing before any frame is ready, and when alpha is exactly zero.
            if ((true != m_Ready) || (0 == m_Alpha))
                return;

            Frame frame;
            // The alt animation is read at the main animation's frame index, so it needs at least
            // m_FrameNumber + 1 frames.
            if (m_AltAnimationFrames > 0)
                frame = m_AnimationData.animations[m_AltAnimation].frames[m_FrameNumber];
            else
                frame = m_AnimationData.animations[m_CurrentAnimation].frames[m_FrameNumber];

            // A frame can chain further frames through next; each is drawn at the same object
            // position with its own offsets, flips, rotation and depth.
            for (Frame f = frame; f != null; f = f.next)
            {
                Vector2 pos = new Vector2(m_Position.X, m_Position.Y);
                bool localhflip = m_HFlip;
                // A frame's own flip toggles the object's flip: object flipped plus frame flipped
                // draws unflipped.
                if (f.hflip == true)
                    localhflip = !localhflip;

                SpriteEffects localeffects = SpriteEffects.None;
                bool localvflip = m_VFlip;
                if (f.vflip == true)
                    localvflip = !localvflip;

                // Flipped frames use their separate hflipX offset instead of mirroring x.
                if (localhflip == true)
                {
                    pos.X += f.hflipX;
                    localeffects |= SpriteEffects.FlipHorizontally;
                }
                else
                    pos.X += f.x;

                if (localvflip == true)
                {
                    pos.Y += f.vflipY;
                    localeffects |= SpriteEffects.FlipVertically;
                }
                else
                    pos.Y += f.y;

                // Adding 0.5 and truncating rounds to whole pixels: 10.4 gives 10 and 10.6 gives
                // 11. For negatives truncation goes toward zero, so -3.7 gives -3.
                pos.X = (int)(pos.X + .5);
                pos.Y = (int)(pos.Y + .5);

                Vector2 rotationpoint = new Vector2();
                float rotation = f.rotation;
                rotation += m_Rotation;
                // With no net rotation the origin stays at zero, so pos is the image's top-left
                // corner.
                if (rotation != 0.0f)
                {
                    if (f.hasRotatePoint == true)
                    {
                        if ((localeffects & SpriteEffects.FlipHorizontally) != 0)
                        {
                            // The pivot is mirrored inside the image: width 64 with rotateX 10
                            // gives 54.
                            rotationpoint.X = m_AnimationData.frames[f.image].image.Width - f.rotateX;
                        }
                        else
                        {
                            rotationpoint.X = f.rotateX;
                        }

                        if ((localeffects & SpriteEffects.FlipVertically) != 0)
                        {
                            rotationpoint.Y = m_AnimationData.frames[f.image].image.Height - f.rotateY;
                        }
                        else
                        {
                            rotationpoint.Y = f.rotateY;
                        }
                    }
                    else
                    {
                        // Default pivot is the image centre, using integer division: width 33
                        // gives 16.
                        rotationpoint.X = m_AnimationData.frames[f.image].image.Width / 2;
                        rotationpoint.Y = m_AnimationData.frames[f.image].image.Height / 2;
                    }

                    // SpriteBatch places the origin at the given position, so adding the pivot
                    // keeps the image where it would sit unrotated.
                    pos.X += rotationpoint.X;
                    pos.Y += rotationpoint.Y;

                    // Exactly one mirror, the frame's own flips included, reverses the apparent
                    // spin direction, so the angle is negated; two flips act like a 180° turn.
                    if (localhflip != localvflip) 
                    {
                        rotation = -rotation;
                    }
                }

                // Alpha scales every channel of the tint.
                Color localtint = m_Tint * m_Alpha;
                float depth = f.depth;
                // A negative frame depth means the frame inherits the object's depth.
                if (depth < 0.0f)
                    depth = m_Depth;
                spriteBatch.Draw(m_AnimationData.frames[f.image].image,
                    pos, null, localtint, rotation, rotationpoint,
                    1.0f, localeffects, depth);
            }
        }

        public void SetAnimation(string animName)
        {
            SetAnimation(animName, false);
        }

        public void SetAltAnimation(string animName, int frames)
        {
            // Ignored before SetFile or after a non-looping animation has finished; an unknown
            // name is also ignored.
            if ((false == m_Inited) || (false == m_Animating))
                return;

            for (int i = 0; i < m_AnimationData.animations.Count; i++)
            {
                if (m_AnimationData.animations[i].name == animName)
                {
                    // We don't want to restart if the animation is the one currently playing
                    if (m_CurrentAnimation == i)
                        return;

                    m_AltAnimation = i;
                    m_AltAnimationFrames = frames;
                    // Drawn at the main animation's frame, so ready only once that frame exists.
                    m_Ready = (m_FrameNumber >= 0);
                    return;
                }
            }
        }

        /// <summary>
        /// An unknown name is ignored. Asking for the animation already playing does nothing unless
        /// restart is true or no frame is ready yet.
        /// </summary>
        public void SetAnimation(string animName, bool restart)
        {
            if (false == m_Inited)
                return;

            for (int i = 0; i < m_AnimationData.animations.Count; i++)
            {
                if (m_AnimationData.animations[i].name == animName)
                {
                    // We don't want to restart if the animation is the one currently playing
                    if ((false == restart) && (m_CurrentAnimation == i) && true == m_Ready)
                        return;

                    m_Animating = true;
                    m_CurrentAnimation = i;
                    m_FrameNumber = 0;
                    // Frame 0 is shown at once with its timer one above its time: time 3 gives 4,
                    // so five Updates pass before frame 1.
                    m_FrameTimer = m_AnimationData.animations[m_CurrentAnimation].frames[m_FrameNumber].time + 1;

                    if (m_AnimationData.animations[m_CurrentAnimation].frames[m_FrameNumber].timeVariance > 0)
                    {
                        m_FrameTimer += Utility.RandomNumber(0, m_AnimationData.animations[m_CurrentAnimation].frames[m_FrameNumber].timeVariance + 1);
                    }

                    m_Ready = true;
                    // Starting an animation clears a looping override and cancels any alt
                    // animation.
                    m_DisableLooping = false;
                    m_AltAnimationFrames = 0;

                    return;
                }
            }
        }

        public bool IsAnimating()
        {
            return m_Animating;
        }

        public string GetAnimationName()
        {
            // Needs SetFile to have been called first, since m_AnimationData is read without a
            // check.
            return m_AnimationData.animations[m_CurrentAnimation].name;
        }

        public void SetPos(float x, float y)
        {
            m_Position.X = x;
            m_Position.Y = y;
        }

        public void SetPos(Vector2 pos)
        {
            m_Position.X = pos.X;
            m_Position.Y = pos.Y;
        }

        public void SetHFlip(bool flip)
        {
            m_HFlip = flip;
        }

        public void SetVFlip(bool flip)
        {
            m_VFlip = flip;
        }

        public void SetPaused(bool pause)
        {
            m_Paused = pause;
        }

        public void DisableLooping(bool disable)
        {
            m_DisableLooping = disable;
        }

        public void SetAlpha(float value)
        {
            m_Alpha = value;
        }

        public float GetAlpha()
        {
            return m_Alpha;
        }

        public void SetTint(Color value)
        {
            m_Tint = value;
        }

        public void SetTint(byte r, byte g, byte b)
        {
            m_Tint = new Color(r, g, b);
        }

        public Color GetTint()
        {
            return m_Tint;
        }

        public void SetDepth(float value)
        {
            m_Depth = value;
        }

        public float GetDepth()
        {
            return m_Depth;
        }

        public void SetRotation(float value)
        {
            m_Rotation = value;
        }

        public float GetRotation()
        {
            return m_Rotation;
        }
	}
}
