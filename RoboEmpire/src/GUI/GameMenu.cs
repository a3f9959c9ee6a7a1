/*
 * Runs the keyboard-driven main menu: four rows for a new game, the player count, the map size and
 * quitting. Update compares this frame's keyboard state with the one kept from the previous frame,
 * so a held key acts once. Up and Down move the highlight, Left and Right change the value in the
 * highlighted row, and Enter or Escape start the game or exit. The chosen values live in static
 * fields, so every menu instance shares them. Draw needs the fonts that LoadContent loads, and
 * Update needs the game handed to Initialize.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace RoboEmpire
{
    class GameMenu : IGameScreen
    {
        /// <summary>
        /// Left and Right only toggle this between 2 and 3.
        /// </summary>
        public static int PlayersCount = 2;
        /// <summary>
        /// Left and Right only ever set this to a value from MapSizes. If it holds a value outside
        /// that list, IndexOf returns -1, so a press of Right gives (-1 + 1 + 3) % 3 = 0, which is
        /// 100.
        /// </summary>
        public static int MapSize = 100;
        /// <summary>
        /// These are static and stay null until LoadContent has run on some instance.
        /// </summary>
        public static SpriteFont fVerdana10, fVerdana14;

        /// <summary>
        /// Left and Right cycle through these sizes in this order, wrapping at both ends.
        /// </summary>
        static readonly int[] MapSizes = { 100, 150, 200 };

        RoboGame xnaGame;
        /// <summary>
        /// This is the highlighted row, from 0 to 3, in the same order as the items in Draw.
        /// </summary>
        int selected;
        /// <summary>
        /// This is the keyboard state from the previous Update, which pressed compares against.
        /// </summary>
        KeyboardState lastKeys;

        public void Initialize(RoboGame game)
        {
            xnaGame = game;
        }

        public void LoadContent(ContentManager content)
        {
            fVerdana10 = content.Load<SpriteFont>(@"Content\Verdana10");
            fVerdana14 = content.Load<SpriteFont>(@"Content\Verdana14");
        }

        public void UnloadContent(ContentManager content)
        {
        }

        // the game was left with Enter: react again only after Enter and Esc are released
        public void BackToMenu()
        {
            // A state with both keys down makes pressed false for Enter and Escape until an Update
            // sees them up, because pressed needs the key up in the previous state.
            lastKeys = new KeyboardState(Keys.Enter, Keys.Escape);
        }

        public void Update(GameTime gtime)
        {
            KeyboardState ks = Keyboard.GetState();
            // The old state is copied before lastKeys is overwritten. The lambda compares against
            // that copy, so it is true only on the frame a key goes from up to down.
            KeyboardState last = lastKeys;
            lastKeys = ks;
            Func<Keys, bool> pressed = k => ks.IsKeyDown(k) && last.IsKeyUp(k);

            // Adding 3 and taking the remainder mod 4 steps back by one with wrap-around, so 0
            // becomes 3.
            if (pressed(Keys.Up))
                selected = (selected + 3) % 4;
            if (pressed(Keys.Down))
                selected = (selected + 1) % 4;

            // If Right and Left both go down in the same frame, Right wins and change is +1.
            int change = pressed(Keys.Right) ? 1 : pressed(Keys.Left) ? -1 : 0;
            if (selected == 1 && change != 0)
                PlayersCount = PlayersCount == 2 ? 3 : 2;
            // Adding MapSizes.Length keeps the left operand non-negative, because C# % keeps the
            // sign. Left from 100 gives (0 - 1 + 3) % 3 = 2, which is 200. Right from 200 gives (2
            // + 1 + 3) % 3 = 0, which is 100.
            if (selected == 2 && change != 0)
                MapSize = MapSizes[(Array.IndexOf(MapSizes, MapSize) + change + MapSizes.Length) % MapSizes.Length];

            // Escape quits from any row, and Enter quits only on row 3. Enter on rows 1 and 2 does
            // nothing.
            if (pressed(Keys.Escape) || (pressed(Keys.Enter) && selected == 3))
            {
                xnaGame.Exit();
            }
            else if (pressed(Keys.Enter) && selected == 0)
            {
                // The game screen is initialized here, not in RoboGame.Initialize, so each start
                // builds the game from the current static settings. Setting state afterwards makes
                // RoboGame send the next Update and Draw to it.
                xnaGame.game.Initialize(xnaGame);
                xnaGame.state = GameState.Game;
            }
        }

        public void Draw(SpriteBatch sb)
        {
            // The rows are rebuilt every frame so they show the current static values.
            string[] items = { "Nová hra", string.Format("Počet hráčů: {0}", PlayersCount), string.Format("Velikost mapy: {0}", MapSize), "Konec" };

            sb.Begin();
            // Each text is centred by taking half its measured width from the screen middle. The
            // title is at y 200 and the rows start at y 300, 40 pixels apart.
            sb.DrawString(fVerdana14, "RoboEmpire", new Vector2(RoboGame.width / 2 - fVerdana14.MeasureString("RoboEmpire").X / 2, 200), new Color(242, 101, 34));
            for (int i = 0; i < items.Length; i++)
            {
                sb.DrawString(fVerdana14, items[i], new Vector2(RoboGame.width / 2 - fVerdana14.MeasureString(items[i]).X / 2, 300 + i * 40), i == selected ? Color.Yellow : Color.White);
            }
            sb.DrawString(fVerdana10, "Šipky - výběr, Enter - potvrdit, Esc - konec", new Vector2(10, RoboGame.height - 30), Color.Gray);
            sb.End();
        }
    }
}
