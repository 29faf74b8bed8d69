// TEMPORARY placeholder (issue 7): replace with the real HttpPatcher and delete this file.
using System;
namespace FenbeTec
{
    internal static class HttpPatcher
    {
        public static uint ReadLocalVersion(string clientDir) { throw new NotImplementedException("pending issue 7"); }
        public static HttpPatchResult Check(string[] bases, uint fromVersion) { throw new NotImplementedException("pending issue 7"); }
        public static HttpPatchResult Verify(string[] bases, string clientDir, Action<int, string> onProgress) { throw new NotImplementedException("pending issue 7"); }
        public static bool ApplyQuiet(string clientDir, HttpPatchResult job, Action<int, string> onProgress) { throw new NotImplementedException("pending issue 7"); }
    }
}
