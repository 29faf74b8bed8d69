/*
 * Turns a raw TCP byte stream into framed packets and back, and runs the server's key-exchange
 * handshake along the way. Feed buffers incoming bytes, cuts out complete frames and decrypts
 * those marked as encrypted. It passes each frame to OnPacket, which answers handshake packets
 * itself and queues all others for NextPacket. Send builds outgoing frames, adding a count byte
 * and a check byte once the handshake has seeded them, and Blowfish encryption once a key is set;
 * it only queues them, and FlushOut writes the queue to the socket. The Blowfish instance, count
 * state and check index are shared by the handshake, Send and Feed, so encrypted sends stay plain
 * until the handshake has set _hasBf.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace FenbeTec
{
    /// <summary>
    /// Framing + security handshake + per-packet security.
    /// </summary>
    internal sealed class SroSecClient
    {
        /// <summary>
        /// Count-byte state: index 0 is the running value that each NextCountByte call rewrites,
        /// and indexes 1 and 2 are fixed mixers set by SetupCnt, both non-zero.
        /// </summary>
        readonly byte[] _cnt = new byte[3];
        /// <summary>
        /// Picks which 256-entry slice of CrcTable GenCheckByte uses; the handshake sets it to a
        /// value from 1 to 255.
        /// </summary>
        uint _crcIndex;
        readonly BlowfishSro _bf = new BlowfishSro();
        /// <summary>
        /// Set by the first handshake step; until then Send leaves bytes 4 and 5 of every packet
        /// zero.
        /// </summary>
        bool _hasCntCrc;
        bool _hasBf;
        /// <summary>
        /// Seed for the final Blowfish key, read in the first handshake step and used in the
        /// second.
        /// </summary>
        ulong _seedBf2;
        /// <summary>
        /// _A is the server's value, _B the value sent back and _K the shared value; the second
        /// handshake step needs all three from the first.
        /// </summary>
        uint _A, _B, _K;

        /// <summary>
        /// Holds the start of a frame that has not fully arrived, carried over into the next Feed
        /// call.
        /// </summary>
        readonly MemoryStream _rx = new MemoryStream();
        /// <summary>
        /// Non-handshake packets waiting for NextPacket, in arrival order.
        /// </summary>
        readonly Queue<KeyValuePair<ushort, byte[]>> _in = new Queue<KeyValuePair<ushort, byte[]>>();
        /// <summary>
        /// Finished frames waiting for FlushOut.
        /// </summary>
        readonly Queue<byte[]> _out = new Queue<byte[]>();

        /// <summary>
        /// Joins leftover bytes with the new chunk, then cuts as many whole frames as it can. Each
        /// frame has a 2-byte little-endian header whose top bit marks encryption and whose low 15
        /// bits give the body length, followed by the opcode, two security bytes and the body.
        /// Frames are handled in order, so a handshake packet earlier in the same chunk sets the
        /// Blowfish key before the next frame is decrypted.
        /// </summary>
        public void Feed(byte[] data, int off, int len)
        {
            byte[] old = _rx.ToArray();
            byte[] buf = new byte[old.Length + len];
            if (old.Length > 0) Buffer.BlockCopy(old, 0, buf, 0, old.Length);
            Buffer.BlockCopy(data, off, buf, old.Length, len);
            int pos = 0;
            while (pos + 2 <= buf.Length)
            {
                ushort hdr = BitConverter.ToUInt16(buf, pos);
                bool enc = (hdr & 0x8000) != 0;
                int blen = hdr & 0x7FFF;
                // Encrypted frames are padded to a multiple of 8 bytes for Blowfish; a body length
                // of 5 gives (5+4+7)/8*8 = 16 bytes, against 9 unencrypted.
                int wire = enc ? ((blen + 4 + 7) / 8) * 8 : blen + 4;
                // A partial frame stops the loop, and its bytes from pos onward are kept in _rx.
                if (pos + 2 + wire > buf.Length) break;
                byte[] pkt = new byte[wire];
                Buffer.BlockCopy(buf, pos + 2, pkt, 0, wire);
                // Decryption covers the opcode, the two security bytes and the body together,
                // padding included.
                if (enc) _bf.DecodeInPlace(pkt, 0, pkt.Length);
                ushort op = BitConverter.ToUInt16(pkt, 0);
                byte[] body = new byte[blen];
                // The body starts after the opcode and the bytes at offsets 2 and 3; any padding
                // past blen is dropped.
                if (blen > 0) Buffer.BlockCopy(pkt, 4, body, 0, blen);
                OnPacket(op, body);
                pos += 2 + wire;
            }
            // Only bytes after the last whole frame are kept, so _rx never holds a frame that was
            // already handled.
            _rx.SetLength(0);
            if (pos < buf.Length) _rx.Write(buf, pos, buf.Length - pos);
        }

        /// <summary>
        /// Returns false with a null body when nothing is queued; otherwise it returns the oldest
        /// packet.
        /// </summary>
        public bool NextPacket(out ushort op, out byte[] body)
        {
            if (_in.Count == 0) { op = 0; body = null; return false; }
            var kv = _in.Dequeue();
            op = kv.Key;
            body = kv.Value;
            return true;
        }

        /// <summary>
        /// Writes every queued frame in the order Send queued it; Send itself never touches the
        /// socket.
        /// </summary>
        public void FlushOut(NetworkStream ns)
        {
            while (_out.Count > 0)
            {
                byte[] frame = _out.Dequeue();
                ns.Write(frame, 0, frame.Length);
            }
        }

        /// <summary>
        /// Answers 0x5000 handshake packets in place and queues every other packet. Flag 0x10 is
        /// checked before the 0x0E pattern, and the 0x10 step relies on _A, _B, _K and the Blowfish
        /// key set by the 0x0E step. A 0x5000 packet that matches neither branch, or a 0x0E body
        /// shorter than 37 bytes, is queued like any other packet.
        /// </summary>
        void OnPacket(ushort op, byte[] body)
        {
            if (op == 0x5000 && body.Length > 0)
            {
                byte mode = body[0];
                if ((mode & 0x10) != 0)
                {
                    // Needs the mode byte plus an 8-byte server value.
                    if (body.Length < 9) throw new InvalidOperationException("Handshake mismatch");
                    ulong serverVal = BitConverter.ToUInt64(body, 1);
                    // Rebuilds the value the server should have sent: B in the high half and A in
                    // the low half, transformed with K and A's low 3 bits, then encoded with the
                    // current Blowfish key.
                    ulong proof = KeyTransformValue(((ulong)_B << 32) | _A, _K, (byte)(_A & 7));
                    byte[] proofBytes = BitConverter.GetBytes(proof);
                    _bf.EncodeInPlace(proofBytes, 0, 8);
                    ulong expected = BitConverter.ToUInt64(proofBytes, 0);
                    if (serverVal != expected) throw new InvalidOperationException("Handshake mismatch");
                    // Once the check passes, the connection key switches to one derived from the
                    // seed kept by the first step, with a fixed 3 as the key byte.
                    ulong bfKey = KeyTransformValue(_seedBf2, _K, 3);
                    _bf.InitRaw(BitConverter.GetBytes(bfKey));
                    _hasBf = true;
                    // Both replies go out unencrypted, but the count and check bytes are still
                    // added because _hasCntCrc was set earlier.
                    Send(0x9000, new byte[0], false);
                    byte[] identity = Encoding.ASCII.GetBytes("SR_Client");
                    // Identity body: a 2-byte length, the ASCII text, then one zero byte, so 9
                    // characters give 12 bytes.
                    byte[] idPkt = new byte[2 + identity.Length + 1];
                    BitConverter.GetBytes((ushort)identity.Length).CopyTo(idPkt, 0);
                    Buffer.BlockCopy(identity, 0, idPkt, 2, identity.Length);
                    idPkt[2 + identity.Length] = 0;
                    Send(0x2001, idPkt, false);
                    return;
                }
                // Fields sit at fixed offsets: count seed at 9, check seed at 13, Blowfish seed at
                // 17, the base at 25, the modulus at 29 and the server value A at 33, so 37 bytes
                // is the minimum.
                if ((mode & 0x0E) == 0x0E && body.Length >= 37)
                {
                    uint countSeed = BitConverter.ToUInt32(body, 9);
                    uint crcSeed = BitConverter.ToUInt32(body, 13);
                    _seedBf2 = BitConverter.ToUInt64(body, 17);
                    uint powBase = BitConverter.ToUInt32(body, 25);
                    uint modulus = BitConverter.ToUInt32(body, 29);
                    _A = BitConverter.ToUInt32(body, 33);
                    SetupCnt(countSeed);
                    // Only the low byte picks the CRC slice; 0 is moved to 1, so the index stays
                    // in 1..255.
                    _crcIndex = crcSeed & 0xFF;
                    if (_crcIndex == 0) _crcIndex = 1;
                    _hasCntCrc = true;
                    byte[] rnd = new byte[4];
                    using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(rnd);
                    // The private exponent is a random 31-bit value; values below 100 are raised
                    // by 79225, so the result is at least 100.
                    uint privateExp = BitConverter.ToUInt32(rnd, 0) & 0x7FFFFFFF;
                    if (privateExp < 100) privateExp += 79225;
                    // GPowXModP takes the modulus first and the base last, so these two calls give
                    // B = powBase^x mod modulus, the value sent back, and K = A^x mod modulus, the
                    // shared value.
                    _B = GPowXModP(modulus, privateExp, powBase);
                    _K = GPowXModP(modulus, privateExp, _A);
                    // The first Blowfish key mixes B and A with K and K's low 2 bits; the
                    // challenge that follows swaps the halves and uses B's low 3 bits.
                    ulong bfKey = KeyTransformValue(((ulong)_B << 32) | _A, _K, (byte)(_K & 3));
                    _bf.InitRaw(BitConverter.GetBytes(bfKey));
                    ulong challenge = KeyTransformValue(((ulong)_A << 32) | _B, _K, (byte)(_B & 7));
                    byte[] challengeBytes = BitConverter.GetBytes(challenge);
                    _bf.EncodeInPlace(challengeBytes, 0, 8);
                    // Reply body: B as 4 bytes, then the 8-byte encoded challenge.
                    byte[] resp = new byte[4 + 8];
                    BitConverter.GetBytes(_B).CopyTo(resp, 0);
                    Buffer.BlockCopy(challengeBytes, 0, resp, 4, 8);
                    Send(0x5000, resp, false);
                    return;
                }
            }
            _in.Enqueue(new KeyValuePair<ushort, byte[]>(op, body));
        }

        /// <summary>
        /// Builds a 6-byte header (body length, opcode, count byte, check byte) plus the body, and
        /// queues the result. If encrypt is set but no Blowfish key exists yet, the packet goes out
        /// plain; a null body is sent as empty.
        /// </summary>
        public void Send(ushort op, byte[] body, bool encrypt)
        {
            int blen = body != null ? body.Length : 0;
            byte[] packet = new byte[6 + blen];
            BitConverter.GetBytes((ushort)blen).CopyTo(packet, 0);
            BitConverter.GetBytes(op).CopyTo(packet, 2);
            if (blen > 0) Buffer.BlockCopy(body, 0, packet, 6, blen);
            if (_hasCntCrc)
            {
                packet[4] = NextCountByte();
                // The check byte covers the whole packet, with byte 5 still zero and the new count
                // byte already in place.
                packet[5] = GenCheckByte(packet, 0, packet.Length);
            }
            if (encrypt && _hasBf)
            {
                // Only the opcode, security bytes and body are encrypted, zero-padded to a
                // multiple of 8; the length header stays plain.
                int wire = ((4 + blen + 7) / 8) * 8;
                byte[] pad = new byte[wire];
                Buffer.BlockCopy(packet, 2, pad, 0, 4 + blen);
                _bf.EncodeInPlace(pad, 0, wire);
                byte[] frame = new byte[2 + wire];
                // The header keeps the unpadded body length with the top bit set, which is what
                // Feed reads back.
                BitConverter.GetBytes((ushort)(blen | 0x8000)).CopyTo(frame, 0);
                Buffer.BlockCopy(pad, 0, frame, 2, wire);
                _out.Enqueue(frame);
            }
            else _out.Enqueue(packet);
        }

        /// <summary>
        /// Each call mixes the three state bytes into a new value and stores it in _cnt[0], so
        /// every result depends on all earlier calls; Send calls it once per packet.
        /// </summary>
        byte NextCountByte()
        {
            // All of this arithmetic wraps at 8 bits.
            byte a = (byte)(~_cnt[0] + _cnt[1]);
            a *= _cnt[2];
            byte next = (byte)((a >> 4) ^ a);
            _cnt[0] = next;
            return next;
        }

        /// <summary>
        /// Runs a table-driven CRC over the bytes using the slice chosen by _crcIndex, whose rows
        /// are _crcIndex*256 to _crcIndex*256+255. It then folds the four CRC bytes into one by
        /// adding them modulo 256.
        /// </summary>
        byte GenCheckByte(byte[] data, int off, int len)
        {
            uint crc = 0xFFFFFFFF;
            uint poff = _crcIndex << 8;
            for (int k = 0; k < len; k++)
            {
                // With _crcIndex at most 255, poff plus a byte stays below 65536, so the index
                // stays inside CrcTable.
                uint ind = ((uint)(data[off + k] ^ (byte)crc)) + poff;
                crc = (crc >> 8) ^ CrcTable[ind & 0xFFFF];
            }
            return (byte)((crc & 0xFF) + ((crc >> 8) & 0xFF) + ((crc >> 16) & 0xFF) + ((crc >> 24) & 0xFF));
        }

        /// <summary>
        /// Derives the two mixer bytes from four successive GenVal outputs, and a zero seed is
        /// replaced by a fixed non-zero constant. Zero mixers are forced to 1 because _cnt[2]
        /// multiplies in NextCountByte, and a zero there would make every count byte zero.
        /// </summary>
        void SetupCnt(uint seed)
        {
            if (seed == 0) seed = 2596254646;
            uint t1 = GenVal(ref seed), t2 = GenVal(ref seed), t3 = GenVal(ref seed), t4 = GenVal(ref seed);
            byte mix1 = (byte)((t1 & 0xFF) ^ (t2 & 0xFF));
            byte mix2 = (byte)((t4 & 0xFF) ^ (t3 & 0xFF));
            if (mix1 == 0) mix1 = 1;
            if (mix2 == 0) mix2 = 1;
            _cnt[0] = (byte)(mix1 ^ mix2);
            _cnt[1] = mix1;
            _cnt[2] = mix2;
        }

        /// <summary>
        /// Runs 32 shift steps on val and returns the final state; it also leaves that state in
        /// val, so the next call continues the sequence.
        /// </summary>
        static uint GenVal(ref uint val)
        {
            for (int j = 0; j < 32; j++)
            {
                uint feedback = val;
                // Combines several low bits of val into one feedback bit at bit 0.
                feedback = (((((((feedback >> 2) ^ val) >> 2) ^ val) >> 1 ^ val) >> 1 ^ val) >> 1 ^ val) & 1u;
                // Rotates val right by one and clears bit 0 to make room for the feedback bit.
                uint rotated = ((val & 1u) << 31 | val >> 1) & 0xFFFFFFFEu;
                val = feedback | rotated;
            }
            return val;
        }

        /// <summary>
        /// Square-and-multiply exponentiation that returns G to the power X modulo P, using 64-bit
        /// intermediates so that products of two values below 2^32 cannot overflow. Example: G=3,
        /// X=5, P=7 gives 243 mod 7 = 5.
        /// </summary>
        internal static uint GPowXModP(uint P, uint X, uint G)
        {
            ulong result = 1, baseVal = G;
            while (X != 0)
            {
                if ((X & 1) != 0) result = (result * baseVal) % P;
                X >>= 1;
                baseVal = (baseVal * baseVal) % P;
            }
            return (uint)result;
        }

        /// <summary>
        /// Treats v as 8 little-endian bytes and replaces each with itself XOR (itself + key byte i
        /// mod 4 + kb), all modulo 256. Example: byte 0x10 with key byte 0x01 and kb 3 gives 0x10 ^
        /// 0x14 = 0x04.
        /// </summary>
        internal static ulong KeyTransformValue(ulong v, uint key, byte kb)
        {
            byte[] val = BitConverter.GetBytes(v);
            byte[] k = BitConverter.GetBytes(key);
            for (int i = 0; i < 8; i++)
                val[i] = (byte)(val[i] ^ (byte)(val[i] + k[i & 3] + kb));
            return BitConverter.ToUInt64(val, 0);
        }

        /// <summary>
        /// One value per CrcTable slice; BuildCrcTable uses entry i for slice i.
        /// </summary>
        static readonly uint[] Polys = new uint[]
        {
            2525746865u, 1996959894u, 3993919788u, 2567524794u, 124634137u, 1886057615u, 3915621685u, 2657392035u,
            249268274u, 2044508324u, 3772115230u, 2547177864u, 162941995u, 2125561021u, 3887607047u, 2428444049u,
            498536548u, 1789927666u, 4088492360u, 2361278942u, 450548861u, 1843258603u, 4107580753u, 2211677639u,
            325883990u, 1684777152u, 4251122042u, 2321926636u, 335633487u, 1661365465u, 4195302755u, 2366115317u,
            997073096u, 1281953886u, 3579855332u, 2724688242u, 1006888145u, 1258607687u, 3524101629u, 2768942443u,
            901097722u, 1119000684u, 3686517206u, 2898065728u, 853044451u, 1172266101u, 3705015759u, 2882616665u,
            651767980u, 1373503546u, 3369554304u, 3218104598u, 565507253u, 1454621731u, 3485111705u, 3099043087u,
            671266974u, 1594198024u, 3337410994u, 2970347812u, 795835527u, 1483230225u, 3244367275u, 3060149565u,
            1994146192u, 31158534u, 2563907772u, 4023717930u, 1907459465u, 112637215u, 2680153253u, 3904427059u,
            2013776290u, 262207796u, 2517215374u, 3775830040u, 2137656763u, 141376813u, 2439277719u, 3865271297u,
            1802195444u, 476864866u, 2238001368u, 4066508878u, 1812370925u, 453092731u, 2181625025u, 4111451223u,
            1672534470u, 314042704u, 2344532202u, 4240017532u, 1658658271u, 366619977u, 2362670323u, 4224994405u,
            1303535960u, 984961486u, 2747007092u, 3569037538u, 1256170817u, 1037604311u, 2765210733u, 3554079995u,
            1131014506u, 879679996u, 2909243462u, 3663771856u, 1141124467u, 855842277u, 2852801631u, 3708648649u,
            1342533948u, 654459306u, 3188396048u, 3373015174u, 1466479909u, 544179635u, 3110523913u, 3462522015u,
            1591671054u, 702138632u, 2966460450u, 3344410804u, 1504918807u, 1051987329u, 3082640443u, 3233442989u,
            3988292384u, 2596254646u, 62317068u, 1957810842u, 3939845945u, 2647816111u, 81470997u, 1943803523u,
            3814918930u, 2489596804u, 225274430u, 2053790376u, 3826175755u, 2466906013u, 167816743u, 2097651377u,
            4027552580u, 2265490130u, 503444072u, 1762050814u, 4150417245u, 2154129355u, 426522225u, 1852507879u,
            4275313526u, 2312317920u, 282753626u, 1742555852u, 4189708143u, 2394877945u, 397917763u, 1622183637u,
            3604390888u, 2714866558u, 953729732u, 1340076626u, 3518719985u, 2797360999u, 1068828381u, 1219638859u,
            3624741850u, 2936675148u, 906185462u, 1090812512u, 3747672003u, 2825379669u, 829329135u, 1181290105u,
            3411129228u, 3160638234u, 628085408u, 1382605366u, 3423369109u, 3138078467u, 570561721u, 1426400815u,
            3317054398u, 2998733608u, 733239954u, 1555261956u, 3268935591u, 3050360625u, 752459403u, 1541320221u,
            2607051440u, 3974361638u, 1969922972u, 40735498u, 2617837225u, 3943577151u, 1913088133u, 83887891u,
            2512341122u, 3803740692u, 2075208622u, 213261112u, 2463272603u, 3855990285u, 2094854071u, 198958881u,
            2262028948u, 4057260610u, 1759359992u, 534414190u, 2176718541u, 4139329115u, 1873836001u, 414664567u,
            2282248928u, 4044319344u, 1711684554u, 285281116u, 2405801727u, 4167216745u, 1634467795u, 376229701u,
            2685067896u, 3608007406u, 1308918612u, 956543938u, 2808555105u, 3495958263u, 1231636301u, 1047427035u,
            2932959818u, 3654703836u, 1088359270u, 936918000u, 2847714899u, 3736837829u, 1202900863u, 817233897u,
            3183343900u, 3401239946u, 1404280368u, 616342438u, 3134208773u, 3453421219u, 1423857641u, 601450431u,
            3009835566u, 3294710456u, 1563958018u, 728705940u, 3033251383u, 3284962977u, 1510858523u, 755166605u
        };

        static readonly uint[] CrcTable = BuildCrcTable();

        /// <summary>
        /// Builds 256 reflected CRC tables of 256 entries each, one per value in Polys, laid end to
        /// end so that slice i starts at i*256.
        /// </summary>
        static uint[] BuildCrcTable()
        {
            uint[] table = new uint[65536];
            for (int i = 0; i < 256; i++)
            {
                uint poly = Polys[i];
                for (int j = 0; j < 256; j++)
                {
                    uint crc = (uint)j;
                    for (int bit = 0; bit < 8; bit++)
                        crc = ((crc & 1) != 0) ? ((crc >> 1) ^ poly) : (crc >> 1);
                    table[(i << 8) + j] = crc;
                }
            }
            return table;
        }
    }
}
