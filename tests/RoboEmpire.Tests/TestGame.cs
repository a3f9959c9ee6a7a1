using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RoboEmpire.Tests
{
    // The game under test: one RoboGame, started as Program starts it, on a thread of its own,
    // because MonoGame ties its OpenGL context to the thread that made it. Needs a display (Xvfb).
    static class TestGame
    {
        /// <summary>
        /// Every action runs in order on the single game thread that empties this queue.
        /// </summary>
        static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        static SpriteBatch sb;
        public static RoboGame XnaGame;
        public static GameState StartState;

        static TestGame()
        {
            // the first work of the thread; waiting for it here would lock this type's initialisation
            work.Add(() =>
            {
                Program.xnaGame = XnaGame = new RoboGame();
                // One frame loads the content and settles the startup state, which is recorded
                // before any test changes it.
                XnaGame.RunOneFrame();
                StartState = XnaGame.state;
                sb = new SpriteBatch(XnaGame.GraphicsDevice);
            });
            // As a background thread it doesn't keep the test process alive while it waits on the
            // queue.
            new Thread(() => { foreach (Action a in work.GetConsumingEnumerable()) a(); }) { IsBackground = true }.Start();
        }

        public static void Run(Action action)
        {
            ExceptionDispatchInfo error = null;
            using (var done = new ManualResetEventSlim())
            {
                work.Add(() =>
                {
                    // Catching here keeps the game thread alive for later tests. Without it, done
                    // would never be set and Wait would hang.
                    try { action(); }
                    catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
                    done.Set();
                });
                done.Wait();
            }
            // The failure is rethrown on the test thread with its original stack trace.
            error?.Throw();
        }

        // the keys held down, as the window's key events leave them for Keyboard.GetState
        public static void Hold(params Keys[] keys)
        {
            // This is MonoGame's private static key list. Clearing it first ensures that only the
            // given keys are held.
            var held = (List<Keys>)typeof(Keyboard).GetField("_keys", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            held.Clear();
            held.AddRange(keys);
        }

        // a key pressed and released over two updates of the screen
        public static void Press(IGameScreen screen, Keys key)
        {
            Hold(key);
            // Two updates let a screen that compares with its last state see the key go down and
            // then come up.
            screen.Update(new GameTime());
            Hold();
            screen.Update(new GameTime());
        }

        // a new game, as the menu starts it, without the explosions of the game before
        public static MyGame NewGame(int players = 2)
        {
            // Particles are static and would otherwise carry over from the previous game.
            Robo.ParticleSystem.Particles.Clear();
            GameMenu.PlayersCount = players;
            GameMenu.MapSize = 100;
            XnaGame.game.Initialize(XnaGame);
            XnaGame.state = GameState.Game;
            Frame();
            return MyGame.game;
        }

        // one update of the game screen over ms milliseconds, then one frame drawn
        public static void Frame(int ms = 16)
        {
            // Only the elapsed time is set; total game time stays zero.
            MyGame.game.Update(new GameTime(TimeSpan.Zero, TimeSpan.FromMilliseconds(ms)));
            MyGame.game.Draw(sb);
        }

        // the mouse moved over the map point (x, y); returns where that is on the screen
        public static Point MouseAt(float x, float y)
        {
            Vector3 s = XnaGame.GraphicsDevice.Viewport.Project(new Vector3(x, 0, y), XnaGame.proj, XnaGame.view, XnaGame.world);
            Mouse.SetPosition((int)s.X, (int)s.Y);
            // A zero-length update lets the game see the new cursor without advancing time.
            Frame(0);
            return new Point((int)s.X, (int)s.Y);
        }

        // the frame as drawn, read back from a render target
        public static Color[] Screenshot()
        {
            // The depth buffer lets the 3D scene be drawn with depth as on the back buffer.
            using (var target = new RenderTarget2D(XnaGame.GraphicsDevice, RoboGame.width, RoboGame.height, false, SurfaceFormat.Color, DepthFormat.Depth24))
            {
                XnaGame.GraphicsDevice.SetRenderTarget(target);
                XnaGame.GraphicsDevice.Clear(Color.Black);
                MyGame.game.Draw(sb);
                // The back buffer is restored before reading, so later frames draw to the screen
                // again.
                XnaGame.GraphicsDevice.SetRenderTarget(null);
                var pixels = new Color[RoboGame.width * RoboGame.height];
                target.GetData(pixels);
                return pixels;
            }
        }
    }
}
