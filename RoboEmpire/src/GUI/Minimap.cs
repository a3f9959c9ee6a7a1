/*
 * Draws a 144×144 overview map from three stacked textures: static terrain, territory ownership
 * and unit markers. Initialize paints the terrain once from mineral and height data. Update
 * rebuilds the unit and ownership layers at most once every 5 seconds. Draw stretches all three
 * layers into a box at (8, 48) and overlays the camera view rectangle, clipped to the box.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Robo;

namespace RoboEmpire
{
    public class Minimap
    {
        /// <summary>
        /// This is the side length in pixels of the unit layer and of the drawn minimap box.
        /// </summary>
        const int MINIMAP_SIZE = 144;

        Texture2D LandLevel;
        Texture2D UnitsLevel;
        Texture2D OwnerLevel;

        /// <summary>
        /// This holds the tick count of the last rebuild and limits Update to one rebuild per 5000
        /// ms.
        /// </summary>
        int LastUpdate = 0;

        GameCore gCore;

        public Minimap(GameCore core)
        {
            gCore = core;
        }

        public void Initialize()
        {
            // The terrain and owner layers are one pixel per map cell; Draw scales them down to
            // MINIMAP_SIZE.
            LandLevel = new Texture2D(Program.xnaGame.graphics.GraphicsDevice, gCore.GameMap.MapWidth, gCore.GameMap.MapHeight, false, SurfaceFormat.Color);
            OwnerLevel = new Texture2D(Program.xnaGame.graphics.GraphicsDevice, gCore.GameMap.MapWidth, gCore.GameMap.MapHeight, false, SurfaceFormat.Color);
            UnitsLevel = new Texture2D(Program.xnaGame.graphics.GraphicsDevice, MINIMAP_SIZE, MINIMAP_SIZE, false, SurfaceFormat.Color);


            Color[] LandData = new Color[gCore.GameMap.MapWidth * gCore.GameMap.MapHeight];
            for (int j = 0; j < gCore.GameMap.MapHeight; j++)
            {
                for (int i = 0; i < gCore.GameMap.MapWidth; i++)
                {
                    // Mineral cells take priority over height, and near-flat cells (height below
                    // 0.01) are pure green.
                    if (MyGame.game.gMap.CheckForMinerals(i, j))
                        LandData[j * gCore.GameMap.MapWidth + i] = Color.Orange;
                    else if (MyGame.game.land.heights[i, j] < 0.01f)
                        LandData[j * gCore.GameMap.MapWidth + i] = Color.Green;
                    else
                    {
                        // Heights are clamped to 0–3 and normalized; for example, height 1.5 gives
                        // f = 0.5, a half-and-half mix of dark gray and green, while height 3 or
                        // more gives full dark gray.
                        float f = MathHelper.Clamp(MyGame.game.land.heights[i, j], 0, 3) / 3;
                        LandData[j * gCore.GameMap.MapWidth + i] = BlendColors(Color.DarkGray, Color.Green, f);
                    }
                }
            }

            LandLevel.SetData(LandData);
        }

        public void Update(GameTime gtime)
        {
            if (Environment.TickCount - LastUpdate > 5000)
            {
                LastUpdate = Environment.TickCount;

                Color[] PlColor = new Color[3] { Color.SkyBlue, Color.Red, Color.Yellow };
                Color[] Data;
                
                //Unit Level
                Data = new Color[MINIMAP_SIZE * MINIMAP_SIZE];
                // This clears the whole layer to transparent so units from the previous rebuild do
                // not linger.
                for (int j = 0; j < MINIMAP_SIZE; j++)
                    for (int i = 0; i < MINIMAP_SIZE; i++)
                        Data[j * MINIMAP_SIZE + i] = Color.Transparent;

                //Buildings
                for (int j = 0; j < gCore.PlayersCount; j++)
                    foreach (var b in gCore.buildings[j].Values)
                    {
                        // Map coordinates are scaled to minimap pixels with integer division; for
                        // example, PosX 100 on a 288-wide map gives 100*144/288 = 50.
                        int ii = b.PosX * MINIMAP_SIZE / gCore.GameMap.MapWidth;
                        int jj = b.PosY * MINIMAP_SIZE / gCore.GameMap.MapHeight;

                        // Each building is marked as a 2×2 block in its player's color, while
                        // robots get a single pixel.
                        Data[jj * MINIMAP_SIZE + ii] = PlColor[j];
                        Data[jj * MINIMAP_SIZE + ii + 1] = PlColor[j];
                        Data[(jj + 1) * MINIMAP_SIZE + ii] = PlColor[j];
                        Data[(jj + 1) * MINIMAP_SIZE + ii + 1] = PlColor[j];
                    }

                //Robots
                for (int j = 0; j < gCore.PlayersCount; j++)
                    foreach (var b in gCore.robots[j].Values)
                {
                    int ii = b.PosX * MINIMAP_SIZE / gCore.GameMap.MapWidth;
                    int jj = b.PosY * MINIMAP_SIZE / gCore.GameMap.MapHeight;

                    Data[jj * MINIMAP_SIZE + ii] = PlColor[j];
                }

                UnitsLevel.SetData(Data);

                //Owners
                PlColor = new Color[3] { new Color(0, 0, 160, 100), new Color(160, 0, 0, 100), new Color(160, 160, 0, 140) };

                Data = new Color[gCore.GameMap.MapWidth * gCore.GameMap.MapHeight];


                for (int j = 0; j < gCore.GameMap.MapHeight; j++)
                    for (int i = 0; i < gCore.GameMap.MapWidth; i++)
                    {
                        int own = gCore.GameMap.Owner[i, j];
                        // A byte.MaxValue owner means the cell is unclaimed, so it stays
                        // transparent; any other value indexes the three player tints.
                        if (own == byte.MaxValue) // no owner
                            Data[j * gCore.GameMap.MapWidth + i] = Color.Transparent;
                        else
                            Data[j * gCore.GameMap.MapWidth + i] = PlColor[own];
                    }

                OwnerLevel.SetData(Data);
            }
        }

        public void Draw(SpriteBatch sb)
        {
            // These calls expect the caller to have already called Begin on the batch. Layer order
            // matters: terrain first, then the translucent ownership tint, then the unit markers
            // on top.
            sb.Draw(LandLevel, new Rectangle(8, 8 + 40, MINIMAP_SIZE, MINIMAP_SIZE), Color.White);
            sb.Draw(OwnerLevel, new Rectangle(8, 8 + 40, MINIMAP_SIZE, MINIMAP_SIZE), Color.White);
            sb.Draw(UnitsLevel, new Rectangle(8, 8 + 40, MINIMAP_SIZE, MINIMAP_SIZE), Color.White);

            // The camera's X/Z world position is mapped to minimap pixels, and half the view
            // image's size is subtracted to center the rectangle on the camera.
            int x = (int)(Program.xnaGame.lookAt.X / gCore.GameMap.MapWidth * MINIMAP_SIZE - MyGame.minimapView.Width / 2);
            int y = (int)(Program.xnaGame.lookAt.Z / gCore.GameMap.MapHeight * MINIMAP_SIZE - MyGame.minimapView.Height / 2);

            Rectangle sourcePos = new Rectangle(0, 0, MyGame.minimapView.Width, MyGame.minimapView.Height);
            Rectangle destPos = new Rectangle(x, y, MyGame.minimapView.Width, MyGame.minimapView.Height);

            // Clipping trims the source and destination by the same amount, so the visible part of
            // the view rectangle is never stretched; for example, x = -10 with width 40 gives
            // source X 10, destination width 30 and destination X 0.
            if (destPos.Left < 0)
            {
                sourcePos.X += -destPos.X;
                destPos.Width -= -destPos.X;

                destPos.X = 0;
            }
            if (destPos.Right > MINIMAP_SIZE)
            {
                sourcePos.Width -= destPos.Right - MINIMAP_SIZE;
                destPos.Width -= destPos.Right - MINIMAP_SIZE;
            }

            if (destPos.Top < 0)
            {
                sourcePos.Y += -destPos.Y;
                destPos.Height -= -destPos.Y;

                destPos.Y = 0;
            }
            if (destPos.Bottom > MINIMAP_SIZE)
            {
                sourcePos.Height -= destPos.Bottom - MINIMAP_SIZE;
                destPos.Height -= destPos.Bottom - MINIMAP_SIZE;
            }

            // The offset is applied only after clipping, because the clipping works in box-local
            // coordinates (0 to MINIMAP_SIZE).
            destPos.X += 8;
            destPos.Y += 8 + 40;
            sb.Draw(MyGame.minimapView, destPos, sourcePos, Color.White);

        }

        public Color BlendColors(Color clr1, Color clr2, float intensity)
        {
            // Intensity weights clr1 and (1 − intensity) weights clr2, so 1 returns clr1 and 0
            // returns clr2; channels are truncated when cast to byte.
            float R = clr1.R * intensity + clr2.R * (1 - intensity);
            float G = clr1.G * intensity + clr2.G * (1 - intensity);
            float B = clr1.B * intensity + clr2.B * (1 - intensity);
            float A = clr1.A * intensity + clr2.A * (1 - intensity);
            return new Color((byte)R, (byte)G, (byte)B, (byte)A);
        }
    }
}
