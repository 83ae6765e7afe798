/*
 * Turns a track's lists of low-side and top-side points into a closed road. Initialize wraps the
 * points into one AreaSpline per segment, then builds a road triangle strip, indexed barrier
 * geometry, crowd stand placements, the start arch transform and the static camera path from them.
 * LoadContent must run first, because it fills the static settings and the Instances array that
 * each constructor reads and registers into. SwitchCurrent then picks which instance the static
 * Instance property returns and pushes that instance's stand placements to the crowd. During a
 * race, FindArea, GetInfo and GetTrackInfoAheadOfUs turn a position, or an (area index, ratio)
 * pair, into points between the two sides; distance along an area is measured by the shorter of
 * its two side splines. Draw, DrawBarrierVertices and DrawAsMenu render the prepared buffers
 * through one shared Effect, and each of them overwrites its parameters and technique in turn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using MelradexDataTypes;

namespace Melradex.CarTrack
{
    /// <summary>
    /// A drawable closed road built from one Track. All instances share the static texture, effect
    /// and dimensions set by LoadContent, and the current one is chosen through SwitchCurrent.
    /// </summary>
    public class RoadTrack : ObjDrawUpdate
    {
        /// <summary>
        /// One segment of the road between two consecutive cross lines, with a spline along each
        /// side and a vertical plane through each of its start and end lines that decides
        /// membership.
        /// </summary>
        public class AreaSpline
        {
            public readonly SplineTraj splineLow, splineTop;
            /// <summary>
            /// Low0 and Top0 are the second input points and Low1 and Top1 the third, so the
            /// segment runs from index 1 to index 2 of each four-point list; indices 0 and 3 are
            /// used here only to build the SplineTraj.
            /// </summary>
            readonly Vector3 Low0, Low1, Top0, Top1;
            /// <summary>
            /// Each plane passes through a low point, the matching top point and a point one unit
            /// above the top one, so it is vertical and contains that cross line. Both planes use
            /// the same point order, which lets Contains test the space between them by sign.
            /// </summary>
            readonly Plane planeStartLine, planeEndLine;
            /// <summary>
            /// The shorter of the two side spline lengths. Car placement, look-ahead and road
            /// texturing all convert ratios to distances with it: a ratio step of 0.1 on a segment
            /// whose sides measure 48 and 52 counts as 4.8 units.
            /// </summary>
            public readonly float LengthMinSide;

            public SplineTraj Spline(bool isLow) { return isLow ? splineLow : splineTop; }

            public AreaSpline(List<Vector3> splinePointsLow, List<Vector3> splinePointsTop)
            {
                splineLow = new SplineTraj(splinePointsLow);
                splineTop = new SplineTraj(splinePointsTop);
                Low0 = splinePointsLow[1];
                Low1 = splinePointsLow[2];
                Top0 = splinePointsTop[1];
                Top1 = splinePointsTop[2];
                planeStartLine = new Plane(Low0, Top0, Top0 + Vector3.Up);
                planeEndLine = new Plane(Low1, Top1, Top1 + Vector3.Up);

                LengthMinSide = Math.Min(splineLow.Length, splineTop.Length);
            }

            /// <summary>
            /// A point is inside when it is behind the start plane's normal and in front of the end
            /// plane's. Points exactly on a line belong to the area that starts there.
            /// </summary>
            public bool Contains(Vector3 pos)
            {
                float s = planeStartLine.DotCoordinate(pos);
                float s1 = planeEndLine.DotCoordinate(pos);
                return (s <= 0 && s1 > 0);
            }
        }

        /// <summary>
        /// Static builder for the two camera splines through the start point of every area. Reset
        /// must come before Add, because Add writes into the lists that Reset creates, and Finish
        /// turns whatever was added into the splines.
        /// </summary>
        public class CameraPath
        {
            static List<Vector3> PointsTop, PointsLow;
            public static SplineTraj SplinePointsTop, SplinePointsLow;

            public static void Reset()
            {
                PointsTop = new List<Vector3>();
                PointsLow = new List<Vector3>();
            }

            public static void Add(AreaSpline area)
            {
                // Only the ratio-0 point of each side is kept, one control point per area.
                PointsTop.Add(area.splineTop.GetByRatio(0));
                PointsLow.Add(area.splineLow.GetByRatio(0));
            }

            public static void Finish(AreaSpline[] Areas)
            {
                SplinePointsTop = new SplineTraj(PointsTop);
                SplinePointsLow = new SplineTraj(PointsLow);
            }
        }

        /// <summary>
        /// Light UVs colour the barrier faces and dark UVs colour the quads that drop from the
        /// barriers to the ground.
        /// </summary>
        static Vector2 UVBarrierLight, UVBarrierDark;
        static Texture2D roadTex;
        static Effect effect;

        /// <summary>
        /// World-unit settings: areaLen is the length of one road strip block, barrierLen the
        /// spacing of barrier cross-sections, startTextureLength feeds the start arch tangent, and
        /// gradinLen is the spacing of the stands.
        /// </summary>
        static float barrierLen, areaLen, startTextureLength, gradinLen;

        VertexBuffer BarrierVertexBuffer, TrackVertexBuffer;
        IndexBuffer BarrierIndexBuffer;
        /// <summary>
        /// TrackPrimitivesCount is the road strip's triangle count (vertices minus two); the menu
        /// reuses it as its line-strip segment count.
        /// </summary>
        int TrackPrimitivesCount, BarrierVerticesCount, BarrierPrimitivesCount;
        /// <summary>
        /// Technique name used only by DrawInstanceAsMenu.
        /// </summary>
        static string menuDrawTechnique;

        public static int TrackCount { get { return TrackNames.Count; } }
        public static List<string> TrackNames;
        /// <summary>
        /// Parallel to TrackNames, with one entry per track in the same order.
        /// </summary>
        public static List<string> TrackNamesUsableInSentences;
        public float TotalLength;

        AreaSpline[] Areas;
        public int AreaCount;
        public static RoadTrack[] Instances;
        public AreaSpline GetArea(int aI) { return Areas[aI]; }

        /// <summary>
        /// trackIndex starts at -1, so Instance can be read only after SwitchCurrent has chosen a
        /// track.
        /// </summary>
        static int trackIndex = -1;
        public static RoadTrack Instance { get { return Instances[trackIndex]; } }

        public Matrix StartArchTransform;
        /// <summary>
        /// Rotating by -π/2 about X maps (x, y, 0) to (x, 0, -y), so this lies at (4.643, 0,
        /// -0.826) on the ground plane; GaragePosition likewise becomes (-0.996, 0, 10.166).
        /// </summary>
        public Vector3 ResultsPosition = Vector3.Transform(new Vector3(4.643f, .826f, 0), Matrix.CreateRotationX(-MathHelper.PiOver2));
        public Vector3 GaragePosition = Vector3.Transform(new Vector3(-.996f, -10.166f, 0), Matrix.CreateRotationX(-MathHelper.PiOver2));
        /// <summary>
        /// Filled by InitializeGradins: xyz is a stand position, and w is an angle taken from the
        /// horizontal direction of the top side at that point.
        /// </summary>
        public List<Vector4> GradinPositionsRotations = new List<Vector4>();
        public readonly ModelTransformsOnly infield;
        
        /// <summary>
        /// Must run before any RoadTrack is constructed. It sizes Instances to the number of tracks
        /// and stores the shared values that the constructor passes on to Initialize.
        /// </summary>
        public static void LoadContent(List<Track> trackData, 
            Texture2D roadTexValue, 
            float barrierLenValue, float areaLenValue, float startTextureLengthValue, float gradinLengthValue, 
            Vector2 UVWhiteValue, Vector2 UVBlackValue,
            Effect effectValue,
            string menuDrawTechniqueValue)
        {
            Instances = new RoadTrack [trackData.Count];
            TrackNames = new List<string>();
            TrackNamesUsableInSentences = new List<string>();
            foreach (Track p in trackData)
            {
                TrackNames.Add(p.Name);
                // Only "INTERMEDIATE" gains a suffix and becomes "INTERMEDIATE TRACK"; every other
                // name is copied unchanged.
                TrackNamesUsableInSentences.Add(p.Name + (p.Name == "INTERMEDIATE" ? " TRACK" : ""));
            }

            UVBarrierLight = UVWhiteValue;
            UVBarrierDark = UVBlackValue;
            roadTex = roadTexValue;
            effect = effectValue;
            barrierLen = barrierLenValue;
            areaLen = areaLenValue;
            startTextureLength = startTextureLengthValue;
            gradinLen = gradinLengthValue;
            menuDrawTechnique = menuDrawTechniqueValue;
        }

        /// <summary>
        /// Does nothing when the index is unchanged, so repeated calls don't reset the crowd, split
        /// data or skid marks. Each real switch gives the crowd a freshly randomised row layout,
        /// since CrowdVerticesForOneGradin builds a new list on every read.
        /// </summary>
        public static void SwitchCurrent(int newTrackIndex)
        {
            if (trackIndex != newTrackIndex)
            {
                trackIndex = newTrackIndex;
                AvatarCrowd.SetPositions(CrowdVerticesForOneGradin, Instance.GradinPositionsRotations);
                Car.ResetSplitData();
                Skidmarks.Reset();
            }
        }

        /// <summary>
        /// Registers itself in Instances at number, so LoadContent must already have sized the
        /// array. The road texture's height/width ratio goes to Initialize to set how often the
        /// texture repeats.
        /// </summary>
        public RoadTrack(int number, Track trackData, ModelTransformsOnly infield, bool useAutoDraw) 
            : base(false, useAutoDraw)
        {
            Instances[number] = this;
            this.infield = infield;
            Initialize(trackData, areaLen, barrierLen, (float)roadTex.Height / roadTex.Width, startTextureLength);
        }

        public int DebugNextSector { set { } }
        public int DebugCurrentAreaSplineIndex = -1;
        public int DebugCurrentCollisionAreaIndex = -1;

        /// <summary>
        /// Places one grid car. Two cars share each row, rows are spaced backwards from the start
        /// area, and even or odd rank picks the car's lateral slot in the row.
        /// </summary>
        public void ResetCar_StartPosOrientation(int Rank, out Vector3 pos, out Matrix orientation)
        {
            
            // Ranks 0 and 1 form row 0, ranks 2 and 3 row 1, and so on; the loop below steps back
            // once per row, so the front row stays at ratio 0 of the start area.
            int rankDivBy2 = Rank/2;
            // Heavily Modified for keeping some sort of "queue rule" after cars crossed the finish line on RACE, even outside of finish line spline
            int AreaI = (RaceLogic.Instance.HasRollingStart) ? this.AreaCount - 1 : 0;

            // Row spacing grows with rank from 1.2 to 1.4 times the longest car: rank 0 gives 1.1
            // + 0.1, and the last rank gives 1.1 + 0.3.
            float lengthAheadOffset = Car.MaxLengthOfEveryCar * (1.1f + MathHelper.Lerp(0.1f, 0.3f, Rank / (float)(Car.Items.Count - 1)));
            
            float Ratio = 0;
            // Each pass moves the spot back by one gap. It stays in the same area while the
            // remaining ratio exceeds the gap; otherwise the leftover carries into the previous
            // area, wrapping from area 0 to the last one. Example: sides of 50 and a gap of 5 give
            // gapRatio 0.1, so from ratio 0 in area 0 the first step lands at ratio 0.9 of the
            // last area and the second at 0.8.
            for (int i = 0; i < rankDivBy2; i++)
            {
                float gapRatio = (lengthAheadOffset) / Areas[AreaI].LengthMinSide;

                if (Ratio > gapRatio)
                {
                    Ratio -= gapRatio;
                }
                else
                {
                    float lengthBeforeAreaStart = (Ratio * Areas[AreaI].LengthMinSide);
                    AreaI --;

                    if (AreaI < 0) AreaI = AreaCount - 1;

                    float gapLeft = lengthAheadOffset - lengthBeforeAreaStart;

                    Ratio = 1 - gapLeft / Areas[AreaI].LengthMinSide;
                }
            }
            
            Vector3 posLow = Areas[AreaI].splineLow.GetByRatio(Ratio);
            Vector3 posHigh = Areas[AreaI].splineTop.GetByRatio(Ratio);


            // Forward follows the low side and Right points across to the top side. Up comes from
            // Forward × Left, and Right is then rebuilt as Forward × Up, so the three axes stay
            // perpendicular even when the cross line is not square to the road.
            Vector3 v = Areas[AreaI].splineLow.Tangente(Ratio, 0.001f);
            orientation = Matrix.Identity; // rotation
            orientation.Forward = Vector3.Normalize(v);
            orientation.Right = Vector3.Normalize(posHigh - posLow);
            orientation.Up = Vector3.Normalize(Vector3.Cross(orientation.Forward, orientation.Left));

            orientation.Right = Vector3.Normalize(Vector3.Cross(orientation.Forward, orientation.Up));

            // Standing start: even ranks sit 55% and odd ranks 75% of the way from the low side to
            // the top side. A rolling start takes both ratios from RaceLogic instead.
            pos = Utils.LerpVector3(posLow, posHigh, RaceLogic.Instance.HasRollingStart ? (Rank % 2 == 0 ? RaceLogic.Instance.RollRatioLow : RaceLogic.Instance.RollRatioHigh) :  (Rank%2 == 0 ? 0.55f : 0.75f));
        }

        /// <summary>
        /// Returns the index of the area that contains pos. It checks the hint previousAreaIndex
        /// first, after clamping it into range, and then tries neighbours further and further away.
        /// </summary>
        public int FindArea(Vector3 pos, int previousAreaIndex)
        {
            previousAreaIndex = Math.Max(0, previousAreaIndex);
            previousAreaIndex = Math.Min(previousAreaIndex, AreaCount - 1);

            if (Areas[previousAreaIndex].Contains(pos)) return previousAreaIndex;


            //lets present it as "small deviations from previousAreaIndex",
            //hopefully this helps proper reloading after respectively changing track
            int pA = 0;
            while (true) //infinite loop
            {
                pA++;
                {
                    // pA values 1, 2, 3 and 4 give deltas of +1, -1, +2 and -2, so nearer areas
                    // are tried before farther ones, and forward before backward.
                    int delta = ((pA % 2 == 0) ? -1 : 1) * ((pA + 1) / 2);

                    int tmpA = previousAreaIndex + delta;
                    tmpA = (tmpA + Areas.Length) % Areas.Length; // NO negative value allowed for [%] !! Hence did [i + Length] to get waaaayyyy positive, then output with [%]

                    if (Areas[tmpA].Contains(pos))
                    {
                        return tmpA;
                    }
                }
            }
        }

        /// <summary>
        /// All these overloads funnel into the full version; any output that was not asked for
        /// comes back as 0 or Vector3.Zero.
        /// </summary>
        public void GetInfo(int aIndex, float aRatio, out Vector3 lowX, out Vector3 topX)
        {
            Vector3 tangente; float length;
            GetInfo(aIndex, aRatio, out lowX, out topX, false, out length, false, out tangente);
        }

        public void GetInfo(int aIndex, float aRatio, out Vector3 lowX, out Vector3 topX, out float myLength)
        {
            Vector3 tangente;
            GetInfo(aIndex, aRatio, out lowX, out topX, true, out myLength, false, out tangente);
        }

        public void GetInfo(int aIndex, float aRatio, out Vector3 lowX, out Vector3 topX, out Vector3 tangente)
        {
            float length;
            GetInfo(aIndex, aRatio, out lowX, out topX, false, out length, true, out tangente);
        }

        public void GetInfo(int aIndex, float aRatio, out Vector3 lowX, out Vector3 topX,
            bool computeLength, out float myLength, bool computeTangente, out Vector3 tangente)
        {
            lowX = Areas[aIndex].splineLow.GetByRatio(aRatio);
            topX = Areas[aIndex].splineTop.GetByRatio(aRatio);
            myLength = computeLength ? Areas[aIndex].LengthMinSide : 0;
            // The tangent passes 0.01f as the second Tangente argument, not the 0.001f used
            // elsewhere in this class.
            tangente = computeTangente ? Areas[aIndex].splineLow.Tangente(aRatio, 0.01f) : Vector3.Zero;
        }
        
        /// <summary>
        /// Finds the road's cross line distanceAhead units ahead of (aIndex, aRatio), plus a turn
        /// measure at that spot, measuring distance within each area by LengthMinSide.
        /// </summary>
        public void GetTrackInfoAheadOfUs(int aIndex, float aRatio, float distanceAhead,
            out Vector3 lowX, out Vector3 topX, out float signedAngle_TurnSharpness)
        {
            try
            {
                // Example: at ratio 0.75 of an area 40 long with 25 units to go, 10 units remain
                // in this area, so 15 carry into the next area and end at ratio 15/40 = 0.375.
                // After the last area the index wraps to 0.
                while ((1f - aRatio) * Areas[aIndex].LengthMinSide < distanceAhead)
                {
                    distanceAhead -= ((1f - aRatio) * Areas[aIndex].LengthMinSide);
                    aIndex = (aIndex + 1) % AreaCount;
                    aRatio = 0f;
                }

                aRatio += distanceAhead / Areas[aIndex].LengthMinSide;

                GetInfo(aIndex, aRatio, out lowX, out topX);

                Vector3 V0, V1, V;
                // Sampling the previous and next areas at the same ratio gives two chords through
                // lowX. MyMath.DotProducts_MultipliedByPiOver2_BetweenVectors compares their
                // normalised directions to produce signedAngle_TurnSharpness; only the low points
                // take part.
                GetInfo((aIndex - 1 + AreaCount) % AreaCount, aRatio, out V0, out V);
                GetInfo((aIndex + 1) % AreaCount, aRatio, out V1, out V);
                signedAngle_TurnSharpness = MyMath.DotProducts_MultipliedByPiOver2_BetweenVectors
                    (Vector3.Normalize(V1 - lowX), Vector3.Normalize(lowX - V0));
            }

            catch (Exception ex)
            {
                Utils.DebugOut(ex);
                Utils.BreakDebugger();
                throw ex;
            }
        }

        public Vector3 BarrierTangente(int aIndex, float aRatio, bool isLow)
        {
            return Areas[aIndex].Spline(isLow).Tangente(aRatio, 0.001f);
        }

        /// <summary>
        /// Places stands along the top side every gradinLen units, starting at the start line and
        /// walking area by area. A stand is added only while more than one spacing is left before
        /// the track end, so the last stand stays more than a spacing away from the first one at
        /// ratio 0.
        /// </summary>
        void InitializeGradins()
        {
            GradinPositionsRotations.Clear();

            float gradinSpaceBetweenAndLen = gradinLen;

            float deltaGradinPos = gradinSpaceBetweenAndLen;

            float ratioGradinStart = 0;

            int i = 0;

            AddGradin(i, ratioGradinStart);

            // deltaGradinPos is the distance still to cover before the next stand, and -1 ends the
            // loop. Example with gradinLen 10 and top sides of 25 and 30: stands go at 0, 10 and
            // 20 in area 0, the 5 units left carry over, and stands follow at 30 and 40. At 50
            // only 5 units remain, so the walk stops.
            while (deltaGradinPos > 0)
            {
                float deltaToEndOfCurrArea = (1 - ratioGradinStart) * Areas[i].splineTop.Length;
                if (deltaToEndOfCurrArea > deltaGradinPos)
                {
                    ratioGradinStart += deltaGradinPos / Areas[i].splineTop.Length;
                    float spaceUntilEndOfTrack = Areas[i].splineTop.Length * (1 - ratioGradinStart);
                    for (int j = i + 1; j < AreaCount; j++)
                    {
                        spaceUntilEndOfTrack += Areas[j].splineTop.Length;
                    }
                    if (spaceUntilEndOfTrack > gradinSpaceBetweenAndLen)
                    {
                        AddGradin(i, ratioGradinStart);
                        deltaGradinPos = gradinSpaceBetweenAndLen;
                    }
                    else
                    { //loop downstairs will exit.
                        deltaGradinPos = -1;
                    }
                }
                else
                {
                    i++;
                    if (i >= AreaCount) { deltaGradinPos = -1; }
                    else
                    {
                        ratioGradinStart = 0;
                        deltaGradinPos -= deltaToEndOfCurrArea;
                    }
                }
            }
        }

        /// <summary>
        /// Stores a stand at the top-side point. Its height is scaled to 80%, it is pushed 0.52
        /// units along Tangent × Up (horizontal and perpendicular to the road direction), and w is
        /// π minus the angle MyMath.AngleRadFromVectorNorm returns for the tangent's normalised X/Z
        /// direction.
        /// </summary>
        void AddGradin(int areaI, float areaRatio)
        {
            Vector3 gradinTg = Areas[areaI].splineTop.Tangente(areaRatio, 0.001f);
            Vector3 gradinPos = Areas[areaI].splineTop.GetByRatio(areaRatio);
            GradinPositionsRotations.Add(new Vector4(
                        (gradinPos * new Vector3(1, 0.8f, 1)) +
                            (Vector3.Normalize(Vector3.Cross(gradinTg, Vector3.Up)) * 0.52f),
                        (float)(Math.PI - MyMath.AngleRadFromVectorNorm(Vector2.Normalize(new Vector2(gradinTg.X, gradinTg.Z))))
                    ));
        }


        public override void Update(GameTime gameTime)
        { }

        /// <summary>
        /// Builds, on every read, ten stepped rows of crowd quads facing +Z for one stand. Each row
        /// is a strip 7.372 units wide, split at a random column so that each row shows the crowd
        /// texture shifted by its own amount.
        /// </summary>
        static List<VertexPositionNormalTexture> CrowdVerticesForOneGradin
        {
            get
            {
                List<VertexPositionNormalTexture> ret = new List<VertexPositionNormalTexture>();

                Vector3 N = Vector3.UnitZ;
                float halfWidth = 3.686f;
                // Rows are as wide as the stand, and their height is that width divided by
                // AvatarCrowd.RowRatio.
                Vector2 avRectSize = new Vector2(2 * halfWidth, 2 * halfWidth / AvatarCrowd.RowRatio);

                Vector3 vertexL0 = new Vector3(-halfWidth, 0.271f, -.116f);
                Vector3 vertexL1 = new Vector3(+halfWidth, 0.271f, -.116f);

                Vector3 vertexH0 = new Vector3(-halfWidth, 0.271f + avRectSize.Y, -.116f);
                Vector3 vertexH1 = new Vector3(+halfWidth, 0.271f + avRectSize.Y, -.116f);

                // i takes the values 18, 16, ..., 0, giving ten rows, each 0.1·i higher and 0.1·i
                // further towards -Z. The first row built is the rearmost and highest, at offset
                // (0, 1.8, -1.8).
                for (int i = 18; i >= 0; i -= 2)
                {
                    Vector3 DepthOffset = new Vector3(0, .1f, -.1f) * i;

                    // ratioLR is one of AvatarGroupsPerRowCount evenly spaced values in [0, 1) and
                    // marks where the row is split.
                    float ratioLR = (float)Utils.Random.Next(AvatarCrowd.AvatarGroupsPerRowCount)
                        / (float)AvatarCrowd.AvatarGroupsPerRowCount;

                    Vector3 vertexCL0 = Vector3.Lerp(vertexL0, vertexL1, ratioLR);

                    Vector3 vertexCH0 = Vector3.Lerp(vertexH0, vertexH1, ratioLR);

                    // The part left of the split samples U from 1 - ratioLR to 1, and the part
                    // right of it samples U from 0 to 1 - ratioLR, so together they show the whole
                    // texture rotated by ratioLR. Example: ratioLR 0.25 puts texture U 0.75–1 on
                    // the first quarter of the row and U 0–0.75 on the rest.
                    VertexPositionNormalTexture ff0 = new VertexPositionNormalTexture(vertexL0 + DepthOffset, N,
                    new Vector2(1 - ratioLR, 1));
                    VertexPositionNormalTexture ff1 = new VertexPositionNormalTexture(vertexL1 + DepthOffset, N,
                        new Vector2(1 - ratioLR, 1));
                    VertexPositionNormalTexture ff2 = new VertexPositionNormalTexture(vertexH0 + DepthOffset, N,
                        new Vector2(1 - ratioLR, 0));
                    VertexPositionNormalTexture ff3 = new VertexPositionNormalTexture(vertexH1 + DepthOffset, N,
                        new Vector2(1 - ratioLR, 0));
                    VertexPositionNormalTexture ff4 = new VertexPositionNormalTexture(vertexCL0 + DepthOffset, N,
                        new Vector2(1, 1));
                    VertexPositionNormalTexture ff5 = new VertexPositionNormalTexture(vertexCH0 + DepthOffset, N,
                        new Vector2(1, 0));
                    ret.Add(ff0);
                    ret.Add(ff4);
                    ret.Add(ff2);
                    ret.Add(ff4);
                    ret.Add(ff2);
                    ret.Add(ff5);
                    //left face
                    ff4.TextureCoordinate = new Vector2(0, 1);
                    ff5.TextureCoordinate = new Vector2(0, 0);
                    // VertexPositionNormalTexture is a struct, so the two edits above leave the
                    // copies already added to ret unchanged.
                    ret.Add(ff4);
                    ret.Add(ff1);
                    ret.Add(ff5);
                    ret.Add(ff1);
                    ret.Add(ff5);
                    ret.Add(ff3);
                }

                return ret;
            }
        }

        /// <summary>
        /// Builds everything from the Track's point lists. trackData.low and trackData.top must
        /// hold the same number of points, since one area is made per low point and both lists are
        /// read with the same index.
        /// </summary>
        void Initialize(Track trackData, float areaLen, float barrierLen, float roadTexHWratio, float startTextureLength)
        {
            List<Vector3> F0 = trackData.low;
            List<Vector3> F1 = trackData.top;
            AreaCount = F0.Count;
            Areas = new AreaSpline[AreaCount];

            // Area i uses points i-1, i, i+1 and i+2, wrapped by Utils.Modulo, so it spans point i
            // to point i+1 and the last area closes the loop back to point 0. With 5 points, area
            // 4 uses points 3, 4, 0 and 1.
            for (int i = 0; i < AreaCount; i++)
            {
                Areas[i] = new AreaSpline(
                    new List<Vector3>() { 
                        F0[Utils.Modulo(i - 1, AreaCount)], 
                        F0[i], 
                        F0[Utils.Modulo(i + 1, AreaCount)],
                        F0[Utils.Modulo(i + 2, AreaCount)]
                    },
                    new List<Vector3>() { 
                        F1[Utils.Modulo(i - 1, AreaCount)], 
                        F1[i], 
                        F1[Utils.Modulo(i + 1, AreaCount)],
                        F1[Utils.Modulo(i + 2, AreaCount)]
                    });
            }

            TotalLength = 0;
            foreach (AreaSpline spl in Areas)
            {
                TotalLength += spl.LengthMinSide;
            }

            List<VertexPositionNormalTexture> TrackVertices = new List<VertexPositionNormalTexture>();
            List<VertexPositionNormalTexture> barrierVertices = new List<VertexPositionNormalTexture>();
            List<int> barrierIndices = new List<int>();

            //1. BUILD VERTICES AND INDICES
            {
                float pointer = 0;
                // One texture repeat covers the road's width at the start line times the texture's
                // height/width, so the texture keeps its proportions there. A width of 10 with a
                // texture 1024 high and 512 wide repeats every 20 units.
                float textureLength = Vector3.Distance(Areas[0].splineLow.GetByRatio(0), Areas[0].splineTop.GetByRatio(0)) * roadTexHWratio;
                foreach (AreaSpline spl in Areas)
                {
                    // Each area gets floor(length / areaLen) road blocks of equal ratio, so an
                    // area 9 long with areaLen 2 gets 4 blocks of 2.25. Only the start of each
                    // block gets a top/low vertex pair; the next block's pair closes it.
                    int numberOfTrackBlocks = (int)(spl.LengthMinSide / areaLen);
                    float trackBlockRatio = 1.0f / numberOfTrackBlocks;
                    for (int j = 0; j < numberOfTrackBlocks; j++)
                    {
                        {
                            float delta = j * trackBlockRatio;
                            Vector3 low = spl.splineLow.GetByRatio(delta);
                            Vector3 top = spl.splineTop.GetByRatio(delta);
                            Vector3 normal = Vector3.Normalize(Vector3.Cross(spl.splineLow.Tangente(delta, 0.001f), low - top));
                            // V grows with distance along the road and continues across areas
                            // through pointer, so the texture has no seams between areas.
                            float v = pointer / textureLength;
                                TrackVertices.Add(new VertexPositionNormalTexture(
                                    top, normal, new Vector2(1, v)));
                                TrackVertices.Add(new VertexPositionNormalTexture(
                                    low, normal, new Vector2(0, v)));
                            pointer += spl.LengthMinSide * trackBlockRatio;
                        }
                    }

                    // Barrier cross-sections are spaced about barrierLen apart. j runs up to
                    // barrierBlockNumber inclusive, so each area emits a section at both ratio 0
                    // and ratio 1, and each section adds 24 vertices, 12 per side.
                    int barrierBlockNumber = (int)(spl.LengthMinSide / barrierLen);
                    for (int j = 0; j <= barrierBlockNumber; j++)
                    {
                        float ratio0 = (float)j / barrierBlockNumber;
                        Vector3 vertice0 = spl.splineLow.GetByRatio(ratio0);
                        Vector3 vertice1 = spl.splineTop.GetByRatio(ratio0);
                        Vector3 forward0 = spl.splineLow.Tangente(ratio0, 0.001f);
                        Vector3 forward1 = spl.splineTop.Tangente(ratio0, 0.001f);
                        // The second points are moved 0.04 along the same cross product the road
                        // normal uses, so each barrier's first face runs from the road side out to
                        // them.
                        Vector3 vertice0Low = vertice0 + Vector3.Normalize(Vector3.Cross(forward0, vertice0 - vertice1)) * 0.04f;
                        Vector3 vertice1Low = vertice1 + Vector3.Normalize(Vector3.Cross(forward1, vertice0 - vertice1)) * 0.04f;

                        BuildBarrierVerticesIndices(vertice0, vertice0Low, forward0, barrierVertices, barrierIndices, false);
                        BuildBarrierVerticesIndices(vertice1, vertice1Low, forward1, barrierVertices, barrierIndices, true);
                    }
                }

                {
                    // The final top/low pair repeats area 0's start with the accumulated v,
                    // closing the strip around the loop.
                    Vector3 startPointLow = Areas[0].splineLow.GetByRatio(0);
                    Vector3 startPointTop = Areas[0].splineTop.GetByRatio(0);
                    Vector3 normal = Vector3.Normalize(Vector3.Cross(Areas[0].splineLow.Tangente(0, 0.001f), startPointLow - startPointTop));
                    float v = pointer / textureLength;
                    TrackVertices.Add(new VertexPositionNormalTexture(
                        startPointTop, normal, new Vector2(1, v)));
                    TrackVertices.Add(new VertexPositionNormalTexture(
                        startPointLow, normal, new Vector2(0, v)));

                    // 24 is the vertex count of one cross-section: two sides × six faces × two
                    // vertices. BuildBarrierFace uses the same stride to find the previous
                    // section.
                    int BarrierElementsPerOneBarrierBlock = 24;
                    int NumberOfBarrierBlocks = barrierVertices.Count / BarrierElementsPerOneBarrierBlock;

                    // For each pair of neighbouring sections, this adds a dark quad that drops
                    // from the last vertex of the top side (offset 23 in each section) straight
                    // down to Y = 0. The loop below does the same from offset 11, the last vertex
                    // of the low side, with mirrored normal and winding.
                    for (int i = 1; i < NumberOfBarrierBlocks; i++)
                    {
                        Vector3 vertex5 = barrierVertices[BarrierElementsPerOneBarrierBlock - 1 + (i - 1) * BarrierElementsPerOneBarrierBlock].Position;
                        Vector3 horizontalVertex5 = vertex5 * new Vector3(1, 0, 1);
                        Vector3 vertex6 = barrierVertices[BarrierElementsPerOneBarrierBlock - 1 + (i - 0) * BarrierElementsPerOneBarrierBlock].Position;
                        Vector3 horizontalVertex6 = vertex6 * new Vector3(1, 0, 1);
                        Vector3 normalDuplicatedFaceFront = -Vector3.Normalize(Vector3.Cross(vertex6 - horizontalVertex5, Vector3.Up));

                        barrierVertices.Add(new VertexPositionNormalTexture(
                            horizontalVertex5, normalDuplicatedFaceFront, UVBarrierDark));
                        barrierVertices.Add(new VertexPositionNormalTexture(
                            vertex5, normalDuplicatedFaceFront, UVBarrierDark));
                        barrierVertices.Add(new VertexPositionNormalTexture(
                            horizontalVertex6, normalDuplicatedFaceFront, UVBarrierDark));
                        barrierVertices.Add(new VertexPositionNormalTexture(
                            vertex6, normalDuplicatedFaceFront, UVBarrierDark));
                        barrierIndices.Add(barrierVertices.Count - 4);
                        barrierIndices.Add(barrierVertices.Count - 3);
                        barrierIndices.Add(barrierVertices.Count - 2);
                        barrierIndices.Add(barrierVertices.Count - 3);
                        barrierIndices.Add(barrierVertices.Count - 1);
                        barrierIndices.Add(barrierVertices.Count - 2);
                    }
                    {

                        // NumberOfBarrierBlocks was taken before any of these quad vertices were
                        // appended, and the sections stay at the front of the list, so these
                        // indices still land on section vertices.
                        for (int i = 1; i < NumberOfBarrierBlocks; i++)
                        {
                            Vector3 vertex5 = barrierVertices[BarrierElementsPerOneBarrierBlock / 2 - 1 + (i - 1) * BarrierElementsPerOneBarrierBlock].Position;
                            Vector3 horizontalVertex5 = vertex5 * new Vector3(1, 0, 1);
                            Vector3 vertex6 = barrierVertices[BarrierElementsPerOneBarrierBlock / 2 - 1 + (i - 0) * BarrierElementsPerOneBarrierBlock].Position;
                            Vector3 horizontalVertex6 = vertex6 * new Vector3(1, 0, 1);
                            Vector3 normalDuplicatedFaceFront = Vector3.Normalize(Vector3.Cross(vertex6 - horizontalVertex5, Vector3.Up));

                            barrierVertices.Add(new VertexPositionNormalTexture(
                                horizontalVertex5, normalDuplicatedFaceFront, UVBarrierDark));
                            barrierVertices.Add(new VertexPositionNormalTexture(
                                vertex5, normalDuplicatedFaceFront, UVBarrierDark));
                            barrierVertices.Add(new VertexPositionNormalTexture(
                                horizontalVertex6, normalDuplicatedFaceFront, UVBarrierDark));
                            barrierVertices.Add(new VertexPositionNormalTexture(
                                vertex6, normalDuplicatedFaceFront, UVBarrierDark));
                            barrierIndices.Add(barrierVertices.Count - 4);
                            barrierIndices.Add(barrierVertices.Count - 2);
                            barrierIndices.Add(barrierVertices.Count - 3);
                            barrierIndices.Add(barrierVertices.Count - 3);
                            barrierIndices.Add(barrierVertices.Count - 2);
                            barrierIndices.Add(barrierVertices.Count - 1);
                        }
                    }

                    TrackVertexBuffer = new VertexBuffer(MelradexGame.Draw2D.Device,
                        typeof(VertexPositionNormalTexture), TrackVertices.Count, BufferUsage.None);
                    TrackVertexBuffer.SetData(TrackVertices.ToArray());

                    BarrierVertexBuffer = new VertexBuffer(MelradexGame.Draw2D.Device,
                        typeof(VertexPositionNormalTexture), barrierVertices.Count, BufferUsage.None);
                    BarrierVertexBuffer.SetData(barrierVertices.ToArray());
                    // 32-bit indices allow more than 65,535 barrier vertices.
                    BarrierIndexBuffer = new IndexBuffer(MelradexGame.Draw2D.Device,
                        IndexElementSize.ThirtyTwoBits, barrierIndices.Count, BufferUsage.None);
                    BarrierIndexBuffer.SetData(barrierIndices.ToArray());
                    BarrierVerticesCount = barrierVertices.Count;
                    BarrierPrimitivesCount = barrierIndices.Count / 3;
                    // A triangle strip of N vertices has N - 2 triangles.
                    TrackPrimitivesCount = TrackVertices.Count - 2;

                    // Stand placement walks the finished Areas, so it has to come after they are
                    // built.
                    InitializeGradins();

                    {
                        Vector3 low0 = Areas[0].splineLow.GetByRatio(0);
                        Vector3 high0 = Areas[0].splineTop.GetByRatio(0);
                        Vector3 center = (low0 + high0) / 2;
                        Vector3 I = high0 - low0;
                        // Forward is the low-side tangent at the start line, with
                        // startTextureLength converted into a ratio of area 0 as the second
                        // Tangente argument.
                        Vector3 N = Vector3.Normalize(Areas[0].splineLow.Tangente(0, startTextureLength / Areas[0].LengthMinSide));
                        Vector3 K = Vector3.Normalize(Vector3.Cross(N, -I));
                        // Right keeps the unnormalised width vector, so the arch's local X spans
                        // the full road width; Up is N × -I, normalised.
                        StartArchTransform = Matrix.Identity;
                        StartArchTransform.Forward = N;
                        StartArchTransform.Right = I * 1.02f; // this 1.02f is to avoid seam between arch and circuit
                        StartArchTransform.Up = K;
                        StartArchTransform.Translation = center + K * 0.0001f; // add a little height to arch, not to see circuit through

                        // The camera path lists the last area, then every area, then areas 0 and 1
                        // again, the same one-before, two-after padding each AreaSpline gets. That
                        // padding requires at least two areas.
                        CameraPath.Reset();
                        CameraPath.Add(Areas[AreaCount - 1]);
                        foreach (AreaSpline asp in Areas) CameraPath.Add(asp);
                        CameraPath.Add(Areas[0]);
                        CameraPath.Add(Areas[1]);
                        CameraPath.Finish(Areas);

                    }
                }
            }
        }

        /// <summary>
        /// Extrudes one barrier side's profile at a cross-section as six faces chained end to end.
        /// With T = vertice1 - vertice0 and n the first face's normal, the profile runs from
        /// vertice0 along T, out 0.009 n, back 0.4 T while moving out 0.009 n, forward 0.4 T and
        /// out again, out once more, then back by T, ending at vertice0 + 0.036 n.
        /// </summary>
        static void BuildBarrierVerticesIndices(
            Vector3 vertice0, Vector3 vertice1, Vector3 forward,
            List<VertexPositionNormalTexture> barrierVertices, List<int> barrierIndices,
            bool isTop)
        {
            Vector3 low0 = vertice0;
            Vector3 low = vertice1;

            //vertical face
            Vector3 translation = low - low0;


            Vector3 normalVertice, normalLow;
            BuildBarrierFace(low0, low, forward, UVBarrierLight,
                barrierVertices, barrierIndices, isTop, out normalLow);
            normalVertice = normalLow;


            low0 = low;
            low += normalLow * 0.009f;
            BuildBarrierFace(low0, low, forward, UVBarrierLight,
                barrierVertices, barrierIndices, isTop, out normalLow);


            low0 = low;
            low = low0 - translation * 0.4f + normalVertice * 0.009f;
            BuildBarrierFace(low0, low, forward, UVBarrierLight,
                barrierVertices, barrierIndices, isTop, out normalLow);


            low0 = low;
            low = low0 + translation * 0.4f + normalVertice * 0.009f;
            BuildBarrierFace(low0, low, forward, UVBarrierLight,
                barrierVertices, barrierIndices, isTop, out normalLow);

            low0 = low;
            low += (normalVertice * 0.009f);
            BuildBarrierFace(low0, low, forward, UVBarrierLight,
                barrierVertices, barrierIndices, isTop, out normalLow);

            low0 = low;
            low -= translation;
            BuildBarrierFace(low0, low, forward, UVBarrierLight,
                barrierVertices, barrierIndices, isTop, out normalLow);
        }

        /// <summary>
        /// Adds one face as its own vertex pair with its own normal. Once an earlier section
        /// exists, it joins that pair to the matching pair 24 vertices back, forming a quad of two
        /// triangles.
        /// </summary>
        static void BuildBarrierFace(
            Vector3 V0, Vector3 V1, Vector3 forward, Vector2 UV, List<VertexPositionNormalTexture> barrierVertices, List<int> barrierIndices,
            bool isTop, out Vector3 NORM)
        {
            // NORM is Forward × the face edge, flipped for the low side so the two sides mirror
            // each other. The vertices store -NORM, and NORM itself goes back to the caller for
            // the next offset.
            NORM = Vector3.Normalize(Vector3.Cross(forward, V1 - V0)) * (isTop ? 1 : -1);
            barrierVertices.Add(new VertexPositionNormalTexture(
                    V0, -NORM, UV));
            barrierVertices.Add(new VertexPositionNormalTexture(
                    V1, -NORM, UV));

            // The first section's 24 vertices have no section behind them, so quads start with the
            // second section.
            if (barrierVertices.Count > 24)
            {
                int indexOfV1 = barrierVertices.Count - 1;
                // indexOfV1 - 1 is this face's V0, and indexOfV0 = indexOfV1 - 25 is the same
                // face's V0 one section earlier, so the quad joins (previous V0, previous V1,
                // current V0, current V1). The two branches wind it in opposite directions so that
                // each side faces its own way.
                int indexOfV0 = (indexOfV1 - 24) - 1;
                if (!isTop)
                {
                    barrierIndices.Add(indexOfV0);
                    barrierIndices.Add(indexOfV0 + 1);
                    barrierIndices.Add(indexOfV1 - 1);
                    barrierIndices.Add(indexOfV0 + 1);
                    barrierIndices.Add(indexOfV1);
                    barrierIndices.Add(indexOfV1 - 1);
                }
                else
                {
                    barrierIndices.Add(indexOfV0);
                    barrierIndices.Add(indexOfV1 - 1);
                    barrierIndices.Add(indexOfV0 + 1);
                    barrierIndices.Add(indexOfV0 + 1);
                    barrierIndices.Add(indexOfV1 - 1);
                    barrierIndices.Add(indexOfV1);
                }
            }
        }
        
        /// <summary>
        /// Draws the barriers with an identity world and the current camera. A non-empty
        /// overrideEffectTechnique replaces the technique first, and that change stays on the
        /// shared effect.
        /// </summary>
        public void DrawBarrierVertices()
        {
            effect.Parameters["World"].SetValue(Matrix.Identity);
            effect.Parameters["View"].SetValue(MelradexGame.Instance.Camera.View);
            effect.Parameters["Projection"].SetValue(MelradexGame.Instance.Camera.Proj);
            effect.Parameters["TextureEnabled"].SetValue(true);

            if (overrideEffectTechnique != "")
                effect.CurrentTechnique = effect.Techniques[overrideEffectTechnique];

            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                MelradexGame.Draw2D.Device.SetVertexBuffer(BarrierVertexBuffer);
                MelradexGame.Draw2D.Device.Indices = BarrierIndexBuffer;
                MelradexGame.Draw2D.Device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, BarrierVerticesCount, 0, BarrierPrimitivesCount);
            }
        }

        /// <summary>
        /// An empty string means the effect's current technique is kept.
        /// </summary>
        public static string overrideEffectTechnique = "";

        /// <summary>
        /// Static entry point for the menu draw, forwarding to the instance at index.
        /// </summary>
        public static void DrawAsMenu(int index, 
            float parentTransition, //this circular menu
            float itemTransition, //this one transition of what you are now looking at
            Vector3 selectedColor)
        {
            Instances[index].DrawInstanceAsMenu(index, parentTransition, itemTransition, selectedColor);
        }


        void DrawInstanceAsMenu(int index,
            float parentTransition, //this circular menu
            float itemTransition, //this one transition of what you are now looking at
            Vector3 selectedColor)
        {
            // Depth testing is turned off and the ambient light saved; both are restored at the
            // end, so the miniature draws over the scene without changing the lighting of later
            // draws.
            DepthStencilState backup = MelradexGame.Draw2D.Device.DepthStencilState;
            MelradexGame.Draw2D.Device.DepthStencilState = DepthStencilState.None;

            // Tilts the miniature 45° about X; its tilted Y axis is also the axis it spins about.
            Matrix roadMatrixLocal = Matrix.CreateRotationX(MathHelper.Pi / 4);

            Vector3 ambientLight = effect.Parameters["AmbientLight"].GetValueVector3();
            // itemTransition 0 keeps a white ambient light, and 1 tints it fully with
            // selectedColor.
            effect.Parameters["AmbientLight"].SetValue(Vector3.Lerp(Vector3.One, selectedColor, itemTransition));


            // Scale is parentTransition·(0.6 + 0.15·itemTransition), so 0.75 when fully open and
            // selected, and the miniature spins once every 6 seconds. Subtracting the
            // orientation's own translation leaves Camera.Pos as the only base offset. It sits 30
            // ahead and 17.5 to the right (35.5 when closed), and tracks stack 17 apart along Down
            // around the middle: with three tracks, indices 0, 1 and 2 sit at -17, 0 and +17.
            effect.Parameters["World"].SetValue(
                  
                  Matrix.CreateScale(parentTransition * (.6f + itemTransition * .15f)) *
                  roadMatrixLocal * MyMath.MatrixRotationAxisCenter(Vector3.Zero,                                               
                  Vector3.Transform(Vector3.UnitY, roadMatrixLocal),
                                (float)MelradexGame.gameTime.TotalGameTime.TotalSeconds / 6f * MathHelper.TwoPi) *
                                  MelradexGame.Instance.Camera.OrientationMatrix *
                  Matrix.CreateTranslation(
                    - MelradexGame.Instance.Camera.OrientationMatrix.Translation 
                    + MelradexGame.Instance.Camera.Pos
                    + MelradexGame.Instance.Camera.OrientationMatrix.Right *
                        (17.5f + 18 * (1-parentTransition))
                    + MelradexGame.Instance.Camera.OrientationMatrix.Down *
                        ((index +.5f - TrackCount / 2f) * 17)
                    + MelradexGame.Instance.Camera.OrientationMatrix.Forward * 30
           ));

            effect.Parameters["View"].SetValue(MelradexGame.Instance.Camera.View);
            // Orthographic projection 60 wide and 60·16/9 tall, with depth running from 1 to 50.
            effect.Parameters["Projection"].SetValue( Matrix.CreateOrthographic(60, 60 * 16f / 9f, 1f, 50) );

            effect.Parameters["Texture"].SetValue(MelradexGame.Draw2D.BlankTex);
            // The menu technique stays set on the shared effect afterwards; Draw replaces it only
            // when overrideEffectTechnique is non-empty.
            effect.CurrentTechnique = effect.Techniques[menuDrawTechnique];
            effect.CurrentTechnique.Passes[0].Apply();
            MelradexGame.Draw2D.Device.SetVertexBuffer(TrackVertexBuffer);
            // The road draws as a line strip of TrackPrimitivesCount segments zigzagging through
            // the top/low pairs, while the barriers draw as solid triangles.
            MelradexGame.Draw2D.Device.DrawPrimitives(PrimitiveType.LineStrip, 0, TrackPrimitivesCount);
            MelradexGame.Draw2D.Device.SetVertexBuffer(BarrierVertexBuffer);
            MelradexGame.Draw2D.Device.Indices = BarrierIndexBuffer;
            MelradexGame.Draw2D.Device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, BarrierVerticesCount, 0, BarrierPrimitivesCount);

            MelradexGame.Draw2D.Device.DepthStencilState = backup;
            effect.Parameters["AmbientLight"].SetValue(ambientLight);
        }

        
        
        
        /// <summary>
        /// Draws the road strip with an identity world and the current camera. roadTex is bound
        /// only together with an override technique; otherwise the effect keeps whatever texture
        /// and technique it already holds.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            {
                effect.Parameters["World"].SetValue(Matrix.Identity);
                effect.Parameters["View"].SetValue(MelradexGame.Instance.Camera.View);
                effect.Parameters["Projection"].SetValue(MelradexGame.Instance.Camera.Proj);
                if (overrideEffectTechnique != "")
                {
                    effect.CurrentTechnique = effect.Techniques[overrideEffectTechnique];
                    effect.Parameters["Texture"].SetValue(roadTex);
                }
            }

            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                MelradexGame.Draw2D.Device.SetVertexBuffer(TrackVertexBuffer);
                MelradexGame.Draw2D.Device.DrawPrimitives(PrimitiveType.TriangleStrip, 0, TrackPrimitivesCount);
            }

        }
    }
}
