using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Tests
{
    // A server the tests start as a program of its own and stop again: the file name (an .exe beside the tests
    // is run by Mono), its arguments, and the port of 127.0.0.1 it answers on once it has started.
    public sealed class Service : IDisposable
    {
        private readonly Process server;

        public Service(string program, string arguments, int port)
        {
            if (program.EndsWith(".exe"))
            {
                // Mono is given the full path beside the tests, so the server starts whatever the
                // current directory is.
                arguments = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program) + " " + arguments;
                program = "mono";
            }
            server = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false });
            // Tries a connection every 100 ms. The 101st refusal, after about 10 s, is rethrown
            // instead of waiting longer.
            for (int tries = 0; ; tries++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return; }
                catch (SocketException) { if (tries == 100) throw; Thread.Sleep(100); }
            }
        }

        public void Dispose()
        {
            server.Kill();
            server.WaitForExit();
        }
    }
}
