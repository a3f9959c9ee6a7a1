/*
 * Stores the map as per-cell grids of passability and owner, plus coarse sector lists of
 * buildings, robots, nodes and rockets for quick spatial lookups. Set up a map through
 * CreateRandomMap, or by setting sizes and calling RedimMap and PrepareMap yourself. PrepareMap
 * builds the private grid that FindPath and FindGoAround rely on. OwnerSet keeps
 * GameCore.mineralsMachines in step with who owns mineral cells, and notifies nodes in nearby
 * sectors. FindPath walks a straight line from start to end and calls the breadth-first
 * FindGoAround to detour around walls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Robo.Nodes;
using Microsoft.Xna.Framework;

namespace Robo
{
    /// <summary>
    /// Reference na zakladni obsahy, oddeleni hry a mapy
    /// </summary>
    public class GameMap
    {

        /// <summary>
        /// Velikost jednoho uzlu na mape, ve vysledku znamena rychlost s ktriu je kontrolovano, zda je bod mezi list bodu,
        /// 16=velmi rychle, 1=vse :-D
        /// </summary>
        public static int SectorSize = 20;

        //roditelská třída
        protected GameCore parent;


        //Mapové informace,
        public bool[,] Access; //true = průchozí, false = neprůchozí
        /// <summary>
        /// 255 means unowned; RedimMap fills every cell with it.
        /// </summary>
        public byte[,] Owner; //vlastník/team na jednotlivých polích
        public int MapWidth; //x
        public int MapHeight; //y

        /// <summary>
        /// Sector counts, rounded up so a partial sector at the right or bottom edge is included.
        /// </summary>
        public int MapWidthSectors; //x
        public int MapHeightSectors; //y

        //mapové bloky
        public List<Node>[,] MapSectorsNodes;
        /// <summary>
        /// Each sector holds the objects whose cell lies inside it; MapObject.PosSet places them by
        /// integer division of their cell by SectorSize.
        /// </summary>
        public List<Building>[,] MapSectorsBuildings;
        public List<Robot>[,] MapSectorsRobots;
        public List<Rocket>[,] MapSectorsRockets;

        /// <summary>
        /// Pole změn majitele, ve vykreslování jsou čištěny (když jsou nastaveny)
        /// </summary>
        public List<MapPosition> OwnerSetDirtyFields = new List<MapPosition>();

        /// <summary>
        /// Cells holding minerals; owning one counts as one mineral machine for the owner.
        /// </summary>
        public List<MapPosition> MineralsSources = new List<MapPosition>();

        /// <summary>
        /// Trida pro hladani cesty
        /// </summary>
        public GameMap(GameCore parent)
        {
            this.parent = parent;
            // Creating a GameMap registers it with the given GameCore.
            this.parent.GameMap = this;
        }

        #region SetData

        /// <summary>
        /// Nastaveni vlastnika vyuziva traverse z vlastni patfinder tridy
        /// </summary>
        public void OwnerSet(int x, int y, byte newOwner)
        {
            // Out-of-bounds cells are ignored. The same-owner check keeps the mineral machine
            // counts from being changed twice for one cell.
            if (CheckPosInBounds(x, y) == false) return;
            if (this.Owner[x, y] == newOwner) return;

            // On a mineral cell, ownership moves one machine between teams. When team 1 takes a
            // cell from team 2, mineralsMachines[2] drops and mineralsMachines[1] rises. Unowned
            // (255) is never counted.
            if (CheckForMinerals(x,y))
            {
                if (this.Owner[x, y] != 255) parent.mineralsMachines[this.Owner[x, y]]--;
                if (newOwner != 255) parent.mineralsMachines[newOwner]++;
            }

            this.Owner[x, y] = newOwner;

            // Nodes in sectors touching a 32x32 box around the cell are told of the change, but
            // only those with RegionsInit set.
            foreach (MapPosition sectorVis in this.GetVisibleSectors(x, y, 32, 32))
            {
                foreach (Node n in this.MapSectorsNodes[sectorVis.x, sectorVis.y])
                {
                    if (n.RegionsInit) n.CheckRegions(x, y);
                }
            }

            OwnerSetDirtyFields.Add(new MapPosition(x,y));
        }

        /// <summary>
        /// Upozorneni na vybouchnuti budovy v pozici daneho pole
        /// </summary>
        public void BuildingDestroyed(int PosX, int PosY)
        {
            // Same fan-out as OwnerSet over a slightly larger 34x34 box.
            foreach (MapPosition sectorVis in this.GetVisibleSectors(PosX, PosY, 34, 34))
            {
                foreach (Node n in this.MapSectorsNodes[sectorVis.x, sectorVis.y])
                {
                    if (n.RegionsInit) n.BuildingDestroyed(PosX, PosY);
                }
            }
        }

        #endregion

        /// <summary>
        /// Kontrola, zda je bod uvnitz mapy
        /// </summary>
        public bool CheckPosInBounds(int x, int y)
        {
            if (x < 0 || y < 0) return false;
            if (x >= this.MapWidth || y >= this.MapHeight) return false;
            return true;
        }

        /// <summary>
        /// Vytvoreni nove nahodne mapy
        /// </summary>
        /// <param name="w">Sirka mapy</param>
        /// <param name="h">Vyska mapy</param>
        public void CreateRandomMap(int w, int h)
        {
            // The sizes must be set before RedimMap, which reads them to allocate the grids.
            this.MapWidth = w;
            this.MapHeight = h;
            RedimMap();
            Random r = new Random();
            for (int i = 0; i < MapWidth; i++)
            {
                for (int j = 0; j < MapHeight; j++)
                {
                    // Next(0, 100) < 95 makes about 95% of cells passable. The rest keep the array
                    // default of false, meaning impassable.
                    if (r.Next(0, 100) < 95) this.Access[i, j] = true;
                }
            }
            // Builds the pathfinding grid from the Access array just filled.
            PrepareMap();
        }

        public void RedimMap()
        {
            // Ceiling division: width 45 with SectorSize 20 gives 2 + 1 = 3 sector columns,
            // covering cells 0..59.
            this.MapWidthSectors = this.MapWidth / GameMap.SectorSize;
            this.MapHeightSectors = this.MapHeight / GameMap.SectorSize;
            if (this.MapWidth % GameMap.SectorSize != 0) this.MapWidthSectors++;
            if (this.MapHeight % GameMap.SectorSize != 0) this.MapHeightSectors++;

            // All grids are reallocated, discarding any previous map contents.
            this.Access = new bool[MapWidth, MapHeight];
            this.Owner = new byte[MapWidth, MapHeight];
            this.MapSectorsBuildings = new List<Building>[MapWidthSectors, MapHeightSectors];
            this.MapSectorsRobots = new List<Robot>[MapWidthSectors, MapHeightSectors];
            this.MapSectorsNodes = new List<Node>[MapWidthSectors, MapHeightSectors];
            this.MapSectorsRockets = new List<Rocket>[MapWidthSectors, MapHeightSectors];
            for (int i = 0; i < MapWidth; i++)
            {
                for (int j = 0; j < MapHeight; j++)
                {
                    this.Owner[i, j] = 255;
                }
            }

            // Each sector gets its own empty list, so lookups never meet a null list.
            for (int i = 0; i < MapWidthSectors; i++)
            {
                for (int j = 0; j < MapHeightSectors; j++)
                {
                    this.MapSectorsBuildings[i, j] = new List<Building>();
                    this.MapSectorsRobots[i, j] = new List<Robot>();
                    this.MapSectorsNodes[i, j] = new List<Node>();
                    this.MapSectorsRockets[i, j] = new List<Rocket>();
                }
            }
        }

        /// <summary>
        /// Returns the sectors touching a width x height box centred on the point. It samples the
        /// box every SectorSize cells from the clamped left/top edge. The bound extends one sector
        /// past right/bottom so the sector containing the far edge is not skipped. Out-of-map
        /// sectors are dropped. For a centre of (50,50) and size 32, x samples are 34, 54 and 74,
        /// giving sector columns 1..3.
        /// </summary>
        public MapPosition[] GetVisibleSectors(int centerX, int centerY, int width, int height)
        {
            List<MapPosition> visSectors = new List<MapPosition>(16);

            int left = centerX - width / 2;
            int top = centerY - height / 2;
            int right = centerX + width / 2;
            int bottom = centerY + height / 2;

            for (int x = Math.Max(0,left); x < right + SectorSize; x += SectorSize)
            {
                for (int y = Math.Max(0,top); y < bottom + SectorSize; y += SectorSize)
                {
                    MapPosition p = new MapPosition(x / GameMap.SectorSize, y / GameMap.SectorSize);
                    if (p.x >= 0 && p.y >= 0 && p.x < this.MapWidthSectors && p.y < this.MapHeightSectors)
                    {
                        visSectors.Add(p);
                    }
                }
            }

            return visSectors.ToArray();
        }

        #region Minerals

        /// <summary>
        /// Pridani mista, ...
        /// </summary>
        public void AddMineralsSource(int x, int y)
        {
            this.MineralsSources.Add(new MapPosition(x, y));
        }

        /// <summary>
        /// Kontrola, zda pole obsahuje mineraly
        /// </summary>
        public bool CheckForMinerals(int x, int y)
        {
            // Linear scan of all mineral sources, done on every ownership change.
            for(int i=0;i<MineralsSources.Count;i++){
                if (MineralsSources[i].x == x && MineralsSources[i].y == y)
                {
                    return true;
                }
            }
            return false;
        }

        #endregion

        /// <summary>
        /// Checks the 3x3 block around the cell, including the cell itself and clipped at map
        /// edges, for the given owner.
        /// </summary>
        internal bool CheckNearOwner(int PosX, int PosY, byte pTeam)
        {
            for(int i=Math.Max(0,PosX-1);i<Math.Min(MapWidth,PosX+2);i++){
                for(int j=Math.Max(0,PosY-1);j<Math.Min(MapHeight,PosY+2);j++){
                    if (Owner[i, j] == pTeam)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        #region Pathfinding

        /// <summary>
        /// Serazena pole (Access) je na (Programove) B/W pole
        /// </summary>
        int[,] map;
        /// <summary>
        /// Sirka mapy (map[?,0])
        /// </summary>
        int w;
        /// <summary>
        /// Vyska mapy (map[0,?])
        /// </summary>
        int h;

        /// <summary>
        /// Encodes the grid for pathfinding: 0 free, 1 wall, 2 free cell touching a wall
        /// (8-neighbourhood). FindGoAround later writes values above 2 as breadth-first step marks.
        /// </summary>
        public void PrepareMap()
        {
            w = this.MapWidth;
            h = this.MapHeight;
            this.map = new int[w, h]; for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    map[x, y] = this.Access[x, y] ? 0 : 1;
                }
            }
            // Runs after the first pass has finished, so wall cells are known everywhere. Existing
            // walls and 2s are left as they are.
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    if (map[x, y] == 1)
                    {
                        for (int x2 = Math.Max(0, x - 1); x2 <= Math.Min(w - 1, x + 1); x2++)
                        {
                            for (int y2 = Math.Max(0, y - 1); y2 <= Math.Min(h - 1, y + 1); y2++)
                            {
                                if (map[x2, y2] == 0) map[x2, y2] = 2;
                            }
                        }
                    }
                }
        }

        /// <summary>
        /// Provede hledani cesty, pole referenci jsou orientovany jako X/Y(Z) - 0 = [0,0]
        /// </summary>
        /// <param name="start">Startovaci bod cesty</param>
        /// <param name="end">Koncovy bod cesty</param>
        /// <returns>Vrati souradnice cest v poli od startu po konec, null = nelze</returns>
        public MapPosition[] FindPath(MapPosition start, MapPosition end)
        {
            // Cells coded 2 sit next to walls but are still walkable; only a wall at either end
            // rejects the path.
            if (map[start.x, start.y] == 1 || map[end.x, end.y] == 1) return null;

            List<MapPosition> newPath = new List<MapPosition>();
            newPath.Add(start);
            // MapPosition is a struct, so newCheck is a copy and stepping it leaves start
            // unchanged.
            MapPosition newCheck = start;
            // Becomes false while the line runs through wall cells. The next free cell then
            // triggers a detour from the last recorded point.
            bool nextToWall = true;

            // Steps one cell along the longer axis each iteration and accumulates the fractional
            // drift on the other one. From (0,0) to (10,4), yShift is 0.4; the sum reaches 1.2 on
            // the third step, so y moves by 1 and 0.2 carries over. Equal spans go to the y-major
            // branch.
            if (Math.Abs(start.x - end.x) > Math.Abs(start.y - end.y))
            {
                float yShift = (float)(end.y - start.y) / Math.Abs(end.x - start.x);
                float yShiftNow = 0;
                // Stops once the point is on the end cell or orthogonally next to it; a diagonal
                // neighbour (distance 1.41) still takes another step.
                while (MapPosition.Distance(newCheck, end) > 1)
                {
                    yShiftNow += yShift;
                    if (yShiftNow >= 1 || yShiftNow <= -1)
                    {
                        newCheck.y += sign(yShift);
                        yShiftNow -= sign(yShift);
                    }
                    newCheck.x += sign(end.x - start.x);

                    // Wall cells are skipped without being added to the path.
                    if (map[newCheck.x, newCheck.y] == 1)
                    {
                        nextToWall = false;
                        continue;
                    }

                    if (!nextToWall)
                    {
                        // A breadth-first detour runs from the last recorded point to the first
                        // free cell after the wall. If none exists, the whole search fails.
                        MapPosition[] goAround = FindGoAround(newPath[newPath.Count - 1], newCheck);
                        if (goAround == null) return null;
                        newPath.AddRange(goAround);
                    }
                    else
                        newPath.Add(newCheck);
                    nextToWall = true;
                }
                // If the line ended inside walls, a detour to the end itself is still needed.
                if (!nextToWall)
                {
                    MapPosition[] goAround = FindGoAround(newPath[newPath.Count - 1], end);
                    if (goAround == null) return null;
                    newPath.AddRange(goAround);
                }
                else if (!newCheck.Equals(end)) newPath.Add(end);
            }
            else
            {
                // Mirror of the branch above with x and y swapped. When start equals end, the loop
                // never runs and the result is just the start point.
                float xShift = (float)(end.x - start.x) / Math.Abs(end.y - start.y);
                float xShiftNow = 0;
                while (MapPosition.Distance(newCheck, end) > 1)
                {
                    xShiftNow += xShift;
                    if (xShiftNow >= 1 || xShiftNow <= -1)
                    {
                        newCheck.x += sign(xShift);
                        xShiftNow -= sign(xShift);
                    }
                    newCheck.y += sign(end.y - start.y);

                    if (map[newCheck.x, newCheck.y] == 1)
                    {
                        nextToWall = false;
                        continue;
                    }

                    if (!nextToWall)
                    {
                        MapPosition[] goAround = FindGoAround(newPath[newPath.Count - 1], newCheck);
                        if (goAround == null) return null;
                        newPath.AddRange(goAround);
                    }
                    else
                        newPath.Add(newCheck);
                    nextToWall = true;
                }
                if (!nextToWall)
                {
                    MapPosition[] goAround = FindGoAround(newPath[newPath.Count - 1], end);
                    if (goAround == null) return null;
                    newPath.AddRange(goAround);
                }
                else if (!newCheck.Equals(end)) newPath.Add(end);
            }
            return newPath.ToArray();
        }

        /// <summary>
        /// Breadth-first search that only walks cells coded 2, the free cells bordering walls, so
        /// detours hug the walls. The start is marked 3, and each cell reached gets its parent's
        /// value + 1, so a mark equals 3 + its step count from the start.
        /// </summary>
        public MapPosition[] FindGoAround(MapPosition start, MapPosition end)
        {
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Resets marks left by a previous search back to 2.
                    if (map[x, y] > 2) map[x, y] = 2;
                }
            Queue<MapPosition> path = new Queue<MapPosition>(10);
            path.Enqueue(start);
            map[start.x, start.y] = 3;

            while (path.Count > 0)
            {
                MapPosition b = path.Dequeue();
                for (int x = Math.Max(0, b.x - 1); x <= Math.Min(w - 1, b.x + 1); x++)
                {
                    for (int y = Math.Max(0, b.y - 1); y <= Math.Min(h - 1, b.y + 1); y++)
                    {
                        // The end is recognised as a neighbour of a dequeued cell, whatever its
                        // own code.
                        if (x == end.x && y == end.y)
                        {
                            // If b has mark v = 3 + d, the path holds start, d cells ending with
                            // b, and end, which is d + 2 = dir - 2 entries. For d = 2, dir is 6:
                            // [start, x, b, end]. The loop below finds x as the neighbour of b
                            // marked 4.
                            int dir = map[b.x, b.y] + 1;
                            MapPosition[] newPath = new MapPosition[dir - 2];
                            newPath[dir - 3] = end;
                            newPath[dir - 4] = b;

                            // Walks backwards from b, each time picking a neighbour of the current
                            // cell whose mark is one lower. A cell marked i goes at index i - 3.
                            for (int i = dir - 2; i > 3; i--)
                            {
                                bool found = false;
                                for (int x2 = Math.Max(0, b.x - 1); x2 <= Math.Min(w - 1, b.x + 1) && !found; x2++)
                                {
                                    for (int y2 = Math.Max(0, b.y - 1); y2 <= Math.Min(h - 1, b.y + 1) && !found; y2++)
                                    {
                                        if (map[x2, y2] == i)
                                        {
                                            b = new MapPosition(x2, y2);
                                            newPath[i - 3] = b;
                                            found = true;
                                        }
                                    }
                                }
                            }

                            newPath[0] = start;
                            return newPath;
                        }

                        // Marking cells as they are enqueued stops them being queued twice.
                        if (map[x, y] == 2)
                        {
                            map[x, y] = map[b.x, b.y] + 1;
                            path.Enqueue(new MapPosition(x, y));
                        }
                    }
                }
            }
            // The queue ran empty without touching the end, so no detour exists along
            // wall-bordering cells.
            return null;
        }

        public int sign(float i)
        {
            // Returns -1, 0 or 1. A NaN argument fails both comparisons and yields 1.
            if (i < 0)
            {
                return -1;
            }
            else if (i == 0)
            {
                return 0;
            }
            else
            {
                return 1;
            }
        }
        #endregion
    }

    namespace Nodes
    {
        /// <summary>
        /// Mutable value type for cell and sector coordinates; assignments copy it.
        /// </summary>
        public struct MapPosition
        {
            public int x;
            public int y;

            public MapPosition(int x, int y)
            {
                this.x = x;
                this.y = y;
            }

            public static float Distance(MapPosition w1, MapPosition w2)
            {
                // Euclidean distance between two cells.
                return (float)Math.Sqrt((w1.x - w2.x) * (w1.x - w2.x) + (w1.y - w2.y) * (w1.y - w2.y));
            }
        }
    }
}
