using System;
using Microsoft.Xna.Framework;

namespace Melradex
{
    /// <summary>
    /// A 0..1 ratio that cycles with game time over its period.
    /// </summary>
    public class RatioAutoUpdate
    {
        readonly float period;
        float ratio;

        public RatioAutoUpdate(float periodSeconds)
        {
            this.period = periodSeconds;
        }

        /// <summary>While set, the ratio stays where it was.</summary>
        public bool SkipInstance { get; set; }

        public float Ratio
        {
            get
            {
                if (!this.SkipInstance && MelradexGame.gameTime != null)
                    this.ratio = (float)(MelradexGame.gameTime.TotalGameTime.TotalSeconds / this.period % 1d);
                return this.ratio;
            }
        }
    }

    /// <summary>
    /// A ratio that runs from 0 to 1 once over its duration of game time, from the last Reset.
    /// </summary>
    public class RatioAutoUpdateNoCycle
    {
        readonly float duration;
        double startTime;
        bool finished;

        public RatioAutoUpdateNoCycle(float durationSeconds)
        {
            this.duration = durationSeconds;
            this.Reset();
        }

        static double Now { get { return MelradexGame.gameTime == null ? 0d : MelradexGame.gameTime.TotalGameTime.TotalSeconds; } }

        public float Ratio
        {
            get { return this.finished ? 1f : (float)Utils.clampRatio((Now - this.startTime) / this.duration); }
        }

        public bool Finished { get { return this.Ratio >= 1f; } }

        public void Reset()
        {
            this.startTime = Now;
            this.finished = false;
        }

        public void SetFinished()
        {
            this.finished = true;
        }
    }

    /// <summary>
    /// A countdown that advances only on frames where gameplay updates; Started while it runs.
    /// </summary>
    public class GameplayTimer
    {
        readonly double duration;
        double startGameplaySeconds = double.MinValue;

        public GameplayTimer(double durationSeconds)
        {
            this.duration = durationSeconds;
        }

        double Elapsed { get { return MelradexGame.GameplaySeconds - this.startGameplaySeconds; } }

        public bool Started { get { return this.Elapsed < this.duration; } }

        public float ElapsedRatio { get { return (float)Utils.clampRatio(this.Elapsed / this.duration); } }

        public double RemainingSeconds { get { return Math.Max(0d, this.duration - this.Elapsed); } }

        public void Restart()
        {
            this.startGameplaySeconds = MelradexGame.GameplaySeconds;
        }
    }
}
