using System;
using System.IO;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using Robo;
using Robo.Nodes;

namespace RoboEmpire
{
    /// <summary>
    /// Height field of w x h nodes drawn as an indexed triangle grid by a multi-texture shader,
    /// with a per-cell owner texture bound alongside.
    /// </summary>
    public class Landscape
    {
        // the heights of the nodes
        public float[,] heights;

        // width and height of the map
        public int w, h;

        // vertex and incex buffers for rendering
        VertexBuffer vb;
        IndexBuffer ib;

        // game pointers necessary for rendering
        RoboGame xnaGame;
        MyGame game;

        // textures and shader to use for rendering
        private static Texture2D[] textures;
        private static Texture2D[] plates;
        private Texture2D ownerTerrain;
        private static Effect effect;

        // initializes the landscape
        public void Initialize(int width, int height, MyGame g)
        {
            w = width;
            h = height;
            // Heights are indexed [x, y]; GenerateHill only ever adds positive values, so heights
            // never go below 0.
            heights = new float[w, h];
            game = g;
            xnaGame = MyGame.xnaGame;

            // create a texture which stores the owner info
            ownerTerrain = new Texture2D(Program.xnaGame.graphics.GraphicsDevice, w, h, false, SurfaceFormat.Color);
        }

        // loads the content we need for rendering
        public static void LoadContent(Microsoft.Xna.Framework.Content.ContentManager content)
        {
            textures = new Texture2D[2];
            textures[0] = content.Load<Texture2D>(@"Textures\grass");
            textures[1] = content.Load<Texture2D>(@"Textures\hill");

            plates = new Texture2D[3];
            plates[0] = content.Load<Texture2D>(@"Textures\plate_blue");
            plates[1] = content.Load<Texture2D>(@"Textures\plate_red");
            plates[2] = content.Load<Texture2D>(@"Textures\plate_yellow");

            effect = content.Load<Effect>(@"Shaders\landscape");
        }

        // generate a random landscape
        public void GenerateLandscape(GameMap gm)
        {
            // create a random generator
            Random rand = new Random();

            // these values influence the terrain a lot, if you build an own map you should maybe adjust the generator rather than
            // some of those settings...

            int max_hill_size = (w + h) / 100;
            // For a 100 x 100 map: hill size rand.Next(2) + 2, so 2 or 3; band width 13;
            // num_hills_wavy 2000, so each edge pass runs 1000 times placing two hills per run; 20
            // clusters.
            int min_hill_size = (w + h) / 100;
            float add_to_hill_height = .8f;
            float add_hill_height_factor = w * 0.13f;
            float hill_pos_factor = w;

            int num_hills_wavy = (w + h) * 10;
            int num_hills_cluster = w * h / 500;

            int cluster_density = 5;
            int cluster_radius = 6;

            // do multiple passes of height generating
            for (int i = 0; i < num_hills_wavy / 2; i++)
            {
                // First pass: hills in a band add_hill_height_factor wide along the left edge and
                // the right edge; adjustHeight falls from 1 at the edge to 0 at the band's inner
                // side, e.g. x = 5 on a 100 map gives 1 - 5/13 = 0.62. The base height (0.4..1.4)
                // * 0.8 spans 0.32..1.12 before that factor.
                double offsetX = rand.Next((int)add_hill_height_factor);
                double offsetY = rand.Next((int)hill_pos_factor);

                float adjustHeight = 1f - (float)Math.Min(offsetX, w - offsetX) / add_hill_height_factor;

                GenerateHill(rand.Next(max_hill_size) + min_hill_size, (float)(rand.NextDouble() + .4) * add_to_hill_height * adjustHeight, (int)offsetX, (int)offsetY);
                offsetX = hill_pos_factor - rand.Next((int)add_hill_height_factor);
                offsetY = rand.Next((int)hill_pos_factor);

                adjustHeight = 1f - (float)Math.Min(offsetX, w - offsetX) / add_hill_height_factor;
                GenerateHill(rand.Next(max_hill_size) + min_hill_size, (float)(rand.NextDouble() + .4) * add_to_hill_height * adjustHeight, (int)offsetX, (int)offsetY);
            }

            // Second pass does the same for the top and bottom edges; positions along the edge
            // also use hill_pos_factor, which is w, so the bands line up with the map only when w
            // == h, as MyGame makes it.
            for (int i = 0; i < num_hills_wavy / 2; i++)
            {
                double offsetX = rand.Next((int)hill_pos_factor);
                double offsetY = rand.Next((int)add_hill_height_factor);

                float adjustHeight = 1f - (float)Math.Min(offsetY, h - offsetY) / add_hill_height_factor;
                GenerateHill(rand.Next(max_hill_size) + min_hill_size, (float)(rand.NextDouble() + .4) * add_to_hill_height * adjustHeight, (int)offsetX, (int)offsetY);
                offsetX = rand.Next((int)hill_pos_factor);
                offsetY = hill_pos_factor - rand.Next((int)add_hill_height_factor);

                adjustHeight = 1f - (float)Math.Min(offsetY, h - offsetY) / add_hill_height_factor;
                GenerateHill(rand.Next(max_hill_size) + min_hill_size, (float)(rand.NextDouble() + .4) * add_to_hill_height * adjustHeight, (int)offsetX, (int)offsetY);
            }

            // Clusters: each starts at a random point shifted by the band width and walks with
            // drift kept in tmpX/tmpY, dropping 3..8 small hills at each of 2..6 steps.
            for (int i = 0; i < num_hills_cluster; i++)
            {
                int num_hills_per_cluster = rand.Next(cluster_density) + (cluster_density / 2);
                double x = rand.Next((int)hill_pos_factor) + add_hill_height_factor;
                double y = rand.Next((int)hill_pos_factor) + add_hill_height_factor;

                int tmpX = 0;
                int tmpY = 0;

                for (int clust = 0; clust < num_hills_per_cluster; clust++)
                {
                    int cluster_radius2 = rand.Next(cluster_radius) + (cluster_radius / 2);

                    // The step goes into tmpX or tmpY, which keep accumulating, so the walk keeps
                    // its direction and turns only gradually.
                    if (rand.NextDouble() > 0.5)
                        tmpX += rand.Next(3) - 1;
                    else
                        tmpY += rand.Next(3) - 1;

                    x += tmpX;
                    y += tmpY;

                    for (int i2 = 0; i2 < cluster_radius2; i2++)
                    {
                        // Jitter is add_hill_height_factor / 12 either way, about 1.1 cells on a
                        // 100 map.
                        GenerateHill(rand.Next(max_hill_size) + min_hill_size, (float)rand.NextDouble() * add_to_hill_height, (int)(x + add_hill_height_factor / 6f * (rand.NextDouble() - .5)), (int)(y + add_hill_height_factor / 6f * (rand.NextDouble() - .5)));
                    }
                }
            }

            // adjust map buildings
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // set to building when near floor level
                    gm.Access[x, y] = (heights[x, y] <= 0.01f);
                }
            }

            // just set the ownerTerrain to black (nothing)
            Color[] data = new Color[w * h];
            for (int i = 0; i < w * h; i++)
                data[i] = Color.Black;

            ownerTerrain.SetData<Color>(data);
        }

        // generate a single hill at position, adjust the size to build the map
        // hills may overlap each other...
        private void GenerateHill(int size, float height, int x, int y)
        {
            // The box is clamped to the map; when the centre lies more than size outside, left >
            // right or up > down and nothing is added.
            int left = x - size < 0 ? 0 : x - size;
            int right = x + size >= w ? w - 1 : x + size;
            int up = y - size < 0 ? 0 : y - size;
            int down = y + size >= h ? h - 1 : y + size;

            for (int xt = left; xt <= right; xt++)
            {
                for (int yt = up; yt <= down; yt++)
                {
                    // Paraboloid: full height at the centre, falling to 0 at distance size; size 2
                    // and height 1 gives 0.75 one cell away. The float cast stops integer
                    // division.
                    float val = (1f - ((x - xt) * (x - xt) + (y - yt) * (y - yt)) / (float)(size * size)) * height;
                    if (val > 0)
                        heights[xt, yt] += val;
                }
            }
        }

        // save terrain as bitmap, with id ROBOMAP
        public void Save(string filename)
        {
            // calculate the the maximum height

            float maxHeight = 0;

            for (int i = 0; i < h; i++)
            {
                for (int j = 0; j < w; j++)
                {
                    if (heights[j, i] > maxHeight)
                        maxHeight = heights[j, i];
                }
            }

            // FileMode.Create replaces an existing file. Layout: the BinaryWriter length-prefixed
            // string, int32 width, int32 height, then w * h bytes row by row.
            FileStream fstream = new FileStream(filename, FileMode.Create);
            BinaryWriter br = new BinaryWriter(fstream);

            // id
            br.Write("ROBOMAP");

            // width
            br.Write(w);

            // height
            br.Write(h);

            // just write the relative height to the bitmap
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // Heights are stored relative to the highest node: 1.5 with a maximum of 3
                    // writes 127.
                    br.Write((byte)(heights[x, y] / maxHeight * 255));
                }
            }

            br.Flush();
            br.Close();
            fstream.Close();
        }

        // build the terrain
        public void BuildTerrain(bool verticesOnly)
        {
            // Both buffers are cleared first, so the null checks below create new ones on every
            // call.
            vb = null;
            ib = null;

            // first build vertices
            TerrainVertex[] vertices = new TerrainVertex[w * h];

            if (vb == null)
                vb = new VertexBuffer(xnaGame.graphics.GraphicsDevice, new VertexDeclaration(TerrainVertex.SizeInBytes, TerrainVertex.VertexElements), vertices.Length, BufferUsage.WriteOnly);

            // Vertex index is y * h + x, which covers every vertex exactly once only when w == h,
            // as MyGame makes it. Texture weights: height 2 gives X = 1 - 2 * 0.2 = 0.6 and Y =
            // 0.4; heights of 5 and above give X = 0.
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // set these later
                    vertices[y * h + x].Normal = new Vector3(0, 1, 0);

                    // just set texcoords depening on x and y
                    vertices[y * h + x].TexCoords.X = (float)x / w;
                    vertices[y * h + x].TexCoords.Y = (float)y / h;

                    // are we at the edge of the map?
                    if (x > 0 && x < w - 1 && y > 0 && y < h - 1)
                    {
                        // just set texture weight, don't exceed height of 5
                        vertices[y * h + x].TexWeights.X = 1f - MathHelper.Clamp(heights[x, y], 0, 5f) * (0.2f);

                        // the remaining heigth represents grass
                        vertices[y * h + x].TexWeights.Y = 1f - vertices[y * h + x].TexWeights.X;

                        // this is just to lookup the owning player to render in the shader
                        switch (game.gMap.Owner[x, y])
                        {
                            // Owner goes to the shader as 1..3 for players 0..2 and 0 for no owner
                            // (255); any other value leaves Z at its default of 0.
                            case 0: vertices[y * h + x].TexWeights.Z = 1f; break;
                            case 1: vertices[y * h + x].TexWeights.Z = 2f; break;
                            case 2: vertices[y * h + x].TexWeights.Z = 3f; break;
                            case 255: vertices[y * h + x].TexWeights.Z = 0f; break;
                        }

                        // set positions
                        vertices[y * h + x].Position = new Vector3(x, heights[x, y], y);
                    }
                    else // we are at the map border -> set height to zero to generate "walls"
                    {
                        // The outer ring is pinned to height 0 with zero weights, so the terrain
                        // edge drops to the floor.
                        vertices[y * h + x].TexWeights.X = 0;
                        vertices[y * h + x].TexWeights.Y = 0;
                        vertices[y * h + x].TexWeights.Z = 0;

                        vertices[y * h + x].Position = new Vector3(x, 0, y);
                    }
                }
            }

            // now we have to calculate the normals... for each nontrivial node
            // we have to calculate the normal with using the 2 neighbours in x and y direction
            for (int y = 1; y < h - 1; y++)
            {
                for (int x = 1; x < w - 1; x++)
                {
                    // Central differences: half the height difference of the two neighbours on
                    // each axis; flat ground gives (0, 1, 0) after normalizing. Border vertices
                    // keep the up normal set above.
                    Vector3 v1 = new Vector3((vertices[(x - 1) + y * h].Position.Y - vertices[(x + 1) + y * h].Position.Y) / 2, 0.5f, 0);
                    Vector3 v2 = new Vector3(0, 0.5f, (vertices[x + (y - 1) * h].Position.Y - vertices[x + (y + 1) * h].Position.Y) / 2);

                    vertices[x + y * h].Normal = (v1 + v2);
                    vertices[x + y * h].Normal.Normalize();
                }
            }

            vb.SetData<TerrainVertex>(vertices, 0, vertices.Length);

            // now we have to build the index buffer
            int[] indices = new int[(w - 1) * (h - 1) * 6];
            // Two triangles per cell, six indices each; 32-bit indices lift the 65,535-vertex
            // limit of 16-bit ones.
            if (ib == null)
                ib = new IndexBuffer(xnaGame.graphics.GraphicsDevice, IndexElementSize.ThirtyTwoBits, indices.Length, BufferUsage.WriteOnly);

            int p = 0;
            for (int y = 0; y < h - 1; y++)
            {
                for (int x = 0; x < w - 1; x++)
                {
                    // With row stride h, lowerLeft + h is the node one row further; the triangles
                    // are (v, v+1, v+h+1) and (v, v+h+1, v+h).
                    int lowerLeft = y * h + x;
                    indices[p * 6] = lowerLeft;
                    indices[p * 6 + 1] = lowerLeft + 1;
                    indices[p * 6 + 2] = lowerLeft + h + 1;
                    indices[p * 6 + 3] = lowerLeft;
                    indices[p * 6 + 4] = lowerLeft + h + 1;
                    indices[p * 6 + 5] = lowerLeft + h;

                    p++;
                }
            }

            ib.SetData<int>(indices);
        }

        // update
        public void Update(GameTime gtime)
        {
            // during the game, we have to change building areas and colors of the owner
            if (game.gMap.OwnerSetDirtyFields.Count > 0)
            {
                // Dirty cells are uploaded one texel at a time and the set is cleared, so each
                // change is sent once.
                foreach (MapPosition mp in game.gMap.OwnerSetDirtyFields)
                {
                    Color c = Color.Black;

                    byte own = game.gMap.Owner[mp.x, mp.y];
                    // Owners other than 0..2, including 255, stay black.
                    switch (own)
                    {
                        case 0: c = Color.Red; break;
                        case 1: c = Color.Green; break;
                        case 2: c = Color.Blue; break;
                    }

                    // set the color in the owner texture
                    ownerTerrain.SetData<Color>(0, new Rectangle(mp.x, mp.y, 1, 1), new Color[] { c }, 0, 1);
                }

                game.gMap.OwnerSetDirtyFields.Clear();
            }
        }

        // draws the terrain
        public void Draw(Matrix world, Matrix view, Matrix proj)
        {
            GraphicsDevice device = xnaGame.graphics.GraphicsDevice;

            // Earlier SpriteBatch drawing leaves depth testing off, so it is restored before the
            // 3D pass.
            device.DepthStencilState = DepthStencilState.Default;

            effect.CurrentTechnique = effect.Techniques["MultiTextured"];

            // bind all textures
            effect.Parameters["xGrassTexture"].SetValue(textures[0]);
            effect.Parameters["xHillTexture"].SetValue(textures[1]);
            effect.Parameters["xOwnerTerrain"].SetValue(ownerTerrain);
            effect.Parameters["xPlate0"].SetValue(plates[0]);
            effect.Parameters["xPlate1"].SetValue(plates[1]);
            effect.Parameters["xPlate2"].SetValue(plates[2]);

            // we also need to set the w and h values to compute coordinates correctly in shader
            effect.Parameters["width"].SetValue(w);
            effect.Parameters["height"].SetValue(h);

            // set world view and project matrices
            effect.Parameters["xWorld"].SetValue(world);
            effect.Parameters["xView"].SetValue(view);
            effect.Parameters["xProjection"].SetValue(proj);
            effect.Parameters["xEnableLighting"].SetValue(true);
            effect.Parameters["xLightDirection"].SetValue(new Vector3(-0.5f, -1, -0.5f));
            effect.Parameters["xAmbient"].SetValue(0.4f);

            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();

                // Culling is off so triangles show whatever their winding.
                device.RasterizerState = RasterizerState.CullNone;
                device.SetVertexBuffer(vb);
                device.Indices = ib;
                // Counts match what BuildTerrain put in the buffers: w * h vertices and two
                // triangles per cell.
                device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, w * h, 0, (w - 1) * (h - 1) * 2);
            }
        }
    }
}
