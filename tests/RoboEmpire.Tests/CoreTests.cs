/*
 * Tests the core game rules directly on a GameCore that NewCore builds with a 60x60 map where
 * every field is accessible. Helpers mark land owned and put buildings and robots straight into
 * the per-team dictionaries, and tests then call Update with millisecond steps. The asserts cover
 * building placement, robot cost and production, mineral income, win and loss, pathfinding, combat
 * and healing, land claiming, node jobs, explosions and the computer player. Some tests reach
 * private or static state directly, by reflection on AIP.LastThink or by setting ParticleSystem
 * fields.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Xna.Framework;
using Robo;
using Robo.Nodes;
using Xunit;

namespace RoboEmpire.Tests
{
    // The rules of RoboEmpireCore on a flat map without the game screen.
    public class CoreTests
    {
        static GameCore NewCore(int maxBuildings = 100)
        {
            // The order matters here: the size is set before RedimMap, and Access is filled before
            // PrepareMap and Start. Tests that change Access later call PrepareMap again.
            var gc = new GameCore();
            var map = new GameMap(gc);
            gc.MaximumBuildingsPerTeam = maxBuildings;
            map.MapWidth = map.MapHeight = 60;
            map.RedimMap();
            for (int x = 0; x < 60; x++)
                for (int y = 0; y < 60; y++)
                    map.Access[x, y] = true;
            map.PrepareMap();
            gc.Start();
            return gc;
        }

        /// <summary>
        /// Both corners are inclusive, so (10, 10)–(20, 20) marks 11 × 11 = 121 fields.
        /// </summary>
        static void Own(GameCore gc, byte team, int x0, int y0, int x1, int y1)
        {
            for (int x = x0; x <= x1; x++)
                for (int y = y0; y <= y1; y++)
                    gc.GameMap.OwnerSet(x, y, team);
        }

        /// <summary>
        /// The building is added under its UniqueIndex before PosSet places it on the map.
        /// </summary>
        static Building Build(GameCore gc, byte team, int x, int y, Building.EnumBuildingType type = Building.EnumBuildingType.RobotFactory)
        {
            var b = new Building(gc, team, type);
            gc.buildings[team].Add(b.UniqueIndex, b);
            b.PosSet(x, y);
            return b;
        }

        static Robot NewRobot(GameCore gc, byte team, int x, int y)
        {
            var r = new Robot(gc, team, Robot.EnumShowDirections.LeftExit);
            gc.robots[team].Add(r.UniqueIndex, r);
            r.PosSet(x, y);
            return r;
        }

        /// <summary>
        /// The total game time is zero, and only the elapsed time carries the given milliseconds.
        /// </summary>
        static GameTime Ms(int ms)
        {
            return new GameTime(TimeSpan.Zero, TimeSpan.FromMilliseconds(ms));
        }

        [Fact]
        public void BuildingPlaceMustBeOwnFlatFreeLandInsideTheMapAndUnderTheLimit()
        {
            GameCore gc = NewCore(maxBuildings: 2);
            Own(gc, 0, 10, 10, 20, 20);
            // Own land passes, while the same field for team 1, which owns nothing, fails.
            Assert.True(Building.CheckIfPlaceCorrect(gc, 15, 15, 0));
            Assert.False(Building.CheckIfPlaceCorrect(gc, 15, 15, 1));
            // (19, 15) fails even though team 0 owns it, because it is one field inside the owned
            // edge at 20.
            Assert.False(Building.CheckIfPlaceCorrect(gc, 19, 15, 0));
            // With team 255, (1, 30) next to the map edge is refused, while unowned (30, 30) is
            // accepted.
            Assert.False(Building.CheckIfPlaceCorrect(gc, 1, 30, 255));
            Assert.True(Building.CheckIfPlaceCorrect(gc, 30, 30, 255));

            // Blocking (16, 16), one field off the centre, already refuses (15, 15), so the check
            // covers neighbouring fields.
            gc.GameMap.Access[16, 16] = false;
            Assert.False(Building.CheckIfPlaceCorrect(gc, 15, 15, 0));
            gc.GameMap.Access[16, 16] = true;
            gc.GameMap.AddMineralsSource(14, 14);
            Assert.False(Building.CheckIfPlaceCorrect(gc, 15, 15, 0));

            // These two buildings bring team 0 up to the limit of 2 set above, before the last
            // check.
            Build(gc, 0, 45, 45);
            Build(gc, 0, 45, 52);
            Assert.False(Building.CheckIfPlaceCorrect(gc, 15, 17, 0));
        }

        [Fact]
        public void RobotCostAddsEachUpgradeLevel()
        {
            var b = new Building(NewCore(), 0, Building.EnumBuildingType.RobotFactory);
            b.u.ArmorLevel = 2;
            b.u.MotorLevel = 4;
            b.u.HandLeftLevel = 1;
            b.CalcRobotCost();
            Assert.Equal(20 + 40 + 200 + 10, b.RobotCost);
        }

        [Fact]
        public void FactoryMakesARobotEverySixSecondsAtAnExitWhileMineralsLast()
        {
            GameCore gc = NewCore();
            Building f = Build(gc, 0, 30, 30);
            // 5999 ms is one short of the 6000 ms interval, so only the extra 1 ms produces the
            // robot.
            f.Update(5999);
            Assert.Empty(gc.robots[0]);
            f.Update(1);
            Robot r = gc.robots[0].Values.Single();
            Assert.Equal(30, gc.minerals[0]);
            Assert.Equal(2, f.RobotsToCreate);
            Assert.Equal(f.UniqueIndex, r.BuildingIndex);
            // The robot appears two fields left of, right of or above the factory.
            Assert.Contains(new MapPosition(r.PosX, r.PosY), new[] { new MapPosition(28, 30), new MapPosition(32, 30), new MapPosition(30, 28) });

            // With 19 minerals, 7000 ms of updates produce no second robot.
            gc.minerals[0] = 19;
            f.Update(7000);
            Assert.Single(gc.robots[0]);

            // the small factory makes one robot, at its left exit
            Building small = Build(gc, 0, 40, 40, Building.EnumBuildingType.RobotUpdater);
            gc.minerals[0] = 100;
            small.Update(6000);
            small.Update(6000);
            // Two 6000 ms steps put the last robot two fields left of the small factory, at (38,
            // 40), and leave nothing more to create.
            Assert.Equal(new MapPosition(38, 40), gc.robots[0].Values.Select(x => new MapPosition(x.PosX, x.PosY)).Last());
            Assert.Equal(0, small.RobotsToCreate);
        }

        [Fact]
        public void MineralsComeEverySecondFromOwnedSourcesAndTheGameIsWonOrLost()
        {
            GameCore gc = NewCore();
            Build(gc, 0, 15, 15);
            Building enemy = Build(gc, 1, 45, 45);
            // The first update sets minerals to 60, and no change follows after 500 ms. The next
            // 500 ms adds 10 with two machines.
            gc.mineralsMachines[0] = 2;
            gc.UpdateAllBuildings(Ms(10));
            Assert.Equal(60, gc.minerals[0]);
            gc.UpdateAllBuildings(Ms(500));
            Assert.Equal(60, gc.minerals[0]);
            gc.UpdateAllBuildings(Ms(500));
            Assert.Equal(70, gc.minerals[0]);
            Assert.Equal(GameCore.WinLoseStateEnum.Game, gc.WinLoseState);

            // Disposing the enemy's only building makes the next update report PlayerWin.
            enemy.Dispose();
            gc.UpdateAllBuildings(Ms(10));
            Assert.Equal(GameCore.WinLoseStateEnum.PlayerWin, gc.WinLoseState);

            gc = NewCore();
            Build(gc, 0, 15, 15);
            Build(gc, 1, 45, 45);
            // In a fresh game with the enemy still standing, 19 minerals lead to PlayerLose at the
            // next update.
            gc.minerals[0] = 19;
            gc.UpdateAllBuildings(Ms(10));
            Assert.Equal(GameCore.WinLoseStateEnum.PlayerLose, gc.WinLoseState);
        }

        [Fact]
        public void OwningAMineralSourceCountsItsMachine()
        {
            GameCore gc = NewCore();
            gc.GameMap.AddMineralsSource(20, 20);
            gc.GameMap.OwnerSet(20, 20, 0);
            Assert.Equal(1, gc.mineralsMachines[0]);
            // Setting the same owner twice does not count twice: ownership moves the single
            // machine from team 0 to team 1. Changing the plain field (21, 20) is recorded in
            // OwnerSetDirtyFields.
            gc.GameMap.OwnerSet(20, 20, 1);
            gc.GameMap.OwnerSet(20, 20, 1);
            gc.GameMap.OwnerSet(21, 20, 1);
            Assert.Equal(0, gc.mineralsMachines[0]);
            Assert.Equal(1, gc.mineralsMachines[1]);
            Assert.Contains(new MapPosition(21, 20), gc.GameMap.OwnerSetDirtyFields);
        }

        [Fact]
        public void PathGoesAroundAWallAndNotIntoIt()
        {
            // the path from (20, 25) to (40, 25) steps from field to free field
            Action<GameCore> walkable = core =>
            {
                // The path must start and end at the given fields, and every step must enter an
                // accessible field at most one field away in each axis.
                MapPosition[] path = core.GameMap.FindPath(new MapPosition(20, 25), new MapPosition(40, 25));
                Assert.Equal(new MapPosition(20, 25), path.First());
                Assert.Equal(new MapPosition(40, 25), path.Last());
                for (int i = 1; i < path.Length; i++)
                {
                    Assert.True(core.GameMap.Access[path[i].x, path[i].y]);
                    Assert.True(Math.Abs(path[i].x - path[i - 1].x) <= 1 && Math.Abs(path[i].y - path[i - 1].y) <= 1);
                }
            };

            GameCore gc = NewCore();
            // The wall at x = 30 covers y 5 to 49 and leaves gaps at both ends. PrepareMap must
            // run again after Access changes.
            for (int y = 5; y < 50; y++)
                gc.GameMap.Access[30, y] = false;
            gc.GameMap.PrepareMap();
            walkable(gc);
            // A target inside the wall yields null, not a path.
            Assert.Null(gc.GameMap.FindPath(new MapPosition(20, 25), new MapPosition(30, 25)));

            // two walls one field apart, and a wall field right before the end
            gc = NewCore();
            for (int y = 20; y <= 30; y++)
                gc.GameMap.Access[25, y] = gc.GameMap.Access[27, y] = false;
            gc.GameMap.Access[39, 25] = false;
            gc.GameMap.PrepareMap();
            walkable(gc);

            // the detour around a single wall field ends at the field behind it
            gc = NewCore();
            gc.GameMap.Access[30, 25] = false;
            gc.GameMap.PrepareMap();
            // The expected detour passes over the wall field through (30, 24).
            Assert.Equal(new[] { new MapPosition(29, 25), new MapPosition(30, 24), new MapPosition(31, 25) },
                gc.GameMap.FindGoAround(new MapPosition(29, 25), new MapPosition(31, 25)));
        }

        [Fact]
        public void RobotsShootEnemiesHealFriendsClaimLandAndDieOffTheirLand()
        {
            GameCore gc = NewCore();
            Own(gc, 0, 10, 10, 30, 30);
            Own(gc, 1, 31, 10, 50, 30);
            Robot gunner = NewRobot(gc, 0, 28, 20);
            gunner.u.HandRightType = UpgradeStruc.UpgradeHandType.MachineGun;
            gunner.u.HandRightLevel = 2;
            gunner.UpgradesChangedConfiguration(60);
            Robot enemy = NewRobot(gc, 1, 33, 20);
            // The first 1600 ms costs the enemy 0.1 health, and 1300 ms more costs another 0.1.
            gunner.Update(1600);
            Assert.Equal(0.9f, enemy.Health, 3);
            // a level 2 gun reloads in 1250 ms, whichever hand holds it
            gunner.Update(1300);
            Assert.Equal(0.8f, enemy.Health, 3);

            Robot engineer = NewRobot(gc, 0, 15, 15);
            engineer.u.HandLeftType = UpgradeStruc.UpgradeHandType.EngineerKit;
            engineer.u.HandLeftLevel = 4;
            engineer.UpgradesChangedConfiguration(220);
            Robot wounded = NewRobot(gc, 0, 16, 15);
            wounded.Health = 0.4f;
            engineer.Update(1600);
            // A level 4 engineer kit raises the neighbour from 0.4 to 0.9 health within 1600 ms.
            Assert.Equal(0.9f, wounded.Health, 3);

            // a robot next to own land claims the field it stands on; away from it, it dies
            Robot walker = NewRobot(gc, 0, 20, 31);
            Robot lost = NewRobot(gc, 0, 55, 55);
            Building home = Build(gc, 0, 20, 45);
            // Linking the lost robot to home shows its death in home.RobotsToCreate, which is
            // asserted to be 4.
            lost.BuildingIndex = home.UniqueIndex;
            walker.Update(10);
            lost.Update(10);
            // (20, 31) lies just below the owned rows 10 to 30, so the walker claims it for team
            // 0.
            Assert.Equal(0, gc.GameMap.Owner[20, 31]);
            Assert.False(lost.Alive);
            Assert.Equal(4, home.RobotsToCreate);
        }

        [Fact]
        public void NodeGivesJobsRegionByRegionUntilAllItsLandIsOwned()
        {
            GameCore gc = NewCore();
            // These four walls enclose (33, 30) on all four sides.
            foreach (MapPosition wall in new[] { new MapPosition(32, 30), new MapPosition(34, 30), new MapPosition(33, 29), new MapPosition(33, 31) })
                gc.GameMap.Access[wall.x, wall.y] = false;
            var node = new Node(gc, 0);
            node.PosSet(30, 30);
            // While the node's own field is unowned, that field is the job.
            Assert.Equal(new MapPosition(30, 30), node.GetJobForLazyRobot(new MapPosition(25, 30)));

            gc.GameMap.OwnerSet(30, 30, 0);
            // Once the node's field is owned, the reached region is 0 and the job moves to a field
            // in column 29, between rows 29 and 31.
            Assert.Equal(0, node.ReachedRegion);
            MapPosition job = node.GetJobForLazyRobot(new MapPosition(25, 30)).Value;
            Assert.Equal(29, job.x);
            Assert.InRange(job.y, 29, 31);

            // Owning the 27x27 square around the node reaches the last region, so no jobs are
            // left.
            Own(gc, 0, 17, 17, 43, 43);
            Assert.Equal(Node.RegionsCount - 1, node.ReachedRegion);
            Assert.Null(node.GetJobForLazyRobot(new MapPosition(25, 30)));

            // the field walled in on four sides is no job, even when the enemy takes it
            gc.GameMap.OwnerSet(33, 30, 1);
            Assert.Null(node.GetJobForLazyRobot(new MapPosition(25, 30)));

            // the land of a building destroyed near the node, also as an IDisposable, is reachable again
            gc = NewCore();
            IDisposable building = Build(gc, 1, 36, 30);
            node = new Node(gc, 0);
            node.PosSet(30, 30);
            // RegionsX and RegionsY are parallel arrays. This picks the entry at offset (6, 0),
            // which is the building's field (36, 30) seen from the node at (30, 30).
            int field = Enumerable.Range(0, Node.RegionsX.Length).First(i => Node.RegionsX[i] == 6 && Node.RegionsY[i] == 0);
            Assert.False(node.RegionAviable[field]);
            building.Dispose();
            Assert.True(gc.CheckAccess(36, 30));
            Assert.True(node.RegionAviable[field]);
            // Disposing through the interface frees the field, makes the region available again
            // and resets ReachedRegion to -1.
            Assert.Equal(-1, node.ReachedRegion);
        }

        [Fact]
        public void ExplosionNearTheCameraShakesTheEarth()
        {
            // lookAt is static, so this sets the camera target for every explosion. The near
            // explosion is 2 units from it and the far one more than 30 units away.
            ParticleSystem.lookAt = new Vector3(10, 0, 10);
            var near = new Explosion(new Vector3(10, 0, 12), 1, 0);
            var far = new Explosion(new Vector3(40, 0, 40), 1, 0);
            Assert.Equal("explosion", near.Sound);
            Assert.Equal("", far.Sound);
            Thread.Sleep(30);
            // earthShake is reset so that only an update after this point can make it non-zero.
            ParticleSystem.earthShake = 0;
            far.Update(Ms(16));
            Assert.Equal(0, ParticleSystem.earthShake);
            near.Update(Ms(16));
            Assert.NotEqual(0, ParticleSystem.earthShake);
        }

        [Fact]
        public void ComputerPlayerBuildsWithMineralsAndSendsRobotsToMineralSources()
        {
            GameCore gc = NewCore();
            Building f = Build(gc, 1, 30, 30);
            Own(gc, 1, 20, 20, 40, 40);
            AI.AIP player = gc.AI.AIPlayers.Single();
            // LastThink is private and is reached by reflection. Each think call sets it to one
            // millisecond before now, puts the rally point back to (30, 30) and runs the AI once.
            FieldInfo lastThink = typeof(AI.AIP).GetField("LastThink", BindingFlags.NonPublic | BindingFlags.Instance);
            Action think = () =>
            {
                f.FinalNode.PosSet(30, 30);
                lastThink.SetValue(player, Environment.TickCount - 1);
                gc.UpdateAllAI();
            };

            // no source owned: the rally point goes to the nearest free source
            gc.GameMap.AddMineralsSource(50, 50);
            // The loop runs up to 20 rounds until the rally point reaches the only source, at (50,
            // 50).
            for (int i = 0; i < 20 && f.FinalNode.PosX != 50; i++)
                think();
            Assert.Equal(new MapPosition(50, 50), new MapPosition(f.FinalNode.PosX, f.FinalNode.PosY));

            // Giving the AI one machine and 1000 minerals leads it to build.
            gc.mineralsMachines[1] = 1;
            gc.minerals[1] = 1000;
            for (int i = 0; i < 20 && gc.buildings[1].Count == 1; i++)
                think();
            Assert.True(gc.buildings[1].Count > 1);
            // The assert takes 100 minerals for each building beyond the first.
            Assert.Equal(1000 - 100 * (gc.buildings[1].Count - 1), gc.minerals[1]);
        }
    }
}
