using System;
using System.IO;

namespace SPSInstaller
{
    /// <summary>
    /// The installer's log: SPSInstaller.log in the system temp folder, one line a message.
    /// </summary>
    class log
    {
        public static void write(string message)
        {
            // Appends, never overwrites: the DNS record the administrator must create is only shown here.
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "SPSInstaller.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
        }
    }
}
