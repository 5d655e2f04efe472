using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Runs the game stand-in with the plug-in at about 60 frames a second. Each line typed is a
    /// key press (F8, F9, W, A, S, D); "quit" ends the session and quits. --guest joins the
    /// session as a guest, with the FishNet loopback playing the host.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string configFolder = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
            World world = World.Start(configFolder, guest: args.Contains("--guest"));
            Console.WriteLine("Type a key (F8, F9, W, A, S, D) and Enter to press it, or quit.");

            var lines = new ConcurrentQueue<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                    lines.Enqueue(line.Trim());
            }) { IsBackground = true }.Start();

            while (true)
            {
                while (lines.TryDequeue(out string line))
                {
                    if (line.Equals("quit", StringComparison.OrdinalIgnoreCase))
                    {
                        world.Quit();
                        return;
                    }

                    if (Enum.TryParse(line, true, out KeyCode key) && key != KeyCode.None)
                        Input.Press(key);
                    else if (line.Length > 0)
                        Console.WriteLine($"Not a key: {line}");
                }

                Engine.Frame();
                Thread.Sleep(16);
            }
        }
    }
}
