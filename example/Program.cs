// Starts VideoChaos as the game does: dotnet run --project example [-- [--lobby] [--seconds N] [--mod LethalAI] [--mod LethalInternship.SharedAbstractions]]
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace VideoChaos.Example
{
    public static class Program
    {
        /// <summary>
        /// The loop loads --mod assemblies into Host.Mods before plugins load, so their references
        /// resolve. A --seconds value is parsed in invariant culture, so "2.5" works, and a value
        /// that is not a number throws.
        /// </summary>
        public static int Main(string[] args)
        {
            float seconds = 10f;
            bool lobby = args.Contains("--lobby");
            for (int i = 0; i < args.Length; i++)
                if (args[i] == "--seconds" && i + 1 < args.Length) seconds = float.Parse(args[++i], CultureInfo.InvariantCulture);
                else if (args[i] == "--mod" && i + 1 < args.Length) Host.LoadMod(args[++i]);
            Host.StartBepInEx(Directory.GetCurrentDirectory());
            Host.LaunchScene();
            Host.LoadPlugins(typeof(Plugin).Assembly);
            Lobby hosted = lobby ? Lobby.Host() : null;
            Host.Run(seconds);
            if (hosted != null)
            {
                // IsChildOf also counts the ship transform itself, and items at any depth below
                // it.
                var inShip = UnityEngine.Object.FindObjectsOfType<ChaosItem>().Where(i => i.IsSpawned && i.transform.IsChildOf(hosted.Ship)).ToList();
                Console.WriteLine($"[Host] ChaosItems spawned in the ship: {inShip.Count} ({string.Join(", ", inShip.Select(i => i.Kind))})");
            }
            return 0;
        }
    }
}
