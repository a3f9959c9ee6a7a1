/*
 * Runs the in-game screen of a real-time strategy match. Initialize builds the core state, map and
 * landscape, then places a starting factory per player, mineral sources and scattered garbage.
 * LoadContent must run before Initialize, because Initialize reads garbage.Meshes.Count. Each
 * frame, Update reads keyboard and mouse, moves the smoothed camera, ages particles and, only
 * while the match is in progress and the exit prompt is hidden, advances robots, buildings,
 * rockets and AI. Draw sets camera matrices, shares them with ParticleSystem through static
 * fields, renders 3D entities and then the 2D HUD. The mouse handlers and CheckForPanelClick
 * change selection, build mode and upgrades through fixed pixel regions that must match the
 * positions used when drawing.
 */
#region Using Statements
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

#endregion
namespace RoboEmpire {
    /// <summary>
    /// One screen object holds the whole match state; Initialize stores it and the host game in the
    /// static fields game and xnaGame, so other classes can reach the active instance without a
    /// reference.
    /// </summary>
    public class MyGame : IGameScreen {
        /// <summary>
        /// Passed as both radii to GetVisibleSectors, so robots, buildings and rockets are drawn
        /// only in sectors around the smoothed camera. The sound range check in Update uses its own
        /// literal 100, not this constant.
        /// </summary>
        private const int VIEW_RADIUS = 100;
        /// <summary>
        /// Set to this in Initialize, so it always points at the most recently initialized screen.
        /// </summary>
        public static MyGame game;
        public static RoboGame xnaGame;
        /// <summary>
        /// Camera distance factor. Update clamps it to 0..70, so the first frame turns the starting
        /// 100 into 70; the zoom keys only push it while it is below 55 or above 15. Draw scales
        /// the eye offset by (30 + zoom) / 100.
        /// </summary>
        private float zoom = 100.0f;
        public Landscape land;

        /// <summary>
        /// Zoom velocity in units per millisecond. The zoom keys add to it, it is clamped to ±0.2
        /// and multiplied by 0.8 every frame, so zooming eases out after the key is released.
        /// </summary>
        float zoomAcc;
        /// <summary>
        /// posX and posY are the camera targets moved by the arrow keys; posXCam and posYCam trail
        /// them with exponential smoothing, and all drawing and culling use the trailing values.
        /// </summary>
        float posX, posXCam = 0;
        float posY, posYCam = 0;
        /// <summary>
        /// Mouse position cached in Update; GetMousePicking, BuildAtCursor and the cursor sprite
        /// read these cached values rather than polling the mouse again.
        /// </summary>
        int mouseX, mouseY;
        /// <summary>
        /// Last known button states, used to turn the polled mouse state into one down call and one
        /// up call per press.
        /// </summary>
        bool mouseLeftDown, mouseRightDown;
        /// <summary>
        /// Static so they can be reached without an instance; both are loaded in LoadContent.
        /// </summary>
        public static Texture2D cursor, minimapView;
        Texture2D healthGreen, healthRed;
        public Texture2D scr_win, scr_lose, guiCounter, guiMenu, guiBottom, guiEndmenu, guiBuild, guiBuild2, black, gui_sub, gui_sub1, gui_sub2a, gui_sub2b, gui_sub3;
        /// <summary>
        /// Overlay layers for the upgrade panel: index 0 is the base image, 1 and 2 the motor
        /// tiers, 3 and 4 the armor tiers, and 5 to 16 alternate left and right hand parts, two
        /// tiers each for guns, rockets and engineer kits.
        /// </summary>
        public Texture2D[] guiUpgrades = new Texture2D[17];
        public Texture2D delbld;
                
        public Minimap minimap;
        /// <summary>
        /// robot is indexed by team; building is indexed by [building type, team], and its row 2 is
        /// also used for owned mineral sources in RenderBuildings.
        /// </summary>
        public Model[] robot;
        public Model[,] building;
        public Model vulcano, rocket, arrow, selector, garbage;
        /// <summary>
        /// Sized in Initialize to one entry per 400 map cells; every entry is drawn each frame
        /// without sector culling.
        /// </summary>
        public Garbage[] garbagePos;

        public Robo.GameCore gCore;
        public Robo.GameMap gMap;

        /// <summary>
        /// The handlers in this class set one of these two and clear the other. Update drops a dead
        /// robot or a building whose Health is 0.
        /// </summary>
        public Robo.Robot selectedRobot;
        public Robo.Building selectedBuilding;

        /// <summary>
        /// The marker shows only while x is not -1. Hiding sets only x, so y keeps its stale value.
        /// </summary>
        public Robo.Nodes.MapPosition arrowpos = new Robo.Nodes.MapPosition(-1, -1);

        /// <summary>
        /// Indexed by team number, with three entries for teams 0 to 2.
        /// </summary>
        public Color[] TeamColor;
        /// <summary>
        /// ShowEndScreen shows the exit prompt. ShowEndScreenDwn latches after Esc so that a held
        /// key does not toggle the prompt every frame; it clears only once both Esc and Enter are
        /// released.
        /// </summary>
        bool ShowEndScreen, ShowEndScreenDwn;
        /// <summary>
        /// bldMode makes the next left click on the world place a building of type bldType; a right
        /// click or a selection clears it.
        /// </summary>
        Robo.Building.EnumBuildingType bldType;
        bool bldMode;
        /// <summary>
        /// Vertical offset of the bottom panel in pixels. 0 means fully shown and guiBottom.Height
        /// means hidden. Panel clicks are accepted only when it is 0.
        /// </summary>
        float panelPosunY;
        /// <summary>
        /// guiSubSel1 is the upgrade slot chosen in the first panel column: 0 right hand, 1 left
        /// hand, 2 armor, 3 motor. guiSubSel2 is the option in the second column: 0 none, and for
        /// hands 1 gun, 2 rockets, 3 engineer kit.
        /// </summary>
        int guiSubSel1, guiSubSel2;

        /// <summary>
        /// Must run after LoadContent, because garbage placement reads the loaded garbage model.
        /// The map size and player count come from GameMenu.
        /// </summary>
        public void Initialize(RoboGame roboGame) {
            MyGame.xnaGame = roboGame;
            game = this;

            // The particle system keeps the graphics device in a static field, so it is assigned
            // before any particle can be created.
            Robo.ParticleSystem.graphicsDevice = MyGame.xnaGame.graphics.GraphicsDevice;

            this.gCore = new Robo.GameCore();
            this.gMap = new Robo.GameMap(gCore);
            // RedimMap follows the width and height assignments, since it must size the map arrays
            // from them.
            this.gCore.MaximumBuildingsPerTeam = 20;
            this.gCore.PlayersCount = GameMenu.PlayersCount;
            this.gMap.MapWidth = GameMenu.MapSize;
            this.gMap.MapHeight = GameMenu.MapSize;
            this.gMap.RedimMap();

            // The landscape is generated from gMap after RedimMap, so its grid matches the map
            // dimensions.
            this.land = new Landscape();
            this.land.Initialize(this.gMap.MapWidth, this.gMap.MapHeight, this);
            this.land.GenerateLandscape(this.gMap);
            this.land.BuildTerrain(false);

            TeamColor = new Color[3];
            this.TeamColor[0] = Color.Blue;
            this.TeamColor[1] = Color.Red;
            this.TeamColor[2] = Color.Yellow;

            // The minimap is created before Start but initialized only after the mineral sources
            // below exist.
            this.minimap = new Minimap(gCore);
            this.gCore.Start();

            // One Random instance serves all starting placement, mineral sources and garbage.
            Random r = new Random();
            for (byte i = 0; i < this.gCore.PlayersCount; i++) {
                // r.Next(W / 2) + W / 4 picks from the central half of the map. For example, a
                // width of 128 gives 32..95.
                int posX = r.Next(this.gMap.MapWidth / 2) + this.gMap.MapWidth / 4;
                int posY = r.Next(this.gMap.MapHeight / 2) + this.gMap.MapHeight / 4;

                // Draws again until CheckIfPlaceCorrect accepts the cell, passing 255 as its team
                // argument. The loop has no retry limit.
                while (!Robo.Building.CheckIfPlaceCorrect(gCore, posX, posY, 255)) {
                    posX = r.Next(this.gMap.MapWidth / 2) + this.gMap.MapWidth / 4;
                    posY = r.Next(this.gMap.MapHeight / 2) + this.gMap.MapHeight / 4;
                }

                // The building is added to its team's dictionary under UniqueIndex and only then
                // positioned with PosSet, the same order BuildAtCursor uses.
                Robo.Building bld = new Robo.Building(gCore, i, Robo.Building.EnumBuildingType.RobotFactory);
                this.gCore.buildings[bld.Team].Add(bld.UniqueIndex, bld);
                bld.PosSet(posX, posY);

                // Player 0 is the local player. Setting both the target and the smoothed camera
                // values starts the view on its factory without a glide.
                if (i == 0) {
                    this.posX = posX; this.posXCam = posX;
                    this.posY = posY; this.posYCam = posY;
                }
            }

            // Three mineral sources per player, placed with the same central-half rule and
            // validity check as the factories. The counter is a byte, like the player loop.
            for (byte i = 0; i < this.gCore.PlayersCount * 3; i++) {
                int posX = r.Next(this.gMap.MapWidth / 2) + this.gMap.MapWidth / 4;
                int posY = r.Next(this.gMap.MapHeight / 2) + this.gMap.MapHeight / 4;

                while (!Robo.Building.CheckIfPlaceCorrect(gCore, posX, posY, 255)) {
                    posX = r.Next(this.gMap.MapWidth / 2) + this.gMap.MapWidth / 4;
                    posY = r.Next(this.gMap.MapHeight / 2) + this.gMap.MapHeight / 4;
                }
                this.gMap.AddMineralsSource(posX, posY);
            }

            this.minimap.Initialize();
                        
            // One garbage item per 400 cells. For example, a 128 × 128 map gives 16384 / 400 = 40
            // items after integer division.
            this.garbagePos = new Garbage[this.gMap.MapWidth * this.gMap.MapHeight / 400];
            for (int i = 0; i < this.garbagePos.Length; i++) {
                // The first draw covers the whole map, but retries after an inaccessible cell draw
                // only from the central half.
                int posX = r.Next(this.gMap.MapWidth);
                int posY = r.Next(this.gMap.MapHeight);
                while (!this.gMap.Access[posX, posY]) {
                    posX = r.Next(this.gMap.MapWidth / 2) + this.gMap.MapWidth / 4;
                    posY = r.Next(this.gMap.MapHeight / 2) + this.gMap.MapHeight / 4;
                }
                // Adds a random offset in -0.5..0.5 on each axis so items do not sit on cell
                // corners, and picks one mesh of the garbage model at random; RenderGarbage draws
                // only that mesh.
                this.garbagePos[i] = new Garbage(posX + (float)r.NextDouble() - 0.5f, posY + (float)r.NextDouble() - 0.5f, r.Next(this.garbage.Meshes.Count));
            }

        }
        /// <summary>
        /// Loads every model and texture the screen draws. The paths are relative to the content
        /// manager's root.
        /// </summary>
        public void LoadContent(ContentManager content) {

            Landscape.LoadContent(content);
            Robo.Smoke.smoke = content.Load<Texture2D>("Particles\\smoke");
            Robo.Explosion.explosion = content.Load<Texture2D>("Particles\\explosion");

            cursor = content.Load<Texture2D>("Content\\cursor");
            minimapView = content.Load<Texture2D>("Textures\\view");

            this.robot = new Model[3];
            this.robot[0] = content.Load<Model>("Content\\Models\\robot_t1");
            this.robot[1] = content.Load<Model>("Content\\Models\\robot_t2");
            this.robot[2] = content.Load<Model>("Content\\Models\\robot_t3");

            // Rows are building types and columns are teams, matching the [(int)BuildingType,
            // Team] lookup in RenderBuildings.
            this.building = new Model[3, 3];
            this.building[0, 0] = content.Load<Model>("Content\\Models\\building1_t1");
            this.building[0, 1] = content.Load<Model>("Content\\Models\\building1_t2");
            this.building[0, 2] = content.Load<Model>("Content\\Models\\building1_t3");

            this.building[1, 0] = content.Load<Model>("Content\\Models\\building2_t1");
            this.building[1, 1] = content.Load<Model>("Content\\Models\\building2_t2");
            this.building[1, 2] = content.Load<Model>("Content\\Models\\building2_t3");

            this.building[2, 0] = content.Load<Model>("Content\\Models\\building3_t1");
            this.building[2, 1] = content.Load<Model>("Content\\Models\\building3_t2");
            this.building[2, 2] = content.Load<Model>("Content\\Models\\building3_t3");

            this.vulcano = content.Load<Model>("Content\\Models\\vulcano");
            this.arrow = content.Load<Model>("Content\\Models\\arrow");
            this.selector = content.Load<Model>("Content\\Models\\selector");
            this.rocket = content.Load<Model>("Content\\Models\\rocket");
            this.garbage = content.Load<Model>("Content\\Models\\map1");

            this.healthGreen = content.Load<Texture2D>("Textures\\health0");
            this.healthRed = content.Load<Texture2D>("Textures\\health1");

            scr_win = content.Load<Texture2D>("Content\\win");
            scr_lose = content.Load<Texture2D>("Content\\lose");
            guiCounter = content.Load<Texture2D>("Content\\counter");
            guiMenu = content.Load<Texture2D>("Content\\gui_leftmenu");
            guiBottom = content.Load<Texture2D>("Content\\gui_bottommenu");
            guiEndmenu = content.Load<Texture2D>("Content\\endmenu");
            guiBuild = content.Load<Texture2D>("Content\\gui_build");
            guiBuild2 = content.Load<Texture2D>("Content\\gui_build2");
            black = content.Load<Texture2D>("Content\\black");
            gui_sub = content.Load<Texture2D>("Content\\gui_sub");
            gui_sub1 = content.Load<Texture2D>("Content\\gui_sub1");
            gui_sub2a = content.Load<Texture2D>("Content\\gui_sub2a");
            gui_sub2b = content.Load<Texture2D>("Content\\gui_sub2b");
            gui_sub3 = content.Load<Texture2D>("Content\\gui_sub3");
            delbld = content.Load<Texture2D>("Content\\delbld");

            // The index order here fixes which slot and tier each image shows in RenderRobotGUI.
            guiUpgrades[0] = content.Load<Texture2D>("Content\\upgrade\\robot_upgrade");
            guiUpgrades[1] = content.Load<Texture2D>("Content\\upgrade\\motor1");
            guiUpgrades[2] = content.Load<Texture2D>("Content\\upgrade\\motor2");
            guiUpgrades[3] = content.Load<Texture2D>("Content\\upgrade\\armor1");
            guiUpgrades[4] = content.Load<Texture2D>("Content\\upgrade\\armor2");
            guiUpgrades[5] = content.Load<Texture2D>("Content\\upgrade\\hand_l_gun1");
            guiUpgrades[6] = content.Load<Texture2D>("Content\\upgrade\\hand_r_gun1");
            guiUpgrades[7] = content.Load<Texture2D>("Content\\upgrade\\hand_l_gun2");
            guiUpgrades[8] = content.Load<Texture2D>("Content\\upgrade\\hand_r_gun2");
            guiUpgrades[9] = content.Load<Texture2D>("Content\\upgrade\\hand_l_rocket1");
            guiUpgrades[10] = content.Load<Texture2D>("Content\\upgrade\\hand_r_rocket1");
            guiUpgrades[11] = content.Load<Texture2D>("Content\\upgrade\\hand_l_rocket2");
            guiUpgrades[12] = content.Load<Texture2D>("Content\\upgrade\\hand_r_rocket2");
            guiUpgrades[13] = content.Load<Texture2D>("Content\\upgrade\\hand_l_eng1");
            guiUpgrades[14] = content.Load<Texture2D>("Content\\upgrade\\hand_r_eng1");
            guiUpgrades[15] = content.Load<Texture2D>("Content\\upgrade\\hand_l_eng2");
            guiUpgrades[16] = content.Load<Texture2D>("Content\\upgrade\\hand_r_eng2");

        }
        /// <summary>
        /// Does nothing; the loaded assets stay with the content manager passed in.
        /// </summary>
        public void UnloadContent(ContentManager content) {
        }

        /// <summary>
        /// Per-frame logic. The exit prompt is handled first, then zoom, camera and particles;
        /// input and simulation run only during play.
        /// </summary>
        public void Update(GameTime gtime) {

            KeyboardState ks = Keyboard.GetState();

            // Latched toggle. Esc shows or hides the prompt and sets the latch. While the latch is
            // set, nothing here reacts until Esc and Enter are both up. Enter while the prompt is
            // shown returns to the menu.
            if (!this.ShowEndScreenDwn) {
                if (ks.IsKeyDown(Keys.Escape) && !this.ShowEndScreen) {
                    this.ShowEndScreenDwn = true;

                    this.ShowEndScreen = true;
                }
                else if (ks.IsKeyDown(Keys.Escape) && this.ShowEndScreen) {
                    this.ShowEndScreenDwn = true;

                    this.ShowEndScreen = false;
                }
                else if (ks.IsKeyDown(Keys.Enter) && !this.ShowEndScreenDwn && this.ShowEndScreen) {
                    // Hides the prompt first, so a later return to this screen does not start with
                    // it open, then hands control back to the menu.
                    this.ShowEndScreen = false;
                    ((GameMenu)xnaGame.menu).BackToMenu();
                    xnaGame.state = GameState.Menu;
                }

            }
            else if (!ks.IsKeyDown(Keys.Escape) && !ks.IsKeyDown(Keys.Enter)) {
                this.ShowEndScreenDwn = false;
            }

            // Reset every frame before particles update. Draw adds earthShake to the camera after
            // Update, so only a value set during this frame's updates shakes the view.
            Robo.ParticleSystem.earthShake = 0.0f;

            // Subtract increases zoom (moves the camera away) and Add decreases it. At 16 ms per
            // frame each press adds 0.032 to the velocity.
            if (ks.IsKeyDown(Keys.Subtract) && this.zoom < 55) {
                zoomAcc += 0.002f * gtime.ElapsedGameTime.Milliseconds;
            }
            if (ks.IsKeyDown(Keys.Add) && this.zoom > 15) {
                zoomAcc -= 0.002f * gtime.ElapsedGameTime.Milliseconds;
            }

            // Velocity is clamped, applied per millisecond, then damped by 0.8. The zoom itself is
            // clamped to 0..70, independent of the 15 and 55 key limits.
            zoomAcc = MathHelper.Clamp(zoomAcc, -0.2f, 0.2f);
            this.zoom += zoomAcc * gtime.ElapsedGameTime.Milliseconds;
            this.zoom = MathHelper.Clamp(this.zoom, 0, 70);
            zoomAcc *= 0.8f;

            // Smoothing weight per frame. At 16 ms, val is 0.08, so the camera covers 8% of the
            // remaining gap each frame. A 200 ms frame makes val 1 and snaps to the target.
            float val = gtime.ElapsedGameTime.Milliseconds * 0.005f;
            float val2 = 1 - val;

            // Keys move the target only while it is inside 12.5%..87.5% of the map extent, at 0.07
            // units per ms, or 70 units per second. The clamp keeps it within 0..MapWidth.
            if (ks.IsKeyDown(Keys.Right) && posX < this.gMap.MapWidth * 0.875f) {
                posX += 0.07f * gtime.ElapsedGameTime.Milliseconds;
                posX = MathHelper.Clamp(posX, 0, this.gMap.MapWidth);
            }
            if (ks.IsKeyDown(Keys.Left) && posX > this.gMap.MapWidth * 0.125f) {
                posX -= 0.07f * gtime.ElapsedGameTime.Milliseconds;
                posX = MathHelper.Clamp(posX, 0, this.gMap.MapWidth);
            }

            posXCam = posX * val + posXCam * val2;

            if (ks.IsKeyDown(Keys.Down) && posY < this.gMap.MapHeight * 0.875f) {
                posY += 0.07f * gtime.ElapsedGameTime.Milliseconds;
                posY = MathHelper.Clamp(posY, 0, this.gMap.MapHeight);
            }
            if (ks.IsKeyDown(Keys.Up) && posY > this.gMap.MapHeight * 0.125f) {
                posY -= 0.07f * gtime.ElapsedGameTime.Milliseconds;
                posY = MathHelper.Clamp(posY, 0, this.gMap.MapHeight);
            }

            posYCam = posY * val + posYCam * val2;

            // The index advances only when a particle is kept, because RemoveAt shifts the next
            // particle into slot i. A Ttl of 0 means the particle never expires by age.
            for (int i = 0; i < Robo.ParticleSystem.Particles.Count; ) {
                if (Robo.ParticleSystem.Particles[i].Ttl == 0 || Robo.ParticleSystem.Particles[i].ElapsedTime < Robo.ParticleSystem.Particles[i].Ttl) {
                    Robo.ParticleSystem.Particles[i].Update(gtime);
                    // A particle's sound plays once and is then cleared. Any exception from
                    // PlayCue is swallowed, so a missing cue does not stop the frame.
                    if (Robo.ParticleSystem.Particles[i].Sound != string.Empty) {
                        try {
                            RoboGame.soundBank.PlayCue(Robo.ParticleSystem.Particles[i].Sound);
                        } catch {
                        } // This instance does not exists
                        Robo.ParticleSystem.Particles[i].Sound = string.Empty;
                    }

                    i++;
                }
                else {
                    Robo.ParticleSystem.Particles.RemoveAt(i);
                }
            }

            // The cached position is refreshed before the input handlers and before Draw, both of
            // which use it.
            MouseState ms = Mouse.GetState();
            mouseX = ms.X;
            mouseY = ms.Y;

            // Input and simulation run only during play with the prompt hidden. Otherwise build
            // mode, the marker and the selection are cleared.
            if (this.gCore.WinLoseState == Robo.GameCore.WinLoseStateEnum.Game && !this.ShowEndScreen) {
                // A and B enter build mode for the two building types and drop any selection, like
                // the left-menu buttons in MouseLeftDown.
                if (ks.IsKeyDown(Keys.A)) {
                    this.bldMode = true;
                    this.bldType = Robo.Building.EnumBuildingType.RobotFactory;

                    this.selectedBuilding = null;
                    this.selectedRobot = null;
                    this.arrowpos.x = -1;
                }
                if (ks.IsKeyDown(Keys.B)) {
                    this.bldMode = true;
                    this.bldType = Robo.Building.EnumBuildingType.RobotUpdater;

                    this.selectedBuilding = null;
                    this.selectedRobot = null;
                    this.arrowpos.x = -1;
                }

                // Edge detection: each handler is called once when the button state changes, not
                // on every frame the button is held.
                if (!mouseLeftDown && ms.LeftButton == ButtonState.Pressed) {
                    mouseLeftDown = true;
                    MouseLeftDown(mouseX, mouseY);
                }
                else if (mouseLeftDown && ms.LeftButton == ButtonState.Released) {
                    mouseLeftDown = false;
                    MouseLeftUp(mouseX, mouseY);
                }
                if (!mouseRightDown && ms.RightButton == ButtonState.Pressed) {
                    mouseRightDown = true;
                    MouseRightDown(mouseX, mouseY);
                }
                else if (mouseRightDown && ms.RightButton == ButtonState.Released) {
                    mouseRightDown = false;
                    MouseRightUp(mouseX, mouseY);
                }

                // Robots, buildings and rockets update before the AI, so the AI sees this frame's
                // results.
                this.gCore.UpdateAllRobots(gtime);
                this.gCore.UpdateAllBuildings(gtime);
                this.gCore.UpdateAllRockets(gtime);

                this.gCore.UpdateAllAI();
            }
            else {
                this.bldMode = false;
                this.arrowpos.x = -1;

                this.selectedBuilding = null;
                this.selectedRobot = null;
            }

            // The landscape and minimap keep updating even when the match is over or paused by the
            // prompt.
            this.land.Update(gtime);
            this.minimap.Update(gtime);

            // Drops a selection whose robot has died or whose building has reached zero health,
            // and hides the marker with it.
            if (this.selectedRobot != null && !this.selectedRobot.Alive) {
                this.selectedRobot = null;
                this.arrowpos.x = -1;
            }
            if (this.selectedBuilding != null && this.selectedBuilding.Health == 0) {
                this.selectedBuilding = null;
                this.arrowpos.x = -1;
            }

            // Slides the panel one pixel per elapsed millisecond: down to guiBottom.Height when
            // nothing is selected, up to 0 otherwise. A 200 px panel takes 200 ms.
            if (this.selectedBuilding == null && this.selectedRobot == null) {
                this.panelPosunY = Math.Min(this.guiBottom.Height, this.panelPosunY + (float)gtime.ElapsedGameTime.TotalMilliseconds);
            }
            else {
                this.panelPosunY = Math.Max(0, this.panelPosunY - (float)gtime.ElapsedGameTime.TotalMilliseconds);
            }
            // Positional sounds queued by the core play only if within 100 units of the smoothed
            // camera. The dictionary is then cleared, so each sound is considered once.
            foreach (KeyValuePair<Robo.Nodes.MapPosition, string> pair in this.gCore.SoundEff) {
                if (100d > Math.Sqrt(Math.Pow(posXCam - pair.Key.x, 2) + Math.Pow(posYCam - pair.Key.y, 2))) {
                    try {
                        RoboGame.soundBank.PlayCue(pair.Value);
                    } catch {
                    }
                }
            }
            this.gCore.SoundEff.Clear();

        }
        /// <summary>
        /// Draws the 3D scene first, then all 2D overlays in one SpriteBatch pass, ending with the
        /// cursor.
        /// </summary>
        public void Draw(SpriteBatch sb) {
            xnaGame.world = Matrix.Identity;

            // Eye offset (0, 25, 10) scaled by (30 + zoom) / 100. For zoom 20 that is (0, 12.5, 5)
            // above and behind the look-at point on the ground.
            xnaGame.camPos = new Vector3(0.0f, 25.0f, 10.0f) * ((30 + this.zoom) / 100);
            xnaGame.lookAt = new Vector3(this.posXCam, 0.0f, this.posYCam);
            xnaGame.camPos = xnaGame.lookAt + xnaGame.camPos;

            // Both eye and target shift by the same X amount, so the shake translates the view
            // without turning it.
            xnaGame.camPos.X += Robo.ParticleSystem.earthShake;
            xnaGame.lookAt.X += Robo.ParticleSystem.earthShake;

            xnaGame.view = Matrix.CreateLookAt(xnaGame.camPos, xnaGame.lookAt, Vector3.Up);
            // Uses a fixed 800/600 aspect ratio and a near plane of 1 and a far plane of 10000.
            xnaGame.proj = Matrix.CreatePerspectiveFieldOfView(
            MathHelper.PiOver4,
            800.0f / 600.0f,
                1.0f, 10000.0f);

            // Particles draw with these static matrices, so they must be set before the particle
            // loop below.
            Robo.ParticleSystem.world = xnaGame.world;
            Robo.ParticleSystem.view = xnaGame.view;
            Robo.ParticleSystem.proj = xnaGame.proj;
            Robo.ParticleSystem.lookAt = xnaGame.lookAt;

            // Scene order: landscape, robots, buildings and mineral sources (with arrow and build
            // preview), rockets, garbage, then particles.
            this.land.Draw(xnaGame.world, xnaGame.view, xnaGame.proj);

            this.RenderRobots();
            this.RenderBuildings();
            this.RenderRockets();
            this.RenderGarbage();

            foreach (Robo.ParticleSystem part in Robo.ParticleSystem.Particles) {
                part.Draw(sb);
            }

            // Everything between Begin and End is a 2D overlay drawn over the scene. The particles
            // above draw themselves with sb before this Begin.
            sb.Begin();
            // When the match is won or lost, the result image replaces the whole HUD.
            if (this.gCore.WinLoseState != Robo.GameCore.WinLoseStateEnum.Game) {
                if (this.gCore.WinLoseState == Robo.GameCore.WinLoseStateEnum.PlayerWin) {
                    sb.Draw(this.scr_win, Vector2.Zero, Color.White);
                }
                if (this.gCore.WinLoseState == Robo.GameCore.WinLoseStateEnum.PlayerLose) {
                    sb.Draw(this.scr_lose, Vector2.Zero, Color.White);
                }
            }
            else {
                sb.Draw(this.guiMenu, Vector2.Zero, Color.White);
                sb.Draw(this.guiCounter, new Vector2(RoboGame.width - this.guiCounter.Width, 0), Color.White);

                // Shifts the bottom panel 486 px left unless one of the local player's buildings
                // is selected. MouseLeftDown uses the same 486 to find the panel's right edge.
                int panelXposun = 0;
                if (this.selectedBuilding == null) {
                    panelXposun = -486;
                }
                else if (this.selectedBuilding.Team != 0) {
                    panelXposun = -486;
                }

                // The panel's top is at screen height minus its height plus panelPosunY, so an
                // offset of 0 shows it fully.
                sb.Draw(this.guiBottom, new Vector2(panelXposun, RoboGame.height - this.guiBottom.Height + this.panelPosunY), Color.White);

                // Highlights the chosen build button: x 0 for the factory and 59 for the other
                // type, matching the split at x 58 in MouseLeftDown. The cost turns red when it
                // exceeds team 0's minerals.
                if (this.bldMode) {
                    if (this.bldType == Robo.Building.EnumBuildingType.RobotFactory) {
                        sb.Draw(this.guiBuild2, new Vector2(0, 216), Color.White);
                        sb.DrawString(GameMenu.fVerdana10, string.Format("Stavění:"), new Vector2(10, 340), Color.White);
                        sb.DrawString(GameMenu.fVerdana14, string.Format("Továrna"), new Vector2(10, 360), Color.White);
                        sb.DrawString(GameMenu.fVerdana10, string.Format("Cena: {0} ({1})", Robo.GameCore.CostBuilding, this.gCore.minerals[0]), new Vector2(10, 400), (Robo.GameCore.CostBuilding > this.gCore.minerals[0] ? Color.Red : Color.White));

                    }
                    else {
                        sb.Draw(this.guiBuild2, new Vector2(59, 216), Color.White);
                        sb.DrawString(GameMenu.fVerdana10, string.Format("Stavění:"), new Vector2(10, 340), Color.White);
                        sb.DrawString(GameMenu.fVerdana14, string.Format("Malá továrna"), new Vector2(10, 360), Color.White);
                        sb.DrawString(GameMenu.fVerdana10, string.Format("Cena: {0} ({1})", Robo.GameCore.CostBuilding2, this.gCore.minerals[0]), new Vector2(10, 400), (Robo.GameCore.CostBuilding2 > this.gCore.minerals[0] ? Color.Red : Color.White));
                    }
                }

                // Team 0 is the local player: its minerals, building count against the per-team
                // limit, and mineral machines against all sources.
                sb.Draw(this.guiBuild, new Vector2(6, 219), Color.White);
                sb.DrawString(GameMenu.fVerdana14, this.gCore.minerals[0].ToString(), new Vector2(RoboGame.width - this.guiCounter.Width + 61, 7), new Color(242, 101, 34));
                sb.DrawString(GameMenu.fVerdana10, string.Format("Budov: {0} ({1})", this.gCore.buildings[0].Count, this.gCore.MaximumBuildingsPerTeam), new Vector2(10, 280), Color.White);
                sb.DrawString(GameMenu.fVerdana10, string.Format("Vrtů: {0} ({1})", this.gCore.mineralsMachines[0], this.gMap.MineralsSources.Count), new Vector2(10, 300), Color.White);

                this.minimap.Draw(sb);

                // Health bar 40 px wide, centred on the projected point 2 units above the robot.
                // For Health 0.25, barVal is 10, so 10 px of green and 30 px of red.
                if (this.selectedRobot != null) {
                    var viewport = xnaGame.graphics.GraphicsDevice.Viewport;

                    Vector3 screenPos = viewport.Project(
                        new Vector3(this.selectedRobot.PosAnimX, 2, this.selectedRobot.PosAnimY),
                        xnaGame.proj, xnaGame.view, xnaGame.world);

                    int barVal = (int)(this.selectedRobot.Health * 40);
                    sb.Draw(this.healthGreen, new Rectangle((int)screenPos.X - 20, (int)screenPos.Y - 4, barVal, 8), Color.White);
                    sb.Draw(this.healthRed, new Rectangle((int)screenPos.X - 20 + barVal, (int)screenPos.Y - 4, 40 - barVal, 8), Color.White);

                    // Robots show their upgrade set read-only; editing is offered only for the
                    // player's own buildings.
                    this.RenderRobotGUI(this.selectedRobot.u, sb, false);

                    sb.DrawString(GameMenu.fVerdana10, string.Format("Je označen:"), new Vector2(10, 340), Color.White);
                    sb.DrawString(GameMenu.fVerdana14, string.Format("Robot"), new Vector2(10, 360), TeamColor[this.selectedRobot.Team]);
                }

                if (this.selectedBuilding != null) {
                    var viewport = xnaGame.graphics.GraphicsDevice.Viewport;

                    Vector3 screenPos = viewport.Project(
                        new Vector3(this.selectedBuilding.PosX + 0.5f, 2, this.selectedBuilding.PosY + 0.5f),
                        xnaGame.proj, xnaGame.view, xnaGame.world);

                    // Same bar as for robots, projected above the tile centre (PosX + 0.5, PosY +
                    // 0.5).
                    int barVal = (int)(this.selectedBuilding.Health * 40);
                    sb.Draw(this.healthGreen, new Rectangle((int)screenPos.X - 20, (int)screenPos.Y - 4, barVal, 8), Color.White);
                    sb.Draw(this.healthRed, new Rectangle((int)screenPos.X - 20 + barVal, (int)screenPos.Y - 4, 40 - barVal, 8), Color.White);

                    // Passing Team == 0 as edit makes RenderRobotGUI draw the upgrade sub-menus
                    // only for the player's own building.
                    this.RenderRobotGUI(this.selectedBuilding.u, sb, this.selectedBuilding.Team==0);

                    sb.DrawString(GameMenu.fVerdana10, string.Format("Je označena:"), new Vector2(10, 340), Color.White);
                    sb.DrawString(GameMenu.fVerdana14, string.Format(this.selectedBuilding.BuildingType == Robo.Building.EnumBuildingType.RobotFactory ? "Továrna" : "Malá továrna"), new Vector2(10, 360), TeamColor[this.selectedBuilding.Team]);

                    // Production details and robot cost are shown only for the player's own
                    // building. The cost is red when the player cannot afford it.
                    if (this.selectedBuilding.Team == 0) {
                        if (this.selectedBuilding.RobotsToCreate == 0) {
                            sb.DrawString(GameMenu.fVerdana10, string.Format("Výroba dokončena."), new Vector2(10, 400), Color.Gray);
                        }
                        else {
                            sb.DrawString(GameMenu.fVerdana10, string.Format("Zbývá vyrobit: {0}", this.selectedBuilding.RobotsToCreate), new Vector2(10, 400), Color.White);
                            sb.DrawString(GameMenu.fVerdana10, string.Format("Výroba: {0}%", this.selectedBuilding.PercentToCreate()), new Vector2(10, 420), Color.White);
                        }

                        sb.DrawString(GameMenu.fVerdana10, "Cena robota:", new Vector2(10, 440), (this.selectedBuilding.RobotCost > this.gCore.minerals[0] ? Color.Red : Color.White));
                        sb.DrawString(GameMenu.fVerdana10, string.Format("{0} ({1})", this.selectedBuilding.RobotCost, this.gCore.minerals[0]), new Vector2(10, 457), (this.selectedBuilding.RobotCost > this.gCore.minerals[0] ? Color.Red : Color.White));
                    }
                }

            }
            // Dims the whole screen with the black texture at alpha 80, then centres the prompt
            // box and three lines of text using MeasureString.
            if (this.ShowEndScreen) {
                sb.Draw(this.black, new Rectangle(0, 0, RoboGame.width, RoboGame.height), new Color(255, 255, 255, 80));
                sb.Draw(this.guiEndmenu, new Vector2(RoboGame.width / 2 - this.guiEndmenu.Width / 2, RoboGame.height / 2 - this.guiEndmenu.Height / 2), Color.White);
                sb.DrawString(GameMenu.fVerdana14, "Opravdu ukončit hru?", new Vector2(RoboGame.width / 2 - GameMenu.fVerdana14.MeasureString("Opravdu ukončit hru?").X / 2, RoboGame.height / 2 - 50), Color.White);
                sb.DrawString(GameMenu.fVerdana14, "Enter - Ano", new Vector2(RoboGame.width / 2 - GameMenu.fVerdana14.MeasureString("Enter - Ano").X / 2, RoboGame.height / 2 - 10), Color.White);
                sb.DrawString(GameMenu.fVerdana14, "Esc - Ne", new Vector2(RoboGame.width / 2 - GameMenu.fVerdana14.MeasureString("Esc - Ne").X / 2, RoboGame.height / 2 + 10), Color.White);

            }
            // Drawn last, so the cursor stays above every other sprite.
            sb.Draw(MyGame.cursor, new Vector2(this.mouseX, this.mouseY), Color.White);

            sb.End();
        }
        /// <summary>
        /// Draws robots from the map sectors near the smoothed camera. Each world matrix scales by
        /// 0.01, turns by entity.rot about Y and moves to the animated position.
        /// </summary>
        public void RenderRobots() {
            foreach (Robo.Nodes.MapPosition mapPos in this.gMap.GetVisibleSectors((int)posXCam, (int)posYCam, VIEW_RADIUS, VIEW_RADIUS)) {
                foreach (Robo.Robot entity in this.gMap.MapSectorsRobots[mapPos.x, mapPos.y]) {
                    Matrix localWorld = MyGame.xnaGame.world * Matrix.CreateScale(0.01f) * Matrix.CreateRotationY(entity.rot) * Matrix.CreateTranslation(entity.PosAnimX, 0, entity.PosAnimY);

                    // Uses the team's robot model. Meshes with the names below show or hide by
                    // upgrade, and any other mesh is always drawn. Tier 1 parts show at level 2 or
                    // below, tier 2 parts above 2, and armor1 is an extra layer from level 2 up.
                    foreach (ModelMesh mesh in robot[entity.Team].Meshes) {
                        bool show = true;
                        switch (mesh.Name) {
                            case "motor1": show = entity.u.MotorLevel <= 2; break;
                            case "motor2": show = entity.u.MotorLevel > 2; break;

                            case "armor1": show = entity.u.ArmorLevel > 1; break;

                            case "body1": show = entity.u.ArmorLevel <= 2; break;
                            case "body2": show = entity.u.ArmorLevel > 2; break;

                            case "hand_l_empty": show = entity.u.HandLeftType == Robo.UpgradeStruc.UpgradeHandType.Nothing; break;
                            case "hand_r_empty": show = entity.u.HandRightType == Robo.UpgradeStruc.UpgradeHandType.Nothing; break;

                            case "hand_l_gun1": show = entity.u.HandLeftType == Robo.UpgradeStruc.UpgradeHandType.MachineGun && entity.u.HandLeftLevel <= 2; break;
                            case "hand_r_gun1": show = entity.u.HandRightType == Robo.UpgradeStruc.UpgradeHandType.MachineGun && entity.u.HandRightLevel <= 2; break;
                            case "hand_l_gun2": show = entity.u.HandLeftType == Robo.UpgradeStruc.UpgradeHandType.MachineGun && entity.u.HandLeftLevel > 2; break;
                            case "hand_r_gun2": show = entity.u.HandRightType == Robo.UpgradeStruc.UpgradeHandType.MachineGun && entity.u.HandRightLevel > 2; break;

                            case "hand_l_rocket1": show = entity.u.HandLeftType == Robo.UpgradeStruc.UpgradeHandType.Rockets && entity.u.HandLeftLevel <= 2; break;
                            case "hand_r_rocket1": show = entity.u.HandRightType == Robo.UpgradeStruc.UpgradeHandType.Rockets && entity.u.HandRightLevel <= 2; break;
                            case "hand_l_rocket2": show = entity.u.HandLeftType == Robo.UpgradeStruc.UpgradeHandType.Rockets && entity.u.HandLeftLevel > 2; break;
                            case "hand_r_rocket2": show = entity.u.HandRightType == Robo.UpgradeStruc.UpgradeHandType.Rockets && entity.u.HandRightLevel > 2; break;

                            case "hand_l_eng1": show = entity.u.HandLeftType == Robo.UpgradeStruc.UpgradeHandType.EngineerKit && entity.u.HandLeftLevel <= 2; break;
                            case "hand_r_eng1": show = entity.u.HandRightType == Robo.UpgradeStruc.UpgradeHandType.EngineerKit && entity.u.HandRightLevel <= 2; break;
                            case "hand_l_eng2": show = entity.u.HandLeftType == Robo.UpgradeStruc.UpgradeHandType.EngineerKit && entity.u.HandLeftLevel > 2; break;
                            case "hand_r_eng2": show = entity.u.HandRightType == Robo.UpgradeStruc.UpgradeHandType.EngineerKit && entity.u.HandRightLevel > 2; break;
                        }

                        if (show) {
                            // The effects belong to the shared model, so World and lighting are
                            // set again for each robot before mesh.Draw; otherwise it would draw
                            // with the previous robot's transform.
                            foreach (BasicEffect eff in mesh.Effects) {
                                eff.World = localWorld;
                                eff.View = xnaGame.view;
                                eff.Projection = xnaGame.proj;

                                eff.DiffuseColor = new Vector3(1, 1, 1);
                                eff.SpecularColor = new Vector3(0.8f, 0.8f, 0.8f);
                                eff.SpecularPower = 5.0f;
                                eff.AmbientLightColor = new Vector3(0.75f, 0.75f, 0.75f);
                                eff.LightingEnabled = true;

                                eff.DirectionalLight0.Enabled = true;
                                eff.DirectionalLight0.Direction = new Vector3(-2.5f, -1.0f, -0.5f);
                                eff.DirectionalLight0.DiffuseColor = Color.White.ToVector3();
                                eff.DirectionalLight0.SpecularColor = Color.White.ToVector3();
                            }

                            mesh.Draw();
                        }
                    }
                }
            }

        }
        /// <summary>
        /// Stacks part images at one panel position: first the base, then the image for each
        /// installed motor, hand and armor tier. The position follows panelPosunY so it slides with
        /// the panel. A motor level of 0 and an armor level of 1 or less add no image.
        /// </summary>
        public void RenderRobotGUI(Robo.UpgradeStruc up, SpriteBatch sb, bool edit) {
            Vector2 loc = new Vector2(17, 543 + this.panelPosunY);

            sb.Draw(this.guiUpgrades[0], loc, Color.White);

            if (up.MotorLevel <= 2 && up.MotorLevel > 0) {
                sb.Draw(this.guiUpgrades[1], loc, Color.White);
            }
            if (up.MotorLevel > 2) {
                sb.Draw(this.guiUpgrades[2], loc, Color.White);
            }

            if (up.HandLeftType == Robo.UpgradeStruc.UpgradeHandType.MachineGun && up.HandLeftLevel <= 2) {
                sb.Draw(guiUpgrades[5], loc, Color.White);
            }
            if (up.HandLeftType == Robo.UpgradeStruc.UpgradeHandType.MachineGun && up.HandLeftLevel > 2) {
                sb.Draw(guiUpgrades[7], loc, Color.White);
            }

            if (up.HandLeftType == Robo.UpgradeStruc.UpgradeHandType.Rockets && up.HandLeftLevel <= 2) {
                sb.Draw(guiUpgrades[9], loc, Color.White);
            }
            if (up.HandLeftType == Robo.UpgradeStruc.UpgradeHandType.Rockets && up.HandLeftLevel > 2) {
                sb.Draw(guiUpgrades[11], loc, Color.White);
            }

            if (up.HandLeftType == Robo.UpgradeStruc.UpgradeHandType.EngineerKit && up.HandLeftLevel <= 2) {
                sb.Draw(guiUpgrades[13], loc, Color.White);
            }
            if (up.HandLeftType == Robo.UpgradeStruc.UpgradeHandType.EngineerKit && up.HandLeftLevel > 2) {
                sb.Draw(guiUpgrades[15], loc, Color.White);
            }

            if (up.ArmorLevel == 2) {
                sb.Draw(this.guiUpgrades[3], loc, Color.White);
            }
            if (up.ArmorLevel > 2) {
                sb.Draw(this.guiUpgrades[4], loc, Color.White);
            }

            if (up.HandRightType == Robo.UpgradeStruc.UpgradeHandType.MachineGun && up.HandRightLevel <= 2) {
                sb.Draw(guiUpgrades[6], loc, Color.White);
            }
            if (up.HandRightType == Robo.UpgradeStruc.UpgradeHandType.MachineGun && up.HandRightLevel > 2) {
                sb.Draw(guiUpgrades[8], loc, Color.White);
            }

            if (up.HandRightType == Robo.UpgradeStruc.UpgradeHandType.Rockets && up.HandRightLevel <= 2) {
                sb.Draw(guiUpgrades[10], loc, Color.White);
            }
            if (up.HandRightType == Robo.UpgradeStruc.UpgradeHandType.Rockets && up.HandRightLevel > 2) {
                sb.Draw(guiUpgrades[12], loc, Color.White);
            }

            if (up.HandRightType == Robo.UpgradeStruc.UpgradeHandType.EngineerKit && up.HandRightLevel <= 2) {
                sb.Draw(guiUpgrades[14], loc, Color.White);
            }
            if (up.HandRightType == Robo.UpgradeStruc.UpgradeHandType.EngineerKit && up.HandRightLevel > 2) {
                sb.Draw(guiUpgrades[16], loc, Color.White);
            }

            // The delete button is shown for the player's own selected building or robot; the
            // click for it is handled in CheckForPanelClick and MouseLeftDown.
            if (this.selectedBuilding != null && this.selectedBuilding.Team == 0) {
                sb.Draw(this.delbld, new Vector2(0, 520 + this.panelPosunY), Color.White);
            }
            if (this.selectedRobot != null && this.selectedRobot.Team == 0) {
                sb.Draw(this.delbld, new Vector2(0, 520 + this.panelPosunY), Color.White);
            }

            // Three columns at x 200, 295 and 392. Row highlights use steps of 45 and 37 px, which
            // give the same rows CheckForPanelClick tests: 563/608/653/698, then 571/608/645/682,
            // then 556/593/630/667.
            if (edit) {
                sb.Draw(this.gui_sub, new Vector2(200, this.panelPosunY + 563 + 45 * this.guiSubSel1), Color.White);
                sb.Draw(this.gui_sub1, new Vector2(200, this.panelPosunY + 563), Color.White);

                sb.Draw(this.gui_sub, new Vector2(295, this.panelPosunY + 563 + 8 + 37 * this.guiSubSel2), Color.White);

                int level = 0;

                // The current level of the chosen slot. A level of 0 forces the option back to
                // none, which hides the third column.
                switch (this.guiSubSel1) {
                    case 0: level = this.selectedBuilding.u.HandRightLevel; break;
                    case 1: level = this.selectedBuilding.u.HandLeftLevel; break;
                    case 2: level = this.selectedBuilding.u.ArmorLevel; break;
                    case 3: level = this.selectedBuilding.u.MotorLevel; break;
                }

                if (level == 0) this.guiSubSel2 = 0;

                // Armor and motor rows use the two-option image; hand rows use the four-option
                // one.
                if (this.guiSubSel1 >= 2) {
                    sb.Draw(this.gui_sub2a, new Vector2(295, this.panelPosunY + 563), Color.White);
                }
                else {
                    sb.Draw(this.gui_sub2b, new Vector2(295, this.panelPosunY + 563), Color.White);
                }

                if (this.guiSubSel2 > 0) {
                    // The level highlight sits at 563 - 7 + 37 × (level - 1). For level 3 that is
                    // 630 px plus panelPosunY.
                    sb.Draw(this.gui_sub, new Vector2(392, this.panelPosunY + 563 - 7 + 37 * (level - 1)), Color.White);
                    sb.Draw(this.gui_sub3, new Vector2(392, this.panelPosunY + 563), Color.White);
                }

                sb.DrawString(GameMenu.fVerdana10, string.Format("Celková cena robota: {0}", this.selectedBuilding.RobotCost), new Vector2(402, 714), Color.White);
            }
        }
        /// <summary>
        /// Hit-tests a click against the upgrade columns of the player's own building and writes
        /// the choice into its upgrade set. It recalculates the robot cost on every call, then
        /// checks the delete button.
        /// </summary>
        public void CheckForPanelClick(int x, int y) {

            if (this.selectedBuilding == null) return;
            if (this.selectedBuilding.Team != 0) return;

            // First column: picks the slot and sets guiSubSel2 from what is already installed, so
            // the second column opens on the current option.
            if (x > 200 && x < 200 + this.gui_sub.Width) {
                if (y > 563 && y < 563 + this.gui_sub.Height) {
                    this.guiSubSel1 = 0;
                    switch (this.selectedBuilding.u.HandRightType) {
                        case Robo.UpgradeStruc.UpgradeHandType.MachineGun: this.guiSubSel2 = 1; break;
                        case Robo.UpgradeStruc.UpgradeHandType.Rockets: this.guiSubSel2 = 2; break;
                        case Robo.UpgradeStruc.UpgradeHandType.EngineerKit: this.guiSubSel2 = 3; break;
                        default: this.guiSubSel2 = 0; break;
                    }
                }
                else if (y > 608 && y < 608 + this.gui_sub.Height) {
                    this.guiSubSel1 = 1;
                    switch (this.selectedBuilding.u.HandLeftType) {
                        case Robo.UpgradeStruc.UpgradeHandType.MachineGun: this.guiSubSel2 = 1; break;
                        case Robo.UpgradeStruc.UpgradeHandType.Rockets: this.guiSubSel2 = 2; break;
                        case Robo.UpgradeStruc.UpgradeHandType.EngineerKit: this.guiSubSel2 = 3; break;
                        default: this.guiSubSel2 = 0; break;
                    }
                }
                else if (y > 653 && y < 653 + this.gui_sub.Height) {
                    this.guiSubSel1 = 2;
                    this.guiSubSel2 = this.selectedBuilding.u.ArmorLevel == 0 ? 0 : 1;
                }
                else if (y > 698 && y < 698 + this.gui_sub.Height) {
                    this.guiSubSel1 = 3;
                    this.guiSubSel2 = this.selectedBuilding.u.MotorLevel == 0 ? 0 : 1;
                }
            }
            // Second column: row 0 clears the slot and row 1 installs the first option at level 1.
            // The rockets and engineer-kit rows exist only for the two hand slots.
            if (x > 295 && x < 295 + this.gui_sub.Width) {
                if (y > 571 && y < 571 + this.gui_sub.Height) {
                    this.guiSubSel2 = 0;
                    if (this.guiSubSel1 == 2) {
                        this.selectedBuilding.u.ArmorLevel = 0;
                    }
                    if (this.guiSubSel1 == 3) {
                        this.selectedBuilding.u.MotorLevel = 0;
                    }
                    if (this.guiSubSel1 == 0) {
                        this.selectedBuilding.u.HandRightType = Robo.UpgradeStruc.UpgradeHandType.Nothing;
                        this.selectedBuilding.u.HandRightLevel = 0;
                    }
                    if (this.guiSubSel1 == 1) {
                        this.selectedBuilding.u.HandLeftType = Robo.UpgradeStruc.UpgradeHandType.Nothing;
                        this.selectedBuilding.u.HandLeftLevel = 0;
                    }
                }
                else if (y > 608 && y < 608 + this.gui_sub.Height) {
                    this.guiSubSel2 = 1;
                    if (this.guiSubSel1 == 2) {
                        this.selectedBuilding.u.ArmorLevel = 1;
                    }
                    if (this.guiSubSel1 == 3) {
                        this.selectedBuilding.u.MotorLevel = 1;
                    }
                    if (this.guiSubSel1 == 0) {
                        this.selectedBuilding.u.HandRightType = Robo.UpgradeStruc.UpgradeHandType.MachineGun;
                        this.selectedBuilding.u.HandRightLevel = 1;
                    }
                    if (this.guiSubSel1 == 1) {
                        this.selectedBuilding.u.HandLeftType = Robo.UpgradeStruc.UpgradeHandType.MachineGun;
                        this.selectedBuilding.u.HandLeftLevel = 1;
                    }
                }
                if (this.guiSubSel1 < 2) {
                    if (y > 645 && y < 645 + this.gui_sub.Height) {
                        this.guiSubSel2 = 2;
                        if (this.guiSubSel1 == 0) {
                            this.selectedBuilding.u.HandRightType = Robo.UpgradeStruc.UpgradeHandType.Rockets;
                            this.selectedBuilding.u.HandRightLevel = 1;
                        }
                        if (this.guiSubSel1 == 1) {
                            this.selectedBuilding.u.HandLeftType = Robo.UpgradeStruc.UpgradeHandType.Rockets;
                            this.selectedBuilding.u.HandLeftLevel = 1;
                        }
                    }
                    else if (y > 682 && y < 682 + this.gui_sub.Height) {
                        this.guiSubSel2 = 3;
                        if (this.guiSubSel1 == 0) {
                            this.selectedBuilding.u.HandRightType = Robo.UpgradeStruc.UpgradeHandType.EngineerKit;
                            this.selectedBuilding.u.HandRightLevel = 1;
                        }
                        if (this.guiSubSel1 == 1) {
                            this.selectedBuilding.u.HandLeftType = Robo.UpgradeStruc.UpgradeHandType.EngineerKit;
                            this.selectedBuilding.u.HandLeftLevel = 1;
                        }
                    }
                }
            }
            // Third column, only when an option is chosen: rows 1 to 4 set the level of the
            // current slot directly. A click outside the rows leaves loc at 0 and changes nothing.
            if (x > 392 && x < 392 + this.gui_sub.Width && this.guiSubSel2 > 0) {
                int loc = 0;
                if (y > 556 && y < 556 + this.gui_sub.Height)
                    loc = 1;
                else if (y > 593 && y < 593 + this.gui_sub.Height)
                    loc = 2;
                else if (y > 630 && y < 630 + this.gui_sub.Height)
                    loc = 3;
                else if (y > 667 && y < 667 + this.gui_sub.Height)
                    loc = 4;

                if (loc != 0) {
                    switch (this.guiSubSel1) {
                        case 0: this.selectedBuilding.u.HandRightLevel = loc; break;
                        case 1: this.selectedBuilding.u.HandLeftLevel = loc; break;
                        case 2: this.selectedBuilding.u.ArmorLevel = loc; break;
                        case 3: this.selectedBuilding.u.MotorLevel = loc; break;
                    }
                }
            }
            // Runs after every panel click, so the displayed cost always reflects the current
            // upgrade set.
            this.selectedBuilding.CalcRobotCost();

            // Delete button: the building is disposed and the selection cleared, so the code after
            // this call never reads it.
            if (x < this.delbld.Width && y > 520 && y < 520 + this.delbld.Height) {
                this.selectedBuilding.Dispose();
                this.selectedBuilding = null;
            }
        }
        /// <summary>
        /// Buildings come from visible sectors, and the model is picked by [type, team]. Each is
        /// scaled by 0.011, turned -90° about X and centred in its tile with +0.5.
        /// </summary>
        public void RenderBuildings() {
            foreach (Robo.Nodes.MapPosition mapPos in this.gMap.GetVisibleSectors((int)posXCam, (int)posYCam, VIEW_RADIUS, VIEW_RADIUS)) {
                foreach (Robo.Building entity in this.gMap.MapSectorsBuildings[mapPos.x, mapPos.y]) {
                    Matrix localWorld = MyGame.xnaGame.world *
                        Matrix.CreateScale(0.011f) *
                        Matrix.CreateRotationX(-MathHelper.PiOver2) *
                        Matrix.CreateTranslation(entity.PosX + 0.5f, 0, entity.PosY + 0.5f);

                    foreach (ModelMesh mesh in this.building[(int)entity.BuildingType, entity.Team].Meshes) {
                        foreach (BasicEffect eff in mesh.Effects) {
                            eff.World = localWorld;
                            eff.View = xnaGame.view;
                            eff.Projection = xnaGame.proj;

                            eff.DiffuseColor = new Vector3(1, 1, 1);
                            eff.SpecularColor = new Vector3(0.8f, 0.8f, 0.8f);
                            eff.SpecularPower = 5.0f;
                            eff.AmbientLightColor = new Vector3(0.75f, 0.75f, 0.75f);
                            eff.LightingEnabled = true;

                            eff.DirectionalLight0.Enabled = true;
                            eff.DirectionalLight0.Direction = new Vector3(-2.5f, -1.0f, -0.5f);
                            eff.DirectionalLight0.DiffuseColor = Color.White.ToVector3();
                            eff.DirectionalLight0.SpecularColor = Color.White.ToVector3();
                        }
                        mesh.Draw();
                    }
                }
            }
            // Every mineral source is drawn, not just those in visible sectors. An owner of 255
            // draws the unowned model, and any other owner draws building row 2 in that team's
            // column.
            foreach (Robo.Nodes.MapPosition pos in this.gMap.MineralsSources) {
                Matrix localWorld = MyGame.xnaGame.world *
                    Matrix.CreateScale(0.015f) *
                    Matrix.CreateRotationX(-MathHelper.PiOver2) *
                    Matrix.CreateTranslation(pos.x + 0.5f, 0, pos.y + 0.5f);

                Model model = this.gMap.Owner[pos.x, pos.y] == 255 ? this.vulcano : this.building[2, this.gMap.Owner[pos.x, pos.y]];
                foreach (ModelMesh mesh in model.Meshes) {
                    foreach (BasicEffect eff in mesh.Effects) {
                        eff.World = localWorld;
                        eff.View = xnaGame.view;
                        eff.Projection = xnaGame.proj;

                        eff.DiffuseColor = new Vector3(1, 1, 1);
                        eff.SpecularColor = new Vector3(0.8f, 0.8f, 0.8f);
                        eff.SpecularPower = 5.0f;
                        eff.AmbientLightColor = new Vector3(0.75f, 0.75f, 0.75f);
                        eff.LightingEnabled = true;

                        eff.DirectionalLight0.Enabled = true;
                        eff.DirectionalLight0.Direction = new Vector3(-2.5f, -1.0f, -0.5f);
                        eff.DirectionalLight0.DiffuseColor = Color.White.ToVector3();
                        eff.DirectionalLight0.SpecularColor = Color.White.ToVector3();
                    }
                    mesh.Draw();
                }
            }

            // The rally marker pulses: its scale swings 0.05 ± 0.01 as a sine of TickCount / 500,
            // so one cycle lasts about 3.1 seconds.
            if (this.arrowpos.x != -1) {
                Matrix localWorld1 = MyGame.xnaGame.world *
                    Matrix.CreateScale(0.05f + (float)Math.Sin(Environment.TickCount / 500f) / 100) *
                    Matrix.CreateRotationX(-MathHelper.PiOver2) *
                    Matrix.CreateTranslation(this.arrowpos.x + 0.5f, 0, this.arrowpos.y + 0.5f);

                foreach (ModelMesh mesh in this.arrow.Meshes) {
                    foreach (BasicEffect eff in mesh.Effects) {
                        eff.World = localWorld1;
                        eff.View = xnaGame.view;
                        eff.Projection = xnaGame.proj;

                        eff.DiffuseColor = new Vector3(1, 1, 1);
                        eff.SpecularColor = new Vector3(0.8f, 0.8f, 0.8f);
                        eff.SpecularPower = 5.0f;
                        eff.AmbientLightColor = new Vector3(0.75f, 0.75f, 0.75f);
                        eff.LightingEnabled = true;

                        eff.DirectionalLight0.Enabled = true;
                        eff.DirectionalLight0.Direction = new Vector3(-2.5f, -1.0f, -0.5f);
                        eff.DirectionalLight0.DiffuseColor = Color.White.ToVector3();
                        eff.DirectionalLight0.SpecularColor = Color.White.ToVector3();
                    }
                    mesh.Draw();
                }
            }
            {
                // Build-mode preview at the tile under the cursor. The "yes" or "no" selector mesh
                // is picked by CheckIfPlaceCorrect for team 0 and drawn at half alpha, 0.5 above
                // the ground.
                if (this.bldMode) {
                    Vector3? vv = this.GetMousePicking();
                    if (vv.HasValue) {
                        Matrix localWorld = MyGame.xnaGame.world *
                            Matrix.CreateScale(0.011f) *
                            Matrix.CreateRotationX(-MathHelper.PiOver2) *
                            Matrix.CreateTranslation((int)vv.Value.X + 0.5f, 0.5f, (int)vv.Value.Z + 0.5f);

                        ModelMesh mesh = this.selector.Meshes[Robo.Building.CheckIfPlaceCorrect(this.gCore, (int)vv.Value.X, (int)vv.Value.Z, 0) ? "yes" : "no"];
                        foreach (BasicEffect eff in mesh.Effects) {
                            eff.Alpha = 0.5f;
                            eff.World = localWorld;
                            eff.View = xnaGame.view;
                            eff.Projection = xnaGame.proj;

                            eff.DiffuseColor = new Vector3(1, 1, 1);
                            eff.SpecularColor = new Vector3(0.8f, 0.8f, 0.8f);
                            eff.SpecularPower = 5.0f;
                            eff.AmbientLightColor = new Vector3(0.75f, 0.75f, 0.75f);
                            eff.LightingEnabled = true;

                            eff.DirectionalLight0.Enabled = true;
                            eff.DirectionalLight0.Direction = new Vector3(-2.5f, -1.0f, -0.5f);
                            eff.DirectionalLight0.DiffuseColor = Color.White.ToVector3();
                            eff.DirectionalLight0.SpecularColor = Color.White.ToVector3();
                        }
                        mesh.Draw();
                    }
                }
            }
        }
        /// <summary>
        /// Rockets from visible sectors, drawn unlit. Rotation comes before a uniform scale, so the
        /// order of those two does not change the result.
        /// </summary>
        public void RenderRockets() {

            foreach (Robo.Nodes.MapPosition mapPos in this.gMap.GetVisibleSectors((int)posXCam, (int)posYCam, VIEW_RADIUS, VIEW_RADIUS)) {
                foreach (Robo.Rocket entity in this.gMap.MapSectorsRockets[mapPos.x, mapPos.y]) {
                    Matrix localWorld = MyGame.xnaGame.world * Matrix.CreateRotationY(entity.rot) * Matrix.CreateScale(0.007f) * Matrix.CreateTranslation(entity.PosAnimX, 0, entity.PosAnimY);

                    foreach (ModelMesh mesh in this.rocket.Meshes) {
                        foreach (BasicEffect eff in mesh.Effects) {
                            eff.World = localWorld;
                            eff.View = xnaGame.view;
                            eff.Projection = xnaGame.proj;
                            eff.LightingEnabled = false;
                        }
                        mesh.Draw();
                    }
                }
            }
        }
        /// <summary>
        /// Every garbage item is drawn unlit each frame with only its chosen mesh, with no sector
        /// culling.
        /// </summary>
        public void RenderGarbage() {
            foreach (Garbage entity in this.garbagePos) {
                Matrix localWorld = MyGame.xnaGame.world * Matrix.CreateRotationX(-MathHelper.PiOver2) * Matrix.CreateScale(0.007f) * Matrix.CreateTranslation(entity.x, 0, entity.y);

                ModelMesh mesh = this.garbage.Meshes[entity.type];
                foreach (BasicEffect eff in mesh.Effects) {
                    eff.World = localWorld;
                    eff.View = xnaGame.view;
                    eff.Projection = xnaGame.proj;
                    eff.LightingEnabled = false;
                }
                mesh.Draw();
            }
        }

        /* KLIKY */
        public void MouseLeftDown(int x, int y) {
            // Ignored after win or loss. Clicks fall into three regions: the left build menu, the
            // world view, and the bottom panel.
            if (this.gCore.WinLoseState != Robo.GameCore.WinLoseStateEnum.Game) return;
            // Left menu area. The build buttons occupy y 214..277: x below 58 picks the factory
            // and 58..120 picks the other type. Choosing one drops the selection.
            if (x < 160 && y < 457) {
                if (y >= 214 && y <= 277 && x < 121) {
                    this.bldMode = true;
                    this.bldType = x < 58 ? Robo.Building.EnumBuildingType.RobotFactory : Robo.Building.EnumBuildingType.RobotUpdater;

                    this.selectedBuilding = null;
                    this.selectedRobot = null;
                    this.arrowpos.x = -1;

                }
            }
            else if (x > 672 + (this.selectedBuilding != null ? 0 : -486) || y < 520 + this.panelPosunY) {
                // Without build mode a click selects. A robot under the ground point wins over a
                // building, and a click on neither clears both selections.
                if (!this.bldMode) {
                    try {
                        RoboGame.soundBank.PlayCue("click1");
                    } catch {
                    }

                    Vector3? v = this.GetMousePicking();
                    if (!v.HasValue) {
                        this.arrowpos.x = -1;
                        return;
                    }
                    this.selectedRobot = this.gCore.FindRobot(v.Value.X, v.Value.Z);
                    if (this.selectedRobot != null) {
                        this.arrowpos.x = -1;
                    // For the player's robot, the marker goes to the rally node of the factory
                    // stored under its BuildingIndex. If that factory is gone, no marker is shown.
                    if (this.selectedRobot.Team == 0 && this.gCore.buildings[0].ContainsKey(this.selectedRobot.BuildingIndex)) {
                            Robo.Nodes.Node endNode = this.gCore.buildings[0][this.selectedRobot.BuildingIndex].FinalNode;
                            this.arrowpos.x = endNode.PosX;
                            this.arrowpos.y = endNode.PosY;
                        }
                        this.bldMode = false;
                        this.selectedBuilding = null;
                        return;
                    }
                    else {
                        this.selectedBuilding = this.gCore.FindBuilding(v.Value.X, v.Value.Z);
                        if (this.selectedBuilding != null) {
                            // A selected building shows its rally node, but the marker is hidden
                            // for buildings of other teams.
                            this.arrowpos.x = this.selectedBuilding.FinalNode.PosX;
                            this.arrowpos.y = this.selectedBuilding.FinalNode.PosY;
                            if (this.selectedBuilding.Team != 0) {
                                this.arrowpos.x = -1;
                            }
                            this.bldMode = false;
                            this.selectedRobot = null;
                            return;
                        }
                    }
                    this.arrowpos.x = -1;
                    return;
                }

                // In build mode the click tries to place for team 0. Build mode ends only on
                // success, so a failed spot can be retried.
                if (this.BuildAtCursor(this.bldType, 0)) {
                    try {
                        RoboGame.soundBank.PlayCue("click2");
                    } catch {
                    }

                    this.bldMode = false;
                }
                return;
            }
            // Panel controls respond only once the panel has fully slid in. For a robot, the only
            // control is delete, which applies 10000 damage.
            if (this.panelPosunY == 0) {
                if (this.selectedBuilding != null) {
                    this.CheckForPanelClick(x, y);
                }
                else if (this.selectedRobot != null) {
                    if (x < this.delbld.Width && y > 520 && y < 520 + this.delbld.Height) {
                        this.selectedRobot.InjureRobot(10000);
                    }
                }
            }
        }
        /// <summary>
        /// Checks cost first, then the ground point, then CheckIfPlaceCorrect, and deducts minerals
        /// only after the building is registered. The checks use &lt;, so minerals exactly equal to
        /// the cost are enough and leave 0.
        /// </summary>
        public bool BuildAtCursor(Robo.Building.EnumBuildingType btype, byte team) {
            if (btype == Robo.Building.EnumBuildingType.RobotUpdater && gCore.minerals[team] < Robo.GameCore.CostBuilding2) {
                return false;
            }

            if (btype == Robo.Building.EnumBuildingType.RobotFactory && gCore.minerals[team] < Robo.GameCore.CostBuilding) {
                return false;
            }

            // Uses the mouse position cached in the last Update, so it places where the preview
            // was drawn.
            Vector3? pos = this.GetMousePicking();
            if (!pos.HasValue) return false;

            if (Robo.Building.CheckIfPlaceCorrect(gCore, (int)pos.Value.X, (int)pos.Value.Z, team)) {
                Robo.Building bld = new Robo.Building(gCore, team, btype);
                this.gCore.buildings[bld.Team].Add(bld.UniqueIndex, bld);
                bld.PosSet((int)pos.Value.X, (int)pos.Value.Z);
                if (btype == Robo.Building.EnumBuildingType.RobotFactory) {
                    gCore.minerals[team] -= Robo.GameCore.CostBuilding;
                }
                else {
                    this.gCore.minerals[team] -= Robo.GameCore.CostBuilding2;
                }



                return true;
            }

            return false;
        }
        /// <summary>
        /// Returns the point where the ray under the cursor meets the ground plane y = 0, or null
        /// when the ray does not reach it. Callers truncate X and Z to the map tile.
        /// </summary>
        public Vector3? GetMousePicking() {
            var viewport = xnaGame.graphics.GraphicsDevice.Viewport;

            // Two depths along the same pixel give two points on the view ray. Their difference is
            // the direction, which is left unnormalized.
            Vector3 nearsource = new Vector3(mouseX, mouseY, 1f);
            Vector3 farsource = new Vector3(mouseX, mouseY, 10f);

            Vector3 nearPoint = viewport.Unproject(nearsource,
            xnaGame.proj, xnaGame.view, xnaGame.world);

            Vector3 farPoint = xnaGame.graphics.GraphicsDevice.Viewport.Unproject(farsource,
            xnaGame.proj, xnaGame.view, xnaGame.world) - nearPoint;

            Ray ray = new Ray(nearPoint, farPoint);

            Plane plane = new Plane(Vector3.Up, 0);

            // The returned parameter is measured along that same unnormalized direction, so
            // nearPoint + v × farPoint lands on the plane.
            float? v = ray.Intersects(plane);
            if (!v.HasValue) {
                return null;
            }

            return (nearPoint + v.Value * farPoint);
        }
        /// <summary>
        /// Only returns early after win or loss; left release has no other effect.
        /// </summary>
        public void MouseLeftUp(int x, int y) {
            if (this.gCore.WinLoseState != Robo.GameCore.WinLoseStateEnum.Game) return;
        }
        /// <summary>
        /// Same as the left release: a right release has no effect.
        /// </summary>
        public void MouseRightUp(int x, int y) {
            if (this.gCore.WinLoseState != Robo.GameCore.WinLoseStateEnum.Game) return;
        }
        /// <summary>
        /// A right click first cancels build mode. Otherwise it moves the rally node of the
        /// player's selected building, or of the factory that made the selected robot, to the
        /// clicked tile when the core reports it accessible, and moves the marker with it.
        /// </summary>
        public void MouseRightDown(int x, int y) {
            if (this.gCore.WinLoseState != Robo.GameCore.WinLoseStateEnum.Game) return;
            if (this.bldMode) {
                this.bldMode = false;
                try {
                    RoboGame.soundBank.PlayCue("click1");
                }
                catch { }
                return;
            }

            Robo.Nodes.Node nd;
            Robo.Building bld;

            if (this.selectedRobot == null && this.selectedBuilding != null) {
                if (this.selectedBuilding.Team != 0) return;
                nd = this.selectedBuilding.FinalNode;
            }
            else if (this.selectedRobot != null) {
                if (this.selectedRobot.Team != 0) return;
                // A robot whose factory is no longer in the team dictionary has no rally node to
                // move, so the click is ignored.
                if (!this.gCore.buildings[this.selectedRobot.Team].TryGetValue(this.selectedRobot.BuildingIndex, out bld)) return;
                nd = bld.FinalNode;

            }
            else return;
            Vector3? tPos = this.GetMousePicking();
            if (!tPos.HasValue) return;
            if (!this.gCore.CheckAccess((int)tPos.Value.X, (int)tPos.Value.Z)) return;

            try {
                RoboGame.soundBank.PlayCue("click2");
            } catch {
            }

            // The node's own PosX and PosY are read back for the marker after PosSet.
            nd.PosSet((int)tPos.Value.X, (int)tPos.Value.Z);

            this.arrowpos.x = nd.PosX;
            this.arrowpos.y = nd.PosY;
        }
    }
}
