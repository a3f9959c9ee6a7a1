/*
 * Models one robot: stats derived from its upgrades, its health, and a per-tick state machine
 * driven by Update. Each Update first applies territory rules and death handling, which notifies
 * the owning building in gc.buildings. Then, unless manual control is on, it tries one combat or
 * repair action on nearby robots and buildings found through the map's sector lists. After that it
 * runs spawning, job fetching, path walking or slow decay. x/y hold the smooth animated position,
 * tx/ty the integer tile being walked to, and the sector overrides keep MapSectorsRobots filled
 * for other robots' scans.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Robo.Nodes;

namespace Robo
{
    /// <summary>
    /// Класс робота (нанимательный и представитель игрока в мире)
    /// </summary>
    public class Robot : MapObjectTeam
    {
        /// <summary>
        /// Направление появления
        /// </summary>
        public enum EnumShowDirections
        {
            /// <summary>
            /// Each exit sets the spawn slide offset in Update: UpperExit starts the robot 2 tiles
            /// along +Y from its tile, BottomExit −Y, LeftExit +X, RightExit −X.
            /// </summary>
            UpperExit,
            BottomExit,
            LeftExit,
            RightExit
        }
        /// <summary>
        /// Upgrade levels and hand types, read by UpgradesChangedConfiguration for stats and by
        /// Update to choose weapons; armor, speed and engskill only change when that method runs
        /// again.
        /// </summary>
        public UpgradeStruc u = new UpgradeStruc(true);
        /// <summary>
        /// Навык ремонта
        /// </summary>
        public float engskill;
        /// <summary>
        /// Бронь
        /// </summary>
        public float armor = 1;
        /// <summary>
        /// Скорость
        /// </summary>
        public float speed = 1;

        /// <summary>
        /// Shared by every robot; drives the shot-delay jitter, the gun-or-rocket coin toss and the
        /// one-in-ten job query.
        /// </summary>
        private static Random rnd = new System.Random();

        public int cost;

        /// <summary>
        /// Для обновления улучшений
        /// </summary>
        /// <param name="cost">Стоимость</param>
        public void UpgradesChangedConfiguration(int cost)
        {
            this.cost = cost;
            // Armor is a damage multiplier used by InjureRobot, so lower is tougher: ArmorLevel 3
            // gives 0.7, letting 70% of each hit through.
            armor = 1f - 0.1f * u.ArmorLevel;
            // Armor and each hand's level slow the robot while the motor speeds it up, e.g.
            // ArmorLevel 2, both hands level 1, MotorLevel 3 gives 1 − 0.08 − 0.02 − 0.02 + 0.3 =
            // 1.18.
            speed = 1f - u.ArmorLevel * 0.04f;
            speed -= u.HandLeftLevel * 0.02f;
            speed -= u.HandRightLevel * 0.02f;
            speed += u.MotorLevel * 0.1f;
            // Reset before summing so repeated calls don't accumulate; each EngineerKit hand adds
            // 0.5·level/4, e.g. level 2 adds 0.25, and the total is both the heal and the melee
            // damage per action.
            engskill = 0;
            if (u.HandLeftType == UpgradeStruc.UpgradeHandType.EngineerKit)
            {
                engskill += 0.5f * (u.HandLeftLevel / 4f);
            }
            if (u.HandRightType == UpgradeStruc.UpgradeHandType.EngineerKit)
            {
                engskill += 0.5f * (u.HandRightLevel / 4f);
            }
        }
        /// <summary>
        /// Update runs one branch per state: HouseMoving slides out of the building, NoJob asks the
        /// building for a target, Moving walks walkPath, and WithoutBuildingAndJob loses
        /// elapsed/3000 health per call before armor, since tm already holds elapsed·speed/500.
        /// </summary>
        private enum thinkStateEnum
        {
            NoJob,
            Moving,
            HouseMoving,
            WithoutBuildingAndJob
        }
        /// <summary>
        /// Мертвый или живой
        /// </summary>
        public bool Alive = true;
        /// <summary>
        /// Key of the owning building in gc.buildings[Team]; Update asks it for jobs and, on death,
        /// to queue a replacement, and a missing key sends the robot to WithoutBuildingAndJob.
        /// </summary>
        public int BuildingIndex;
        /// <summary>
        /// Fractional position used for stepping and drawing; the grid position passed to
        /// base.PosSet is its truncation.
        /// </summary>
        private float x, y;
        /// <summary>
        /// Целевое местоположение
        /// </summary>
        protected int tx, ty;
        /// <summary>
        /// здоровье
        /// </summary>
        public float Health;
        /// <summary>
        /// Fade value behind Opacity; set to 0 at death.
        /// </summary>
        private float pOpacity = 1;
        /// <summary>
        /// Поворот для анимации
        /// </summary>
        public float rot;

        /// <summary>
        /// Анимационное местоположение по X
        /// </summary>
        public float PosAnimX
        {
            get { return x; }
            // Also moves the walk target to the truncated value, so the Moving branch treats the
            // robot as already at its waypoint instead of sliding back.
            set { x = value; tx = (int)x; }
        }
        /// <summary>
        /// Анимационное местоположение по Y
        /// </summary>
        public float PosAnimY
        {
            get { return y; }
            set { y = value; ty = (int)y; }
        }
        /// <summary>
        /// Установить местоположение
        /// </summary>
        public new void PosSet(int x, int y)
        {
            // Hides the base method so the animated position and walk target jump together with
            // the tile; without resetting tx/ty the Moving branch would walk back toward the old
            // target.
            this.x = x;
            this.y = y;
            tx = x;
            ty = y;
            base.PosSet(x, y);
            // A spawning robot is drawn offset from its tile, so Update(0) recomputes that offset
            // from the new tile at once instead of on the next tick.
            if (thinkState == thinkStateEnum.HouseMoving)
                Update(0);
        }
        /// <summary>
        /// Времени до выстрела
        /// </summary>
        protected float timeToShot;

        /// <summary>
        /// Ручное управление
        /// </summary>
        private bool Manual;
        /// <summary>
        /// Состояние логики робота
        /// </summary>
        private thinkStateEnum thinkState;
        /// <summary>
        /// Направление появления
        /// </summary>
        private EnumShowDirections showDirection;
        /// <summary>
        /// Фаза появления
        /// </summary>
        private float showDirectionPhase;

        /// <summary>
        /// Решение по ручному управлению
        /// </summary>
        public bool ManualControl
        {
            get { return Manual; }
            set { Manual = value; }
        }
        /// <summary>
        /// Массив координат пути нахождения
        /// </summary>
        private MapPosition[] walkPath;
        /// <summary>
        /// Указывает текущий шаг к пути
        /// </summary>
        private int walkPathPos;
        /// <summary>
        /// Непрозрачность
        /// </summary>
        public float Opacity
        {
            get
            {
                return Math.Min(1, pOpacity);
            }
        }
        /// <summary>
        /// Нанести урон
        /// </summary>
        /// <param name="tm">Урон</param>
        /// <returns>если 0 - погиб</returns>
        public bool InjureRobot(float tm)
        {
            //сколько урона нанести с учетом брони
            Health = Math.Max(0, Health - tm * armor);
            // True when health has reached zero; Update marks the robot dead on its next call.
            return Health == 0;
        }
        /// <summary>
        /// Robots already at zero health are not revived, even before Update marks them dead;
        /// healing caps at full health 1.
        /// </summary>
        public void HealRobot(float tm) { if ((Alive) && (Health != 0)) Health = Math.Min(1, Health + tm); }
        /// <summary>
        /// Конструктор
        /// </summary>
        public Robot(GameCore gc, byte team, EnumShowDirections showDirection)
            : base(gc, team)
        {
            // Starts at full health in the spawn slide with phase 1, i.e. two tiles out on the
            // exit side.
            Health = 1;
            thinkState = thinkStateEnum.HouseMoving;
            this.showDirection = showDirection;
            showDirectionPhase = 1;
        }

        /// <summary>
        /// Обновляет робота
        /// </summary>
        public void Update(float tm)
        {
            // Old position is kept to derive the facing angle after movement.
            float oldx = x;
            float oldy = y;
            // Raw elapsed time drives the health drain and shot timer: outside the team's area
            // health drops by elapsed/3, so any elapsed value of 3 or more empties full health in
            // one call, while inside it an accessible tile not yet owned by the team is captured.
            float elapsed = tm;
            // Converts elapsed time into tiles moved: at speed 1, 500 elapsed units move one tile,
            // e.g. elapsed 16 gives 0.032.
            tm *= (speed / 500);

            //если находится вне своих владений, погибает
            if ((!gc.GameMap.CheckNearOwner(PosX, PosY, pTeam)) && (Alive))
                Health = Math.Max(0, Health - elapsed / 3);
            else
                if ((gc.GameMap.Owner[PosX, PosY] != Team) && (gc.GameMap.Access[PosX, PosY]))
                    gc.GameMap.OwnerSet(PosX, PosY, Team);

            // Runs once because Alive is cleared: spawn an explosion, ask the owning building for
            // a replacement if it still exists, hide the robot and skip the rest of this call.
            if ((Health == 0) && (Alive))
            {
                //уничтожить
                ParticleSystem.Particles.Add(new Explosion(new Vector3(PosX, 0, PosY), 1, 1));
                if (gc.buildings[Team].ContainsKey(BuildingIndex))
                    gc.buildings[Team][BuildingIndex].RobotsToCreateAdd();
                pOpacity = 0;
                Alive = false;
                return;
            }
            else
                if (Health == 0)
                    pOpacity = Math.Max(0, pOpacity - elapsed / 3);

            //Если робот под управлением
            if ((!Manual) && (Alive))
            {
                // Manual and dead robots skip everything from here on. The new delay of 1000 to
                // 1500 stays when no target acts, while a weapon hit replaces it with its reload
                // time.
                timeToShot -= elapsed;
                if (timeToShot <= 0)
                {
                    timeToShot = 1000 + ((float)rnd.NextDouble() * 500);
                    //попытаться дотянуться до цели
                    foreach (MapPosition d in gc.GameMap.GetVisibleSectors(((PosX)), ((PosY)), 16, 16))
                        foreach (Robot b in gc.GameMap.MapSectorsRobots[d.x, d.y])
                            if ((b.Alive) && (b.Health > 0) && (b != this))
                            {
                                // Distance is truncated, so dist < 2 covers anything closer than
                                // two tiles, e.g. a diagonal neighbour at 1.41 counts as 1.
                                int dist = (int)Math.Sqrt(Math.Pow((b.PosX - PosX), 2) + Math.Pow((b.PosY - PosY), 2));
                                if (dist <= 8)
                                {
                                    // Engineer kits act only on adjacent targets below full
                                    // health: allies are healed, enemies take engskill damage, and
                                    // a full-health enemy falls through to the weapon check; sound
                                    // errors are swallowed so the action still counts.
                                    if ((dist < 2) && (engskill > 0) && (b.Team == Team) && (b.Health != 1))
                                    {
                                        b.HealRobot(engskill);
                                        try
                                        {
                                            gc.SoundEff.Add(new MapPosition(PosX, PosY), "repair");
                                        }
                                        catch { }
                                        return;
                                    }

                                    if ((dist < 2) && (engskill > 0) && (b.Team != Team) && (b.Health != 1))
                                    {
                                        b.InjureRobot(engskill);
                                        try
                                        {
                                            gc.SoundEff.Add(new MapPosition(PosX, PosY), "repair");
                                        }
                                        catch { }
                                        return;
                                    }

                                    if (b.Team != Team)
                                    {
                                        // Weapon strength is the summed level of hands holding
                                        // each type; with one gun hand and one rocket hand, a coin
                                        // toss keeps only one type for this shot.
                                        int guns = 0;
                                        if (u.HandLeftType == UpgradeStruc.UpgradeHandType.MachineGun)
                                            guns += u.HandLeftLevel;
                                        if (u.HandRightType == UpgradeStruc.UpgradeHandType.MachineGun)
                                            guns += u.HandRightLevel;
                                        int rakets = 0;
                                        if (u.HandLeftType == UpgradeStruc.UpgradeHandType.Rockets)
                                            rakets += u.HandLeftLevel;
                                        if (u.HandRightType == UpgradeStruc.UpgradeHandType.Rockets)
                                            rakets += u.HandRightLevel;
                                        if ((guns > 0) && (rakets > 0))
                                        {
                                            if (rnd.NextDouble() < 0.5)
                                                guns = 0;
                                            else
                                                rakets = 0;
                                        }
                                        if (guns > 0)
                                        {
                                            // Guns deal 0.05 per level before the target's armor,
                                            // e.g. two level-2 gun hands give 0.2; the sound is
                                            // gun1 below total 3 and gun2 from 3 up.
                                            b.InjureRobot(guns * 0.05f);
                                            try
                                            {
                                                gc.SoundEff.Add(new MapPosition(PosX, PosY), string.Format("gun{0}", guns < 3 ? 1 : 2));
                                            }
                                            catch { }
                                            // Reload uses the left hand's level if it holds a
                                            // machine gun, otherwise the right hand's: level 4
                                            // gives 2000 − 1500 = 500.
                                            timeToShot = (2000) - (u.HandLeftType == UpgradeStruc.UpgradeHandType.MachineGun ? u.HandLeftLevel : u.HandRightLevel) * 375;
                                            return;
                                        }
                                        else
                                            if (rakets > 0)
                                            {
                                                // Rockets hit twice as hard per level as guns, 0.1
                                                // each before armor.
                                                b.InjureRobot(rakets * 0.1f);
                                                try
                                                {
                                                    gc.SoundEff.Add(new MapPosition(PosX, PosY), string.Format("explosion"));
                                                }
                                                catch { }
                                                // Rocket reload shrinks about half as fast per
                                                // level: level 4 gives 2000 − 748 = 1252.
                                                timeToShot = (2000) - (u.HandLeftType == UpgradeStruc.UpgradeHandType.Rockets ? u.HandLeftLevel : u.HandRightLevel) * 187;
                                                return;
                                            }
                                    }
                                }
                            }
                    // Buildings are reached only when no robot action was taken, with range 9
                    // instead of 8; the rules mirror the robot scan using the building's own heal
                    // and injure methods.
                    foreach (MapPosition d in gc.GameMap.GetVisibleSectors(((PosX)), ((PosY)), 16, 16))
                        foreach (Building b in gc.GameMap.MapSectorsBuildings[d.x, d.y])
                        {
                            if (b.Health > 0)
                            {
                                int dist = (int)Math.Sqrt(Math.Pow((b.PosX - PosX), 2) + Math.Pow((b.PosY - PosY), 2));
                                if (dist <= 9)
                                {
                                    if ((dist < 2) && (engskill > 0) && (b.Team == Team) && (b.Health != 1))
                                    {
                                        b.HealBuilding(engskill);
                                        try
                                        {
                                            gc.SoundEff.Add(new MapPosition(PosX, PosY), "repair");
                                        }
                                        catch { }
                                        return;
                                    }

                                    if ((dist < 2) && (engskill > 0) && (b.Team != Team) && (b.Health != 1))
                                    {
                                        b.InjureBuilding(engskill);
                                        try
                                        {
                                            gc.SoundEff.Add(new MapPosition(PosX, PosY), "repair");
                                        }
                                        catch { }
                                        return;
                                    }

                                    if (b.Team != Team)
                                    {
                                        int guns = 0;
                                        if (u.HandLeftType == UpgradeStruc.UpgradeHandType.MachineGun)
                                            guns += u.HandLeftLevel;
                                        if (u.HandRightType == UpgradeStruc.UpgradeHandType.MachineGun)
                                            guns += u.HandRightLevel;
                                        int rakets = 0;
                                        if (u.HandLeftType == UpgradeStruc.UpgradeHandType.Rockets)
                                            rakets += u.HandLeftLevel;
                                        if (u.HandRightType == UpgradeStruc.UpgradeHandType.Rockets)
                                            rakets += u.HandRightLevel;
                                        if ((guns > 0) && (rakets > 0))
                                        {
                                            if (rnd.NextDouble() < 0.5)
                                                guns = 0;
                                            else
                                                rakets = 0;
                                        }
                                        if (guns > 0)
                                        {
                                            b.InjureBuilding(guns * 0.05f);
                                            try
                                            {
                                                gc.SoundEff.Add(new MapPosition(PosX, PosY), string.Format("gun{0}", guns < 3 ? 1 : 2));
                                            }
                                            catch { }
                                            timeToShot = (2000) - (u.HandLeftType == UpgradeStruc.UpgradeHandType.MachineGun ? u.HandLeftLevel : u.HandRightLevel) * 375;
                                            return;
                                        }
                                        else
                                            if (rakets > 0)
                                            {
                                                b.InjureBuilding(rakets * 0.1f);
                                                try
                                                {
                                                    gc.SoundEff.Add(new MapPosition(PosX, PosY), string.Format("explosion"));
                                                }
                                                catch { }
                                                timeToShot = (2000) - (u.HandLeftType == UpgradeStruc.UpgradeHandType.Rockets ? u.HandLeftLevel : u.HandRightLevel) * 187;
                                                return;
                                            }
                                    }
                                }
                            }
                        }
                }

                //Забрать работу
                if (thinkState == thinkStateEnum.NoJob)
                    if (gc.buildings[Team].ContainsKey(BuildingIndex))
                    {
                        // The owning building's FinalNode hands out work targets.
                        Node d = (gc.buildings[Team][BuildingIndex].FinalNode);

                        MapPosition? job;

                        // On average one query in ten passes null instead of the robot's tile; the
                        // other nine pass the current position.
                        if (rnd.Next(0, 10) == 0)
                            job = d.GetJobForLazyRobot(null);
                        else
                            job = d.GetJobForLazyRobot(new MapPosition(PosX, PosY));

                        if (job != null)
                        {
                            this.walkPathPos = 0;
                            // With no path the robot stays in NoJob and asks again on the next
                            // call.
                            this.walkPath = gc.GameMap.FindPath(new MapPosition(PosX, PosY), (MapPosition)job);
                            if (this.walkPath != null)
                                thinkState = thinkStateEnum.Moving;
                        }

                    }
                    else
                        thinkState = thinkStateEnum.WithoutBuildingAndJob;
                else
                    if (thinkState == thinkStateEnum.Moving)
                    {
                        //движение робота к цели, обработка останвки у цели
                        if (tx != x)
                            if (tx > x)
                            {
                                // Each axis steps on its own by tm and is clamped at the target,
                                // so diagonal moves cover both axes at once and never overshoot,
                                // e.g. x 3.98, tx 4, tm 0.032 ends exactly at 4.
                                x += tm;
                                if (x > tx) x = tx;
                            }
                            else
                            {
                                x -= tm;
                                if (x < tx) x = tx;
                            }

                        if (ty != y)
                            if (ty > y)
                            {
                                y += tm;
                                if (y > ty) y = ty;
                            }
                            else
                            {
                                y -= tm;
                                if (y < ty) y = ty;
                            }

                        // Exact float equality holds because of the clamps above.
                        if ((ty == y) && (tx == x))
                        {
                            //конец пути
                            walkPathPos++;
                            // After the last waypoint the robot claims the destination tile and
                            // returns to NoJob for its next job.
                            if (walkPathPos >= walkPath.Length)
                            {
                                walkPath = null;
                                walkPathPos = 0;
                                thinkState = thinkStateEnum.NoJob;

                                //захват территории
                                gc.GameMap.OwnerSet(tx, ty, Team);
                            }
                            else
                            {
                                // Load the next waypoint as the new integer target.
                                tx = walkPath[walkPathPos].x;
                                ty = walkPath[walkPathPos].y;
                            }
                        }

                        // Calls the base method, not the hiding PosSet, so the grid tile follows
                        // the truncated position without resetting x, y, tx and ty.
                        base.PosSet((int)x, (int)y);

                    }
                    else
                        if (thinkState == thinkStateEnum.WithoutBuildingAndJob)
                        {
                            //без здания - постепенно погибает
                            InjureRobot(500 * tm / speed / 3000);
                        }
                        else
                            if (thinkState == thinkStateEnum.HouseMoving)
                            {
                                //анимация появление в доме
                                Vector2 v;
                                switch (showDirection)
                                {
                                    case EnumShowDirections.UpperExit:
                                        v = new Vector2(0, 2);
                                        break;
                                    case EnumShowDirections.BottomExit:
                                        v = new Vector2(0, -2);
                                        break;
                                    case EnumShowDirections.LeftExit:
                                        v = new Vector2(2, 0);
                                        break;
                                    case EnumShowDirections.RightExit:
                                        v = new Vector2(-2, 0);
                                        break;
                                    default:
                                        v = Vector2.Zero;
                                        break;
                                }
                                // Position is the tile plus the exit offset scaled by phase,
                                // sliding from 2 tiles away onto the tile; at speed 1 phase drops
                                // by elapsed/1000, finishing after 1000 elapsed units.
                                x = PosX + v.X * showDirectionPhase;
                                y = PosY + v.Y * showDirectionPhase;
                                showDirectionPhase -= tm / 2;
                                // Clamp at zero and hand over to job seeking.
                                if (showDirectionPhase < 0)
                                {
                                    showDirectionPhase = 0;
                                    thinkState = thinkStateEnum.NoJob;
                                }
                            }

                //всегда рассчитывать направление взгляда
                if ((oldx - x != 0) || (oldy - y != 0))
                {
                    // Atan2(dx, dy) measures the heading from the +Y axis toward +X.
                    float r = (float)Math.Atan2(x - oldx, y - oldy);
                    // Keeps between 50% and 100% of the old angle, e.g. tm 0.032 keeps 90.4%, so
                    // turning eases in over several calls.
                    float oldRotWeight = 1 - Math.Min(0.5f, tm * 3);
                    // When the angles are more than π apart, the target is shifted by 2π so the
                    // blend turns the short way, e.g. rot 6.0 and r 0.2 blends toward 6.48 instead
                    // of back through π.
                    if (rot - r > Math.PI) rot = rot * oldRotWeight + (2 * (float)Math.PI + r) * (1 - oldRotWeight); else
                        if (r - rot > Math.PI) rot = rot * oldRotWeight + (r - 2 * (float)Math.PI) * (1 - oldRotWeight); else
                            rot = rot * oldRotWeight + r * (1 - oldRotWeight);

                    // Wrap back into 0..2π so the short-way test stays valid on later calls.
                    if (rot > 2 * Math.PI) rot = rot - (2 * (float)Math.PI);
                    if (rot < 0) rot = rot + (2 * (float)Math.PI);

                }

            }
        }
        #region перевод
        /// <summary>
        /// Keeps MapSectorsRobots in step with this robot's sector; other robots' combat scans read
        /// it.
        /// </summary>
        protected override void SectorRegister(int SectorX, int SectorY)
        {
            gc.GameMap.MapSectorsRobots[SectorX, SectorY].Add(this);
        }


        protected override void SectorRemove(int SectorX, int SectorY)
        {
            gc.GameMap.MapSectorsRobots[SectorX, SectorY].Remove(this);
        }


        /// <summary>
        /// Removes the robot from its team's collection by UniqueIndex.
        /// </summary>
        protected override void RemoveFromMainCollection()
        {
            gc.robots[Team].Remove(UniqueIndex);
        }
        #endregion
    }
}
