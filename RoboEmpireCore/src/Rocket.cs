using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Robo
{
    /// <summary>
    /// Класс ракеты
    /// </summary>
    public class Rocket : MapObjectTeam
    {
        /// <summary>
        /// Fractional position used for smooth drawing. The map position only gets the truncated
        /// integer part.
        /// </summary>
        float x, y;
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
            set { x = value; }
        }
        /// <summary>
        /// Анимационное местоположение по Y
        /// </summary>
        public float PosAnimY
        {
            get { return y; }
            set { y = value; }
        }
        /// <summary>
        /// Уничтожить
        /// </summary>
        public bool Destroyed;

        /// <summary>
        /// Конструктор
        /// </summary>
        public Rocket(GameCore gc, byte team, int idOwner, int idTarget, int rocketLevel)
            : base(gc, team)
        {
        }

        public void Update(float tm)
        {
            // The previous position is saved before the move so the heading can be derived from
            // the step.
            float oldx = x;
            float oldy = y;

            //тестовое

            x = 20 + (float)Math.Sin((double)Environment.TickCount / 800) * 10;
            y = 20 + (float)Math.Cos((double)Environment.TickCount / 800) * 10;

            if (Keyboard.GetState().IsKeyDown(Keys.X))
                ParticleSystem.Particles.Add(new Explosion(new Vector3(x, 0, y), 1, 0));
            if (Keyboard.GetState().IsKeyDown(Keys.C))
                ParticleSystem.Particles.Add(new Explosion(new Vector3(x, 0, y), 1, 1));
            if (Keyboard.GetState().IsKeyDown(Keys.V))
                ParticleSystem.Particles.Add(new Explosion(new Vector3(x, 0, y), 1, 2));

            // Truncation to int means the map cell only changes when x or y crosses a whole unit.
            PosSet((int)x, (int)y);


            // If there is no movement, rot keeps its last value instead of taking Atan2(0, 0).
            if ((oldx - x != 0) || (oldy - y != 0))
            {
                // The arguments are old minus new, so the angle follows the vector from the new
                // position back to the old one.
                rot = (float)Math.Atan2(oldx - x, oldy - y);
            }
        }
        #region перевод
        /// <summary>
        /// Rockets have their own sector table, MapSectorsRockets, separate from other map objects.
        /// </summary>
        protected override void SectorRegister(int SectorX, int SectorY)
        {
            gc.GameMap.MapSectorsRockets[SectorX, SectorY].Add(this);
        }


        protected override void SectorRemove(int SectorX, int SectorY)
        {
            gc.GameMap.MapSectorsRockets[SectorX, SectorY].Remove(this);
        }


        /// <summary>
        /// Removes the rocket from gc.rockets. Sector tables are handled by SectorRemove.
        /// </summary>
        protected override void RemoveFromMainCollection()
        {
            gc.rockets.Remove(this);
        } 
        #endregion
    }
}
