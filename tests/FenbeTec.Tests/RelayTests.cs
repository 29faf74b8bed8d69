using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace FenbeTec.Tests
{
    /// <summary>Starts stubs/RelayStub/relay_stub.py on 127.0.0.1:15999 once for the class and stops it after.</summary>
    public sealed class RelayStubFixture : IDisposable
    {
        readonly Process _stub;

        public RelayStubFixture()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs/RelayStub/relay_stub.py"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            string stub = Path.Combine(dir, "stubs/RelayStub");
            _stub = Process.Start(new ProcessStartInfo("python3", "relay_stub.py --accounts accounts.txt") { WorkingDirectory = stub, UseShellExecute = false, RedirectStandardOutput = true });
            for (int i = 0; i < 50; i++)
            {
                try { using (new TcpClient("127.0.0.1", 15999)) return; } catch (SocketException) { Thread.Sleep(100); }
            }
        }

        public void Dispose() { _stub.Kill(); _stub.WaitForExit(); }
    }

    /// <summary>
    /// The launcher's relay calls live in the window class, which does not load without WPF, so
    /// these send the launcher's own request lines to the stand-in the same way: one line out,
    /// reply lines back until END or the close.
    /// </summary>
    public class RelayTests : IClassFixture<RelayStubFixture>
    {
        public RelayTests(RelayStubFixture stub) { }

        static List<string> Ask(string line)
        {
            var rows = new List<string>();
            using (var tcp = new TcpClient("127.0.0.1", 15999))
            using (var ns = tcp.GetStream())
            using (var wr = new StreamWriter(ns, new UTF8Encoding(false)) { AutoFlush = true })
            using (var rd = new StreamReader(ns, Encoding.UTF8))
            {
                wr.WriteLine(line);
                string l;
                while ((l = rd.ReadLine()) != null && l != "END") rows.Add(l);
            }
            return rows;
        }

        // As ComputeMd5Hex hashes the password: UTF-8 bytes, lowercase hex.
        static string Md5Hex(string s)
        {
            using (var md5 = MD5.Create()) return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "").ToLowerInvariant();
        }

        [Fact]
        public void GoodPasswordSignsInWrongOneIsRefused()
        {
            string ok = Ask("AUTH|demo|" + Md5Hex("demo123"))[0];
            Assert.StartsWith("AUTH_OK|", ok);
            Assert.Contains("|char=DemoBlade|", ok);
            Assert.StartsWith("AUTH_ERR|", Ask("AUTH|demo|" + Md5Hex("wrong"))[0]);
        }

        [Fact]
        public void ChatLineSentComesBackAfterItsId()
        {
            string sent = Ask("CHAT_SEND|demo|*|hello relay")[0];
            Assert.StartsWith("CHAT_OK|id=", sent);
            int id = int.Parse(sent.Substring("CHAT_OK|id=".Length));
            Assert.Contains(Ask("CHAT_POLL|friend|" + (id - 1)), r => r.StartsWith("MSG|" + id + "|demo|*|") && r.EndsWith("|hello relay"));
            Assert.Empty(Ask("CHAT_POLL|friend|" + id));
        }
    }
}
