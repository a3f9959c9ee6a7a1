using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Robo
{
    /// <summary>
    /// Данные об апгрейдах роботов, в рамках игры.
    /// </summary>
    public struct UpgradeStruc
    {
        /// <summary>
        /// The flag only gives the constructor a signature; every field ends up at its default, the
        /// same as new UpgradeStruc().
        /// </summary>
        public UpgradeStruc(bool uselessVariable)
        {
            HandLeftType = UpgradeHandType.Nothing;
            HandRightType = UpgradeHandType.Nothing;
            HandLeftLevel = 0;
            HandRightLevel = 0;
            ArmorLevel = 0;
            MotorLevel = 0;
        }

        /// <summary>
        /// Тип апгрейда руки (для рук).
        /// </summary>
        public enum UpgradeHandType
        {
            Nothing,
            Rockets,
            MachineGun,
            EngineerKit
        }
        /// <summary>
        /// Уровень мотора робота.
        /// </summary>
        public int MotorLevel;
        /// <summary>
        /// Уровень брони робота.
        /// </summary>
        public int ArmorLevel;

        /// <summary>
        /// Уровень левой руки робота.
        /// </summary>
        public int HandLeftLevel;
        /// <summary>
        /// Тип левой руки.
        /// </summary>
        public UpgradeHandType HandLeftType;

        /// <summary>
        /// Уровень правой руки робота.
        /// </summary>
        public int HandRightLevel;
        /// <summary>
        /// Тип правой руой.
        /// </summary>
        public UpgradeHandType HandRightType;
    }


    /// <summary>
    /// Класс, описывающий постройки в игре.
    /// Вначале объявляется тип здания, потом устанавливается положение.
    /// </summary>
    public class Building : MapObjectTeam
    {
        /// <summary>
        /// Время, за которое должен появиться следующий робот.
        /// </summary>
        public const int RobotsToCreateTime = 6000;

        /// <summary>
        /// False until the first PosSet, when there is no old site to clear.
        /// </summary>
        private bool IsPosSet = false;
        /// <summary>
        /// Тип здания.
        /// </summary>
        public EnumBuildingType BuildingType;
        

        /// <summary>
        /// Вершина, в которую должны придти роботы, приходящие из этого здания.
        /// </summary>
        public Nodes.Node FinalNode;

        /// <summary>
        /// Создание здания определённого типа.
        /// </summary>
        /// <param name="gc"></param>
        /// <param name="team"></param>
        /// <param name="buildingType"></param>
        public Building(GameCore gc, byte team, EnumBuildingType buildingType)
            : base(gc, team)
        {
            Health = 1;
            BuildingType = buildingType;

            if (buildingType == EnumBuildingType.RobotFactory)
                _RobotsToCreate = 3;
            else
                _RobotsToCreate = 1;
        }

        /// <summary>
        /// Hides the base PosSet: a call through a MapObjectTeam reference skips planting and the
        /// FinalNode.
        /// </summary>
        public new void PosSet(int nx, int ny)
        {
            if (IsPosSet)
            {
                // Runs before base.PosSet so the old FinalNode and the footprint at the previous
                // PosX, PosY are removed.
                DeleteAllNodes();
                PlantBuilding(false);
            }
            base.PosSet(nx, ny);
            IsPosSet = true;

            PlantBuilding(true);

            // Each move puts a fresh FinalNode on the building itself, dropping any target set
            // earlier.
            FinalNode = new Nodes.Node(gc, Team);
            FinalNode.PosSet(PosX, PosY);
        }

        /// <summary>
        /// Ранит строение.
        /// </summary>
        /// <param name="tm"></param>
        /// <returns></returns>
        public bool InjureBuilding(float tm)
        {
            // 0.1 per unit of tm, so full health lasts a total tm of 10; returns true once
            // destroyed.
            Health = Math.Max(0, Health - tm * 0.1f);
            return (Health == 0);
        }

        /// <summary>
        /// Вылечивает строение.
        /// </summary>
        public void HealBuilding(float tm)
        {
            // A destroyed building is never healed back; healing adds 0.3 per unit of tm, capped
            // at 1.
            if (Health != 0)
                Health = Math.Min(1, Health + tm * 0.3f);
        }

        /// <summary>
        /// Масштабируемая прозрачность - изменяется со временем
        /// </summary>
        private float pOpacity = 1;

        /// <summary>
        /// Строительная (поставленная) прозрачность здания.
        /// </summary>
        public float Opacity
        {
            get
            {
                return Math.Min(1, pOpacity);
            }
        }

        /// <summary>
        /// Внутреннее состояния здания.
        /// Если Health = 0, то здание надо сносить.
        /// </summary>
        public float Health = 1.0f;

        /// <summary>
        /// Разместить строение на карте (ставит карте свойства доступности)
        /// или убрать его с карты.
        /// С конфликтами не связывается
        /// </summary>
        /// <param name="plant"></param>
        private void PlantBuilding(bool plant)
        {
            // The 3 by 3 core is made impassable while the 5 by 5 square is claimed for the team;
            // CheckIfPlaceCorrect keeps the 5 by 5 square in bounds.
            for (int i = -1; i <= 1; i++)
                for (int j = -1; j <= 1; j++)
                {
                    gc.GameMap.Access[PosX + i,
                        PosY + j] = !plant;
                }

            // Обозначаем здание роботами как своим
            if (plant)
            {
                for (int i = -2; i <= 2; i++)
                    for (int j = -2; j <= 2; j++)
                    {
                        gc.GameMap.OwnerSet(PosX + i, PosY + j, Team);
                    }
            }
            else
                gc.GameMap.BuildingDestroyed(PosX, PosY);
            
            // Просчет вершин графа для поиска пути
            gc.GameMap.PrepareMap();
        }

        public void DestroyBuilding()
        {
            Health = 0;
            PlantBuilding(false);
        }

        /// <summary>
        /// Проверить, что можно поставить здание.
        /// </summary>
        /// <returns></returns>
        public static bool CheckIfPlaceCorrect(GameCore gmc, int centerX, int centerY, byte team)
        {
            // Team 255 skips the limit, and its square must then be unowned ground.
            if (team != 255)
            {
                if (gmc.buildings[team].Count >= gmc.MaximumBuildingsPerTeam)
                    return false;
            }

            // Проверить, не выходит ли проверяемое здание за границы
            if (!gmc.GameMap.CheckPosInBounds(centerX - 2, centerY - 2))
                return false;
            // Together with the check above, the two opposite corners bound the whole 5 by 5
            // square.
            if (!gmc.GameMap.CheckPosInBounds(centerX + 2, centerY + 2))
                return false;

            // Все клетки должны быть своими, проходимыми и без минералов
            for (int i = -2; i <= 2; i++)
                for (int j = -2; j <= 2; j++)
                {
                    if (gmc.GameMap.Owner[centerX + i,
                        centerY + j] != team)
                        return false;
                    if (!gmc.GameMap.Access[centerX + i,
                        centerY + j])
                        return false;
                    if (gmc.GameMap.CheckForMinerals(centerX + i,
                        centerY + j))
                        return false;
                }
            return true;
        }

        #region RobotCreation

        /// <summary>
        /// Количество роботов, которые необходимо создать в этом здании
        /// </summary>
        private int _RobotsToCreate = 0;

        /// <summary>
        /// Количество роботов, которые необходимо создать в этом здании
        /// </summary>
        public int RobotsToCreate
        {
            get
            {
                return _RobotsToCreate;
            }
        }

        internal void RobotsToCreateAdd()
        {
            // From an empty queue the full 6000 wait starts over.
            if (RobotsToCreate == 0)
                _RobotsToCreateNextTime = RobotsToCreateTime;

            _RobotsToCreate++;
        }

        /// <summary>
        /// Время до создания следующего робота
        /// </summary>
        private int _RobotsToCreateNextTime = RobotsToCreateTime;


        public int PercentToCreate()
        {
            // E.g. 1500 left of 6000 gives 75; 0 left gives 100.
            return 100 - (int)(((float)_RobotsToCreateNextTime / RobotsToCreateTime * 100));
        }
        /// <summary>
        /// Время до создания следующего робота
        /// </summary>
        public int RobotsToCreateNextTime
        {
            get
            {
                return _RobotsToCreateNextTime;
            }
        }

        /// <summary>
        /// Стоимость создания робота с устновленными апгрейдами.
        /// </summary>
        public int RobotCost = GameCore.CostRobot;

        public UpgradeStruc u = new UpgradeStruc();

        public void CalcRobotCost()
        {
            // Indexed by level, so levels must be 0 to 4. E.g. armor 2 and motor 1 add 40 + 10 to
            // CostRobot.
            int[] cost = new int[5];
            cost[0] = 0;
            cost[1] = 10;
            cost[2] = 40;
            cost[3] = 100;
            cost[4] = 200;

            RobotCost = GameCore.CostRobot;
            RobotCost += cost[u.ArmorLevel];
            RobotCost += cost[u.HandLeftLevel];
            RobotCost += cost[u.HandRightLevel];
            RobotCost += cost[u.MotorLevel];
        }

        public void Update(float tm)
        {
            // Health 0 hides the building at once.
            if (Health == 0)
                pOpacity = 0;

            // Если есть роботы для создания
            if ((_RobotsToCreate != 0)
                && (gc.minerals[Team] >= RobotCost))
            {
                // The timer only runs while the team can afford RobotCost; the cost is paid when
                // the robot appears.
                _RobotsToCreateNextTime -= (int)tm;
                if (_RobotsToCreateNextTime <= 0)
                {
                    _RobotsToCreate--;
                    // After the last robot the timer stays at 0, so PercentToCreate reports 100.
                    if (_RobotsToCreate != 0)
                        _RobotsToCreateNextTime = RobotsToCreateTime;
                    else
                        _RobotsToCreateNextTime = 0;

                    // Уменьшить количество минералов
                    gc.minerals[Team] -= RobotCost;

                    // Выбрать случайную сторону которая будет открываться
                    Robot.EnumShowDirections showedDirection;
                    Random rnd = new Random();
                    // Factories draw 0..2 (left, right or upper exit); updaters always draw 0 and
                    // use the left exit.
                    switch (rnd.Next(0, BuildingType == EnumBuildingType.RobotFactory ? 3 : 1))
                    {
                        case 0:
                            showedDirection = Robot.EnumShowDirections.LeftExit;
                            break;
                        case 1:
                            showedDirection = Robot.EnumShowDirections.RightExit;
                            break;
                        case 2:
                            showedDirection = Robot.EnumShowDirections.UpperExit;
                            break;
                        default:
                            showedDirection = Robot.EnumShowDirections.BottomExit;
                            break;
                    }

                    // Создать робота и добавить его ко всем структурам
                    Robot newRobot = new Robot(gc, Team, showedDirection);
                    newRobot.BuildingIndex = UniqueIndex;
                    // UpgradeStruc is a struct, so the robot gets a copy; later changes to u do
                    // not reach it.
                    newRobot.u = u;
                    newRobot.UpgradesChangedConfiguration(RobotCost);
                    gc.robots[Team].Add(newRobot.UniqueIndex, newRobot);

                    // Поставить робота у выбранного выхода
                    switch (showedDirection)
                    {
                        case Robot.EnumShowDirections.LeftExit:
                            // Two cells from the center lies outside the blocked 3 by 3 core but
                            // inside the claimed square.
                            newRobot.PosSet(PosX - 2, PosY);
                            break;
                        case Robot.EnumShowDirections.RightExit:
                            newRobot.PosSet(PosX + 2, PosY);
                            break;
                        case Robot.EnumShowDirections.UpperExit:
                            newRobot.PosSet(PosX, PosY - 2);
                            break;
                        default:
                            newRobot.PosSet(PosX, PosY + 2);
                            break;
                    }
                }
            }
        }

        public override void Dispose()
        {
            // DestroyBuilding and DeleteAllNodes use PosX, PosY and FinalNode, so they run before
            // base.Dispose; PosSet must have run first, since FinalNode is set there.
            ParticleSystem.Particles.Add(new Explosion(new Vector3(PosX, 0, PosY), 1,
                0));
            DestroyBuilding();
            DeleteAllNodes();
            base.Dispose();
        }

        private void DeleteAllNodes()
        {
            FinalNode.Dispose();
        }

        #endregion

        /// <summary>
        /// Тип здания, которое можно создать на карте.
        /// </summary>
        public enum EnumBuildingType
        {
            /// <summary>
            /// Завод по производству роботов.
            /// </summary>
            RobotFactory,
            /// <summary>
            /// Строение, которое обнавляет роботов.
            /// </summary>
            RobotUpdater,
        };

        protected override void RemoveFromMainCollection()
        {
            gc.buildings[Team].Remove(UniqueIndex);
        }

        protected override void SectorRegister(int SectorX, int SectorY)
        {
            gc.GameMap.MapSectorsBuildings[SectorX, SectorY].Add(this);
        }


        protected override void SectorRemove(int SectorX, int SectorY)
        {
            gc.GameMap.MapSectorsBuildings[SectorX, SectorY].Remove(this);
        }
    }
}
