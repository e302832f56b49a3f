// Part of the marketplace server stand-in (see MarketServer.cs): the console entry.
// Usage: mono MarketServer.exe <port> [dataDir] [pluginsDir]
//   dataDir 默认为程序旁的 data 文件夹；pluginsDir 默认为 dataDir\plugins。
using System;
using System.IO;
using System.Threading;

namespace NorveDex.Stubs.MarketServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port) || port <= 0 || port > 65535)
            {
                Console.Error.WriteLine("用法: MarketServer.exe <端口> [数据目录] [插件目录]");
                return 2;
            }
            string dataDir = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            string pluginsDir = args.Length > 2 ? args[2] : null;

            using (var server = new MarketServer(port, dataDir, pluginsDir))
            {
                server.Start();
                Console.WriteLine("插件市场替身已启动: {0}（数据目录 {1}），Ctrl+C 退出", server.Url, Path.GetFullPath(dataDir));
                var quit = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; quit.Set(); };
                quit.WaitOne();
            }
            return 0;
        }
    }
}
