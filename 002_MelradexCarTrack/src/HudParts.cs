using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;

namespace Melradex.CarTrack
{
    /// <summary>Music and sound effects.</summary>
    public static class CarAudio
    {
        public enum SFXID { PressStart, Line, MenuInvalidChoice, End, RollingStart, CheckeredFlag, GreenFlag, CautionFlag, FinalLap }

        public static void PlaySFX(SFXID id) { }
        public static void LoadContent(List<string> musicNames) { }
    }

    /// <summary>The garage: the player picks one of the car models on the garage stand.</summary>
    public static class Garage
    {
        public static void LoadContent(Effect effect, string technique) { }
        public static int Choice { get; set; }
        public static int Selection { get; private set; }
        public static void ValidatedChoice() { ValidatedChoice(Selection); }
        public static void ValidatedChoice(int choice) { Choice = choice; }
        public static void ChangeSens(bool next) { }
        public static void OnShown() { }
    }
}
