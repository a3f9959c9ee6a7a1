/*
 * Computes looping animation values from the system tick counter alone, so callers keep no state;
 * seed shifts the phase in radians.
 */
using Microsoft.Xna.Framework.Graphics;
using System;

namespace RoboEmpireCore
{
    /// <summary>
    /// Таймерные анимации в игре
    /// </summary>
    public class Anim
    {
        public static float Sin(int seed, int interval, float min, float max)
        {
            // One full cycle takes 2·interval ticks; (sin+1)/2 maps the wave onto min..max.
            return (float)(Math.Sin((Math.PI * 2.0) * (Environment.TickCount) / interval / 2.0 + seed) + 1.0) * (max - min) / 2f + min;
        }
        public static float Cos(int seed, int interval, float min, float max)
        {
            return (float)(Math.Cos((Math.PI * 2.0) * (Environment.TickCount) / interval / 2.0 + seed) + 1.0) * (max - min) / 2f + min;
        }
        public static float Jumping(int seed, int interval, float min, float max)
        {
            // Absolute value of d·sin with d = max − min, so the value bounces from min up to max
            // and back.
            return (min + Math.Abs(Sin(seed, interval, -(max - min), max - min)));
        }
    }
}
