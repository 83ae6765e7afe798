/*
 * Runs the whole game load once, in a fixed order: the shared toon effect, car wheels and static
 * car data, 43 starting cars, race logic, then environment, menus, UI, audio and saved data.
 * Before each stage it sets MelradexGame.ContentLoadString to a stage label, and it sets
 * ContentLoadFinished only after the last step. Later stages read what earlier ones built: the
 * effect instance, Statics.input, the spec data, Car.Items and RaceLogic.Instance. Moving a stage
 * ahead of the one it reads from breaks the load.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Melradex;
using Melradex.CarTrack;
using Melradex.Menus3D;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using SpecsData = StockCar.StockCar.SpecsData;
using Menu3DItemChoiceColor = Melradex.Menus3D.Menu3DItemChoiceColor;
using SolidTexture = Melradex.SolidTexture;
using Menu3DManager = Melradex.Menus3D.Menu3DManager;
using UpdateThread = Melradex.CarTrack.UpdateThread;

namespace StockCar
{
    public class ContentLoad
    {
        /// <summary>
        /// Number of cars created at startup. It matches the 43 entries in Statics.NamesAndNumbers,
        /// which is passed to RaceLogic together with these cars.
        /// </summary>
        private const int CarInitCount = 43;
        public static void Callback()
        {
            // Runs first because the colour callback's ColorByRatioStatic and FindColorRatio are
            // used further down for the race colours and the car body colours.
            Menu3DItemChoiceColor.CallbackColor.LoadContent(0.2f);
            MelradexGame.ContentLoadString = "DECALS";
            Decals.LoadContent("Textures/Decals", 16, 15);
            MelradexGame.ContentLoadString = "NUMBERS";
            CarNumber.LoadContent();
            MelradexGame.ContentLoadString = "PLAYER NAMES";
            // Correct player names
            Statics.LoadContent();
            /////////
            //Loading effects//
            ///////////////////
            MelradexGame.ContentLoadString = "VFX";
            // This one effect instance is shared by the garage, the wheels, Car.InitializeStatic,
            // Environment.overrideEffect, the counter tower and the tachometer, so lighting values
            // set on it apply to all of them.
            Effect finalCarEffect = MelradexGame.ContentManager.Load<Effect>("Effects/CartoonEffect");

            Garage.LoadContent(finalCarEffect, Main.TechniqueToon);

            ///////////////
            //Loading Car//
            ///////////////
            Model tempcarWheel = MelradexGame.ContentManager.Load<Model>(Statics.PathModelsCar + "wheel");
            Model tempcarWheelLowpoly = MelradexGame.ContentManager.Load<Model>(Statics.PathModelsCar + "wheelLOWPOLY");
            // Only the first mesh part of the high-detail wheel is checked; loading stops with an
            // exception when it exceeds 800 primitives.
            if (tempcarWheel.Meshes[0].MeshParts[0].PrimitiveCount > 800)
            {
                throw new Exception("wheel has too much Faces/Polygons/Primitives");
            }

            //change effect used by model
            finalCarEffect.Parameters["LightDirection"].SetValue(Main.LightDir);
            // The lighting parameters are set before the effect is assigned to the wheel models
            // and handed to Car.InitializeStatic.
            finalCarEffect.Parameters["AmbientLight"].SetValue(Main.LightAmbient);
            finalCarEffect.Parameters["DiffuseLight"].SetValue(Main.LightDiffuse);
            finalCarEffect.Parameters["TextureEnabled"].SetValue(true);
            Drawing3D_V2.ChangeEffectUsedByModel(tempcarWheel, finalCarEffect);
            Drawing3D_V2.ChangeEffectUsedByModel(tempcarWheelLowpoly, finalCarEffect);

            // Race colours passed to RaceLogic below; the first two come from the same ratios
            // (0.3383 and 0.6887) that appear in the body colour list.
            var colors = new Color[]
            {
                Menu3DItemChoiceColor.CallbackColor.ColorByRatioStatic(0.3383f),
                Menu3DItemChoiceColor.CallbackColor.ColorByRatioStatic(0.6887f),
                Color.Red, new Color(Vector3.One * 0.2f),
                Color.Green, Color.White, Color.Gold,
                new Color(new Vector3(127f / 255f, 0.2f, 0f))
            };

            MelradexGame.ContentLoadString = "CAR STATIC";
            Car.InitializeStatic(
                SpecsData.CountModels, 
                CarInitCount, 
                0.2f, 
                1.4f,
                finalCarEffect,
                tempcarWheel.Meshes[0],
                tempcarWheelLowpoly.Meshes[0],
                SpecsData.Data 
            );

            // Stores the same effect reference, not a copy.
            Environment.overrideEffect = finalCarEffect;

            ((Main)MelradexGame.Instance).LoadContentCustom();

            /////////
            //Begin//
            /////////
            MelradexGame.ContentLoadString = "AVATAR CROWD";
            AvatarCrowd.LoadContent(4096, 128);

            MelradexGame.ContentLoadString = "SOLID TEX";
            SolidTexture.Initialize();

            MelradexGame.ContentLoadString = "SFX";

            MelradexGame.ContentLoadString = "INPUT";
            Statics.input = new Input();
            MelradexGame.ContentLoadString = "CARS SPECS";
            SpecsData.LoadContent();// must be before creation of cars
            MelradexGame.ContentLoadString = "CARS OBJ";
            // Nine body colour ratios. Car i takes entry i % 9, so car 9 reuses entry 0 and car 42
            // (42 % 9 = 6) takes the 0.6887 ratio.
            var bodyColorRatios = new List<float>();
            bodyColorRatios.Add(Menu3DItemChoiceColor.CallbackColor.FindColorRatio(Color.Black));
            bodyColorRatios.Add(Menu3DItemChoiceColor.CallbackColor.FindColorRatio(Color.White));
            bodyColorRatios.Add(Menu3DItemChoiceColor.CallbackColor.FindColorRatio(Color.Red));
            bodyColorRatios.Add(0.3383f);
            bodyColorRatios.Add(0.4152f);
            bodyColorRatios.Add(Menu3DItemChoiceColor.CallbackColor.FindColorRatio(new Color(new Vector3(0f, 160f / 255f, 0f))));
            bodyColorRatios.Add(0.6887f);
            bodyColorRatios.Add(0.77843f);
            bodyColorRatios.Add(Menu3DItemChoiceColor.CallbackColor.FindColorRatio(new Color(new Vector3(127f / 255f, 0.2f, 0f))));


            Car.PlayerCarIDs = new Point(0, -1);
            // Add the default cars
            for (int i = 0; i < CarInitCount; ++i)
            {
                var id = SpecsData.IdFromCarNum(i);

                // The new car is not kept in a local; the race setup below reads the first car
                // back through Car.Items.
                new StockCar(id, new SolidTexture(
                    Menu3DItemChoiceColor.CallbackColor.ColorByRatioStatic(bodyColorRatios[i % bodyColorRatios.Count])));
            }

            MelradexGame.ContentLoadString = "CAR ICONS";
            CarIcons.LoadContent(Main.TechniqueToon);

            // Created after the cars because it reads Car.Items[0]. The speed argument is the
            // first car's MaxSpeed divided by 0.51, so a MaxSpeed of 51 gives 100.
            // RaceLogic.Instance is used later to start the demo race.
            new RaceLogic(
                true,
                Car.Items[0].Specs.MaxSpeed / 0.51f,
                3,
                new Vector2(0.55f, 0.7f), new Vector2(0.75f, 0.8f),
                Statics.NamesAndNumbers,
                colors);

            MelradexGame.ContentLoadString = "ENV";
            Environment.LoadContent();
            // The heap is collected between each of the following stages.
            GC.Collect();
            MelradexGame.ContentLoadString = "MENUS";
            UI.Menus.LoadContent();
            GC.Collect();
            MelradexGame.ContentLoadString = "PROGRESSION";
            Progression.LoadContent();

            GC.Collect();
            Menu3DManager.DeferredRender = true;
            MelradexGame.ContentLoadString = "COLLISIONS";
            new CarCollisions();
            GC.Collect();
            MelradexGame.ContentLoadString = "BOT";
            CarBot.LoadContent();
            GC.Collect();
            MelradexGame.ContentLoadString = "UI";
            UI.LoadContent();
            GC.Collect();
            MelradexGame.ContentLoadString = "Camera";
            CameraStockCar.Init();
            GC.Collect();
            MelradexGame.ContentLoadString = "DRAFTING";
            Drafting.LoadContent();
            GC.Collect();
            MelradexGame.ContentLoadString = "SKIDMARKS";
            Skidmarks.LoadContent();
            GC.Collect();
            MelradexGame.ContentLoadString = "TOWER";
            CounterTower.LoadContent(finalCarEffect);
            GC.Collect();
            MelradexGame.ContentLoadString = "TACHOMETER";
            Tachometer.LoadContent(finalCarEffect);
            GC.Collect();
            MelradexGame.ContentLoadString = "UPDATE THREADS";
            // Passes the camera update that CameraStockCar.Init prepared a few stages earlier.
            UpdateThread.LoadContent(CameraStockCar.Update);

            GC.Collect();
            ///Only call this after all updatable/drawables are loaded
            MelradexGame.ContentLoadString = "LOAD SAVED DATA";
            SaveLoad.Load();
            GC.Collect();

            MelradexGame.ContentLoadString = "MUSIC";
            var soundNames = new List<string>();
            soundNames.Add("01-GreenDaze");
            soundNames.Add("02-Throwdown");
            soundNames.Add("03-WhatsItToYaPunk");
            soundNames.Add("04-Rockytop");
            soundNames.Add("05-SkinnyLeonard");
            soundNames.Add("06-PurpleRider");
            CarAudio.LoadContent(soundNames);

            MelradexGame.ContentLoadString = "START RACE";
            // Starts the demo race last, once race logic, UI, saved data and audio are all loaded.
            RaceLogic.Instance.StartRaceDemo();

            CarIcons.PlayerIconMustBeRedrawn = true;

            GC.Collect();

            // Any exception thrown above leaves this flag false.
            MelradexGame.ContentLoadFinished = true;
        }
    }
}
