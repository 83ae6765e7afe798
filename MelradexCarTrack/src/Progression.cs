/*
 * Tracks which car models are unlocked and which race each locked one demands. Each car index
 * pairs an unlock flag with a LockCondition. CheckNewCarJustUnlocked compares the current race
 * settings with each locked car's condition, then unlocks and saves the first match.
 * LaunchChallenge copies the selected car's condition into the race settings and starts that race.
 * Each locked car also gets a 3D menu panel whose text comes from its condition and is drawn in
 * two columns by PreRenderCallback.
 */
using System;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Melradex.CarTrack
{
    public class Progression
    {
        // flag[i] true = car is unlocked
        bool[] isUnlocked;
        LockCondition[] conditions;
        /// <summary>
        /// Race setup a locked car requires. Level, LapCountIndex, Difficulty and CautionFlags hold
        /// the same values as the matching race settings, but StartPosIndex is one lower than the
        /// grid-position setting.
        /// </summary>
        private struct LockCondition
        {
            public LockCondition(int level, int lapCountIndex, int startPosIndex, int difficulty, int cautionFlags)
            {
                this.AlwaysUnlocked = false;

                this.Level = level;
                this.LapCountIndex = lapCountIndex;
                this.StartPosIndex = startPosIndex;
                this.Difficulty = difficulty;
                this.CautionFlags = cautionFlags;
            }

            public LockCondition(bool alwaysUnlocked)
            {
                // Only true is accepted. AlwaysUnlocked makes CheckJustUnlocked return false
                // before any of the -1 fields are compared.
                if (!alwaysUnlocked) throw new Exception("must use the other constructor");

                this.AlwaysUnlocked = true;

                this.Level = -1;
                this.LapCountIndex = -1;
                this.StartPosIndex = -1;
                this.Difficulty = -1;
                this.CautionFlags = -1;
            }

            public bool CheckJustUnlocked()
            {
                // True only when every current setting equals this condition. Example: (1, 0, 2,
                // 1, 0) matches track 1, lap choice 0, grid setting 3, difficulty 1 and caution
                // flags 0.
                return !AlwaysUnlocked
                    && this.Level == RaceLogic.Instance.SettingRaceTrack.Value
                    && this.LapCountIndex == RaceLogic.Instance.SettingLapCount.Value
                    && this.StartPosIndex + 1 == RaceLogic.Instance.SettingGridPos.Value
                    && this.Difficulty == RaceLogic.Instance.SettingDifficulty.Value
                    && this.CautionFlags == RaceLogic.Instance.SettingCautionFlags.Value;
            }

            public void ApplySettings()
            {
                // Writes back exactly what CheckJustUnlocked compares, so a condition built with
                // the five-value constructor matches right after this call.
                RaceLogic.Instance.SettingRaceTrack.Value = this.Level;
                RaceLogic.Instance.SettingLapCount.Value = this.LapCountIndex;
                RaceLogic.Instance.SettingGridPos.Value = this.StartPosIndex + 1;
                RaceLogic.Instance.SettingDifficulty.Value = this.Difficulty;
                RaceLogic.Instance.SettingCautionFlags.Value = this.CautionFlags;
            }

            private readonly bool AlwaysUnlocked;
            private readonly int Level;
            private readonly int LapCountIndex;
            private readonly int StartPosIndex;
            private readonly int Difficulty;
            private readonly int CautionFlags;

            public static readonly string Title = "LOCKED";
            /// <summary>
            /// Left-column row labels. PreRenderCallback reads its lines by index, and the empty
            /// second line sits beside the track name.
            /// </summary>
            public static readonly string CommonPrompt = "WINNING PRIZE OF" + Utils.newLine + Utils.newLine
                + "RACE OF" + Utils.newLine
                + "START POSITION" + Utils.newLine
                + "DIFFICULTY" + Utils.newLine
                + "CAUTION FLAGS";

            public string ChallengePrompt
            {
                get
                {
                    return RoadTrack.TrackNamesUsableInSentences[this.Level] + Utils.newLine
                        + RaceLogic.lapCountChoices[this.LapCountIndex] + " LAPS" + Utils.newLine
                        + RaceLogic.StartPosChoices[this.StartPosIndex] + Utils.newLine
                        + RaceLogic.DifficultyNames[this.Difficulty] + Utils.newLine
                        + RaceLogic.CautionFlagNames[this.CautionFlags];
                }
            }
        }

        
        public static Progression Instance;

        public static void LoadContent()
        {
            Instance = new Progression(Car.NumberOfDifferentCarModels);
        }

        public void ResetWithLoadData(byte[] loadData)
        {
            // A nonzero byte unlocks car i. Cars past the end of loadData keep their current
            // flags, and loadData must not be longer than the car count.
            for (int i = 0; i < loadData.Length; i++)
            {
                this.isUnlocked[i] = loadData[i] > 0;
            }
        }
        public byte[] SaveData
        {
            get
            {
                var data = new byte[this.isUnlocked.Length];

                for (int i = 0; i < data.Length; i++)
                {
                    // One byte per car, in the layout ResetWithLoadData reads.
                    data[i] = (byte)(isUnlocked[i] ? 1 : 0);
                }
                return data;
            }
        }

        Melradex.Menus3D.Menu3DItem[] prompts;

        public void LaunchChallenge()
        {
            // Uses the car selected in the garage, so the race started is the one that car's
            // condition checks for.
            this.conditions[Garage.Selection].ApplySettings();
            Melradex.CarTrack.RaceLogic.Instance.StartRaceWithTransition(true);
        }

        public Progression(int numberOfCarModels)
        {
            // Index i is car model i's condition, so there must be at least as many entries as car
            // models. Entry 0 is a default struct with all fields zero and AlwaysUnlocked false;
            // it is never checked because car 0 starts unlocked.
            this.conditions = new LockCondition[] {
                new LockCondition(), // zero is unconditionally unlocked
                new LockCondition(0, 0, 1, 0, 0),
                new LockCondition(1, 0, 2, 1, 0),
                new LockCondition(2, 0, 2, 1, 0),
                new LockCondition(3, 1, 3, 1, 1),
                new LockCondition(0, 1, 3, 2, 1),
                new LockCondition(2, 1, 3, 2, 2),
                new LockCondition(3, 2, 3, 2, 2),
            };

            this.isUnlocked = new bool[numberOfCarModels];
            this.prompts = new Melradex.Menus3D.Menu3DItem[numberOfCarModels];
            this.isUnlocked[0] = true;

            for (int i = 0; i < numberOfCarModels; i++)
            {
                if (i == 0)
                {
                    this.isUnlocked[i] = true;
                }
                else
                {
                    this.isUnlocked[i] = false;
                    // The name is the title, two blank lines, then the five challenge lines.
                    // PreRenderCallback depends on this layout when it splits the name. Car 0 gets
                    // no panel, so prompts[0] stays null.
                    this.prompts[i] = new Melradex.Menus3D.Menu3DItem(-1,
                        LockCondition.Title
                        + Utils.newLine + Utils.newLine + Utils.newLine
                         + conditions[i].ChallengePrompt);
                    prompts[i].settings.RotateLeft = false;

                    prompts[i].settings.PosLeftMax = 0;
                    // Stretches panel height and depth 3.3 times to fit the eight text lines.
                    float factor = 3.3000002f;
                    prompts[i].settings.Height = (int)(prompts[i].settings.Height * factor);
                    prompts[i].settings.Scale.Z *= factor;
                    prompts[i].settings.CustomPreRenderCallback = PreRenderCallback;
                    prompts[i].settings.ColorOverridden = Vector3.One;
                    prompts[i].PositionY = 0.33f;
                }
            }
        }

        /// <summary>
        /// Counts newline characters, one less than the number of lines; a panel name gives 7.
        /// </summary>
        private static int CountLines(string s)
        {
            int nLines = 0;
            foreach (char c in s.ToCharArray())
            {
                if (c == Utils.newLineChar) nLines++;
            }
            return nLines;
        }

        public bool IsLocked(int carSpecID)
        {
            return !isUnlocked[carSpecID];
        }

        public int? CheckNewCarJustUnlocked()
        {
            // Unlocks at most one car per call, the lowest-indexed locked match, and saves at
            // once. Returns that index, or null when nothing matches.
            for (int i = 0; i < this.isUnlocked.Length; i++)
            {
                if (this.IsLocked(i) && this.conditions[i].CheckJustUnlocked())
                {
                    this.isUnlocked[i] = true;
                    SaveLoad.Save();
                    return i;
                }
            }
            return null;
        }

        private static void PreRenderCallback(Melradex.Menus3D.Menu3DItem myself)
        {
            myself.copyBorderTexture(true);

            int nLines = CountLines(myself.Name);

            var labelSplit = LockCondition.CommonPrompt.Split(Utils.newLineChar);
            var nameSplit = myself.Name.Split(Utils.newLineChar);

            for (int i = 0; i < nLines; i++)
            {
                var color = (i == 0) ? Color.Red : ((i == 1) ? Color.Gold : Color.White);
                // With seven line breaks, i runs 0 to 6. Row 0 shows the title and row i shows
                // CommonPrompt line i-1, so rows 1 to 6 cover its six lines.
                var label = (i == 0) ? LockCondition.Title : labelSplit[i - 1];

                var size = MelradexGame.Draw2D.Font.MeasureString(label);
                // Spreads rows over three line spacings around 55% of the height. With nLines 7,
                // row 0 sits 1.5 spacings above that point and row 6 about 1.07 below it.
                var linePosY = myself.settings.Height * (0.55f) + MelradexGame.Draw2D.Font.LineSpacing * 3 * ((i - nLines / 2f) / nLines);

                var textScale = 0.6f;

                var leftColumnWidth = myself.settings.Width * 0.4f;

                // Title and heading share the x at 40% of the width. Other labels start from 10%
                // of the width, shifted by half their scaled width.
                var x = ((i == 0 || i == 1) ? leftColumnWidth : myself.settings.Width * 0.1f + size.X * textScale / 2f);

                MelradexGame.Draw2D.DrawStringOutlined(
                    label, MelradexGame.Draw2D.Font,
                    new Vector2(x, linePosY), color, textScale, 2);

                if (i >= 2)
                {
                    // render goal to the right
                    var value = nameSplit[i + 1];
                    var valueSize = MelradexGame.Draw2D.Font.MeasureString(value);

                    MelradexGame.Draw2D.DrawStringOutlined(
                        value, MelradexGame.Draw2D.Font,
                        new Vector2(((i == 2) ? leftColumnWidth : myself.settings.Width / 2 + valueSize.X * textScale / 2f), linePosY),
                        Color.Gold, textScale, 2);
                }
            }
        }

        /// <summary>
        /// Starts below any frame number, so the first call draws.
        /// </summary>
        static int LastRenderedOnFrame = -1;
        public static bool DeferredRender = false;

        public static void RenderCallback(int callbackCode, float parentMenuTransition, float itemTransition, Vector3 selectedColor)
        {
            // Only the first call in a frame draws the locked panels; later calls in that frame do
            // nothing. The selected car's panel updates as selected.
            if (MelradexGame.CurrentFrame > LastRenderedOnFrame)
            {
                LastRenderedOnFrame = MelradexGame.CurrentFrame;

                // make the prompt for the selected car 100% visible
                for (int i = 0; i < Progression.Instance.prompts.Length; i++)
                {
                    if (Progression.Instance.prompts[i] != null && Progression.Instance.IsLocked(i))
                    {
                        Progression.Instance.prompts[i].Update(Garage.Selection == i);
                        Progression.Instance.prompts[i].DrawPass(Progression.Instance.prompts[i].Transition, 1, false);
                    }
                }
            }
        }

        /// <summary>
        /// Pre-renders every panel, locked or not, then restores the default render target and
        /// clears DeferredRender.
        /// </summary>
        public void PreRender()
        {
            for (int i = 0; i < Progression.Instance.prompts.Length; i++)
            {
                if (Progression.Instance.prompts[i] != null)
                {
                    Progression.Instance.prompts[i].PreRender();
                }
            }

            MelradexGame.Draw2D.Device.SetRenderTarget(null);
            DeferredRender = false;
        }
    }
}
