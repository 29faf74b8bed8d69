/*
 * Plain data records for an HTTP patch listing: each file carries a version, a Pk2 name, a path, a
 * size and a Sha1 string, and a result gathers files with reachability and totals.
 */
using System;
using System.Collections.Generic;

namespace FenbeTec
{
    internal sealed class HttpPatchFile
    {
        public uint Version;
        public string Pk2;
        public string Path;
        public long Size;
        public string Sha1;
    }

    internal sealed class HttpPatchResult
    {
        public bool Reachable;
        public uint LatestVersion;
        public readonly List<HttpPatchFile> Files = new List<HttpPatchFile>();
        public string BaseUrl;
        public string Notes;
        public long TotalBytes;
    }
}
