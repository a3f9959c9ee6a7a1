/*
 * Hosts the XNA game: it sets up the window, optional audio and three screens, then passes each
 * Update and Draw to the screen that state selects. The constructor sizes the back buffer from the
 * static width, height and fullscreen values. Initialize tries to set up audio, runs
 * base.Initialize, which loads content into every screen, and then initializes the intro and the
 * menu. The game screen is initialized from the menu instead. The camera matrices and vectors are
 * public fields, which the tests read to project world positions to screen pixels.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;

namespace RoboEmpire
{
    public class RoboGame : Game
    {
        public static bool fullscreen = false;
        /// <summary>
        /// GameMenu.Draw and the tests use width and height for layout and pixel indexing, as well
        /// as the constructor.
        /// </summary>
        public static int width = 1024;
        public static int height = 768;
        /// <summary>
        /// This stays null when audio setup throws, because the sound bank is the last of the three
        /// objects created.
        /// </summary>
        public static SoundBank soundBank;

        AudioEngine audioEngine;
        WaveBank waveBank;
        SpriteBatch spriteBatch;

        public GraphicsDeviceManager graphics;
        /// <summary>
        /// Every run starts on the intro screen.
        /// </summary>
        public GameState state = GameState.Intro;
        public IGameScreen intro = new GameIntro();
        public IGameScreen menu = new GameMenu();
        /// <summary>
        /// This screen gets LoadContent at startup but gets Initialize only when the menu starts a
        /// game.
        /// </summary>
        public IGameScreen game = new MyGame();

        public Matrix world, view, proj;
        public Vector3 camPos, lookAt;

        public RoboGame()
        {
            graphics = new GraphicsDeviceManager(this);
            graphics.PreferredBackBufferWidth = width;
            graphics.PreferredBackBufferHeight = height;
            graphics.IsFullScreen = fullscreen;

            // the screens load "Content\...", "Textures\...", "Particles\..." and "Shaders\..." from the game's folder
            Content.RootDirectory = "";
        }

        protected override void Initialize()
        {
            try
            {
                // If any of these constructors throws, the catch below leaves audioEngine null,
                // and Update then skips audio.
                audioEngine = new AudioEngine(@"Content\Audio\RoboEmpire.xgs");
                waveBank = new WaveBank(audioEngine, @"Content\Audio\Wave Bank.xwb");
                soundBank = new SoundBank(audioEngine, @"Content\Audio\Sound Bank.xsb");
            }
            catch (Exception)
            {
                // no sound banks or no sound card, the game goes on without sound
                audioEngine = null;
            }

            // XNA's base Initialize calls LoadContent, so fonts and models are loaded before the
            // screens below are initialized.
            base.Initialize();

            intro.Initialize(this);
            menu.Initialize(this);
        }

        protected override void LoadContent()
        {
            spriteBatch = new SpriteBatch(GraphicsDevice);

            intro.LoadContent(Content);
            menu.LoadContent(Content);
            game.LoadContent(Content);
        }

        protected override void UnloadContent()
        {
            intro.UnloadContent(Content);
            menu.UnloadContent(Content);
            game.UnloadContent(Content);
        }

        IGameScreen Screen
        {
            // Any state other than Intro or Menu selects the game screen.
            get { return state == GameState.Intro ? intro : state == GameState.Menu ? menu : game; }
        }

        protected override void Update(GameTime gameTime)
        {
            if (audioEngine != null)
                audioEngine.Update();

            Screen.Update(gameTime);

            base.Update(gameTime);
        }

        protected override void Draw(GameTime gameTime)
        {
            // The back buffer is cleared once per frame, before the active screen draws over it.
            GraphicsDevice.Clear(Color.Black);

            Screen.Draw(spriteBatch);

            base.Draw(gameTime);
        }
    }
}
