/*
 * Compares the stored procedures, functions, views and triggers of a source SQL Server database
 * with a target database over OLE DB, and gives each object a status such as Ok, Changed, Missing
 * in Target or Changed in Source. CompareAsync lists the objects in the source. A pool of worker
 * threads fetches both definitions, and optionally a compile check, for each object, and the
 * calling thread then classifies each finished object. A background task reads an original script,
 * and objects that differ are checked against it to tell edits made in the source from differences
 * on the target side. Both texts are normalized by CleanLine and Clean before Compare finds the
 * first differing character. Results go to the console and to result, source, target and original
 * text files, and optionally to a replay config and a CSV list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Data.OleDb;
using SqlScripter.BusinessLogic;

using LogConsole;

namespace SpCompare.BusinessLogic
{
    /// <summary>
    /// The connection caches and definitionIndex are instance fields whose keys have no per-run
    /// part, so overlapping CompareAsync calls on one instance would share them.
    /// </summary>
    public class StoreProcedureComparer
    {
        // ------------------------------------------------------------------------------------
        
		private class Result
		{
			/// <summary>
			/// Holds the schema.object form of DatabaseObject.Name; the replay config keeps only
			/// the part after the first dot.
			/// </summary>
			public string Name { get; set; }
			/// <summary>
			/// The status label written as the third CSV column; the console and the result file
			/// use their own English labels instead.
			/// </summary>
			public string ComparisonResult { get; set; }

            public Result(string name, string result)
            {
                this.Name = name;
                this.ComparisonResult = result;
            }
		}

        /// <summary>
        /// Carries one object from the listing, through a worker, to the classifying loop. Workers
        /// fill the definition fields and PlanWarning and then hand the object over only through
        /// the ready queue; after that only the main thread reads it.
        /// </summary>
        private class DatabaseObject
        {
            /// <summary>
            /// Raw text after the CREATE header rewrite, or "Error: " plus the OLE DB message when
            /// the fetch failed; it is empty when sp_helptext returned no rows, which the main loop
            /// reports as Encrypted.
            /// </summary>
            public string SourceDefinition;
            public string TargetDefinition;

            /// <summary>
            /// Normalized forms that Compare uses: uppercase, without comments, and with lines
            /// joined by at most one space. After a failed fetch they hold the same error text as
            /// the raw fields.
            /// </summary>
            public string SourceDefinitionClean;
            public string TargetDefinitionClean;


            /// <summary>
            /// Null until CheckPlan runs, empty after the object compiled, otherwise "Warning" plus
            /// the error message; HasPlanWarnings reads it only for procedures.
            /// </summary>
            public string PlanWarning;

            /// <summary>
            /// The two-character sysobjects type code, padded with a space for one-letter codes, so
            /// every comparison uses "P " and "V " with the trailing space.
            /// </summary>
            public string Type { get; private set; }
            public string SchemaName { get; private set; }
            public string ObjectName { get; private set; }

            public string Name { get { return this.SchemaName + "." + this.ObjectName; } }
            public string FullType
            {
                get
                {
                    switch (this.Type)
                    {
                        case "P ": return "PROCEDURE";
                        case "FN":
                        case "IF":
                        case "TF": return "FUNCTION";
                        case "V ": return "VIEW";
                        case "TR": return "TRIGGER";
                    }
                    return "/*" + this.Type + "*/";
                }
            }

            public ManualResetEventSlim Ready = new ManualResetEventSlim();

            public DatabaseObject(string type, string schemaName, string objectName)
            {
                this.Type = type;
                this.SchemaName = schemaName;
                this.ObjectName = objectName;
            }

            public override string ToString()
            {
                return this.Type + " " + this.Name;
            }
        }

        // ------------------------------------------------------------------------------------

        private readonly ConcurrentDictionary<string, OleDbConnection> dbConnsObjDef = new ConcurrentDictionary<string, OleDbConnection>();
        /// <summary>
        /// Both caches map the thread id plus the connection string to an open connection, for
        /// example "  3" followed by the target string. Plan connections are kept apart because
        /// they stay in SHOWPLAN_XML mode. CompareAsync disposes and clears both once the workers
        /// end.
        /// </summary>
        private readonly ConcurrentDictionary<string, OleDbConnection> dbConnsChkPlan = new ConcurrentDictionary<string, OleDbConnection>();
        private readonly int CommandTimeout = 600; // segundos
        /// <summary>
        /// Serializes console and result-file writes between the main loop and the task that reads
        /// the original script.
        /// </summary>
        private readonly object logLock = new object();

        /// <summary>
        /// Pipeline: worker threads fetch the source and target definitions (and optionally the
        /// plan) and push each object to dbObjectsReady. This thread classifies the results one at
        /// a time, so the counters and writers are used from a single thread only, but for the
        /// result writer, which the task that reads the scripts shares under logLock.
        /// </summary>
        public async Task CompareAsync(string sourceConn, string targetConn, bool checkPlan, string outputPath, string definitionPath, bool generateFlagText)
        {
            // The finally block writes the elapsed time, on early returns as well.
            Stopwatch stopwatch = Stopwatch.StartNew();
            // Names taken from the connection strings are used only for the result file name,
            // because that file opens before any connection is made. After connecting, DB_NAME()
            // replaces them for the other file names. Equal names give one name, e.g. "Sales";
            // different names give "Sales.SalesCopy".
            var sourceDb = this.GetDbNameFromConnString(sourceConn);
            var targetDb = this.GetDbNameFromConnString(targetConn);
            string dbName = "";
            if (sourceDb == targetDb)
                dbName = sourceDb;
            else
                dbName = sourceDb + "." + targetDb;

            StreamWriter resultLogWriter = null;
            StreamWriter sourceLogWriter = null, targetLogWriter = null, originalLogWriter = null;
            try
            {
                // Create Directory
                Directory.CreateDirectory(outputPath);

                FileStream resultFileStream = new FileStream(Path.Combine(outputPath, "SpCompare." + dbName + ".Result.txt"), FileMode.Create);
                // UTF-8 with a byte order mark and a 64 KB buffer.
                resultLogWriter = new StreamWriter(resultFileStream, FileEncoding, 65536);
                string serverName;
                // A connection failure is logged and ends the run; the return still passes through
                // finally, which writes the elapsed time and closes the result file.
                try
                {
                    WriteLogLine(resultLogWriter, "  Connecting to source ...");
                    serverName = this.GetServerName(sourceConn);
                    WriteLogLine(resultLogWriter, "  Connected to " + serverName);
                    sourceDb = this.GetDbName(sourceConn);
                    WriteLogLine(resultLogWriter, "  Connected to database " + sourceDb);
                }
                catch (OleDbException e)
                {
                    WriteLogLine(resultLogWriter, "-Error connection to source: " + e.Message);
                    return;
                }

                try
                {
                    WriteLogLine(resultLogWriter, "  Connecting to target ...");
                    // Only the database name is read for the target; the server name, which the
                    // CSV file name uses, comes from the source.
                    targetDb = this.GetDbName(targetConn);
                }
                catch (OleDbException e)
                {
                    WriteLogLine(resultLogWriter, "-Error connection to target: " + e.Message);
                    return;
                }
                WriteLogLine(resultLogWriter);
                if (sourceDb == targetDb)
                {
                    dbName = sourceDb;
                    WriteLogLine(resultLogWriter, "-Comparing " + sourceDb + " ...");
                }
                else
                {
                    dbName = sourceDb + "." + targetDb;
                    WriteLogLine(resultLogWriter, "-Comparing " + sourceDb + " and " + targetDb + " ...");
                }
                WriteLogLine(resultLogWriter, "  Using original definition from: " + definitionPath);
                WriteLogLine(resultLogWriter, "  Retrieving stored procedures, functions and triggers from source...");
                WriteLogLine(resultLogWriter);

                // The listing comes from the source only, so an object that exists only in the
                // target is never seen.
                ConcurrentQueue<DatabaseObject> dbObjectsToGetDefinition = this.GetDatabaseObjects(sourceConn);
                ConcurrentQueue<DatabaseObject> dbObjectsReady = new ConcurrentQueue<DatabaseObject>();

                DirectoryInfo outputFolder = new DirectoryInfo(outputPath);
                if (!outputFolder.Exists)
                    outputFolder.Create();
                FileStream aFile = new FileStream(Path.Combine(outputPath, "SpCompare." + sourceDb + ".Source.txt"), FileMode.Create);
                sourceLogWriter = new StreamWriter(aFile, FileEncoding, 65536);
                aFile = new FileStream(Path.Combine(outputPath, "SpCompare." + targetDb + ".Target.txt"), FileMode.Create);
                targetLogWriter = new StreamWriter(aFile, FileEncoding, 65536);
                originalLogWriter = new StreamWriter(new FileStream(Path.Combine(outputPath, "SpCompare." + sourceDb + ".Original.txt"), FileMode.Create), FileEncoding);

                // Reads and indexes the original script while the workers run. Reading
                // origDefTask.Result blocks until the task ends, which also makes definitionIndex
                // ready, because HasChangedFromDefinition is only reached after that call. A null
                // result means no script was found.
                var origDefTask = Task.Factory.StartNew(() => this.ReadDefinitionAndGenerateIndexes(resultLogWriter, definitionPath, sourceDb));

                // Collects labels for the replay config and the CSV; Ok and Encrypted objects are
                // never added.
                List<Result> flagText = new List<Result>();

                // Touched only by this thread. numOms counts Changed in Source, numNfs Not Found
                // and numNCs Not Created, while chgByMigrations counts both Changed by Migration
                // and Dropped from Target.
                int numDiffs = 0;
                int numOms = 0;
                int chgByMigrations = 0;
                int numNews = 0;
                int numNfs = 0;
                int numNCs = 0;
                int oks = 0;
                int planWarnings = 0;

                // Taken before the workers start, so it counts every listed object; the main loop
                // decrements it once per ready object, skipped ones included.
                int countToDo = dbObjectsToGetDefinition.Count;
                // For example, 8 logical processors give 40 threads. Each thread can hold two
                // definition connections (source and target) and one plan connection, so up to 120
                // connections can be open at once.
                int threadCount = Environment.ProcessorCount * 5;
                Thread[] threads = new Thread[threadCount];
                for (int id = 0; id < threadCount; id++)
                {
                    Thread aThread = new Thread(
                        (data) =>
                        {
                            // The padded id, e.g. "  7", keeps the cache keys distinct for each
                            // thread.
                            string threadId = (string)data;
                            while (true)
                            {
                                DatabaseObject pendingObject;
                                // The queue is filled before any thread starts, so a failed
                                // dequeue means no work is left and the thread ends.
                                if (!dbObjectsToGetDefinition.TryDequeue(out pendingObject))
                                    break;

                                // Source first, then target, both stored into the same object; a
                                // failed fetch is stored as text and does not stop the thread.
                                this.GetObjectDefinition(threadId, sourceConn, pendingObject, true);
                                this.GetObjectDefinition(threadId, targetConn, pendingObject, false);
                                // The compile check runs only against the target.
                                if (checkPlan)
                                    this.CheckPlan(threadId, targetConn, pendingObject);

                                // The worker never touches the object again after this.
                                dbObjectsReady.Enqueue(pendingObject);
                            }
                        });
                    threads[id] = aThread;
                    aThread.Start(id.ToString().PadLeft(3));
                }

                DatabaseObject databaseObject;
                // Polls the ready queue and sleeps 10 ms when it is empty. The loop stops once the
                // queue is empty and countToDo has reached zero; with no listed objects it stops
                // at once.
                while (true)
                {
                    // Objects arrive in completion order, so the result file does not follow the
                    // alphabetical order of the listing.
                    if (dbObjectsReady.TryDequeue(out databaseObject))
                    {
                        // Decremented before the skips below, so skipped objects still count as
                        // done and the loop can end.
                        countToDo--;

                        #region other follow migrations changes
                        // This and the following dbo procedures are dropped without output and
                        // without any counter.
                        if (databaseObject.Type == "P " && databaseObject.SchemaName == "dbo" && databaseObject.ObjectName.StartsWith("dt_")) continue;
                        if (databaseObject.Type == "P " && databaseObject.SchemaName == "dbo" && databaseObject.ObjectName == ("sp_creatediagram")) continue;
                        if (databaseObject.Type == "P " && databaseObject.SchemaName == "dbo" && databaseObject.ObjectName == ("sp_helpdiagramdefinition")) continue;
                        if (databaseObject.Type == "P " && databaseObject.SchemaName == "dbo" && databaseObject.ObjectName == ("sp_helpdiagrams")) continue;
                        if (databaseObject.Type == "P " && databaseObject.SchemaName == "dbo" && databaseObject.ObjectName == ("sp_renamediagram")) continue;
                        if (databaseObject.Type == "P " && databaseObject.SchemaName == "dbo" && databaseObject.ObjectName == ("sp_upgraddiagrams")) continue;
                        if (databaseObject.Type == "P " && databaseObject.SchemaName == "dbo" && databaseObject.ObjectName == ("sp_dropdiagram")) continue;
                        if (databaseObject.Type == "P " && databaseObject.SchemaName == "dbo" && databaseObject.ObjectName == ("sp_alterdiagram")) continue;
                        if (databaseObject.Type == "P " && databaseObject.SchemaName == "dbo" && databaseObject.ObjectName.StartsWith("sp_MSins_")) continue;
                        if (databaseObject.Type == "P " && databaseObject.SchemaName == "dbo" && databaseObject.ObjectName.StartsWith("sp_MSdel_")) continue;
                        if (databaseObject.Type == "P " && databaseObject.SchemaName == "dbo" && databaseObject.ObjectName.StartsWith("sp_MSupd_")) continue;
                        #endregion

                        // The name is padded to 80 characters, with the type code added for
                        // non-procedures, e.g. " dbo.fnX (FN)"; the status follows on the same
                        // line after a tab.
                        this.WriteLog(resultLogWriter, " " + (databaseObject.Name + (databaseObject.Type == "P " ? "" : " (" + databaseObject.Type + ")")).PadRight(80) + "\t");
                        // Checked first, because an empty source text has nothing to compare; no
                        // status counter counts these objects and none reaches flagText.
                        if (databaseObject.SourceDefinition == "") // encrypted
                        {
                            FastConsole.ForegroundColor = ConsoleColor.Yellow;
                            this.WriteLog(resultLogWriter, "Encrypted");
                            FastConsole.ForegroundColor = ConsoleColor.Gray;

                            this.WriteLog(sourceLogWriter, databaseObject, "Encrypted");

                            if (databaseObject.TargetDefinition == "") // too encrypted ...
                                this.WriteLog(targetLogWriter, databaseObject, "Encrypted");
                            else
                            {
                                this.WriteLog(targetLogWriter, databaseObject, databaseObject.TargetDefinition);
                                // Only the plan warnings are counted here.
                                planWarnings += this.HasPlanWarnings(checkPlan, databaseObject, resultLogWriter);
                            }
                        }
                        else if (databaseObject.TargetDefinition.Contains("does not exist") ||
                            databaseObject.TargetDefinition.Contains("There is no text for object"))
                        {
                            // Reached when the stored target text holds one of two messages; such
                            // text comes from the error that GetObjectDefinition stores after a
                            // failed sp_helptext call. Without a script, HasChangedFromDefinition
                            // would report every object as not found, so this case only asks
                            // whether the per-object script files mark the object as dropped.
                            if (origDefTask.Result == null)
                            {
                                // DroppedFromTarget looks for a DROP guard in the object's own
                                // script files.
                                if (this.DroppedFromTarget(definitionPath, databaseObject.SchemaName, databaseObject.ObjectName))
                                {
                                    FastConsole.ForegroundColor = ConsoleColor.Yellow;
                                    this.WriteLog(resultLogWriter, "Dropped from Target".PadRight(21) + "\t");
                                    FastConsole.ForegroundColor = ConsoleColor.Gray;
                                    this.WriteLog(sourceLogWriter, databaseObject, databaseObject.SourceDefinition);
                                    this.WriteLog(targetLogWriter, databaseObject, "Dropped from Target");
                                    chgByMigrations++;
                                    flagText.Add(new Result(databaseObject.Name, "Eliminado del Destino"));
                                }
                                else
                                {
                                    FastConsole.ForegroundColor = ConsoleColor.Red;
                                    this.WriteLog(resultLogWriter, "Missing in Target".PadRight(21) + "\t");
                                    FastConsole.ForegroundColor = ConsoleColor.Gray;
                                    this.WriteLog(sourceLogWriter, databaseObject, databaseObject.SourceDefinition);
                                    this.WriteLog(targetLogWriter, databaseObject, "NOT FOUND");
                                    numNfs++;
                                    flagText.Add(new Result(databaseObject.Name, "Falta en Destino"));
                                }
                            }
                            else if (this.HasChangedFromDefinition(databaseObject, databaseObject.SourceDefinitionClean, origDefTask.Result, out string comparison, out string originalSp))
                            {
                                // The source differs from the original script. The status is New
                                // In Source when the script has no ALTER for the object and
                                // Changed In Source otherwise; the target file gets NOT FOUND.
                                FastConsole.ForegroundColor = ConsoleColor.Red;
                                if (comparison == StoreProcedureComparer.notFoundInOriginal)
                                {
                                    this.WriteLog(resultLogWriter, "New In Source".PadRight(21) + "\t");
                                    flagText.Add(new Result(databaseObject.Name, "Nuevo en producción"));
                                    numNews++;
                                }
                                else
                                {
                                    this.WriteLog(resultLogWriter, "Changed In Source".PadRight(21) + "\t");
                                    flagText.Add(new Result(databaseObject.Name, "Modificado en producción"));
                                    numOms++;
                                }
                                this.WriteLog(sourceLogWriter, databaseObject, databaseObject.SourceDefinition);
                                this.WriteLog(targetLogWriter, databaseObject, "NOT FOUND");
                                this.WriteLog(originalLogWriter, databaseObject, originalSp);
                                this.WriteLogBlock(resultLogWriter, "Script vs Source", comparison);
                            }
                            else if (this.DroppedFromTarget(definitionPath, databaseObject.SchemaName, databaseObject.ObjectName))
                            {
                                // The source matches the script, so an object absent from the
                                // target is either marked as dropped or counted as not found.
                                FastConsole.ForegroundColor = ConsoleColor.Yellow;
                                this.WriteLog(resultLogWriter, "Dropped from Target".PadRight(21) + "\t");
                                FastConsole.ForegroundColor = ConsoleColor.Gray;
                                this.WriteLog(sourceLogWriter, databaseObject, databaseObject.SourceDefinition);
                                this.WriteLog(targetLogWriter, databaseObject, "Dropped from Target");
                                chgByMigrations++;
                                flagText.Add(new Result(databaseObject.Name, "Eliminado del Destino"));
                            }
                            else
                            {
                                FastConsole.ForegroundColor = ConsoleColor.Red;
                                this.WriteLog(resultLogWriter, "Missing in Target".PadRight(21) + "\t");
                                FastConsole.ForegroundColor = ConsoleColor.Gray;
                                this.WriteLog(sourceLogWriter, databaseObject, databaseObject.SourceDefinition);
                                this.WriteLog(targetLogWriter, databaseObject, "NOT FOUND");
                                numNfs++;
                                flagText.Add(new Result(databaseObject.Name, "Falta en Destino"));
                            }

                            // Resets the color that the red branches left set.
                            FastConsole.ForegroundColor = ConsoleColor.Gray;
                        }
                        else if (databaseObject.TargetDefinition.Contains("TEMPORARY OBJECT, DELETE AFTER ALL OBJECTS ARE CREATED"))
                        {
                            // A target text containing this marker counts as Not Created and is
                            // not compared.
                            FastConsole.ForegroundColor = ConsoleColor.Red;
                            this.WriteLog(resultLogWriter, "Not Created in Target".PadRight(21) + "\t");
                            FastConsole.ForegroundColor = ConsoleColor.Gray;
                            this.WriteLog(sourceLogWriter, databaseObject, databaseObject.SourceDefinition);
                            this.WriteLog(targetLogWriter, databaseObject, databaseObject.TargetDefinition);
                            numNCs++;
                            flagText.Add(new Result(databaseObject.Name, "No creado en Destino"));
                        }
                        else
                        {
                            // Every other target text is compared here, other stored error
                            // messages included; a null result means the normalized texts are
                            // equal.
                            string comparison = this.Compare(databaseObject.SourceDefinitionClean, databaseObject.TargetDefinitionClean);
                            if (comparison != null)
                            {
                                // Without an original script, any difference is reported simply as
                                // Changed.
                                if (origDefTask.Result == null)
                                {
                                    FastConsole.ForegroundColor = ConsoleColor.Yellow;
                                    this.WriteLog(resultLogWriter, "Changed".PadRight(21) + "\t");
                                    this.WriteLog(sourceLogWriter, databaseObject, databaseObject.SourceDefinition);
                                    this.WriteLog(targetLogWriter, databaseObject, databaseObject.TargetDefinition);
                                    planWarnings += this.HasPlanWarnings(checkPlan, databaseObject, resultLogWriter);
                                    this.WriteLogBlock(resultLogWriter, comparison);
                                    numDiffs++;
                                    flagText.Add(new Result(databaseObject.Name, "Distinto"));
                                }
                                else if (this.HasChangedFromDefinition(databaseObject, databaseObject.SourceDefinitionClean, origDefTask.Result, out string scriptComparison, out string originalSp))
                                {
                                    // The source differs from the script, so the change was made
                                    // in the source; both the Source vs Target and the Script vs
                                    // Source snippets are logged.
                                    FastConsole.ForegroundColor = ConsoleColor.Red;

                                    if (scriptComparison == StoreProcedureComparer.notFoundInOriginal)
                                    {
                                        this.WriteLog(resultLogWriter, "New In Source".PadRight(21) + "\t");
                                        flagText.Add(new Result(databaseObject.Name, "Nuevo en producción"));
                                        numNews++;
                                    }
                                    else
                                    {
                                        this.WriteLog(resultLogWriter, "Changed In Source".PadRight(21) + "\t");
                                        flagText.Add(new Result(databaseObject.Name, "Modificado en producción"));
                                        numOms++;
                                    }
                                    this.WriteLog(sourceLogWriter, databaseObject, databaseObject.SourceDefinition);
                                    this.WriteLog(targetLogWriter, databaseObject, databaseObject.TargetDefinition);
                                    this.WriteLog(originalLogWriter, databaseObject, originalSp);
                                    planWarnings += this.HasPlanWarnings(checkPlan, databaseObject, resultLogWriter);
                                    this.WriteLogBlock(resultLogWriter, "Source vs Target", comparison, "Script vs Source", scriptComparison);
                                }
                                else
                                {
                                    // The source matches the script while the target differs, so
                                    // the difference lies on the target side and is counted with
                                    // the migration changes.
                                    FastConsole.ForegroundColor = ConsoleColor.Yellow;
                                    this.WriteLog(resultLogWriter, "Changed by Migration".PadRight(21) + "\t");
                                    flagText.Add(new Result(databaseObject.Name, "Modificado por la migración"));
                                    this.WriteLog(sourceLogWriter, databaseObject, databaseObject.SourceDefinition);
                                    this.WriteLog(targetLogWriter, databaseObject, databaseObject.TargetDefinition);
                                    this.WriteLog(originalLogWriter, databaseObject, originalSp);
                                    planWarnings += this.HasPlanWarnings(checkPlan, databaseObject, resultLogWriter);
                                    this.WriteLogBlock(resultLogWriter, comparison);
                                    chgByMigrations++;
                                }
                                FastConsole.ForegroundColor = ConsoleColor.Gray;
                            }
                            else
                            {
                                // Equal texts; only a plan warning can still be reported.
                                FastConsole.ForegroundColor = ConsoleColor.Green;
                                this.WriteLog(resultLogWriter, "Ok".PadRight(21) + "\t");
                                int planWarning = this.HasPlanWarnings(checkPlan, databaseObject, resultLogWriter);
                                planWarnings += planWarning;
                                if (planWarning > 0)
                                {
                                    FastConsole.ForegroundColor = ConsoleColor.Yellow;
                                }
                                this.WriteLog(sourceLogWriter, databaseObject, databaseObject.SourceDefinition);
                                this.WriteLog(targetLogWriter, databaseObject, databaseObject.TargetDefinition);
                                // Called only to fetch the original text for the Original file,
                                // and the comparison result is discarded. With no script,
                                // originalSp is null and only the header is written.
                                this.HasChangedFromDefinition(databaseObject, databaseObject.SourceDefinitionClean, origDefTask.Result, out _, out string originalSp);
                                this.WriteLog(originalLogWriter, databaseObject, originalSp);
                                oks++;
                            }
                        }
                        // Ends this object's line in the console and the result file.
                        this.WriteLogLine(resultLogWriter);
                    }
                    else if (countToDo <= 0)
                        break;
                    else
                        Thread.Sleep(10);
                }

                // Wait for threads join
                for (int id = 0; id < threadCount; id++)
                    threads[id].Join();
                // The task that reads the scripts writes to the result file too.
                origDefTask.Wait();
                // Disposed only after every worker has joined, because until then each cached
                // connection belongs to one running thread.
                foreach (OleDbConnection cn in this.dbConnsObjDef.Values)
                    cn.Dispose();
                foreach (OleDbConnection cn in this.dbConnsChkPlan.Values)
                    cn.Dispose();
                this.dbConnsObjDef.Clear();
                this.dbConnsChkPlan.Clear();

                // Summary totals; the plan-warning total appears only when plans were checked.
                this.WriteLogLine(resultLogWriter);
                this.WriteLogLine(resultLogWriter);
                this.WriteLogLine(resultLogWriter, "--------------------------------------");
                this.WriteLogLine(resultLogWriter, string.Format("-- OK                   : {0:n0}", oks));
                this.WriteLogLine(resultLogWriter, string.Format("-- New in Source        : {0:n0}", numNews));
                this.WriteLogLine(resultLogWriter, string.Format("-- Changed in Source    : {0:n0}", numOms));
                this.WriteLogLine(resultLogWriter, string.Format("-- Changed by Migration : {0:n0}", chgByMigrations));
                this.WriteLogLine(resultLogWriter, string.Format("-- Changed              : {0:n0}", numDiffs));
                this.WriteLogLine(resultLogWriter, string.Format("-- Not Found            : {0:n0}", numNfs));
                this.WriteLogLine(resultLogWriter, string.Format("-- Not Created          : {0:n0}", numNCs));
                if (checkPlan)
                    this.WriteLogLine(resultLogWriter, string.Format("-- Plan warnings        : {0:n0}", planWarnings));
                this.WriteLogLine(resultLogWriter, "--------------------------------------");


                // Closed here so the files are complete before the flag outputs; the finally block
                // closes them again, which StreamWriter allows.
                sourceLogWriter.Flush();
                sourceLogWriter.Close();
                if (originalLogWriter != null)
                {
                    originalLogWriter.Flush();
                    originalLogWriter.Close();
                }
                targetLogWriter.Flush();
                targetLogWriter.Close();

                // generar salida
                if (generateFlagText)
                {
                    // Lists the flagged objects by name without the schema, all in one group named
                    // after the source database.
                    using (StreamWriter sw = new StreamWriter(Path.Combine(outputPath, "SpCompare-" + sourceDb + ".Replay.Config")))
                    {
                        await sw.WriteLineAsync("<?xml version=\"1.0\"?>");
                        await sw.WriteLineAsync("<Config xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");
                        await sw.WriteLineAsync("  <SearchText>");
                        foreach (Result r in flagText)
                        {
                            // Takes everything after the first dot, e.g. "dbo.GetX" gives "GetX";
                            // a name without a dot stays whole, because IndexOf returns -1.
                            string objectName = r.Name.Substring(r.Name.IndexOf('.') + 1);
                            await sw.WriteLineAsync($"    <SearchText Group=\"SpCompare-{sourceDb}\" LogCall=\"true\" Text=\"{objectName}\"/>");
                        }
                        await sw.WriteLineAsync("  </SearchText>");
                        await sw.WriteLineAsync("</Config>");
                    }

                    // Opened in append mode, so runs against several databases on one server add
                    // rows to the same file, with no header row. A backslash in the server name
                    // becomes "_", e.g. "HOST\SQL1" gives
                    // "SpCompare-HOST_SQL1.ChangedObjects.csv".
                    using (StreamWriter sw = new StreamWriter(Path.Combine(outputPath, "SpCompare-" + serverName.Replace("\\", "_") + ".ChangedObjects.csv"), true))
                    {
                        foreach (Result r in flagText)
                        {
                            // Each row is database;schema.name;label.
                            await sw.WriteLineAsync(string.Format("{0};{1};{2}", sourceDb, r.Name, r.ComparisonResult));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the full exception and then rethrows; the finally block still writes the
                // elapsed time.
                this.WriteLogLine(resultLogWriter, ex.ToString());
                throw;
            }
            finally
            {
                // Already closed unless the run stopped on an exception.
                sourceLogWriter?.Close();
                targetLogWriter?.Close();
                originalLogWriter?.Close();
                // The result writer is null only when the result file could not be created;
                // otherwise the run ends with the elapsed time, e.g. 00:01:23.4567890.
                if (resultLogWriter != null)
                {
                    this.WriteLogLine(resultLogWriter, stopwatch.Elapsed.ToString());
                    resultLogWriter.Flush();
                    resultLogWriter.Close();
                }
            }
        }

        private string GetDbNameFromConnString(string connString)
        {
            // Returns "" when there is no Initial Catalog. The value runs to the next ';', or to
            // the end of the string when no ';' follows.
            int i = connString.IndexOf("Initial Catalog=", StringComparison.InvariantCultureIgnoreCase);
            if (i != -1)
            {
                // 16 is the length of "Initial Catalog=", e.g. "Server=s;Initial Catalog= Sales ;"
                // gives "Sales".
                int end = connString.IndexOf(";", i + 16);
                return connString.Substring(i + 16, (end == -1 ? connString.Length : end) - i - 16).Trim();
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Used to write every output file and to read the scripts; true adds the byte order mark.
        /// </summary>
        private static readonly Encoding FileEncoding = new UTF8Encoding(true);

        /// <summary>
        /// Maps "[schema].[name]", exactly as written after ALTER in the script, to the position of
        /// that ALTER in the text returned by ReadDefinitionAndGenerateIndexes. Lookups are
        /// case-sensitive, so the script has to use the same bracketed form.
        /// </summary>
        private Dictionary<string, int> definitionIndex;
        /// <summary>
        /// Characters around which Clean drops spaces and at which joined lines get no separating
        /// space.
        /// </summary>
        private const string noSpaceNeeded = "()[]{}/\\<>+-*=%&$#?!@'\".,;";

        /// <summary>
        /// Matches ALTER headers only, with an optional schema and then a name. Each part is either
        /// plain (word characters and "$") or quoted with brackets or double quotes; objName
        /// captures both parts, and callers trim the whitespace around them.
        /// </summary>
        private static readonly Regex regexFindInOriginalDef = new Regex(
            @"
alter\s+((proc(edure)?)|(func(tion)?)|(trigger)|(view))
(?<objName>
(((\s+(\w|\$)+)|(\s*((\[.+?\])|("".+?""))))(\s*\.))? #scheme
 ((\s*(\w|\$)+)|(\s*((\[.+?\])|("".+?"")))) #object name
)
            ", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);

        /// <summary>
        /// Value returned as the comparison when no ALTER was found for an object; callers compare
        /// against it to report New In Source.
        /// </summary>
        private const string notFoundInOriginal = "Not found in original definition";

        /// <summary>
        /// The same pattern, but matching CREATE as well. It rewrites every header to one canonical
        /// form, e.g. "create proc dbo.GetX" becomes "CREATE PROCEDURE [dbo].[GetX]".
        /// </summary>
        private static readonly Regex regexCreateProcedureWithName = new Regex(
        @"
(create|alter)\s+((proc(edure)?)|(func(tion)?)|(trigger)|(view))
(?<objName>
(((\s+(\w|\$)+)|(\s*((\[.+?\])|("".+?""))))(\s*\.))? #scheme
 ((\s*(\w|\$)+)|(\s*((\[.+?\])|("".+?"")))) #object name
)
            ", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);

        /// <summary>
        /// Returns true when the source differs from its ALTER block in the script, and also when
        /// there is no script or no block; in those cases comparison holds notFoundInOriginal and
        /// originalSp is null. The block runs from the ALTER to the next line that starts with "go"
        /// in any case followed directly by a line break, or to the end of the text.
        /// </summary>
        private bool HasChangedFromDefinition(DatabaseObject databaseObject, string sourceDefinitionClean, string originalDefinition, out string comparison, out string originalSp)
        {
            if (originalDefinition == null)
            {
                comparison = StoreProcedureComparer.notFoundInOriginal;
                originalSp = null;
                return true;
            }

            if (this.definitionIndex.TryGetValue("[" + databaseObject.SchemaName + "].[" + databaseObject.ObjectName + "]", out int i))
            {
                StringBuilder cleanSourceDef = new StringBuilder();
                // The CRLF form is searched first, and the LF form only when no CRLF terminator
                // follows anywhere after the ALTER.
                int finalIndex = originalDefinition.IndexOf("\ngo\r", i, StringComparison.InvariantCultureIgnoreCase);
                if (finalIndex == -1)
                    finalIndex = originalDefinition.IndexOf("\ngo\n", i, StringComparison.InvariantCultureIgnoreCase);
                string s;
                if (finalIndex == -1)
                    s = originalDefinition.Substring(i);
                else
                    s = originalDefinition.Substring(i, finalIndex - i);

                // Applies the same canonical CREATE header that GetObjectDefinition gives the live
                // text, so the header wording never counts as a difference.
                s = regexCreateProcedureWithName.Replace(s, "CREATE " + databaseObject.FullType + " [" + databaseObject.SchemaName + "].[" + databaseObject.ObjectName + "]");
                bool inComment = false;
                // Splits only on "\n"; the trailing "\r" becomes a space in Clean and CleanLine
                // trims it. Lines are cleaned and joined as in GetObjectDefinition, so both sides
                // are normalized alike.
                foreach (string line in s.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string cleanLine = this.CleanLine(ref inComment, line);
                    if (cleanLine.Length > 0)
                    {
                        if (cleanSourceDef.Length > 0 && StoreProcedureComparer.noSpaceNeeded.IndexOf(cleanSourceDef[cleanSourceDef.Length - 1]) == -1 && StoreProcedureComparer.noSpaceNeeded.IndexOf(cleanLine[0]) == -1)
                            cleanSourceDef.Append(' ');
                        cleanSourceDef.Append(cleanLine);
                    }
                }
                // The raw block, with its rewritten header, is what goes to the Original file.
                originalSp = s;
                // Script first and source second, so in the snippet the script line comes before
                // the source line.
                comparison = this.Compare(cleanSourceDef.ToString(), sourceDefinitionClean);
                return comparison != null;
            }
            else
            {
                comparison = StoreProcedureComparer.notFoundInOriginal;
                originalSp = null;
                return true;
            }
        }

        /// <summary>
        /// True when any of the six per-type script files for the object contains the DROP guard
        /// text. The files are read again on every call.
        /// </summary>
        private bool DroppedFromTarget(string definitionPath, string schemaName, string objectName)
        {
            string[] objectTypes = new string[] { "StoredProcedures", "Functions_Inline", "Functions_Scalar", "Functions_Table", "Triggers", "Views" };
            foreach (string objectType in objectTypes)
            {
                string path = Path.Combine(Path.Combine(definitionPath, objectType), FolderManager.EscapeName(schemaName, objectName) + ".sql");
                if (File.Exists(path))
                {
                    string text = File.ReadAllText(path);
                    if (text.Contains("IS NOT NULL EXEC('DROP "))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Prefers one file named after the source database, e.g. Sales.sql. Otherwise it joins
        /// whichever per-type files named {type}\{type}.sql exist, each followed by a line break.
        /// Returns null when none exists, and in that case definitionIndex is not replaced.
        /// </summary>
        private string ReadDefinitionAndGenerateIndexes(StreamWriter resultLogWriter, string definitionPath, string sourceDb)
        {
            string fullText = null;

            string definitionFile = Path.Combine(definitionPath, sourceDb + ".sql");
            if (File.Exists(definitionFile))
            {
                fullText = File.ReadAllText(definitionFile, FileEncoding);
            }
            else
            {
                StringBuilder sb = new StringBuilder();
                bool found = false;
                string[] objectTypes = new string[] { "StoredProcedures", "Functions_Inline", "Functions_Scalar", "Functions_Table", "Triggers", "Views" };
                foreach (string objectType in objectTypes)
                {
                    string path = Path.Combine(Path.Combine(definitionPath, objectType), objectType + ".sql");
                    if (File.Exists(path))
                    {
                        found = true;
                        sb.AppendLine(File.ReadAllText(path, FileEncoding));
                    }
                }
                if (found)
                    fullText = sb.ToString();
            }

            if (fullText != null)
            {
                int index = 0;
                this.definitionIndex = new Dictionary<string, int>();
                while (true)
                {
                    // Each search resumes after the previous match, so the ALTER headers are
                    // indexed in text order.
                    Match m = regexFindInOriginalDef.Match(fullText, index);
                    if (!m.Success)
                        break;
                    index = m.Index + m.Length;
                    string v = m.Groups["objName"].Value.Trim();
                    try
                    {
                        // Dictionary.Add throws on a repeated key, so the first position is kept;
                        // the duplicate is reported through the locked WriteLog without a line
                        // break.
                        this.definitionIndex.Add(v, m.Index);
                    }
                    catch
                    {
                        this.WriteLog(resultLogWriter, "Duplicated definition detected: " + v);
                    }
                }
            }
            return fullText;
        }

        private string CleanLine(ref bool inComment, string fullLine)
        {
            // Brackets become spaces, "numeric (18, 0)" becomes plain numeric, and the three
            // spellings dbo., DBO. and Dbo. are removed before Clean runs. So "dbo.GetX" and
            // "GetX" both clean to "GETX", and "@a numeric (18, 0)," matches "@a numeric,".
            string s = fullLine.Replace('[', ' ')
                .Replace(']', ' ')
                .Replace("numeric (18, 0)", "numeric ")
                .Replace("dbo.", " ").Replace("DBO.", " ").Replace("Dbo.", " ");
            // TrimEnd drops the trailing space that Clean can leave.
            s = this.Clean(s, ref inComment).TrimEnd();
            return s;
        }

        /// <summary>
        /// Returns null for identical texts. Otherwise it returns three lines: a "|" marker, then
        /// the source and target snippets, each starting up to 20 characters before the first
        /// difference and at most 79 characters long. For example, a first difference at position
        /// 100 puts the marker after 20 spaces and shows characters 80 to 158 of each text.
        /// </summary>
        private string Compare(string sourceDefinition, string targetDefinition)
        {
            // start comparing chars ...

            char[] sourceChars = sourceDefinition.ToCharArray();
            char[] targetChars = targetDefinition.ToCharArray();

            int lengthSourceDefinition = sourceChars.Length;
            int lengthTargetDefinition = targetChars.Length;

            int minLength = Math.Min(lengthSourceDefinition, lengthTargetDefinition);
            int index = -1;
            for (int i = 0; i < minLength; i++)
            {
                if (sourceChars[i] != targetChars[i])
                {
                    index = i;
                    break;
                }
            }

            // When one text is a prefix of the other, e.g. "ABC" against "ABCD", no mismatch is
            // found; index becomes 3 and the marker points just past the shorter text.
            if (index == -1)
            {
                if (lengthSourceDefinition == lengthTargetDefinition)
                    return null;

                // the shortest is the only content of the longest
                index = Math.Min(lengthSourceDefinition, lengthTargetDefinition);
            }

            int backPos = Math.Max(0, index - 20);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(new string(' ', Math.Max(0, Math.Min(index, 20))) + "|");
            sb.AppendLine(GenerateSummary(sourceChars, backPos));
            sb.AppendLine(GenerateSummary(targetChars, backPos));
            return sb.ToString();
        }

        /// <summary>
        /// Returns at most 79 characters from back, fewer when the text ends sooner. back is never
        /// past the end, because it is at most the first-difference index.
        /// </summary>
        private static string GenerateSummary(char[] text, int back)
        {
            return new string(text, back, Math.Min(79, Math.Max(0, text.Length - back)));
        }

        /// <summary>
        /// Returns 1 and writes the message on the current result line when a procedure has a
        /// non-empty plan warning, and 0 otherwise. Messages that name a "#" temporary table as
        /// invalid are not counted; line breaks become spaces.
        /// </summary>
        private int HasPlanWarnings(bool checkPlan, DatabaseObject databaseObject, StreamWriter resultLogWriter)
        {
            int planWarnings = 0;
            if (checkPlan && databaseObject.Type == "P ")
            {
                string v = databaseObject.PlanWarning;
                if (v != null && v != "" && !v.Contains("Invalid object name '#"))
                {
                    planWarnings = 1;
                    v = v.Replace('\n', ' ').Replace('\r', ' ')
                        .Replace(".  Invalid object name ", ", ");
                    this.WriteLog(resultLogWriter, v);
                }
            }
            return planWarnings;
        }

        // ------------------------------------------------------------------------------------

        private string GetDbName(string connString)
        {
            // Uses a short-lived connection; an OleDbException goes to CompareAsync, which logs it
            // and ends the run.
            using (OleDbConnection cn = new OleDbConnection(connString))
            {
                cn.Open();
                using (OleDbCommand cm = new OleDbCommand("SELECT DB_NAME() AS DataBaseName", cn))
                {
                    cm.CommandTimeout = this.CommandTimeout;
                    return cm.ExecuteScalar().ToString();
                }
            }
        }

        private string GetServerName(string connString)
        {
            // Also a short-lived connection, used for the source only; the name ends up in the CSV
            // file name.
            using (OleDbConnection cn = new OleDbConnection(connString))
            {
                cn.Open();
                using (OleDbCommand cm = new OleDbCommand("SELECT @@SERVERNAME ", cn))
                {
                    cm.CommandTimeout = this.CommandTimeout;
                    return cm.ExecuteScalar().ToString();
                }
            }
        }

        /// <summary>
        /// Writes a header naming "[schema].[name] (type)" and then the text; a null text leaves
        /// only the header. No lock is taken, because only the main loop uses the source, target
        /// and original writers.
        /// </summary>
        private void WriteLog(StreamWriter logWriter, DatabaseObject databaseObject, string definition)
        {
            if (logWriter != null)
            {
                logWriter.WriteLine("---------------------------------------------------------");
                logWriter.WriteLine("-- [" + databaseObject.SchemaName + "].[" + databaseObject.ObjectName + "] (" + databaseObject.Type + ")");
                logWriter.WriteLine("---------------------------------------------------------");
                if (definition != null)
                    logWriter.WriteLine(definition);
            }
        }

        private void WriteLog(StreamWriter logWriter, string text)
        {
            // ReadDefinitionAndGenerateIndexes reports duplicates from its task while the main
            // loop writes, so both take this lock.
            lock (this.logLock)
            {
                // Writes to the console and the file with no line break, so a status lands on the
                // same line as the name before it.
                FastConsole.Write(text);
                if (logWriter != null)
                    logWriter.Write(text);
            }
        }

        /// <summary>
        /// Called with the default empty text, it just ends the current line.
        /// </summary>
        private void WriteLogLine(StreamWriter logWriter, string text = "")
        {
            lock (this.logLock)
            {
                FastConsole.WriteLine(text);
                if (logWriter != null)
                    logWriter.WriteLine(text);
            }
        }

        /// <summary>
        /// Writes a blank line, then every line of each block indented by four spaces. Titles are
        /// passed as blocks of their own, so a title is followed by its snippet. Because Compare
        /// ends with a line break, each snippet is followed by one indented empty line.
        /// </summary>
        private void WriteLogBlock(StreamWriter logWriter, params string[] blocks)
        {
            this.WriteLogLine(logWriter);
            foreach (string block in blocks)
                foreach (string line in block.Split(new string[] { Environment.NewLine }, StringSplitOptions.None))
                    this.WriteLogLine(logWriter, "    " + line);
        }

        private int GetVersion(string connString)
        {
            using (OleDbConnection cn = new OleDbConnection(connString))
            {
                cn.Open();
                using (OleDbCommand cm = new OleDbCommand("SELECT @@VERSION", cn) { CommandTimeout = this.CommandTimeout })
                {
                    // Returns 65, 70, 80 or 90 for the matched versions and 100 for anything else;
                    // GetDatabaseObjects only checks for 90 or more.
                    string result = cm.ExecuteScalar().ToString();
                    // The version that follows "SQL Server", so that a build number such as
                    // 15.0.2000.5 or 11.0.7001.0 does not count.
                    if (Regex.IsMatch(result, @"SQL Server\s+6\.5"))
                        return 65;
                    if (Regex.IsMatch(result, @"SQL Server\s+7\.00"))
                        return 70;
                    if (Regex.IsMatch(result, @"SQL Server\s+2000"))
                        return 80;
                    if (Regex.IsMatch(result, @"SQL Server\s+2005"))
                        return 90;
                    return 100;
                }
            }
        }

        // ------------------------------------------------------------------------------------

        private ConcurrentQueue<DatabaseObject> GetDatabaseObjects(string connString)
        {
            ConcurrentQueue<DatabaseObject> result = new ConcurrentQueue<DatabaseObject>();

            string sql;
            int version = this.GetVersion(connString);
            // From 90 upward, OBJECT_SCHEMA_NAME gives the schema; older servers get the owner
            // through user_name(uid). Both queries list the six type codes, leave out objects
            // marked IsMsShipped, and sort by name, schema and type.
            if (version >= 90)
                sql = "SELECT type, OBJECT_SCHEMA_NAME(id), name FROM sysobjects WHERE type in ('FN','IF','P ','TF','TR','V ') and " +
                      " OBJECTPROPERTY(id, 'IsMsShipped') = 0 order by 3,2,1";
            else
                sql = "SELECT type, user_name(uid), name FROM sysobjects WHERE type in ('FN','IF','P ','TF','TR','V ') and " +
                      " OBJECTPROPERTY(id, 'IsMsShipped') = 0 order by 3,2,1";

            using (OleDbConnection cn = new OleDbConnection(connString))
            {
                cn.Open();
                using (OleDbCommand cm = new OleDbCommand(sql, cn))
                {
                    cm.CommandTimeout = this.CommandTimeout;
                    using (OleDbDataReader dr = cm.ExecuteReader())
                    {
                        // Every row is queued before any worker starts.
                        while (dr.Read())
                            result.Enqueue(new DatabaseObject(dr.GetString(0), dr.GetString(1), dr.GetString(2)));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Fills either the source or the target pair of fields from sp_helptext, on the connection
        /// cached for this thread and connection string. An OleDbException, including one raised
        /// while opening the connection, becomes stored text and is not thrown on.
        /// </summary>
        private void GetObjectDefinition(string threadId, string connString, DatabaseObject databaseObject, bool isSource)
        {
            string type = databaseObject.FullType;
            string schema = databaseObject.SchemaName;
            string name = databaseObject.ObjectName;

            StringBuilder sb = new StringBuilder();

            // One connection is cached per thread and connection string, and it stays open until the
            // threads of the comparison end. Only the owning thread uses it.
            bool cached = this.dbConnsObjDef.TryGetValue(threadId + connString, out OleDbConnection cn);
            if (!cached)
                cn = new OleDbConnection(connString);

            using (OleDbCommand cm = new OleDbCommand("sp_helptext", cn) { CommandType = CommandType.StoredProcedure })
            {
                try
                {
                    // A new connection is opened here, so that a failure is stored like the errors of
                    // sp_helptext, and cached once open; after a failure the next object tries again.
                    if (!cached)
                    {
                        cn.Open();
                        this.dbConnsObjDef.TryAdd(threadId + connString, cn);
                    }
                    // The name is passed in bracketed two-part form, with every bracket inside
                    // either name doubled.
                    cm.Parameters.AddWithValue("@objname", $"[{schema.Replace("]", "]]").Replace("[", "[[")}].[{name.Replace("]", "]]").Replace("[", "[[")}]");
                    cm.CommandTimeout = this.CommandTimeout;
                    using (OleDbDataReader dr = cm.ExecuteReader())
                    {
                        // Rows are appended without separators, so the text keeps only the line
                        // breaks that the rows themselves carry.
                        while (dr.Read())
                            sb.Append(dr.GetString(0));

                        // Gives the live text the canonical CREATE header, so "create proc x" and
                        // "CREATE PROCEDURE [dbo].[x]" open alike.
                        string definition = StoreProcedureComparer.regexCreateProcedureWithName.Replace(
                            sb.ToString(),
                            "CREATE " + type + " [" + schema.Replace("]", "]]").Replace("[", "[[") + "].[" + name.Replace("]", "]]").Replace("[", "[[") + "]"
                            );

                        if (isSource)
                            databaseObject.SourceDefinition = definition;
                        else
                            databaseObject.TargetDefinition = definition;

                        // The builder is reused for the normalized text. Splitting on both "\r"
                        // and "\n" with empty entries removed drops blank lines, so line-ending
                        // style and blank lines never count as differences.
                        sb.Length = 0;
                        bool inComment = false;
                        foreach (string line in definition.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            string cleanLine = this.CleanLine(ref inComment, line);
                            if (cleanLine.Length > 0)
                            {
                                // For example, lines "SELECT a" and "FROM t" join as "SELECT A
                                // FROM T", while "f(" and "x)" join as "F(X)" because "(" needs no
                                // space.
                                if (sb.Length > 0 && StoreProcedureComparer.noSpaceNeeded.IndexOf(sb[sb.Length - 1]) == -1 && StoreProcedureComparer.noSpaceNeeded.IndexOf(cleanLine[0]) == -1)
                                    sb.Append(' ');
                                sb.Append(cleanLine);
                            }
                        }
                        if (isSource)
                            databaseObject.SourceDefinitionClean = sb.ToString();
                        else
                            databaseObject.TargetDefinitionClean = sb.ToString();
                    }
                }
                catch (OleDbException e)
                {
                    // The message goes into both fields; the main loop looks for "does not exist"
                    // and "There is no text for object" in the target text.
                    sb.AppendLine("Error: " + e.Message);
                    if (isSource)
                    {
                        databaseObject.SourceDefinition = sb.ToString();
                        databaseObject.SourceDefinitionClean = databaseObject.SourceDefinition;
                    }
                    else
                    {
                        databaseObject.TargetDefinition = sb.ToString();
                        databaseObject.TargetDefinitionClean = databaseObject.TargetDefinition;
                    }
                }
            }
        }

        /// <summary>
        /// Compiles the object on the target without running it. SHOWPLAN_XML is switched on once
        /// per cached connection, and the bracketed name is then executed as a command; with that
        /// setting SQL Server returns plans instead of executing statements. A compile error
        /// becomes PlanWarning, and success leaves it empty.
        /// </summary>
        private void CheckPlan(string threadId, string connString, DatabaseObject databaseObject)
        {
            // As with definitions, there is one connection per thread and connection string.
            if (!this.dbConnsChkPlan.TryGetValue(threadId + connString, out OleDbConnection cn))
            {
                cn = new OleDbConnection(connString);
                try
                {
                    cn.Open();
                    using (OleDbCommand cm = new OleDbCommand("SET SHOWPLAN_XML ON", cn) { CommandTimeout = this.CommandTimeout })
                    {
                        cm.ExecuteNonQuery();
                    }
                }
                catch (OleDbException e)
                {
                    // The plan is not checked; the next object connects again.
                    cn.Dispose();
                    databaseObject.PlanWarning = "Warning   " + e.Message;
                    return;
                }
                // Cached only after SHOWPLAN_XML is on, so every cached plan connection is in that
                // mode.
                this.dbConnsChkPlan.TryAdd(threadId + connString, cn);
            }

            // Closing brackets in the names are doubled.
            using (OleDbCommand cm = new OleDbCommand("[" + databaseObject.SchemaName.Replace("]", "]]") + "].[" + databaseObject.ObjectName.Replace("]", "]]") + "]", cn))
            {
                try
                {
                    cm.CommandTimeout = this.CommandTimeout;
                    cm.ExecuteNonQuery();
                    databaseObject.PlanWarning = string.Empty;
                }
                catch (OleDbException e)
                {
                    databaseObject.PlanWarning = "Warning   " + e.Message;
                }
            }
        }


        // Erase comments and multiple whitespaces and put to uppercase for compare
        public string Clean(string line, ref bool inComment)
        {
            // Works one character behind: lastChar holds the pending character, which is appended
            // in uppercase only once the next character shows it should stay, and "\0" means
            // nothing is pending. inComment carries an open block comment across lines, while the
            // quote flag starts false on every call. For example, " x  =  1" gives "X=1": the
            // leading space is never appended, runs of spaces shrink to one, and the spaces beside
            // "=" are dropped.
            StringBuilder result = new StringBuilder(line.Length);
            char lastChar = '\0';
            bool withinQuote = false;

            foreach (char actualChar in line.ToCharArray())
            {
                char actualCharToAppend = actualChar;

                if (inComment)
                {
                    if (lastChar == '*' && actualChar == '/')
                    {
                        actualCharToAppend = '\0';
                        inComment = false;
                    }
                }
                else
                {
                    switch (actualCharToAppend)
                    {
                        case '\t':
                        case '\n':
                        case '\r':
                            actualCharToAppend = ' ';
                            break;
                    }

                    if (actualCharToAppend == '\'')
                        withinQuote = !withinQuote;

                    // Keeps one space from any run of spaces, tabs or line breaks.
                    if (lastChar == ' ' && actualCharToAppend == ' ')
                        continue;

                    // remove whitespaces before some punctuation characters
                    if (lastChar == ' ' && noSpaceNeeded.IndexOf(actualCharToAppend) > -1)
                    {
                        lastChar = actualCharToAppend;
                        continue;
                    }

                    // remove whitespaces after some punctuation characters
                    if (noSpaceNeeded.IndexOf(lastChar) > -1 && actualCharToAppend == ' ')
                    {
                        continue;
                    }

                    // Check if this is the beginning of a single line comment
                    if (!withinQuote && lastChar == '-' && actualCharToAppend == '-')
                        return result.ToString();

                    // Check if this is the beginning of a multi-line comment
                    if (!withinQuote && lastChar == '/' && actualCharToAppend == '*')
                    {
                        // As with the "--" check above, which drops the pending "-" and the rest
                        // of the line and leaves inComment false, neither the pending "/" nor the
                        // "*" is appended here.
                        actualCharToAppend = '\0';
                        inComment = true;
                    }
                    else if (lastChar != '\0' && (lastChar != ' ' || result.Length > 0))
                    {
                        // A pending space is kept only when something comes before it, which
                        // removes leading spaces.
                        result.Append(char.ToUpperInvariant(lastChar));
                    }
                }

                lastChar = actualCharToAppend;
            }

            // Flushes the last pending character, which may be a trailing space that CleanLine
            // trims; nothing is flushed when the line ends inside a block comment.
            if (!inComment && lastChar != '\0')
                result.Append(char.ToUpperInvariant(lastChar));

            return result.ToString();
        }
    }
}
