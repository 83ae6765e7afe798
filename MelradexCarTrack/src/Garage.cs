using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Melradex.CarTrack
{
    /// <summary>
    /// The garage: the player browses the car models on the garage stand and picks one. The car
    /// on the stand is the player's own car, whose model is switched while browsing.
    /// </summary>
    public static class Garage
    {
        /// <summary>
        /// Gives the player's car its model each frame: the selected one while the garage shows,
        /// else the validated one (so leaving without validating, to the menus or to the challenge
        /// race, puts it back), and has the player's icon redrawn when the validated one changes.
        /// It runs in the game's update while the world step waits, the one time the cars'
        /// specifications can change under neither the step nor drawing.
        /// </summary>
        class StandWatcher : ObjDrawUpdate
        {
            int iconChoice;

            public override void Update(GameTime gameTime)
            {
                // RaceLogic is made after the cars, so the player's car exists once it does.
                if (RaceLogic.Instance == null)
                    return;
                Car.PlayerCar0.Specs = Car.allSpecs[RaceLogic.Instance.GarageOrPaintShop == RaceLogic.GaragePaintShop.Garage ? Selection : Choice];
                if (this.iconChoice != Choice)
                {
                    this.iconChoice = Choice;
                    CarIcons.PlayerIconMustBeRedrawn = true;
                }
            }

            public override void Draw(GameTime gameTime) { }
        }

        /// <summary>
        /// The car on the stand is drawn by the cars' own drawing with the shared effect, so
        /// nothing of these is kept; only the watcher of the stand is set up.
        /// </summary>
        public static void LoadContent(Effect effect, string technique)
        {
            new StandWatcher();
        }

        /// <summary>The car model the player races with.</summary>
        public static int Choice { get; set; }

        /// <summary>The car model shown on the stand.</summary>
        public static int Selection { get; private set; }

        public static void ValidatedChoice() { ValidatedChoice(Selection); }

        /// <summary>Makes the given model the player's car, from the next update on.</summary>
        public static void ValidatedChoice(int choice)
        {
            Choice = choice;
            Selection = choice;
        }

        /// <summary>Shows the next (or previous) model on the stand, cycling through every model.</summary>
        public static void ChangeSens(bool next)
        {
            Selection = (Selection + (next ? 1 : Car.NumberOfDifferentCarModels - 1)) % Car.NumberOfDifferentCarModels;
        }

        /// <summary>The garage opens on the player's own model.</summary>
        public static void OnShown()
        {
            Selection = Choice;
        }
    }
}
