// Stand-in for mgfxc, MonoGame's effect compiler, which needs Windows' D3DCompiler and cannot run on these machines.
// It packs an effect written in GLSL into MonoGame's MGFX v10 OpenGL format; MGCB writes that into the .xnb for
// Microsoft.Xna.Framework.Content.EffectReader, so ContentManager.Load<Effect> reads it as it would mgfxc's output.
//
// Source (.glfx, read by MGCB's EffectImporter): lines starting with '@' are directives, other lines are the GLSL
// (1.10, entry point main) of the section above them.
//   @param float|float2|float3|float4|float4x4|bool NAME [default values]
//   @param texture NAME [wrap|clamp]     wrap/clamp: the sampler also sets a linear sampler state with that addressing
//   @common                              GLSL put before every later shader (varyings, helpers)
//   @vertex NAME  /  @pixel NAME         one shader
//   @technique NAME VERTEX PIXEL         one pass "P0"; '-' keeps the shader already set (SpriteBatch's)
// Shaders use parameters by name: those a shader names are packed into its uniform array and #defined onto it, and
// textures become "uniform sampler2D NAME". Vertex attributes are named by usage and index: position0, color0,
// texcoord0, normal0. Vertex shaders write gl_Position = PosFixup(clip position) to follow MonoGame's GL conventions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content.Pipeline.Graphics;
using Microsoft.Xna.Framework.Content.Pipeline.Processors;

namespace Stubs.Pipeline
{
    /// <summary>Builds an MGFX OpenGL effect from a .glfx GLSL effect source.</summary>
    [ContentProcessor(DisplayName = "GLSL Effect - Stubs")]
    public class GlslEffectProcessor : ContentProcessor<EffectContent, CompiledEffectContent>
    {
        private class Param { public string Name, Type, Address; public float[] Values; }
        private class Shader { public string Name; public bool IsVertex; public StringBuilder Code; }

        private const string PosFixup = "uniform vec4 posFixup;\nvec4 PosFixup(vec4 p) { p.y *= posFixup.y; p.xy += posFixup.zw * p.ww; p.z = p.z * 2.0 - p.w; return p; }\n";
        private static readonly string[] Usages = { "position", "color", "texcoord", "normal" };

        public override CompiledEffectContent Process(EffectContent input, ContentProcessorContext context)
        {
            List<Param> parameters = new List<Param>();
            List<Shader> shaders = new List<Shader>();
            List<string[]> techniques = new List<string[]>();
            StringBuilder common = new StringBuilder(), section = null;
            foreach (string line in input.EffectCode.Replace("\r", "").Split('\n'))
            {
                string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (!line.StartsWith("@"))
                    section?.AppendLine(line);
                else if (w[0] == "@param")
                    parameters.Add(new Param { Type = w[1], Name = w[2], Address = w[1] == "texture" && w.Length > 3 ? w[3] : null,
                        Values = w[1] == "texture" ? null : Array.ConvertAll(w[3..], s => float.Parse(s, CultureInfo.InvariantCulture)) });
                else if (w[0] == "@technique")
                    techniques.Add(w);
                else if (w[0] == "@common")
                    section = common;
                else
                {
                    Shader shader = new Shader { Name = w[1], IsVertex = w[0] == "@vertex", Code = new StringBuilder(common.ToString()) };
                    shaders.Add(shader);
                    section = shader.Code;
                }
            }

            MemoryStream body = new MemoryStream();
            BinaryWriter cbufferTable = new BinaryWriter(new MemoryStream()), writer = new BinaryWriter(body);
            int cbufferCount = 0;
            writer.Write(shaders.Count);
            foreach (Shader shader in shaders)
            {
                string code = shader.Code.ToString(), array = shader.IsVertex ? "vs_uniforms_vec4" : "ps_uniforms_vec4";
                StringBuilder prelude = new StringBuilder(shader.IsVertex ? PosFixup : "");
                List<int> entries = new List<int>(), samplers = new List<int>();
                int registers = 0;
                for (int i = 0; i < parameters.Count; i++)
                {
                    Param p = parameters[i];
                    if (!Regex.IsMatch(code, @"\b" + p.Name + @"\b"))
                        continue;
                    if (p.Type == "texture")
                    {
                        samplers.Add(i);
                        prelude.AppendLine("uniform sampler2D " + p.Name + ";");
                        continue;
                    }
                    string r = array + "[" + registers + "]";
                    prelude.AppendLine("#define " + p.Name + " " + (p.Type == "float4x4"
                        ? string.Format("mat4({0}[{1}], {0}[{2}], {0}[{3}], {0}[{4}])", array, registers, registers + 1, registers + 2, registers + 3)
                        : r + (p.Type == "float2" ? ".xy" : p.Type == "float3" ? ".xyz" : p.Type == "float4" ? "" : ".x")));
                    entries.Add(i);
                    entries.Add(registers * 16);
                    registers += p.Type == "float4x4" ? 4 : 1;
                }
                if (registers > 0)
                {
                    prelude.Insert(0, "uniform vec4 " + array + "[" + registers + "];\n");
                    cbufferTable.Write(array);
                    cbufferTable.Write((short)(registers * 16));
                    cbufferTable.Write(entries.Count / 2);
                    for (int e = 0; e < entries.Count; e += 2)
                    {
                        cbufferTable.Write(entries[e]);
                        cbufferTable.Write((ushort)entries[e + 1]);
                    }
                }

                writer.Write(shader.IsVertex);
                byte[] glsl = Encoding.ASCII.GetBytes(prelude + code);
                writer.Write(glsl.Length);
                writer.Write(glsl);
                writer.Write((byte)samplers.Count);
                for (int s = 0; s < samplers.Count; s++)
                {
                    Param p = parameters[samplers[s]];
                    writer.Write((byte)0); // 2D
                    writer.Write((byte)s); // texture slot
                    writer.Write((byte)s); // sampler slot
                    writer.Write(p.Address != null);
                    if (p.Address != null)
                    {
                        byte address = (byte)(p.Address == "wrap" ? TextureAddressMode.Wrap : TextureAddressMode.Clamp);
                        writer.Write(new byte[] { address, address, address, 0, 0, 0, 0, (byte)TextureFilter.Linear }); // U, V, W, border colour, filter
                        writer.Write(4); // max anisotropy
                        writer.Write(0); // max mip level
                        writer.Write(0f); // mip LOD bias
                    }
                    writer.Write(p.Name);
                    writer.Write((byte)samplers[s]);
                }
                writer.Write((byte)(registers > 0 ? 1 : 0));
                if (registers > 0)
                    writer.Write((byte)cbufferCount++);

                MatchCollection attributes = Regex.Matches(shader.IsVertex ? code : "", @"attribute\s+\w+\s+(position|color|texcoord|normal)(\d)\s*;");
                writer.Write((byte)attributes.Count);
                foreach (Match a in attributes)
                {
                    writer.Write(a.Groups[1].Value + a.Groups[2].Value);
                    writer.Write((byte)Array.IndexOf(Usages, a.Groups[1].Value));
                    writer.Write(byte.Parse(a.Groups[2].Value));
                    writer.Write((short)0);
                }
            }

            writer.Write(parameters.Count);
            foreach (Param p in parameters)
            {
                int columns = p.Type == "texture" ? 0 : p.Type == "float4x4" ? 4 : p.Type.Length > 5 ? p.Type[5] - '0' : 1;
                writer.Write((byte)(p.Type == "texture" ? EffectParameterClass.Object : p.Type == "float4x4" ? EffectParameterClass.Matrix
                    : columns > 1 ? EffectParameterClass.Vector : EffectParameterClass.Scalar));
                writer.Write((byte)(p.Type == "texture" ? EffectParameterType.Texture2D : p.Type == "bool" ? EffectParameterType.Bool : EffectParameterType.Single));
                writer.Write(p.Name);
                writer.Write(""); // semantic
                writer.Write(0); // annotations
                writer.Write((byte)(p.Type == "float4x4" ? 4 : columns > 0 ? 1 : 0)); // rows
                writer.Write((byte)columns);
                writer.Write(0); // elements
                writer.Write(0); // struct members
                for (int v = 0; p.Values != null && v < (p.Type == "float4x4" ? 16 : columns); v++)
                    writer.Write(v < p.Values.Length ? p.Values[v] : 0f); // OpenGL stores bools as floats too
            }

            writer.Write(techniques.Count);
            foreach (string[] t in techniques)
            {
                writer.Write(t[1]);
                writer.Write(0); // annotations
                writer.Write(1); // passes
                writer.Write("P0");
                writer.Write(0); // annotations
                writer.Write(shaders.FindIndex(s => s.Name == t[2] && s.IsVertex));
                writer.Write(shaders.FindIndex(s => s.Name == t[3] && !s.IsVertex));
                writer.Write(new byte[3]); // no blend, depth-stencil or rasterizer state
            }

            byte[] cbuffers = ((MemoryStream)cbufferTable.BaseStream).ToArray(), shaderBytes = body.ToArray();
            MemoryStream mgfx = new MemoryStream();
            BinaryWriter output = new BinaryWriter(mgfx);
            output.Write(Encoding.ASCII.GetBytes("MGFX"));
            output.Write((byte)10); // version
            output.Write((byte)0); // OpenGL profile
            output.Write(BitConverter.ToInt32(MD5.HashData(shaderBytes), 0)); // effect key: effects are cached by it
            output.Write(cbufferCount);
            output.Write(cbuffers);
            output.Write(shaderBytes);
            output.Write(Encoding.ASCII.GetBytes("MGFX"));
            return new CompiledEffectContent(mgfx.ToArray());
        }
    }
}
