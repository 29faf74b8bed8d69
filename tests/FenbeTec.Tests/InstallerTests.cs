/*
 * Tests UxFirstRunInstaller: installing a package built by WritePackage into InstallRoot, refusing
 * a package with a bad header, and telling a complete client folder from one with a short or
 * headerless .pk2. WritePackage encrypts a directory blob with one keystream, then runs a second
 * keystream, passed by ref, from a 4-byte chunk through every file body in turn, so the reader
 * must decrypt the whole stream in order. ExtraPackageDir and L.Lang are static and shared between
 * tests, so the tests reset them in finally blocks.
 */
using System;
using System.IO;
using System.Text;
using FenbeTec;
using Xunit;

namespace FenbeTec.Tests
{
    public class InstallerTests
    {
        /// <summary>
        /// Files and Sizes pair by index; the sizes run from 1 MiB to 100 MiB, 262 MiB in all.
        /// </summary>
        static readonly string[] Files = { "uxroad_client.exe", "Media.pk2", "Data.pk2", "Map.pk2", "Particles.pk2", "Music.pk2" };
        static readonly long[] Sizes = { 1L << 20, 50L << 20, 100L << 20, 100L << 20, 10L << 20, 1L << 20 };

        static string TempDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "uxtest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        static byte[] Body(string name, int length)
        {
            var b = new byte[length];
            // Archives start with a 20-byte header text and every body has the low byte of i * 7
            // from byte 20 on, so an installed copy can be compared byte for byte.
            if (name.EndsWith(".pk2")) Encoding.ASCII.GetBytes("JoyMax File Manager!").CopyTo(b, 0);
            for (int i = 20; i < length; i++) b[i] = (byte)(i * 7);
            return b;
        }

        // Writes a version 2 package the way UxFirstRunInstaller reads it.
        static void WritePackage(string path, ulong seed)
        {
            var dir = new MemoryStream();
            var bw = new BinaryWriter(dir, Encoding.UTF8);
            // The 4 counts the first entry, a 4-byte executable whose body is the chunk 1, 2, 3, 4
            // written after the blob.
            long total = 4;
            foreach (long s in Sizes) total += s;
            // Directory layout: entry count, total bytes, then per entry a ushort UTF-8 name
            // length, the name, a flag byte (0 for the executable, 1 for each archive) and an
            // 8-byte size.
            bw.Write(Files.Length + 1);
            bw.Write((ulong)total);
            // 16 is the byte length of the name that follows, which differs from the first name in
            // Files.
            bw.Write((ushort)16); bw.Write(Encoding.UTF8.GetBytes("uxroadclient.exe")); bw.Write((byte)0); bw.Write(4L);
            foreach (string f in Files)
            {
                long size = Sizes[Array.IndexOf(Files, f)];
                bw.Write((ushort)Encoding.UTF8.GetByteCount(f)); bw.Write(Encoding.UTF8.GetBytes(f)); bw.Write((byte)1); bw.Write(size);
            }
            byte[] blob = dir.ToArray();
            // The directory blob gets a keystream derived from the seed xored with a fixed
            // constant; the bodies get one derived from the seed itself.
            ulong ks = UxInstallCipher.DeriveSeed(seed ^ 11936128517019425370UL);
            UxInstallCipher.XorStream(blob, blob.Length, ref ks);
            ulong ks2 = UxInstallCipher.DeriveSeed(seed);
            // Folds the 64-bit derived value to 32 bits by xoring its two halves.
            uint fast = (uint)(ks2 ^ (ks2 >> 32));
            using (var fs = new FileStream(path, FileMode.Create))
            {
                // Header: the UXP1 magic, format version 2, the seed and the blob length, then the
                // encrypted blob.
                fs.Write(Encoding.ASCII.GetBytes("UXP1"), 0, 4);
                fs.Write(BitConverter.GetBytes(2u), 0, 4);
                fs.Write(BitConverter.GetBytes(seed), 0, 8);
                fs.Write(BitConverter.GetBytes(blob.Length), 0, 4);
                fs.Write(blob, 0, blob.Length);
                var chunk = new byte[] { 1, 2, 3, 4 };
                UxInstallCipher.XorStreamFast(chunk, 4, ref fast);
                fs.Write(chunk, 0, 4);
                for (int i = 0; i < Files.Length; i++)
                {
                    byte[] body = Body(Files[i], (int)Sizes[i]);
                    // Odd chunk sizes: the stream must not depend on how the reader splits it.
                    for (int off = 0; off < body.Length; off += 777777)
                    {
                        int n = Math.Min(777777, body.Length - off);
                        var part = new byte[n];
                        Buffer.BlockCopy(body, off, part, 0, n);
                        UxInstallCipher.XorStreamFast(part, n, ref fast);
                        fs.Write(part, 0, n);
                    }
                }
            }
        }

        [Fact]
        public void RunInstallsThePackageIntoTheInstallRoot()
        {
            string pkgDir = TempDir();
            try
            {
                WritePackage(Path.Combine(pkgDir, "uxroad_data.uxp"), 0x1234567890ABCDEFUL);
                // Points the installer at the folder that holds the package.
                UxFirstRunInstaller.ExtraPackageDir = pkgDir;
                string exe = UxFirstRunInstaller.Run(pkgDir, null);

                // The executable takes its name from the directory entry, not from Files.
                Assert.Equal(Path.Combine(UxFirstRunInstaller.InstallRoot, "uxroadclient.exe"), exe);
                Assert.True(File.Exists(exe));
                string vault = Path.Combine(UxFirstRunInstaller.InstallRoot, ".uxvault");
                // Map.pk2 matching Body byte for byte shows that the keystream was followed across
                // the 777777-byte pieces and across file boundaries.
                Assert.True(UxFirstRunInstaller.HasGameFiles(vault));
                Assert.Equal(Body("Map.pk2", (int)Sizes[3]), File.ReadAllBytes(Path.Combine(vault, "Map.pk2")));
                Assert.Equal(vault, UxFirstRunInstaller.FindExistingClientDir(pkgDir));
            }
            finally
            {
                UxFirstRunInstaller.ExtraPackageDir = "";
                Directory.Delete(pkgDir, true);
                // InstallRoot does not lie under pkgDir, so it is deleted on its own.
                if (Directory.Exists(UxFirstRunInstaller.InstallRoot)) Directory.Delete(UxFirstRunInstaller.InstallRoot, true);
            }
        }

        [Fact]
        public void PackageWithABadHeaderIsRefused()
        {
            string pkgDir = TempDir();
            try
            {
                // ZIP1 stands where the UXP1 magic belongs.
                File.WriteAllBytes(Path.Combine(pkgDir, "uxroad_data.uxp"), Encoding.ASCII.GetBytes("ZIP1....................."));
                UxFirstRunInstaller.ExtraPackageDir = pkgDir;
                // English is set so the message can be compared with its English text.
                L.Lang = "en";
                var ex = Assert.Throws<InvalidDataException>(() => UxFirstRunInstaller.Run(pkgDir, null));
                Assert.Equal("The UX Road installation package is invalid.", ex.Message);
            }
            finally
            {
                UxFirstRunInstaller.ExtraPackageDir = "";
                Directory.Delete(pkgDir, true);
            }
        }

        [Fact]
        public void NeedsInstallTellsACompleteClientFromAnIncompleteOne()
        {
            string dir = TempDir();
            try
            {
                for (int i = 0; i < Files.Length; i++)
                    using (var fs = new FileStream(Path.Combine(dir, Files[i]), FileMode.Create))
                    {
                        // Only the 20 header bytes are written and SetLength extends each file to
                        // its full size, so these checks go by size and header, not by content.
                        fs.Write(Body(Files[i], 20), 0, 20);
                        fs.SetLength(Sizes[i]);
                    }
                Assert.True(UxFirstRunInstaller.HasGameFiles(dir));
                Assert.False(UxFirstRunInstaller.NeedsInstall(dir));

                // Cut to 1024 bytes, Data.pk2 is too short to count.
                using (var fs = new FileStream(Path.Combine(dir, "Data.pk2"), FileMode.Open)) fs.SetLength(1024);
                Assert.False(UxFirstRunInstaller.HasGameFiles(dir));
                Assert.True(UxFirstRunInstaller.NeedsInstall(dir));

                // At full size again but without the header text, Data.pk2 still calls for an
                // install.
                File.WriteAllText(Path.Combine(dir, "Data.pk2"), "not an archive");
                using (var fs = new FileStream(Path.Combine(dir, "Data.pk2"), FileMode.Open)) fs.SetLength(Sizes[2]);
                Assert.True(UxFirstRunInstaller.NeedsInstall(dir));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
