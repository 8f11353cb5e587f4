// Stand-in for the OLE DB provider's exception, compiled into SpComparer off Windows only (see README).
namespace System.Data.OleDb
{
    internal class OleDbException : Exception
    {
        public OleDbException(string message) : base(message)
        {
        }
    }
}
