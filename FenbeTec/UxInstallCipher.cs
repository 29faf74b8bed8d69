using System;
using System.IO;

namespace FenbeTec
{
    /// <summary>One file record of the .uxp package directory.</summary>
    internal sealed class UxPkgEntry
    {
        public string RelPath;
        public byte Flags;
        public long Size;
    }

    /// <summary>
    /// The keystream of the .uxp package format and the game server host setting.
    /// The same seed gives the same stream, byte by byte; the state carries over between calls,
    /// so a body may be processed in chunks of any size.
    /// </summary>
    internal static class UxInstallCipher
    {
        const ulong Golden = 0x9E3779B97F4A7C15UL;

        static ulong Mix(ulong z)
        {
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        public static ulong DeriveSeed(ulong seed)
        {
            return Mix(seed + Golden);
        }

        public static void XorStream(byte[] buf, int count, ref ulong state)
        {
            for (int i = 0; i < count; i++)
            {
                state += Golden;
                buf[i] ^= (byte)(Mix(state) >> 56);
            }
        }

        public static void XorStreamFast(byte[] buf, int count, ref uint state)
        {
            uint s = state;
            for (int i = 0; i < count; i++)
            {
                s ^= s << 13; s ^= s >> 17; s ^= s << 5;
                buf[i] ^= (byte)s;
            }
            state = s;
        }

        /// <summary>
        /// The game server host: the first non-empty line of ServerHost.txt beside the launcher,
        /// or "" when there is none (the callers treat an empty endpoint as LAN).
        /// </summary>
        public static string GetServerHost()
        {
            return ReadSetting("ServerHost.txt");
        }

        /// <summary>The first non-empty trimmed line of a file beside the launcher, or "".</summary>
        public static string ReadSetting(string fileName)
        {
            try
            {
                string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
                if (!File.Exists(file)) return "";
                foreach (string line in File.ReadAllLines(file))
                    if (line.Trim().Length > 0) return line.Trim();
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return "";
        }
    }
}
