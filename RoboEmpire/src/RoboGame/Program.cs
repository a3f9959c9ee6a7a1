using System;

namespace RoboEmpire
{
#if WINDOWS || XBOX
    static class Program
    {
        public static RoboGame xnaGame;

        static void Main(string[] args)
        {
            foreach (var arg in args)
            {
                if (arg.ToLower() == "f")
                {
                    RoboGame.fullscreen = true;
                }
            }

            xnaGame = new RoboGame();
            using (xnaGame)
            {
                xnaGame.Run();
            }
        }
    }
#endif
}
