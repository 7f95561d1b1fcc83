// Stand-in for MMOTestbox.GameLauncher.exe, the game engine's client, which is not rebuilt here.
// It records the command line the launcher gave it, one argument a line, in log/command-line.txt
// under the folder given by --project-user-path, and exits 0.
using System;
using System.IO;

internal static class GameLauncher
{
    private static void Main(string[] args)
    {
        var profile = args[Array.IndexOf(args, "--project-user-path") + 1];
        Directory.CreateDirectory(Path.Combine(profile, "log"));
        File.WriteAllLines(Path.Combine(profile, "log", "command-line.txt"), args);
    }
}
