// The host program: does Unity's part for the game. It registers the scenes and assets the game loads by
// name, boots into the Menu scene (running the [RuntimeInitializeOnLoadMethod] methods as Unity does) and
// runs the player loop in real time until Application.Quit. Command-line arguments reach the game as in a build;
// standard input stands in for the screen, keyboard and mouse (Terminal).
using UnityEngine;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Scenes.Register();
            Terminal.Start();
            Engine.Boot(typeof(LorlaRia.Session).Assembly, "Menu");
            Engine.Run();
            return 0;
        }
    }
}
