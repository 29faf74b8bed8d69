/*
 * Patches a game client folder whose PK2 archives are opened through Pk2Archive with the key from
 * ZenvevexSecurity.GetPk2Key. ConfigureGateway rewrites gateway addresses in DIVISIONINFO.TXT.
 * ReadMediaVersion and WriteMediaVersion keep the client version in SV.T. ApplyLanguagePack copies
 * language variants over the active text files. CheckGatewayPatch asks the gateway over TCP for
 * the latest version, a download host and a file list, and DownloadAndApplyPatch takes that
 * result, fetches each file and writes it into an archive or onto disk, with every write wrapped
 * by WithWritableFile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Text;

namespace FenbeTec
{
    internal static class ZenvevexPatcher
    {
        /// <summary>
        /// Runs action with ReadOnly, Hidden and System cleared on path when any of them is set,
        /// then puts back the saved attributes minus ReadOnly, ignoring errors from that restore.
        /// If the file does not exist the action still runs and nothing is restored, so it can also
        /// wrap the creation of a new file.
        /// </summary>
        internal static void WithWritableFile(string path, Action action)
        {
            // PK2 dosyalari read-only / gizli+sistem ozniteligi tasiyabiliyor.
            FileAttributes savedAttributes = FileAttributes.Normal;
            bool unlocked = false;
            try
            {
                if (File.Exists(path))
                {
                    savedAttributes = File.GetAttributes(path);
                    if ((savedAttributes & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System)) != 0)
                    {
                        File.SetAttributes(path, FileAttributes.Normal);
                        unlocked = true;
                    }
                }
                action();
            }
            finally
            {
                // Restores only when this call changed the attributes and the file still exists;
                // an action that deleted the file leaves nothing to restore.
                if (unlocked && File.Exists(path))
                {
                    try { File.SetAttributes(path, savedAttributes & ~FileAttributes.ReadOnly); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Parses DIVISIONINFO.TXT and re-serializes it into a new buffer in one pass, replacing
        /// gateway addresses with endpoint. The archive is reopened for writing only when at least
        /// one address changed, so a client that is already configured is left untouched. Missing
        /// or malformed data throws InvalidDataException.
        /// </summary>
        public static void ConfigureGateway(
            string clientDir,
            string endpoint,
            string lanServer,
            string publicServer)
        {
            string mediaPath = Path.Combine(clientDir, "Media.pk2");
            byte[] rewritten = null;

            // This open, with the flag true, is used only to read; it is disposed before the write
            // below reopens the archive with false.
            using (Pk2Archive archive = new Pk2Archive(mediaPath, ZenvevexSecurity.GetPk2Key(), true))
            {
                byte[] info = archive.TryReadFile("DIVISIONINFO.TXT");
                if (info == null) throw new InvalidDataException("Missing gateway configuration.");

                using (BinaryReader reader = new BinaryReader(new MemoryStream(info)))
                using (MemoryStream output = new MemoryStream())
                using (BinaryWriter writer = new BinaryWriter(output))
                {
                    // Copied layout: one leading byte, then a division count byte; each division
                    // is a name value, an address count byte and that many address values.
                    writer.Write(reader.ReadByte());
                    byte divisionCount = reader.ReadByte();
                    writer.Write(divisionCount);
                    bool changed = false;

                    for (int d = 0; d < divisionCount; d++)
                    {
                        WriteDivisionValue(writer, ReadDivisionValue(reader));
                        byte addressCount = reader.ReadByte();
                        writer.Write(addressCount);
                        for (int a = 0; a < addressCount; a++)
                        {
                            byte[] value = ReadDivisionValue(reader);
                            string text = Encoding.ASCII.GetString(value);
                            if (text != endpoint && (text == lanServer || text == publicServer || text == "127.0.0.1"))
                            {
                                value = Encoding.ASCII.GetBytes(endpoint);
                                changed = true;
                            }
                            WriteDivisionValue(writer, value);
                        }
                    }

                    // Any bytes after the last division are carried over unchanged, so trailing
                    // data survives the rewrite.
                    writer.Write(reader.ReadBytes((int)(reader.BaseStream.Length - reader.BaseStream.Position)));
                    // Unchanged content leaves rewritten null, which skips the whole write step
                    // below.
                    if (changed) rewritten = output.ToArray();
                }
            }

            if (rewritten != null)
            {
                // Same clear-and-restore as WithWritableFile, except that the full original
                // attributes, ReadOnly included, are put back afterwards.
                FileAttributes originalAttributes = FileAttributes.Normal;
                bool unlocked = false;
                try
                {
                    originalAttributes = File.GetAttributes(mediaPath);
                    if ((originalAttributes & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System)) != 0)
                    {
                        File.SetAttributes(mediaPath, FileAttributes.Normal);
                        unlocked = true;
                    }
                    using (Pk2Archive archive = new Pk2Archive(mediaPath, ZenvevexSecurity.GetPk2Key(), false))
                    {
                        // A false return from WriteFile becomes an IOException; the finally block
                        // still restores the attributes.
                        if (!archive.WriteFile("DIVISIONINFO.TXT", rewritten))
                            throw new IOException("Could not save the gateway configuration.");
                    }
                }
                finally
                {
                    if (unlocked)
                    {
                        try { File.SetAttributes(mediaPath, originalAttributes); }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Reads one value: a 32-bit length, that many bytes, then a required zero byte. The check
        /// subtracts one so the terminator must also fit in what remains. A negative length, one
        /// running past the end or a non-zero terminator throws InvalidDataException.
        /// </summary>
        private static byte[] ReadDivisionValue(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            if (length < 0 || length > reader.BaseStream.Length - reader.BaseStream.Position - 1)
                throw new InvalidDataException("Invalid gateway configuration.");
            byte[] value = reader.ReadBytes(length);
            if (reader.ReadByte() != 0) throw new InvalidDataException("Invalid gateway configuration.");
            return value;
        }

        /// <summary>
        /// Inverse of ReadDivisionValue: the array length as a 32-bit integer, the bytes, then a
        /// zero byte.
        /// </summary>
        private static void WriteDivisionValue(BinaryWriter writer, byte[] value)
        {
            writer.Write(value.Length);
            writer.Write(value);
            writer.Write((byte)0);
        }

        // ---------- SV.T: client surumu (Media.pk2 icinde, Blowfish ile sifreli) ----------
        // Media.pk2 icindeki client surumunu okur (yama algilama icin).
        public static uint ReadMediaVersion(string clientDir)
        {
            // Every failure falls back to 469: a missing archive, a missing or short SV.T, a bad
            // length, text that is not an unsigned number, or any exception from the archive.
            string mediaPath = Path.Combine(clientDir, "Media.pk2");
            if (!File.Exists(mediaPath)) return 469u;
            try
            {
                using (Pk2Archive archive = new Pk2Archive(mediaPath, ZenvevexSecurity.GetPk2Key(), true))
                {
                    byte[] sv = archive.TryReadFile("SV.T");
                    // SV.T must hold a 4-byte length and at least 8 encrypted bytes, hence the
                    // 12-byte minimum; the length must also fit after its prefix.
                    if (sv != null && sv.Length >= 12)
                    {
                        int len = BitConverter.ToInt32(sv, 0);
                        if (len >= 8 && 4 + len <= sv.Length)
                        {
                            byte[] enc = new byte[len];
                            Buffer.BlockCopy(sv, 4, enc, 0, len);
                            BlowfishSro bf = new BlowfishSro();
                            // The Blowfish key is the ASCII bytes of SILKROAD, the same as in
                            // WriteMediaVersion, so the two round-trip.
                            bf.InitRaw(Encoding.ASCII.GetBytes("SILKROAD"));
                            bf.DecodeInPlace(enc, 0, len);
                            // Trailing zero, space and newline padding from the 8-byte block is
                            // trimmed before parsing; 470 followed by five zero bytes parses to
                            // 470.
                            string txt = Encoding.ASCII.GetString(enc).TrimEnd('\0', ' ', '\r', '\n');
                            uint v;
                            if (uint.TryParse(txt, out v)) return v;
                        }
                    }
                }
            }
            catch { }
            return 469u;
        }

        /// <summary>
        /// Stores version in SV.T as its ASCII decimal digits, zero-padded into one 8-byte block
        /// and encrypted with the key ReadMediaVersion uses. Digits after the eighth are dropped,
        /// so values of 100000000 or more do not round-trip. Does nothing when Media.pk2 is absent;
        /// a failed write throws IOException.
        /// </summary>
        public static void WriteMediaVersion(string clientDir, uint version)
        {
            string mediaPath = Path.Combine(clientDir, "Media.pk2");
            if (!File.Exists(mediaPath)) return;

            byte[] plain = new byte[8];
            byte[] verBytes = Encoding.ASCII.GetBytes(version.ToString());
            Buffer.BlockCopy(verBytes, 0, plain, 0, Math.Min(verBytes.Length, 8));

            BlowfishSro bf = new BlowfishSro();
            bf.InitRaw(Encoding.ASCII.GetBytes("SILKROAD"));
            bf.EncodeInPlace(plain, 0, 8);

            byte[] payload = new byte[1024]; // [4-byte length=8][encrypted version]
            // Only the first 12 bytes of the 1024-byte buffer carry data; the rest stays zero.
            BitConverter.GetBytes(8).CopyTo(payload, 0);
            Buffer.BlockCopy(plain, 0, payload, 4, 8);

            WithWritableFile(mediaPath, delegate
            {
                using (Pk2Archive archive = new Pk2Archive(mediaPath, ZenvevexSecurity.GetPk2Key(), false))
                {
                    if (!archive.WriteFile("SV.T", payload))
                        throw new IOException("SV.T yazilamadi.");
                }
            });
        }

        // ---------- Dil paketi ----------
        // Media.pk2 icindeki textdata dosyalarinin _en/_tr surumunu etkin .txt dosyasinin uzerine yazar.
        public static bool ApplyLanguagePack(string clientDir, string lang)
        {
            // Returns false only when Media.pk2 is missing or a copy fails to write; a variant
            // that is missing or empty is skipped and still counts as success.
            string mediaPath = Path.Combine(clientDir, "Media.pk2");
            if (!File.Exists(mediaPath)) return false;

            // Only en, in any case, selects the _en variants; every other lang value, null
            // included, selects _tr.
            string suf = string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase) ? "_en.txt" : "_tr.txt";
            string[] bases = new string[]
            {
                "server_dep\\silkroad\\textdata\\textuisystem",
                "server_dep\\silkroad\\textdata\\texthelp",
                "server_dep\\silkroad\\textdata\\textevent"
            };

            bool ok = true;
            // All three copies share one archive open inside a single WithWritableFile call, so
            // the attributes are cleared and restored once.
            WithWritableFile(mediaPath, delegate
            {
                using (Pk2Archive archive = new Pk2Archive(mediaPath, ZenvevexSecurity.GetPk2Key(), false))
                {
                    foreach (string b in bases)
                    {
                        byte[] content = archive.TryReadFile(b + suf);
                        if (content != null && content.Length > 0 && !archive.WriteFile(b + ".txt", content))
                            ok = false;
                    }
                }
            });
            return ok;
        }

        // ---------- DownloadServer yama kontrolu ----------
        public static PatchCheckResult CheckGatewayPatch(string host, int port, uint curVer)
        {
            // Latest starts equal to current, so every early return reports no newer version.
            PatchCheckResult result = new PatchCheckResult
            {
                CurrentVersion = curVer,
                LatestVersion = curVer
            };

            try
            {
                using (TcpClient tcp = new TcpClient())
                {
                    // Waits at most 2500 ms for the connection; on timeout the result returns with
                    // ServerOnline still false.
                    IAsyncResult conn = tcp.BeginConnect(host, port, null, null);
                    if (!conn.AsyncWaitHandle.WaitOne(2500))
                    {
                        result.Message = "Gateway zaman asimi";
                        return result;
                    }
                    tcp.EndConnect(conn);
                    // Each read may then block up to 5000 ms. A timeout throws into the catch,
                    // which reports a connection failure even though ServerOnline is already true.
                    tcp.ReceiveTimeout = 5000;
                    result.ServerOnline = true;

                    NetworkStream stream = tcp.GetStream();
                    // Raw bytes are fed to SroSecClient, which yields decoded packets; FlushOut
                    // right after each Feed sends whatever it has queued back on the stream.
                    var client = new SroSecClient();
                    var nmpFrag = new Dictionary<ushort, MemoryStream>();
                    ushort nmpOp = 0; int nmpRem = 0; bool patchSent = false;
                    byte[] buf = new byte[16384];

                    // At most 500 reads are made; running out of reads or a closed stream ends the
                    // loop and returns the result as filled so far.
                    for (int i = 0; i < 500; i++)
                    {
                        int n = stream.Read(buf, 0, buf.Length);
                        if (n <= 0) break;
                        client.Feed(buf, 0, n);
                        client.FlushOut(stream);

                        ushort op; byte[] body;
                        while (client.NextPacket(out op, out body))
                        {
                            if (op != 0x600D || body.Length == 0) continue;

                            byte nmp = body[0];
                            // A body starting 0x01 announces a fragmented message, with a 16-bit
                            // fragment count at offset 1 and the inner opcode at offset 3. A body
                            // starting 0x00 carries one fragment after its first byte and is
                            // appended to the buffer of the last announced opcode.
                            if (nmp == 0x01 && body.Length >= 5)
                            {
                                nmpRem = BitConverter.ToUInt16(body, 1);
                                nmpOp  = BitConverter.ToUInt16(body, 3);
                                nmpFrag[nmpOp] = new MemoryStream();
                            }
                            else if (nmp == 0x00 && nmpOp != 0)
                            {
                                nmpFrag[nmpOp].Write(body, 1, body.Length - 1);
                                nmpRem--;
                                // When the count reaches zero the buffer holds the whole inner
                                // message; only 0x6005 and 0xA100 are acted on.
                                if (nmpRem <= 0)
                                {
                                    byte[] assembled = nmpFrag[nmpOp].ToArray();
                                    if (nmpOp == 0x6005 && !patchSent) // GetDownload ready -> patch iste
                                    {
                                        // The request is sent once: byte 0x16, a 16-bit length of
                                        // SR_Client, its 9 ASCII bytes, then curVer as 32 bits, 16
                                        // bytes in all.
                                        patchSent = true;
                                        byte[] modBytes = Encoding.ASCII.GetBytes("SR_Client");
                                        byte[] request = new byte[3 + modBytes.Length + 4];
                                        request[0] = 0x16;
                                        BitConverter.GetBytes((ushort)modBytes.Length).CopyTo(request, 1);
                                        Buffer.BlockCopy(modBytes, 0, request, 3, modBytes.Length);
                                        BitConverter.GetBytes(curVer).CopyTo(request, 3 + modBytes.Length);
                                        client.Send(0x6100, request, false);
                                        client.FlushOut(stream);
                                    }
                                    else if (nmpOp == 0xA100 && assembled.Length > 0) // PatchInfo yaniti
                                    {
                                        // A first byte of 0x01 sets UpToDate and ends the check.
                                        if (assembled[0] == 0x01)
                                        {
                                            result.UpToDate = true;
                                            result.Message = "Guncel";
                                            return result;
                                        }
                                        // Otherwise the body must start 0x02 0x02, followed by a
                                        // 16-bit host length and host text, a 16-bit port, the
                                        // 32-bit latest version and entries each led by 0x01.
                                        // Example: hostLen 9 puts the port at offset 13, the
                                        // version at 15 and the first entry flag at 19.
                                        if (assembled[0] == 0x02 && assembled.Length > 8 && assembled[1] == 0x02)
                                        {
                                            int pos = 2;
                                            ushort hostLen = BitConverter.ToUInt16(assembled, pos); pos += 2;
                                            result.DlHost = Encoding.ASCII.GetString(assembled, pos, hostLen); pos += hostLen;
                                            result.DlPort = BitConverter.ToUInt16(assembled, pos); pos += 2;
                                            result.LatestVersion = BitConverter.ToUInt32(assembled, pos); pos += 4;
                                            // Each entry holds a 32-bit id, a length-prefixed
                                            // name, a length-prefixed directory, a 32-bit size and
                                            // one pack flag byte; a byte other than 0x01, or the
                                            // end of the data, stops the list.
                                            while (pos < assembled.Length && assembled[pos] == 0x01)
                                            {
                                                pos++;
                                                uint id = BitConverter.ToUInt32(assembled, pos); pos += 4;
                                                ushort nameLen = BitConverter.ToUInt16(assembled, pos); pos += 2;
                                                string name = Encoding.ASCII.GetString(assembled, pos, nameLen); pos += nameLen;
                                                ushort dirLen = BitConverter.ToUInt16(assembled, pos); pos += 2;
                                                string dir = Encoding.ASCII.GetString(assembled, pos, dirLen); pos += dirLen;
                                                uint size = BitConverter.ToUInt32(assembled, pos); pos += 4;
                                                byte toPack = assembled[pos++];
                                                result.Files.Add(new PatchFileItem { Id = id, Name = name, RelDir = dir, Size = size, ToBePacked = toPack });
                                            }
                                            result.UpToDate = false;
                                            result.Message = "Yama bulundu (" + result.Files.Count + " dosya)";
                                            return result;
                                        }
                                        // Any other 0xA100 body ends the check with a no-answer
                                        // message.
                                        result.Message = "Sunucu yanıtı alınamadı";
                                        return result;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Every exception, read timeouts and parse overruns included, becomes a
                // connection-failure message instead of being thrown.
                result.Message = "Sunucu bağlantısı kurulamadı";
            }
            return result;
        }

        // ---------- DownloadServer dosya indir + uygula ----------
        public static int DownloadAndApplyPatch(string clientDir, PatchCheckResult patch, Action<int, string> onProgress)
        {
            // Returns 0 without connecting when there is no patch, no files or no download host.
            // Otherwise it returns the number of files written, and throws when none could be
            // written.
            if (patch == null || patch.Files.Count == 0 || string.IsNullOrEmpty(patch.DlHost)) return 0;

            long totalBytes = 0;
            // Each size counts as at least 1, so zero-size files still move progress and the total
            // is never zero. Example: sizes 100, 0 and 900 give a total of 1001.
            foreach (PatchFileItem f in patch.Files) totalBytes += Math.Max(1u, f.Size);
            long doneBytes = 0;
            int applied = 0;

            // There is no connect timeout here, and connection errors propagate to the caller.
            using (TcpClient tcp = new TcpClient(patch.DlHost, patch.DlPort))
            {
                tcp.ReceiveTimeout = 8000;
                NetworkStream stream = tcp.GetStream();
                var client = new SroSecClient();
                var nmpFrag = new Dictionary<ushort, MemoryStream>();
                ushort nmpOp = 0; int nmpRem = 0;
                byte[] buf = new byte[32768];

                bool ready = false;
                // Waits for the fragmented 0x6005 message to complete before requesting files,
                // using the same fragment rules as CheckGatewayPatch; if the stream closes first,
                // ready stays false and an IOException follows.
                while (!ready)
                {
                    int n = stream.Read(buf, 0, buf.Length);
                    if (n <= 0) break;
                    client.Feed(buf, 0, n);
                    client.FlushOut(stream);
                    ushort op; byte[] body;
                    while (client.NextPacket(out op, out body))
                    {
                        if (op != 0x600D || body.Length == 0) continue;
                        if (body[0] == 0x01 && body.Length >= 5) { nmpRem = BitConverter.ToUInt16(body, 1); nmpOp = BitConverter.ToUInt16(body, 3); nmpFrag[nmpOp] = new MemoryStream(); }
                        else if (body[0] == 0x00 && nmpOp != 0)
                        {
                            nmpFrag[nmpOp].Write(body, 1, body.Length - 1);
                            nmpRem--;
                            if (nmpRem == 0 && nmpOp == 0x6005) ready = true;
                        }
                    }
                }
                if (!ready) throw new IOException("DownloadServer hazir yaniti vermedi.");

                for (int i = 0; i < patch.Files.Count; i++)
                {
                    PatchFileItem item = patch.Files[i];
                    // The request body is 8 bytes: the 32-bit id in the first four and zeros
                    // after.
                    byte[] id = new byte[8]; BitConverter.GetBytes(item.Id).CopyTo(id, 0);
                    client.Send(0x6004, id, false);
                    client.FlushOut(stream);

                    MemoryStream fileData = new MemoryStream();
                    bool fileDone = false; byte status = 0;
                    // Bodies of 0x1001 and 0x1004 are appended as file data until a 0xA004 packet
                    // supplies the status byte; a closed stream stops the wait early with status
                    // 0, so the file is skipped.
                    while (!fileDone)
                    {
                        int n = stream.Read(buf, 0, buf.Length);
                        if (n <= 0) break;
                        client.Feed(buf, 0, n);
                        client.FlushOut(stream);
                        ushort op; byte[] body;
                        while (client.NextPacket(out op, out body))
                        {
                            if (op == 0x1001 || op == 0x1004) // DataBlock
                            {
                                fileData.Write(body, 0, body.Length);
                                // Progress is the bytes of finished files plus the bytes received
                                // so far, capped at 99 so that 100 is only reported at the end.
                                // Example: 50 bytes into the first file of a 1001-byte total gives
                                // 4.
                                int pct = (int)Math.Min(99, ((doneBytes + fileData.Length) * 100) / Math.Max(1, totalBytes));
                                if (onProgress != null) onProgress(pct, "Guncelleniyor... (%" + pct + ")");
                            }
                            else if (op == 0xA004) // FileInfo status
                            {
                                status = body.Length > 0 ? body[0] : (byte)0;
                                fileDone = true;
                            }
                        }
                    }
                    // The listed size, not the received length, is added after each file, so
                    // progress stays in step with the total. Example: after the 100-byte first
                    // file of 1001, progress is 9.
                    doneBytes += Math.Max(1, item.Size);
                    int totalPct = (int)Math.Min(99, (doneBytes * 100) / Math.Max(1, totalBytes));
                    if (onProgress != null) onProgress(totalPct, "Guncelleniyor... (%" + totalPct + ")");

                    // Content is unwrapped from zlib when it looks compressed; otherwise the raw
                    // bytes are used.
                    byte[] content = TryDecompressZlibIfWrapped(fileData.ToArray());
                    // Only status 0x01 with non-empty content is applied; other files are skipped
                    // without being counted.
                    if (status == 0x01 && content.Length > 0)
                    {
                        // Hedef yol: sunucudaki goreli dizin + dosya adi; bos veya "." dizin client kokudur.
                        string rel = (item.RelDir ?? "").Trim('\\', '/', ' ');
                        if (rel == ".") rel = "";
                        string relFull = string.IsNullOrEmpty(rel) ? item.Name : (rel + "\\" + item.Name);

                        // A pack flag of 1 routes the file into an archive. A leading media,
                        // particles, music, map or data folder picks that archive and is stripped;
                        // anything else goes into Data.pk2 with its full path. Example:
                        // Media\server_dep\a.txt becomes server_dep\a.txt inside Media.pk2.
                        if (item.ToBePacked == 1)
                        {
                            string relLower = relFull.ToLowerInvariant();
                            string pk2 = "Data.pk2", innerPath = relFull;
                            if (relLower.StartsWith("media\\")) { pk2 = "Media.pk2"; innerPath = relFull.Substring(6); }
                            else if (relLower.StartsWith("particles\\")) { pk2 = "Particles.pk2"; innerPath = relFull.Substring(10); }
                            else if (relLower.StartsWith("music\\")) { pk2 = "Music.pk2"; innerPath = relFull.Substring(6); }
                            else if (relLower.StartsWith("map\\")) { pk2 = "Map.pk2"; innerPath = relFull.Substring(4); }
                            else if (relLower.StartsWith("data\\")) { pk2 = "Data.pk2"; innerPath = relFull.Substring(5); }
                            string pk2Full = Path.Combine(clientDir, pk2);
                            // A missing archive skips the file without counting it, which can lead
                            // to the none-applied error below.
                            if (File.Exists(pk2Full))
                            {
                                WithWritableFile(pk2Full, delegate
                                {
                                    using (Pk2Archive archive = new Pk2Archive(pk2Full, ZenvevexSecurity.GetPk2Key(), false))
                                    {
                                        // A failed archive write throws and aborts the remaining
                                        // files.
                                        if (!archive.WriteFile(innerPath, content))
                                            throw new IOException("PK2 dosyasina yazilamadi: " + innerPath);
                                    }
                                });
                                applied++;
                            }
                        }
                        else
                        {
                            string diskDest = Path.Combine(clientDir, relFull);
                            // Loose files are written only when the combined path resolves inside
                            // clientDir, so a name or directory whose .. segments lead outside it
                            // is skipped.
                            if (IsInsideDirectory(clientDir, diskDest))
                            {
                                string diskDir = Path.GetDirectoryName(diskDest);
                                if (!string.IsNullOrEmpty(diskDir)) Directory.CreateDirectory(diskDir);
                                WithWritableFile(diskDest, delegate { File.WriteAllBytes(diskDest, content); });
                                applied++;
                            }
                        }
                    }
                }
            }

            // A non-empty file list with zero files written counts as failure.
            if (patch.Files.Count > 0 && applied == 0)
                throw new IOException("Gateway yama dosyalari alinamadi (status/icerik bos).");

            // Tüm dosyalar uygulandıysa sunucu aynı sürümü tekrar göndermesin diye Media.pk2'ye SV.T yaz
            if (patch.LatestVersion > patch.CurrentVersion && applied == patch.Files.Count)
                WriteMediaVersion(clientDir, patch.LatestVersion);

            // The final 100 is reported only after SV.T has been handled.
            if (onProgress != null) onProgress(100, "Guncelleme tamamlandi");
            return applied;
        }

        /// <summary>
        /// Resolves both paths to full form and tests for a case-insensitive prefix. The separator
        /// added to root keeps a sibling such as game2 from matching game; an empty baseDir means
        /// the current directory.
        /// </summary>
        private static bool IsInsideDirectory(string baseDir, string path)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns decompressed bytes when data is zlib, either behind a 4-byte length prefix or
        /// raw, and otherwise returns data unchanged. Inputs shorter than 8 bytes are returned as
        /// they are.
        /// </summary>
        private static byte[] TryDecompressZlibIfWrapped(byte[] data)
        {
            if (data == null || data.Length < 8) return data;
            // Sarmalanmis bicim: 4-byte decompressed_size + zlib stream (data[4..5] zlib basligi)
            if (data[4] == 0x78 && (data[5] == 0x9C || data[5] == 0x01 || data[5] == 0xDA || data[5] == 0x5E))
            {
                // The wrapped output is accepted only when its length equals the 32-bit prefix; a
                // mismatch or a decode error falls through to the raw check.
                uint origLen = BitConverter.ToUInt32(data, 0);
                try
                {
                    // Offset 6 skips the 4-byte length and the 2-byte zlib header, because
                    // DeflateStream expects raw deflate data; the trailing checksum is not
                    // checked.
                    using (var inMs = new MemoryStream(data, 6, data.Length - 6))
                    using (var ds = new DeflateStream(inMs, CompressionMode.Decompress))
                    using (var outMs = new MemoryStream())
                    {
                        ds.CopyTo(outMs);
                        byte[] result = outMs.ToArray();
                        if ((uint)result.Length == origLen) return result;
                    }
                }
                catch { }
            }
            // Fallback: ham 0x78 başlangıç
            if (data[0] == 0x78 && (data[1] == 0x9C || data[1] == 0x01 || data[1] == 0xDA))
            {
                try
                {
                    // The raw form skips only the 2-byte header and accepts any non-empty output.
                    using (var inMs = new MemoryStream(data, 2, data.Length - 2))
                    using (var ds = new DeflateStream(inMs, CompressionMode.Decompress))
                    using (var outMs = new MemoryStream())
                    {
                        ds.CopyTo(outMs);
                        byte[] result = outMs.ToArray();
                        if (result.Length > 0) return result;
                    }
                }
                catch { }
            }
            // Data that fails both checks is passed through, so uncompressed payloads are used as
            // received.
            return data;
        }


    }
}
