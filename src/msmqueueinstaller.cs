using System;
using System.Diagnostics;

namespace SPSInstaller
{
    class msmqueueinstaller
    {
        /// <summary>
        /// Enables Windows' MSMQ server feature with dism through cmd, with no window, and waits for
        /// it. Exit code 3010 means enabled with a restart pending; any other code but 0 throws.
        /// </summary>
        public static void install(string installdir)
        {
            ProcessStartInfo proc = new ProcessStartInfo();
            proc.FileName = "cmd";
            proc.CreateNoWindow = true;
            proc.WindowStyle = ProcessWindowStyle.Hidden;
            proc.Arguments = "/C dism /online /enable-feature /featurename:MSMQ-Server /all /norestart /logpath:\"" + installdir + "\\msmq.log\"";
            using (Process process = Process.Start(proc))
            {
                process.WaitForExit();
                if (process.ExitCode != 0 && process.ExitCode != 3010)
                    throw new Exception("dism could not enable MSMQ-Server, exit code " + process.ExitCode);
            }
        }
    }
}
