using System;
using System.Collections.Generic;
using Melradex;
using Melradex.CarTrack;
using Microsoft.Xna.Framework;
using Xunit;

namespace StockCar.Tests
{
    /// <summary>Geometry rules that need no running game: lines and track areas.</summary>
    public class CoreRulesTests
    {
        [Fact]
        public void LineProjectsOnItsInfiniteLineAndSegmentGivesTheRatio()
        {
            Line3D line = new Line3D(Vector3.Zero, new Vector3(2, 0, 0));
            Assert.Equal(new Vector3(3, 0, 0), line.ProjectPoint(new Vector3(3, 1, 0)));

            Segment3D segment = new Segment3D(new Vector3(0, 0, 1), new Vector3(0, 0, 5));
            Assert.Equal(0.5f, segment.RatioOfProjectionIntoAB(new Vector3(7, 2, 3)), 5);
            Assert.Equal(-0.25f, segment.RatioOfProjectionIntoAB(new Vector3(1, 0, 0)), 5);
        }

        [Fact]
        public void LineThroughEqualPointsIsRefused()
        {
            Assert.Throws<ImpossibleException>(() => new Segment3D(Vector3.One, Vector3.One));
            Line3D line = new Line3D(Vector3.Zero, Vector3.UnitX);
            Assert.Throws<ImpossibleException>(() => line.Change(Vector3.UnitY, Vector3.UnitY));
        }

        /// <summary>
        /// An octagon loop in the ground plane, driven from angle 0 towards +Z: the left edge (low)
        /// is the outer one, radius 11, the right edge (top) the inner one, radius 10.
        /// </summary>
        static RoadTrack.AreaSpline[] Loop()
        {
            const int count = 8;
            RoadTrack.AreaSpline[] areas = new RoadTrack.AreaSpline[count];
            for (int i = 0; i < count; i++)
            {
                List<Vector3> low = new List<Vector3>(), top = new List<Vector3>();
                for (int j = i - 1; j <= i + 2; j++)
                {
                    float angle = (j + count) % count * MathHelper.TwoPi / count;
                    low.Add(OnCircle(11, angle));
                    top.Add(OnCircle(10, angle));
                }
                areas[i] = new RoadTrack.AreaSpline(low, top);
            }
            return areas;
        }

        static Vector3 OnCircle(float radius, float angle)
        {
            return new Vector3(radius * (float)Math.Cos(angle), 0, radius * (float)Math.Sin(angle));
        }

        [Fact]
        public void AreaContainsWhatLiesBetweenItsStartAndEndLines()
        {
            RoadTrack.AreaSpline[] areas = Loop();
            Vector3 inArea0 = OnCircle(10.5f, MathHelper.Pi / 8);
            Vector3 onStartLine = new Vector3(10.5f, 0, 0);
            Vector3 inArea1 = OnCircle(10.5f, 3 * MathHelper.Pi / 8);

            Assert.True(areas[0].Contains(inArea0));
            Assert.False(areas[1].Contains(inArea0));
            Assert.False(areas[7].Contains(inArea0));

            // A point exactly on a line belongs to the area that starts there.
            Assert.True(areas[0].Contains(onStartLine));
            Assert.False(areas[7].Contains(onStartLine));

            // Past the end line of area 0 is the next area.
            Assert.False(areas[0].Contains(inArea1));
            Assert.True(areas[1].Contains(inArea1));
        }
    }
}
