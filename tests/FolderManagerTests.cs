/*
 * Tests FolderManager's two ways of writing scripts: loose files, and single-file mode, where a
 * folder's scripts go into one file with a .split index of name, byte offset and length. Each test
 * works in a temporary root of its own and reads back through FolderManager's static readers. On
 * dispose it unloads the folder's reader and deletes the root. The last class checks how
 * EscapeName brackets and shortens object names.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using SqlScripter.BusinessLogic;
using Xunit;

namespace Tests
{
    /// <summary>
    /// FolderManager in a folder of each test's own; full paths, since under Mono MONO_IOMAP maps
    /// the backslashes of full paths only.
    /// </summary>
    public class FolderManagerTests : IDisposable
    {
        private const string First = "CREATE TABLE dbo.A (Name nvarchar(10) DEFAULT 'ñ')\r\n\r\nGO";
        private const string Second = "CREATE TABLE dbo.B (Id int)";
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets a fresh GUID folder.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "FolderManagerTests", Guid.NewGuid().ToString("N"));
        private readonly string folder;

        public FolderManagerTests()
        {
            this.folder = Path.Combine(this.root, "Tables");
        }

        public void Dispose()
        {
            FolderManager.UnloadFolderReader(this.folder);
            Directory.Delete(this.root, true);
        }

        private void WriteSingleFile()
        {
            using (FolderManager manager = new FolderManager(this.root, true))
            {
                manager.WriteText("Tables", "a.sql", First);
                manager.WriteText("Tables", "b.sql", Second);
            }
        }

        [Fact]
        public void SingleFileScriptsAreReadBackAtTheOffsetsOfTheSplit()
        {
            this.WriteSingleFile();

            // Each marker "\r\nGO\r\n--SqlScripter----a.sql\r\nGO\r\n" is 34 bytes; lengths count bytes.
            int firstLength = Encoding.UTF8.GetByteCount(First);
            // First contains 'ñ', which takes two bytes in UTF-8, so its byte count is one more
            // than its character count; offsets and lengths must therefore come from GetByteCount.
            // Columns are trimmed, so padding around the tab-separated values does not matter.
            Assert.Equal(new[] { "a.sql\t34\t" + firstLength, "b.sql\t" + (34 + firstLength + 34) + "\t27" },
                File.ReadAllLines(Path.Combine(this.folder, "Tables.split")).Select(l => string.Join("\t", l.Split('\t').Select(c => c.Trim()))));
            Assert.Equal(First, FolderManager.ReadAllText(this.folder, "a.sql"));
            Assert.Equal(Second, FolderManager.ReadAllText(this.folder + "\\b.sql"));
            // First has an empty line between its text and GO, and the expected array has none, so
            // empty lines are expected to be left out.
            Assert.Equal(new[] { "CREATE TABLE dbo.A (Name nvarchar(10) DEFAULT 'ñ')", "GO" }, FolderManager.ReadAllLines(this.folder + "\\a.sql"));
            Assert.Equal(2, FolderManager.ValidateIndexFiles(this.folder));
        }

        [Fact]
        public void ALooseFileWinsOverTheIndexedTextUnlessNewVersionsAreIgnored()
        {
            this.WriteSingleFile();
            // With false the manager writes loose files, so this puts an a.sql with a different
            // text beside Tables.sql.
            using (FolderManager manager = new FolderManager(this.root, false))
                manager.WriteTextOrDeleteIfDifferent(this.folder, "a.sql", "CREATE TABLE dbo.A (Id bigint)");
            FolderManager.UnloadFolderReader(this.folder);

            Assert.Equal("CREATE TABLE dbo.A (Id bigint)", FolderManager.ReadAllText(this.folder, "a.sql"));
            // With true the indexed text comes back even though a loose a.sql exists.
            Assert.Equal(First, FolderManager.ReadAllText(this.folder, "a.sql", true));
            // b.sql exists only in the index. FileExists with false does not count it, FileExists
            // with true does, and EnsureFileExists then writes it out as a loose file.
            Assert.False(FolderManager.FileExists(this.folder + "\\b.sql", false));
            Assert.True(FolderManager.FileExists(this.folder + "\\b.sql", true));
            FolderManager.EnsureFileExists(this.folder + "\\b.sql");
            Assert.Equal(Second, File.ReadAllText(Path.Combine(this.folder, "b.sql")));

            // The same text again deletes the loose file, which leaves the indexed text.
            using (FolderManager manager = new FolderManager(this.root, false))
                manager.WriteTextOrDeleteIfDifferent(this.folder, "a.sql", "CREATE TABLE dbo.A (Id bigint)");
            FolderManager.UnloadFolderReader(this.folder);
            Assert.Equal(First, FolderManager.ReadAllText(this.folder, "a.sql"));
        }

        [Fact]
        public void LooseFilesAreWrittenAndDeleted()
        {
            using (FolderManager manager = new FolderManager(this.root, false))
            {
                manager.WriteText("Tables", "a.sql", First);
                manager.WriteText("Tables", "b.sql", Second);
                manager.DeleteFile("Tables", "b.sql");
            }

            Assert.Equal(new[] { "a.sql" }, Directory.GetFiles(this.folder).Select(Path.GetFileName));
            Assert.Equal(First, FolderManager.ReadAllText(this.folder, "a.sql", true));
        }

        [Fact]
        public void ASplitThatDisagreesWithItsScriptIsRebuiltFromTheMarkers()
        {
            this.WriteSingleFile();
            string split = Path.Combine(this.folder, "Tables.split");
            File.WriteAllLines(split, File.ReadAllLines(split).Take(1));

            // With one of the two entries gone, the expected result is -2 instead of the 2 of an
            // intact index, and both scripts must still read back whole.
            Assert.Equal(-2, FolderManager.ValidateIndexFiles(this.folder));
            Assert.Equal(First, FolderManager.ReadAllText(this.folder, "a.sql"));
            Assert.Equal(Second, FolderManager.ReadAllText(this.folder, "b.sql"));
        }

        [Fact]
        public void GetFilesMatchesItsPatternsOverTheIndexAndTheFolder()
        {
            this.WriteSingleFile();

            // Single-file mode leaves only Tables.sql and Tables.split on disk, yet a.sql and
            // b.sql are listed from the index. B.SQL matches b.sql without regard to case, and a
            // pattern with a star on both sides of a character is expected to throw.
            Assert.Equal(new[] { "Tables.split", "Tables.sql", "a.sql", "b.sql" }, Names("*.*"));
            Assert.Equal(new[] { "Tables.sql", "a.sql", "b.sql" }, Names("*.sql"));
            Assert.Equal(new[] { "Tables.sql" }, Names("Tab*.sql"));
            Assert.Equal(new[] { "b.sql" }, Names("B.SQL"));
            Assert.Throws<ArgumentException>(() => FolderManager.GetFiles(this.folder, "*a*.sql"));
        }

        private string[] Names(string pattern)
        {
            // Ordinal order puts uppercase before lowercase, so Tables.split and Tables.sql sort
            // before a.sql.
            return FolderManager.GetFiles(this.folder, pattern).Select(f => f.Substring(this.folder.Length + 1)).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        }
    }

    public class EscapeNameTests
    {
        [Fact]
        public void ShortNamesAreBracketedWithTheCharactersAFileNameCannotHoldReplaced()
        {
            Assert.Equal("[dbo].[Orders]", FolderManager.EscapeName("dbo", "Orders"));
            // ':' and '/' become '_', a null third part is left out, and a single part is
            // bracketed on its own.
            Assert.Equal("[dbo].[a_b_c]", FolderManager.EscapeName("dbo", "a:b/c"));
            Assert.Equal("[dbo].[Orders].[IX_1]", FolderManager.EscapeName("dbo", "Orders", "IX_1"));
            Assert.Equal("[dbo].[Orders]", FolderManager.EscapeName("dbo", "Orders", null));
            Assert.Equal("[a_b]", FolderManager.EscapeName("a?b"));
        }

        [Fact]
        public void ALongNameIsCutAndEndsWithTheHashOfTheFullName()
        {
            string name = new string('x', 120);
            string hash;
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
                hash = string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes("dbo" + name)).Select(b => b.ToString("X2")));

            string escaped = FolderManager.EscapeName("dbo", name);

            // The 7 characters of '[dbo].[', 59 of the name, '#', 32 hex digits and ']' make
            // exactly 100. The hash is taken of schema and name joined without a separator.
            Assert.Equal("[dbo].[" + name.Substring(0, 59) + "#" + hash + "]", escaped);
            Assert.Equal(100, escaped.Length);
        }
    }
}
