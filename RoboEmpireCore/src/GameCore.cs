/*
 * Holds the whole game state, indexed by team: minerals, mineral machine counts, robots and
 * buildings in dictionaries keyed by unique index, plus one shared rocket list. Set PlayersCount
 * and MaximumBuildingsPerTeam before calling Start, because their setters throw once the game has
 * started. The update methods throw until Start runs. Each frame, UpdateAllRobots,
 * UpdateAllBuildings and UpdateAllRockets advance objects by the elapsed milliseconds and dispose
 * finished ones. UpdateAllBuildings also pays mineral income every second and settles win or lose,
 * after which every update returns early. FindRobot and FindBuilding find the nearest object using
 * the map's sector lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Robo.Nodes;
using Microsoft.Xna.Framework;

namespace Robo
{
    public class GameCore
    {
        public enum WinLoseStateEnum
        {
            PlayerWin,
            PlayerLose,
            Game
        }

        public WinLoseStateEnum WinLoseState = WinLoseStateEnum.Game;

        public Dictionary<MapPosition, String> SoundEff = new Dictionary<MapPosition, string>();

        private GameMap map;

        /// <summary>
        /// Costs in minerals; the AI charges CostBuilding2 for each building it places.
        /// </summary>
        public const int CostBuilding = 300;
        public const int CostRobot = 20;
        public const int CostBuilding2 = 100;

        /// <summary>
        /// Milliseconds between mineral payouts.
        /// </summary>
        private const float ToNextMineralIncomeMax = 1000;

        int players = 2;
        /// <summary>
        /// Used only as the initial capacity of each team's building dictionary.
        /// </summary>
        int maxBuildings = 100;

        private DateTime vGameStartedTime;

        bool started;

        int TopIndex;

        public GameMap GameMap
        {
            get { return this.map; }
            set { this.map = value; }
        }

        public DateTime GameStartedTime
        {
            get { return this.vGameStartedTime; }
        }

        float ToNextMineralIncome;

        public AI AI;

        public bool GameStarted
        {
            get { return this.started; }
        }

        /// <summary>
        /// A property with a side effect: every read increments the counter. After Start the first
        /// object gets index 1, the next 2, and so on, so indices are unique across all teams.
        /// </summary>
        public int GetUniqueIndex
        {
            get { this.TopIndex++; return this.TopIndex; }
        }

        /// <summary>
        /// Start resets all per-team state and sizes every array from the current PlayersCount, so
        /// the player count must be set before calling it.
        /// </summary>
        public void Start()
        {
            this.TopIndex = 0;
            this.vGameStartedTime = DateTime.Now;
            this.started = true;
            this.robots = new Dictionary<int, Robot>[players];
            this.buildings = new Dictionary<int, Building>[players];
            this.rockets = new List<Rocket>();
            this.minerals = new int[players];
            this.mineralsMachines = new int[players];
            for (int i = 0; i < players; i++)
            {
                // Each team begins with 50 minerals and no mineral machines.
                this.minerals[i] = 50;
                this.mineralsMachines[i] = 0;
                this.robots[i] = new Dictionary<int, Robot>();
                this.buildings[i] = new Dictionary<int, Building>(this.maxBuildings);
            }

            // The AI is created last, after the per-team collections its players read and change.
            this.AI = new AI(this);
            AI.SetUpTeams();
        }

        /// <summary>
        /// Aktualizace všech robotů
        /// </summary>
        /// <param name="gt"></param>
        public void UpdateAllRobots(GameTime gt)
        {
            if (this.GameStarted == false)
            {
                throw new Exception("Hra ještě nezačala");
            }

            // Once the game is won or lost, the state stays frozen.
            if (this.WinLoseState != WinLoseStateEnum.Game) return;

            float ms = (float)gt.ElapsedGameTime.TotalMilliseconds; //výpočet rozdílu od posledního framu

            // The total is rebuilt from scratch each frame, counting what remains after disposals.
            this.pRobotsCount = 0; //spočítaní robotů
            for (int team = 0; team < players; team++)
            {
                //Obnova robotů / smazaní tech s opacity  0
                List<int> disposeList = new List<int>();
                // Robots are collected here and disposed only after the foreach ends. Anything
                // Dispose removes from this dictionary then cannot change it mid-enumeration. An
                // opacity of exactly 0 marks a robot as finished.
                foreach (KeyValuePair<int, Robot> rob in this.robots[team])
                {
                    rob.Value.Update(ms);
                    if (rob.Value.Opacity == 0f) disposeList.Add(rob.Value.UniqueIndex);
                }
                for (int i = 0; i < disposeList.Count; i++)
                {
                    this.robots[team][disposeList[i]].Dispose();
                }
                this.pRobotsCount += this.robots[team].Count;
            }
        }

        /// <summary>
        /// Aktualizace všech budov
        /// </summary>
        /// <param name="gt"></param>
        public void UpdateAllBuildings(GameTime gt)
        {
            if (this.GameStarted == false)
            {
                throw new Exception("Hra ještě nezačala");
            }

            if (this.WinLoseState != WinLoseStateEnum.Game) return;

            float ms = (float)gt.ElapsedGameTime.TotalMilliseconds; //výpočet rozdílu od posledního framu
            this.pBuildingsCount = 0; 

            // One timer is shared by all teams and decremented once per frame. Every team is paid
            // in the same frame it reaches zero.
            this.ToNextMineralIncome -= (float)gt.ElapsedGameTime.TotalMilliseconds; //výpočet z minerálů + přičtení nových

            for (int team = 0; team < players; team++)
            {

                if (ToNextMineralIncome <= 0)
                {
                    // Income is 5 minerals per owned mineral machine, capped at 99999. For
                    // example, 3 machines add 15 each payout.
                    minerals[team] = Math.Min(99999,minerals[team] + mineralsMachines[team] * 5);
                }
                    
                List<int> disposeList = new List<int>();
                foreach (KeyValuePair<int, Building> build in this.buildings[team])
                {
                    build.Value.Update(ms);
                    if (build.Value.Opacity == 0f) disposeList.Add(build.Value.UniqueIndex);
                }
                for (int i = 0; i < disposeList.Count; i++)
                {
                    this.buildings[team][disposeList[i]].Dispose();
                }
                this.pBuildingsCount += this.buildings[team].Count;
            }

            // The timer is reset only after the team loop, so every team sees the same payout
            // condition. Time overshooting zero is dropped rather than carried over.
            if (ToNextMineralIncome <= 0)
                ToNextMineralIncome = ToNextMineralIncomeMax;

            //Win or lose
            if (minerals[0] < CostRobot && robots[0].Count == 0) this.WinLoseState = WinLoseStateEnum.PlayerLose;
            // Team 0 also loses once it has no buildings, whatever its robots or minerals.
            if (buildings[0].Count == 0) this.WinLoseState = WinLoseStateEnum.PlayerLose;
            // The player wins when every other team has zero buildings. This check runs after the
            // lose checks, so if both hold in the same frame, PlayerWin wins.
            bool playerWin = true;
            for (int i = 1; i < PlayersCount; i++)
            {
                if (buildings[i].Count != 0)
                {
                    playerWin = false;
                }
            }
            if (playerWin) this.WinLoseState = WinLoseStateEnum.PlayerWin;
        }

        public void UpdateAllRockets(GameTime gt)
        {
            if (this.GameStarted == false)
            {
                throw new Exception("Hra ještě nezačala");
            }

            if (this.WinLoseState != WinLoseStateEnum.Game) return;

            float ms = (float)gt.ElapsedGameTime.TotalMilliseconds; //výpočet rozdílu od posledního framu
            List<int> disposeList = new List<int>();
            // Indices of destroyed rockets are collected in ascending order. They are disposed
            // from the last to the first, so removing a rocket from the list cannot shift the
            // index of one still waiting.
            for (int i = 0; i < this.rockets.Count; i++)
            {
                rockets[i].Update(ms);
                if (rockets[i].Destroyed) disposeList.Add(i);
            }
            for (int i = disposeList.Count-1; i >= 0; i--)
            {
                this.rockets[disposeList[i]].Dispose();
            }
        }

        public void UpdateAllAI()
        {
            // Unlike the other updates this does not check GameStarted; AI is only assigned in
            // Start.
            this.AI.UpdateAI();
        }

        //vlastnosti a metody

        int pRobotsCount;
        /// <summary>
        /// Only refreshed by UpdateAllRobots; stale between frames.
        /// </summary>
        public int RobotsCount
        {
            get { return pRobotsCount; }
        }

        int pBuildingsCount;
        public int BuildingsCount
        {
            get { return pBuildingsCount; }
        }

        /// <summary>
        /// Per-team arrays created by Start, indexed by team number. minerals and mineralsMachines
        /// are also changed by the AI and by GameMap.OwnerSet.
        /// </summary>
        public int[] minerals;
        public int[] mineralsMachines;
        public Dictionary<int, Robot>[] robots;
        public Dictionary<int, Building>[] buildings;
        public List<Rocket> rockets;

        //Player count
        public int PlayersCount
        {
            get { return players; }
            set
            {
                if (started) throw new Exception("Hra již začala");
                players = value;
            }
        }

        public int MaximumBuildingsPerTeam
        {
            get { return maxBuildings; }
            set
            {
                if (started) throw new Exception("Hra již začala");
                maxBuildings = value;
            }
        }

        //Utility

        public bool CheckAccess(int x, int y)
        {
            // Cells outside the map count as impassable rather than throwing.
            if (x < 0 || y < 0) return false;
            if (x >= this.GameMap.MapWidth || y >= this.GameMap.MapHeight) return false;
            return this.GameMap.Access[x, y];
        }

        public bool CheckAccessTeam(int x, int y, int team)
        {
            if (x < 0 || y < 0) return false;
            if (x >= this.GameMap.MapWidth || y >= this.GameMap.MapHeight) return false;
            // Requires the cell to be owned by the given team, so unowned cells (255) fail too.
            if (this.GameMap.Owner[x, y] != team) return false;
            return this.GameMap.Access[x, y];
        }

        public Robot FindRobot(float X, float Y)
        {
            // The map area is only a starting value larger than any real squared distance.
            float dist = this.GameMap.MapWidth * this.GameMap.MapHeight;
            Robot bestRobot = null;

            // Only sectors touching a 100x100 box around the point are searched. Robots are
            // compared by squared distance to their animated position.
            foreach(MapPosition sectorVis in this.GameMap.GetVisibleSectors((int)X,(int)Y,100,100)){
            foreach (Robot rob in this.GameMap.MapSectorsRobots[sectorVis.x, sectorVis.y])
            {
                float newDist = (rob.PosAnimX - X) * (rob.PosAnimX - X) + (rob.PosAnimY - Y) * (rob.PosAnimY - Y);
                if (newDist < dist)
                {
                    dist = newDist;
                    bestRobot = rob;
                }
            }
            }
            // The threshold applies to the squared distance, so only a robot within about 2.45
            // units counts. An offset of (2,1) gives 5 and is returned; (2,2) gives 8 and yields
            // null.
            if (dist < 6)
            {
                return bestRobot;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Same search as FindRobot, but over the sector building lists and using the buildings'
        /// cell position instead of an animated one.
        /// </summary>
        public Building FindBuilding(float X, float Y)
        {
            float dist = this.GameMap.MapWidth * this.GameMap.MapHeight;
            Building bestBuild = null;

            foreach (MapPosition sectorVis in this.GameMap.GetVisibleSectors((int)X, (int)Y, 100, 100))
            {
                foreach (Building rob in this.GameMap.MapSectorsBuildings[sectorVis.x, sectorVis.y])
                {
                    float newDist = (rob.PosX - X) * (rob.PosX - X) + (rob.PosY - Y) * (rob.PosY - Y);
                    if (newDist < dist)
                    {
                        dist = newDist;
                        bestBuild = rob;
                    }
                }
            }
            if (dist < 6)
            {
                return bestBuild;
            }
            else
            {
                return null;
            }
        }
    }
}
