/*
 * Runs the patcher against a GatewayStub on a free loopback port that serves one temporary folder,
 * with a second temporary folder as the client. xUnit builds a new instance for each test, so each
 * test gets fresh folders and a fresh stub from the constructor, and Dispose stops the listener
 * and deletes both folders. The tests cover a .pk2 write and read round trip, the version check, a
 * download into Media.pk2 that raises the media version, a failed file that keeps the old version,
 * and the result when nothing listens.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using FenbeTec;
using Xunit;

namespace FenbeTec.Tests
{
    public class GatewayTests : IDisposable
    {
        const string Key = "test-own-key";
        readonly string _served = TempDir(), _client = TempDir();
        readonly GatewayStub _stub;

        static string TempDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "gwtest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        // Serves version 470 and Media/textdata/new.txt; the launcher's key setting is the test's key.
        public GatewayTests()
        {
            // Every instance overwrites the same Pk2Key.txt beside the test binaries, which
            // ZenvevexSecurity.GetPk2Key reads, so the patcher's archive key equals Key.
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Pk2Key.txt"), Key);
            File.WriteAllText(Path.Combine(_served, "version.txt"), "470");
            Directory.CreateDirectory(Path.Combine(_served, "Media", "textdata"));
            File.WriteAllText(Path.Combine(_served, "Media", "textdata", "new.txt"), "new text");
            // Port 0 lets the stub take a free port, read back through _stub.Port; the stub's file
            // list here holds only Media\textdata\new.txt, which gets id 1 and, being under Media,
            // is marked for Media.pk2.
            _stub = new GatewayStub(_served, 0);
        }

        public void Dispose()
        {
            // Stopping the listener makes AcceptTcpClient throw, which ends the stub's accept
            // loop.
            _stub.Dispose();
            Directory.Delete(_served, true);
            Directory.Delete(_client, true);
        }

        // An empty archive: the 256-byte header, then an empty root table encoded with the key.
        static string EmptyArchive(string path, string key)
        {
            byte[] file = new byte[256 + 2560];
            var bf = new BlowfishSro();
            bf.InitPk2(key);
            bf.EncodeInPlace(file, 256, 2560);
            File.WriteAllBytes(path, file);
            return path;
        }

        [Fact]
        public void ArchiveWrittenIsReadBackWithItsKey()
        {
            // A key other than Key, so this round trip does not depend on Pk2Key.txt.
            string path = EmptyArchive(Path.Combine(_client, "Data.pk2"), "another-key");
            using (var a = new Pk2Archive(path, "another-key")) Assert.True(a.WriteFile("sub\\dir\\a.txt", Encoding.ASCII.GetBytes("hello")));
            // Reopened with the third argument true and looked up with other case and forward
            // slashes, the entry written as sub\dir\a.txt must still be found.
            using (var a = new Pk2Archive(path, "another-key", true)) Assert.Equal("hello", Encoding.ASCII.GetString(a.TryReadFile("SUB/dir/a.txt")));
        }

        [Fact]
        public void CheckReportsTheNewerVersionOfTheGateway()
        {
            // 469 is below the served 470, so PatchInfo answers 0x02 0x02 with one record; the
            // same call at 470 gets the single 0x01 byte.
            PatchCheckResult res = ZenvevexPatcher.CheckGatewayPatch("127.0.0.1", _stub.Port, 469);
            Assert.False(res.UpToDate);
            Assert.Equal(470u, res.LatestVersion);
            Assert.Equal("new.txt", res.Files[0].Name);
            // RelDir keeps the backslash form that PatchInfo writes, whatever the local separator.
            Assert.Equal("Media\\textdata", res.Files[0].RelDir);
            Assert.True(ZenvevexPatcher.CheckGatewayPatch("127.0.0.1", _stub.Port, 470).UpToDate);
        }

        [Fact]
        public void DownloadPutsTheFileIntoTheArchiveAndRaisesTheMediaVersion()
        {
            string media = EmptyArchive(Path.Combine(_client, "Media.pk2"), Key);
            // The empty archive must read as media version 469 before any patch.
            Assert.Equal(469u, ZenvevexPatcher.ReadMediaVersion(_client));
            PatchCheckResult res = ZenvevexPatcher.CheckGatewayPatch("127.0.0.1", _stub.Port, 469);
            // The stub answers the 0x6004 request for id 1 with 4096-byte 0x1001 frames ended by
            // 0xA004.
            Assert.Equal(1, ZenvevexPatcher.DownloadAndApplyPatch(_client, res, null));
            using (var a = new Pk2Archive(media, Key, true)) Assert.Equal("new text", Encoding.ASCII.GetString(a.TryReadFile("textdata\\new.txt")));
            // The media version rises to the served 470 only after the file is in the archive.
            Assert.Equal(470u, ZenvevexPatcher.ReadMediaVersion(_client));
        }

        [Fact]
        public void AFileThatFailsKeepsTheOldMediaVersion()
        {
            EmptyArchive(Path.Combine(_client, "Media.pk2"), Key);
            // Data\b.txt sorts before Media\textdata\new.txt in ordinal order, so it becomes id 1
            // and new.txt id 2; it is marked for Data.pk2, which the client folder lacks.
            Directory.CreateDirectory(Path.Combine(_served, "Data"));
            File.WriteAllText(Path.Combine(_served, "Data", "b.txt"), "no Data.pk2 for it");
            PatchCheckResult res = ZenvevexPatcher.CheckGatewayPatch("127.0.0.1", _stub.Port, 469);
            Assert.Equal(1, ZenvevexPatcher.DownloadAndApplyPatch(_client, res, null));
            // With one of the two files not applied, the media version stays at 469.
            Assert.Equal(469u, ZenvevexPatcher.ReadMediaVersion(_client));
        }

        [Fact]
        public void CheckWhenTheGatewayDoesNotAnswer()
        {
            // Binding port 0 and stopping at once gives a port number that nothing listens on when
            // the check runs.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            PatchCheckResult res = ZenvevexPatcher.CheckGatewayPatch("127.0.0.1", port, 469);
            Assert.False(res.ServerOnline);
            Assert.False(res.UpToDate);
            // When the gateway cannot be reached, LatestVersion falls back to the client version
            // passed in.
            Assert.Equal(469u, res.LatestVersion);
        }
    }
}
