/*
 * Entry point that compares stored procedures between a source and a target SQL Server database.
 * It builds two OLE DB connection strings and reads the options either from eight to twelve
 * positional arguments or, when there are no arguments, from the application config file. It then
 * runs the comparer and blocks until it finishes. Any other argument count, or a config value that
 * is missing or unreadable, shows a syntax dialog instead.
 */
using LogConsole;
using SpCompare.BusinessLogic;
using System;
using System.Configuration;
using System.IO;
using System.Windows.Forms;

namespace SpCompare
{
    class Program
    {
        /// <summary>
        /// Computed once when the class is initialized and printed before any arguments are parsed.
        /// </summary>
        public static string VersionInfo = AssemblyVersionHelper.GetVersionBanner();

        static void Main(string[] args)
        {
            FastConsole.WriteLine(VersionInfo);
            string connectionString1;
            string connectionString2;
            bool checkPlan;
            string outputPath;
            string definitionPath;
            // Only the argument branch overwrites this, so the config-file branch always passes
            // true.
            bool removeGo = true;

            // The first eight arguments are server, database, user and password for the source,
            // then the same four for the target.
            if (args.Length >= 8)
            {
                // A user of "-" selects Windows integrated security. The password slot args[3] is
                // then ignored, but it must still be supplied to reach eight arguments.
                if (args[2] == "-")
                {
                    connectionString1 = string.Format("Provider=sqloledb;Data Source={0};Initial Catalog={1};Integrated Security=SSPI;Application Name=SpComparer;Connect Timeout=60;Packet Size=32767;", args[0], args[1]);
                }
                else
                {
                    connectionString1 = string.Format("Provider=sqloledb;Data Source={0};Initial Catalog={1};UID={2};password={3};Application Name=SpComparer;Connect Timeout=60;Packet Size=32767;", args[0], args[1], args[2], args[3]);
                }
                if (args[6] == "-")
                {
                    connectionString2 = string.Format("Provider=sqloledb;Data Source={0};Initial Catalog={1};Integrated Security=SSPI;Application Name=SpComparer;Connect Timeout=60;Packet Size=32767;", args[4], args[5]);
                }
                else
                {
                    connectionString2 = string.Format("Provider=sqloledb;Data Source={0};Initial Catalog={1};UID={2};password={3};Application Name=SpComparer;Connect Timeout=60;Packet Size=32767;", args[4], args[5], args[6], args[7]);
                }
                if (args.Length >= 9)
                {
                    // Case-insensitive: "true" or "TRUE" enables plan checking, and any other
                    // text, such as "yes", disables it.
                    checkPlan =args[8].ToUpperInvariant() == "TRUE";
                }
                else
                {
                    checkPlan = false;
                }
                if (args.Length >= 10)
                {
                    outputPath = args[9];
                }
                else
                {
                    outputPath = ".";
                }
                try
                {
                    // Resolves the path against the current directory and appends a backslash so
                    // file names can be concatenated onto it. For example, "." run from C:\work
                    // becomes "C:\work\". A path that cannot be resolved prints the error and ends
                    // the program.
                    outputPath = Path.GetFullPath(outputPath) + @"\";
                }
                catch (Exception ex)
                {
                    FastConsole.WriteLine("Incorrect outputPath: " + outputPath + " (" + ex.Message + ")");
                    return;
                }
                if (args.Length >= 11)
                {
                    definitionPath = args[10];
                }
                else
                {
                    definitionPath = ".";
                }
                try
                {
                    definitionPath = Path.GetFullPath(definitionPath) + @"\";
                }
                catch (Exception ex)
                {
                    FastConsole.WriteLine("Incorrect definitionPath: " + definitionPath + " (" + ex.Message + ")");
                    return;
                }
                if (args.Length >= 12)
                {
                    // When the twelfth argument is absent, this branch sets removeGo to false.
                    removeGo = args[11].ToUpperInvariant() == "TRUE";
                }
                else
                {
                    removeGo = false;
                }
            }
            else if (args.Length == 0)
            {
                // A missing Source or Target connection string, or a missing CheckPlan setting,
                // causes a dereference of null that throws. The catch turns that into the help
                // dialog. OutputPath and DefinitionPath fall back to "." when absent.
                try
                {
                    connectionString1 = ConfigurationManager.ConnectionStrings["Source"].ConnectionString;
                    connectionString2 = ConfigurationManager.ConnectionStrings["Target"].ConnectionString;
                    checkPlan = ConfigurationManager.AppSettings["CheckPlan"].ToUpperInvariant() == "TRUE";
                    outputPath = Path.GetFullPath(ConfigurationManager.AppSettings["OutputPath"] ?? ".") + "\\";
                    definitionPath = Path.GetFullPath(ConfigurationManager.AppSettings["DefinitionPath"] ?? ".") + "\\";
                } catch (Exception)
                {
                    ShowHelp();
                    return;
                }
            } else
            {
                // Reached with one to seven arguments.
                ShowHelp();
                return;
            }

            var comparer = new StoreProcedureComparer();
            // Wait blocks Main until the comparison finishes. A failure inside the task is
            // rethrown here wrapped in an AggregateException.
            comparer.CompareAsync(connectionString1, connectionString2, checkPlan, outputPath, definitionPath, removeGo).Wait();        
            FastConsole.WriteLine("Done");
        }

        private static void ShowHelp()
        {
            MessageBox.Show("Syntax:\n" +
                            "   SpComparer Server1 Db1 User1 Pass1 Server2 Db2 User2 Pass2\n" +
                            "   SpComparer Server1 Db1 User1 Pass1 Server2 Db2 User2 Pass2 TRUE\n" +
                            "   SpComparer Server1 Db1 User1 Pass1 Server2 Db2 User2 Pass2 [<CheckPlan TRUE/FALSE> [<outputPath> [<definitionPath>]]]\n");
        }
    }
}
