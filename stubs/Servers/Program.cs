// Starts one stand-in server: dotnet run --project stubs/Servers -- <kind> <data file> [port]
using System;
using System.Threading;

namespace CatPawPlayer.Stubs
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: <kind> <data file> [port]");
                return 2;
            }
            int port = args.Length > 2 ? int.Parse(args[2]) : 0;
            StubServer server = args[0] switch
            {
                "vod" => new VodStub(args[1], port),
                "live" => new LiveStub(args[1], port),
                "media" => new MediaServerStub(args[1], port),
                "tmdb" => new TmdbStub(args[1], port),
                "danmaku" => new DanmakuStub(args[1], port),
                _ => null,
            };
            if (server == null)
            {
                Console.Error.WriteLine("unknown kind: " + args[0]);
                return 2;
            }
            server.Start();
            Console.WriteLine($"{args[0]} stand-in listening on {server.BaseUrl}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
