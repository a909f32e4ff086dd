using System.Diagnostics;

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
                if (!IsCurrentProcess(process) && process.ProcessName.ToLower() == "renreren")
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsCurrentProcess(Process process)
        {
            return process.Id == Process.GetCurrentProcess().Id;
        }
    }
}
