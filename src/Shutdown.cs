/*
 * Restarts, logs off or powers off Windows by running the shutdown command through a hidden cmd
 * process. Restart and power-off force running applications closed after five seconds.
 */
using System.Diagnostics;

namespace SPSInstaller
{
    class Shutdown
    {
        public static void Restart()
        {
            StartShutDown("-f -r -t 5");
        }

        public static void LogOff()
        {
            StartShutDown("-l");
        }

        public static void Shut()
        {
            StartShutDown("-f -s -t 5");
        }
        /// <summary>
        /// Process.Start returns without waiting, so callers continue while the shutdown countdown
        /// runs.
        /// </summary>
        private static void StartShutDown(string param)
        {
            ProcessStartInfo proc = new ProcessStartInfo();
            proc.FileName = "cmd";
            proc.CreateNoWindow = true;
            proc.WindowStyle = ProcessWindowStyle.Hidden;
            proc.Arguments = "/C shutdown " + param;
            Process.Start(proc);
        }
    }
}
