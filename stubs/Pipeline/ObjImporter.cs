// Stand-in for MGCB's Assimp-based model importers (FbxImporter, OpenAssetImporter), whose native Assimp
// library needs a newer glibc than these machines have. Reads Wavefront .obj text files (v, vt, vn, o, g, f;
// other lines are ignored) and, like Assimp in MGCB, flips V and the winding order for XNA's conventions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Graphics;

namespace Stubs.Pipeline
{
    /// <summary>
    /// Imports an .obj file as a root node holding one MeshContent per OBJ object or group, named as in
    /// the file. Faces without normals get the face's flat normal; faces without UVs get (0, 0).
    /// Materials are not read: every mesh gets one plain white material.
    /// </summary>
    [ContentImporter(".obj", DisplayName = "OBJ Importer (stand-in for Assimp)", DefaultProcessor = "ModelProcessor")]
    public class ObjImporter : ContentImporter<NodeContent>
    {
        public override NodeContent Import(string filename, ContentImporterContext context)
        {
            NodeContent root = new NodeContent();
            root.Name = Path.GetFileNameWithoutExtension(filename);
            root.Identity = new ContentIdentity(filename, "ObjImporter");
            List<Vector3> positions = new List<Vector3>();
            List<Vector3> normals = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            // Each face is a polygon of corners; each corner holds position, UV and normal indices (-1: none).
            List<int[][]> faces = new List<int[][]>();
            string name = root.Name;
            BasicMaterialContent material = new BasicMaterialContent();
            material.Name = "default";
            material.DiffuseColor = Vector3.One;
            foreach (string rawLine in File.ReadAllLines(filename))
            {
                string[] t = rawLine.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (t.Length == 0)
                    continue;
                switch (t[0])
                {
                    case "v": positions.Add(new Vector3(Float(t[1]), Float(t[2]), Float(t[3]))); break;
                    case "vn": normals.Add(new Vector3(Float(t[1]), Float(t[2]), Float(t[3]))); break;
                    case "vt": uvs.Add(new Vector2(Float(t[1]), 1f - Float(t[2]))); break;
                    case "o":
                    case "g":
                        AddMesh(root, name, material, faces, positions, uvs, normals);
                        name = rawLine.Trim().Substring(1).Trim();
                        faces = new List<int[][]>();
                        break;
                    case "f":
                        int[][] face = new int[t.Length - 1][];
                        for (int i = 1; i < t.Length; i++)
                        {
                            string[] parts = t[i].Split('/');
                            face[i - 1] = new int[] {
                                Index(parts[0], positions.Count),
                                parts.Length > 1 ? Index(parts[1], uvs.Count) : -1,
                                parts.Length > 2 ? Index(parts[2], normals.Count) : -1 };
                        }
                        faces.Add(face);
                        break;
                }
            }
            AddMesh(root, name, material, faces, positions, uvs, normals);
            return root;
        }

        static void AddMesh(NodeContent root, string name, MaterialContent material, List<int[][]> faces,
            List<Vector3> positions, List<Vector2> uvs, List<Vector3> normals)
        {
            if (faces.Count == 0)
                return;
            MeshBuilder builder = MeshBuilder.StartMesh(name);
            builder.SwapWindingOrder = true;
            builder.SetMaterial(material);
            int normalChannel = builder.CreateVertexChannel<Vector3>(VertexChannelNames.Normal());
            int uvChannel = builder.CreateVertexChannel<Vector2>(VertexChannelNames.TextureCoordinate(0));
            // Positions are global in an OBJ file: each one this mesh uses becomes one of its own.
            Dictionary<int, int> local = new Dictionary<int, int>();
            foreach (int[][] face in faces)
                foreach (int[] corner in face)
                    if (!local.ContainsKey(corner[0]))
                        local[corner[0]] = builder.CreatePosition(positions[corner[0]]);
            foreach (int[][] face in faces)
            {
                Vector3 flat = Vector3.Cross(positions[face[1][0]] - positions[face[0][0]], positions[face[2][0]] - positions[face[0][0]]);
                flat = flat == Vector3.Zero ? Vector3.Up : Vector3.Normalize(flat);
                // A polygon is cut into a fan of triangles from its first corner.
                for (int i = 2; i < face.Length; i++)
                {
                    foreach (int[] corner in new int[][] { face[0], face[i - 1], face[i] })
                    {
                        builder.SetVertexChannelData(normalChannel, corner[2] >= 0 ? normals[corner[2]] : flat);
                        builder.SetVertexChannelData(uvChannel, corner[1] >= 0 ? uvs[corner[1]] : Vector2.Zero);
                        builder.AddTriangleVertex(local[corner[0]]);
                    }
                }
            }
            root.Children.Add(builder.FinishMesh());
        }

        static float Float(string s)
        {
            return float.Parse(s, CultureInfo.InvariantCulture);
        }

        /// <summary>OBJ indices start at 1; negative ones count back from the last element read.</summary>
        static int Index(string s, int count)
        {
            if (s.Length == 0)
                return -1;
            int i = int.Parse(s, CultureInfo.InvariantCulture);
            return i < 0 ? count + i : i - 1;
        }
    }
}
