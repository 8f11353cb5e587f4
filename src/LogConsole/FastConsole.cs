using System;

namespace LogConsole
{
    /// <summary>
    /// The console of the programs: text in the current foreground colour.
    /// </summary>
    public static class FastConsole
    {
        public static ConsoleColor ForegroundColor
        {
            get { return Console.ForegroundColor; }
            set { Console.ForegroundColor = value; }
        }

        public static void Write(string text)
        {
            Console.Write(text);
        }

        public static void WriteLine(string text)
        {
            Console.WriteLine(text);
        }
    }
}
