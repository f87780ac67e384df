/*
 * Contract for a top-level screen that is entered, updated and displayed each frame, then exited.
 */
using Microsoft.Xna.Framework.Graphics;

namespace platform_xna
{
    public interface GameMode {
        void EnterMode();
        void ExitMode();
        void Update();
        void Display();
    }
}
