/*
 * The HTTP patch: each base serves manifest.txt and the files it lists. Manifest lines, split on
 * '|': "latest|<version>", "notes|<text>", and one line per file "version|pk2|path|size|sha1"
 * (pk2 empty for a plain file); blank lines and lines starting with '#' are skipped. A file is
 * served at <base><path>, or at <base><pk2>/<path> when it goes into a PK2 archive. The local
 * version is the number in HttpPatchVersion.txt in the client folder, written after a whole
 * apply succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace FenbeTec
{
    internal static class HttpPatcher
    {
        const string VersionFile = "HttpPatchVersion.txt";

        /// <summary>0 when the marker is missing or unreadable.</summary>
        public static uint ReadLocalVersion(string clientDir)
        {
            try
            {
                uint v;
                string file = Path.Combine(clientDir, VersionFile);
                return File.Exists(file) && uint.TryParse(File.ReadAllText(file).Trim(), out v) ? v : 0u;
            }
            catch (IOException) { return 0u; }
            catch (UnauthorizedAccessException) { return 0u; }
        }

        /// <summary>
        /// Files of the first base that answers whose version is above fromVersion, e.g. from 0
        /// lists every file. Never null: when no base answers, Reachable is false.
        /// </summary>
        public static HttpPatchResult Check(string[] bases, uint fromVersion)
        {
            HttpPatchResult res = ReadManifest(bases);
            if (res == null) return new HttpPatchResult();
            res.Files.RemoveAll(f => f.Version <= fromVersion);
            foreach (HttpPatchFile f in res.Files) res.TotalBytes += f.Size;
            return res;
        }

        /// <summary>
        /// Files whose size or SHA-1 in the client folder (or inside their PK2 archive) differ
        /// from the manifest; null when no base answers, so the caller records nothing as verified.
        /// </summary>
        public static HttpPatchResult Verify(string[] bases, string clientDir, Action<int, string> onProgress)
        {
            HttpPatchResult res = ReadManifest(bases);
            if (res == null) return null;
            List<HttpPatchFile> all = new List<HttpPatchFile>(res.Files);
            res.Files.Clear();
            for (int i = 0; i < all.Count; i++)
            {
                HttpPatchFile f = all[i];
                if (onProgress != null) onProgress(i * 100 / all.Count, f.Path);
                byte[] local = null;
                try { local = ReadLocal(clientDir, f); }
                catch (Exception) { }
                if (local == null || local.LongLength != f.Size || !Sha1Hex(local).Equals(f.Sha1, StringComparison.OrdinalIgnoreCase))
                {
                    res.Files.Add(f);
                    res.TotalBytes += f.Size;
                }
            }
            if (onProgress != null) onProgress(100, "");
            return res;
        }

        /// <summary>
        /// Downloads each file from job.BaseUrl and writes it only when its SHA-1 matches; stops
        /// with false at the first failure. On success the version marker rises to
        /// job.LatestVersion.
        /// </summary>
        public static bool ApplyQuiet(string clientDir, HttpPatchResult job, Action<int, string> onProgress)
        {
            try
            {
                for (int i = 0; i < job.Files.Count; i++)
                {
                    HttpPatchFile f = job.Files[i];
                    if (onProgress != null) onProgress(i * 100 / job.Files.Count, f.Path);
                    byte[] data = Get(job.BaseUrl + UrlPath(f));
                    if (!Sha1Hex(data).Equals(f.Sha1, StringComparison.OrdinalIgnoreCase)) return false;
                    if (!string.IsNullOrEmpty(f.Pk2))
                    {
                        string archivePath = InClient(clientDir, f.Pk2);
                        bool ok = false;
                        ZenvevexPatcher.WithWritableFile(archivePath, delegate
                        {
                            using (Pk2Archive archive = new Pk2Archive(archivePath, ZenvevexSecurity.GetPk2Key(), false))
                                ok = archive.WriteFile(f.Path, data);
                        });
                        if (!ok) return false;
                    }
                    else
                    {
                        string target = InClient(clientDir, f.Path);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        ZenvevexPatcher.WithWritableFile(target, delegate { File.WriteAllBytes(target, data); });
                    }
                }
                if (job.LatestVersion > ReadLocalVersion(clientDir))
                    File.WriteAllText(Path.Combine(clientDir, VersionFile), job.LatestVersion.ToString());
                if (onProgress != null) onProgress(100, "");
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>The manifest of the first base that answers, or null.</summary>
        static HttpPatchResult ReadManifest(string[] bases)
        {
            foreach (string b in bases ?? new string[0])
            {
                string baseUrl = b.EndsWith("/") ? b : b + "/";
                string text;
                try { text = Encoding.UTF8.GetString(Get(baseUrl + "manifest.txt")); }
                catch (Exception) { continue; }
                HttpPatchResult res = new HttpPatchResult { Reachable = true, BaseUrl = baseUrl };
                foreach (string raw in text.Split('\n'))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    string[] fields = line.Split('|');
                    if (fields[0] == "latest" && fields.Length > 1) uint.TryParse(fields[1], out res.LatestVersion);
                    else if (fields[0] == "notes" && fields.Length > 1) res.Notes = line.Substring(6);
                    else if (fields.Length == 5)
                        res.Files.Add(new HttpPatchFile { Version = uint.Parse(fields[0]), Pk2 = fields[1], Path = fields[2], Size = long.Parse(fields[3]), Sha1 = fields[4] });
                }
                return res;
            }
            return null;
        }

        static byte[] Get(string url)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = 15000;
            req.ReadWriteTimeout = 30000;
            using (WebResponse resp = req.GetResponse())
            using (Stream rs = resp.GetResponseStream())
            using (MemoryStream ms = new MemoryStream())
            {
                rs.CopyTo(ms);
                return ms.ToArray();
            }
        }

        static string UrlPath(HttpPatchFile f)
        {
            return ((string.IsNullOrEmpty(f.Pk2) ? "" : f.Pk2 + "/") + f.Path).Replace('\\', '/').TrimStart('/');
        }

        /// <summary>A path under the client folder; one that climbs out of it throws.</summary>
        static string InClient(string clientDir, string rel)
        {
            string root = Path.GetFullPath(clientDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(root, rel.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar)));
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new IOException("Path outside the client folder: " + rel);
            return full;
        }

        static byte[] ReadLocal(string clientDir, HttpPatchFile f)
        {
            if (string.IsNullOrEmpty(f.Pk2))
            {
                string file = InClient(clientDir, f.Path);
                return File.Exists(file) ? File.ReadAllBytes(file) : null;
            }
            string archivePath = InClient(clientDir, f.Pk2);
            if (!File.Exists(archivePath)) return null;
            using (Pk2Archive archive = new Pk2Archive(archivePath, ZenvevexSecurity.GetPk2Key(), true))
                return archive.TryReadFile(f.Path);
        }

        static string Sha1Hex(byte[] data)
        {
            using (SHA1 sha = SHA1.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }
    }
}
