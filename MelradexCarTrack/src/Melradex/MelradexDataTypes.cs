using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace MelradexDataTypes
{
    /// <summary>
    /// A race track as the content pipeline stores it: the two edges of the road, a closed loop,
    /// one area per point (area i runs from point i to point i + 1).
    /// </summary>
    public class Track
    {
        public string Name { get; set; }
        /// <summary>Left edge of the road, in driving direction.</summary>
        public List<Vector3> low { get; set; }
        /// <summary>Right edge of the road, in driving direction (the stands stand beyond it).</summary>
        public List<Vector3> top { get; set; }
    }

    /// <summary>
    /// Only the bone transforms of a model: one placement of the infield model per track.
    /// </summary>
    public class ModelTransformsOnly
    {
        public Matrix[] BoneTransforms { get; set; }
    }

    /// <summary>
    /// Tag of every model mesh, set by the project's model processor.
    /// </summary>
    public class BoundingBoxes
    {
        /// <summary>The bounds of the mesh's own vertices.</summary>
        public BoundingBox BBoxOriginal { get; set; }
        /// <summary>The same bounds in model space, through the mesh's bone.</summary>
        public BoundingBox BBoxTransformed { get; set; }
    }
}
