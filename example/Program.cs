// Starts VideoChaos as the game does: dotnet run --project example [-- --seconds N]
using System;
using System.Globalization;
using System.IO;

namespace VideoChaos.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            float seconds = 10f;
            for (int i = 0; i < args.Length; i++)
                if (args[i] == "--seconds" && i + 1 < args.Length) seconds = float.Parse(args[++i], CultureInfo.InvariantCulture);
            Host.StartBepInEx(Directory.GetCurrentDirectory());
            Host.LaunchScene();
            Host.LoadPlugins(typeof(Plugin).Assembly);
            Host.Run(seconds);
            return 0;
        }
    }
}
