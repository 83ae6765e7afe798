/*
 * Keeps a pool of 1000 mark records behind one static instance, each holding up to 50 positions. A
 * caller passes -1 to UpdateMark to take a fresh record from the free queue, then passes the
 * returned id on later calls to add positions to that record. Draw draws only the records flagged
 * alive, and a record becomes alive when it is taken from the queue.
 */
using System;
using System.Collections.Generic;
using Melradex;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace StockCar
{
    public class TyreMarks : ObjDrawUpdate
    {
        public static TyreMarks Instance = null;

        private class Mark
        {
            /// <summary>
            /// Update drops positions past this count without any signal, so a mark stops growing
            /// after 50 points.
            /// </summary>
            private const int MaxPositions = 50;
            public readonly int Id;
            public bool Alive;
            private Vector3[] positions;
            int posNum;

            public Mark(int id)
            {
                this.Id = id;
                Alive = false;
                positions = new Vector3[MaxPositions];
            }

            /// <summary>
            /// Runs when the record is taken from the free queue; it sets the count back to zero,
            /// so the old array contents are overwritten rather than cleared.
            /// </summary>
            public void Reset()
            {
                Alive = true;
                posNum = 0;
            }

            public void Update(Vector3 additionalPos)
            {
                if (posNum < MaxPositions)
                {
                    positions[posNum++] = additionalPos;
                    UpdateVertexes();
                }
            }

            public void Draw()
            {

            }

            private void UpdateVertexes()
            {
            }
        }

        private const int MaxTyreMarks = 1000;
        private static BasicEffect effect;
        private static Texture2D tex;

        Mark[] Marks;
        Queue<Mark> freeMarks;

        /// <summary>
        /// A second construction throws, because Instance, the texture and the effect are all
        /// static and shared.
        /// </summary>
        public TyreMarks()
        {
            if (Instance != null)
            {
                throw new Exception("only one instance supported");
            }
            Instance = this;
            tex = MelradexGame.ContentManager.Load<Texture2D>(Statics.PathTextures + "tyreMarks");
            effect = new BasicEffect(MelradexGame.Draw2D.Device);
            effect.PreferPerPixelLighting = true;
            effect.EnableDefaultLighting();
            effect.DirectionalLight0.SpecularColor = Color.Black.ToVector3();
            effect.DirectionalLight1.SpecularColor = Color.Black.ToVector3();
            effect.DirectionalLight2.SpecularColor = Color.Black.ToVector3();
            effect.LightingEnabled = true;

            Marks = new Mark[MaxTyreMarks];
            freeMarks = new Queue<Mark>(MaxTyreMarks);
            // Records are queued in id order, so the first three requests get ids 0, 1 and 2.
            for (int i = 0; i < MaxTyreMarks; ++i)
            {
                Marks[i] = new Mark(i);
                freeMarks.Enqueue(Marks[i]);
            }
        }

        public override void Update(GameTime gameTime)
        {
            
        }

        public override void Draw(GameTime gameTime)
        {
            foreach (Mark mark in Marks)
            {
                if (mark.Alive)
                    mark.Draw();
            }
        }

        /// <summary>
        /// An id outside 0..999 other than -1 throws from the array index.
        /// </summary>
        public int UpdateMark(int id, Vector3 pos)
        {
            Mark mark;
            if (id == -1)
            {
                if (freeMarks.Count == 0)
                {
                    // The caller gets -1 back, so its next call asks for a fresh record again.
                    return -1;
                }
                mark = freeMarks.Dequeue();
                mark.Reset();
            }
            else
            {
                mark = Marks[id];
            }

            mark.Update(pos);

            return mark.Id;
        }
    }
}
