/*
 * Blowfish over whole 8-byte blocks in place, as the PK2 archive tables, the version file and the
 * gateway protocol use it. The cipher itself is BouncyCastle's BlowfishEngine; this class adds the
 * key preparation and the byte order: each 32-bit half of a block is stored little-endian, while
 * the engine reads its halves big-endian, so every half is turned round on the way in and out.
 * A trailing part shorter than 8 bytes is left as it is.
 */
using System;
using System.Text;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace FenbeTec
{
    internal sealed class BlowfishSro
    {
        BlowfishEngine _enc, _dec;

        /// <summary>
        /// Keys the cipher with the ASCII bytes of an archive key; Blowfish takes 1 to 56 bytes,
        /// so a longer key is cut.
        /// </summary>
        public void InitPk2(string key)
        {
            byte[] kb = Encoding.ASCII.GetBytes(key ?? "");
            if (kb.Length > 56) Array.Resize(ref kb, 56);
            InitRaw(kb);
        }

        public void InitRaw(byte[] key)
        {
            _enc = new BlowfishEngine();
            _enc.Init(true, new KeyParameter(key));
            _dec = new BlowfishEngine();
            _dec.Init(false, new KeyParameter(key));
        }

        public void EncodeInPlace(byte[] buf, int offset, int length) { Run(_enc, buf, offset, length); }

        public void DecodeInPlace(byte[] buf, int offset, int length) { Run(_dec, buf, offset, length); }

        static void Run(BlowfishEngine engine, byte[] buf, int offset, int length)
        {
            if (engine == null) throw new InvalidOperationException("Blowfish key not set");
            byte[] block = new byte[8];
            for (int pos = offset; pos + 8 <= offset + length; pos += 8)
            {
                Swap(buf, pos, block);
                engine.ProcessBlock(block, 0, block, 0);
                Swap(block, 0, buf, pos);
            }
        }

        static void Swap(byte[] src, int off, byte[] dst, int dstOff = 0)
        {
            for (int i = 0; i < 8; i++) dst[dstOff + i] = src[off + (i & ~3) + 3 - (i & 3)];
        }
    }
}
