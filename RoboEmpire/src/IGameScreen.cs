/*
 * Declares the Intro, Menu and Game states and the screen contract: set up with the game, load and
 * unload content, then update and draw.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace RoboEmpire
{
    public  enum GameState
    {
        Intro, Menu, Game
    }

    public interface IGameScreen
    {
        void Initialize(RoboGame game);
        void LoadContent(ContentManager content);
        void UnloadContent(ContentManager content);
        void Update(GameTime gtime);
        void Draw(SpriteBatch sb);
    }
}
