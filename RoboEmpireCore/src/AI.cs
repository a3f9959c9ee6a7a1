/*
 * Runs the computer-controlled teams. SetUpTeams creates one AIP for each team index from 1 to
 * PlayersCount - 1, so team 0, which GameCore's win/lose check treats as the player, gets no AI.
 * UpdateAI is reached each frame through GameCore.UpdateAllAI. Each AIP acts only when its
 * randomly spaced think deadline passes. It then walks its team's buildings and may re-roll their
 * upgrade levels. It moves each building's FinalNode to a random point or to the nearest mineral
 * source it does not own, or spends minerals to place a new building near that FinalNode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Robo.Nodes;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Robo
{
    public class AI
    {
        private GameCore gc;

        public List<AIP> AIPlayers = new List<AIP>();

        public AI(GameCore gc)
        {
            this.gc = gc;
        }

        public void SetUpTeams()
        {
            // Clearing first means a second call, for example after a restart, rebuilds the list
            // instead of adding duplicate players.
            AIPlayers.Clear();
            // The loop starts at 1, so with PlayersCount 2 exactly one AI player (team 1) is
            // created.
            for (byte i = 1; i < gc.PlayersCount; i++)
            {
                AIPlayers.Add(new AIP(i, gc));
            }
        }

        public void UpdateAI()
        {
            foreach (AIP player in AIPlayers)
            {
                player.Update();
            }
        }

        /// <summary>
        /// One computer player bound to a single team, reading and changing that team's entries in
        /// the GameCore arrays and dictionaries.
        /// </summary>
        public class AIP
        {
            byte Team;
            private GameCore gc;
            /// <summary>
            /// Environment.TickCount deadline in milliseconds; the player does nothing until the
            /// tick count passes it.
            /// </summary>
            private int LastThink;

            public AIP(byte TeamID, GameCore gc)
            {
                this.gc = gc;
                Team = TeamID;
                // The first decision is delayed by one second after creation.
                LastThink = System.Environment.TickCount + 1000;
            }

            /// <summary>
            /// Shared by every AIP instance.
            /// </summary>
            static Random rnd = new Random();

            public void Update()
            {
                if (LastThink < System.Environment.TickCount)
                {
                    // Random.Next excludes its upper bound, so the next think comes 1000 to 4999
                    // ms later.
                    LastThink = System.Environment.TickCount + rnd.Next(1000, 5000);

                    // Adding a building changes gc.buildings[Team] while it is being enumerated,
                    // which would make the enumerator throw. After a placement the foreach is
                    // abandoned and a fresh pass starts. Passes repeat until one places nothing.
                    bool restart = true;
                    while (restart)
                    {
                        restart = false;
                        foreach (var build in gc.buildings[Team])
                        {
                            // Next(10, 20) yields 10..19, so each of these four upgrade rolls has
                            // a 1 in 10 chance. The new level is drawn from min(3, minerals / 500)
                            // up to 3. With 1200 minerals the lower bound is 2, giving level 2 or
                            // 3; below 500 it can be 0..3.
                            if (rnd.Next(10, 20) == 15) build.Value.u.MotorLevel = rnd.Next(Math.Min(3, gc.minerals[Team] / 500), 4);
                            if (rnd.Next(10, 20) == 16) build.Value.u.ArmorLevel = rnd.Next(Math.Min(3, gc.minerals[Team] / 500), 4);
                            if (rnd.Next(10, 20) == 17) build.Value.u.HandRightLevel = rnd.Next(Math.Min(3, gc.minerals[Team] / 500), 4);
                            if (rnd.Next(10, 20) == 18) build.Value.u.HandLeftLevel = rnd.Next(Math.Min(3, gc.minerals[Team] / 500), 4);
                            // Hand weapon types follow the levels: level 0 means no weapon,
                            // otherwise the right hand is a machine gun and the left one rockets.
                            build.Value.u.HandRightType = build.Value.u.HandRightLevel == 0 ? UpgradeStruc.UpgradeHandType.Nothing : UpgradeStruc.UpgradeHandType.MachineGun;
                            build.Value.u.HandLeftType = build.Value.u.HandLeftLevel == 0 ? UpgradeStruc.UpgradeHandType.Nothing : UpgradeStruc.UpgradeHandType.Rockets;

                            // The chance of a random relocation grows with the building count.
                            // With 1 building the bound is 37, giving a 1 in 27 chance. With 7 or
                            // more, Count * 3 is capped at 20, the bound is 20, and the chance is
                            // 1 in 10.
                            if (rnd.Next(10, 40-Math.Min(20,gc.buildings[Team].Count*3)) == 15)
                            {
                                // The upper bounds are exclusive, so the target stays at least 15
                                // cells from the left/top and 16 from the right/bottom edges.
                                build.Value.FinalNode.PosSet(rnd.Next(15, gc.GameMap.MapWidth - 15), rnd.Next(15, gc.GameMap.MapHeight - 15));
                            }
                            else
                            {
                                int k = (int)(rnd.NextDouble() * 1000) % 1;
                                if (k == 0)
                                {
                                    // A building is attempted only with at least one mineral
                                    // machine and more than 350 minerals. The random term must
                                    // also exceed 60. With 351 minerals that needs NextDouble() *
                                    // 500 > 59, about an 88% chance; from 411 minerals upward it
                                    // always holds.
                                    if (gc.mineralsMachines[Team] >= 1 && gc.minerals[Team] > 350 && rnd.NextDouble()*500 + (gc.minerals[Team] - 350) > 60)
                                    {
                                        // Scans a 17x17 square centred on the FinalNode. The
                                        // !restart conditions stop both loops after the first
                                        // placement, so at most one building is added per pass.
                                        for (int i = -8 + build.Value.FinalNode.PosX; i <= 8 + build.Value.FinalNode.PosX && !restart; i++)
                                        {
                                            for (int j = -8 + build.Value.FinalNode.PosY; j <= 8 + build.Value.FinalNode.PosY && !restart; j++)
                                            {
                                                if (Building.CheckIfPlaceCorrect(gc, i, j, Team))
                                                {
                                                    // Minerals are charged CostBuilding2 (100), not
                                                    // CostBuilding.
                                                    gc.minerals[Team] -= GameCore.CostBuilding2;
                                                    // NextDouble() * 100 > 40 makes about 60% of new
                                                    // buildings factories and 40% updaters.
                                                    Building newBuilding = new Building(gc, Team, rnd.NextDouble() * 100 > 40 ? Building.EnumBuildingType.RobotFactory : Building.EnumBuildingType.RobotUpdater);
                                                    // The building is stored in the dictionary under its
                                                    // unique index before PosSet registers it in the map
                                                    // sectors.
                                                    gc.buildings[Team].Add(newBuilding.UniqueIndex, newBuilding);
                                                    newBuilding.PosSet(i, j);

                                                    restart = true;
                                                }
                                            }
                                        }

                                    }
                                    else
                                    {
                                        
                                        // Otherwise the FinalNode is aimed at the closest mineral
                                        // source this team does not own. The search starts with
                                        // the map area as a distance bound larger than any real
                                        // distance.
                                        int dist = gc.GameMap.MapWidth * gc.GameMap.MapHeight;
                                        MapPosition bestEntity = new MapPosition(-1, -1);
                                        foreach (MapPosition node in gc.GameMap.MineralsSources)
                                        {
                                            int newDist = (int)Math.Sqrt( Math.Pow(node.x - build.Value.PosX, 2) + Math.Pow(node.y - build.Value.PosY, 2));
                                            // 255 marks an unowned cell. Sources held by another
                                            // team get a 15-cell penalty: an unowned source 20
                                            // away beats an enemy one 10 away, since 10 + 15 = 25.
                                            if (gc.GameMap.Owner[node.x, node.y] != 255 && gc.GameMap.Owner[node.x, node.y] != Team)
                                            {
                                                newDist += 15;
                                            }
                                            if (newDist < dist && gc.GameMap.Owner[node.x, node.y] != Team)
                                            {
                                                dist = newDist;
                                                bestEntity = new MapPosition(node.x, node.y);
                                            }
                                        }

                                        // x stays -1 when no sources exist or this team owns them
                                        // all; the FinalNode is then left unchanged.
                                        if (bestEntity.x != -1)
                                        {
                                            build.Value.FinalNode.PosSet(bestEntity.x, bestEntity.y);
                                        }
                                        
                                    }
                                }
                            }

                            // Leaves the foreach at once after a placement so the modified
                            // dictionary is not enumerated further; the while loop then starts
                            // over.
                            if (restart) break;
                        }
                    }
                }
            }
        }
    }
}
