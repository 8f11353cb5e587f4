using System;
using System.IO;
using SqlScripter.BusinessLogic;

namespace FolderManagerExample
{
    /// <summary>
    /// Writes two scripts into out/FolderManagerExample/Tables/Tables.sql (single-file mode) and one
    /// loose file beside it, then lists the folder and prints what each file holds.
    /// </summary>
    class Program
    {
        static void Main()
        {
            // A full path: under Mono, MONO_IOMAP maps the backslashes of full paths only.
            string outputPath = Path.GetFullPath(Path.Combine("out", "FolderManagerExample"));
            using (FolderManager manager = new FolderManager(outputPath, true))
            {
                manager.WriteText("Tables", FolderManager.EscapeName("dbo", "Customers") + ".sql", "CREATE TABLE dbo.Customers (Id int)");
                manager.WriteText("Tables", FolderManager.EscapeName("dbo", "Orders") + ".sql", "CREATE TABLE dbo.Orders (Id int)");
                manager.WriteText("Tables", "Notes.txt", "Scripted by FolderManagerExample");
            }

            foreach (string file in FolderManager.GetFiles(Path.Combine(outputPath, "Tables")))
                Console.WriteLine("== " + file + Environment.NewLine + FolderManager.ReadAllText(file));
        }
    }
}
