/*
 * Runs a race around the shared car list. It holds the race menu settings and the paint choices
 * for each car model, builds the starting grid, ranks the cars on each update, raises the green,
 * caution, white and checkered flags, and draws the countdown, the banners, the flags and the
 * split-time panel. The constructor stores the object in the static Instance, which other members
 * read back. Starting, demo and caution restarts only record a request in deferredReset, usually
 * from the midpoint callback of the FadeToBlack wipe, and CheckAndDoDeferredReset carries it out
 * later. Update fills splitInfoUpdate, SwitchBuffers copies it into splitInfoDraw, and
 * DrawTimeDiff reads only that copy.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Melradex;
using Melradex.Menus3D;
using Melradex.Extensions;

namespace Melradex.CarTrack
{
    public class RaceLogic
    {
        /////////////////////////////////////////////////////////////////////////
        // SECTION A : HARD CODED INFORMATION                                  //
        /////////////////////////////////////////////////////////////////////////
        public struct NameAndNumber
        {
            /// <summary>
            /// Number and Name are fixed once built, while the two decal indexes stay writable.
            /// </summary>
            public readonly int Number;
            public readonly string Name;
            public int DecalRoof;
            public int DecalHood;

            /// <summary>
            /// Leaves both decal indexes at 0.
            /// </summary>
            public NameAndNumber(int i, string n)
                : this(i, n, 0, 0)
            {
            }

            public NameAndNumber(int i, string n, int decalRoof, int decalHood)
            { Number = i; Name = n; DecalRoof = decalRoof; DecalHood = decalHood; }
        }

        /// <summary>
        /// A list position is the value stored in the matching setting. Code below tests
        /// SettingCautionFlags.Value &lt; 2 to mean any entry other than "NEVER", so the order of
        /// these entries matters.
        /// </summary>
        static readonly public List<string> DifficultyNames = new List<string>() { "EASY", "MEDIUM", "HARD" };
        static readonly public List<string> CautionFlagNames = new List<string>() { "OFTEN", "SELDOM", "NEVER" };
        //
        // Menu Settings
        //
        private Menu3DItemChoiceColor.CallbackColor[] settingPlayerColor;
        /// <summary>
        /// Each array holds one callback per car model, indexed by a car's Specs.ID. The
        /// constructor allocates them and the save and load members walk them.
        /// </summary>
        private Menu3DItemChoiceList.Callback[] settingPlayerNumber;
        private Menu3DItemChoiceList.Callback[] settingDecalRoof;

        /////////////////////////////////////////////////////////////////////////
        // SECTION B : INITIALIZATION METHODS                                  //
        /////////////////////////////////////////////////////////////////////////
        public static readonly int SizeOfSettingsInBytes = 5;
        /// <summary>
        /// The per-model record is one byte for the number, one byte for the roof decal, and then
        /// the colour that Storage.CopyAsBytes writes. ResetWithLoadData reads that colour back as
        /// a float, which takes the remaining four bytes of the six.
        /// </summary>
        public static readonly int SizeOfEachPaintCustomsInBytes = 6; // number, decal index, color
        //
        // Garage methods
        //
        public int? JustUnlockedCar = null;
        /// <summary>
        /// Each Value is a menu index, not the setting itself. Each one is saved as a single byte
        /// by SaveDataSettings, and LapCount and the grid code turn it into real numbers.
        /// </summary>
        public Menu3DItemChoice.Callback SettingGridPos = new Menu3DItemChoice.Callback();
        public Menu3DItemChoice.Callback SettingCautionFlags = new Menu3DItemChoice.Callback();
        public Menu3DItemChoice.Callback SettingDifficulty = new Menu3DItemChoice.Callback();
        public Menu3DItemChoice.Callback SettingLapCount = new Menu3DItemChoice.Callback();
        public Menu3DItemChoice.Callback SettingRaceTrack = new Menu3DItemChoice.Callback();

        /// <summary>
        /// SettingLapCount.Value indexes this list, so index 2 gives 15 laps. The largest entry
        /// equals MaxLaps.
        /// </summary>
        static public readonly List<int> lapCountChoices = new List<int>()
        {
            5, 10, 15, 20, 30, 40, 50, 99
        };
        //
        // Internal init
        //
        static public List<int> StartPosChoices = null;

        public static SpriteFont FontBig;

        /// <summary>
        /// Car.Items, Car.NumberOfDifferentCarModels, CarNumber.Textures, Decals.TexturesTop and
        /// the content manager must be ready before this runs. garageColors needs at least one
        /// entry per car model. The names list must have exactly one entry per car, with unique
        /// numbers and non-empty names, or the constructor throws NotSupportedException.
        /// </summary>
        public RaceLogic(bool rollingStart, float startSpeed, int startGear, Vector2 startRatioLow, Vector2 startRatioHigh, List <NameAndNumber> NamesAndNumbers,Color[] garageColors)
        {
            Instance = this;

            StartPosChoices = new List<int>() { 10, 20, 30, Car.Items.Count };
            settingPlayerColor = new Menu3DItemChoiceColor.CallbackColor[Car.NumberOfDifferentCarModels];
            settingPlayerNumber = new Menu3DItemChoiceList.Callback[Car.NumberOfDifferentCarModels];
            settingDecalRoof = new Menu3DItemChoiceList.Callback[Car.NumberOfDifferentCarModels];
            // set initial value by garagecolor
            for (int i = 0; i < Car.NumberOfDifferentCarModels; i++)
            {
                settingPlayerColor[i] = new Menu3DItemChoiceColor.CallbackColor();
                settingPlayerNumber[i] = new Menu3DItemChoiceList.Callback(CarNumber.Textures);
                settingDecalRoof[i] = new Menu3DItemChoiceList.Callback(Decals.TexturesTop);
                // Value indexes CarNumber.Textures through GarageNumber, so model 0 defaults to
                // texture 1, model 1 to texture 2, and so on.
                settingPlayerNumber[i].Value = i + 1;
                settingPlayerColor[i].ValueColor = garageColors[i];
                settingDecalRoof[i].Value = 0;
            }
            this.NamesAndNumbers = new List<NameAndNumber>(NamesAndNumbers.Count);
            int iDecal = 0;
            foreach (NameAndNumber nn in NamesAndNumbers)
            {
                // The conditional runs only one branch, so iDecal advances only for entries whose
                // number is not 3. Those entries cycle through the roof decals: with 4 decals they
                // get 0, 1, 2, 3, 0 in turn, while car 3 always gets index 9 and skips no slot.
                // The hood decal is set to -1 for every entry.
                this.NamesAndNumbers.Add(new NameAndNumber(nn.Number, nn.Name, nn.Number == 3 ? 9 : iDecal++ % Decals.TexturesTop.Length, -1));
            }

            // The ranking code treats list positions and car IDs as interchangeable, so the counts
            // must match.
            if (this.NamesAndNumbers.Count != Car.Items.Count)
                throw new NotSupportedException();

            // Checks every pair once, rejecting repeated numbers and any empty name.
            for (int i = 0; i < this.NamesAndNumbers.Count - 1; ++i)
                for (int j = i + 1; j < this.NamesAndNumbers.Count; ++j)
                    if (this.NamesAndNumbers[i].Number == this.NamesAndNumbers[j].Number || this.NamesAndNumbers[i].Name.Length == 0 || this.NamesAndNumbers[j].Name.Length == 0)
                        throw new NotSupportedException();

            TimeDiffBG = MelradexGame.ContentManager.Load<Texture2D>("Textures/timeDiffBG");

            this.hasRollingStart = rollingStart;
            // Rolling-start data exists only when a rolling start was asked for. The timer is
            // always created, but RollingStart also requires hasRollingStart, so the timer alone
            // has no effect.
            if (this.HasRollingStart)
                RollingStartInfo = new RollingStartInfoT(startGear, startSpeed, startRatioLow, startRatioHigh);
            this.rStartTimer = new GameplayTimer(RaceLogic.RollingStartWait);
            //
            // Assorted
            //
            this.digits = new string[MaxLaps + 1];
            for (int i = 0; i < this.digits.Length; ++i)
                this.digits[i] = i.ToString("0");

            StringRollingStartSize = MelradexGame.Draw2D.FontTitle.MeasureString(StringRollingStart);
            StringCautionFlagSize = MelradexGame.Draw2D.FontTitle.MeasureString(StringCautionFlag);
            StringLastLapSize = MelradexGame.Draw2D.FontTitle.MeasureString(StringLastLap);
            StringWarningNoCautionSize = MelradexGame.Draw2D.FontTitle.MeasureString(StringWarningNoCaution);


            this.sortedIndexes = new List<int>(Car.Items.Count);
            //
            // Init flags.
            //
            // caution equals to yellow flag
            this.flags = new FlagAnimated[4];
            this.flagLifeTimes = new double[this.flags.Length];
            this.flagLifeTimes[RaceLogic.yellowFlag] = 6d;
            this.flagLifeTimes[RaceLogic.greenFlag] = 3d;
            this.flagLifeTimes[RaceLogic.checkeredFlag] = 10d;
            this.flagLifeTimes[RaceLogic.whiteFlag] = 2d;

            int flagSize = 250;

            this.flags[RaceLogic.yellowFlag] = new FlagAnimated(MelradexGame.ContentManager.Load<Texture2D>("Textures/YellowFlag"), this.flagLifeTimes[RaceLogic.yellowFlag], flagSize, flagSize);
            this.flags[RaceLogic.greenFlag] = new FlagAnimated(MelradexGame.ContentManager.Load<Texture2D>("Textures/GreenFlag"), this.flagLifeTimes[RaceLogic.greenFlag], flagSize, flagSize);
            // The checkered flag is 1.5 times the size, 375 px against 250 px. It is also kept in
            // CheckeredFlag so RaiseFlag can draw the finishing position on it.
            CheckeredFlag = new FlagAnimatedWithLabel(MelradexGame.ContentManager.Load<Texture2D>("Textures/CheckeredFlag"), this.flagLifeTimes[RaceLogic.checkeredFlag], flagSize * 3 / 2, flagSize * 3 / 2);
            this.flags[RaceLogic.checkeredFlag] = CheckeredFlag;
            this.flags[RaceLogic.whiteFlag] = new FlagAnimated(MelradexGame.ContentManager.Load<Texture2D>("Textures/WhiteFlag"), this.flagLifeTimes[RaceLogic.whiteFlag], flagSize, flagSize);
            //
            // Init transitions
            //
            this.stateMustSFXRollingStart = false;

            // 0.4 s for each half of the black wipe that hides every race reset.
            this.FadeToBlack = new Transition(0.4d);

            // The update buffer starts with both neighbour IDs at -1, meaning no car ahead and no
            // car behind. The draw buffer uses the default constructor and starts with zeros until
            // the first SwitchBuffers.
            this.splitInfoUpdate = new SplitInfo(true);
            this.splitInfoDraw = new SplitInfo();
            this.messageRatio = new RatioAutoUpdateNoCycle(3f);

            this.ShowingResults = false;
            FontBig = MelradexGame.ContentManager.Load<SpriteFont>("Fonts/fontBIG");
        }

        /////////////////////////////////////////////////////////////////////////
        // SECTION C : READ - WRITE SETTINGS                                   //
        /////////////////////////////////////////////////////////////////////////

        public byte[] SaveDataSettings
        {
            get
            {
                // The byte order here must match the reads in ResetWithLoadData: garage choice,
                // grid position, caution flags, difficulty, lap count. That is
                // SizeOfSettingsInBytes = 5 bytes.
                return new []
                {
                    (byte)Garage.Choice,
                    (byte)this.SettingGridPos.Value,
                    (byte)this.SettingCautionFlags.Value,
                    (byte)this.SettingDifficulty.Value,
                    (byte)this.SettingLapCount.Value
                };
            }
        }
        public byte[] SaveDataPaintCustoms
        {
            get
            {
                // Each model takes SizeOfEachPaintCustomsInBytes bytes in a row. CopyAsBytes
                // returns the next write position through offset, which keeps the loop aligned.
                byte[] ret = new byte[SizeOfEachPaintCustomsInBytes * Car.NumberOfDifferentCarModels];
                int offset = 0;
                for (int i = 0; i < Car.NumberOfDifferentCarModels; i++)
                {
                    ret[offset++] = (byte)this.settingPlayerNumber[i].Value;
                    ret[offset++] = (byte)this.settingDecalRoof[i].Value;
                    Storage.CopyAsBytes(this.settingPlayerColor[i].Value, ret, offset, out offset);
                }
                return ret;
            }
        }

        /// <summary>
        /// settings must hold at least 5 bytes, and paintCustoms at least 6 bytes per car model.
        /// Both are read in the exact order the SaveData properties wrote them. The grid, caution,
        /// difficulty and lap values are stored straight back as menu indexes.
        /// </summary>
        public void ResetWithLoadData(byte[] settings, byte[] paintCustoms)
        {
            Garage.ValidatedChoice(settings[0]);
            this.SettingGridPos.Value = settings[1];
            this.SettingCautionFlags.Value = settings[2];
            this.SettingDifficulty.Value = settings[3];
            this.SettingLapCount.Value = settings[4];
            int offset = 0;
            for (int i = 0; i < Car.NumberOfDifferentCarModels; i++)
            {
                this.settingPlayerNumber[i].Value = paintCustoms[offset++];
                this.settingDecalRoof[i].Value = paintCustoms[offset++];
                // ReadFromBytes moves offset past the float, so the next model starts at the next
                // 6-byte boundary.
                this.settingPlayerColor[i].Value = Storage.ReadFromBytes<float>(paintCustoms, offset, out offset);
            }
        }

        /// <summary>
        /// Builds display strings in the same order as lapCountChoices, so a menu index means the
        /// same thing in both lists.
        /// </summary>
        public static List<string> LapCountChoices
        {
            get
            {
                List<string> o = new List<string>();
                foreach (int i in RaceLogic.lapCountChoices)
                    o.Add(i.ToString("0"));
                return o;
            }
        }

        public int LapCount { get { return RaceLogic.lapCountChoices[this.SettingLapCount.Value]; } }


        public static List<string> StartPosChoicesStrings
        {
            get
            {
                // "RANDOM" takes index 0. The rest are shifted by one: setting value k picks
                // StartPosChoices[k - 1], which is how CheckAndDoDeferredReset decodes it.
                List<string> o = new List<string>() { ("RANDOM") };
                foreach (int i in RaceLogic.StartPosChoices)
                    o.Add(i.ToString());
                return o;
            }
        }

        /////////////////////////////////////////////////////////////////////////
        // SECTION D : READ ONLY ACCESS                                        //
        /////////////////////////////////////////////////////////////////////////

        public int CarAtRank(int rank) { return sortedIndexes[rank]; }

        public bool HasRollingStart { get { return this.hasRollingStart; } }
        /// <summary>
        /// True only during the countdown of a race that uses a rolling start. Ranking, the green
        /// flag and caution checks wait for it to end.
        /// </summary>
        public bool RollingStart { get { return this.hasRollingStart && this.rStartTimer.Started; } }
        public bool CautionFlagOut { get { return this.stateCautionFlagOut; } }

        /// <summary>
        /// True while the sliding banner moves across the screen. StartRaceWithTransition forces it
        /// to finish.
        /// </summary>
        public bool PlayingMessage { get { return !this.messageRatio.Finished; } }
        public bool PlayingFadeToBlack { get { return this.FadeToBlack.Playing; } }

        public double RaceStartTime { get { return this.raceStartTime; } }

        /////////////////////////////////////////////////////////////////////////
        // SECTION E : ADD PRIVATE FUNCTIONALITY                               //
        /////////////////////////////////////////////////////////////////////////

        public float RollRatioLow { get { return MathHelper.Lerp(this.RollingStartInfo.RatioLow.X, this.RollingStartInfo.RatioLow.Y, this.rStartTimer.ElapsedRatio); } }
        /// <summary>
        /// Like RollRatioLow, this slides from the X component to the Y component of its vector as
        /// the rolling-start timer runs. With a range of (0.2, 0.8), half the wait gives 0.5.
        /// </summary>
        public float RollRatioHigh { get { return MathHelper.Lerp(this.RollingStartInfo.RatioHigh.X, this.RollingStartInfo.RatioHigh.Y, this.rStartTimer.ElapsedRatio); } }

        private static readonly int greenFlag = 0;
        private static readonly int yellowFlag = 1;
        private static readonly int checkeredFlag = 2;
        private static readonly int whiteFlag = 3;

        private bool hasRollingStart;
        public FlagAnimatedWithLabel CheckeredFlag;

        /// <summary>
        /// Race-state flags. CheckAndDoDeferredReset sets the green-flag request and clears the
        /// other five on every reset. UpdateFlags and UpdateRanks set them during the race.
        /// </summary>
        private bool stateMustRaiseGreenFlag = false;
        private bool stateCautionFlagOut = false;
        private bool stateMustRestart = false;
        private bool stateMustSFXRollingStart = false;
        private bool statePlayerLastLap = false;
        private bool stateRaceFinished = false;

        private double[] flagLifeTimes;
        private const double RollingStartWait = 6d;
        private double raceStartTime;
        private GameplayTimer rStartTimer;

        private FlagAnimated[] flags;

        public Transition FadeToBlack;

        private RatioAutoUpdateNoCycle messageRatio;

        private List<int> sortedIndexes;

        static private readonly string StringRollingStart = "ROLLING   START";
        static private readonly string StringCautionFlag = "CAUTION   FLAG";
        static private readonly string StringLastLap = "FINAL   LAP";
        static private readonly string StringWarningNoCaution = "NO CAUTION FLAG !";
        private readonly Vector2 StringRollingStartSize;
        private readonly Vector2 StringCautionFlagSize;
        private readonly Vector2 StringLastLapSize;
        private readonly Vector2 StringWarningNoCautionSize;

        /// <summary>
        /// Holds MaxLaps + 1 entries.
        /// </summary>
        private readonly string[] digits;

        static public readonly int MaxLaps = 99;

        ////////////////////////////////////
        private RollingStartInfoT RollingStartInfo;
        private struct RollingStartInfoT
        {
            public readonly int gear;
            public readonly float speed;
            public readonly Vector2 RatioLow;
            public readonly Vector2 RatioHigh;

            public RollingStartInfoT(int g, float s, Vector2 l, Vector2 h)
            {
                this.gear = g;
                this.speed = s;
                this.RatioLow = l;
                this.RatioHigh = h;
            }
        }

        /// <summary>
        /// Plays the matching sound. For the checkered flag it also labels the flag with the
        /// player's finishing place. It then hides every other flag, so each call leaves at most
        /// one flag rendering.
        /// </summary>
        private void RaiseFlag(int flag)
        {
            if (flag == RaceLogic.checkeredFlag)
                CarAudio.PlaySFX(CarAudio.SFXID.CheckeredFlag);
            else if (flag == RaceLogic.greenFlag)
                CarAudio.PlaySFX(CarAudio.SFXID.GreenFlag);
            else if (flag == RaceLogic.yellowFlag)
                CarAudio.PlaySFX(CarAudio.SFXID.CautionFlag);
            else if (flag == RaceLogic.whiteFlag)
                CarAudio.PlaySFX(CarAudio.SFXID.FinalLap);

            if (flag == checkeredFlag)
            {
                Color finishColor = Color.White;
                // Rank is zero-based, so the label shows the place starting from 1.
                int rank = Car.PlayerCar0.Rank + 1;

                if (rank == 1) finishColor = Color.Gold;
                else if (rank == 2) finishColor = Color.LightGray;
                else if (rank == 3) finishColor = new Color(206, 113, 76);

                string rankEnding = "th";
                // 11, 12 and 13 take "th". Otherwise the last digit decides: 1 gives "st", 2 gives
                // "nd", 3 gives "rd", so 21 becomes "21st" and 12 becomes "12th".
                if (rank != 11 && rank != 12 && rank != 13)
                {
                    int rankMod10 = rank % 10;
                    if (rankMod10 == 1) rankEnding = "st";
                    else if (rankMod10 == 2) rankEnding = "nd";
                    else if (rankMod10 == 3) rankEnding = "rd";
                }

                this.CheckeredFlag.DrawLabel(rank.ToString("0"), rankEnding, finishColor);
            }
            for (int i = 0; i < this.flags.Length; ++i)
                if (i != flag && this.flags[i].RenderThisFrame)
                    this.flags[i].RenderThisFrame = false;
            this.flags[flag].RenderThisFrame = true;
        }
        ////////////////////////////
     
        private struct SplitInfo
        {
            /// <summary>
            /// The IDs are car indexes, with -1 meaning no neighbour. The times are gaps in
            /// seconds, shown as positive numbers.
            /// </summary>
            public int IDahead;
            public int IDbehind;
            public double Tahead;
            public double Tbehind;

            /// <summary>
            /// The argument is ignored. It exists only to reach a constructor that sets the IDs to
            /// -1.
            /// </summary>
            public SplitInfo(bool nothing)
            {
                IDahead = -1;
                IDbehind = -1;
                Tahead = 0d;
                Tbehind = 0d;
            }
        }

        private SplitInfo splitInfoUpdate;
        private SplitInfo splitInfoDraw;

        /// <summary>
        /// Copies all four fields, so the draw side always sees one whole update's values.
        /// </summary>
        public void SwitchBuffers()
        {
            this.splitInfoDraw.IDahead = this.splitInfoUpdate.IDahead;
            this.splitInfoDraw.IDbehind = this.splitInfoUpdate.IDbehind;
            this.splitInfoDraw.Tahead = this.splitInfoUpdate.Tahead;
            this.splitInfoDraw.Tbehind = this.splitInfoUpdate.Tbehind;
        }
        /// <summary>
        /// Set by each constructor call, so the most recently built RaceLogic is the one other
        /// members use.
        /// </summary>
        static public RaceLogic Instance;
        public readonly List<NameAndNumber> NamesAndNumbers;

        ///////////////////////
        // Race Director Stuff

        public enum GaragePaintShop { None, Garage, PaintShop }

        public bool ShowingResults;
        public GaragePaintShop GarageOrPaintShop;
        public int LapsFinishedFirstByPlayer;
        public bool ShowingGarageOrPaintShop { get { return this.GarageOrPaintShop != GaragePaintShop.None; } }
        public bool ShowingAnySpecialScreen { get { return this.ShowingResults || this.ShowingGarageOrPaintShop; } }

        /// <summary>
        /// These three return the settings of the model the player is driving now, so the menus
        /// edit whichever model PlayerCar0.Specs.ID names.
        /// </summary>
        public Menu3DItemChoiceColor.CallbackColor SettingPlayerColor()
        {
            return this.settingPlayerColor[Car.PlayerCar0.Specs.ID];
        }
        public Menu3DItemChoiceList.Callback SettingPlayerNumber()
        {
            return this.settingPlayerNumber[Car.PlayerCar0.Specs.ID];
        }
        public Menu3DItemChoiceList.Callback SettingDecalRoof()
        {
            return this.settingDecalRoof[Car.PlayerCar0.Specs.ID];
        }
        public Texture2D GarageColor(int specID) { return this.settingPlayerColor[specID].TextureColor; }
        /// <summary>
        /// The stored values index the texture arrays directly, so loaded values must be within
        /// those arrays' bounds.
        /// </summary>
        public Texture2D GarageNumber(int specID) { return CarNumber.Textures[this.settingPlayerNumber[specID].Value]; }
        public Texture2D GarageDecalTop(int specID) { return Decals.TexturesTop[this.settingDecalRoof[specID].Value]; }
        private Texture2D TimeDiffBG;

        /// <summary>
        /// Runs a black left-to-right wipe through Off, TransIn, WaitingMiddle and TransOut. The
        /// callback passed to Initiate runs once, when the screen is fully covered.
        /// </summary>
        public class Transition
        {
            private State state;
            private enum State { Off, TransIn, WaitingMiddle, TransOut }

            public bool Playing { get { return this.state != State.Off; } }

            private float ratio;
            private double transHalfTime;
            /// <summary>
            /// Invoked from Update at the midpoint of the wipe.
            /// </summary>
            private Threading.ThreadTaskDelegate CB;

            public Transition(double transHalfTime)
            {
                this.state = State.Off;
                this.transHalfTime = transHalfTime;
            }

            /// <summary>
            /// Restarts the wipe from the beginning and replaces the callback, even if a wipe is
            /// already playing.
            /// </summary>
            public void Initiate(Threading.ThreadTaskDelegate CB)
            {
                this.CB = CB;
                this.state = State.TransIn;
                this.ratio = 0f;
            }

            public void Update()
            {
                if (this.state == State.Off)
                    return;
                if (this.state == State.WaitingMiddle)
                {
                    // While waiting, ratio climbs from 1 to 2 at three times the speed. With a
                    // half time of 0.4 s, the screen stays fully black for about 0.133 s.
                    this.ratio += (float)MelradexGame.gameTime.ElapsedGameTime.TotalSeconds / ((float)this.transHalfTime / 3f);
                    if (this.ratio >= 2f)
                    {
                        this.ratio = 1f;
                        this.state = State.TransOut;
                    }
                }
                else
                    this.ratio += (float)MelradexGame.gameTime.ElapsedGameTime.TotalSeconds / (float)this.transHalfTime * (this.state == State.TransIn ? 1 : -1);

                if (this.state == State.TransIn && this.ratio > 1f)
                {
                    this.ratio = 1f;
                    this.state = State.WaitingMiddle;
                    // The callback runs inside Update, after the state has changed, so a callback
                    // that calls Initiate again restarts the wipe.
                    this.CB();
                }
                if (this.state == State.TransOut && this.ratio < 0f)
                {
                    this.ratio = 0f;
                    this.state = State.Off;
                }
            }

            public void Draw()
            {
                if (this.Playing)
                {
                    Rectangle R = new Rectangle(0, 0, 0, MelradexGame.Draw2D.Device.Viewport.Height);
                    if (this.state != State.TransOut)
                    {
                        // During WaitingMiddle the ratio passes 1, so clampRatio is applied to the
                        // width.
                        R.Width = (int)(MelradexGame.Draw2D.Device.Viewport.Width * this.ratio.clampRatio());
                    }
                    else
                    {
                        // On the way out the black area stays on the right edge and shrinks: at
                        // ratio 0.25 it starts at 75% of the width and covers the last 25%.
                        R.X = (int)(MelradexGame.Draw2D.Device.Viewport.Width * (1f - this.ratio));
                        R.Width = MelradexGame.Draw2D.Device.Viewport.Width - R.X;
                    }
                    MelradexGame.Draw2D.SpriteBatch.Draw(MelradexGame.Draw2D.BlankTex, R, Color.Black);
                }
            }
        }
        ////////////////////////////

        private bool? deferredReset = null;
        /// <summary>
        /// deferredReset is null when no reset is waiting, true for a reset at the start of a race,
        /// and false for a restart after a caution. This field records whether the start-of-race
        /// reset also turns off the 3D menus.
        /// </summary>
        private bool deferredResetHideMenus;
        /// <summary>
        /// When set, the next CheckAndDoDeferredReset loads the track chosen in SettingRaceTrack,
        /// whether or not a reset is waiting.
        /// </summary>
        public bool DeferredSwitchLevelOnly;

        /// <summary>
        /// Carries out the reset that ResetWorld recorded. A start of race switches the track,
        /// shuffles a new grid and resets every car to lap -1. A caution restart resets every car
        /// to the player's current lap and keeps the race clock. Both clear the race-state flags,
        /// ask for a green flag, restart the rolling-start timer and clear the flags.
        /// </summary>
        public void CheckAndDoDeferredReset()
        {
            if (this.DeferredSwitchLevelOnly)
            {
                this.DeferredSwitchLevelOnly = false;
                RoadTrack.SwitchCurrent(RaceLogic.Instance.SettingRaceTrack.Value);
            }

            if (!this.deferredReset.HasValue)
                return;

            this.stateMustSFXRollingStart = true;
            bool startOfRace = this.deferredReset.Value;
            this.GarageOrPaintShop = GaragePaintShop.None;
            MelradexGame.Instance.Camera.UseLessFOV = false;

            CarBot.Reset();
            Drafting.Reset();

            this.rStartTimer.Restart();
            this.messageRatio.Reset();

            // After a caution every car is reset to the player's lap, which puts the field back on
            // the same lap.
            int lap = startOfRace ? -1 : Car.PlayerCar0.Lap;

            if (startOfRace)
            {
                RoadTrack.SwitchCurrent(RaceLogic.Instance.SettingRaceTrack.Value);

                if (this.deferredResetHideMenus)
                    Melradex.Menus3D.Menu3DManager.Instance.Active = false;

                this.sortedIndexes.Clear();
                // Inserting each car at a random index from 0 to the current count builds a
                // uniformly shuffled order. Both player IDs are left out here, and only PlayerCar0
                // is inserted afterwards.
                foreach (Car c in Car.Items)
                    if (c.ID != Car.PlayerCarIDs.X && c.ID != Car.PlayerCarIDs.Y)
                        this.sortedIndexes.Insert(Utils.Random.Next(this.sortedIndexes.Count + 1), c.ID);
                // A grid setting of 0 places the player at random. Otherwise setting k places the
                // player at StartPosChoices[k - 1] - 1: setting 2 gives index 19, which is 20th on
                // the grid.
                this.sortedIndexes.Insert(this.SettingGridPos.Value == 0 ? Utils.Random.Next(this.sortedIndexes.Count + 1) : RaceLogic.StartPosChoices[this.SettingGridPos.Value - 1] - 1, Car.PlayerCar0.ID);

                // Ranks follow the grid order until UpdateRanks takes over.
                for (int i = 0; i < this.sortedIndexes.Count; ++i)
                    Car.Items[this.sortedIndexes[i]].Rank = i;
            }

            foreach (Car c in Car.Items)
                c.Reset(startOfRace, lap);

            if (startOfRace)
            {
                this.LapsFinishedFirstByPlayer = 0;
                Skidmarks.Reset();
            }
            this.stateMustRaiseGreenFlag = true;
            this.stateCautionFlagOut = false;
            this.stateMustRestart = false;
            this.statePlayerLastLap = false;
            this.stateRaceFinished = false;
            if (startOfRace)
                this.raceStartTime = MelradexGame.gameTime.TotalGameTime.TotalSeconds;
            foreach (FlagAnimated f in this.flags)
                f.Reset();
            this.deferredReset = null;
        }

        /// <summary>
        /// RestartAfterCaution, StartRaceGameplay and StartRaceDemo only store a request. The
        /// actual reset happens at the next CheckAndDoDeferredReset.
        /// </summary>
        private void RestartAfterCaution()
        {
            ResetWorld(false, false);
        }

        public void StartRaceGameplay()
        {
            ResetWorld(true, true);
        }

        public void StartRaceDemo()
        {
            ResetWorld(true, false);
        }

        /// <summary>
        /// Cuts off any sliding banner, then starts the wipe. The reset request is stored only at
        /// the wipe's midpoint, while the screen is black.
        /// </summary>
        public void StartRaceWithTransition(bool startOfRace)
        {
            this.messageRatio.SetFinished();
            if (startOfRace)
                this.FadeToBlack.Initiate(StartRaceGameplay);
            else
                this.FadeToBlack.Initiate(RestartAfterCaution);
        }

        private void ResetWorld(bool startOfRace, bool deferredResetHideMenus)
        {
            this.deferredReset = startOfRace;
            this.deferredResetHideMenus = deferredResetHideMenus;
        }

        public void DrawTransitionFadeToBlack()
        {
            this.FadeToBlack.Draw();
        }

        /// <summary>
        /// Draws nothing in demo mode or while the results, garage or paint shop screen is shown.
        /// transition slides the split panel in from above the screen.
        /// </summary>
        public void Draw2DUI(float transition)
        {
            if (Menu3DManager.Instance.ModeDemo)
                return;
            if (Instance.ShowingAnySpecialScreen)
                return;

            Viewport vp = MelradexGame.Draw2D.Device.Viewport;
            Point screenSize = new Point(vp.Width, vp.Height);
            this.DrawTimeDiff(transition);
            this.DrawFlags(screenSize);
            this.DrawRaceInfoTextual(screenSize);
        }

        /// <summary>
        /// Every flag gets the same anchor: the horizontal centre, 65 px below a point 20% down the
        /// screen.
        /// </summary>
        private void DrawFlags(Point screenSize) { foreach (FlagAnimated f in this.flags) f.Draw2D(new Vector2(screenSize.X * 0.5f, screenSize.Y * 0.2f + 105f - 40f)); }

        private void DrawRaceInfoTextual(Point screenSize)
        {
            const float textBig = 1.5f;
            const SpriteFontOutlineType outline = SpriteFontOutlineType.EightFold;

            Color colorFG = Color.Black, colorBG = Color.White;

            if (this.RollingStart)
            {
                // n is the whole seconds left plus one: 4.3 s left shows "5". Only values below 10
                // are drawn.
                int n = (int)this.rStartTimer.RemainingSeconds + 1;
                if (n < 10)
                {
                    float firstHalfRatio = (this.rStartTimer.ElapsedRatio * 2f).clampRatio(); // 50% timer
                    // The digit stays hidden for the first half of the wait. After that its scale
                    // is the fractional second left, doubled when drawn: at 2.75 s left, "3" is
                    // drawn at scale 1.5 and shrinks to nothing as that second ends.
                    float scale = firstHalfRatio < 1f ? 0f : (float)(this.rStartTimer.RemainingSeconds - (int)this.rStartTimer.RemainingSeconds);
                    MelradexGame.Draw2D.DrawStringOutlined(
                        this.digits[n],
                        MelradexGame.Draw2D.FontTitle,
                        new Vector2(screenSize.X / 2, screenSize.Y * 2f / 5f),
                        colorBG,
                        scale * 2f,
                        outline);
                }
            }
            if (this.messageRatio.Ratio < 1f)
            {
                // Each banner moves from just off the left edge to just off the right edge as
                // messageRatio goes from 0 to 1. The offset is half the string width at scale 1.5.
                if (this.RollingStart)
                    MelradexGame.Draw2D.DrawStringOutlined(RaceLogic.StringRollingStart, MelradexGame.Draw2D.FontTitle, new Vector2(MathHelper.Lerp(-textBig * this.StringRollingStartSize.X / 2f,
                        screenSize.X + textBig * this.StringRollingStartSize.X / 2f,
                        this.messageRatio.Ratio), screenSize.Y / 2), colorBG, textBig, outline);
                if (this.flags[RaceLogic.yellowFlag].RenderThisFrame)
                    MelradexGame.Draw2D.DrawStringOutlined(RaceLogic.StringCautionFlag, MelradexGame.Draw2D.FontTitle, new Vector2(MathHelper.Lerp(-textBig * this.StringCautionFlagSize.X / 2f,
                        screenSize.X + textBig * this.StringCautionFlagSize.X / 2f,
                        this.messageRatio.Ratio), screenSize.Y / 2), Color.Gold, textBig, outline);
                if (this.statePlayerLastLap && !this.stateRaceFinished && this.messageRatio.Ratio < 1f)
                {
                    // Both last-lap lines use the position computed from the wider warning string,
                    // so they move together.
                    float x = MathHelper.Lerp(textBig * -this.StringWarningNoCautionSize.X / 2f,
                        screenSize.X + textBig * this.StringWarningNoCautionSize.X / 2f,
                        this.messageRatio.Ratio);
                    MelradexGame.Draw2D.DrawStringOutlined(RaceLogic.StringLastLap, MelradexGame.Draw2D.FontTitle, new Vector2(x, screenSize.Y / 2), colorBG, textBig, outline);
                    // The warning appears only when cautions are enabled. UpdateFlags never throws
                    // a caution during the player's last lap.
                    if (this.SettingCautionFlags.Value < 2)
                        MelradexGame.Draw2D.DrawStringOutlined(RaceLogic.StringWarningNoCaution, MelradexGame.Draw2D.FontTitle, new Vector2(x, screenSize.Y / 2 + textBig * this.StringLastLapSize.Y / 2f), Color.Red, textBig, outline);
                }
            }
        }

        /// <summary>
        /// Draws the player's icon in the centre, with the car ahead on the left and its gap in red
        /// with a minus sign, and the car behind on the right and its gap in green with a plus
        /// sign. Icons sit 17.5% of the screen width from the centre, with the times halfway
        /// between them and raised 5 px.
        /// </summary>
        private void DrawTimeDiff(float transition)
        {
            Vector2 basePos = Vector2.UnitX * MelradexGame.Draw2D.Device.Viewport.Width * 0.5f;
            // At transition 0 the panel's centre sits half its height above the screen. At 1 it
            // sits 10% down the screen.
            basePos.Y = MathHelper.Lerp(-TimeDiffBG.Height / 2, MelradexGame.Draw2D.Device.Viewport.Height * 0.1f, transition);
            Vector2 textHighlight = -Vector2.UnitY * 5f;
            float xspread = MelradexGame.Draw2D.Device.Viewport.Width * 0.175f;
            MelradexGame.Draw2D.SpriteBatch.Draw(this.TimeDiffBG, basePos, null, Color.White, 0f, new Vector2(TimeDiffBG.Width / 2, TimeDiffBG.Height / 2), 1f, SpriteEffects.None, 0f);
            CarIcons.Instance.Draw(basePos, Car.PlayerCarIDs.X);
            string s;
            if (this.splitInfoDraw.IDahead >= 0)
            {
                CarIcons.Instance.Draw(basePos - Vector2.UnitX * xspread, this.splitInfoDraw.IDahead);
                s = "-" + this.splitInfoDraw.Tahead.ToString("0.000");
                MelradexGame.Draw2D.DrawStringOutlined(s, MelradexGame.Draw2D.FontTitle, basePos - Vector2.UnitX * xspread / 2f + textHighlight, Color.Red, 0.5f, SpriteFontOutlineType.QuadCross);
            }
            if (this.splitInfoDraw.IDbehind >= 0)
            {
                CarIcons.Instance.Draw(basePos + Vector2.UnitX * xspread, this.splitInfoDraw.IDbehind);
                s = "+" + this.splitInfoDraw.Tbehind.ToString("0.000");
                MelradexGame.Draw2D.DrawStringOutlined(s, MelradexGame.Draw2D.FontTitle, basePos + Vector2.UnitX * xspread / 2f + textHighlight, new Color(50, 255, 64), 0.5f, SpriteFontOutlineType.QuadCross);
            }
        }

        public void Update()
        {
            // In demo mode only ranks and the wipe advance. No flags, cautions or split times are
            // computed.
            if (Menu3DManager.Instance.ModeDemo)
            {
                this.UpdateRanks();
                this.FadeToBlack.Update();
                return;
            }

            if (MelradexGame.UpdateGameplay)
            {
                this.UpdateFlags();
                this.FadeToBlack.Update();

                // Ranks stay frozen during a caution, a wipe or the rolling-start countdown, so
                // the grid order holds while cars are reset.
                if (!this.CautionFlagOut && !this.FadeToBlack.Playing && !this.RollingStart)
                    this.UpdateRanks();

                this.UpdateDiffSplit();
            }
            else
                this.FadeToBlack.Update();
        }

        /// <summary>
        /// Finds the player's neighbours in sortedIndexes and measures each gap at the last split
        /// the leading car of the pair has passed. A new gap is stored only if it is between 0 and
        /// 10 s. Otherwise the previous gap stays and only the ID changes.
        /// </summary>
        private void UpdateDiffSplit()
        {
            if (this.sortedIndexes.Count == 0)
                return;

            int iRank = Car.PlayerCar0.Rank;

            if (iRank > 0)
            {
                this.splitInfoUpdate.IDahead = this.sortedIndexes[iRank - 1];
                // If the player passed a split at 83.2 s and the car ahead passed it at 81.7 s, d
                // is -1.5 and the gap shown is 1.500.
                double d = ComputeTimeDiff(Car.PlayerCar0.ID, this.splitInfoUpdate.IDahead);
                if (d <= 0d && d > -10d)
                    this.splitInfoUpdate.Tahead = -d;
            }
            else
            {
                this.splitInfoUpdate.IDahead = -1;
                this.splitInfoUpdate.Tahead = 0d;
            }
            if (iRank < Car.Items.Count - 1)
            {
                this.splitInfoUpdate.IDbehind = this.sortedIndexes[iRank + 1];
                // The order is reversed here, so the measurement uses the split the car behind has
                // just passed and the player's earlier time there.
                double d = ComputeTimeDiff(this.splitInfoUpdate.IDbehind, Car.PlayerCar0.ID);
                if (d <= 0d && d > -10d)
                    this.splitInfoUpdate.Tbehind = -d;
            }
            else
            {
                this.splitInfoUpdate.IDbehind = -1;
                this.splitInfoUpdate.Tbehind = 0d;
            }
        }

        /// <summary>
        /// Returns id1's time at id0's latest split minus id0's own time there. It returns 0 when
        /// id0 has no valid split, and the caller accepts that 0 as a gap.
        /// </summary>
        private static double ComputeTimeDiff(int id0, int id1)
        {
            int i;
            double d0 = Car.Items[id0].GetCurrentSplitTimeInfo(out i);
            if (d0 < 0d || i < 0)
                return 0d;
            double d1 = Car.Items[id1].GetThisSplitTimeInfo(i);
            return d1 - d0;
        }

        private void UpdateFlags()
        {
            // Plays the rolling-start sound once after each reset, except in demo mode.
            if (this.stateMustSFXRollingStart)
            {
                this.stateMustSFXRollingStart = false;
                if (Menu3DManager.Instance.ModeDemo == false)
                    CarAudio.PlaySFX(CarAudio.SFXID.RollingStart);
            }

            if (this.stateMustRaiseGreenFlag && !this.RollingStart)
            {
                this.stateMustRaiseGreenFlag = false;
                // With 10 laps, a green flag follows any reset while the player's Lap is 8 or
                // less. On lap 9 it follows only if the player is in timing area 0.
                if (Car.PlayerCar0.Lap < this.LapCount - 1 || (Car.PlayerCar0.Lap == this.LapCount - 1 && Car.DisplayData.CurrentUpdate.CarInfos[Car.PlayerCarIDs.X].timingArea == 0))
                    this.RaiseFlag(greenFlag);
            }

            // A caution is possible only when no green flag is showing, no caution is already out,
            // the player is not on the last lap, there is no rolling start, and cautions are not
            // set to "NEVER".
            bool throwCaution = !(this.flags[RaceLogic.greenFlag].RenderThisFrame);
            throwCaution &= !this.CautionFlagOut;
            throwCaution &= !this.statePlayerLastLap;
            throwCaution &= !this.RollingStart;
            throwCaution &= this.SettingCautionFlags.Value < 2;

            // The threshold is 0.4 for OFTEN and 0.6 for SELDOM. If the car just ahead has
            // VeloRatio 0.9 and the player has 0.4, the difference of 0.5 throws a caution under
            // OFTEN but not under SELDOM. Rank 0 is excluded, since no car is ahead.
            float diff = 0.4f;
            if (this.SettingCautionFlags.Value == 1) diff = 0.6f;
            throwCaution = throwCaution && Car.PlayerCar0.Rank != 0 && this.sortedIndexes.Count > 0 && (Car.Items[this.sortedIndexes[Car.PlayerCar0.Rank - 1]].VeloRatio - Car.PlayerCar0.VeloRatio) > diff;
            if (throwCaution)
            {
                this.stateCautionFlagOut = true;

                this.RaiseFlag(RaceLogic.yellowFlag);

                this.stateMustRestart = true;

                this.messageRatio.Reset();
            }

            // The restart waits until the yellow flag stops rendering, then runs the wipe and the
            // non-start reset.
            if (this.stateMustRestart)
            {
                if (!this.flags[RaceLogic.yellowFlag].RenderThisFrame)
                {
                    this.stateMustRestart = false;
                    this.StartRaceWithTransition(false);
                }
            }
        }

        /// <summary>
        /// Rebuilds sortedIndexes by insertion with the leader first, then writes each car's Rank
        /// from its position. The player's last-lap and finish events are detected along the way:
        /// lap equal to LapCount raises the white flag once, and a lap above LapCount raises the
        /// checkered flag once.
        /// </summary>
        private void UpdateRanks()
        {
            this.sortedIndexes.Clear();
            for (int i = 0; i < Car.Items.Count; ++i)
            {
                int areaA = Car.DisplayData.CurrentUpdate.CarInfos[i].timingArea;
                int lapA = Car.Items[i].Lap;
                float ratioA = Car.DisplayData.CurrentUpdate.CarInfos[i].timingRatio;

                if (!this.statePlayerLastLap)
                {
                    if (i == Car.PlayerCarIDs.X && lapA == this.LapCount)
                    {
                        this.statePlayerLastLap = true;
                        this.messageRatio.Reset();
                        this.RaiseFlag(RaceLogic.whiteFlag);
                    }
                }
                if (!this.stateRaceFinished)
                {
                    if (i == Car.PlayerCarIDs.X && lapA > this.LapCount)
                    {
                        this.stateRaceFinished = true;
                        // Rank here still holds the previous update's value, since ranks are
                        // rewritten only after the loop.
                        if (Car.PlayerCar0.Rank == 0)
                            this.JustUnlockedCar = Progression.Instance.CheckNewCarJustUnlocked();
                        this.RaiseFlag(RaceLogic.checkeredFlag);
                    }
                }

                int j;
                // Skips past every car that car i is behind. On a tie, car i goes in front of the
                // car already placed.
                for (j = 0; j < this.sortedIndexes.Count; ++j)
                    if (IsLessIntoRaceLength(lapA, areaA, ratioA, Car.Items[i].FinishedRacingLaps ? (int?)Car.Items[i].Rank : null, this.sortedIndexes[j]))
                        continue;
                    else
                        break;
                this.sortedIndexes.Insert(j, i);
            }
            for (int i = 0; i < Car.Items.Count; ++i)
                Car.Items[this.sortedIndexes[i]].Rank = i;
        }

        /// <summary>
        /// Returns true when the first car has covered less of the race than otherwise. Once either
        /// car has finished, the order comes from ranks already assigned: a car that has not
        /// finished is always behind one that has, and two finished cars keep their earlier order.
        /// Otherwise lap, then timing area, then ratio within the area decide: lap 3, area 2 is
        /// behind lap 3, area 3.
        /// </summary>
        private static bool IsLessIntoRaceLength(int lap, int area, float ratioA, 
            int? finishRank, int otherCarID)
        {
            int areaB = Car.DisplayData.CurrentUpdate.CarInfos[otherCarID].timingArea;
            int lapB = Car.Items[otherCarID].Lap;
            float ratioB = Car.DisplayData.CurrentUpdate.CarInfos[otherCarID].timingRatio;

            if (finishRank != null || Car.Items[otherCarID].FinishedRacingLaps)
                return finishRank == null || finishRank.Value > Car.Items[otherCarID].Rank;

            if (lap == lapB)
            {
                if (area == areaB)
                    return ratioA < ratioB;
                else
                    return area < areaB;
            }
            else
                return lap < lapB;
        }

        /// <summary>
        /// Returns the ID of the car holding rank 0, and throws when no car does.
        /// </summary>
        static int FindLeader
        {
            get
            {
                foreach (Car c in Car.Items)
                    if (c.Rank == 0)
                        return c.ID;
                throw new Exception();
            }
        }
    }
}
