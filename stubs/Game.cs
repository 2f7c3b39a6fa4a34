// Stand-in for the game: shows that the launcher started it, with what it passed, then exits.
using System;
using System.Threading;

internal static class Game
{
    private static void Main()
    {
        foreach (string name in new[] { "FEMUR_LAUNCHER_SERVER", "FEMUR_LAUNCHER_GAME_PORT", "FEMUR_LAUNCHER_ACCOUNT_PORT" })
            Console.WriteLine(name + "=" + Environment.GetEnvironmentVariable(name));
        Console.WriteLine("Working directory: " + Environment.CurrentDirectory);
        Thread.Sleep(3000);
    }
}
