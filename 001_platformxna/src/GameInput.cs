using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

#if OSX
using platform_xna.Properties;
#endif

namespace platform_xna
{
    class GameInput
    {
        [System.FlagsAttribute]
        public enum GameButtons
        {
            Left                = (1 << 0),
            Right               = (1 << 1),
            Up                  = (1 << 2),
            Down                = (1 << 3),
            Jump                = (1 << 4),
            Gravity             = (1 << 5),
            Start               = (1 << 6),
            Fire                = (1 << 7),
            CoinFlip            = (1 << 8),
            Cancel              = (1 << 9),

            MessageDismiss      = Jump + Start + Fire,
            Accept              = Jump + Start,

            //Main Challenge Inputs
            DebugDrawBoxes      = (1 << 19),

            //Alt controls
            Alt					= (1 << 10),
            Enter				= (1 << 11),
            Escape				= (1 << 12),

            Pause				= Escape + Start,
        };

        static GameButtons lastState, currentState;

        static PlayerIndex activeController;
        static bool hasActiveController;

        public static void Init()
        {
            currentState = lastState = 0; // Empty state
            activeController = PlayerIndex.One;
            hasActiveController = false;
        }

        public static void PollInput()
        {
	        lastState = currentState;
	        currentState = 0; // Empty state
            
            if (!hasActiveController)
            {
                for (PlayerIndex player = PlayerIndex.One; player <= PlayerIndex.Four; ++player)
                {
                    GamePadState state = GamePad.GetState(player);
                    if (state.IsConnected)
                    {
                        GamePadCapabilities capabilities = GamePad.GetCapabilities(player);
                        // Not sure if it's the best idea to use capabilities
                        // especially because one of the OSX gampadbtns doesn't return the proper GamePadType
                        if (state.IsButtonDown(Buttons.Start))
                        {
                            hasActiveController = true;
                            activeController = player;
                            break;
                        }
                    }
                }
            }

            if (hasActiveController)
            {
                GamePadState state = GamePad.GetState(activeController);

                if (state.IsButtonDown(Buttons.DPadLeft))
                {
                    currentState |= GameButtons.Left;
                }
                if (state.IsButtonDown(Buttons.DPadRight))
                {
                    currentState |= GameButtons.Right;
                }
                if (state.IsButtonDown(Buttons.DPadUp))
                {
                    currentState |= GameButtons.Up;
                }
                if (state.IsButtonDown(Buttons.DPadDown))
                {
                    currentState |= GameButtons.Down;
                }

                if (state.IsButtonDown(Buttons.A))
                {
                    currentState |= GameButtons.Jump;
                }
                if (state.IsButtonDown(Buttons.B))
                {
                    currentState |= GameButtons.Cancel;
                }
                if (state.IsButtonDown(Buttons.X))
                {
                    currentState |= GameButtons.Fire;
                }
                if (state.IsButtonDown(Buttons.RightShoulder))
                {
                    currentState |= GameButtons.Gravity;
                }
                if (state.IsButtonDown(Buttons.RightTrigger))
                {
                    currentState |= GameButtons.Gravity;
                }
                if (state.IsButtonDown(Buttons.LeftTrigger))
                {
                    currentState |= GameButtons.Gravity;
                }
                if (state.IsButtonDown(Buttons.LeftShoulder))
                {
                    currentState |= GameButtons.Gravity;
                }
                if (state.IsButtonDown(Buttons.Start))
                {
                    currentState |= GameButtons.Start;
                }

                // keeping this around, but secondary fire has been removed from the final game
                if (state.IsButtonDown(Buttons.LeftTrigger))
                {
                    currentState |= GameButtons.CoinFlip;
                }
                if (state.IsButtonDown(Buttons.LeftShoulder))
                {
                    currentState |= GameButtons.CoinFlip;
                }
                if (state.ThumbSticks.Left.X < -0.25)
                {
                    currentState |= GameButtons.Left;
                }
                if (state.ThumbSticks.Left.X > 0.25)
                {
                    currentState |= GameButtons.Right;
                }
                if (state.ThumbSticks.Left.Y < -0.25)
                {
                    currentState |= GameButtons.Down;
                }
                if (state.ThumbSticks.Left.Y > 0.25)
                {
                    currentState |= GameButtons.Up;
                }
            }

            // "unpress" both left and right, if both are currently pressed
            if ((currentState & GameButtons.Left) != 0 && (currentState & GameButtons.Right) != 0)
            {
                currentState &= ~( GameButtons.Left | GameButtons.Right );
            }

            if ((currentState & GameButtons.Up) != 0 && (currentState & GameButtons.Down) != 0)
            {
                currentState &= ~(GameButtons.Up | GameButtons.Down);
            }
        }

        public static GameButtons GetButtons()
        {
            return currentState;
        }

        public static GameButtons GetNewButtons()
        {
            return currentState & ~lastState;
        }

        public static bool TestButtons(GameButtons test)
        {
            return ( GetButtons() & test ) == test;
        }

        public static bool TestNewButtons(GameButtons test)
        {
            return ( GetNewButtons() & test ) == test;
        }

        public static void ClearActiveController()
        {
            hasActiveController = false;
            activeController = PlayerIndex.One;
        }

        public static bool HasActiveController()
        {
            return hasActiveController;
        }

        public static PlayerIndex GetActivePlayer()
        {
            return activeController;
        }

        public static bool IsControllerDisconnected()
        {
            if (!hasActiveController)
            {
                return false;
            }
            return !GamePad.GetState(activeController).IsConnected;
        }
    }
}
