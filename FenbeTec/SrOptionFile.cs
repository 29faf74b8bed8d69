using System;
using System.Collections.Generic;
using System.IO;

namespace FenbeTec
{
    /// <summary>
    /// The client's setting\SROptionSet.dat: a run of 8-byte little-endian records, each an
    /// option id (int32) and its value (int32). The launcher changes only records the game has
    /// written; the record order and any unknown ids are kept as they are.
    /// </summary>
    internal sealed class SrOptionFile
    {
        public bool Valid;
        public string Path;
        readonly List<int[]> _records = new List<int[]>();

        public static SrOptionFile Load(string path)
        {
            var f = new SrOptionFile { Path = path };
            try
            {
                byte[] data = File.ReadAllBytes(path);
                if (data.Length == 0 || data.Length % 8 != 0) return f;
                for (int i = 0; i < data.Length; i += 8)
                    f._records.Add(new[] { BitConverter.ToInt32(data, i), BitConverter.ToInt32(data, i + 4) });
                f.Valid = true;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (ArgumentException) { }
            return f;
        }

        int[] Find(int id)
        {
            foreach (int[] r in _records)
                if (r[0] == id) return r;
            return null;
        }

        public bool Has(int id) { return Find(id) != null; }

        public int Get(int id, int def)
        {
            int[] r = Find(id);
            return r != null ? r[1] : def;
        }

        /// <summary>Changes an existing record; false when the id is not in the file.</summary>
        public bool Set(int id, int value)
        {
            int[] r = Find(id);
            if (r == null) return false;
            r[1] = value;
            return true;
        }

        /// <summary>Writes the records back; the first change keeps the game's file as .launcher.bak.</summary>
        public bool Save()
        {
            if (!Valid) return false;
            try
            {
                string bak = Path + ".launcher.bak";
                if (!File.Exists(bak)) File.Copy(Path, bak);
                var data = new byte[_records.Count * 8];
                for (int i = 0; i < _records.Count; i++)
                {
                    BitConverter.GetBytes(_records[i][0]).CopyTo(data, i * 8);
                    BitConverter.GetBytes(_records[i][1]).CopyTo(data, i * 8 + 4);
                }
                File.WriteAllBytes(Path, data);
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
    }
}
