// Stand-in for the OLE DB provider's command, compiled into SpComparer off Windows only (see README).
using System.Collections.Generic;

namespace System.Data.OleDb
{
    internal class OleDbCommand : IDisposable
    {
        private readonly string commandText;
        private readonly OleDbConnection connection;

        public OleDbCommand(string commandText, OleDbConnection connection)
        {
            this.commandText = commandText;
            this.connection = connection;
        }

        public CommandType CommandType { get; set; } = CommandType.Text;

        public int CommandTimeout { get; set; }

        public OleDbParameterCollection Parameters { get; } = new OleDbParameterCollection();

        public object ExecuteScalar()
        {
            List<string[]> rows = this.Execute();
            return rows.Count == 0 ? null : rows[0][0];
        }

        public OleDbDataReader ExecuteReader()
        {
            return new OleDbDataReader(this.Execute());
        }

        /// <summary>
        /// This stub always returns -1, whereas the real OleDbCommand returns the number of rows
        /// affected by an INSERT, UPDATE or DELETE.
        /// </summary>
        public int ExecuteNonQuery()
        {
            this.Execute();
            return -1;
        }

        private List<string[]> Execute()
        {
            return this.connection.Database.Execute(this.connection, this.commandText, this.CommandType, this.Parameters);
        }

        public void Dispose()
        {
        }
    }

    internal class OleDbParameterCollection : Dictionary<string, object>
    {
        public object AddWithValue(string parameterName, object value)
        {
            this[parameterName] = value;
            return value;
        }
    }
}
