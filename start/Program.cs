using System;
using System.IO;
using UnityEngine;

namespace Start
{
    /// <summary>
    /// The host's part: sets the stand-in engine going, builds the boot scene from the game's own
    /// classes (see <see cref="Boot"/>), then runs frames at 60 a second until the game quits, or
    /// for --frames N and then asks the game to quit as closing the window would. The player's
    /// input comes as lines on standard input (see <see cref="TypedInput"/>), taken between frames.
    /// Arguments: --data DIR (the data folder; default: a folder under the system temp dir),
    /// --frames N, --seed N. The game reads its own (-replay, -runId, -gameIntent) from the command line.
    /// The exit code is the one the game quits with (a replay's verification: 0 passed, 1 failed), 1 if it did not quit.
    /// </summary>
    public static class Program
    {
        const int QuitFrames = 600;

        public static int Main(string[] args)
        {
            string dataPath = Path.Combine(Path.GetTempPath(), "program-start");
            int frames = -1;
            int seed = 0;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--data" && i + 1 < args.Length)
                    dataPath = args[++i];
                else if (args[i] == "--frames" && i + 1 < args.Length)
                    frames = int.Parse(args[++i]);
                else if (args[i] == "--seed" && i + 1 < args.Length)
                    seed = int.Parse(args[++i]);
            }

            Boot.Start(dataPath, seed);

            var input = new TypedInput(Console.In, Console.Out);
            int frame = 0;
            for (; !EngineHost.QuitRequested && (frames < 0 || frame < frames); frame++)
            {
                input.BeforeFrame();
                Boot.Frame();
            }
            if (!EngineHost.QuitRequested)
            {
                Console.WriteLine($"[start] {frame} frames run; closing the window");
                Application.Quit();
                for (int i = 0; i < QuitFrames && !EngineHost.QuitRequested; i++)
                    Boot.Frame();
            }

            Console.WriteLine(EngineHost.QuitRequested ? "[start] the game has quit" : "[start] the game did not quit");
            return EngineHost.QuitRequested ? EngineHost.ExitCode : 1;
        }
    }
}
