// TEMPORARY placeholder (issue 6): replace with the real ZenvevexSecurity and delete this file.
using System;
namespace FenbeTec
{
    internal static class ZenvevexSecurity
    {
        public static string GetPk2Key() { throw new NotImplementedException("pending issue 6"); }
        public static string BuildLaunchSignature() { throw new NotImplementedException("pending issue 6"); }
    }
}
