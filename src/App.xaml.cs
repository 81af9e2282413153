using System;
using System.Windows;

namespace SPSInstaller
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // The startup tasks for the program are done in this Application_Startup after the args are read in.

            if(e.Args.Length == 0)
            {
                // If there are no arguments show the GUI
                MainWindow mainWindow = new MainWindow();
                mainWindow.Show();
            }
            else
            {
                // Otherwise just run normal
                if (e.Args.Length > 0)
                {
                    int exitCode = 1;
                    try
                    {
                        string clientKey = null;
                        string suppliedKey = null;
                        string ip = null;
                        string secondaryIp = null;
                        string idCred = null;
                        string tenId = null;

                        int installMode = 0;
                        string path = @"C:\Program Files\Contoso Systems\Password Sender";
                        bool isDev = false;

                        // GET ARGUMENTS
                        foreach (string arg in e.Args)
                        {
                            // An argument without '=' makes this index throw, so the outer catch
                            // logs it and the install is skipped. The value is everything after the
                            // first '=', so a key with base64 padding stays whole.
                            string key = arg.Split('=')[0];
                            string value = arg.Split(new[] { '=' }, 2)[1];

                            // Keys are matched case-insensitively and values are not. Unknown keys
                            // are ignored, and a repeated key keeps its last value.
                            switch (key.ToLower())
                            {
                                case "installmode":
                                    // A non-numeric value leaves the earlier mode in place, and an
                                    // out-of-range number resets it to 0.
                                    try
                                    {
                                        installMode = int.Parse(value);
                                        if (installMode != 0 &&
                                            installMode != 1 &&
                                            installMode != 2)
                                            installMode = 0;
                                    }
                                    catch { }
                                    break;
                                case "path":
                                    // The product subfolder is always appended, so path=D:\Apps
                                    // installs to D:\Apps\Contoso Systems\Password Sender. An
                                    // empty value keeps the default.
                                    path = string.IsNullOrEmpty(value) ? path : System.IO.Path.Combine(value, @"Contoso Systems\Password Sender");
                                    break;
                                case "isdev":
                                    // Only the exact value "1" turns this on.
                                    isDev = value == "1";
                                    break;
                                case "clientkey":
                                    clientKey = string.IsNullOrEmpty(value) ? null : value;
                                    break;
                                case "suppliedkey":
                                    suppliedKey = string.IsNullOrEmpty(value) ? null : value;
                                    break;
                                case "ip":
                                    ip = string.IsNullOrEmpty(value) ? null : value;
                                    break;
                                case "secondaryip":
                                    secondaryIp = string.IsNullOrEmpty(value) ? null : value;
                                    break;
                                case "idcred":
                                    idCred = string.IsNullOrEmpty(value) ? null : value;
                                    break;
                                case "tenid":
                                    tenId = string.IsNullOrEmpty(value) ? null : value;
                                    break;
                            }
                        }

                        // Keys and the credential are logged only as "***" or empty, so they never
                        // reach the log.
                        log.write($"installmode = {installMode} path = {path} isdev={isDev} clientkey={(clientKey == null ? "" : "***")} suppliedkey={(suppliedKey == null ? "" : "***")} ip={ip} secondaryip={secondaryIp} idcred={(idCred == null ? "" : "***")} tenid={tenId}");
                        CDM_installer.install(path, installMode, isDev, clientKey, suppliedKey, ip, secondaryIp, idCred, tenId);
                        exitCode = 0;
                    }
                    catch (Exception ex)
                    {
                        log.write("SPSInstaller " + ex.ToString());
                    }
                    finally
                    {
                        // The exit code is 0 when the install ran and 1 when it stopped with an error;
                        // the configuration steps log their own errors. Without this exit the process
                        // would stay alive with no window open.
                        Environment.Exit(exitCode);
                    }
                }
            }
        }
    }
}
