/*
 * Tests SrOptionFile on files of 4-byte id and value pairs built by Write: reading existing ids,
 * falling back to the given default for absent ones, refusing to add a new id, saving with a
 * .launcher.bak copy of the old content, and rejecting a malformed or missing file.
 */
using System;
using System.IO;
using FenbeTec;
using Xunit;

namespace FenbeTec.Tests
{
    public class SrOptionFileTests
    {
        static void Write(string path, params int[] idValue)
        {
            // The pairs are laid out flat: id, value, id, value, each as a 4-byte int.
            var data = new byte[idValue.Length * 4];
            for (int i = 0; i < idValue.Length; i++) BitConverter.GetBytes(idValue[i]).CopyTo(data, i * 4);
            File.WriteAllBytes(path, data);
        }

        [Fact]
        public void SetWritesTheResolutionAndAReloadSeesIt()
        {
            string path = Path.GetTempFileName();
            try
            {
                // Ids 100, 503 and 504 with the values 7, 1280 and 720.
                Write(path, 100, 7, 503, 1280, 504, 720);
                SrOptionFile opt = SrOptionFile.Load(path);
                Assert.True(opt.Valid);
                Assert.Equal(1280, opt.Get(503, 1920));
                Assert.False(opt.Has(603));
                Assert.Equal(1080, opt.Get(604, 1080));
                // Set changes only an id already in the file, so 603 is refused.
                Assert.False(opt.Set(603, 2560));
                Assert.True(opt.Set(503, 2560) && opt.Set(504, 1440) && opt.Save());

                SrOptionFile again = SrOptionFile.Load(path);
                Assert.Equal(2560, again.Get(503, 0));
                Assert.Equal(1440, again.Get(504, 0));
                Assert.Equal(7, again.Get(100, 0));
                // The backup keeps the content from before Save, so 503 still reads 1280 there.
                Assert.Equal(1280, SrOptionFile.Load(path + ".launcher.bak").Get(503, 0));
            }
            finally { File.Delete(path); File.Delete(path + ".launcher.bak"); }
        }

        [Fact]
        public void AMissingOrMalformedFileIsNotValid()
        {
            string path = Path.GetTempFileName();
            try
            {
                // Three bytes cannot hold even one id and value pair, and Save on such a file
                // returns false.
                File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
                Assert.False(SrOptionFile.Load(path).Valid);
                Assert.False(SrOptionFile.Load(path).Save());
                Assert.False(SrOptionFile.Load(path + ".missing").Valid);
            }
            finally { File.Delete(path); }
        }
    }
}
