using System;
using System.Collections.Concurrent;
using System.Threading;
using UnityStandIn;

/// <summary>
/// The start: builds the scene, runs frames, and reads one operator command a line from standard
/// input. The next line is read only once the command before it has run, so a console dialog
/// opened by a command can read its own answer.
/// </summary>
public static class Program
{
    public static void Main()
    {
        Start();
        Console.Out.WriteLine(Operator.Help);

        var lines = new BlockingCollection<string>();
        var ran = new SemaphoreSlim(0);
        new Thread(() =>
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                lines.Add(line);
                ran.Wait();
            }
            lines.Add("quit");
        }) { IsBackground = true }.Start();

        var running = true;
        while (running)
        {
            Engine.RunFrame();
            if (lines.TryTake(out var command, 15))
            {
                if (Console.IsInputRedirected)
                    Console.Out.WriteLine("> " + command);
                running = Operator.Run(command);
                ran.Release();
            }
        }
        Engine.Quit();
    }

    /// <summary>Builds the scene, runs the start-up methods, then activates the scene.</summary>
    public static void Start()
    {
        var root = Scene.Build();
        Engine.Start(typeof(Config).Assembly);
        root.SetActive(true);
    }
}
