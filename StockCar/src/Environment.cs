/*
 * Loads and draws the scenery around the race track (grandstands, floor, infield objects, start
 * arch, a cloud) and builds cached specifications for the stock car models.
 * Environment.LoadContent loads every model, notes which infield meshes to skip, loads four tracks
 * with matching infield placements, and measures the arch floor and grandstand boxes for
 * RoadTrack.LoadContent before creating one RoadTrack per track and selecting track 0. The draw
 * methods share the static models and the static overrideEffect and technique name, and read
 * RoadTrack.Instance, so they rely on LoadContent having run. StockCar builds each model's
 * CarSpecifications once, stores it in SpecsData.Data, and registers its body meshes with Main
 * once.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MelradexDataTypes;
using Melradex;
using Melradex.CarTrack;

namespace StockCar
{
	public class Environment
	{
		public static void LoadContent()
		{
			gradin = MelradexGame.ContentManager.Load<Model>(Statics.PathModelsEnv + "gradin");
			floor = MelradexGame.ContentManager.Load<Model>(Statics.PathModelsEnv + "floor");
			// Draw_NoEdges draws the floor with each mesh's own Effects[0], not with
			// overrideEffect directly, so the effect the floor holds after this call is what it
			// renders with.
			Drawing3D_V2.ChangeEffectUsedByModel(floor, overrideEffect);
			infieldObjects = MelradexGame.ContentManager.Load<Model>(Statics.PathModelsEnv + "infield");
			// Any infield mesh whose name contains "SKIP" (case-sensitive) records its parent bone
			// index, and DrawInFieldObjects never draws a mesh whose parent bone is in this list.
			indexInfieldBoneSkip = new List<int>();
			foreach (ModelMesh mesh in infieldObjects.Meshes)
			{
				if (mesh.Name.Contains("SKIP"))
					indexInfieldBoneSkip.Add(mesh.ParentBone.Index);
			}
			Model archsModel = MelradexGame.ContentManager.Load<Model>(Statics.PathModelsEnv + "startArch");
			startArchFloor = archsModel.Meshes["FLOORTEX"];
			startArchEnseigne = archsModel.Meshes["ENSEIGNE"];
			cloud = MelradexGame.ContentManager.Load<Model>(Statics.PathModelsEnv + "cloud").Meshes["CLOUD"];
			TextureSky = MelradexGame.ContentManager.Load<Texture2D>(Statics.PathTextures + "sky");
			List<Track> tracks = new List<Track>() { MelradexGame.ContentManager.Load<Track>(Statics.PathModelsEnv + "track0"),
				MelradexGame.ContentManager.Load<Track>(Statics.PathModelsEnv + "track1"),
				MelradexGame.ContentManager.Load<Track>(Statics.PathModelsEnv + "track2"),
				MelradexGame.ContentManager.Load<Track>(Statics.PathModelsEnv + "track3") };
			// Placement files are numbered from 0 to match track indexes, and the loop count
			// follows tracks.Count, so adding a track also needs an "infieldPlacements" asset with
			// the same index.
			List<ModelTransformsOnly> infieldPlacements = new List<ModelTransformsOnly>();
			for (int i = 0; i < tracks.Count; i++)
				infieldPlacements.Add(MelradexGame.ContentManager.Load<ModelTransformsOnly>(Statics.PathModelsEnv + "infieldPlacements" + i));
			// Both Tag casts throw InvalidCastException unless the meshes were built with
			// BoundingBoxes tags; the arch floor's top Y and the grandstand's X width go to
			// RoadTrack.LoadContent.
			BoundingBox floorBox = ((BoundingBoxes)(archsModel.Meshes["FLOORTEX"].Tag)).BBoxOriginal;
			BoundingBox gradinBox = ((BoundingBoxes)(gradin.Meshes[0].Tag)).BBoxOriginal;
			float gradinWidth = gradinBox.Max.X - gradinBox.Min.X;
			// Shared road data must be loaded before any RoadTrack is constructed below.
			RoadTrack.LoadContent(tracks, MelradexGame.ContentManager.Load<Texture2D>(Statics.PathTextures + "road1"), 0.05f, 0.01f, floorBox.Max.Y, gradinWidth, new Vector2(0.93066406f, 0.048828125f), new Vector2(0.25097656f, 0.14648438f), overrideEffect, Main.TechniqueLambert);
			for (int i = 0; i < tracks.Count; i++)
				new RoadTrack(i, tracks[i], infieldPlacements[i], false);
			// The RoadTrack objects are not kept here; track 0 is selected by index.
			RoadTrack.SwitchCurrent(0);
			new Environment();
		}

		private static Model gradin;
		private static Model floor;
		private static List<int> indexInfieldBoneSkip;
		private static ModelMesh startArchFloor;
		private static ModelMesh startArchEnseigne;
		private static ModelMesh cloud;
		private static Model infieldObjects;
		public static Texture2D TextureSky;
		public static Effect overrideEffect = null;
		public static string overrideEffectTechnique = "";
		public static Environment Instance = null;
		public static int InFieldDrawnCount;

		/// <summary>
		/// Rotates -90° about X; floorTransform then scales that by 20, and since XNA combines left
		/// to right, the rotation applies first.
		/// </summary>
		static readonly Matrix defaultTransform = Matrix.CreateRotationX(-MathHelper.PiOver2);
		static readonly Matrix floorTransform = defaultTransform * Matrix.CreateScale(20f);

		public Environment()
		{
			Instance = this;
		}

		public void Draw_NoEdges()
		{
			foreach (ModelMesh mesh in floor.Meshes)
				Drawing3D_V2.DrawModelMesh_CustomEffect(mesh.Effects[0], mesh, floorTransform, overrideEffectTechnique);
		}

		public void DrawGradins()
		{
			ModelMesh mesh = gradin.Meshes[0];
			foreach (Vector4 posRot in RoadTrack.Instance.GradinPositionsRotations)
			{
				// X, Y and Z hold the grandstand position and W its yaw in radians; the base
				// rotation comes first, then the yaw, then the translation.
				Matrix transform = defaultTransform * Matrix.CreateRotationY(posRot.W) * Matrix.CreateTranslation(new Vector3(posRot.X, posRot.Y, posRot.Z));
				Drawing3D_V2.DrawModelMesh_CustomEffect(overrideEffect, mesh, transform, overrideEffectTechnique);
			}
		}

		public void DrawInFieldObjects()
		{
			// The light points along the negated garage or results car position when those screens
			// show, otherwise along the camera-focus car's position, not negated.
			overrideEffect.Parameters["LightDirection"].SetValue(Vector3.Normalize(RaceLogic.Instance.ShowingGarageOrPaintShop ? Car.PlayerCar0.GarageTransform.Translation * -1f :
				RaceLogic.Instance.ShowingResults ? Car.PlayerCar0.ShowingResultsTransform.Translation * -1 : Melradex.CarTrack.Car.DisplayData.CurrentDraw.Positions[Melradex.CarTrack.Car.FocusOfCameraCar.ID]));
			// Counts only the infield meshes actually drawn by this call, so it is reset each
			// frame.
			InFieldDrawnCount = 0;
			foreach (ModelMesh mesh in infieldObjects.Meshes)
			{
				// DrawInField later puts the mesh's parent bone transform before this one, so
				// culling here uses a box that omits it.
				Matrix transform = Matrix.CreateRotationX(MathHelper.PiOver2) * RoadTrack.Instance.infield.BoneTransforms[mesh.ParentBone.Index];
				BoundingBox bb = Utils.BoundingBoxTransformed(((BoundingBoxes)(mesh.Tag)).BBoxTransformed, transform);
				// With no frustum available, every infield mesh is skipped; meshes wholly outside
				// it are skipped as well.
				BoundingFrustum frustum = QuakeCam.Enabled ? QuakeCam.Instance.Frustum : Melradex.CarTrack.Car.DisplayData.CurrentDraw.CamInfo.Frustum;
				if (indexInfieldBoneSkip.Contains(mesh.ParentBone.Index) || frustum == null || frustum.Contains(bb) == ContainmentType.Disjoint)
					continue;
				DrawInField(mesh, transform);
				InFieldDrawnCount++;
			}
			// The start arch pieces bypass culling and the counter, and each is lit along a
			// direction of the arch's own transform.
			overrideEffect.Parameters["LightDirection"].SetValue(RoadTrack.Instance.StartArchTransform.Up);
			DrawInField(startArchFloor, RoadTrack.Instance.StartArchTransform);
			overrideEffect.Parameters["LightDirection"].SetValue(RoadTrack.Instance.StartArchTransform.Backward);
			DrawInField(startArchEnseigne, RoadTrack.Instance.StartArchTransform);
		}

		public void DrawClouds()
		{
			// Cloud light comes from a fixed direction, and the cloud sits 50 units above the
			// origin.
			overrideEffect.Parameters["LightDirection"].SetValue(Vector3.Normalize(Vector3.Forward * 0.25f + Vector3.Down));
			DrawInField(cloud, Matrix.CreateTranslation(Vector3.Up * 50));
		}

		void DrawInField(ModelMesh mesh, Matrix transform)
		{
			// The bone transform is applied before the world transform so the mesh keeps its place
			// within the model.
			Drawing3D_V2.DrawModelMesh_CustomEffect(overrideEffect, mesh, mesh.ParentBone.Transform * transform, overrideEffectTechnique);
		}
	}

	public class StockCar : Car
	{
		public class SpecsData
		{
			/// <summary>
			/// Counts consecutive defined enum values from 0; with the eight Id values it returns
			/// 8, and it is recomputed on each read, unlike NbModels.
			/// </summary>
			public static int CountModels { get { int i = 0; while (System.Enum.IsDefined(typeof(Id), i)) { i++; } return i; } }
			public enum Id { SHELBY_67, NASCAR, DODGE_CHALLENGER, CHEVROLET_STINGRAY, CHEVROLET_IMPALA, CHEVROLET_BEL_AIR, FORD_GRAN_TORINO, FORD_THUNDERBIRD_64 }
			public static Id IdFromCarNum(int carID)
			{
				// Car numbers wrap around the models, e.g. carID 10 gives 10 % 8 = 2,
				// DODGE_CHALLENGER.
				return (Id)(carID % CountModels);
			}
			public static string ModelSuffix(Id id)
			{
				switch (id)
				{
					case Id.DODGE_CHALLENGER: return "05-Challenger-Cartoon";
					case Id.FORD_GRAN_TORINO: return "02-Ford-GranTorino";
					case Id.FORD_THUNDERBIRD_64: return "03-Thunderbird-64-0";
					case Id.CHEVROLET_BEL_AIR: return "04-Chevy-BelAir";
					case Id.CHEVROLET_STINGRAY: return "06-Stingray";
					case Id.CHEVROLET_IMPALA: return "08-Chevrolet-Impala";
					case Id.SHELBY_67: return "01-Shelby-Mustang-67";
					case Id.NASCAR: return "07-Nascar";
				}
				// Reached only for an undefined Id; it gives the id plus one as two digits, e.g. 9
				// gives "10".
				return ((int)id + 1).ToString("00");
			}
			public static readonly int NbModels = CountModels;
			/// <summary>
			/// Filled lazily by BuildSpecs, one entry per model.
			/// </summary>
			public static CarSpecifications[] Data = new CarSpecifications[NbModels];
			public static readonly float FrontWheelTurnMax = MathHelper.ToRadians(-45);
			public static readonly float SteeringWheelTurnMax = MathHelper.PiOver2;
			public static readonly float TyreCorneringPerformance = MathHelper.ToRadians(0.54f);
			public static readonly float MaxSpeed = Units.MPH2GameSpeed(212);
			public static CurveRelationship TorqueCurve;
			public static readonly Vector3 CamCockpitPos_Default = new Vector3(0, 0.148f, 0.266f) * 0.4174f;
			public static readonly Vector3 CamChase1Pos_Default = new Vector3(0, 0.072f, 0.12f) * 9 / 7;
			public static readonly float CamCockpitAngle_Default = MathHelper.ToRadians(-3.78f);
			public static readonly float CamChase1Angle_Default = MathHelper.ToRadians(-10);
			/// <summary>
			/// From 0.27 up, torque falls from 1 along a fifth power, e.g. 0.635 gives (0.365 /
			/// 0.73)^5 = 0.03125, so 0.96875; below 0.27 it blends from 0.5 toward 1 by
			/// MyMath.SqrtN.
			/// </summary>
			public static float TorqueCurveCB(float rpmParameter)
			{
				if (rpmParameter >= 0.27f)
					return MathHelper.Lerp(1, 0, (float)System.Math.Pow((rpmParameter - 0.27f) / 0.73f, 5));
				else
					return MathHelper.Lerp(0.5f, 1, MyMath.SqrtN(rpmParameter / 0.27f, 1));
			}
			/// <summary>
			/// BuildSpecs passes TorqueCurve into every CarSpecifications, so this must run before
			/// the first StockCar is built.
			/// </summary>
			public static void LoadContent()
			{
				TorqueCurve = new CurveRelationship(TorqueCurveCB, 0.02f);
			}
		}

		static CarSpecifications BuildSpecs(SpecsData.Id modelID)
		{
			// Built once per model; later cars of the same model share this instance and its
			// loaded Model.
			if (SpecsData.Data[(int)modelID] == null)
			{
				Vector3 chase1Pos = SpecsData.CamChase1Pos_Default;
				Vector3 cockpitPos = SpecsData.CamCockpitPos_Default;
				float cockpitAngle = SpecsData.CamCockpitAngle_Default;
				float chase1Angle = SpecsData.CamChase1Angle_Default;
				float yPosWheelToExhaust = (0.056f / 2);
				float yPosWheelToIntake = (0.056f / 2);
				float rotationSpeed = MathHelper.ToRadians(4.5f);
				// Where a scale follows the translation, the offset is scaled too, e.g. Stingray
				// rises 0.005 × 1.05 = 0.00525.
				Matrix translationAdjust = Matrix.Identity;
				switch (modelID)
				{
					case SpecsData.Id.NASCAR:
						translationAdjust = Matrix.CreateTranslation(Vector3.Up * 0.005f);
						rotationSpeed = MathHelper.ToRadians(2.7f);
						break;
					case SpecsData.Id.SHELBY_67:
						translationAdjust = Matrix.CreateTranslation(Vector3.Up * 0.002f);
						break;
					case SpecsData.Id.CHEVROLET_STINGRAY:
						translationAdjust = Matrix.CreateTranslation(Vector3.Up * 0.005f) * Matrix.CreateScale(1.05f);
						break;
					case SpecsData.Id.DODGE_CHALLENGER:
						translationAdjust = Matrix.CreateTranslation(Vector3.Up * 0.002f) * Matrix.CreateScale(0.95f);
						break;
					case SpecsData.Id.FORD_THUNDERBIRD_64:
						translationAdjust = Matrix.CreateTranslation(Vector3.Up * 0.001f) * Matrix.CreateScale(0.9f);
						break;
					case SpecsData.Id.CHEVROLET_BEL_AIR:
						translationAdjust = Matrix.CreateScale(0.95f);
						break;
					case SpecsData.Id.CHEVROLET_IMPALA:
						translationAdjust = Matrix.CreateScale(0.95f);
						rotationSpeed = MathHelper.ToRadians(2.7f);
						break;
				}
				MelradexGame.ContentLoadString = "Model";
				SpecsData.Data[(int)modelID] = new CarSpecifications((int)modelID,
					MelradexGame.ContentManager.Load<Model>(Statics.PathModelsCar + "car" + SpecsData.ModelSuffix(modelID)),
					translationAdjust, 0.36f, rotationSpeed, 573.42816f, 0.36f, 30,
					yPosWheelToExhaust, yPosWheelToIntake, SpecsData.FrontWheelTurnMax, SpecsData.SteeringWheelTurnMax, SpecsData.TyreCorneringPerformance,
					cockpitPos, cockpitAngle, chase1Pos, chase1Angle,
					new List<float> { 1.1f, 2.5f, 3.9f, 4.85f },
					8f * (float)System.Math.Pow(10, -6), SpecsData.TorqueCurve, SpecsData.MaxSpeed);
			}
			return SpecsData.Data[(int)modelID];
		}
		public StockCar(SpecsData.Id modelID, SolidTexture BodySolidColor) : base(BuildSpecs(modelID), Statics.PathTextures, BodySolidColor, Items.Count)
		{
			// Cars of one model share cached specs, so their body meshes are the same objects; the
			// check on the main body keeps both meshes from being added twice.
			if (!Main.MeshesWithChangingParameters.Contains(Specs.meshMainBody))
			{
				Main.MeshesWithChangingParameters.Add(Specs.meshMainBody);
				Main.MeshesWithChangingParameters.Add(Specs.meshMainLowPoly);
			}
		}
	}
}
