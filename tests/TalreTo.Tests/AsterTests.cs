/*
 * Tests the Aster rules file and scan helpers through their public members. Each test writes input
 * into a fresh temporary folder, sets or parses AsterData.Rules, then checks what Load, Parse,
 * MatchProgram, MatchModule and ScanGameFolder return. Rules is static, so the first three tests
 * assign it before they use it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Aster;
using Xunit;

namespace TalreTo.Tests
{
    /// <summary>aster.dat and the pre-start scan rules.</summary>
    public sealed class AsterTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "aster-" + Guid.NewGuid().ToString("N"));

        public AsterTests() { Directory.CreateDirectory(_dir); }

        /// <summary>
        /// Builds the ASCII header ASTR1, then the signature length as two little-endian bytes,
        /// then sigLen + cipherLen filler bytes of 7; for example, sigLen 384 writes 128 then 1.
        /// </summary>
        private static byte[] DataFile(int sigLen, int cipherLen)
        {
            return Encoding.ASCII.GetBytes("ASTR1").Concat(new[] { (byte)(sigLen & 255), (byte)(sigLen >> 8) })
                .Concat(Enumerable.Repeat((byte)7, sigLen + cipherLen)).ToArray();
        }

        [Fact]
        public void DataRefusesMissingUnsignedOrCutFiles()
        {
            // Rules gets a fresh list so that the final Assert.Same can show that no failed Load
            // replaced it.
            var before = AsterData.Rules = new List<Rule>();
            var missing = Assert.Throws<InvalidDataException>(() => AsterData.Load(_dir));
            Assert.Contains("missing", missing.Message);
            // Load must reject each of these four inputs: full-length filler files with 48 or 16
            // trailing bytes, a file cut to 100 bytes, and one whose header is ASTR0.
            foreach (var bytes in new[] { DataFile(384, 48), DataFile(384, 16), DataFile(384, 0).Take(100).ToArray(), Encoding.ASCII.GetBytes("ASTR0") })
            {
                File.WriteAllBytes(Path.Combine(_dir, AsterData.FileName), bytes);
                var bad = Assert.Throws<InvalidDataException>(() => AsterData.Load(_dir));
                Assert.Contains("damaged or modified", bad.Message);
            }
            Assert.Same(before, AsterData.Rules);
        }

        [Fact]
        public void ParseKeepsLastInfoAndCleansRows()
        {
            // The second '#' line sets Info. The exe column is trimmed and lowercased and loses
            // its empty entries, the action is trimmed and lowercased, and the two-field row
            // yields no rule.
            var rules = AsterData.Parse("# first\r\ncheat\tTool\t A.exe, ,b \tvendor\ttitle\tdrv\tx.dll\t BAN \tnote\r\nshort\trow\n# data 42\r\n");
            Assert.Equal("data 42", AsterData.Info);
            var r = Assert.Single(rules);
            Assert.Equal(new[] { "a.exe", "b" }, r.Exe);
            Assert.Equal("ban", r.Action);
            Assert.True(r.Ban);
            Assert.Equal("note", r.Note);
        }

        [Fact]
        public void ProgramsMatchByNameOrVersionInfoAndIgnoredRowsAreSkipped()
        {
            AsterData.Rules = AsterData.Parse(
                "x\tIgnored\tfoo\t\t\t\thook.dll\tabaikan\n" +
                "x\tFoo\tfoo\t\t\t\t\tban\n" +
                "x\tLauncher\ttalreto\t\t\t\t\tban\n");
            string copy = Path.Combine(_dir, "renamed.exe");
            // The copy has the test assembly's contents under another name, so a match on it
            // cannot come from the file name alone.
            File.Copy(typeof(Updater).Assembly.Location, copy);

            Assert.Equal("Foo", AsterScan.MatchProgram("FOO.exe", "")?.Name);
            Assert.Equal("Launcher", AsterScan.MatchProgram("renamed", copy)?.Name);
            Assert.Null(AsterScan.MatchProgram("other", ""));
            // Only the first row lists hook.dll, and since its action is abaikan it matches
            // neither a program nor a module.
            Assert.Null(AsterScan.MatchModule(@"C:\game\Hook.DLL"));

            // The fourth column holds comma-separated values: talreto in it matches the renamed
            // copy, and the module column hook matches a path ending in Hook.DLL.
            AsterData.Rules = AsterData.Parse("x\tVendor\t\tsomething,talreto\t\t\thook\tcatat\n");
            Assert.Equal("Vendor", AsterScan.MatchProgram("renamed", copy)?.Name);
            Assert.Equal("Vendor", AsterScan.MatchModule(@"C:\game\Hook.DLL")?.Name);
        }

        [Fact]
        public void GameFolderReportsTopLevelCodeFilesOnly()
        {
            Directory.CreateDirectory(Path.Combine(_dir, "sub"));
            foreach (var name in new[] { "inject.DLL", "readme.txt", "sub/other.dll" })
                File.WriteAllText(Path.Combine(_dir, name), "");
            // Only inject.DLL is reported, and not readme.txt or sub/other.dll. A folder that does
            // not exist gives an empty list instead of an exception.
            var found = AsterScan.ScanGameFolder(_dir);
            Assert.Equal("gamedir", Assert.Single(found).Code);
            Assert.Contains("inject.DLL", found[0].What);
            Assert.Empty(AsterScan.ScanGameFolder(Path.Combine(_dir, "none")));
        }

        /// <summary>
        /// Cleanup ignores an IOException from a folder that is still in use.
        /// </summary>
        public void Dispose() { try { Directory.Delete(_dir, true); } catch (IOException) { } }
    }
}
