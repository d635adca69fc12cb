/*
 * Tests that CombineFile joins files byte by byte into one target, using unique temp paths so
 * parallel or repeated runs do not collide.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace rennetec.Tests
{
    public class CombineFileTests
    {
        string Temp(string name)
        {
            return Path.Combine(Path.GetTempPath(), "rennetec-" + Guid.NewGuid().ToString("N") + name);
        }

        [Fact]
        public void CombineJoinsFilesInListOrder()
        {
            string a = Temp("a"), b = Temp("b"), target = Temp("ab");
            File.WriteAllBytes(a, new byte[] { 1, 2, 3 });
            File.WriteAllBytes(b, new byte[] { 4, 5 });
            // List order decides the output, so b then a gives 4, 5, 1, 2, 3.
            new CombineFile(new List<string> { b, a }).Combine(target);
            Assert.Equal(new byte[] { 4, 5, 1, 2, 3 }, File.ReadAllBytes(target));
        }

        [Fact]
        public void CombineThrowsOnEmptyListOrMissingFileWithoutWritingTarget()
        {
            string a = Temp("a"), target = Temp("t");
            File.WriteAllBytes(a, new byte[] { 1 });
            // Assert.Throws matches the exact type, so both an empty list and a missing file must
            // throw plain Exception.
            Assert.Throws<Exception>(() => new CombineFile().Combine(target));
            Assert.Throws<Exception>(() => new CombineFile(new List<string> { a, Temp("missing") }).Combine(target));
            // The first file exists, yet no target may be written before the missing one is found.
            Assert.False(File.Exists(target));
        }
    }
}
