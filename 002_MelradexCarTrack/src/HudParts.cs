using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;

namespace Melradex.CarTrack
{
    /// <summary>The leaderboard tower of the race HUD, drawn in 3D into render targets.</summary>
    public class CounterTower
    {
        public static CounterTower Instance { get; private set; }
        public static void LoadContent(Effect effect) { throw new NotImplementedException(); }
        public int LapCount { get; set; }
        public int PlayerRank { get; set; }
        public int[] SortedIndexes { get; private set; }
        public void Draw(bool isColorPass, string technique0, string technique1) { throw new NotImplementedException(); }
        public RenderTarget2D TargetNormalDepth { get; private set; }
        public RenderTarget2D TargetScene { get; private set; }
        public Texture2D Background { get; private set; }
    }

    /// <summary>The speed dial of the race HUD, drawn in 3D into render targets.</summary>
    public class Tachometer
    {
        public static Tachometer Instance { get; private set; }
        public static void LoadContent(Effect effect) { throw new NotImplementedException(); }
        public float Value { get; set; }
        public void Render(bool isColorPass, string technique) { throw new NotImplementedException(); }
        public RenderTarget2D RenderNormalDepth { get; private set; }
        public RenderTarget2D RenderScene { get; private set; }
    }

    /// <summary>The crowd in the stands and the avatars of the results screen.</summary>
    public static class AvatarCrowd
    {
        public static bool Ready { get; private set; }
        public static float ReadyRatio { get; private set; }
        public static bool DeferredRender { get; private set; }
        public static PlayerIndex Player { get; set; }
        public static AvatarRenderer PlayerRender { get; private set; }
        public static AvatarRenderer[] aRenders { get; private set; }
        public static AvatarAnimation aAnim { get; private set; }
        public static AvatarAnimation AnimClap { get; private set; }
        public static float RowRatio { get { return 4f; } }
        public static int AvatarGroupsPerRowCount { get { return 8; } }
        public static void LoadContent(int i0, int i1) { throw new NotImplementedException(); }
        public static void Initialize() { throw new NotImplementedException(); }
        public static void Draw() { }
        public static void SetPositions(List<VertexPositionNormalTexture> verticesForOneGradin, List<Vector4> gradinPositionsRotations) { }
    }
}
