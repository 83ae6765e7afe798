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
        /// Puts the player's validated model back on the player's car once the garage is left
        /// without validating (back to the menus, or the challenge race starting).
        /// </summary>
        class StandWatcher : ObjDrawUpdate
        {
            public override void Update(GameTime gameTime)
            {
                // RaceLogic is made after the cars, so the player's car exists once it does.
                if (RaceLogic.Instance != null && RaceLogic.Instance.GarageOrPaintShop != RaceLogic.GaragePaintShop.Garage
                    && Car.PlayerCar0.Specs != Car.allSpecs[Choice])
                    Car.PlayerCar0.Specs = Car.allSpecs[Choice];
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

        /// <summary>Makes the given model the player's car (its icon is redrawn when it changes).</summary>
        public static void ValidatedChoice(int choice)
        {
            if (choice != Choice)
                CarIcons.PlayerIconMustBeRedrawn = true;
            Choice = choice;
            Selection = choice;
            Car.PlayerCar0.Specs = Car.allSpecs[choice];
        }

        /// <summary>Shows the next (or previous) model on the stand, cycling through every model.</summary>
        public static void ChangeSens(bool next)
        {
            Selection = (Selection + (next ? 1 : Car.NumberOfDifferentCarModels - 1)) % Car.NumberOfDifferentCarModels;
            Car.PlayerCar0.Specs = Car.allSpecs[Selection];
        }

        /// <summary>The garage opens on the player's own model.</summary>
        public static void OnShown()
        {
            Selection = Choice;
        }
    }
}
