using System;
using System.Diagnostics;
using System.IO;
using LogConsole;

namespace SqlScripter.BusinessLogic
{
    /// <summary>
    /// Writes each line to the console and appends it to SqlScripter.log in the current directory.
    /// An action is logged when it starts, then with its result and the time it took.
    /// </summary>
    public static class FileLogger
    {
        private const string LogFileName = "SqlScripter.log";
        private static readonly object logLock = new object();

        public class ActionState
        {
            internal string Action;
            internal Stopwatch Elapsed;
        }

        public static void LogException(string action, Exception e)
        {
            Log(action + " failed: " + e);
        }

        public static ActionState LogActionInProgress(string action)
        {
            Log(action + " ...");
            return new ActionState { Action = action, Elapsed = Stopwatch.StartNew() };
        }

        public static void LogActionResult(ActionState state, string result)
        {
            Log(state.Action + ": " + result + " (" + state.Elapsed.Elapsed + ")");
        }

        public static void LogActionResult(ActionState state, bool success)
        {
            LogActionResult(state, success ? "OK" : "Failed");
        }

        private static void Log(string line)
        {
            // The workers of FolderManager log from several threads.
            lock (logLock)
            {
                FastConsole.WriteLine(line);
                File.AppendAllText(LogFileName, line + Environment.NewLine);
            }
        }
    }
}
