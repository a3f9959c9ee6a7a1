/*
 * Emits smoke as a fixed pool of intensity sprites: Update recycles expired sprites at Start with
 * a jittered velocity, and Draw projects live ones to screen as squares that grow and fade with
 * age. Every ttl starts at zero, so sprites appear gradually as the spawn budget builds.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Robo
{
    /// <summary>
    /// Анимация дыма для тестовой анимации
    /// </summary>
    public class Smoke : ParticleSystem
    {
        public static Texture2D smoke;
        Vector3 Start;
        Vector3 Speed;
        Color color;
        int spriteTtl;

        private struct SmokeSprite
        {
            public Vector3 position;
            public Vector3 speed;
            public int ttl;
        }
        SmokeSprite[] sprites;

        public Smoke(Vector3 startPos, Vector3 sprSpeed, int intensity, int ttl, Color clr)
        {
            sprites = new SmokeSprite[intensity];
            spriteTtl = ttl;
            color = clr;
            Start = startPos;
            Speed = sprSpeed;
        }
        float created = 0;
        public override void Update(GameTime gt)
        {
            // The spawn budget grows 0.005 per millisecond, about one sprite per 200 ms; more than
            // 1 must be banked before a sprite is recycled, and each recycle spends 1.
            created += gt.ElapsedGameTime.Milliseconds * 0.005f;
            for (int i = 0; i < sprites.Length; i++)
            {
                if (sprites[i].ttl <= 0)
                {
                    if (created > 1)
                    {
                        sprites[i].ttl = spriteTtl;
                        sprites[i].position = Start;
                        sprites[i].speed = this.Speed;
                        // X and Z speed become 90% of the base plus up to 20% of its length, e.g.
                        // Speed (1,0,0) gives X 0.9 to 1.1 and Z 0 to 0.2; Y is kept.
                        sprites[i].speed.X = (float)rnd.NextDouble() * (Speed.Length() * 0.2f) + Speed.X * 0.9f;
                        sprites[i].speed.Z = (float)rnd.NextDouble() * (Speed.Length() * 0.2f) + Speed.Z * 0.9f;
                        created--;
                    }
                }
                else
                {
                    //обновляем по времени t, которое прошло
                    sprites[i].ttl -= gt.ElapsedGameTime.Milliseconds;
                    // Position moves by speed once per call regardless of elapsed time, while ttl
                    // counts down in milliseconds.
                    sprites[i].position += sprites[i].speed;
                }
            }
        }
        public override void Draw(SpriteBatch sb)
        {
            sb.Begin();
            for (int i = 0; i < sprites.Length; i++)
                if (sprites[i].ttl > 0)
                {
                    Vector3 posn = graphicsDevice.Viewport.Project(sprites[i].position, proj, view, world);
                    // Only the projected top-left corner is tested against a fixed 800×600 screen.
                    if ((posn.X >= 0) && (posn.Y >= 0) && (posn.X < 800) && (posn.Y < 600))
                    {
                        // Size grows from 16 px at birth to 144 at expiry, so alpha 192 − size/2
                        // falls from 184 to 120.
                        float size = (16 + (1 - ((float)sprites[i].ttl / spriteTtl)) * 128);
                        sb.Draw(smoke, new Rectangle((int)posn.X, (int)posn.Y, (int)size, (int)size),
                            new Color(color.R, color.G, color.B, (byte)((192) - ((byte)size / 2))));
                    }
                }
            sb.End();
        }
    }
}
