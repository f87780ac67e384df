// Stand-in for XNA's Microsoft.Xna.Framework.GamerServices, the console's sign-in, system guide and
// marketplace service, which MonoGame does not have. It is not rebuilt: a local, non-guest profile
// is signed in on each of the four pads, there is no system overlay (message boxes come back
// dismissed), nothing can be bought, and the game stays in trial mode. Only a test's own call
// signs a profile in or out or sets IsTrialMode.
using System;
using System.Threading;

namespace Microsoft.Xna.Framework
{
    /// <summary>An IAsyncResult that is complete when it is made.</summary>
    internal class CompletedResult : IAsyncResult
    {
        public CompletedResult(object state) { AsyncState = state; }
        public object AsyncState { get; private set; }
        public WaitHandle AsyncWaitHandle { get { return new ManualResetEvent(true); } }
        public bool CompletedSynchronously { get { return true; } }
        public bool IsCompleted { get { return true; } }
    }
}

namespace Microsoft.Xna.Framework.GamerServices
{
    public enum MessageBoxIcon { None, Error, Warning, Alert }

    public class GamerServicesComponent : GameComponent
    {
        public GamerServicesComponent(Game game) : base(game) { }
    }

    public class GamerPrivileges
    {
        public bool AllowPurchaseContent { get { return true; } }
    }

    public class Gamer
    {
        public static readonly SignedInGamerCollection SignedInGamers = new SignedInGamerCollection();
    }

    public class SignedInGamer : Gamer
    {
        public static event EventHandler<SignedInEventArgs> SignedIn;
        public static event EventHandler<SignedOutEventArgs> SignedOut;

        internal SignedInGamer(PlayerIndex index) { PlayerIndex = index; }

        public PlayerIndex PlayerIndex { get; private set; }
        public bool IsGuest { get { return false; } }
        public GamerPrivileges Privileges { get { return new GamerPrivileges(); } }

        internal static void RaiseSignedIn(SignedInGamer gamer)
        {
            if (SignedIn != null) SignedIn(null, new SignedInEventArgs(gamer));
        }

        internal static void RaiseSignedOut(SignedInGamer gamer)
        {
            if (SignedOut != null) SignedOut(null, new SignedOutEventArgs(gamer));
        }
    }

    public class SignedInEventArgs : EventArgs
    {
        public SignedInEventArgs(SignedInGamer gamer) { Gamer = gamer; }
        public SignedInGamer Gamer { get; private set; }
    }

    public class SignedOutEventArgs : EventArgs
    {
        public SignedOutEventArgs(SignedInGamer gamer) { Gamer = gamer; }
        public SignedInGamer Gamer { get; private set; }
    }

    public class SignedInGamerCollection
    {
        private readonly SignedInGamer[] m_Gamers = new SignedInGamer[4];

        internal SignedInGamerCollection()
        {
            for (int i = 0; i < m_Gamers.Length; i++) m_Gamers[i] = new SignedInGamer((PlayerIndex)i);
        }

        public SignedInGamer this[PlayerIndex index] { get { return m_Gamers[(int)index]; } }
        public SignedInGamer this[int index] { get { return m_Gamers[index]; } }

        /// <summary>Signs a local profile in on a pad that has none, raising SignedIn.</summary>
        public void SignIn(PlayerIndex index)
        {
            if (m_Gamers[(int)index] != null) return;
            m_Gamers[(int)index] = new SignedInGamer(index);
            SignedInGamer.RaiseSignedIn(m_Gamers[(int)index]);
        }

        /// <summary>Signs the pad's profile out, raising SignedOut.</summary>
        public void SignOut(PlayerIndex index)
        {
            SignedInGamer gamer = m_Gamers[(int)index];
            if (gamer == null) return;
            m_Gamers[(int)index] = null;
            SignedInGamer.RaiseSignedOut(gamer);
        }
    }

    public static class Guide
    {
        /// <summary>Unpaid: true unless a test sets it.</summary>
        public static bool IsTrialMode { get; set; } = true;

        public static bool IsVisible { get { return false; } }

        public static IAsyncResult BeginShowMessageBox(PlayerIndex player, string title, string text,
            System.Collections.Generic.IEnumerable<string> buttons, int focusButton, MessageBoxIcon icon,
            AsyncCallback callback, object state)
        {
            return new CompletedResult(state);
        }

        /// <summary>There is no system UI to answer the box: it is always dismissed.</summary>
        public static int? EndShowMessageBox(IAsyncResult result)
        {
            return null;
        }

        public static void ShowSignIn(int paneCount, bool onlineOnly)
        {
            for (int i = 0; i < paneCount && i < 4; i++)
            {
                if (Gamer.SignedInGamers[i] == null)
                {
                    Gamer.SignedInGamers.SignIn((PlayerIndex)i);
                    return;
                }
            }
        }

        public static void ShowMarketplace(PlayerIndex player)
        {
        }
    }
}
