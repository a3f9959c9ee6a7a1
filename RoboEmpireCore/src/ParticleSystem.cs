/*
 * Short-lived visual effects. The static camera matrices, graphics device and shake value are
 * shared by every effect. The static Particles list holds the live ones. The base Update removes
 * an effect from that list once it is older than Ttl milliseconds, where a Ttl of 0 means it never
 * expires. An explosion sends five smoke sprites outward evenly in the XZ plane. Near the camera
 * target it adds screen shake and a sound name. Its sprites are drawn additively, growing,
 * rotating and fading over their lifetime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Robo
{
    public abstract class ParticleSystem
    {
        public static Matrix world;
        public static Matrix view;
        public static Matrix proj;
        public static Vector3 lookAt;
        public static GraphicsDevice graphicsDevice;
        public static float earthShake = 0;

        public int ElapsedTime
        {
            get
            {
                // Age in milliseconds, measured from the tick count at construction.
                return System.Environment.TickCount - StartTime;
            }
        }
        public int StartTime = System.Environment.TickCount;
        public int Ttl = 0;
        public string Sound = "";

        public static Random rnd = new Random();

        protected ParticleSystem()
        {
        }

        public virtual void Update(GameTime gt)
        {
            // Ttl 0 disables expiry.
            if (Ttl != 0 && ElapsedTime > Ttl)
            {
                Particles.Remove(this);
            }
        }

        public abstract void Draw(SpriteBatch sb);

        public static List<ParticleSystem> Particles = new List<ParticleSystem>();
    }


    public class Explosion : ParticleSystem
    {
        public static Texture2D explosion;
        Vector3 Start;
        float Speed;
        float shakeIntensity;
        SmokeSprite[] sprites;
        int size = 0;

        public Explosion(Vector3 startPos, float explSpeed, int size)
            : base()
        {
            this.size = size;
            sprites = new SmokeSprite[5];
            Start = startPos;
            Speed = explSpeed;
            // Larger explosions live shorter: size 0 lasts 1000 ms and size 2 lasts 300 ms.
            Ttl = 1000-size*350;
            float dist = Vector3.Distance(startPos, lookAt);
            // Only explosions within 10 units of lookAt shake or make sound. Intensity falls
            // linearly with distance and with size: at distance 5 and size 0 it is 0.5 / 3, about
            // 0.17.
            if (dist < 10)
            {
                shakeIntensity = ((1 - dist / 10) / (size*1.3f +3));
            }
            if (dist < 10)
            {
                Sound = "explosion";
            }

            for (int i = 0; i < sprites.Length; i++)
            {
                sprites[i].position = startPos;
                // The five directions are a fifth of a full turn (72 degrees) apart.
                sprites[i].directionSin = (float)Math.Sin((float)i / sprites.Length * Microsoft.Xna.Framework.MathHelper.TwoPi);
                sprites[i].directionCos = (float)Math.Cos((float)i / sprites.Length * Microsoft.Xna.Framework.MathHelper.TwoPi);
            }
        }

        public override void Update(GameTime gt)
        {
            for (int i = 0; i < sprites.Length; i++)
            {
                // Uses the millisecond component of the elapsed time, so Speed is in units per
                // second.
                sprites[i].position.X += gt.ElapsedGameTime.Milliseconds * 0.001f * Speed * sprites[i].directionSin;
                sprites[i].position.Z += gt.ElapsedGameTime.Milliseconds * 0.001f * Speed * sprites[i].directionCos;
            }
            // Adds a sine oscillation whose amplitude falls linearly to zero over the effect's
            // life to the shared earthShake value.
            earthShake += shakeIntensity * (1 - (float)ElapsedTime / Ttl) * (float)Math.Sin(ElapsedTime * 0.06f);
            base.Update(gt);
        }

        public override void Draw(SpriteBatch sb)
        {
            sb.Begin(SpriteSortMode.Deferred, BlendState.Additive);
            for (int i = 0; i < sprites.Length; i++)
            {
                // Projects each sprite to screen space and skips any that land outside the
                // viewport.
                Vector3 pos2 = graphicsDevice.Viewport.Project(sprites[i].position, proj, view, world);
                if (pos2.X < 0 || pos2.Y < 0 || pos2.X >= graphicsDevice.Viewport.Width || pos2.Y >= graphicsDevice.Viewport.Height) continue;
                // Screen size grows with the square root of the life fraction and is divided by 3
                // * size + 1. For size 0 it goes from 16 to 528 pixels. col = 176 - scale / 3 then
                // falls from about 170 to 0. At a quarter of the lifetime, scale is 272, col is 85
                // and colC is capped at 255.
                float scale = (16 + (float)Math.Sqrt(((float)ElapsedTime / Ttl)) * 512) / (size * 3 + 1);
                byte col = (byte)(176 - scale / 3);
                byte colC = (byte)(Math.Min(col * 4, 255 ));
                // The 200x200 source is scaled by scale / 200 around its centre (100,100), so its
                // on-screen width equals scale. It rotates by its life fraction in radians.
                sb.Draw(explosion, new Vector2((int)pos2.X, (int)pos2.Y),
                    new Rectangle(0, 0, 200, 200), new Color(colC, colC, colC, col)
                    , ((float)ElapsedTime / Ttl),
                    new Vector2(100), scale / 200f, SpriteEffects.None, 0);
            }
            sb.End();
        }

        private struct SmokeSprite
        {
            public Vector3 position;
            public float directionSin;
            public float directionCos;
        }
    }
}
