// Stand-in for the OLE DB provider and SQL Server, compiled into SpComparer off Windows only (see
// README). Data Source is a folder of databases; Initial Catalog names the script <catalog>.sql in
// it. User, password and Integrated Security are not checked.
using System.Data.Common;
using System.IO;

namespace System.Data.OleDb
{
    internal class OleDbConnection : IDisposable
    {
        private readonly string dataSource;
        private readonly string catalog;

        public OleDbConnection(string connectionString)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            this.dataSource = (string)builder["Data Source"];
            this.catalog = (string)builder["Initial Catalog"];
        }

        internal StandInDatabase Database { get; private set; }

        /// <summary>
        /// Set by SET SHOWPLAN_XML ON: a procedure named as the command text is compiled, not run.
        /// </summary>
        internal bool ShowPlan { get; set; }

        public void Open()
        {
            if (!Directory.Exists(this.dataSource))
                throw new OleDbException("SQL Server does not exist or access denied.");
            string script = Path.Combine(this.dataSource, this.catalog + ".sql");
            if (!File.Exists(script))
                throw new OleDbException("Cannot open database \"" + this.catalog + "\" requested by the login. The login failed.");
            // Each connection reads the script anew, so connections of different threads share nothing.
            this.Database = new StandInDatabase(Path.GetFileName(this.dataSource.TrimEnd('/', '\\')), this.catalog, File.ReadAllText(script));
        }

        public void Dispose()
        {
        }
    }
}
