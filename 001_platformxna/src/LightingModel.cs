/*
 * Darkens the screen except around the player and registered light sources. CreateLighting renders
 * the frame's lights into one screen-sized render target shared by all instances, clearing holes
 * in a black layer. Draw then lays that target over the scene at partial opacity. Other objects
 * add and remove lights through RegisterLightSource and UnregisterLightSource. CreateLighting must
 * run before Draw each frame so that Draw shows current lights, and both must be called outside
 * any Begin/End pair on the same SpriteBatch, since each calls Begin and End itself.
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
    public class LightingModel : GameObject
    {
        /// <summary>
        /// Opacity of the darkness layer; 0.58 × 255 truncates to 147, which Draw uses as the tint
        /// alpha.
        /// </summary>
        private const float LightLayerAlpha = 0.58f;

        public enum LightingType
        {
            None,
            Spotlight,
            HorizontalCone,
            VerticalCone,
        }

        /// <summary>
        /// A light attached to an object: x and y are offsets from the object's position, and type
        /// selects the sprite and placement.
        /// </summary>
        struct LightSource
        {
            public GameObject obj;
            public float x, y;
            public LightingType type;
        }

        /// <summary>
        /// Static, so the first instance creates it and all instances share it; PreserveContents
        /// keeps its pixels while other targets are bound.
        /// </summary>
        static RenderTarget2D m_LightTarget;

        GraphicsDevice m_Graphics;

        Texture2D m_Spotlight;
        Texture2D m_ConeH;

        List<LightSource> m_LightSources;

        static BlendState m_BlendState;

        public override void Init(Room room)
        {
            base.Init(room);

            m_Floating = true;
            m_Solid = false;
            m_Heavy = false;

            m_Graphics = ((IGraphicsDeviceService)Game1.instance.Services.
                GetService(typeof(IGraphicsDeviceService))).GraphicsDevice;

            if (m_LightTarget == null)
            {
                // Create the shared light rendertarget
                PresentationParameters pp = m_Graphics.PresentationParameters;

                m_LightTarget = new RenderTarget2D(m_Graphics, 
                                    MainGame.SCREEN_WIDTH, 
                                    MainGame.SCREEN_HEIGHT, 
                                    false, pp.BackBufferFormat, 
                                    pp.DepthStencilFormat, pp.MultiSampleCount, 
                                    RenderTargetUsage.PreserveContents);

                m_BlendState = new BlendState();
                // The alpha result is destAlpha × destAlpha − srcAlpha × srcAlpha. On a layer
                // cleared to black with alpha 1, a light pixel of alpha 1 leaves alpha 0 and one
                // of alpha 0.5 leaves 0.75. Colour uses ordinary alpha blending, so lit areas take
                // the light sprite's colour.
                m_BlendState.AlphaBlendFunction = BlendFunction.ReverseSubtract;
                m_BlendState.AlphaSourceBlend = Blend.SourceAlpha;
                m_BlendState.AlphaDestinationBlend = Blend.DestinationAlpha;
                m_BlendState.ColorBlendFunction = BlendFunction.Add;
                m_BlendState.ColorDestinationBlend = Blend.InverseSourceAlpha;
                m_BlendState.ColorSourceBlend = Blend.SourceAlpha;
            }

            m_Spotlight = Game1.instance.Content.Load<Texture2D>("Sprite/spotlight");
            m_ConeH = Game1.instance.Content.Load<Texture2D>("Sprite/cone_light_horizontal");

            m_LightSources = new List<LightSource>();
        }

        public override void Process()
        {
        }

        public override void Draw(SpriteBatch spriteBatch)
        {
            if (!m_Active)
            {
                return;
            }

            // Non-premultiplied blending makes each layer pixel cover the scene by its own alpha
            // times 147/255. Unlit black areas darken by about 58%, and fully cleared areas not at
            // all.
            spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied);
            Color color = Color.White;
            color.A = (byte)(LightLayerAlpha * 255);
            spriteBatch.Draw(m_LightTarget, Vector2.Zero, color);
            spriteBatch.End();
        }

        public void CreateLighting(SpriteBatch spriteBatch)
        {
            if (!m_Active)
            {
                return;
            }

            // The caller's render targets are saved here and restored at the end, so lighting can
            // be built in the middle of other off-screen drawing.
            RenderTargetBinding[] prevRTargets = m_Graphics.GetRenderTargets();

            // Set to the light render target.
            m_Graphics.SetRenderTarget(m_LightTarget);
            m_Graphics.Clear(Color.Black);

            spriteBatch.Begin(SpriteSortMode.Immediate, m_BlendState);

            Player p = Game1.GetMainGame().GetPlayer();
            Vector2 pos = new Vector2();
            // Centres the spotlight on the middle of the player's bounding box, in screen space.
            pos.X = p.GetX() - m_Room.GetCameraX() - m_Spotlight.Width / 2 + 
                                        (p.GetBoundingBox().x1 + p.GetBoundingBox().x2) / 2;
            pos.Y = p.GetY() - m_Room.GetCameraY() - m_Spotlight.Height / 2 + 
                                        (p.GetBoundingBox().y1 + p.GetBoundingBox().y2) / 2;
            spriteBatch.Draw(m_Spotlight, pos, Color.White);

            Rectangle dest_rect = new Rectangle();

            foreach (LightSource s in m_LightSources)
            {
                switch (s.type)
                {
                    case LightingType.Spotlight:
                        // A spotlight is centred on its object's position plus the registered
                        // offset.
                        pos.X = s.obj.m_X + s.x - m_Spotlight.Width / 2;
                        pos.Y = s.obj.m_Y + s.y - m_Spotlight.Height / 2;
                        pos.X = pos.X - m_Room.GetCameraX();
                        pos.Y = pos.Y - m_Room.GetCameraY();

                        spriteBatch.Draw(m_Spotlight, pos, Color.White);
                        break;
                    case LightingType.HorizontalCone:

                        // Cones use a fixed 384×128 rectangle centred vertically on the object
                        // plus offset. VerticalCone and None match no case and draw nothing.
                        dest_rect.Width = 384;
                        dest_rect.Height = 128;
                        pos.X = s.obj.m_X;
                        pos.Y = s.obj.m_Y - dest_rect.Height / 2;
                        SpriteEffects flip;
                        // A horizontally flipped object points its cone to the left: the rectangle
                        // ends at the object's x minus the offset. A vertical flip mirrors the y
                        // offset in the same way.
                        if (s.obj.m_HFlip)
                        {
                            flip = SpriteEffects.FlipHorizontally;
                            pos.X -= dest_rect.Width;
                            pos.X -= s.x;
                        }
                        else
                        {
                            flip = SpriteEffects.None;
                            pos.X += s.x;
                        }
                        if (s.obj.m_VFlip)
                        {
                            pos.Y -= s.y;
                        }
                        else
                        {
                            pos.Y += s.y;
                        }

                        pos.X -= m_Room.GetCameraX();
                        pos.Y -= m_Room.GetCameraY();

                        dest_rect.X = (int)pos.X;
                        dest_rect.Y = (int)pos.Y;

                        spriteBatch.Draw(m_ConeH, dest_rect, null, Color.White, 0, Vector2.Zero, flip, 0);
                        break;
                }
            }

            spriteBatch.End();

            m_Graphics.SetRenderTargets(prevRTargets);
        }

        public override void UseSettings(int id)
        {
            base.UseSettings(id);
        }

        public void RegisterLightSource(GameObject obj, float x, float y, LightingType type)
        {
            LightSource src;
            src.obj = obj;
            src.x = x;
            src.y = y;
            src.type = type;
            m_LightSources.Add(src);
        }

        public void UnregisterLightSource(GameObject obj)
        {
            // Removes every entry for obj. The index advances only when nothing is removed,
            // because RemoveAt shifts the next entry into slot i.
            for (int i = 0; i < m_LightSources.Count; )
            {
                if (m_LightSources[i].obj == obj)
                {
                    m_LightSources.RemoveAt(i);
                }
                else
                {
                    i++;
                }
            }
        }
    }
}
