// Stand-in for a SQL Server database, compiled into SpComparer off Windows only (see README). The
// database is a script: batches separated by lines that hold only GO. A batch whose statement is
// CREATE TABLE, VIEW, PROC or PROCEDURE, FUNCTION or TRIGGER defines an object whose text is the
// batch as written. It answers only the statements that SpComparer sends.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Data.OleDb
{
    internal class StandInDatabase
    {
        private class DatabaseObject
        {
            public string Type;
            public string Schema;
            public string Name;
            public string Text;
            public bool Encrypted;
        }

        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant;
        private static readonly Regex GoLine = new Regex(@"^[ \t]*GO[ \t]*(?:\r?\n|$)", Options | RegexOptions.Multiline);
        private static readonly Regex Definition = new Regex(@"\A(\s|--[^\n]*|/\*.*?\*/)*CREATE\s+(?<kind>TABLE|VIEW|PROCEDURE|PROC|FUNCTION|TRIGGER)\s+((\[(?<schema>[^\]]+)\]|(?<schema>\w+))\s*\.\s*)?(\[(?<name>[^\]]+)\]|(?<name>\w+))", Options);
        private static readonly Regex HeaderEnd = new Regex(@"\bAS\b", Options);
        private static readonly Regex BracketedName = new Regex(@"^\s*\[(?<schema>([^\]]|\]\])*)\]\.\[(?<name>([^\]]|\]\])*)\]\s*$", Options);
        private static readonly Regex SysObjects = new Regex(@"^\s*SELECT\s+type\s*,\s*(?<schema>[^,]+?)\s*,.*\bFROM\s+sysobjects\s+WHERE\s+type\s+in\s*\((?<types>[^)]*)\)", Options);
        private static readonly Regex CommentOrString = new Regex(@"--[^\n]*|/\*.*?\*/|'[^']*'", Options);
        private static readonly Regex ReferencedName = new Regex(@"\b(FROM|JOIN|INTO|UPDATE)\s+(?<name>[#@]?(\[[^\]]+\]|\w+)(\s*\.\s*(\[[^\]]+\]|\w+))?)", Options);

        private readonly string serverName;
        private readonly string name;
        private readonly List<DatabaseObject> objects = new List<DatabaseObject>();

        public StandInDatabase(string serverName, string name, string script)
        {
            this.serverName = serverName;
            this.name = name;
            foreach (string batch in GoLine.Split(script))
            {
                Match m = Definition.Match(batch);
                if (!m.Success)
                    continue;
                Match headerEnd = HeaderEnd.Match(batch, m.Index + m.Length);
                string header = headerEnd.Success ? batch.Substring(0, headerEnd.Index) : batch;
                string type;
                switch (m.Groups["kind"].Value.ToUpperInvariant())
                {
                    case "TABLE": type = "U "; break;
                    case "VIEW": type = "V "; break;
                    case "TRIGGER": type = "TR"; break;
                    case "FUNCTION":
                        type = Regex.IsMatch(header, @"RETURNS\s+TABLE\b", Options) ? "IF" : Regex.IsMatch(header, @"RETURNS\s+@\w+\s+TABLE\b", Options) ? "TF" : "FN";
                        break;
                    default: type = "P "; break;
                }
                this.objects.Add(new DatabaseObject
                {
                    Type = type,
                    Schema = m.Groups["schema"].Success ? m.Groups["schema"].Value : "dbo",
                    Name = m.Groups["name"].Value,
                    Text = batch,
                    Encrypted = Regex.IsMatch(header, @"\bWITH\s+ENCRYPTION\b", Options)
                });
            }
        }

        public List<string[]> Execute(OleDbConnection connection, string text, CommandType commandType, IDictionary<string, object> parameters)
        {
            List<string[]> rows = new List<string[]>();
            Match m;
            if (commandType == CommandType.StoredProcedure && text == "sp_helptext")
            {
                // One row per line, each keeping its line break; none for an encrypted object.
                string objectName = (string)parameters["@objname"];
                m = BracketedName.Match(objectName);
                DatabaseObject o = m.Success ? this.Find(Unescape(m.Groups["schema"].Value), Unescape(m.Groups["name"].Value)) : null;
                if (o == null)
                    throw new OleDbException("The object '" + objectName + "' does not exist in database '" + this.name + "' or is invalid for this operation.");
                // SQL Server's sp_helptext has no text for a table and raises an error; this stub
                // instead returns a table's batch line by line, as it does for other objects.
                if (!o.Encrypted)
                    rows.AddRange(Regex.Split(o.Text, @"(?<=\n)").Where(line => line.Length > 0).Select(line => new[] { line }));
            }
            else if (Regex.IsMatch(text, @"^\s*SELECT\s+DB_NAME\(\)", Options))
                rows.Add(new[] { this.name });
            else if (Regex.IsMatch(text, @"^\s*SELECT\s+@@SERVERNAME\s*$", Options))
                rows.Add(new[] { this.serverName });
            else if (Regex.IsMatch(text, @"^\s*SELECT\s+@@VERSION\s*$", Options))
                rows.Add(new[] { "Microsoft SQL Server 2019 (RTM) - 15.0.2000.5 (X64), stand-in of SpComparer (stubs/OleDb): each database is a script in a folder" });
            else if ((m = SysObjects.Match(text)).Success)
            {
                // Of a sysobjects query, only the type list and whether the second column starts
                // with user_name are read. The rows always hold type, schema and name, sorted by
                // name, schema and type, whatever columns or order the query asks for.
                HashSet<string> types = new HashSet<string>(Regex.Matches(m.Groups["types"].Value, "'([^']*)'").Cast<Match>().Select(t => t.Groups[1].Value));
                // user_name(uid) takes the schema's id for a user's: only dbo has the same id in both.
                bool userName = m.Groups["schema"].Value.StartsWith("user_name", StringComparison.OrdinalIgnoreCase);
                rows.AddRange(this.objects.Where(o => types.Contains(o.Type))
                    .OrderBy(o => o.Name, StringComparer.OrdinalIgnoreCase).ThenBy(o => o.Schema, StringComparer.OrdinalIgnoreCase).ThenBy(o => o.Type)
                    .Select(o => new[] { o.Type, userName && o.Schema != "dbo" ? null : o.Schema, o.Name }));
            }
            else if (Regex.IsMatch(text, @"^\s*SET\s+SHOWPLAN_XML\s+ON\s*$", Options))
                connection.ShowPlan = true;
            else if (connection.ShowPlan && (m = BracketedName.Match(text)).Success)
                this.Compile(Unescape(m.Groups["schema"].Value), Unescape(m.Groups["name"].Value));
            else
                throw new OleDbException("Incorrect syntax near '" + text.Trim().Split(' ')[0] + "'.");
            return rows;
        }

        /// <summary>
        /// Compiles a procedure without running it: each name that its body reads or writes and
        /// that the database does not define is an invalid object name.
        /// </summary>
        private void Compile(string schema, string procedureName)
        {
            DatabaseObject procedure = this.Find(schema, procedureName);
            if (procedure == null)
                throw new OleDbException("Could not find stored procedure '" + schema + "." + procedureName + "'.");
            IEnumerable<string> messages = ReferencedName.Matches(CommentOrString.Replace(procedure.Text, " ")).Cast<Match>()
                .Select(r => Regex.Replace(r.Groups["name"].Value, @"[\[\]\s]", ""))
                .Where(n => !n.StartsWith("@") && !this.Defines(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(n => "Invalid object name '" + n + "'.");
            string message = string.Join("  ", messages);
            if (message.Length > 0)
                throw new OleDbException(message);
        }

        private bool Defines(string referencedName)
        {
            string[] parts = referencedName.Split('.');
            return parts.Length == 2 ? this.Find(parts[0], parts[1]) != null : this.Find("dbo", parts[0]) != null;
        }

        private DatabaseObject Find(string schema, string objectName)
        {
            return this.objects.FirstOrDefault(o => string.Equals(o.Schema, schema, StringComparison.OrdinalIgnoreCase) && string.Equals(o.Name, objectName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The name inside "[...]", where "]]" stands for "]".
        /// </summary>
        private static string Unescape(string bracketedName)
        {
            return bracketedName.Replace("]]", "]");
        }
    }
}
