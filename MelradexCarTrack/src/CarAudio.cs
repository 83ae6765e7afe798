using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace Melradex.CarTrack
{
    /// <summary>Music and sound effects.</summary>
    public static class CarAudio
    {
        /// <summary>Each sound effect is the asset SFX/ followed by its name.</summary>
        public enum SFXID { PressStart, Line, MenuInvalidChoice, End, RollingStart, CheckeredFlag, GreenFlag, CautionFlag, FinalLap }

        static SoundEffect[] sfx;
        static List<SoundEffect> music;
        static SoundEffectInstance musicPlaying;
        static int musicNext;

        /// <summary>Starts the next music track whenever the current one has ended.</summary>
        class MusicPlayer : ObjDrawUpdate
        {
            public override void Update(GameTime gameTime)
            {
                if (musicPlaying != null && musicPlaying.State != SoundState.Stopped)
                    return;
                if (musicPlaying != null)
                    musicPlaying.Dispose();
                musicPlaying = music[musicNext].CreateInstance();
                musicPlaying.Play();
                musicNext = (musicNext + 1) % music.Count;
            }

            public override void Draw(GameTime gameTime) { }
        }

        /// <summary>Loads every sound effect and the music tracks (Music/ followed by each name), played in turn in a loop.</summary>
        public static void LoadContent(List<string> musicNames)
        {
            string[] names = System.Enum.GetNames(typeof(SFXID));
            SoundEffect[] loaded = new SoundEffect[names.Length];
            for (int i = 0; i < names.Length; i++)
                loaded[i] = MelradexGame.ContentManager.Load<SoundEffect>("SFX/" + names[i]);
            music = new List<SoundEffect>();
            foreach (string name in musicNames)
                music.Add(MelradexGame.ContentManager.Load<SoundEffect>("Music/" + name));
            sfx = loaded;
            new MusicPlayer();
        }

        public static void PlaySFX(SFXID id)
        {
            sfx[(int)id].Play();
        }
    }
}
