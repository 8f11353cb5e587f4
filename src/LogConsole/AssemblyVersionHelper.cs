using System.Reflection;

namespace LogConsole
{
    public static class AssemblyVersionHelper
    {
        /// <summary>
        /// The running program's name and version, read from its assembly, e.g. "SpComparer 1.0.0.0".
        /// </summary>
        public static string GetVersionBanner()
        {
            AssemblyName name = Assembly.GetEntryAssembly().GetName();
            return name.Name + " " + name.Version;
        }
    }
}
