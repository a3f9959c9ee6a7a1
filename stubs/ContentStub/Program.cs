// STAND-IN for the content builder's model and effect builds, which cannot run on these machines:
// the MonoGame effect compiler needs Wine with DirectX and its model importer needs glibc 2.38.
// It writes, into the folder given as its argument, the .xnb files that MyGame and Landscape load:
// the models as plain boxes with a BasicEffect material each, and the landscape effect as an
// MGFX effect (version 10, OpenGL profile) whose shaders are GLSL.
// The byte layouts are those that MonoGame 3.8.3 reads (ContentReader, ModelReader,
// VertexBufferReader, IndexBufferReader, BasicEffectReader, EffectReader, Effect.ReadEffect).
using System;
using System.IO;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RoboEmpire
{
    static class ContentStub
    {
        // the type readers of a model file, numbered from 1 in the order of ModelReaders
        static readonly string[] ModelReaders = { "ModelReader", "StringReader", "VertexBufferReader", "VertexDeclarationReader", "IndexBufferReader", "BasicEffectReader" };
        const int StringReader = 2, VertexBufferReader = 3, IndexBufferReader = 5, BasicEffectReader = 6;

        struct Mesh
        {
            public string Name;
            public Vector3 Min, Max;
            public Color Color;

            public Mesh(string name, Vector3 min, Vector3 max, Color color)
            {
                Name = name;
                Min = min;
                Max = max;
                Color = color;
            }
        }

        static void Main(string[] args)
        {
            string root = args[0];
            Color[] teams = { new Color(40, 80, 220), new Color(220, 40, 40), new Color(230, 210, 40) };

            // robots stand upright in y, the other models are turned by -90 degrees around x, so their height is z
            for (int t = 0; t < 3; t++)
            {
                WriteModel(root, "robot_t" + (t + 1), new Mesh("robot", new Vector3(-30, 0, -30), new Vector3(30, 80, 30), teams[t]));
                WriteModel(root, "building1_t" + (t + 1), new Mesh("factory", new Vector3(-130, -130, 0), new Vector3(130, 130, 150), teams[t]));
                WriteModel(root, "building2_t" + (t + 1), new Mesh("small factory", new Vector3(-110, -110, 0), new Vector3(110, 110, 80), teams[t]));
                WriteModel(root, "building3_t" + (t + 1), new Mesh("drill", new Vector3(-40, -40, 0), new Vector3(40, 40, 160), teams[t]));
            }
            WriteModel(root, "vulcano", new Mesh("vulcano", new Vector3(-50, -50, 0), new Vector3(50, 50, 40), new Color(200, 110, 30)));
            WriteModel(root, "arrow", new Mesh("arrow", new Vector3(-5, -5, 0), new Vector3(5, 5, 50), new Color(60, 230, 60)));
            WriteModel(root, "rocket", new Mesh("rocket", new Vector3(-10, 0, -30), new Vector3(10, 20, 30), Color.Gray));
            WriteModel(root, "map1",
                new Mesh("garbage1", new Vector3(-40, -30, 0), new Vector3(40, 30, 25), Color.DimGray),
                new Mesh("garbage2", new Vector3(-20, -20, 0), new Vector3(20, 20, 50), Color.DarkGray),
                new Mesh("garbage3", new Vector3(-60, -10, 0), new Vector3(60, 10, 15), Color.SlateGray));
            WriteModel(root, "selector",
                new Mesh("yes", new Vector3(-136, -136, 0), new Vector3(136, 136, 5), Color.Lime),
                new Mesh("no", new Vector3(-136, -136, 0), new Vector3(136, 136, 5), Color.Red));

            WriteEffect(Path.Combine(root, "Shaders", "landscape.xnb"));
        }

        // an .xnb file: header, the type readers, the count of shared resources, then the objects
        static void WriteXnb(string path, string[] readers, int sharedResources, byte[] objects)
        {
            var body = new MemoryStream();
            var w = new BinaryWriter(body);
            w.Write7BitEncodedInt(readers.Length);
            foreach (string reader in readers)
            {
                w.Write("Microsoft.Xna.Framework.Content." + reader);
                w.Write(0);
            }
            w.Write7BitEncodedInt(sharedResources);
            w.Write(objects);

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var file = new BinaryWriter(File.Create(path)))
            {
                // The platform letter is always 'd' (DesktopGL) and the flags byte is always 0, so
                // the body is never compressed. The MonoGame content builder takes the letter from
                // its target platform and can write compressed files.
                file.Write(Encoding.ASCII.GetBytes("XNBd"));
                file.Write((byte)5);
                file.Write((byte)0);
                file.Write((int)body.Length + 10);
                file.Write(body.ToArray());
            }
        }

        static void WriteModel(string root, string name, params Mesh[] meshes)
        {
            var data = new MemoryStream();
            var w = new BinaryWriter(data);
            w.Write7BitEncodedInt(1);

            // one root bone without parent or children
            w.Write(1u);
            w.Write7BitEncodedInt(StringReader);
            w.Write("root");
            WriteMatrix(w, Matrix.Identity);
            w.Write((byte)0);
            w.Write(0u);

            w.Write(meshes.Length);
            for (int i = 0; i < meshes.Length; i++)
            {
                w.Write7BitEncodedInt(StringReader);
                w.Write(meshes[i].Name);
                w.Write((byte)1);
                WriteVector(w, (meshes[i].Min + meshes[i].Max) / 2);
                w.Write(Vector3.Distance(meshes[i].Min, meshes[i].Max) / 2);
                w.Write7BitEncodedInt(0);

                // one part: 24 vertices and 12 triangles, its buffers and effect are shared resources
                w.Write(1);
                w.Write(0);
                w.Write(24);
                w.Write(0);
                w.Write(12);
                w.Write7BitEncodedInt(0);
                w.Write7BitEncodedInt(i * 3 + 1);
                w.Write7BitEncodedInt(i * 3 + 2);
                w.Write7BitEncodedInt(i * 3 + 3);
            }
            w.Write((byte)1);
            w.Write7BitEncodedInt(0);

            foreach (Mesh mesh in meshes)
            {
                WriteBox(w, mesh);

                w.Write7BitEncodedInt(BasicEffectReader);
                w.Write("");
                WriteVector(w, Vector3.One);
                WriteVector(w, Vector3.Zero);
                WriteVector(w, Vector3.Zero);
                // Every mesh gets this one fixed material: white diffuse, black emissive and
                // specular colour, specular power 16, alpha 1 and vertex colours on. The MonoGame
                // model processor takes these values from the material of each imported mesh.
                w.Write(16f);
                w.Write(1f);
                w.Write(true);
            }

            WriteXnb(Path.Combine(root, "Content", "Models", name + ".xnb"), ModelReaders, meshes.Length * 3, data.ToArray());
        }

        // the vertex buffer (position, normal, colour) and the index buffer of a box, faces turned outwards
        static void WriteBox(BinaryWriter w, Mesh mesh)
        {
            w.Write7BitEncodedInt(VertexBufferReader);
            w.Write(28);
            w.Write(3);
            WriteElement(w, 0, VertexElementFormat.Vector3, VertexElementUsage.Position);
            WriteElement(w, 12, VertexElementFormat.Vector3, VertexElementUsage.Normal);
            WriteElement(w, 24, VertexElementFormat.Color, VertexElementUsage.Color);
            w.Write(24u);

            Vector3 center = (mesh.Min + mesh.Max) / 2, half = (mesh.Max - mesh.Min) / 2;
            Vector3[] normals = { Vector3.UnitX, -Vector3.UnitX, Vector3.UnitY, -Vector3.UnitY, Vector3.UnitZ, -Vector3.UnitZ };
            var indices = new MemoryStream();
            var iw = new BinaryWriter(indices);
            for (int f = 0; f < 6; f++)
            {
                Vector3 n = normals[f];
                Vector3 u = new Vector3(n.Y, n.Z, n.X), v = Vector3.Cross(n, u);
                Vector3[] corners = { n - u - v, n + u - v, n + u + v, n - u + v };
                foreach (Vector3 corner in corners)
                {
                    WriteVector(w, center + corner * half);
                    WriteVector(w, n);
                    w.Write(mesh.Color.PackedValue);
                }
                foreach (int i in new[] { 0, 2, 1, 0, 3, 2 })
                    iw.Write((short)(f * 4 + i));
            }

            w.Write7BitEncodedInt(IndexBufferReader);
            w.Write(true);
            w.Write((int)indices.Length);
            w.Write(indices.ToArray());
        }

        // the landscape shaders: vertex shader constants xWorld, xView, xProjection (4 rows each, transposed),
        // xLightDirection, xEnableLighting, xAmbient; pixel shader constants width, height
        const string VertexShader = @"
uniform vec4 vs_uniforms_vec4[15];
uniform vec4 posFixup;
attribute vec4 vs_v0;
attribute vec4 vs_v1;
attribute vec4 vs_v2;
attribute vec4 vs_v3;
varying vec4 vTexCoords;
varying vec4 vTexWeights;
varying float vLight;

vec4 transform(vec4 v, int m)
{
    return vec4(dot(v, vs_uniforms_vec4[m]), dot(v, vs_uniforms_vec4[m + 1]), dot(v, vs_uniforms_vec4[m + 2]), dot(v, vs_uniforms_vec4[m + 3]));
}

void main()
{
    gl_Position = transform(transform(transform(vec4(vs_v0.xyz, 1.0), 0), 4), 8);
    vLight = 1.0;
    if (vs_uniforms_vec4[13].x != 0.0)
    {
        vec3 normal = normalize(transform(vec4(vs_v1.xyz, 0.0), 0).xyz);
        vLight = clamp(dot(normal, -normalize(vs_uniforms_vec4[12].xyz)), 0.0, 1.0) + vs_uniforms_vec4[14].x;
    }
    vTexCoords = vs_v2;
    vTexWeights = vs_v3;
    gl_Position.y = gl_Position.y * posFixup.y;
    gl_Position.xy += posFixup.zw * gl_Position.ww;
    gl_Position.z = gl_Position.z * 2.0 - gl_Position.w;
}
";

        // grass and hill blended by the texture weights, the plate of the owner (red, green, blue of the
        // owner texture = team 0, 1, 2) laid over owned land, then the light
        const string PixelShader = @"
uniform vec4 ps_uniforms_vec4[2];
uniform sampler2D ps_s0;
uniform sampler2D ps_s1;
uniform sampler2D ps_s2;
uniform sampler2D ps_s3;
uniform sampler2D ps_s4;
uniform sampler2D ps_s5;
varying vec4 vTexCoords;
varying vec4 vTexWeights;
varying float vLight;

void main()
{
    vec2 tile = vTexCoords.xy * vec2(ps_uniforms_vec4[0].x, ps_uniforms_vec4[1].x);
    vec4 ground = texture2D(ps_s0, tile / 4.0) * vTexWeights.x + texture2D(ps_s1, tile / 4.0) * vTexWeights.y;
    vec4 owner = texture2D(ps_s2, vTexCoords.xy);
    vec4 plate = texture2D(ps_s3, tile) * owner.r + texture2D(ps_s4, tile) * owner.g + texture2D(ps_s5, tile) * owner.b;
    vec3 color = mix(ground.rgb, plate.rgb, clamp(owner.r + owner.g + owner.b, 0.0, 1.0) * 0.6);
    gl_FragColor = vec4(color * vLight, 1.0);
}
";

        static void WriteEffect(string path)
        {
            var body = new MemoryStream();
            var w = new BinaryWriter(body);

            // constant buffers: name, size, then the parameters with their offsets
            w.Write(2);
            w.Write("vs_uniforms_vec4");
            w.Write((short)240);
            w.Write(6);
            int[] vsOffsets = { 0, 64, 128, 192, 208, 224 };
            for (int i = 0; i < 6; i++)
            {
                w.Write(i);
                w.Write((ushort)vsOffsets[i]);
            }
            w.Write("ps_uniforms_vec4");
            w.Write((short)32);
            w.Write(2);
            for (int i = 0; i < 2; i++)
            {
                w.Write(6 + i);
                w.Write((ushort)(i * 16));
            }

            // vertex shader: TerrainVertex's elements as attributes vs_v0-3
            w.Write(2);
            w.Write(true);
            WriteShaderCode(w, VertexShader);
            w.Write((byte)0);
            w.Write((byte)1);
            w.Write((byte)0);
            w.Write((byte)4);
            WriteAttribute(w, "vs_v0", VertexElementUsage.Position, 0);
            WriteAttribute(w, "vs_v1", VertexElementUsage.Normal, 0);
            WriteAttribute(w, "vs_v2", VertexElementUsage.TextureCoordinate, 0);
            WriteAttribute(w, "vs_v3", VertexElementUsage.TextureCoordinate, 1);

            // pixel shader: samplers ps_s0-5 for the texture parameters 8-13, the owner texture unfiltered
            w.Write(false);
            WriteShaderCode(w, PixelShader);
            w.Write((byte)6);
            for (int s = 0; s < 6; s++)
            {
                w.Write((byte)0);
                w.Write((byte)s);
                w.Write((byte)s);
                w.Write(true);
                TextureAddressMode address = s == 2 ? TextureAddressMode.Clamp : TextureAddressMode.Wrap;
                w.Write((byte)address);
                w.Write((byte)address);
                w.Write((byte)address);
                w.Write(0);
                w.Write((byte)(s == 2 ? TextureFilter.Point : TextureFilter.Linear));
                w.Write(0);
                w.Write(0);
                w.Write(0f);
                w.Write("ps_s" + s);
                w.Write((byte)(8 + s));
            }
            w.Write((byte)1);
            w.Write((byte)1);
            w.Write((byte)0);

            // parameters
            w.Write(14);
            foreach (string name in new[] { "xWorld", "xView", "xProjection" })
                WriteParameter(w, EffectParameterClass.Matrix, EffectParameterType.Single, name, 4, 4);
            WriteParameter(w, EffectParameterClass.Vector, EffectParameterType.Single, "xLightDirection", 1, 3);
            WriteParameter(w, EffectParameterClass.Scalar, EffectParameterType.Bool, "xEnableLighting", 1, 1);
            foreach (string name in new[] { "xAmbient", "width", "height" })
                WriteParameter(w, EffectParameterClass.Scalar, EffectParameterType.Single, name, 1, 1);
            foreach (string name in new[] { "xGrassTexture", "xHillTexture", "xOwnerTerrain", "xPlate0", "xPlate1", "xPlate2" })
                WriteParameter(w, EffectParameterClass.Object, EffectParameterType.Texture2D, name, 0, 0);

            // technique MultiTextured: one pass of the two shaders, no render states of its own
            w.Write(1);
            w.Write("MultiTextured");
            w.Write(0);
            w.Write(1);
            w.Write("Pass0");
            w.Write(0);
            w.Write(0);
            w.Write(1);
            w.Write(false);
            w.Write(false);
            w.Write(false);

            byte[] code = body.ToArray();
            var mgfx = new MemoryStream();
            var mw = new BinaryWriter(mgfx);
            mw.Write(Encoding.ASCII.GetBytes("MGFX"));
            mw.Write((byte)10);
            mw.Write((byte)0);
            mw.Write(BitConverter.ToInt32(System.Security.Cryptography.MD5.HashData(code), 0));
            mw.Write(code);
            mw.Write(Encoding.ASCII.GetBytes("MGFX"));

            var data = new MemoryStream();
            var dw = new BinaryWriter(data);
            dw.Write7BitEncodedInt(1);
            dw.Write((int)mgfx.Length);
            dw.Write(mgfx.ToArray());
            WriteXnb(path, new[] { "EffectReader" }, 0, data.ToArray());
        }

        static void WriteShaderCode(BinaryWriter w, string glsl)
        {
            byte[] code = Encoding.ASCII.GetBytes(glsl);
            w.Write(code.Length);
            w.Write(code);
        }

        static void WriteAttribute(BinaryWriter w, string name, VertexElementUsage usage, int index)
        {
            w.Write(name);
            w.Write((byte)usage);
            w.Write((byte)index);
            w.Write((short)0);
        }

        // class, type, name, semantic, annotations, rows, columns, elements, members, then the values (floats under OpenGL)
        static void WriteParameter(BinaryWriter w, EffectParameterClass parameterClass, EffectParameterType type, string name, int rows, int columns)
        {
            w.Write((byte)parameterClass);
            w.Write((byte)type);
            w.Write(name);
            w.Write("");
            w.Write(0);
            w.Write((byte)rows);
            w.Write((byte)columns);
            w.Write(0);
            w.Write(0);
            // Each parameter's value is written as zeros. The MonoGame effect compiler writes the
            // initial value that the shader declares for the parameter.
            for (int i = 0; i < rows * columns; i++)
                w.Write(0f);
        }

        static void WriteElement(BinaryWriter w, int offset, VertexElementFormat format, VertexElementUsage usage)
        {
            w.Write(offset);
            w.Write((int)format);
            w.Write((int)usage);
            w.Write(0);
        }

        static void WriteVector(BinaryWriter w, Vector3 v)
        {
            w.Write(v.X);
            w.Write(v.Y);
            w.Write(v.Z);
        }

        static void WriteMatrix(BinaryWriter w, Matrix m)
        {
            foreach (float f in Matrix.ToFloatArray(m))
                w.Write(f);
        }
    }
}
