// A stand-in for the Cappy server: mono CappyServer.exe PORT [--release VERSION FILE]
using System;
using System.Threading;

namespace CappyServer {
    static class Program {
        static void Main(string[] args) {
            var server = new Server(int.Parse(args[0]));
            if (args.Length >= 4 && args[1] == "--release") server.SetRelease(args[2], args[3]);
            server.Start();
            Console.WriteLine(server.Url);
            // Runs until killed; all state is in memory and goes with the process.
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
