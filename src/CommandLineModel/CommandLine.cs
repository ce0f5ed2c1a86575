using System;
using System.Linq;

namespace dBadge2_Download_Utility.CommandLineModel
{
    public static class CommandLine
    {
        /// <summary>
        /// True when the program was started with the parameter, written bare or after '-', '--'
        /// or '/', in any case.
        /// </summary>
        public static bool ParameterExists(string name)
        {
            return Environment.GetCommandLineArgs().Skip(1)
                .Any(arg => string.Equals(arg.TrimStart('-', '/'), name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
