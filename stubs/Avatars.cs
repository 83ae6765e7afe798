// Stand-in for the Xbox 360 avatar API of XNA's GamerServices (AvatarRenderer, AvatarAnimation),
// which exists only on the console: the renderer draws nothing, animations only keep time.
using System;

namespace Microsoft.Xna.Framework.GamerServices
{
    public enum AvatarAnimationPreset { Stand0, Clap, Celebrate }

    public interface IAvatarAnimation
    {
        TimeSpan CurrentPosition { get; set; }
    }

    public class AvatarDescription
    {
        public static AvatarDescription CreateRandom() { return new AvatarDescription(); }
    }

    public class AvatarAnimation : IAvatarAnimation, IDisposable
    {
        public AvatarAnimation(AvatarAnimationPreset preset)
        {
            this.Length = TimeSpan.FromSeconds(preset == AvatarAnimationPreset.Stand0 ? 4d : 2d);
        }

        public TimeSpan CurrentPosition { get; set; }

        public TimeSpan Length { get; private set; }

        public void Dispose() { }
    }

    public class AvatarRenderer : IDisposable
    {
        public AvatarRenderer(AvatarDescription description) { }

        public Matrix World { get; set; }
        public Matrix View { get; set; }
        public Matrix Projection { get; set; }
        public Vector3 LightDirection { get; set; }

        /// <summary>There is no avatar to draw on a PC.</summary>
        public void Draw(IAvatarAnimation animation) { }

        public void Dispose() { }
    }
}
