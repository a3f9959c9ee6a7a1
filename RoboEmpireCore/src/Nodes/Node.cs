using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Robo.Nodes
{
    /// <summary>
    /// Вершина графа, поставленная на карту. Является основой для поиска путей.
    /// Использовать конструкцию: конструктор - PosSet.
    /// </summary>
    public class Node : MapObjectTeam
    {

        #region RegionsArray

        public static int RegionsCount = 16;
        /// <summary>
        /// RegionsSteps[r] is the first table index of region r, and the region ends just before
        /// RegionsSteps[r + 1]. Region 0 is the single entry 0 at offset (0, 0), and region 1
        /// covers indices 1..8. The extra final entry lets RegionsSteps[r + 1] be read for the last
        /// region.
        /// </summary>
        public static int[] RegionsSteps = new int[]
        {
            0,
            1, 
            9, 
            21,
            37,
            57,
            81,
            97, 
            129,
            157,
            189,
            221,
            269,
            305,
            361,
            409,
            449
        };
        public static bool RegionsSearchInit = false;
        /// <summary>
        /// RegionsX and RegionsY are parallel tables of offsets from the node position, grouped
        /// into regions by RegionsSteps. Both must keep the same length. No (x, y) pair may repeat,
        /// because RegionsSearch.Add throws on a duplicate key.
        /// </summary>
        public static int[] RegionsX = new int[] 
        {
            0, 1, 1, 1, 0, -1, -1, -1, 0, 0,
            -1, -2, -2, -2, -1, 0, 1, 2, 2, 2,
            1, -2, -3, -3, -3, -2, -1, 0, 1, 2,
            3, 3, 3, 2, 1, 0, -1, -2, -3, -4,
            -4, -4, -3, -2, -1, 0, 1, 2, 3, 4,
            4, 4, 3, 2, 1, 0, -1, -2, -3, -4,
            -5, -5, -5, -4, -3, -2, -1, 0, 1, 2,
            3, 4, 5, 5, 5, 4, 3, 2, 1, 0,
            -1, -2, -3, -4, -5, -5, -4, -3, -2, 2,
            3, 4, 5, 5, 4, 3, 2, 1, 0, -1,
            -2, -3, -4, -5, -6, -6, -6, -6, -6, -5,
            -4, -3, -2, -1, 0, 1, 2, 3, 4, 5,
            6, 6, 6, 6, 6, 5, 4, 3, 2, 1,
            0, -1, -3, -4, -5, -6, -7, -7, -7, -6,
            -5, -4, -3, -1, 0, 1, 3, 4, 5, 6,
            7, 7, 7, 6, 5, 4, 3, 0, -2, -3,
            -4, -5, -6, -7, -7, -8, -7, -7, -6, -5,
            -4, -3, -2, 0, 2, 3, 4, 5, 6, 7,
            7, 8, 7, 7, 6, 5, 4, 3, 2, 2,
            1, -1, -2, -4, -5, -6, -7, -8, -8, -8,
            -8, -7, -6, -5, -4, -2, -1, 1, 2, 4,
            5, 6, 7, 8, 8, 8, 8, 7, 6, 5,
            4, 3, 2, 1, 0, -1, -2, -3, -4, -5,
            -6, -7, -8, -8, -9, -9, -9, -9, -9, -8,
            -8, -7, -6, -5, -4, -3, -2, -1, 0, 1,
            2, 3, 4, 5, 6, 7, 8, 8, 9, 9,
            9, 9, 9, 8, 8, 7, 6, 5, 4, 3,
            1, 0, -1, -3, -5, -6, -7, -8, -9, -10,
            -10, -10, -9, -8, -7, -6, -5, -3, -1, 0,
            1, 3, 5, 6, 7, 8, 9, 10, 10, 10,
            9, 8, 7, 6, 5, 2, 1, 0, -1, -2,
            -3, -4, -5, -6, -7, -8, -9, -9, -10, -10,
            -11, -11, -11, -10, -10, -9, -9, -8, -7, -6,
            -5, -4, -3, -2, -1, 0, 1, 2, 3, 4,
            5, 6, 7, 8, 9, 9, 10, 10, 11, 11,
            11, 10, 10, 9, 9, 8, 7, 6, 5, 4,
            3, -2, -3, -4, -5, -6, -7, -8, -9, -10,
            -10, -11, -11, -11, -11, -10, -10, -9, -8, -7,
            -6, -5, -4, -3, -2, 2, 3, 4, 5, 6,
            7, 8, 9, 10, 10, 11, 11, 11, 11, 10,
            10, 9, 8, 7, 6, 5, 4, 3, 2, 1,
            0, -1, -4, -6, -7, -8, -9, -10, -11, -12,
            -12, -12, -11, -10, -9, -8, -7, -6, -4, -1,
            0, 1, 4, 6, 7, 8, 9, 10, 11, 12,
            12, 12, 11, 10, 9, 8, 7, 6, 4
        };

        public static int[] RegionsY = new int[]
        {
            0, -1, 0, 1, 1, 1, 0, -1, -1, -2,
            -2, -1, 0, 1, 2, 2, 2, 1, 0, -1,
            -2, -2, -1, 0, 1, 2, 3, 3, 3, 2,
            1, 0, -1, -2, -3, -3, -3, -3, -2, -1,
            0, 1, 2, 3, 4, 4, 4, 3, 2, 1,
            0, -1, -2, -3, -4, -4, -4, -4, -3, -2,
            -1, 0, 1, 2, 3, 4, 5, 5, 5, 4,
            3, 2, 1, 0, -1, -2, -3, -4, -5, -5,
            -5, -5, -4, -3, -2, 2, 3, 4, 5, 5,
            4, 3, 2, -2, -3, -4, -5, -6, -6, -6,
            -6, -5, -4, -3, -2, -1, 0, 1, 2, 3,
            4, 5, 6, 6, 6, 6, 6, 5, 4, 3,
            2, 1, 0, -1, -2, -3, -4, -5, -6, -7,
            -7, -7, -6, -5, -4, -3, -1, 0, 1, 3,
            4, 5, 6, 7, 7, 7, 6, 5, 4, 3,
            1, 0, -1, -3, -4, -5, -6, -8, -7, -7,
            -6, -5, -4, -3, -2, 0, 2, 3, 4, 5,
            6, 7, 7, 8, 7, 7, 6, 5, 4, 3,
            2, 0, -2, -3, -4, -5, -6, -7, -7, -8,
            -8, -8, -8, -7, -6, -5, -4, -2, -1, 1,
            2, 4, 5, 6, 7, 8, 8, 8, 8, 7,
            6, 5, 4, 2, 1, -1, -2, -4, -5, -6,
            -7, -8, -9, -9, -9, -9, -9, -8, -8, -7,
            -6, -5, -4, -3, -2, -1, 0, 1, 2, 3,
            4, 5, 6, 7, 8, 8, 9, 9, 9, 9,
            9, 8, 8, 7, 6, 5, 4, 3, 2, 1,
            0, -1, -2, -3, -4, -5, -6, -7, -8, -9,
            -10, -10, -10, -9, -8, -7, -6, -5, -3, -1,
            0, 1, 3, 5, 6, 7, 8, 9, 10, 10,
            10, 9, 8, 7, 6, 5, 3, 1, 0, -1,
            -3, -5, -6, -7, -8, -10, -11, -11, -11, -10,
            -10, -9, -9, -8, -7, -6, -5, -4, -3, -2,
            -1, 0, 1, 2, 3, 4, 5, 6, 7, 8,
            9, 9, 10, 10, 11, 11, 11, 10, 10, 9,
            9, 8, 7, 6, 5, 4, 3, 2, 1, 0,
            -1, -2, -3, -4, -5, -6, -7, -8, -9, -9,
            -10, -11, -11, -10, -10, -9, -8, -7, -6, -5,
            -4, -3, -2, 2, 3, 4, 5, 6, 7, 8,
            9, 10, 10, 11, 11, 11, 11, 10, 10, 9,
            8, 7, 6, 5, 4, 3, 2, -2, -3, -4,
            -5, -6, -7, -8, -9, -10, -10, -11, -11, -12,
            -12, -12, -11, -10, -9, -8, -7, -6, -4, -1,
            0, 1, 4, 6, 7, 8, 9, 10, 11, 12,
            12, 12, 11, 10, 9, 8, 7, 6, 4, 1,
            0, -1, -4, -6, -7, -8, -9, -10, -11
        };

        #endregion
        

        public bool RegionsInit;
        public bool[] RegionAviable;
        /// <summary>
        /// Shared by every node and built once, on first use. It maps the key x * 1000 + y to a
        /// region index, so offset (2, -3) gives 1997. Keys stay unique only while |y| stays well
        /// below 500.
        /// </summary>
        public static SortedDictionary<int, int> RegionsSearch;
        /// <summary>
        /// -1 means no region is reached yet; RegionsCount - 1 means every region is reached.
        /// </summary>
        public int ReachedRegion = -1;

        /// <summary>
        /// Hides the base PosSet instead of overriding it, so the region work runs only when the
        /// call goes through a Node reference.
        /// </summary>
        public void PosSet(int nx, int ny)
        {
            // Compared before base.PosSet, because that call overwrites PosX and PosY and the
            // change could no longer be seen.
            if ((PosX != nx) || (PosY != ny))
                RegionsInit = false;
            base.PosSet(nx, ny);

            if (!RegionsInit)
            {
                RegionsInitF(0);
                // Регион, достигнутый роботом.
                ReachedRegion = -1;
                CheckNewRegions();
            }
        }
        public Node(GameCore gc, byte team)
            : base(gc, team)
        {

        }

        private void RegionsInitF(int sinceReg)
        {
            // Array.Resize creates the array on first use and keeps existing values. A partial
            // rebuild from sinceReg therefore leaves the earlier regions as they were.
            Array.Resize(ref RegionAviable, RegionsX.Length);

            if (!RegionsSearchInit)
            {
                RegionsSearch = new SortedDictionary<int, int>();

                int reg = -1;
                for (int i = 0; i < RegionsX.Length; i++)
                {
                    // reg moves up when i reaches the next region start, so index 0 gets region 0
                    // and indices 1..8 get region 1.
                    if ((reg + 1 < RegionsCount) && (i == RegionsSteps[reg + 1]))
                        reg++;
                    RegionsSearch.Add(RegionsX[i] * 1000 + RegionsY[i], reg);
                }

                RegionsSearchInit = true;
            }
            
            // Region 0 is only the node's own tile and is always marked available, so a rebuild
            // starts at region 1 at the earliest.
            for (int i = Math.Max(1, sinceReg); i < RegionsCount; i++)
            {
                RegionAviable[0] = true;

                int start = RegionsSteps[i];
                int end = 0;
                // The last region has no following start to subtract from, so it runs to the end
                // of the table.
                if (i == RegionsCount - 1)
                    end = RegionsX.Length - 1;
                else
                    end = RegionsSteps[i + 1] - 1;

                for (int j = start; j <= end; j++)
                {
                    RegionAviable[j] = RegionsInit_TryFindRelated(RegionsX[j], RegionsY[j], RegionsX[j] + PosX, RegionsY[j] + PosY);
                }

                for (int j = end; j >= start; j--)
                {
                    RegionAviable[j] = RegionsInit_TryFindRelated(RegionsX[j], RegionsY[j], RegionsX[j] + PosX, RegionsY[j] + PosY);
                }
            }

            RegionsInit = true;
        }
        /// <summary>
        /// Пытается найти хоть одну соседнюю тайлу в предыдущих регионах, которая проходима.
        /// Если такая проходимая тайла неизвестно где всё же есть (для достоверности обходим саму тайлу) - 
        /// то тайла считается достижимой.
        /// </summary>
        /// <param name="rgx"></param>
        /// <param name="rgy"></param>
        /// <param name="totalX"></param>
        /// <param name="totalY"></param>
        /// <returns></returns>
        private bool RegionsInit_TryFindRelated(int rgx, int rgy, int totalX, int totalY)
        {
            // Bounds come first because Access is indexed directly on the next line.
            if (!gc.GameMap.CheckPosInBounds(totalX, totalY))
                return false;
            if (!gc.GameMap.Access[totalX, totalY])
                return false;

	        // Проверяем не одна ли тайла делает закрытый регион (невозможно дойти до них)
	        if (IsInAviableArray(rgx + 1, rgy) != -1 && gc.CheckAccess(totalX + 1, totalY))
		        return true;
	        if (IsInAviableArray(rgx - 1, rgy) != -1 && gc.CheckAccess(totalX - 1, totalY))
		        return true;
	        if (IsInAviableArray(rgx, rgy + 1) != -1 && gc.CheckAccess(totalX, totalY + 1))
		        return true;
	        if (IsInAviableArray(rgx, rgy - 1) != -1 && gc.CheckAccess(totalX, totalY - 1))
		        return true;

	        // Если рядом нет проходимых тайлов из регионов, то считаем тайл не достижимым.
	        return false;
        }

        /// <summary>
        /// Способствует быстрому поиску в массиве регионов координат.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        public int IsInAviableArray(int x, int y)
        {
            int pos;
            if (!RegionsSearch.TryGetValue(x*1000 + y, out pos))
                return -1;

            // The dictionary gives the region, and the scan of that region's index range confirms
            // the exact offset is listed there. The result is a region index, not a table index.
            for (int i = RegionsSteps[pos]; i < RegionsSteps[pos+1]; i++)
                if ((RegionsX[i] == x) && (RegionsY[i] == y))
                    return pos;
            return -1;
        }

        /// <summary>
        /// Возвращает координаты до следующей цели для робота. 
        /// Функция вызывается только в том случае, если у робота кончились задания, и мы решаем, что ему намазано работать.
        /// Если работы для робота не найдено, то возвращается null.
        /// </summary>
        /// <returns></returns>
        public MapPosition? GetJobForLazyRobot(MapPosition? robotPos)
        {
            // Returns null when regions are not built yet, when every region is reached, or when
            // no tile of the next region qualifies.
            if (!RegionsInit)
                return null;

            // Все регионы пройдены
            if (ReachedRegion == RegionsCount - 1)
                return null;

            // Candidates come only from the next unreached region, from RegionsSteps[ReachedRegion
            // + 1] up to but not including RegionsSteps[ReachedRegion + 2]. With ReachedRegion =
            // -1 that is only index 0, the node tile; with 0 it is indices 1..8.
            int offset = RegionsSteps[ReachedRegion + 1];
            int length = RegionsX.Length;
            // Если достигнуты не все регионы
            if (ReachedRegion + 2 < RegionsCount)
                length = RegionsSteps[ReachedRegion + 2];

            Random rnd = new Random();

            int bestI = -1;
            // Starts far below any score, so the first qualifying tile is always taken. The score
            // is minus the truncated distance to the robot, so nearer tiles win. Without a robot
            // position the score is a random 0..999.
            int bestDgr = -100000;
            int rPosY = 0, rPosX = 0;
            if (robotPos.HasValue)
            {
                // The robot position is made relative to the node so it can be compared with the
                // table offsets directly.
                rPosY = robotPos.Value.y - PosY;
                rPosX = robotPos.Value.x - PosX;
            }

            for (int i = offset; i < length; i++)
            {
                // Bounds are checked before Access and Owner are indexed below. A tile qualifies
                // only if it is passable, not owned by this team and marked available.
                if (gc.GameMap.CheckPosInBounds(RegionsX[i] + PosX, RegionsY[i] + PosY))
                {
                    // Получить степень нейтральности
                    int dgr;
                    if (robotPos.HasValue)
                    {
                        dgr = -(int)Math.Sqrt((RegionsX[i] - rPosX) * (RegionsX[i] - rPosX) + (RegionsY[i] - rPosY) * (RegionsY[i] - rPosY));
                    }
                    else
                        dgr = rnd.Next(0, 1000);

                    // вначале мы требуем, чтобы этот регион был пройдем только по тем тайлам, которые известны
                    if ((dgr > bestDgr) &&
                        (gc.GameMap.Access[RegionsX[i] + PosX, RegionsY[i] + PosY])
                        && (gc.GameMap.Owner[RegionsX[i] + PosX, RegionsY[i] + PosY] != Team)
                        && (RegionAviable[i]))
                    {
                        bestDgr = dgr;
                        bestI = i;
                    }
                }
            }

            if (bestI == -1)
                return null;
            else
                return new MapPosition(RegionsX[bestI] + PosX, RegionsY[bestI] + PosY);
        }

        /// <summary>
        /// По условию, все тайлы, по которым всё проходимо, являют доступными.
        /// Тогда если тайла следующего региона и является доступной, то устанавливаем регион, что этот
        /// регион достигнут.
        /// </summary>
        private void CheckNewRegions()
        {
            // Если регионы ещё не инициализированы, то пропускаем
            if (!RegionsInit)
                return;

            // Все регионы пройдены
            if (ReachedRegion == RegionsCount - 1)
                return;

            // Пробегаем по всем регионам
            for (int i = RegionsSteps[ReachedRegion + 1]; i < RegionsX.Length; i++)
            {
                // Если хоть какой-то тайл не осталавливается недостижимым, то дальше проверять ничего нельзя.
                if (RegionAviable[i])
                {
                    // RegionAviable[i] is true only for tiles that were in bounds when computed,
                    // or for the node's own tile, and that guards these direct reads. The scan
                    // stops at the first available, passable tile not owned by the team. Each time
                    // it passes the last index of the next region without stopping, ReachedRegion
                    // moves up by one, so one call can reach several regions. For example, with
                    // ReachedRegion 0, if none of indices 1..8 stops the scan, i = 8 raises it to
                    // 1 and the scan goes on into region 2.
                    if ((gc.GameMap.Access[RegionsX[i] + PosX, RegionsY[i] + PosY])
                        && (gc.GameMap.Owner[RegionsX[i] + PosX, RegionsY[i] + PosY] != Team))
                        break;
                }

                // Если присутствуем достигнуть ещё не совсем все регионы - то проверяем далее
                if (ReachedRegion + 1 != RegionsCount)
                {
                    // Если достигнуты все регионы - (+1 так как идём от [-1, ++1])
                    if (ReachedRegion + 2 == RegionsCount)
                    {
                        // Если мы дошли до конца - то регион достигнут
                        if (RegionsX.Length - 1 == i)
                            ReachedRegion++;
                    }
                    // Если регион не последний
                    else
                    {
                        // Если мы дошли до конца региона - то регион достигнут
                        if (RegionsSteps[ReachedRegion + 2] - 1 == i)
                            ReachedRegion++;
                    }
                }
                // Регионы закончились
                else
                    break;
            }
        }

        /// <summary>
        /// При установке пола (уронили мочку, упал да),
        /// Необходимо проверить, был ли с ним связан регион
        /// </summary>
        public void CheckRegions(int defX, int defY)
        {
            // Если ещё не был инициализирован регион (ничего тогда не подпишем)
            if (!RegionsInit)
                return;

            // A tile is ignored when no region is reached yet and the tile is not ours, when it
            // lies 15 or more tiles away, or when it matches no offset in the tables.
            byte owner = gc.GameMap.Owner[defX, defY];
            // Если вражий, и ещё не зачищали тайлы,
            if ((ReachedRegion == -1) && (owner != Team))
                return;

            // Если расстояние слишком большое
            int dist = (int)Math.Sqrt((defX - PosX) * (defX - PosX) + (defY - PosY) * (defY - PosY));
            if (dist >= 15)
                return;

            // Если эта точка вообще ни к какому региону непринадлежит
            int reg = IsInAviableArray((defX - PosX), (defY - PosY));
            // A lost tile in a reached region lowers ReachedRegion to just below that region:
            // ReachedRegion 5 with a lost tile in region 3 gives 2. A gained tile matters only in
            // the next region, which is then scanned again.
            if (reg == -1)
                return;

            // Если точка теперь ни к чему непринадлежит
            if (owner != Team)
            {
                // если точка принадлежит достигнутому региону
                if (reg <= ReachedRegion)
                {
                    // понижаем регион достижения
                    ReachedRegion = reg - 1;
                }
            }
            else
            {
                if (reg == ReachedRegion + 1)
                {
                    // Проверяем регионы на достигнутость
                    CheckNewRegions();
                }
            }
        }

        // Нужно раздеть все регионы, проходит по ним.
        internal void BuildingDestroyed(int PosX, int PosY)
        {
            // The parameters PosX and PosY are the building position and hide the node fields, so
            // the node position is read through this.
            int reg; 
            // 100 is above every region index, so any match replaces it.
            int min = 100;
            bool found = false;
            // Looks up the 3x3 tiles around the building; the lowest region among them sets where
            // the rebuild starts.
            for (int i = -1; i <= 1; i++)
                for (int j = -1; j <= 1; j++)
                {
                    if (RegionsSearch.TryGetValue((i + PosX - this.PosX) * 1000 + 
                        (j + PosY - this.PosY), out reg))
                    {
                        found = true;
                        if (reg < min)
                            min = reg;
                    }
                }

            if (found == false)
                return;

            // Regions below min keep their availability; a min of 0 is raised to 1 inside
            // RegionsInitF.
            RegionsInitF(min);

            // Regions from min upward may have changed, so progress drops to at most min - 1 and
            // is scanned again.
            ReachedRegion = Math.Min(ReachedRegion, min - 1);
            CheckNewRegions();
        }

        protected override void SectorRegister(int SectorX, int SectorY)
        {
            // Must stay the mirror of SectorRemove. MapObject pairs the two calls using the stored
            // sector indices.
            gc.GameMap.MapSectorsNodes[SectorX, SectorY].Add(this);
        }

        protected override void SectorRemove(int SectorX, int SectorY)
        {
            gc.GameMap.MapSectorsNodes[SectorX, SectorY].Remove(this);
        }

        protected override void RemoveFromMainCollection()
        {
        }
    }
}
