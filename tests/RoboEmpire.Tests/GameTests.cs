/*
 * Tests the game end to end through the static TestGame helpers: startup, the intro and menu
 * transitions, a generated map, camera keys, building, selection, the upgrade panel, deletion, a
 * return to the menu and the minimap. World fields are turned into screen pixels with
 * Viewport.Project and the game's proj, view and world matrices. Colour checks index a screenshot
 * array as y * RoboGame.width + x. Many clicks use fixed pixel positions of panel buttons, so they
 * rely on the 1024x768 back buffer the first test asserts.
 */
using System;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Robo;
using Xunit;
using static RoboEmpire.Tests.TestGame;

namespace RoboEmpire.Tests
{
    // The jobs of the game screens, driven through RoboGame as Program runs it.
    public class GameTests
    {
        static Building Factory(MyGame g, int team = 0)
        {
            // This returns the first building of the team, which in a new game is its only one:
            // the starting factory.
            return g.gCore.buildings[team].Values.First();
        }

        // a free flat field on the screen near the player's factory, made the player's own 5x5 around it
        static Point OwnFreePlace(MyGame g)
        {
            Building f = Factory(g);
            // Indices 0 to 624 map to offsets -12 to 12 around the factory, and the candidates are
            // tried nearest first by Manhattan distance. A candidate must project inside the
            // screen box from 250 to 950 by 50 to 480, and its 5x5 block must be accessible and
            // free of minerals. First throws if no candidate fits.
            Point place = Enumerable.Range(0, 25 * 25).Select(i => new Point(f.PosX + i % 25 - 12, f.PosY + i / 25 - 12))
                .OrderBy(p => Math.Abs(p.X - f.PosX) + Math.Abs(p.Y - f.PosY)).First(p =>
                {
                    Vector3 s = XnaGame.GraphicsDevice.Viewport.Project(new Vector3(p.X, 0, p.Y), XnaGame.proj, XnaGame.view, XnaGame.world);
                    return s.X > 250 && s.X < 950 && s.Y > 50 && s.Y < 480 && Enumerable.Range(0, 25).All(n =>
                        g.gCore.CheckAccess(p.X + n % 5 - 2, p.Y + n / 5 - 2) && !g.gMap.CheckForMinerals(p.X + n % 5 - 2, p.Y + n / 5 - 2));
                });
            for (int n = 0; n < 25; n++)
                g.gMap.OwnerSet(place.X + n % 5 - 2, place.Y + n / 5 - 2, 0);
            return place;
        }

        static void Select(MyGame g, Building b)
        {
            // Adding 0.5 aims at the middle of the building's field, not its corner.
            Point p = MouseAt(b.PosX + 0.5f, b.PosY + 0.5f);
            g.MouseLeftDown(p.X, p.Y);
            Frame(300); // the bottom panel slides in
        }

        [Fact]
        public void StartsOnTheIntroWithTheWindowAndAllContent()
        {
            Run(() =>
            {
                Assert.Equal(GameState.Intro, StartState);
                Assert.Equal(1024, XnaGame.GraphicsDevice.PresentationParameters.BackBufferWidth);
                Assert.Equal(768, XnaGame.GraphicsDevice.PresentationParameters.BackBufferHeight);
                var g = (MyGame)XnaGame.game;
                // Every robot and building model and the four single models must have meshes, and
                // the selector must have both named meshes.
                Assert.All(g.robot.Concat(g.building.Cast<Model>()).Concat(new[] { g.vulcano, g.arrow, g.rocket, g.garbage }), m => Assert.NotEmpty(m.Meshes));
                Assert.NotNull(g.selector.Meshes["yes"]);
                Assert.NotNull(g.selector.Meshes["no"]);
                Assert.NotNull(GameMenu.fVerdana14);
                Assert.Null(RoboGame.soundBank);
            });
        }

        [Fact]
        public void IntroLeadsToTheMenuOnSpaceOrAfterTwelveSeconds()
        {
            Run(() =>
            {
                var intro = (GameIntro)XnaGame.intro;
                XnaGame.state = GameState.Intro;
                intro.Initialize(XnaGame);
                intro.Update(new GameTime());
                Assert.Equal(GameState.Intro, XnaGame.state);
                Press(intro, Keys.Space);
                Assert.Equal(GameState.Menu, XnaGame.state);

                XnaGame.state = GameState.Intro;
                // The private start field is set 12600 ms in the past, which is beyond the twelve
                // seconds, so one Update moves on to the menu.
                typeof(GameIntro).GetField("start", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(intro, Environment.TickCount - 12600);
                intro.Update(new GameTime());
                Assert.Equal(GameState.Menu, XnaGame.state);
            });
        }

        [Fact]
        public void MenuStartsAGameWithTheChosenPlayersAndMapSize()
        {
            Run(() =>
            {
                var menu = new GameMenu();
                menu.Initialize(XnaGame);
                GameMenu.PlayersCount = 2;
                GameMenu.MapSize = 100;
                // Down selects row 1 and Right makes 3 players, Down selects row 2 and Right makes
                // map size 150, Up and Up return to row 0, and Enter starts the game.
                foreach (Keys k in new[] { Keys.Down, Keys.Right, Keys.Down, Keys.Right, Keys.Up, Keys.Up, Keys.Enter })
                    Press(menu, k);

                Assert.Equal(GameState.Game, XnaGame.state);
                MyGame g = MyGame.game;
                Assert.Equal(3, g.gCore.PlayersCount);
                Assert.Equal(150, g.gMap.MapWidth);
                Assert.All(g.gCore.buildings, b => Assert.Single(b));
            });
        }

        [Fact]
        public void EscInTheMenuQuits()
        {
            Run(() =>
            {
                var menu = new GameMenu();
                menu.Initialize(XnaGame);
                bool exiting = false;
                // The handler cancels the exit so the shared test game keeps running, and it only
                // records that Exiting was raised.
                EventHandler<ExitingEventArgs> quit = (s, e) => { exiting = true; e.Cancel = true; };
                XnaGame.Exiting += quit;
                XnaGame.state = GameState.Menu;
                Press(menu, Keys.Escape);
                XnaGame.Tick();
                XnaGame.Exiting -= quit;
                Assert.True(exiting);
            });
        }

        [Fact]
        public void NewGameHasLandscapeFactoriesMineralsGarbageAndOwnedLandDrawn()
        {
            Run(() =>
            {
                // A game for three players is checked for 9 mineral sources, 25 pieces of garbage,
                // some height above 0.01, and each factory standing on its own team's land.
                MyGame g = NewGame(3);
                Assert.Equal(9, g.gMap.MineralsSources.Count);
                Assert.Equal(25, g.garbagePos.Length);
                Assert.Contains(g.land.heights.Cast<float>(), h => h > 0.01f);
                for (byte t = 0; t < 3; t++)
                    Assert.Equal(t, g.gMap.Owner[Factory(g, t).PosX, Factory(g, t).PosY]);

                // owned land is drawn with the player's blue plate, the land beyond it is not
                Building f = Factory(g);
                Color[] screen = Screenshot();
                Func<float, Color> pixel = x =>
                {
                    // This projects a point on the factory's row, at field centre height, to
                    // screen pixels.
                    Vector3 s = XnaGame.GraphicsDevice.Viewport.Project(new Vector3(x, 0, f.PosY + 0.5f), XnaGame.proj, XnaGame.view, XnaGame.world);
                    return screen[(int)s.Y * RoboGame.width + (int)s.X];
                };
                // Owned land is expected to reach 2.5 fields right of the factory's corner but not
                // 3.5.
                Assert.True(pixel(f.PosX + 2.5f).B > pixel(f.PosX + 2.5f).G);
                Assert.True(pixel(f.PosX + 3.5f).B < pixel(f.PosX + 3.5f).G);

                // the light falls on flat land from above: it is drawn lighter than its grass, not darker
                var grass = new Color[1];
                // Only the first texel of the grass texture is read for the comparison.
                XnaGame.Content.Load<Texture2D>(@"Textures\grass").GetData(0, new Rectangle(0, 0, 1, 1), grass, 0, 1);
                // The search looks for a 6x6 block, offsets -2 to 3, of accessible, unowned land
                // with no garbage or minerals within 4 fields. It must project inside the screen
                // box and lie more than 40 pixels, by Manhattan distance, from the mouse.
                Vector3 flat = Enumerable.Range(0, 25 * 25).Select(i => new Point(f.PosX + i % 25 - 12, f.PosY + i / 25 - 12))
                    .Where(p => Enumerable.Range(0, 36).All(n => g.gCore.CheckAccess(p.X + n % 6 - 2, p.Y + n / 6 - 2) && g.gMap.Owner[p.X + n % 6 - 2, p.Y + n / 6 - 2] == 255)
                        && !g.garbagePos.Any(t => Math.Abs(t.x - p.X) < 4 && Math.Abs(t.y - p.Y) < 4) && !g.gMap.MineralsSources.Any(m => Math.Abs(m.x - p.X) < 4 && Math.Abs(m.y - p.Y) < 4))
                    .Select(p => XnaGame.GraphicsDevice.Viewport.Project(new Vector3(p.X + 0.5f, 0, p.Y + 0.5f), XnaGame.proj, XnaGame.view, XnaGame.world))
                    .First(v => v.X > 250 && v.X < 950 && v.Y > 50 && v.Y < 480 && Math.Abs(v.X - Mouse.GetState().X) + Math.Abs(v.Y - Mouse.GetState().Y) > 40);
                Assert.True(screen[(int)flat.Y * RoboGame.width + (int)flat.X].G > grass[0].G);
            });
        }

        [Fact]
        public void ArrowKeysScrollAndNumpadZooms()
        {
            Run(() =>
            {
                NewGame();
                Vector3 look = XnaGame.lookAt;
                float distance = Vector3.Distance(XnaGame.camPos, XnaGame.lookAt);
                // Right and Add are held for ten 50 ms frames. lookAt must move more than 1 in X,
                // and the camera must come closer.
                Hold(Keys.Right, Keys.Add);
                for (int i = 0; i < 10; i++)
                    Frame(50);
                Hold();
                Assert.True(XnaGame.lookAt.X > look.X + 1);
                Assert.True(Vector3.Distance(XnaGame.camPos, XnaGame.lookAt) < distance);

                // and back out, which the other tests' mouse positions expect
                Hold(Keys.Subtract);
                for (int i = 0; i < 10; i++)
                    Frame(50);
                Hold();
                // Zooming back out only needs to restore more than 80 % of the first distance.
                Assert.True(Vector3.Distance(XnaGame.camPos, XnaGame.lookAt) > distance * 0.8f);
            });
        }

        [Fact]
        public void BuildsOnOwnLandForItsPriceAndRightClickCancels()
        {
            Run(() =>
            {
                MyGame g = NewGame();
                Point place = OwnFreePlace(g);
                g.gCore.minerals[0] = 350;

                g.MouseLeftDown(30, 240); // the factory button of the left panel
                Point p = MouseAt(place.X + 0.5f, place.Y + 0.5f);
                g.MouseLeftDown(p.X, p.Y);
                Assert.Equal(2, g.gCore.buildings[0].Count);
                // 350 minerals before and 50 after means the factory cost 300.
                Assert.Equal(50, g.gCore.minerals[0]);
                Assert.Equal(Building.EnumBuildingType.RobotFactory, g.gCore.buildings[0].Values.Last().BuildingType);

                // too poor for a small factory, and a right click leaves the build mode
                Hold(Keys.B);
                Frame();
                Hold();
                // With 50 minerals left, placing a small factory fails. After the right click, a
                // click on a new free place adds nothing, even with 100 minerals.
                Assert.False(g.BuildAtCursor(Building.EnumBuildingType.RobotUpdater, 0));
                g.gCore.minerals[0] = 100;
                g.MouseRightDown(p.X, p.Y);
                place = OwnFreePlace(g);
                Point q = MouseAt(place.X + 0.5f, place.Y + 0.5f);
                g.MouseLeftDown(q.X, q.Y);
                Assert.Equal(2, g.gCore.buildings[0].Count);
            });
        }

        [Fact]
        public void LeftClickSelectsAndRightClickSetsTheRallyPoint()
        {
            Run(() =>
            {
                MyGame g = NewGame();
                Building f = Factory(g);
                Select(g, f);
                Assert.Same(f, g.selectedBuilding);
                // The selection arrow follows the selected building.
                Assert.Equal(f.PosX, g.arrowpos.x);

                Point place = OwnFreePlace(g);
                Point p = MouseAt(place.X + 0.5f, place.Y + 0.5f);
                g.MouseRightDown(p.X, p.Y);
                Vector3 picked = g.GetMousePicking().Value;
                // The rally point is the picked world point truncated to a field, within one field
                // of the place aimed at.
                Assert.Equal((int)picked.X, f.FinalNode.PosX);
                Assert.Equal((int)picked.Z, f.FinalNode.PosY);
                Assert.Equal(f.FinalNode.PosX, g.arrowpos.x);
                Assert.InRange(f.FinalNode.PosX, place.X - 1, place.X + 1);

                // the robot the factory makes is selected with a click too
                Frame(6100);
                Robot r = g.gCore.robots[0].Values.Single();
                p = MouseAt(r.PosAnimX, r.PosAnimY);
                g.MouseLeftDown(p.X, p.Y);
                Assert.Same(r, g.selectedRobot);
                // Selecting a robot clears the building selection.
                Assert.Null(g.selectedBuilding);
            });
        }

        [Fact]
        public void BottomPanelSetsUpgradesAndTheRobotCost()
        {
            Run(() =>
            {
                MyGame g = NewGame();
                Building f = Factory(g);
                Select(g, f);
                g.MouseLeftDown(240, 580); // right hand
                g.MouseLeftDown(340, 625); // gun
                g.MouseLeftDown(430, 645); // level 3
                Assert.Equal(UpgradeStruc.UpgradeHandType.MachineGun, f.u.HandRightType);
                Assert.Equal(3, f.u.HandRightLevel);
                // The cost is 120 with a level 3 gun. The engineer kit raises it to 130, and
                // clearing that hand brings it back to 120.
                Assert.Equal(120, f.RobotCost);

                g.MouseLeftDown(240, 625); // left hand
                g.MouseLeftDown(340, 700); // engineer kit
                Assert.Equal(UpgradeStruc.UpgradeHandType.EngineerKit, f.u.HandLeftType);
                Assert.Equal(130, f.RobotCost);
                g.MouseLeftDown(340, 590); // nothing
                Assert.Equal(UpgradeStruc.UpgradeHandType.Nothing, f.u.HandLeftType);
                Assert.Equal(120, f.RobotCost);
            });
        }

        [Fact]
        public void DeleteButtonDestroysTheOwnRobotAndBuilding()
        {
            Run(() =>
            {
                MyGame g = NewGame();
                Building f = Factory(g);
                Frame(6100);
                Robot r = g.gCore.robots[0].Values.Single();
                Point p = MouseAt(r.PosAnimX, r.PosAnimY);
                g.MouseLeftDown(p.X, p.Y);
                Frame(300);
                // (50, 530) is the delete button. The robot is no longer alive after the next
                // frame.
                g.MouseLeftDown(50, 530);
                Frame();
                Assert.DoesNotContain(g.gCore.robots[0].Values, x => x.Alive);

                Select(g, f);
                g.MouseLeftDown(50, 530);
                // The building goes at once and frees its field. With no building left, the next
                // frame reports PlayerLose.
                Assert.Empty(g.gCore.buildings[0]);
                Assert.True(g.gCore.CheckAccess(f.PosX, f.PosY));
                Frame();
                Assert.Equal(GameCore.WinLoseStateEnum.PlayerLose, g.gCore.WinLoseState);
            });
        }

        [Fact]
        public void EscAsksAndEnterLeavesForTheMenuFromWhichASecondGameRuns()
        {
            Run(() =>
            {
                MyGame g = NewGame();
                GameCore first = g.gCore;
                // Escape is held for one frame and released, then Enter is held, which leaves the
                // game for the menu.
                Hold(Keys.Escape);
                Frame();
                Hold();
                Frame();
                Hold(Keys.Enter);
                Frame();
                Assert.Equal(GameState.Menu, XnaGame.state);

                // Enter still held: the menu waits for it to be released
                XnaGame.menu.Update(new GameTime());
                Assert.Equal(GameState.Menu, XnaGame.state);
                Hold();
                XnaGame.menu.Update(new GameTime());
                Press(XnaGame.menu, Keys.Enter);
                Assert.Equal(GameState.Game, XnaGame.state);
                // A second start creates a new GameCore instead of reusing the first.
                Assert.NotSame(first, MyGame.game.gCore);

                // the new game runs: its factory makes a robot
                Frame(6100);
                Assert.Single(MyGame.game.gCore.robots[0]);
            });
        }

        [Fact]
        public void MinimapShowsLandAndUnits()
        {
            Run(() =>
            {
                MyGame g = NewGame();
                Building enemy = Factory(g, 1);
                Color[] screen = Screenshot();
                // The minimap maps field x to pixel 8 + x * 144 / 100 and field y to pixel 48 + y
                // * 144 / 100, so field 50 lands at pixel 80 across. The enemy factory's pixel
                // must be strongly red.
                Color unit = screen[(48 + enemy.PosY * 144 / 100) * RoboGame.width + 8 + enemy.PosX * 144 / 100];
                Assert.True(unit.R > 200 && unit.G < 130, unit.ToString());
                // The search takes a field more than 30 from the camera target in X whose 3x3
                // block is flat, unowned and free of minerals. Its minimap pixel must be mostly
                // green.
                Point flat = Enumerable.Range(0, 98 * 98).Select(i => new Point(1 + i % 98, 1 + i / 98)).First(p =>
                    Math.Abs(p.X - XnaGame.lookAt.X) > 30 && Enumerable.Range(0, 9).All(n =>
                        g.land.heights[p.X + n % 3 - 1, p.Y + n / 3 - 1] < 0.01f && g.gMap.Owner[p.X + n % 3 - 1, p.Y + n / 3 - 1] == 255
                        && !g.gMap.CheckForMinerals(p.X + n % 3 - 1, p.Y + n / 3 - 1)));
                Color land = screen[(int)(48 + (flat.Y + 0.5f) * 1.44f) * RoboGame.width + (int)(8 + (flat.X + 0.5f) * 1.44f)];
                Assert.True(land.G > land.R && land.G > land.B, land.ToString());
            });
        }
    }
}
