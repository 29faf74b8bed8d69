// TEMPORARY placeholder (issue 8): replace with the real UxInstallCipher / UxPkgEntry and delete this file.
using System;
namespace FenbeTec
{
    internal sealed class UxPkgEntry { public string RelPath; public byte Flags; public long Size; }
    internal static class UxInstallCipher
    {
        public static ulong DeriveSeed(ulong seed) { throw new NotImplementedException("pending issue 8"); }
        public static void XorStream(byte[] buf, int count, ref ulong state) { throw new NotImplementedException("pending issue 8"); }
        public static void XorStreamFast(byte[] buf, int count, ref uint state) { throw new NotImplementedException("pending issue 8"); }
        public static string GetServerHost() { return ""; }
    }
}
