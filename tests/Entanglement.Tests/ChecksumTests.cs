/*
 * Tests for the MD5 checksum tool: one checks the raw digest and its Base64 form, and one checks
 * that the mod's own DLL is read relative to the working directory.
 */
using System;
using System.IO;
using Entanglement.Data;
using Xunit;

namespace Entanglement.Tests
{
    public class ChecksumTests
    {
        [Fact]
        public void CalculateGivesTheMd5AsBytesAndBase64()
        {
            var sum = ChecksumTool.Calculate(System.Text.Encoding.ASCII.GetBytes("abc"));

            // "abc" is the standard MD5 test vector, so both the hex and the Base64 form can be
            // checked against known values.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Convert.ToHexString(sum.hash).ToLowerInvariant());
            Assert.Equal("kAFQmDzST7DWlj99KOF/cg==", sum.base64);
        }

        [Fact]
        public void CalculateModReadsModsFolderOfTheWorkingDirectoryAndKeepsTheOldSumWhenAbsent()
        {
            // The working directory and ChecksumTool.current are process-wide, so both are saved
            // here and restored in finally for later tests.
            string before = Directory.GetCurrentDirectory();
            Checksum kept = ChecksumTool.current;
            string dir = Path.Combine(Path.GetTempPath(), "entanglement-sum-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "Mods"));
            File.WriteAllBytes(Path.Combine(dir, "Mods", "Entanglement.dll"), System.Text.Encoding.ASCII.GetBytes("abc"));
            try
            {
                Directory.SetCurrentDirectory(dir);
                ChecksumTool.CalculateMod();
                // CalculateMod reads Mods/Entanglement.dll under the current directory, so the
                // file written here yields the "abc" digest.
                Assert.Equal("kAFQmDzST7DWlj99KOF/cg==", ChecksumTool.current.base64);

                File.Delete(Path.Combine(dir, "Mods", "Entanglement.dll"));
                // With the file gone the call throws an IOException, and the earlier sum is left
                // in place rather than cleared.
                Assert.ThrowsAny<IOException>(() => ChecksumTool.CalculateMod());
                Assert.Equal("kAFQmDzST7DWlj99KOF/cg==", ChecksumTool.current.base64);
            }
            finally
            {
                Directory.SetCurrentDirectory(before);
                ChecksumTool.current = kept;
            }
        }
    }
}
