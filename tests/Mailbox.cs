using System;
using System.IO;
using System.Net.Configuration;

namespace Tests
{
    // Debian's SMTP server (python3-aiosmtpd) on the 127.0.0.1 port of App.config's <smtp><network>,
    // writing each message it receives as a file of a new Maildir folder.
    public sealed class Mailbox : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "mail-tests-" + Guid.NewGuid().ToString("N"));
        private readonly Service server;

        public Mailbox()
        {
            int port = ((SmtpSection)System.Configuration.ConfigurationManager.GetSection("system.net/mailSettings/smtp")).Network.Port;
            server = new Service("/usr/bin/python3", "-m aiosmtpd -n -l 127.0.0.1:" + port + " -c aiosmtpd.handlers.Mailbox " + Folder, port);
        }

        // The messages received, each as its text.
        public string[] Messages()
        {
            string[] files = Directory.GetFiles(Path.Combine(Folder, "new"));
            Array.Sort(files);
            return Array.ConvertAll(files, File.ReadAllText);
        }

        public void Dispose() { server.Dispose(); }
    }
}
