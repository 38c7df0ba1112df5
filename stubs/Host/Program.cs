// The stand-in host program: `dotnet run --project stubs/Host -- [--port N]`. Reads the
// player's words from standard input and runs about 60 frames a second until "quit".
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using FenroNor.Protocol;

public static class Program
{
    public static void Main(string[] args)
    {
        int port = ModHello.DefaultLinkPort;
        for (int i = 0; i + 1 < args.Length; i++)
            if (args[i] == "--port") port = int.Parse(args[i + 1]);

        var lines = new ConcurrentQueue<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) lines.Enqueue(line);
            lines.Enqueue("quit");
        }) { IsBackground = true }.Start();

        using var host = new GameHost(Path.Combine(AppContext.BaseDirectory, "BepInEx"), port);
        Console.WriteLine("Words: " + GameHost.Words + ".");
        while (true)
        {
            if (lines.TryDequeue(out var line))
            {
                if (line.Trim() == "quit") break;
                var answer = host.Do(line);
                if (answer.Length > 0) Console.WriteLine(answer);
            }
            host.Frame();
            Thread.Sleep(16);
        }
    }
}
