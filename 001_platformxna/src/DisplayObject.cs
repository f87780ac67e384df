/*
 * Contract for objects that advance once per frame and draw into a given sprite batch.
 */
using Microsoft.Xna.Framework.Graphics;

namespace platform_xna
{
    public interface DisplayObject
    {
        void Update();
        void Draw(SpriteBatch spriteBatch);
    }
}
