/*
 * Plays a timed three-image splash sequence, then hands control to the menu. Initialize sets a
 * start time, LoadContent loads the images and centers the first two, and Draw works out each
 * image's alpha from the milliseconds elapsed since that start. Update ends the intro after 12
 * seconds or when Space is pressed by setting the game state to Menu.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace RoboEmpire
{
    class GameIntro : IGameScreen
    {
        Texture2D intro1, intro2, intro3;
        int start;
        Vector2 pos;

        public void Initialize(RoboGame game)
        {
            // The 500 ms offset delays every fade; until then the elapsed time is negative and all
            // alphas clamp to 0.
            start = Environment.TickCount + 500;
        }

        public void LoadContent(ContentManager content)
        {
            intro1 = content.Load<Texture2D>(@"Content\intro");
            intro2 = content.Load<Texture2D>(@"Content\intro2");
            intro3 = content.Load<Texture2D>(@"Content\intro3");

            // The first two images share this centered position, which is based on intro1's size
            // only; intro3 is drawn at the origin instead.
            pos = new Vector2(RoboGame.width / 2 - intro1.Width / 2, RoboGame.height / 2 - intro1.Height / 2);
        }

        public void UnloadContent(ContentManager content)
        {
        }

        public void Update(GameTime gtime)
        {
            if (Environment.TickCount - start > 12000 || Keyboard.GetState().IsKeyDown(Keys.Space))
            {
                Program.xnaGame.state = GameState.Menu;
            }
        }

        public void Draw(SpriteBatch sb)
        {
            // Fade-ins at 8 ms per alpha step: intro1 is fully opaque 2040 ms after start, intro2
            // from 5000 ms (full at 7040), and intro3 from 10000 ms (full at 12040).
            byte c1 = (byte)MathHelper.Clamp((Environment.TickCount - start) / 8f, 0, 255);
            byte c2 = (byte)MathHelper.Clamp((Environment.TickCount - start - 5000) / 8f, 0, 255);
            byte c3 = (byte)MathHelper.Clamp((Environment.TickCount - start - 10000) / 8f, 0, 255);
            // Fade-outs subtract at the same rate: intro1 fades from 3000 ms and reaches 0 at
            // 5040, and intro2 fades from 8000 ms and reaches 0 at 10040.
            c1 = (byte)MathHelper.Clamp(c1 - Math.Max(0, (Environment.TickCount - start - 3000)) / 8f, 0, 255);
            c2 = (byte)MathHelper.Clamp(c2 - Math.Max(0, (Environment.TickCount - start - 8000)) / 8f, 0, 255);

            // NonPremultiplied blending lets the raw alpha in each tint color control the fade.
            sb.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied);
            sb.Draw(intro1, pos, new Color((byte)255, (byte)255, (byte)255, c1));
            sb.Draw(intro2, pos, new Color((byte)255, (byte)255, (byte)255, c2));
            sb.Draw(intro3, Vector2.Zero, new Color((byte)255, (byte)255, (byte)255, c3));
            sb.End();
        }
    }
}
