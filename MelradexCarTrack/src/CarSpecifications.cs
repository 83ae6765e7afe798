using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MelradexDataTypes;

namespace Melradex.CarTrack
{
    /// <summary>
    /// What one car model is: its model and meshes, its sizes and its driving figures.
    /// Sizes are read from the BODY mesh; the model has +X front, +Y left, +Z up and its origin
    /// at the centre of the footprint.
    /// </summary>
    public class CarSpecifications
    {
        public class BoundingBoxData
        {
            /// <summary>The body's bounds in model axes (Z up).</summary>
            public BoundingBox OriginalBox { get; set; }
        }

        /// <summary>Top-gear acceleration at peak torque, in world units per second squared.</summary>
        internal const float EngineAccel = 1.1f;
        internal const float RollingResistance = 0.05f;
        /// <summary>Grip (the most sideways acceleration the tyres give) per radian of the cornering figure.</summary>
        const float GripPerCornering = 240f;
        /// <summary>Where the axles are, as a part of the body length from its centre.</summary>
        const float AxleRatio = 0.31f;

        public CarSpecifications(int id, Model model, Matrix translationAdjust, float f0, float rotationSpeed, float f1, float f2, int i0,
            float yPosWheelToExhaust, float yPosWheelToIntake, float frontWheelTurnMax, float steeringWheelTurnMax, float tyreCorneringPerformance,
            Vector3 camCockpitPos, float camCockpitAngle, Vector3 camChase1Pos, float camChase1Angle, List<float> gearRatios, float f3,
            Melradex.CurveRelationship torqueCurve, float maxSpeed)
        {
            this.ID = id;
            this.TranslationAdjust = translationAdjust;
            this.meshMainBody = FindMesh(model, "BODY") ?? model.Meshes[0];
            this.meshMainLowPoly = FindMesh(model, "BODY_LOWPOLY") ?? this.meshMainBody;
            this.meshGarniture = FindMesh(model, "GARNITURE");
            this.meshGarnitureLowPoly = FindMesh(model, "GARNITURE_LOWPOLY");
            this.meshLightsRear = FindMesh(model, "LIGHTS_REAR");

            BoundingBoxes tag = this.meshMainBody.Tag as BoundingBoxes;
            BoundingBox box = tag != null ? tag.BBoxTransformed : BoundingBox.CreateFromSphere(this.meshMainBody.BoundingSphere);
            this.boundingBoxData = new BoundingBoxData() { OriginalBox = box };

            float scale = translationAdjust.Up.Length();
            Vector3 size = (box.Max - box.Min) * scale;
            this.Length = size.X;
            this.Width = size.Y;
            this.BoundingSphereRadius = size.Length() / 2f;
            float centre = (box.Max.X + box.Min.X) / 2f * scale;
            this.Offset_CenterModel_to_PitchPivot = centre;
            this.Offset_CenterModel_to_FrontAxisPivot = centre + this.Length * AxleRatio;
            this.Offset_CenterModel_to_RearAxisPivot = centre - this.Length * AxleRatio;
            this.Wheelbase = this.Length * AxleRatio * 2f;
            float wheelWidth = Car.DisplayData.WheelWidth > 0f ? Car.DisplayData.WheelWidth : 0.012f;
            float lateral = Math.Max(0f, this.Width / 2f - wheelWidth) * 1.05f;
            this.Offset_Lateral_Wheel = new Vector2(lateral, lateral);

            this.CamChase1Pos = camChase1Pos;
            this.MaxSpeed = maxSpeed;
            this.RotationSpeed = rotationSpeed;
            this.FrontWheelTurnMax = Math.Abs(frontWheelTurnMax);
            this.Grip = tyreCorneringPerformance * GripPerCornering;
            this.GearRatios = gearRatios.ToArray();
            this.TorqueCurve = torqueCurve;
            // Drag balances full throttle in top gear at MaxSpeed (where the engine turns at 95%).
            this.DragCoefficient = (EngineAccel * torqueCurve.Get(0.95f) - RollingResistance) / (maxSpeed * maxSpeed);
        }

        static ModelMesh FindMesh(Model model, string name)
        {
            foreach (ModelMesh m in model.Meshes)
                if (m.Name == name)
                    return m;
            return null;
        }

        public int ID { get; private set; }
        /// <summary>Applied after Car.ModelBase, in the car's frame axes (lift and scale of this model).</summary>
        public Matrix TranslationAdjust { get; private set; }
        public ModelMesh meshMainBody { get; private set; }
        public ModelMesh meshMainLowPoly { get; private set; }
        /// <summary>The other car meshes, null when the model lacks them.</summary>
        public ModelMesh meshGarniture { get; private set; }
        public ModelMesh meshGarnitureLowPoly { get; private set; }
        public ModelMesh meshLightsRear { get; private set; }
        public float MaxSpeed { get; private set; }
        public BoundingBoxData boundingBoxData { get; private set; }
        public float BoundingSphereRadius { get; private set; }
        public Vector3 CamChase1Pos { get; private set; }
        public float Offset_CenterModel_to_PitchPivot { get; private set; }
        public float Offset_CenterModel_to_FrontAxisPivot { get; private set; }
        public float Offset_CenterModel_to_RearAxisPivot { get; private set; }
        /// <summary>X front, Y rear: 1.05 times the distance from the centre line to the inner side of the wheels.</summary>
        public Vector2 Offset_Lateral_Wheel { get; private set; }

        public float Length { get; private set; }
        public float Width { get; private set; }
        public float Wheelbase { get; private set; }
        /// <summary>How fast the steering moves, in radians per 1/30 s (the ratio per second is 50 times it).</summary>
        public float RotationSpeed { get; private set; }
        public float FrontWheelTurnMax { get; private set; }
        public float Grip { get; private set; }
        /// <summary>Each gear's top speed is MaxSpeed * ratio / last ratio / 0.95.</summary>
        public float[] GearRatios { get; private set; }
        public Melradex.CurveRelationship TorqueCurve { get; private set; }
        public float DragCoefficient { get; private set; }

        public float GearTopSpeed(int gear)
        {
            return this.MaxSpeed * this.GearRatios[gear] / this.GearRatios[this.GearRatios.Length - 1] / 0.95f;
        }
    }
}
