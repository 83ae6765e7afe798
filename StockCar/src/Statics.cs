/*
 * Holds shared game state: the 43 driver number and name pairs given to RaceLogic, asset path
 * prefixes, the Input instance, and one display name per controller slot. LoadContent copies
 * signed-in gamertags into the slot matching each gamer's PlayerIndex. It then replaces characters
 * missing from either font with '_'. LaunchPlayerFoundCallback queues a reusable task on a
 * separate managed thread, and that task copies the input's player index to AvatarCrowd.
 * PlayerName and the queued task both read input, so they depend on Input being assigned first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melradex;
using Melradex.CarTrack;
using Melradex.Threading;
using Microsoft.Xna.Framework.GamerServices;

namespace StockCar
{
    public class Statics
    {
        /// <summary>
        /// The first entry is the player's car (number 38); the other 42 are opponents.
        /// </summary>
        public static List<RaceLogic.NameAndNumber> NamesAndNumbers = new List<RaceLogic.NameAndNumber>()
        {
            new RaceLogic.NameAndNumber(38, "PLAYER"),
            new RaceLogic.NameAndNumber(3,  "INTIMIDATR"),
            new RaceLogic.NameAndNumber(9,  "TASMANIAN"),
            new RaceLogic.NameAndNumber(10, "DANICA"),
            new RaceLogic.NameAndNumber(11, "JAWS"),
            new RaceLogic.NameAndNumber(13, "CASEY"),
            new RaceLogic.NameAndNumber(14, "SMOKE"),
            new RaceLogic.NameAndNumber(15, "CLINT"),
            new RaceLogic.NameAndNumber(16, "GREG"),
            new RaceLogic.NameAndNumber(17, "SPECIAL K"),
            new RaceLogic.NameAndNumber(18, "ROWDY"),
            new RaceLogic.NameAndNumber(19, "ROOSEVELT"),
            new RaceLogic.NameAndNumber(20, "SLIC BREAD"),
            new RaceLogic.NameAndNumber(21, "DENNY"),
            new RaceLogic.NameAndNumber(22, "THE DINGER"),
            new RaceLogic.NameAndNumber(24, "SUPER G"),
            new RaceLogic.NameAndNumber(27, "PAUL"),

            new RaceLogic.NameAndNumber(29, "THE CLOSER"),
            new RaceLogic.NameAndNumber(31, "THE MAYOR"),
            new RaceLogic.NameAndNumber(34, "DAVID"),
            new RaceLogic.NameAndNumber(36, "DAVE"),
            new RaceLogic.NameAndNumber(37, "RUSTY"),

            new RaceLogic.NameAndNumber(39, "ROCKET MAN"),
            new RaceLogic.NameAndNumber(42, "JUAN PABLO"),
            new RaceLogic.NameAndNumber(43, "THE KING"),
            new RaceLogic.NameAndNumber(46, "BILL C"),

            new RaceLogic.NameAndNumber(47, "IRONMAN"),
            new RaceLogic.NameAndNumber(48, "5 TIME"),
            new RaceLogic.NameAndNumber(49, "J.J."),
            new RaceLogic.NameAndNumber(51, "MR DERP"),
            new RaceLogic.NameAndNumber(52, "GEORGE"),

            new RaceLogic.NameAndNumber(55, "THE KID"),
            new RaceLogic.NameAndNumber(56, "MARTIN"),
            new RaceLogic.NameAndNumber(58, "JEFFERSON"),
            new RaceLogic.NameAndNumber(61, "BARACK"),

            new RaceLogic.NameAndNumber(65, "ABRAHAM"),
            new RaceLogic.NameAndNumber(69, "DWIGHT"),
            new RaceLogic.NameAndNumber(73, "MELRADEX"),
            new RaceLogic.NameAndNumber(77, "MARIO"),

            new RaceLogic.NameAndNumber(83, "LANDON"),
            new RaceLogic.NameAndNumber(85, "WASHINGTON"),
            new RaceLogic.NameAndNumber(88, "JUNIOR"),
            new RaceLogic.NameAndNumber(99, "MR FLIP"),
        };
        private static ManagedThread PlayerFoundThread = new ManagedThread(5);
        /// <summary>
        /// One task object is created once and queued again on every call.
        /// </summary>
        private static ThreadTask PlayerFoundTask = new ThreadTask(PlayerFoundCallback);
        public static void LaunchPlayerFoundCallback()
        {
            PlayerFoundThread.AddTask(PlayerFoundTask);
        }

        private static void PlayerFoundCallback()
        {
            AvatarCrowd.Player = input.PlayerIndex;
        }

        /// <summary>
        /// Indexed by the current controller's PlayerIndex, so it needs input to be set.
        /// </summary>
        public static string PlayerName { get { return playerNames[(int)input.PlayerIndex]; } }

        /// <summary>
        /// Four slots, one per PlayerIndex value; a slot with no signed-in gamer keeps "PLAYER".
        /// </summary>
        private static string[] playerNames = {"PLAYER", "PLAYER", "PLAYER", "PLAYER"};

        public static void LoadContent()
        {
            foreach (var signedInGamer in Gamer.SignedInGamers)
            {
                playerNames[(int)signedInGamer.PlayerIndex] = signedInGamer.Gamertag;
            }

            // Spins until the 2D drawer and both fonts exist; the empty statement is the loop
            // body, and the block below runs once afterwards.
            while (MelradexGame.Draw2D == null || MelradexGame.Draw2D.Font == null || MelradexGame.Draw2D.FontTitle == null)
                ;
            {
                for (int i = 0; i < playerNames.Length; ++i)
                {
                    var name = playerNames[i];
                    var chars = name.ToCharArray().ToList();
                    var edited = name.ToCharArray().ToList();
                    const char replacement = '_';
                    // '_' must exist in both fonts because it is the replacement character;
                    // otherwise loading fails with NotSupportedException.
                    if (!MelradexGame.Draw2D.Font.Characters.Contains(replacement) ||
                        !MelradexGame.Draw2D.FontTitle.Characters.Contains(replacement))
                        throw new NotSupportedException();
                    // A character missing from either font has every occurrence replaced, last to
                    // first, so a name with two unsupported letters ends up with two underscores
                    // at those positions.
                    foreach (var c in chars)
                        if (!MelradexGame.Draw2D.Font.Characters.Contains(c) ||
                            !MelradexGame.Draw2D.FontTitle.Characters.Contains(c))
                            while (edited.Contains(c))
                                edited[edited.LastIndexOf(c)] = replacement;

                    playerNames[i] = new string(edited.ToArray());
                }
            }
        }

        public static readonly string PathModels = "Models/";
        public static readonly string PathModelsCar = PathModels + "Cars/";
        public static readonly string PathModelsEnv = PathModels + "Environment/";
        public static readonly string PathTextures = "Textures/";
        public static readonly string PathSFX = "SFX/";

        public static Input input;
    }
}
