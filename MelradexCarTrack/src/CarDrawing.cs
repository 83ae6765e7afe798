using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Melradex.CarTrack
{
    public partial class Car
    {
        /// <summary>Beyond this distance from the camera a car is drawn with its low-poly meshes and without decals.</summary>
        internal const float LowPolyDistance = 5f;

        static Texture2D paletteTexture;
        /// <summary>The 16x16 colour cells that garniture, wheels and scenery take their colours from.</summary>
        public static Texture2D PaletteTexture
        {
            get
            {
                if (paletteTexture == null)
                    paletteTexture = MelradexGame.ContentManager.Load<Texture2D>("Textures/palette");
                return paletteTexture;
            }
        }

        /// <summary>
        /// Called by the world step at the end of each step, once the buffer holds every car's
        /// transforms and the camera: fills what drawing needs (visibility, low-poly choice, mesh instances).
        /// </summary>
        internal static void FillDisplayBuffer(DisplayData.Buffer buffer)
        {
            if (buffer.Wheel == null)
                CreateMeshInstances(buffer);

            foreach (MeshInstance[] instances in new MeshInstance[][] { buffer.GarnitureOfEveryModel, buffer.GarnitureLowPolyOfEveryModel, buffer.LightsRearOfEveryModel })
                foreach (MeshInstance m in instances)
                    if (m != null)
                        m.Worlds.Clear();
            buffer.Wheel.Worlds.Clear();
            buffer.WheelLowPoly.Worlds.Clear();

            BoundingFrustum frustum = buffer.CamInfo.Frustum;
            Vector3 cameraPos = CameraPosition(frustum);

            for (int i = 0; i < Items.Count; i++)
            {
                Car car = Items[i];
                Vector3 pos = buffer.Positions[i];

                bool visible = frustum.Intersects(new BoundingSphere(pos, car.Specs.BoundingSphereRadius));
                bool lowPoly = Vector3.Distance(pos, cameraPos) > LowPolyDistance;
                buffer.IsVisible[i] = visible;
                buffer.IsFarAwayLowPoly[i] = lowPoly;
                if (!visible)
                    continue;

                Matrix body = car.BodyWorld(buffer.WorldSuspended[i]);
                int model = car.Specs.ID;
                MeshInstance garniture = (lowPoly ? buffer.GarnitureLowPolyOfEveryModel : buffer.GarnitureOfEveryModel)[model];
                if (garniture != null)
                    garniture.Worlds.Add(body);
                if (buffer.LightsRearOfEveryModel[model] != null)
                    buffer.LightsRearOfEveryModel[model].Worlds.Add(body);

                Matrix frame = ModelBase * buffer.WorldNotSuspended[i];
                for (int w = 0; w < 4; w++)
                    (lowPoly ? buffer.WheelLowPoly : buffer.Wheel).Worlds.Add(car.WheelTransform(w, buffer.WheelSpin[i], buffer.WheelSteer[i]) * frame);
            }
        }

        /// <summary>The camera's position: the point the view-projection sends to infinity.</summary>
        static Vector3 CameraPosition(BoundingFrustum frustum)
        {
            Vector4 eye = Vector4.Transform(Vector4.UnitZ, Matrix.Invert(frustum.Matrix));
            return new Vector3(eye.X, eye.Y, eye.Z) / eye.W;
        }

        static void CreateMeshInstances(DisplayData.Buffer buffer)
        {
            for (int m = 0; m < allSpecs.Length; m++)
            {
                CarSpecifications specs = allSpecs[m];
                if (specs == null)
                    continue;
                buffer.GarnitureOfEveryModel[m] = MeshInstance.Of(specs.meshGarniture, effect);
                buffer.GarnitureLowPolyOfEveryModel[m] = MeshInstance.Of(specs.meshGarnitureLowPoly ?? specs.meshGarniture, effect);
                buffer.LightsRearOfEveryModel[m] = MeshInstance.Of(specs.meshLightsRear, effect);
            }
            buffer.WheelLowPoly = new MeshInstance(wheelLowPolyMesh, effect);
            // Set last: a buffer with a Wheel has all its instances.
            buffer.Wheel = new MeshInstance(wheelMesh, effect);
        }

        /// <summary>
        /// Wheel w (0, 1 front left and right, 2, 3 rear) in model space: turned by spin about its
        /// axle, the front ones steered, at the wheel offsets of the car's model.
        /// </summary>
        Matrix WheelTransform(int w, float spin, float steer)
        {
            bool front = w < 2;
            float lateral = (w % 2 == 0 ? 1 : -1) * (front ? this.Specs.Offset_Lateral_Wheel.X : this.Specs.Offset_Lateral_Wheel.Y);
            Vector3 offset = new Vector3(front ? this.Specs.Offset_CenterModel_to_FrontAxisPivot : this.Specs.Offset_CenterModel_to_RearAxisPivot, lateral, WheelRadius);
            return Matrix.CreateRotationY(spin) * Matrix.CreateRotationZ(front ? steer : 0) * Matrix.CreateTranslation(offset);
        }

        /// <summary>Model space to world for the body and what rides on it, the car's frame being world.</summary>
        Matrix BodyWorld(Matrix world)
        {
            return ModelBase * this.Specs.TranslationAdjust * world;
        }

        /// <summary>The body colour: the paint shop's for the player's car, the car's own for the others.</summary>
        Texture2D BodyColor
        {
            get { return this.ID == PlayerCarIDs.X ? RaceLogic.Instance.GarageColor(this.Specs.ID) : this.bodySolidColor.Texture; }
        }

        /// <summary>Start of a drawing pass: the draw buffer gets its mesh instances if the world step has not made them yet.</summary>
        public static void DrawCountersStartOfFrame()
        {
            if (DisplayData.CurrentDraw.Wheel == null)
                CreateMeshInstances(DisplayData.CurrentDraw);
        }

        /// <summary>The body (low-poly when far) in the car's colour, unless the car is out of view.</summary>
        public void DrawMainBody(bool isColorPass, string technique)
        {
            DisplayData.Buffer buffer = DisplayData.CurrentDraw;
            if (!buffer.IsVisible[this.ID])
                return;
            if (isColorPass)
                effect.Parameters["Texture"].SetValue(this.BodyColor);
            Camera3D camera = MelradexGame.Instance.Camera;
            MeshInstance.DrawMesh(buffer.IsFarAwayLowPoly[this.ID] ? this.Specs.meshMainLowPoly : this.Specs.meshMainBody,
                effect, technique, this.BodyWorld(buffer.WorldSuspended[this.ID]), camera.View, camera.Proj);
            effect.Parameters["Texture"].SetValue(PaletteTexture);
        }

        /// <summary>The car's number on the doors and the roof, and its roof decal, at the car's frame world.</summary>
        public void DrawNumberAndDecals(Matrix world, string technique)
        {
            Camera3D camera = MelradexGame.Instance.Camera;
            this.DrawDecals(this.BodyWorld(world), camera.View, camera.Proj, technique);
        }

        /// <summary>
        /// The whole car, world applied to the model (for the icons), the model a little smaller
        /// and its box centred on the point that world shows in the middle of the icon.
        /// </summary>
        public void DrawIcon(string technique, Matrix world, Matrix view, Matrix proj)
        {
            ModelMesh body = this.Specs.meshMainBody;
            BoundingBox box = this.Specs.boundingBoxData.OriginalBox;
            world = Matrix.CreateTranslation(-(box.Min + box.Max) / 2) * Matrix.CreateScale(0.8f) * Matrix.CreateTranslation(IconCenter) * world;
            effect.Parameters["Texture"].SetValue(this.BodyColor);
            MeshInstance.DrawMesh(body, effect, technique, world, view, proj);
            effect.Parameters["Texture"].SetValue(PaletteTexture);
            foreach (ModelMesh mesh in new ModelMesh[] { this.Specs.meshGarniture, this.Specs.meshLightsRear })
                if (mesh != null)
                    MeshInstance.DrawMesh(mesh, effect, technique, world, view, proj);
            for (int w = 0; w < 4; w++)
                MeshInstance.DrawMesh(wheelMesh, effect, technique, this.WheelTransform(w, 0, 0) * world, view, proj);
            this.DrawDecals(world, view, proj, technique);
        }

        /// <summary>The point of the model that CarIcons' side view shows in the middle of an icon.</summary>
        static readonly Vector3 IconCenter = new Vector3(0.05f, 0, 0.0275f);

        /// <summary>Textured quads just off the body's surfaces (model space through modelWorld), alpha blended.</summary>
        void DrawDecals(Matrix modelWorld, Matrix view, Matrix proj, string technique)
        {
            RaceLogic race = RaceLogic.Instance;
            bool player = this.ID == PlayerCarIDs.X;
            Texture2D number = player ? race.GarageNumber(this.Specs.ID) : CarNumber.Textures[race.NamesAndNumbers[this.ID].Number];
            Texture2D roof = player ? race.GarageDecalTop(this.Specs.ID) : Decals.TexturesTop[race.NamesAndNumbers[this.ID].DecalRoof];

            BoundingBox box = this.Specs.boundingBoxData.OriginalBox;
            Vector3 size = box.Max - box.Min;
            const float lift = 0.0008f;
            float roofX = MathHelper.Lerp(box.Min.X, box.Max.X, 0.41f);
            float numberWidth = size.Y * 0.55f, numberHeight = numberWidth * CarNumber.Size.Y / CarNumber.Size.X;
            float decalSize = size.Y * 0.26f;

            GraphicsDevice device = effect.GraphicsDevice;
            BlendState blend = device.BlendState;
            RasterizerState rasterizer = device.RasterizerState;
            device.BlendState = BlendState.AlphaBlend;
            device.RasterizerState = RasterizerState.CullNone;
            effect.CurrentTechnique = effect.Techniques[technique];
            effect.Parameters["World"].SetValue(modelWorld);
            effect.Parameters["View"].SetValue(view);
            effect.Parameters["Projection"].SetValue(proj);

            // On the roof, read from behind: the number ahead, the decal on its background behind.
            Vector3 roofCenter = new Vector3(roofX, (box.Min.Y + box.Max.Y) / 2, box.Max.Z + lift);
            DrawQuad(number, roofCenter + Vector3.UnitX * decalSize / 2, -Vector3.UnitY, Vector3.UnitX, numberWidth * 1.15f, numberHeight * 1.15f);
            DrawQuad(Decals.Background, roofCenter - Vector3.UnitX * numberHeight * 1.15f / 2, -Vector3.UnitY, Vector3.UnitX, decalSize, decalSize);
            DrawQuad(roof, roofCenter - Vector3.UnitX * numberHeight * 1.15f / 2 + Vector3.UnitZ * lift, -Vector3.UnitY, Vector3.UnitX, decalSize, decalSize);
            // On the doors, low on the sides, read from each side.
            Vector3 door = new Vector3((box.Min.X + box.Max.X) / 2, 0, MathHelper.Lerp(box.Min.Z, box.Max.Z, 0.27f));
            DrawQuad(number, door + Vector3.UnitY * (box.Max.Y + lift), -Vector3.UnitX, Vector3.UnitZ, numberWidth, numberHeight);
            DrawQuad(number, door + Vector3.UnitY * (box.Min.Y - lift), Vector3.UnitX, Vector3.UnitZ, numberWidth, numberHeight);

            device.BlendState = blend;
            device.RasterizerState = rasterizer;
            effect.Parameters["Texture"].SetValue(PaletteTexture);
        }

        static readonly VertexPositionNormalTexture[] quad = new VertexPositionNormalTexture[6];

        /// <summary>One texture on a width x height rectangle at center, its image's right and up along right and up.</summary>
        static void DrawQuad(Texture2D texture, Vector3 center, Vector3 right, Vector3 up, float width, float height)
        {
            Vector3 normal = Vector3.Cross(right, up);
            right *= width / 2;
            up *= height / 2;
            VertexPositionNormalTexture topLeft = new VertexPositionNormalTexture(center - right + up, normal, Vector2.Zero);
            VertexPositionNormalTexture topRight = new VertexPositionNormalTexture(center + right + up, normal, Vector2.UnitX);
            VertexPositionNormalTexture bottomLeft = new VertexPositionNormalTexture(center - right - up, normal, Vector2.UnitY);
            VertexPositionNormalTexture bottomRight = new VertexPositionNormalTexture(center + right - up, normal, Vector2.One);
            quad[0] = topLeft; quad[1] = topRight; quad[2] = bottomLeft;
            quad[3] = bottomLeft; quad[4] = topRight; quad[5] = bottomRight;
            effect.Parameters["Texture"].SetValue(texture);
            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                effect.GraphicsDevice.DrawUserPrimitives(PrimitiveType.TriangleList, quad, 0, 2);
            }
        }
    }

    /// <summary>One mesh drawn at the transform of every car that shows it.</summary>
    public class MeshInstance
    {
        /// <summary>Triangles drawn through mesh instances since the game last reset it.</summary>
        public static int PrimitiveCount { get; set; }

        readonly ModelMesh mesh;
        readonly Effect effect;
        /// <summary>The world matrices of the cars that show the mesh this step.</summary>
        internal readonly List<Matrix> Worlds = new List<Matrix>();

        internal MeshInstance(ModelMesh mesh, Effect effect)
        {
            this.mesh = mesh;
            this.effect = effect;
        }

        /// <summary>An instance of mesh, or null when the model has no such mesh.</summary>
        internal static MeshInstance Of(ModelMesh mesh, Effect effect)
        {
            return mesh == null ? null : new MeshInstance(mesh, effect);
        }

        public void Draw(string technique)
        {
            this.Draw(technique, false, Vector3.Zero);
        }

        /// <summary>Draws the mesh at each stored matrix in the palette's colours; lit, it is lit from lightDirection (rear lights facing the camera).</summary>
        public void Draw(string technique, bool lit, Vector3 lightDirection)
        {
            if (this.Worlds.Count == 0)
                return;
            EffectParameter light = this.effect.Parameters["LightDirection"];
            Vector3 previousLight = light.GetValueVector3();
            if (lit && lightDirection != Vector3.Zero)
                light.SetValue(Vector3.Normalize(lightDirection));
            this.effect.Parameters["Texture"].SetValue(Car.PaletteTexture);
            Camera3D camera = MelradexGame.Instance.Camera;
            foreach (Matrix world in this.Worlds)
                DrawMesh(this.mesh, this.effect, technique, world, camera.View, camera.Proj);
            light.SetValue(previousLight);
        }

        /// <summary>Draws every part of mesh with effect's technique (and the effect's current texture).</summary>
        internal static void DrawMesh(ModelMesh mesh, Effect effect, string technique, Matrix world, Matrix view, Matrix proj)
        {
            GraphicsDevice device = effect.GraphicsDevice;
            effect.CurrentTechnique = effect.Techniques[technique];
            effect.Parameters["World"].SetValue(world);
            effect.Parameters["View"].SetValue(view);
            effect.Parameters["Projection"].SetValue(proj);
            foreach (ModelMeshPart part in mesh.MeshParts)
            {
                device.SetVertexBuffer(part.VertexBuffer);
                device.Indices = part.IndexBuffer;
                foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    device.DrawIndexedPrimitives(PrimitiveType.TriangleList, part.VertexOffset, part.StartIndex, part.PrimitiveCount);
                }
                PrimitiveCount += part.PrimitiveCount;
            }
        }
    }
}
