/*
 * Tests HttpPatcher against an HttpListener on a free loopback port that serves a temporary folder
 * under /patch/, with a second temporary folder as the client. Serve writes the manifest and one
 * file for each test. The tests check that Check skips a base that does not answer and lists only
 * entries newer than the client, that ApplyQuiet writes a file whose SHA-1 matches and raises the
 * local version, and that a mismatch writes nothing and keeps the version.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using FenbeTec;
using Xunit;

namespace FenbeTec.Tests
{
    public class HttpPatcherTests : IDisposable
    {
        readonly string _served = TempDir(), _client = TempDir();
        readonly HttpListener _listener = new HttpListener();
        readonly string _base;

        static string TempDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "httptest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        // Serves _served at http://127.0.0.1:<free port>/patch/ until disposed.
        public HttpPatcherTests()
        {
            // Binding port 0 and releasing it at once finds a free port for the listener prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _base = "http://127.0.0.1:" + port + "/patch/";
            _listener.Prefixes.Add(_base);
            _listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext ctx;
                    try { ctx = _listener.GetContext(); } catch { return; }
                    // Substring(7) drops the leading "/patch/", so a request for /patch/sub/a.txt
                    // maps to _served/sub/a.txt.
                    string file = Path.Combine(_served, ctx.Request.Url.AbsolutePath.Substring(7));
                    // A missing file is answered with 404 and an empty body.
                    byte[] body = File.Exists(file) ? File.ReadAllBytes(file) : new byte[0];
                    ctx.Response.StatusCode = File.Exists(file) ? 200 : 404;
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            // Closing the listener makes GetContext throw, which ends the serving thread.
            _listener.Close();
            Directory.Delete(_served, true);
            Directory.Delete(_client, true);
        }

        static string Sha1(byte[] b)
        {
            // Lowercase hex without dashes, the form the manifests here carry.
            using (var sha = SHA1.Create()) return BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
        }

        void Serve(string manifest, string path, byte[] body)
        {
            File.WriteAllText(Path.Combine(_served, "manifest.txt"), manifest);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_served, path)));
            File.WriteAllBytes(Path.Combine(_served, path), body);
        }

        [Fact]
        public void CheckListsTheNewerFilesOfTheFirstBaseThatAnswers()
        {
            // Entry lines here are version|archive|path|size|sha1 with the archive field empty or
            // naming a .pk2; with the client at 1 only versions 2 and 3 count, so TotalBytes is 5
            // + 7 = 12, and the # line must be skipped.
            Serve("# stand-in\nlatest|3\nnotes|fixes\n1||old.txt|4|aa\n2||a.txt|5|bb\n3|Media.pk2|x/b.txt|7|cc\n", "a.txt", new byte[1]);
            // Nothing is expected to answer on port 1, so Check must move on to _base and report
            // it as BaseUrl.
            HttpPatchResult res = HttpPatcher.Check(new[] { "http://127.0.0.1:1/", _base }, 1);
            Assert.True(res.Reachable);
            Assert.Equal(3u, res.LatestVersion);
            Assert.Equal(_base, res.BaseUrl);
            Assert.Equal("fixes", res.Notes);
            Assert.Equal(new[] { "a.txt", "x/b.txt" }, res.Files.ConvertAll(f => f.Path).ToArray());
            Assert.Equal(12, res.TotalBytes);
        }

        [Fact]
        public void ApplyWritesAFileWhoseSha1MatchesAndRaisesTheLocalVersion()
        {
            byte[] body = Encoding.ASCII.GetBytes("new data");
            Serve("latest|4\n4||sub/a.txt|8|" + Sha1(body) + "\n", "sub/a.txt", body);
            Assert.Equal(0u, HttpPatcher.ReadLocalVersion(_client));
            HttpPatchResult job = HttpPatcher.Check(new[] { _base }, 0);
            // The served body's SHA-1 matches the manifest, so ApplyQuiet writes it under the
            // client folder and records version 4.
            Assert.True(HttpPatcher.ApplyQuiet(_client, job, null));
            Assert.Equal(body, File.ReadAllBytes(Path.Combine(_client, "sub", "a.txt")));
            Assert.Equal(4u, HttpPatcher.ReadLocalVersion(_client));
            // Once the written file matches, Verify lists nothing to fetch.
            Assert.Empty(HttpPatcher.Verify(new[] { _base }, _client, null).Files);
        }

        [Fact]
        public void ApplyRefusesAFileWhoseSha1DoesNotMatch()
        {
            byte[] body = Encoding.ASCII.GetBytes("tampered");
            // The manifest holds the hash of "original" while "tampered" is served; both are 8
            // bytes, so only the hash differs.
            Serve("latest|4\n4||a.txt|8|" + Sha1(Encoding.ASCII.GetBytes("original")) + "\n", "a.txt", body);
            HttpPatchResult job = HttpPatcher.Check(new[] { _base }, 0);
            Assert.False(HttpPatcher.ApplyQuiet(_client, job, null));
            // Neither the file nor the version may be written when the hash fails.
            Assert.False(File.Exists(Path.Combine(_client, "a.txt")));
            Assert.Equal(0u, HttpPatcher.ReadLocalVersion(_client));
        }
    }
}
