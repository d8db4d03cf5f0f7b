// Stand-in of the game's Nakama server: a console program on 127.0.0.1 that answers what the
// game sends. Options: --port 7350 --http-key defaulthttpkey --gs-secret devsecret
// --server-key defaultkey --heartbeat-sec 5.
using System;
using System.Threading;

namespace NakamaStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var o = new NakamaOptions();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": o.Port = int.Parse(args[i + 1]); break;
                    case "--http-key": o.HttpKey = args[i + 1]; break;
                    case "--gs-secret": o.SharedSecret = args[i + 1]; break;
                    case "--server-key": o.ServerKey = args[i + 1]; break;
                    case "--heartbeat-sec": o.HeartbeatSeconds = int.Parse(args[i + 1]); break;
                }
            }
            using (var server = new NakamaServer(o))
            {
                server.Start();
                Console.WriteLine($"Nakama stand-in listening on http://127.0.0.1:{server.Port}");
                var stop = new ManualResetEventSlim();
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.Wait();
            }
        }
    }
}
