/*
 * Stands in for the game's gateway and download server, which are not part of this project. It
 * listens on 127.0.0.1 (port 15780 by default) and, per connection, runs the key-exchange
 * handshake that SroSecClient answers, announces itself ready (0x6005), answers the patch-version
 * request 0x6100 and sends files for 0x6004, as ZenvevexPatcher asks for them. It serves the files
 * of one folder: version.txt holds the latest version, every other file is a patch file, and files
 * under a Media, Data, Map, Music or Particles folder are marked to go into that .pk2 archive.
 * Packets go out plain (no count, check byte or encryption); the handshake itself is the real one.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace FenbeTec
{
    internal sealed class GatewayStub : IDisposable
    {
        static readonly string[] Archives = { "media", "data", "map", "music", "particles" };
        readonly string _folder;
        readonly TcpListener _listener;
        public readonly int Port;

        public static void Main(string[] args)
        {
            if (args.Length < 1) { Console.WriteLine("usage: GatewayStub.exe <folder> [port]"); return; }
            var stub = new GatewayStub(args[0], args.Length > 1 ? int.Parse(args[1]) : 15780);
            Console.WriteLine("Gateway stand-in on 127.0.0.1:" + stub.Port + ", serving " + Path.GetFullPath(args[0]));
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Starts listening at once; port 0 takes a free port, given back in Port.</summary>
        public GatewayStub(string folder, int port)
        {
            _folder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient tcp;
                    try { tcp = _listener.AcceptTcpClient(); } catch { return; }
                    new Thread(() => { try { Serve(tcp); } catch (Exception e) { Console.WriteLine("connection: " + e.Message); } }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() { _listener.Stop(); }

        /// <summary>The patch files, sorted; a file's id is its place in this list plus one.</summary>
        string[] Files()
        {
            return Directory.GetFiles(_folder, "*", SearchOption.AllDirectories)
                .Select(f => f.Substring(_folder.Length + 1))
                .Where(f => f != "version.txt").OrderBy(f => f, StringComparer.Ordinal).ToArray();
        }

        void Serve(TcpClient tcp)
        {
            using (tcp)
            {
                NetworkStream ns = tcp.GetStream();
                byte[] hs = new byte[37];
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(hs);
                // Flag 0x0E, then the initial key (1), count seed (9), check seed (13), key seed
                // (17), the base (25), the modulus (29) and A = base^a mod modulus (33).
                hs[0] = 0x0E;
                uint mod = BitConverter.ToUInt32(hs, 29) | 0x80000001, bas = BitConverter.ToUInt32(hs, 25) % mod;
                uint a = BitConverter.ToUInt32(hs, 33) & 0x7FFFFFFF;
                BitConverter.GetBytes(mod).CopyTo(hs, 29);
                BitConverter.GetBytes(bas).CopyTo(hs, 25);
                uint A = SroSecClient.GPowXModP(mod, a, bas);
                BitConverter.GetBytes(A).CopyTo(hs, 33);
                Send(ns, 0x5000, hs);

                ushort op; byte[] body = Read(ns, out op);
                if (op != 0x5000 || body.Length < 12) throw new IOException("no handshake reply");
                uint B = BitConverter.ToUInt32(body, 0), K = SroSecClient.GPowXModP(mod, a, B);
                var bf = new BlowfishSro();
                bf.InitRaw(BitConverter.GetBytes(SroSecClient.KeyTransformValue(((ulong)B << 32) | A, K, (byte)(K & 3))));
                byte[] challenge = BitConverter.GetBytes(SroSecClient.KeyTransformValue(((ulong)A << 32) | B, K, (byte)(B & 7)));
                bf.EncodeInPlace(challenge, 0, 8);
                if (!challenge.SequenceEqual(body.Skip(4).Take(8))) throw new IOException("handshake challenge mismatch");
                byte[] proof = BitConverter.GetBytes(SroSecClient.KeyTransformValue(((ulong)B << 32) | A, K, (byte)(A & 7)));
                bf.EncodeInPlace(proof, 0, 8);
                Send(ns, 0x5000, new byte[] { 0x10 }.Concat(proof).ToArray());

                while ((body = Read(ns, out op)) != null)
                {
                    if (op == 0x2001) SendMassive(ns, 0x6005, new byte[] { 0 });
                    else if (op == 0x6100) SendMassive(ns, 0xA100, PatchInfo(BitConverter.ToUInt32(body, 3 + BitConverter.ToUInt16(body, 1))));
                    else if (op == 0x6004)
                    {
                        byte[] data = File.ReadAllBytes(Path.Combine(_folder, Files()[BitConverter.ToUInt32(body, 0) - 1]));
                        for (int pos = 0; pos < data.Length; pos += 4096)
                            Send(ns, 0x1001, data.Skip(pos).Take(4096).ToArray());
                        Send(ns, 0xA004, new byte[] { 0x01 });
                    }
                }
            }
        }

        /// <summary>0x01 when the client is current; else 0x02 0x02, this server, the latest version
        /// and one record per file, ended by 0x00.</summary>
        byte[] PatchInfo(uint clientVersion)
        {
            uint latest = uint.Parse(File.ReadAllText(Path.Combine(_folder, "version.txt")).Trim());
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            if (clientVersion >= latest) { w.Write((byte)0x01); return ms.ToArray(); }
            w.Write((byte)0x02); w.Write((byte)0x02);
            WriteString(w, "127.0.0.1"); w.Write((ushort)Port); w.Write(latest);
            string[] files = Files();
            for (int i = 0; i < files.Length; i++)
            {
                string dir = Path.GetDirectoryName(files[i]).Replace(Path.DirectorySeparatorChar, '\\');
                w.Write((byte)0x01); w.Write((uint)(i + 1));
                WriteString(w, Path.GetFileName(files[i])); WriteString(w, dir);
                w.Write((uint)new FileInfo(Path.Combine(_folder, files[i])).Length);
                w.Write((byte)(Archives.Contains(dir.Split('\\')[0].ToLowerInvariant()) ? 1 : 0));
            }
            w.Write((byte)0x00);
            return ms.ToArray();
        }

        static void WriteString(BinaryWriter w, string s) { w.Write((ushort)s.Length); w.Write(Encoding.ASCII.GetBytes(s)); }

        /// <summary>A plain frame: body length, opcode, zero count and check bytes, body.</summary>
        static void Send(NetworkStream ns, ushort op, byte[] body)
        {
            byte[] p = new byte[6 + body.Length];
            BitConverter.GetBytes((ushort)body.Length).CopyTo(p, 0);
            BitConverter.GetBytes(op).CopyTo(p, 2);
            body.CopyTo(p, 6);
            ns.Write(p, 0, p.Length);
        }

        /// <summary>0x600D frames: a header (0x01, frame count, opcode), then 0x00 and a piece of
        /// data per frame.</summary>
        static void SendMassive(NetworkStream ns, ushort op, byte[] data)
        {
            int count = (data.Length + 3999) / 4000;
            byte[] head = new byte[5];
            head[0] = 0x01;
            BitConverter.GetBytes((ushort)count).CopyTo(head, 1);
            BitConverter.GetBytes(op).CopyTo(head, 3);
            Send(ns, 0x600D, head);
            for (int i = 0; i < count; i++)
                Send(ns, 0x600D, new byte[] { 0x00 }.Concat(data.Skip(i * 4000).Take(4000)).ToArray());
        }

        /// <summary>Reads one plain frame from the client; null when the client has closed.</summary>
        static byte[] Read(NetworkStream ns, out ushort op)
        {
            op = 0;
            byte[] head = ReadExact(ns, 6);
            if (head == null) return null;
            op = BitConverter.ToUInt16(head, 2);
            return ReadExact(ns, BitConverter.ToUInt16(head, 0));
        }

        static byte[] ReadExact(NetworkStream ns, int len)
        {
            byte[] b = new byte[len];
            for (int got = 0, n; got < len; got += n)
                if ((n = ns.Read(b, got, len - got)) <= 0) return null;
            return b;
        }
    }
}
