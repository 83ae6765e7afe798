/*
 * Game-specific controller handling built on InputV3. The constructor hands the base class two
 * static callbacks: one for when a controller is found, which opens the main menu and queues the
 * avatar player update, and one for each button press or release. Per frame, Update waits until
 * the crowd, car numbers and menus are ready. It then either feeds menu navigation or eases the
 * camera control value toward the shoulder buttons, and finally writes steering, brake and
 * throttle into the player car's wanted input. The instance is stored in Statics.input, which
 * other code reads for the player index.
 */
using System;
using Melradex;
using Melradex.CarTrack;
using Melradex.Menus3D;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;

namespace StockCar
{
    public class Input : InputV3
    {
        /// <summary>
        /// Moves toward -1 while the left shoulder is held, toward 1 while the right is held, and
        /// toward 0 when neither is held.
        /// </summary>
        public float CameraControlValue;

        public Input()
            : base(endFindPadCB, ButtonActionCB)
        {
        }

        private static void endFindPadCB(GameTime gameTime)
        {
            UI.Menus.CallMainMenu();

            Statics.LaunchPlayerFoundCallback();
        }

        /// <summary>
        /// Handled in priority order, and each level stops the others. The upsell screen takes
        /// every event, and only a Y press opens the marketplace. An active 3D menu comes next,
        /// then gameplay prompts, then the Back and Start presses. Releases reach none of the cases
        /// in the final switch.
        /// </summary>
        private static void ButtonActionCB(GameTime gameTime, Buttons b, PressOrRelease pressOrRelease)
        {
            if (UI.ShowingUpSell)
            {
                if (b == Buttons.Y && pressOrRelease == PressOrRelease.Press)
                {
                    Melradex.Utils.ShowMarketPlace_DontRaiseException(Statics.input.playerIndex);
                }
                return;
            }
                    
            if (Menu3DManager.Instance.Active)
            {
                Menu3DManager.Instance.HandleInput(b, pressOrRelease);
                return;
            }

            if (GameplayPrompt.HandleInput(b, pressOrRelease))
                return;

            if (pressOrRelease == PressOrRelease.Press)
                switch (b)
                {
                    case Buttons.LeftStick:
                    case Buttons.B:
                    case Buttons.Y:
                        break;
                    case Buttons.Back:
                        UI.Menus.CallConfirmQuitMenu(true);
                        break;
                    case Buttons.Start:
                        UI.Menus.CallPauseMenu();
                        break;
                }
        }

        public override void Update(GameTime gameTime)
        {
            // Returns before base.Update, so no pad state is read until these assets are ready.
            if (!AvatarCrowd.Ready || !CarNumber.Ready)
                return;

            if (!Menu3DManager.ReadyForInput)
                return;

            base.Update(gameTime);

            if (!PadIndexFound)
                return;

            if (UI.ShowingUpSell)
                return;

            if (Menu3DManager.Instance.Active)
            {
                Menu3DManager.Instance.HandleInput(MergeSticks(StickLeft, DPad));
                return;
            }

            int camChangeDir = 0;

            camChangeDir = isPressedV3(Buttons.LeftShoulder) ? 
                -1 : isPressedV3(Buttons.RightShoulder) ? 1 : 0;

            bool shouldContribute;

            // The left shoulder wins when both shoulders are held.
            switch (camChangeDir)
            {
                case -1:
                    shouldContribute = Math.Abs(CameraControlValue) > -0.999f;
                    break;
                case (0):
                    shouldContribute = Math.Abs(CameraControlValue) > 0.001f;
                    break;
                default:
                    shouldContribute = CameraControlValue < 0.999f;
                    break;
            }

            if (shouldContribute)
            {
                var prev = CameraControlValue;
                // Each contributing frame moves the value 0.2 toward the target and clamps it to
                // [-1, 1]: holding right from 0 gives 0.2, 0.4 … 1.0. A step that crosses zero
                // snaps to 0. For example, 0.1 with no shoulder held would become -0.1 and is set
                // to 0 instead.
                CameraControlValue =
                    MathHelper.Clamp(CameraControlValue + 0.1f * Math.Sign(camChangeDir - CameraControlValue) * 2f,
                        -1f, 1f);
                if (Math.Sign(prev) != 0 && Math.Sign(prev) != Math.Sign(CameraControlValue))
                    CameraControlValue = 0f;
            }

            if (Car.PlayerCar0.IsBot || !MelradexGame.UpdateGameplay)
                return;

            if (MelradexGame.Instance.Camera.DoHandleInput)
            {
                Car.PlayerCar0.WantedInput.Steer = StickLeft.X;
                Car.PlayerCar0.WantedInput.SteerDigital = DPad.X;
            }

            // A trigger is used only when the camera is not handling input and the trigger is
            // above zero. Otherwise the X button gives full braking (1) or none (0).
            Car.PlayerCar0.WantedInput.Brakes = !MelradexGame.Instance.Camera.DoHandleInput && Triggers.X > 0.0f ?
                Melradex.Utils.clampRatio(Triggers.X) : isPressedV3(Buttons.X) ? 1 : 0;

            Car.PlayerCar0.WantedInput.Throttle = !MelradexGame.Instance.Camera.DoHandleInput && Triggers.Y > 0.0f ?
               Melradex.Utils.clampRatio(Triggers.Y) : isPressedV3(Buttons.A) ? 1 : 0;

            // Square-root response curve that keeps the stick's sign: a stick value of 0.25 steers
            // 0.5, and -0.25 steers -0.5.
            Car.PlayerCar0.WantedInput.Steer =
                Math.Sign(StickLeft.X) * (float)Math.Sqrt(Math.Abs(StickLeft.X));
            Car.PlayerCar0.WantedInput.SteerDigital = DPad.X;
        }
    }
}
