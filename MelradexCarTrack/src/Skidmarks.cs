/*
 * Builds and draws tyre skid marks. Each car's Info keeps its last two skidding frames, and once
 * both exist it calls Add, which turns each rear wheel's path between them into two triangles in a
 * CPU ring of vertices. When the ring wraps, its contents are swapped with one of a small pool of
 * GPU vertex buffers, so older marks stay drawn while the ring keeps filling. Draw renders the
 * ring as user primitives, then every buffer filled so far. LoadContent has to run first, and
 * Reset does nothing before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Melradex.CarTrack
{
    public class Skidmarks
    {
        #region

        static readonly int NbBuffers = 3;

        static int primitiveCount; // 3 vertices = 1 triangle primitive
        /// <summary>
        /// Next slot to write in the vertex ring; it wraps to 0, and that wrap is what triggers the
        /// buffer swap in Add.
        /// </summary>
        static int freeIndex;

        static VertexSkid[] vertices;
        static Effect effect;

        static VertexBuffer[] vertexBuffers;
        static VertexSkid[] verticesTempForSwap;
        /// <summary>
        /// Marks which pool buffers hold uploaded marks; only those are drawn.
        /// </summary>
        static bool[] vertexBufferIsSet;
        
        /// <summary>
        /// Pool buffer that the next ring wrap uploads into, cycling 0, 1, 0 and so on.
        /// </summary>
        static int CurrentBuffer;

        #endregion

        #region General
        public static void LoadContent()
        {
            effect = MelradexGame.ContentManager.Load<Effect>("Effects/Skidmark");
            effect.Parameters["DepthFactor"].SetValue(0.0002f);
            effect.Parameters["Color"].SetValue(Color.Black.ToVector3());

            // 523200 bytes at the 16-byte stride gives 32700 vertices, i.e. 10900 triangles or
            // 5450 six-vertex wheel quads; 32700 is a multiple of 6, so freeIndex returns to
            // exactly 0 after a whole quad.
            vertices = new VertexSkid[523200 / VertexSkid.VertexDeclaration.VertexStride];

            // With NbBuffers 3 this holds two buffers, each the size of the ring, so up to three
            // ring-fulls of marks are on screen: the ring plus both buffers.
            vertexBuffers = new VertexBuffer[NbBuffers - 1]; // pool
            for (int i=0; i<vertexBuffers.Length; i++)
                vertexBuffers[i] = new VertexBuffer(MelradexGame.Draw2D.Device, typeof(VertexSkid), vertices.Length, BufferUsage.None);

            vertexBufferIsSet = new bool[vertexBuffers.Length];
            CurrentBuffer = 0;

            // Scratch copy for a buffer's old contents, read back during a swap.
            verticesTempForSwap = new VertexSkid[vertices.Length];

            Reset();
        }

        public static void Reset()
        {
            if (vertexBufferIsSet == null)
                return;

            freeIndex = 0;
            // Buffers are only marked unset; their data and CurrentBuffer stay as they are and get
            // overwritten by later wraps.
            primitiveCount = 0;

            for (int i=0; i<vertexBufferIsSet.Length; i++)
                vertexBufferIsSet[i] = false;
        }

        public static void Draw()
        {
            // True when the ring has triangles; the same render state is set in either branch, so
            // the buffer loop below always draws with it.
            bool isFirstVertexBuffer = (primitiveCount > 0);

            if (isFirstVertexBuffer) // draw the first one
            {
                MelradexGame.Draw2D.Device.RasterizerState = RasterizerState.CullNone;
                MelradexGame.Draw2D.Device.DepthStencilState = DepthStencilState.Default;
                MelradexGame.Draw2D.Device.BlendState = BlendState.AlphaBlend;

                effect.Parameters["View"].SetValue(MelradexGame.Instance.Camera.View);
                effect.Parameters["Projection"].SetValue(MelradexGame.Instance.Camera.Proj);

                effect.CurrentTechnique.Passes[0].Apply();
                try
                {
                    // Before the first wrap this draws only the filled front of the ring; once
                    // primitiveCount reaches its cap, the whole array is drawn.
                    MelradexGame.Draw2D.Device.DrawUserPrimitives(PrimitiveType.TriangleList, vertices, 0, primitiveCount);
                }
                catch (Exception e)
                {
                    // A failed draw is logged and a debugger break is requested, then drawing goes
                    // on.
                    Utils.DebugOut(e);
                    Utils.BreakDebugger();
                }
            }

            // then draw the others

            if (!isFirstVertexBuffer)
            {
                MelradexGame.Draw2D.Device.RasterizerState = RasterizerState.CullNone;
                MelradexGame.Draw2D.Device.DepthStencilState = DepthStencilState.Default;
                MelradexGame.Draw2D.Device.BlendState = BlendState.AlphaBlend;

                effect.Parameters["View"].SetValue(MelradexGame.Instance.Camera.View);
                effect.Parameters["Projection"].SetValue(MelradexGame.Instance.Camera.Proj);

                effect.CurrentTechnique.Passes[0].Apply();
            }

            for (int i=0; i<vertexBuffers.Length; i++)
            {
                if (vertexBufferIsSet[i])
                {
                    try
                    {
                        MelradexGame.Draw2D.Device.SetVertexBuffer(vertexBuffers[i]);
                        // Each set buffer is drawn in full, vertices.Length / 3 triangles.
                        MelradexGame.Draw2D.Device.DrawPrimitives(PrimitiveType.TriangleList, 0, vertices.Length / 3);
                    }
                    catch (Exception e)
                    {
                        Utils.DebugOut(e);
                        Utils.BreakDebugger();
                    }
                }
            }
        }
        #endregion

        #region class Info
        /// <summary>
        /// Per-car record of recent skidding frames, fed by Set, which calls Add once two frames
        /// are held.
        /// </summary>
        public class Info
        {
            #region data

            /// <summary>
            /// Two frames, the latest and the one before, which is enough to span one quad per
            /// wheel.
            /// </summary>
            static readonly int nbFrames = 2;


            public struct Frame {
                public Vector3 Pos;
                public Vector3 Forward;
                public Vector3 RightDir;
                public Vector3 VeloOrtho;
                public float SkidRatio;

                public void Set(Vector3 pos, Vector3 forward, Vector3 right, Vector3 veloOrtho, float skidRatio) {
                    this.Pos = pos;
                    this.Forward = forward;
                    this.RightDir = right;
                    this.VeloOrtho = veloOrtho;
                    this.SkidRatio = skidRatio;
                }
            };

            private Car car;

            private int index;
            private bool ready = false;

            private Frame[] frames;

            private const int WheelFrontLeft = 0;
            private const int WheelFrontRight = 1;
            private const int WheelRearLeft = 2;
            private const int WheelRearRight = 3;

            #endregion

            #region Properties
            private float LenFrontAxis { get { return car.Specs.Offset_CenterModel_to_FrontAxisPivot; } }
            private float WheelWidth { get { return Car.DisplayData.WheelWidth / 2f; } }
            private Vector2 LenLateral { get { return car.Specs.Offset_Lateral_Wheel; } }

            public bool Ready { get { return ready; } }
            /// <summary>
            /// True once any frame has been written since the last reset; index alone is not
            /// enough, because it returns to 0 after the second write.
            /// </summary>
            public bool AnyFrameIsSet { get { return ready || (index > 0); } }
 
            #endregion

            #region Constructor & reset
            public Info(Car car)
            {
                this.car = car;
                this.frames = new Frame[nbFrames];
            }

            public void Reset()
            {
                index = 0;
                ready = false;
            }
            #endregion

            #region Main public functions
            public void Set(Vector3 pos, Vector3 up, Vector3 forward, Vector3 right, Vector3 veloOrtho, float skidRatio)
            {
                // A frame with no skid ends the mark, so the next skidding frame starts a new one
                // instead of joining onto the last one recorded.
                if (skidRatio <= 0)
                {
                    Reset();
                    return;
                }

                // The position is stored 0.002 along up from the given point, and index then moves
                // on to the older slot.
                frames[index].Set(pos + up * 0.002f, forward, right, veloOrtho, skidRatio);

                // Ready turns on when the last slot is filled. After a reset, one Set fills slot
                // 0, and the next fills slot 1, sets ready and calls Add.
                if (!ready && index == nbFrames - 1)
                    ready = true;
                index = (index + 1) % nbFrames;

                if (ready)
                    Skidmarks.Add(this);
            }

            public Vector3 Vertex(int wheelID, int vertexID)
            {
                // Vertices 0 and 1 come from the frame written by the latest Set, and 2 and 3 from
                // the one before; adding 2*nbFrames keeps the operand non-negative. With index 1
                // (last write in slot 0), vertexID 0 reads slot (1-2-1+4)%2=0 and vertexID 2 reads
                // slot (1-2+4)%2=1.
                Frame f = frames[(index - 2 - (vertexID < 2 ? 1 : 0) + 2*nbFrames) % nbFrames];

                // Wheel IDs 0 and 1 are shifted forward by the front axis offset, and 2 and 3 stay
                // at the frame position.
                float a = ((wheelID < 2) ? LenFrontAxis : 0);
                // Even wheel IDs go to the +RightDir side and odd ones to the other; the lateral
                // offset uses X for IDs 0 and 1 and Y for IDs 2 and 3.
                float b = ((wheelID % 2 == 0) ? 1 : -1) * ((wheelID < 2) ? LenLateral.X : LenLateral.Y) / 1.05f;
                float e = (vertexID % 2 == 0) ? 1 : -1;

                // The wheel is pushed outward by WheelWidth on its side. Vertices 0 and 2 sit
                // WheelWidth along +VeloOrtho and 1 and 3 along -VeloOrtho, so each frame gives
                // two points and two frames give a quad.
                return (f.Pos + f.Forward * a + f.RightDir * (b + WheelWidth * Math.Sign(b)) + f.VeloOrtho * WheelWidth * e);
            }

            /// <summary>
            /// Skid ratio of the older frame, the one vertices 2 and 3 come from; AlphaPrevious
            /// reads the latest frame.
            /// </summary>
            public float AlphaCurrent { get { return frames[(index - 2 + nbFrames) % nbFrames].SkidRatio; } }

            public float AlphaPrevious { get { return frames[(index - 3 + 2*nbFrames) % nbFrames].SkidRatio; } }

            #endregion
        }
        #endregion

        #region class VertexSkid
        public struct VertexSkid : IVertexType
        {
            #region data
            public Vector3 Position;
            public float Alpha;
            #endregion

            #region buffer handling
            /// <summary>
            /// Alpha goes as a single float in TEXCOORD0 right after the 12-byte position, for a
            /// 16-byte stride.
            /// </summary>
            public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration(
                new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
                new VertexElement(12, VertexElementFormat.Single, VertexElementUsage.TextureCoordinate, 0)
                );

            public VertexSkid(Vector3 position, float alpha)
            {
                this.Position = position;
                this.Alpha = alpha;
            }

            VertexDeclaration IVertexType.VertexDeclaration
            {
                get { return VertexDeclaration; }
            }
            #endregion
        }
        #endregion

        #region class Skidmarks functions
        static private float PeriodRatio
        {
            get
            {
                double s = MelradexGame.gameTime.TotalGameTime.TotalSeconds;
                s = (s - RaceLogic.Instance.RaceStartTime) / 600.0f;
                return (float)s % 1;
            }
        }

        public static void Add(Info info)
        {
            // Only wheel IDs 2 and 3 leave marks.
            for (int i=2; i<4; i++)
            {
                Vector3 V0 = info.Vertex(i, 0);
                Vector3 V1 = info.Vertex(i, 1);
                Vector3 V2 = info.Vertex(i, 2);
                Vector3 V3 = info.Vertex(i, 3);

                float AlphaCurrentPointOnWheel = info.AlphaCurrent;
                float AlphaPreviousPointOnWheel = info.AlphaPrevious;

                // The quad V0..V3 is split into the triangles V0,V1,V2 and V1,V2,V3.
                NewTriangle(V0, V1, V2, AlphaCurrentPointOnWheel, AlphaPreviousPointOnWheel, true);
                NewTriangle(V1, V2, V3, AlphaCurrentPointOnWheel, AlphaPreviousPointOnWheel, false);

                // Checked after each wheel's six vertices; since the ring holds a whole number of
                // quads, this catches every wrap.
                if (((freeIndex == 0) && (primitiveCount > 0)))
                { 
                    // If this buffer already holds marks, its old vertices are read back, the full
                    // ring is uploaded, and the old vertices become the ring's contents, to be
                    // overwritten from slot 0. On the third wrap, buffer 0's first-fill marks come
                    // back into the ring and are replaced quad by quad.
                    bool previousBufferMustBeSwapped = vertexBufferIsSet[CurrentBuffer];

                    if (previousBufferMustBeSwapped)
                        vertexBuffers[CurrentBuffer].GetData(verticesTempForSwap);

                    vertexBuffers[CurrentBuffer].SetData(vertices);                    
                    vertexBufferIsSet[CurrentBuffer] = true;
                    
                    if (previousBufferMustBeSwapped)
                        verticesTempForSwap.CopyTo(vertices, 0);

                    CurrentBuffer = (CurrentBuffer + 1) % vertexBuffers.Length;
                }
            }
        }

        private static void NewTriangle(Vector3 V0, Vector3 V1, Vector3 V2, float AlphaCurrent, float AlphaPrevious, bool isFirstTriangle)
        {
            NewVertex(V0, AlphaPrevious, isFirstTriangle);
            NewVertex(V1, isFirstTriangle ? AlphaPrevious : AlphaCurrent, !isFirstTriangle);
            NewVertex(V2, AlphaCurrent, isFirstTriangle);



            // primitiveCount stops at the ring's triangle capacity, and from then on Draw draws
            // the whole ring.
            if (primitiveCount < vertices.Length / 3)
                primitiveCount++;
        }

        private static void NewVertex(Vector3 value, float Alpha, bool side)
        {
            vertices[freeIndex] = new VertexSkid(value, Alpha);

            // Wraps to 0 at the end, overwriting the oldest vertices in the ring.
            freeIndex = (freeIndex + 1) % vertices.Length;
        }
        #endregion
    }
}
