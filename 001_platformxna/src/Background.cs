/*
 * A background layer that scrolls with parallax against the camera, can drift on its own, and can
 * tile across the screen. UseSettings reads its configuration and builds enough copies of the
 * sprite animation to cover the screen plus one extra row and column. Each Process call advances
 * the drift, wraps it to the tile size, works out the on-screen start position, and places as many
 * copies as it needs. Update advances every copy so they stay in step, and Draw draws only the
 * copies placed by the last Process. A paused game pauses all copies.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Storage;

namespace platform_xna
{
    public class Background : GameObject, IPoolable
    {
        private const float DefaultDepth = 0.9f;

        /// <summary>
        /// Holds m_Animation first, then the extra copies made in UseSettings.
        /// </summary>
        private List<Animation> m_Anims;
        private int m_Width;
        private int m_Height;
        private int m_NumAnims;
        private float m_Depth;
        private float m_Alpha;
        private int m_OffsetX;
        private int m_OffsetY;
        private bool m_AbsolutePos;
        private bool m_TileX;
        private bool m_TileY;

        private string m_BGAnimName;

        /// <summary>
        /// m_Animation is in m_Anims, so it is freed with the copies and then cleared here.
        /// </summary>
        public override void ReleaseToPool()
        {
            foreach (Animation anim in m_Anims)
                ObjectFactory.FreeObject(anim);
            m_Anims.Clear();
            m_Animation = null;

            base.ReleaseToPool();
        }

        public override void Init(Room room)
        {
            base.Init(room);

            // A placeholder box; UseSettings replaces it with one sized from width and height.
            m_BoundingBox = new BoundingBox(-32, -60, 32, 0);
            m_X = 0;
            m_Y = 0;
            m_VX = 0;
            m_VY = 0;
            m_AX = 0;
            m_AY = 0;
            m_Floating = true;
            m_Solid = false;
            m_Heavy = false;
            m_Width = m_Height = 1;
            m_Active = true;
            m_Depth = DefaultDepth;
        }

        public override void Process()
        {
            if (m_Active == false)
                return;

            if (IsPaused())
            {
                foreach (Animation anim in m_Anims)
                    anim.SetPaused(true);
                return;
            }

            foreach (Animation anim in m_Anims)
                anim.SetPaused(false);

            if (m_AX != 0)
            {
                m_X += m_AX;
                // Wrapping keeps the drift inside (-width, width): with width 100, 250 becomes
                // 150, then 50.
                while (m_X <= -m_Width)
                    m_X += m_Width;
                while (m_X >= m_Width)
                    m_X -= m_Width;
            }

            if (m_AY != 0)
            {
                m_Y += m_AY;
                while (m_Y <= -m_Height)
                    m_Y += m_Height;
                while (m_Y >= m_Height)
                    m_Y -= m_Height;
            }

            // vx and vy are parallax factors: 1 moves with the camera and 0.5 at half its speed.
            // With camera 400, vx 0.5 and m_X 0, xpos is -201, and with width 128 the loops below
            // bring it to -73.
            float xpos = (int)(m_X - (m_VX * (int)m_Room.GetCameraX() + m_OffsetX)) - 1;
            float ypos = (int)(m_Y - (m_VY * (int)m_Room.GetCameraY() + m_OffsetY)) - 1;
            if (m_TileX)
            {
                // These loops bring xpos into (-width, 0], so the leftmost tile starts at or left
                // of the screen edge.
                while (xpos > m_Room.GetCameraX())
                    xpos -= m_Width;
                while (xpos < -m_Width)
                    xpos += m_Width;
                while (xpos > 0)
                    xpos -= m_Width;
            }

            if (m_TileY)
            {
                while (ypos > m_Room.GetCameraY())
                    ypos -= m_Height;
                while (ypos < -m_Height)
                    ypos += m_Height;
                while (ypos > 0)
                    ypos -= m_Height;
            }

            m_NumAnims = 0;

            int xmax;
            // Without tiling, xmax is xpos + 1, so the loop places exactly one copy at xpos.
            if (m_TileX)
                xmax = MainGame.SCREEN_WIDTH;
            else
                xmax = (int)xpos + 1;

            int ymax;
            if (m_TileY)
                ymax = MainGame.SCREEN_HEIGHT;
            else
                ymax = (int)ypos + 1;

            for (int y = (int)ypos; y < ymax; y += m_Height)
            {
                for (int x = (int)xpos; x < xmax; x += m_Width)
                {
                    // The index stays within m_Anims because a start in (-width, 0] needs at most
                    // ceil(screen / width) + 1 tiles per axis, which is the count built in
                    // UseSettings.
                    m_Anims[m_NumAnims].SetPos(x + 0.5f, y + 0.5f);
                    m_NumAnims++;
                }
            }
        }

        public override void Update()
        {
            if (m_Active == false)
                return;

            foreach (Animation anim in m_Anims)
                anim.Update();
        }

        public override void Draw(SpriteBatch spriteBatch)
        {
            if (m_Active == false)
                return;

            for (int i = 0; i < m_NumAnims; i++)
                m_Anims[i].Draw(spriteBatch);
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

            // Each setting falls back to its default when it is missing or does not parse.
            if (!settings.TryParseFloat("depth", out m_Depth))
            {
                m_Depth = DefaultDepth;
            }

            if (!settings.TryParseFloat("alpha", out m_Alpha))
            {
                m_Alpha = 1.0f;
            }

            // SetFile resets depth and alpha, so SetDepth and SetAlpha have to follow it, as they
            // do below.
            m_Animation.SetFile(settings["spriteset"]);
            if ((settings["idle_anim"] != null) && (settings["idle_anim"] != ""))
                m_BGAnimName = settings["idle_anim"];
            else
                m_BGAnimName = "idle";
            m_Animation.SetAnimation(m_BGAnimName);

            if (!settings.TryParseInt("width", out m_Width))
            {
                m_Width = 1;
            }

            if (!settings.TryParseInt("height", out m_Height))
            {
                m_Height = 1;
            }

            // Box is centred horizontally with its bottom at the origin: width 64 gives -32 to 32.
            m_BoundingBox.x1 = -m_Width / 2;
            m_BoundingBox.y1 = -m_Height;
            m_BoundingBox.x2 = m_Width / 2;
            m_BoundingBox.y2 = 0;

            if (null == m_Anims)
                m_Anims = new List<Animation>();
            m_Anims.Clear();
            m_Anims.Add(m_Animation);

            m_Animation.SetDepth(m_Depth);
            m_Animation.SetAlpha(m_Alpha);

            // One copy per tile that can be visible, plus one extra per axis: a tile that fits 5
            // times across and 3 times down needs (5+1)*(3+1) = 24.
            int numanims = (int)(Math.Ceiling((float)MainGame.SCREEN_WIDTH / m_Width) + 1);
            numanims *= (int)(Math.Ceiling((float)MainGame.SCREEN_HEIGHT / m_Height) + 1);
            // One fewer is created because m_Animation is already in the list.
            numanims--;
            for (int i = 0; i < numanims; i++)
            {
                Animation newanim = ObjectFactory.CreateAnimation();
                newanim.SetFile(settings["spriteset"]);
                newanim.SetAnimation(m_BGAnimName);
                newanim.SetDepth(m_Depth);
                newanim.SetAlpha(m_Alpha);
                m_Anims.Add(newanim);
            }

            if (!settings.TryParseFloat("vx", out m_VX))
            {
                m_VX = 1.0f;
            }

            if (!settings.TryParseFloat("vy", out m_VY))
            {
                m_VY = 1.0f;
            }

            if (!settings.TryParseFloat("ax", out m_AX))
            {
                m_AX = 0.0f;
            }

            if (!settings.TryParseFloat("ay", out m_AY))
            {
                m_AY = 0.0f;
            }

            if (!settings.TryParseInt("offset_x", out m_OffsetX))
            {
                m_OffsetX = 0;
            }

            if (!settings.TryParseInt("offset_y", out m_OffsetY))
            {
                m_OffsetY = 0;
            }

            m_AbsolutePos = false;
            // Absolute positioning keeps the current m_X and m_Y; otherwise the layer starts at
            // zero.
            if (settings["position"] == "absolute")
            {
                m_AbsolutePos = true;
            }
            else
            {
                m_X = m_Y = 0;
            }

            m_TileX = true;
            // Tiling is on unless the setting is exactly "no".
            if (settings["tile_x"] == "no")
            {
                m_TileX = false;
            }

            m_TileY = true;
            if (settings["tile_y"] == "no")
            {
                m_TileY = false;
            }
        }
    }
}
