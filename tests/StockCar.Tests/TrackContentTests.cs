/*
 * Loads each of the four built track assets with a bare ContentManager from the Content folder and
 * checks its area layout. Each area is made from four low and four top points around its index, as
 * RoadTrack makes it. Each area must contain the middle of its own road and not that of its
 * neighbours, which includes the wrap from the last area back to the first.
 */
using System.Collections.Generic;
using Melradex.CarTrack;
using MelradexDataTypes;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Xunit;

namespace StockCar.Tests
{
    /// <summary>The four tracks as the content build makes them.</summary>
    public class TrackContentTests
    {
        [Fact]
        public void EachTrackIsAClosedLoopOfAreasThatFindTheirOwnRoad()
        {
            ContentManager content = new ContentManager(new GameServiceContainer(), "Content");
            for (int t = 0; t < 4; t++)
            {
                Track track = content.Load<Track>("Models/Environment/track" + t);
                int count = track.low.Count;
                // Low and top edges must have one point per area each; the loops below index both
                // with the same i.
                Assert.Equal(count, track.top.Count);
                RoadTrack.AreaSpline[] areas = new RoadTrack.AreaSpline[count];
                for (int i = 0; i < count; i++)
                    areas[i] = new RoadTrack.AreaSpline(Around(track.low, i), Around(track.top, i));
                for (int i = 0; i < count; i++)
                {
                    // The point halfway along both splines, averaged, lies in the middle of the
                    // area's road.
                    Vector3 middle = (areas[i].splineLow.GetByRatio(0.5f) + areas[i].splineTop.GetByRatio(0.5f)) / 2f;
                    Assert.True(areas[i].Contains(middle), track.Name + " area " + i);
                    // The modulo makes the last area's neighbour the first one, so the loop's
                    // closure is checked too.
                    Assert.False(areas[(i + 1) % count].Contains(middle), track.Name + " area after " + i);
                    Assert.False(areas[(i + count - 1) % count].Contains(middle), track.Name + " area before " + i);
                }
            }
        }

        /// <summary>The four points RoadTrack gives area i: one before, its own two, one after.</summary>
        static List<Vector3> Around(List<Vector3> points, int i)
        {
            int n = points.Count;
            // With n = 10, area 0 gets points 9, 0, 1, 2 and area 9 gets 8, 9, 0, 1.
            return new List<Vector3> { points[(i + n - 1) % n], points[i], points[(i + 1) % n], points[(i + 2) % n] };
        }
    }
}
