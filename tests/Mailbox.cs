using System;
using System.IO;
using System.Net.Configuration;
using System.Text.RegularExpressions;

namespace Tests
{
    // Debian's SMTP server (python3-aiosmtpd) on the 127.0.0.1 port of App.config's <smtp><network>,
    // writing each message it receives as a file of a new Maildir folder.
    public sealed class Mailbox : IDisposable
    {
        /// <summary>
        /// A fresh folder per instance, so no test reads another's messages.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "mail-tests-" + Guid.NewGuid().ToString("N"));
        private readonly Service server;

        public Mailbox()
        {
            // The port comes from the smtp section SmtpClient reads, so mail sent by the code
            // under test reaches this server.
            int port = ((SmtpSection)System.Configuration.ConfigurationManager.GetSection("system.net/mailSettings/smtp")).Network.Port;
            server = new Service("/usr/bin/python3", "-m aiosmtpd -n -l 127.0.0.1:" + port + " -c aiosmtpd.handlers.Mailbox " + Folder, port);
        }

        // The messages received, each as its text, in the order of delivery: the count after Q in
        // <seconds>.M<microseconds>P<pid>Q<count>.<host>, as the microseconds are not padded.
        public string[] Messages()
        {
            string[] files = Directory.GetFiles(Path.Combine(Folder, "new"));
            Array.Sort(files, (a, b) => Count(a).CompareTo(Count(b)));
            return Array.ConvertAll(files, File.ReadAllText);
        }

        private static int Count(string file)
        {
            // int.Parse throws when a name lacks the P<pid>Q<count>. part, so a stray file in new
            // fails the test rather than sorting anywhere.
            return int.Parse(Regex.Match(Path.GetFileName(file), @"P\d+Q(\d+)\.").Groups[1].Value);
        }

        public void Dispose() { server.Dispose(); }
    }
}
