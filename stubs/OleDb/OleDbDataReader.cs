// Stand-in for the OLE DB provider's data reader, compiled into SpComparer off Windows only (see README).
using System.Collections.Generic;

namespace System.Data.OleDb
{
    internal class OleDbDataReader : IDisposable
    {
        private readonly List<string[]> rows;
        private int current = -1;

        internal OleDbDataReader(List<string[]> rows)
        {
            this.rows = rows;
        }

        public bool Read()
        {
            return ++this.current < this.rows.Count;
        }

        public string GetString(int ordinal)
        {
            // A NULL cannot be read as a string.
            return this.rows[this.current][ordinal] ?? throw new InvalidCastException("Specified cast is not valid.");
        }

        public void Dispose()
        {
        }
    }
}
