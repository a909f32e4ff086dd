using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace RenreRen.Common
{
    public class SingleInstanceChecker
    {
        /// <summary>
        /// True when another process named "renreren" exists, compared case-insensitively. The
        /// current process is excluded by its Id.
        /// </summary>
        public static bool IsPluginRunning()
        {
            foreach (Process process in Process.GetProcesses())
            {
                if (!IsCurrentProcess(process) && GetProgramName(process).ToLower() == "renreren")
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Under Mono another program's process is named after the runtime ("mono-sgen"); its
        /// program is the .exe on the runtime's command line.
        /// </summary>
        private static string GetProgramName(Process process)
        {
            var commandLine = $"/proc/{process.Id}/cmdline";
            if (!process.ProcessName.StartsWith("mono") || !File.Exists(commandLine))
                return process.ProcessName;

            var program = File.ReadAllText(commandLine).Split('\0')
                .FirstOrDefault(arg => arg.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
            return Path.GetFileNameWithoutExtension(program ?? process.ProcessName);
        }

        private static bool IsCurrentProcess(Process process)
        {
            return process.Id == Process.GetCurrentProcess().Id;
        }
    }
}
