/*
 * Reads and writes files inside a PK2 archive whose directory tables are Blowfish-encoded blocks
 * of 20 entries of 128 bytes each. FindEntry walks a path from the root table at offset 256,
 * following each folder's chain of blocks, and can create missing folders through CreateSubfolder.
 * TryReadFile and WriteFile build on it; file contents are read and written as stored, at the
 * offset and size held in the entry. New tables, new folders and any file data that does not fit
 * its old place are appended at the end of the file, which PadToReadBlock then rounds up to a
 * multiple of 4096. Every method sets the shared FileStream's position itself before reading or
 * writing.
 */
using System;
using System.IO;
using System.Text;

namespace FenbeTec
{
    /// <summary>
    /// Minimal PK2 archive reader/writer.
    /// </summary>
    internal sealed class Pk2Archive : IDisposable
    {
        /// <summary>
        /// The root folder's first table block starts right after this header, at offset 256.
        /// </summary>
        const int HeaderSize = 256;
        /// <summary>
        /// Entry layout: type at byte 0 (0 free, 1 folder, 2 file), zero-padded name in bytes
        /// 1..89, timestamps at 90 and 98, data or folder offset at 106 and size at 114.
        /// </summary>
        const int EntrySize = 128;
        const int BlockEntries = 20;
        /// <summary>
        /// The 8 bytes at BlockSize - 10 (offset 2550) of each table block hold the offset of the
        /// next block in the folder's chain, or 0 at the end.
        /// </summary>
        const int BlockSize = EntrySize * BlockEntries;

        readonly FileStream _fs;
        readonly bool _readOnly;
        /// <summary>
        /// A single Blowfish instance, keyed once in the constructor, encodes and decodes every
        /// table block.
        /// </summary>
        readonly BlowfishSro _bf = new BlowfishSro();

        /// <summary>
        /// A null or empty key falls back to ZenvevexSecurity.GetPk2Key(). The file must already
        /// exist, and other processes may read it but not write it while it is open.
        /// </summary>
        public Pk2Archive(string path, string key = null, bool readOnly = false)
        {
            if (string.IsNullOrEmpty(key)) key = ZenvevexSecurity.GetPk2Key();
            _readOnly = readOnly;
            _fs = new FileStream(path, FileMode.Open, readOnly ? FileAccess.Read : FileAccess.ReadWrite, FileShare.Read);
            _bf.InitPk2(key);
        }

        public void Dispose() { _fs.Dispose(); }

        /// <summary>
        /// Reads one whole table block, looping because Read may return fewer bytes than asked, and
        /// throws if the file ends inside the block.
        /// </summary>
        byte[] ReadBlock(long blockOffset)
        {
            byte[] plain = new byte[BlockSize];
            _fs.Seek(blockOffset, SeekOrigin.Begin);
            int got = 0;
            while (got < BlockSize)
            {
                int n = _fs.Read(plain, got, BlockSize - got);
                if (n <= 0) throw new EndOfStreamException("Unexpected EOF in PK2 block");
                got += n;
            }
            _bf.DecodeInPlace(plain, 0, BlockSize);
            return plain;
        }

        /// <summary>
        /// Encodes a copy so the caller's plaintext buffer stays usable, since WriteFile and
        /// CreateSubfolder change and rewrite buffers they have already written. A read-only
        /// archive throws before anything is written.
        /// </summary>
        void WriteBlock(long blockOffset, byte[] plainBlock)
        {
            if (_readOnly) throw new InvalidOperationException("Read-only PK2");
            byte[] enc = new byte[BlockSize];
            Buffer.BlockCopy(plainBlock, 0, enc, 0, BlockSize);
            _bf.EncodeInPlace(enc, 0, BlockSize);
            _fs.Seek(blockOffset, SeekOrigin.Begin);
            _fs.Write(enc, 0, BlockSize);
        }

        /// <summary>
        /// The name starts after the type byte, is at most 89 bytes long and ends at the first zero
        /// byte.
        /// </summary>
        static string ReadEntryName(byte[] block, int idx)
        {
            int entryOff = idx * EntrySize;
            int len = 0;
            for (int j = 0; j < 89; j++) { if (block[entryOff + 1 + j] == 0) break; len++; }
            return Encoding.ASCII.GetString(block, entryOff + 1, len);
        }

        /// <summary>
        /// Clears the whole name field and writes at most 88 bytes, so a zero terminator always
        /// remains; longer names are cut.
        /// </summary>
        static void WriteEntryName(byte[] block, int idx, string name)
        {
            int entryOff = idx * EntrySize;
            Array.Clear(block, entryOff + 1, 89);
            byte[] nameBytes = Encoding.ASCII.GetBytes(name ?? "");
            int n = Math.Min(nameBytes.Length, 88);
            Buffer.BlockCopy(nameBytes, 0, block, entryOff + 1, n);
        }

        /// <summary>
        /// Splits relPath on either slash, drops empty parts, and walks folder tables from the
        /// root. Every part but the last must be a folder entry (type 1) and the last must be a
        /// file entry (type 2), matched without regard to case. On a hit it returns the block
        /// holding the entry, the entry's index and the file's offset and size. On a miss,
        /// parentBlockOff is the first block of the last folder reached. Example: "Media/a.txt"
        /// finds Media in the root chain, then a.txt in Media's chain.
        /// </summary>
        bool FindEntry(string relPath, bool createFolders, out long parentBlockOff, out int entryIdx,
            out byte[] blockBuf, out long dataOffset, out uint dataSize)
        {
            parentBlockOff = HeaderSize;
            entryIdx = -1;
            blockBuf = null;
            dataOffset = 0;
            dataSize = 0;
            var parts = (relPath ?? "").Replace('/', '\\').Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            // An empty path, or one made only of slashes, finds nothing.
            if (parts.Length == 0) return false;

            long dirOff = HeaderSize;
            for (int p = 0; p < parts.Length - 1; p++)
            {
                string dirName = parts[p];
                long scanOff = dirOff;
                bool found = false;
                long lastBlock = dirOff;
                byte[] lastBlockBuf = null;
                // Scans the current folder's whole chain; if the name is not found, lastBlock and
                // lastBlockBuf end on the final block, which is where a new folder entry goes.
                while (scanOff != 0)
                {
                    byte[] block = ReadBlock(scanOff);
                    for (int i = 0; i < BlockEntries; i++)
                    {
                        int entryOff = i * EntrySize;
                        byte type = block[entryOff];
                        if (type != 1) continue;
                        string name = ReadEntryName(block, i);
                        if (!string.Equals(name, dirName, StringComparison.OrdinalIgnoreCase)) continue;
                        dirOff = BitConverter.ToInt64(block, entryOff + 106);
                        found = true;
                        break;
                    }
                    if (found) break;
                    lastBlock = scanOff;
                    lastBlockBuf = block;
                    // Follows the link stored in the block's last 10 bytes, and a 0 link ends the
                    // chain.
                    scanOff = BitConverter.ToInt64(block, BlockSize - 10);
                }
                if (!found)
                {
                    if (!createFolders) return false;
                    // The new folder's offset becomes dirOff, so later path parts are looked up
                    // inside it.
                    dirOff = CreateSubfolder(lastBlock, lastBlockBuf, dirOff, dirName);
                }
            }

            string fileName = parts[parts.Length - 1];
            long tableOff = dirOff;
            while (tableOff != 0)
            {
                byte[] block = ReadBlock(tableOff);
                for (int i = 0; i < BlockEntries; i++)
                {
                    int entryOff = i * EntrySize;
                    byte type = block[entryOff];
                    if (type != 2) continue;
                    string name = ReadEntryName(block, i);
                    if (!string.Equals(name, fileName, StringComparison.OrdinalIgnoreCase)) continue;
                    parentBlockOff = tableOff;
                    entryIdx = i;
                    blockBuf = block;
                    dataOffset = BitConverter.ToInt64(block, entryOff + 106);
                    dataSize = BitConverter.ToUInt32(block, entryOff + 114);
                    return true;
                }
                tableOff = BitConverter.ToInt64(block, BlockSize - 10);
            }

            // WriteFile relies on this to know where to place a new file entry.
            parentBlockOff = dirOff;
            return false;
        }

        /// <summary>
        /// Appends a new folder table at the end of the file with "." and ".." entries, then adds
        /// an entry for seg to the parent's last table block. If that block has no free slot, it
        /// appends one more table block holding only that entry and links it from the parent's last
        /// block. Returns the new folder's table offset.
        /// </summary>
        long CreateSubfolder(long lastBlk, byte[] lastBlkBuf, long parentRootOff, string seg)
        {
            long newOff = _fs.Length;
            long now = DateTime.UtcNow.ToFileTimeUtc();
            byte[] page = new byte[BlockSize];
            // Entry 0: "." points at the new page itself.
            page[0] = 1;
            WriteEntryName(page, 0, ".");
            // Entry 0 holds two timestamps at 90 and 98 and its own table offset at 106.
            BitConverter.GetBytes(now).CopyTo(page, 90);
            BitConverter.GetBytes(now).CopyTo(page, 98);
            BitConverter.GetBytes(newOff).CopyTo(page, 106);
            // Entry 1: ".." points at the parent folder.
            page[EntrySize] = 1;
            WriteEntryName(page, 1, "..");
            // Entry 1 starts at byte 128, so its fields sit at 218, 226 and 234.
            BitConverter.GetBytes(now).CopyTo(page, 218);
            BitConverter.GetBytes(now).CopyTo(page, 226);
            // parentRootOff is the parent folder's first block, which need not be lastBlk.
            BitConverter.GetBytes(parentRootOff).CopyTo(page, 234);
            WriteBlock(newOff, page);

            // Free slot in the parent's existing page?
            for (int i = 0; i < BlockEntries; i++)
            {
                int entryOff = i * EntrySize;
                // A type byte of 0 marks a free slot.
                if (lastBlkBuf[entryOff] != 0) continue;
                lastBlkBuf[entryOff] = 1;
                WriteEntryName(lastBlkBuf, i, seg);
                BitConverter.GetBytes(now).CopyTo(lastBlkBuf, entryOff + 90);
                BitConverter.GetBytes(now).CopyTo(lastBlkBuf, entryOff + 98);
                BitConverter.GetBytes(newOff).CopyTo(lastBlkBuf, entryOff + 106);
                // Folder entries carry a size of 0.
                BitConverter.GetBytes((uint)0).CopyTo(lastBlkBuf, entryOff + 114);
                WriteBlock(lastBlk, lastBlkBuf);
                return newOff;
            }

            // Page is full — chain a new table page for the new folder.
            long newTable = _fs.Length;
            byte[] tableBlk = new byte[BlockSize];
            tableBlk[0] = 1;
            WriteEntryName(tableBlk, 0, seg);
            BitConverter.GetBytes(now).CopyTo(tableBlk, 90);
            BitConverter.GetBytes(now).CopyTo(tableBlk, 98);
            BitConverter.GetBytes(newOff).CopyTo(tableBlk, 106);
            WriteBlock(newTable, tableBlk);
            // The parent's last block is linked only after the new block exists in the file.
            BitConverter.GetBytes(newTable).CopyTo(lastBlkBuf, BlockSize - 10);
            WriteBlock(lastBlk, lastBlkBuf);
            return newOff;
        }

        /// <summary>
        /// Returns null when the path is not a file entry, or when its stored offset and size reach
        /// outside the file; the bytes are returned exactly as stored.
        /// </summary>
        public byte[] TryReadFile(string relPath)
        {
            long parentOff, dataOff;
            int entryIdx;
            byte[] block;
            uint dataSize;
            if (!FindEntry(relPath, false, out parentOff, out entryIdx, out block, out dataOff, out dataSize))
                return null;
            long fileLen = _fs.Length;
            // The checks run in this order, so fileLen - dataOff is never negative. Example: a
            // 1000-byte file with offset 900 and size 200 fails because 200 > 100.
            if (dataOff < 0 || dataOff > fileLen || dataSize > fileLen - dataOff)
                return null;
            byte[] data = new byte[dataSize];
            _fs.Seek(dataOff, SeekOrigin.Begin);
            int got = 0;
            while (got < data.Length)
            {
                int n = _fs.Read(data, got, data.Length - got);
                // If the file ends early, the rest of the array stays zero and no exception is
                // thrown.
                if (n <= 0) break;
                got += n;
            }
            return data;
        }

        /// <summary>
        /// Pad the archive to a multiple of the 4096-byte read block size.
        /// </summary>
        void PadToReadBlock()
        {
            // Example: a length of 10000 leaves a remainder of 1808, so 2288 zero bytes are
            // written and the file becomes 12288 bytes.
            const int ReadBlockSize = 4096;
            long len = _fs.Length;
            int rem = (int)(len % ReadBlockSize);
            if (rem == 0) return;
            _fs.Seek(0, SeekOrigin.End);
            _fs.Write(new byte[ReadBlockSize - rem], 0, ReadBlockSize - rem);
        }

        /// <returns>True if file added/updated.</returns>
        public bool WriteFile(string relPath, byte[] data)
        {
            // Returns true on every path that finishes, and a null array is stored as an empty
            // file. Because createFolders is set, missing folders along the path are made first,
            // even when the file entry itself turns out to be new.
            if (data == null) data = new byte[0];
            long parentBlk, dataOff;
            int entryIdx;
            byte[] entryBlock;
            uint oldSize;
            bool exists = FindEntry(relPath, true, out parentBlk, out entryIdx, out entryBlock, out dataOff, out oldSize);
            long now = DateTime.UtcNow.ToFileTimeUtc();

            if (exists)
            {
                // Data that fits the old size overwrites it in place; larger data is appended, and
                // the old bytes stay in the file with no entry pointing to them.
                long writeOff = dataOff;
                if ((uint)data.Length > oldSize)
                    writeOff = _fs.Length;
                _fs.Seek(writeOff, SeekOrigin.Begin);
                if (data.Length > 0) _fs.Write(data, 0, data.Length);
                int entryOff = entryIdx * EntrySize;
                // An existing file gets only the second timestamp (98) updated, while the first
                // (90) keeps its value.
                BitConverter.GetBytes(now).CopyTo(entryBlock, entryOff + 98);
                BitConverter.GetBytes(writeOff).CopyTo(entryBlock, entryOff + 106);
                BitConverter.GetBytes((uint)data.Length).CopyTo(entryBlock, entryOff + 114);
                WriteBlock(parentBlk, entryBlock);
                PadToReadBlock();
                _fs.Flush();
                return true;
            }

            // Here parentBlk is the first block of the target folder, and its chain is scanned for
            // a free slot.
            long tableOff = parentBlk;
            long lastTable = tableOff;
            byte[] lastBlock = null;
            while (tableOff != 0)
            {
                byte[] block = ReadBlock(tableOff);
                for (int i = 0; i < BlockEntries; i++)
                {
                    int entryOff = i * EntrySize;
                    if (block[entryOff] != 0) continue;
                    // The data is written at the current end of the file before the entry that
                    // points to it.
                    long newOff = _fs.Length;
                    _fs.Seek(newOff, SeekOrigin.Begin);
                    if (data.Length > 0) _fs.Write(data, 0, data.Length);
                    // The entry name is the last path part exactly as given, including its case.
                    string[] parts = relPath.Replace('/', '\\').Split(new[] { '\\' });
                    block[entryOff] = 2;
                    WriteEntryName(block, i, parts[parts.Length - 1]);
                    BitConverter.GetBytes(now).CopyTo(block, entryOff + 90);
                    BitConverter.GetBytes(now).CopyTo(block, entryOff + 98);
                    BitConverter.GetBytes(newOff).CopyTo(block, entryOff + 106);
                    BitConverter.GetBytes((uint)data.Length).CopyTo(block, entryOff + 114);
                    WriteBlock(tableOff, block);
                    PadToReadBlock();
                    _fs.Flush();
                    return true;
                }
                lastTable = tableOff;
                lastBlock = block;
                tableOff = BitConverter.ToInt64(block, BlockSize - 10);
            }

            // With no free slot in the chain, an empty block is appended and linked first, the
            // data follows it, and then the block is rewritten with the new entry in slot 0.
            long newTable = _fs.Length;
            byte[] newBlock = new byte[BlockSize];
            // Writing the empty block first reserves its space, so the data appended next cannot
            // overlap it.
            WriteBlock(newTable, newBlock);
            BitConverter.GetBytes(newTable).CopyTo(lastBlock, BlockSize - 10);
            // lastBlock is the final block of the chain as left by the loop above.
            WriteBlock(lastTable, lastBlock);
            long fileOff = _fs.Length;
            _fs.Seek(fileOff, SeekOrigin.Begin);
            if (data.Length > 0) _fs.Write(data, 0, data.Length);
            string[] nameParts = relPath.Replace('/', '\\').Split(new[] { '\\' });
            newBlock[0] = 2;
            WriteEntryName(newBlock, 0, nameParts[nameParts.Length - 1]);
            BitConverter.GetBytes(now).CopyTo(newBlock, 90);
            BitConverter.GetBytes(now).CopyTo(newBlock, 98);
            BitConverter.GetBytes(fileOff).CopyTo(newBlock, 106);
            BitConverter.GetBytes((uint)data.Length).CopyTo(newBlock, 114);
            WriteBlock(newTable, newBlock);
            // Padding comes after the data is written, so the next append starts on a 4096-byte
            // boundary.
            PadToReadBlock();
            _fs.Flush();
            return true;
        }
    }

}
