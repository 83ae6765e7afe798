using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Graphics;
using Microsoft.Xna.Framework.Content.Pipeline.Processors;
using MelradexDataTypes;

namespace Melradex
{
    /// <summary>
    /// The model processor of the game: MonoGame's ModelProcessor, then every mesh's Tag is set to its
    /// BoundingBoxes (its own vertex bounds, and those bounds through its bone's absolute transform).
    /// </summary>
    [ContentProcessor(DisplayName = "Melradex Model Processor")]
    public class MelradexModelProcessor : ModelProcessor
    {
        public override ModelContent Process(NodeContent input, ContentProcessorContext context)
        {
            ModelContent model = base.Process(input, context);
            foreach (ModelMeshContent mesh in model.Meshes)
            {
                BoundingBox original = BoundingBox.CreateFromPoints(mesh.SourceMesh.Positions);
                Matrix absolute = Matrix.Identity;
                for (ModelBoneContent bone = mesh.ParentBone; bone != null; bone = bone.Parent)
                    absolute *= bone.Transform;
                BoundingBoxes boxes = new BoundingBoxes();
                boxes.BBoxOriginal = original;
                boxes.BBoxTransformed = BoundingBox.CreateFromPoints(original.GetCorners().Select(c => Vector3.Transform(c, absolute)));
                mesh.Tag = boxes;
            }
            return model;
        }
    }
}
