// Stand-in for Microsoft SQL Server, as a program: SqlServer.exe --port N --data FOLDER [--schema FILE]
using System;
using System.Threading;

namespace SqlServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = 1433;
            string data = "data", schema = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--data") data = args[i + 1];
                else if (args[i] == "--schema") schema = args[i + 1];
            }
            Server server = new Server(port, data, schema);
            server.Start();
            Console.WriteLine("SqlServer listening on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
