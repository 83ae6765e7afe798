// Stand-in for Xbox LIVE's Microsoft.Xna.Framework.GamerServices (Gamer, SignedInGamer, Guide), which
// MonoGame does not have. Nobody is signed in, the game answers as a trial (not bought) and the
// marketplace buys nothing. Only a test's own call may sign a gamer in or leave trial mode.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Microsoft.Xna.Framework.GamerServices
{
    public abstract class Gamer
    {
        static readonly SignedInGamerCollection signedInGamers = new SignedInGamerCollection(new List<SignedInGamer>());

        protected Gamer(string gamertag)
        {
            this.Gamertag = gamertag;
        }

        public string Gamertag { get; private set; }

        /// <summary>The gamers signed in on this console: nobody on a PC.</summary>
        public static SignedInGamerCollection SignedInGamers { get { return signedInGamers; } }
    }

    public class GamerPrivileges
    {
        internal GamerPrivileges(bool allowPurchaseContent)
        {
            this.AllowPurchaseContent = allowPurchaseContent;
        }

        public bool AllowPurchaseContent { get; private set; }
    }

    public class SignedInGamer : Gamer
    {
        public SignedInGamer(string gamertag, PlayerIndex playerIndex, bool allowPurchaseContent)
            : base(gamertag)
        {
            this.PlayerIndex = playerIndex;
            this.Privileges = new GamerPrivileges(allowPurchaseContent);
        }

        public PlayerIndex PlayerIndex { get; private set; }

        public GamerPrivileges Privileges { get; private set; }
    }

    public class SignedInGamerCollection : ReadOnlyCollection<SignedInGamer>
    {
        internal SignedInGamerCollection(IList<SignedInGamer> list) : base(list) { }

        /// <summary>For tests only: signs a gamer in, as if on a console.</summary>
        public static void SimulateSignIn(SignedInGamer gamer)
        {
            Gamer.SignedInGamers.Items.Add(gamer);
        }

        /// <summary>For tests only: signs every gamer out.</summary>
        public static void SimulateSignOutAll()
        {
            Gamer.SignedInGamers.Items.Clear();
        }
    }

    public static class Guide
    {
        /// <summary>For tests only, as in XNA: the answer of IsTrialMode. A PC copy is a trial.</summary>
        public static bool SimulateTrialMode { get; set; } = true;

        public static bool IsTrialMode { get { return SimulateTrialMode; } }

        /// <summary>The marketplace cannot be reached from here: nothing is bought.</summary>
        public static void ShowMarketplace(PlayerIndex player)
        {
        }
    }
}
