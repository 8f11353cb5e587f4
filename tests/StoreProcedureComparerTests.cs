using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using SpCompare.BusinessLogic;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs of the comparer on databases of the stand-in server (stubs/OleDb): each test writes its
    /// own scripts into a folder of its own.
    /// </summary>
    public class StoreProcedureComparerTests : IDisposable
    {
        private const string Tables = "CREATE TABLE dbo.Orders (Id int, Total money)";
        private readonly string root = Path.Combine(Path.GetTempPath(), "SpCompareTests", Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Directory.Delete(this.root, true);
        }

        private string Database(string server, params string[] batches)
        {
            string folder = Path.Combine(this.root, server);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "Sales.sql"), string.Join("\nGO\n", batches) + "\nGO\n");
            return "Provider=sqloledb;Data Source=" + folder + ";Initial Catalog=Sales;";
        }

        private string Compare(string source, string target, bool checkPlan, string file = "SpCompare.Sales.Result.txt")
        {
            // The run goes on a task of its own, so that a run that hangs fails its test.
            Assert.True(Task.Run(() => new StoreProcedureComparer().CompareAsync(source, target, checkPlan, Path.Combine(this.root, "out"), Path.Combine(this.root, "scripts"), true)).Wait(TimeSpan.FromMinutes(1)));
            return File.ReadAllText(Path.Combine(this.root, "out", file));
        }

        private static void AssertResult(string result, string name, string classification)
        {
            // The pattern is anchored at a line start followed by a space, and Regex.Escape makes
            // the dot in a name such as dbo.Same literal.
            Assert.Matches(new Regex("^ " + Regex.Escape(name) + @"\s+" + Regex.Escape(classification), RegexOptions.Multiline), result);
        }

        private static string Summary(int ok, int news, int changedInSource, int byMigration, int changed, int notFound, int notCreated)
        {
            // The labels and padding must match the result file exactly, since Assert.Contains
            // compares the joined lines as one string.
            return string.Join(Environment.NewLine,
                "-- OK                   : " + ok,
                "-- New in Source        : " + news,
                "-- Changed in Source    : " + changedInSource,
                "-- Changed by Migration : " + byMigration,
                "-- Changed              : " + changed,
                "-- Not Found            : " + notFound,
                "-- Not Created          : " + notCreated);
        }

        [Fact]
        public void EachDifferenceIsClassifiedAgainstTheReleaseScripts()
        {
            string source = this.Database("Production", Tables,
                "CREATE PROCEDURE dbo.Same AS SELECT Id FROM dbo.Orders",
                "CREATE PROCEDURE dbo.Migrated AS SELECT Id FROM dbo.Orders",
                "CREATE PROCEDURE dbo.Hotfix AS SELECT Id, Total FROM dbo.Orders",
                "CREATE PROCEDURE dbo.Added AS SELECT 1",
                "CREATE PROCEDURE dbo.Lost AS SELECT 2",
                "CREATE PROCEDURE dbo.Retired AS SELECT 3",
                "CREATE PROCEDURE dbo.Pending AS SELECT 4",
                "CREATE FUNCTION dbo.Secret() RETURNS int WITH ENCRYPTION AS BEGIN RETURN 5 END");
            string target = this.Database("Migrated", Tables,
                "create procedure [dbo].[Same] as\n  -- a comment\n  select Id\n  from Orders",
                "CREATE PROCEDURE dbo.Migrated AS SELECT Id FROM dbo.Orders ORDER BY Id",
                "CREATE PROCEDURE dbo.Hotfix AS SELECT Id FROM dbo.Orders",
                "CREATE PROCEDURE dbo.Pending AS -- TEMPORARY OBJECT, DELETE AFTER ALL OBJECTS ARE CREATED\nRETURN 0",
                "CREATE FUNCTION dbo.Secret() RETURNS int WITH ENCRYPTION AS BEGIN RETURN 5 END");
            Directory.CreateDirectory(Path.Combine(this.root, "scripts", "StoredProcedures"));
            File.WriteAllText(Path.Combine(this.root, "scripts", "Sales.sql"),
                "ALTER PROCEDURE [dbo].[Migrated] AS SELECT Id FROM dbo.Orders\nGO\n" +
                "ALTER PROCEDURE [dbo].[Hotfix] AS SELECT Id FROM dbo.Orders\nGO\n" +
                "ALTER PROCEDURE [dbo].[Lost] AS SELECT 2\nGO\n" +
                "ALTER PROCEDURE [dbo].[Retired] AS SELECT 3\nGO\n");
            File.WriteAllText(Path.Combine(this.root, "scripts", "StoredProcedures", "[dbo].[Retired].sql"),
                "IF OBJECT_ID('dbo.Retired') IS NOT NULL EXEC('DROP PROCEDURE dbo.Retired')\nGO\n");

            // Per object: Same differs only in case, brackets, a comment, layout and the dbo
            // prefix. Migrated's source equals the release script, and Hotfix's target does. Added
            // is in the source alone, and Lost is scripted but absent from the target. Retired has
            // a drop script under StoredProcedures, Pending's target carries the temporary-object
            // comment, and Secret is encrypted on both sides.
            string result = this.Compare(source, target, false);

            AssertResult(result, "dbo.Same", "Ok");
            AssertResult(result, "dbo.Migrated", "Changed by Migration");
            AssertResult(result, "dbo.Hotfix", "Changed In Source");
            AssertResult(result, "dbo.Added", "New In Source");
            AssertResult(result, "dbo.Lost", "Missing in Target");
            AssertResult(result, "dbo.Retired", "Dropped from Target");
            AssertResult(result, "dbo.Pending", "Not Created in Target");
            AssertResult(result, "dbo.Secret (FN)", "Encrypted");
            Assert.Contains(Summary(1, 1, 1, 2, 0, 1, 1), result);
            Assert.Contains("AS SELECT Id FROM dbo.Orders", File.ReadAllText(Path.Combine(this.root, "out", "SpCompare.Sales.Original.txt")));
        }

        [Fact]
        public void WithoutScriptsADifferenceIsChangedAndTheFlagTextsListIt()
        {
            string source = this.Database("Production", Tables, "CREATE PROCEDURE dbo.Report AS SELECT 1", "CREATE PROCEDURE dbo.Same AS SELECT 2");
            string target = this.Database("Migrated", Tables, "CREATE PROCEDURE dbo.Report AS SELECT 9", "CREATE PROCEDURE dbo.Same AS SELECT 2");

            string result = this.Compare(source, target, false);
            this.Compare(source, target, false);

            AssertResult(result, "dbo.Report", "Changed");
            Assert.Contains(Summary(1, 0, 0, 0, 1, 0, 0), result);
            // Only Report differs, so it alone appears as a search text in the replay file.
            string replay = File.ReadAllText(Path.Combine(this.root, "out", "SpCompare-Sales.Replay.Config"));
            Assert.Contains("<SearchText Group=\"SpCompare-Sales\" LogCall=\"true\" Text=\"Report\"/>", replay);
            Assert.DoesNotContain("Same", replay);
            // The CSV is appended to, one run after the other.
            Assert.Equal(new[] { "Sales;dbo.Report;Distinto", "Sales;dbo.Report;Distinto" },
                File.ReadAllLines(Path.Combine(this.root, "out", "SpCompare-Production.ChangedObjects.csv")));
        }

        [Fact]
        public void APlanWarningIsCountedButNotOneAboutATempTable()
        {
            string source = this.Database("Production", Tables, "CREATE TABLE dbo.Archive (Id int)",
                "CREATE PROCEDURE dbo.Archive_Orders AS INSERT INTO dbo.Archive SELECT Id FROM dbo.Orders",
                "CREATE PROCEDURE dbo.Batch AS SELECT Id INTO #batch FROM dbo.Orders SELECT Id FROM #batch");
            string target = this.Database("Migrated", Tables,
                "CREATE PROCEDURE dbo.Archive_Orders AS INSERT INTO dbo.Archive SELECT Id FROM dbo.Orders",
                "CREATE PROCEDURE dbo.Batch AS SELECT Id INTO #batch FROM dbo.Orders SELECT Id FROM #batch");

            string result = this.Compare(source, target, true);

            Assert.Contains("Warning   Invalid object name 'dbo.Archive'.", result);
            Assert.DoesNotContain("#batch", result);
            Assert.Contains("-- Plan warnings        : 1", result);
        }

        [Fact]
        public void ACatalogThatDoesNotExistStopsTheRunWithAnErrorLine()
        {
            string source = this.Database("Production", Tables).Replace("Catalog=Sales", "Catalog=Nowhere");
            string target = this.Database("Migrated", Tables);

            // With differing catalogs, the result file is named after both, source first.
            string result = this.Compare(source, target, false, "SpCompare.Nowhere.Sales.Result.txt");

            Assert.Contains("-Error connection to source: Cannot open database \"Nowhere\" requested by the login. The login failed.", result);
        }

        [Fact]
        public void TheResultFileIsNamedAfterACatalogAtTheEndOfTheConnectionString()
        {
            // Without its trailing ';', Initial Catalog is the last item, and it must still be
            // found.
            string source = this.Database("Production", Tables).TrimEnd(';');
            string target = this.Database("Migrated", Tables).TrimEnd(';');

            Assert.Contains("-Comparing Sales ...", this.Compare(source, target, false));
        }

        [Fact]
        public void DuplicatesInTheScriptsAreAllReportedWhileObjectsAreClassified()
        {
            // Encrypted objects are classified without waiting for the scripts, so the task that
            // reads them writes the result file at the same time.
            string[] procedures = Enumerable.Range(0, 400).Select(i => "CREATE PROCEDURE dbo.P" + i + " WITH ENCRYPTION AS SELECT " + i).ToArray();
            string source = this.Database("Production", procedures);
            string target = this.Database("Migrated", procedures);
            Directory.CreateDirectory(Path.Combine(this.root, "scripts"));
            File.WriteAllText(Path.Combine(this.root, "scripts", "Sales.sql"), string.Concat(Enumerable.Repeat("ALTER PROCEDURE [dbo].[Dup] AS SELECT 1\nGO\n", 20000)));

            string result = this.Compare(source, target, false);

            // 20000 copies of one ALTER give one definition and 19999 duplicates, each of which
            // must be reported.
            Assert.Equal(19999, Regex.Matches(result, Regex.Escape("Duplicated definition detected: [dbo].[Dup]")).Count);
            Assert.Equal(400, Regex.Matches(result, "Encrypted").Count);
        }

        [Fact]
        public void AnObjectOutsideDboIsReadFromAServerWhoseBuildNumberHolds2000()
        {
            // The stand-in answers @@VERSION as SQL Server 2019 RTM, build 15.0.2000.5.
            string source = this.Database("Production", Tables, "CREATE PROCEDURE Reports.Monthly AS SELECT 1");
            string target = this.Database("Migrated", Tables, "CREATE PROCEDURE Reports.Monthly AS SELECT 1");

            AssertResult(this.Compare(source, target, false), "Reports.Monthly", "Ok");
        }

        [Fact]
        public void AThreadThatCannotConnectReportsTheErrorAndTheRunGoesOn()
        {
            string source = this.Database("Production", Tables, "CREATE PROCEDURE dbo.Report AS SELECT 1");
            string target = this.Database("Migrated", Tables, "CREATE PROCEDURE dbo.Report AS SELECT 1");
            TextWriter console = Console.Out;
            // The target's database goes once the run has connected to it, before its threads do.
            Console.SetOut(new ConsoleThatDeletes("Retrieving", Path.Combine(this.root, "Migrated", "Sales.sql")));
            string result;
            try
            {
                result = this.Compare(source, target, true);
            }
            finally
            {
                // Restored in finally, so a failing run does not leave later code writing to the
                // test's console.
                Console.SetOut(console);
            }

            // Although both sides hold the same text, Report is expected as Changed. The failed
            // open appears as a warning in the result and as an error in the target's text file.
            AssertResult(result, "dbo.Report", "Changed");
            Assert.Contains("Warning   Cannot open database \"Sales\" requested by the login.", result);
            Assert.Contains("Error: Cannot open database \"Sales\"", File.ReadAllText(Path.Combine(this.root, "out", "SpCompare.Sales.Target.txt")));
        }

        /// <summary>
        /// A console that deletes a file when a line holding the given text is written.
        /// </summary>
        private class ConsoleThatDeletes : StringWriter
        {
            private readonly string text;
            private readonly string file;

            public ConsoleThatDeletes(string text, string file)
            {
                this.text = text;
                this.file = file;
            }

            public override void WriteLine(string value)
            {
                if (value.Contains(this.text))
                    File.Delete(this.file);
                base.WriteLine(value);
            }
        }
    }

    public class CleanTests
    {
        /// <summary>
        /// In the third case the quoted '--x' is kept as text rather than taken as a comment, and
        /// the space before the quote is removed.
        /// </summary>
        [Theory]
        [InlineData("select  a,\tb", "SELECT A,B")]
        [InlineData("SELECT a -- note", "SELECT A")]
        [InlineData("SELECT '--x' -- note", "SELECT'--X'")]
        [InlineData("SELECT /* note */ a", "SELECT A")]
        public void CleanIgnoresCommentsCaseAndWhitespace(string line, string clean)
        {
            bool inComment = false;
            Assert.Equal(clean, new StoreProcedureComparer().Clean(line, ref inComment).TrimEnd());
        }

        [Fact]
        public void CleanCarriesABlockCommentToTheNextLine()
        {
            StoreProcedureComparer comparer = new StoreProcedureComparer();
            bool inComment = false;
            Assert.Equal("SELECT", comparer.Clean("SELECT /* note", ref inComment).TrimEnd());
            Assert.True(inComment);
            Assert.Equal("A", comparer.Clean("still */ a", ref inComment).Trim());
            Assert.False(inComment);
        }
    }
}
