using System.IO;

namespace SPSInstaller
{
    /// <summary>
    /// Creates the install folder and the HKLM key, then hands on to LocalWizard for the
    /// post-install configuration, which reads the values kept here.
    /// </summary>
    class CDM_installer
    {
        public static string clientkey;
        public static string suppliedkey;
        public static string ip;
        public static string secondaryip;
        public static string idcred;
        public static string tenid;

        /// <summary>
        /// installMode 0 installs the client, 1 the master and 2 both. Nothing is caught here: the
        /// caller logs a failure.
        /// </summary>
        public static void install(string path, int installMode, bool isDev, string clientKey, string suppliedKey, string ip, string secondaryIp, string idCred, string tenId)
        {
            clientkey = clientKey;
            suppliedkey = suppliedKey;
            CDM_installer.ip = ip;
            secondaryip = secondaryIp;
            idcred = idCred;
            tenid = tenId;

            Directory.CreateDirectory(path);

            Microsoft.Win32.RegistryKey sKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"software\iam cloud\Server password transmission");
            sKey.SetValue("installdir", path, Microsoft.Win32.RegistryValueKind.String);
            sKey.SetValue("isdev", isDev ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
            // The installer's own major version marks what is installed; values of what this mode
            // does not install stay as they are.
            int version = typeof(CDM_installer).Assembly.GetName().Version.Major;
            if (installMode == 0 || installMode == 2)
                sKey.SetValue("clientversion", version, Microsoft.Win32.RegistryValueKind.DWord);
            if (installMode == 1 || installMode == 2)
                sKey.SetValue("masterversion", version, Microsoft.Win32.RegistryValueKind.DWord);
            sKey.Close();

            LocalWizard.start();
        }
    }
}
