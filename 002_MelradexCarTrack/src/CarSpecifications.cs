using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Melradex.CarTrack
{
    /// <summary>
    /// What one car model is: its model and meshes, its sizes and its driving figures.
    /// </summary>
    public class CarSpecifications
    {
        public class BoundingBoxData
        {
            public BoundingBox OriginalBox { get; set; }
        }

        public CarSpecifications(int id, Model model, Matrix translationAdjust, float f0, float rotationSpeed, float f1, float f2, int i0,
            float yPosWheelToExhaust, float yPosWheelToIntake, float frontWheelTurnMax, float steeringWheelTurnMax, float tyreCorneringPerformance,
            Vector3 camCockpitPos, float camCockpitAngle, Vector3 camChase1Pos, float camChase1Angle, List<float> gearRatios, float f3,
            Melradex.CurveRelationship torqueCurve, float maxSpeed)
        {
            throw new NotImplementedException();
        }

        public int ID { get; private set; }
        public ModelMesh meshMainBody { get; private set; }
        public ModelMesh meshMainLowPoly { get; private set; }
        public float MaxSpeed { get; private set; }
        public BoundingBoxData boundingBoxData { get; private set; }
        public float BoundingSphereRadius { get; private set; }
        public Vector3 CamChase1Pos { get; private set; }
        public float Offset_CenterModel_to_PitchPivot { get; private set; }
        public float Offset_CenterModel_to_FrontAxisPivot { get; private set; }
        public Vector2 Offset_Lateral_Wheel { get; private set; }
        public Matrix TranslationAdjust { get; private set; }
    }
}
