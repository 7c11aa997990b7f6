// Starts the API stand-in and its tunnel servers on loopback:
//   mono StubServer.exe [--port 8089] [--data accounts.json] [--tunnels-down]
// Ask it for a server event with: curl 'http://127.0.0.1:8089/_event?code=10013'
using System;
using System.IO;
using System.Threading;

namespace StubServer
{
    static class Program
    {
        static void Main(String[] args)
        {
            int port = 8089;
            String dataFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.json");
            bool down = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port") port = int.Parse(args[++i]);
                else if (args[i] == "--data") dataFile = args[++i];
                else if (args[i] == "--tunnels-down") down = true;
            }
            ApiServer server = new ApiServer(dataFile) { TunnelsDown = down };
            server.Start(port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
