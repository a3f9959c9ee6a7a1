/*
 * Defines the terrain vertex layout of twelve floats, together with a VertexElement table whose
 * offsets must match the field order. The four weights travel as a second texture coordinate
 * channel, with usage index 1.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RoboEmpire
{
    // vertex of the landscape: position, normal, texture coordinates and the weights of grass, hill and owner
    public struct TerrainVertex
    {
        public Vector3 Position;
        public Vector3 Normal;
        public Vector2 TexCoords;
        public Vector4 TexWeights;

        /// <summary>
        /// The size is 12 floats × 4 bytes = 48 bytes, the stride of one vertex.
        /// </summary>
        public const int SizeInBytes = (3 + 3 + 2 + 4) * sizeof(float);

        /// <summary>
        /// The offsets are 0, 12, 24 and 32 bytes. Changing a field's type or order means changing
        /// this table and SizeInBytes together.
        /// </summary>
        public static readonly VertexElement[] VertexElements = new VertexElement[]
        {
            new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
            new VertexElement(sizeof(float) * 3, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
            new VertexElement(sizeof(float) * 6, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0),
            new VertexElement(sizeof(float) * 8, VertexElementFormat.Vector4, VertexElementUsage.TextureCoordinate, 1)
        };
    }
}
