using System;
using UnityEngine;

namespace Host
{
    // The start: builds the scene Unity would load and runs the player loop until the program quits.
    public static class Program
    {
        public static int Main(string[] args)
        {
            Scene.BuildCore();
            Player.Run();
            // Device worker threads are foreground threads: the process ends here, as the player does.
            Environment.Exit(0);
            return 0;
        }
    }
}
