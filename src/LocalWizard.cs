/*
 * Configures the local install from the values a setup step left under one LocalMachine registry
 * key. start reads the installed client, master and GUI versions and runs the matching branches in
 * a fixed order: queue setup, then the master's DNS hint and settings, then the client's key
 * lookup. StoreClientKey and LogDnsRecord each derive the same master host name from an MD5 hash
 * of the machine's domain. Each writer opens, writes and closes its own handle to that key.
 * Failures are written to the log rather than thrown.
 */
using System;
using System.Linq;
using System.Text;
using System.ServiceProcess;

namespace SPSInstaller
{
    class LocalWizard
    {
        /// <summary>
        /// If the key is missing, OpenSubKey returns null and the first GetValue throws, so the
        /// outer catch logs the error and nothing is configured.
        /// </summary>
        public static void start()
        {
            Microsoft.Win32.RegistryKey sKey = null;
            try
            {
                sKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"software\iam cloud\Server password transmission", true);
                string strinstalldir = (string)sKey.GetValue("installdir");
                // Convert.ToInt32 turns an absent (null) value into 0, so a missing version counts
                // as "not installed" in the checks below.
                var clientversion = Convert.ToInt32(sKey.GetValue("clientversion"));
                var masterversion = Convert.ToInt32(sKey.GetValue("masterversion"));
                var guiversion = Convert.ToInt32(sKey.GetValue("guiversion"));
                // Only the exact string "true" enables hash push; null or any other spelling
                // counts as disabled.
                var pushhashes = (string)sKey.GetValue("hashpushenabled");
               
                try
                {
                    // An installer failure is logged and configuration continues.
                    msmqueueinstaller.install(strinstalldir);
                }
                catch (Exception e)
                {
                    log.write("Problems with MSMQueue installer, please contact support.\n" + e.Message);
                }

                if (masterversion > 0)
                {
                    try
                    {
                        // Permissions are set only when the queue is first created, so an existing
                        // queue keeps whatever access it already has.
                        if (!System.Messaging.MessageQueue.Exists(@".\private$\cachequeue"))
                        {
                            System.Messaging.MessageQueue.Create(@".\private$\cachequeue");

                            System.Messaging.MessageQueue MyQueue = new System.Messaging.MessageQueue(@".\Private$\cachequeue");
                            MyQueue.SetPermissions("SYSTEM",
                                System.Messaging.MessageQueueAccessRights.FullControl, System.Messaging.AccessControlEntryType.Allow);
                            // SetPermissions takes an account name, so the well-known World SID is
                            // translated to its local account name rather than hard-coding a name
                            // that differs by OS language.
                            var everyone = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null).Translate(typeof(System.Security.Principal.NTAccount)).ToString();
                            MyQueue.SetPermissions(everyone,
                                System.Messaging.MessageQueueAccessRights.GenericWrite, System.Messaging.AccessControlEntryType.Allow);
                        }
                    }
                    catch (Exception e)
                    {
                        log.write("Problems with creating MSMQueue folder, please contact support.\n" + e.ToString());
                    }
                    // The DNS hint is logged only when hash push is not enabled, which is the same
                    // condition that makes clients look the master up by that name.
                    if (pushhashes != "true")
                    {
                        LogDnsRecord();
                    }
                    // WriteMasterSettings and WriteSuppliedKey open their own handles, so closing this
                    // one first does not affect them.
                    sKey.Close();
                    WriteMasterSettings();
                    WriteSuppliedKey();
                }
                // A machine can be both master and client; this runs after the master block has
                // written its settings.
                if (clientversion > 0 && pushhashes != "true")
                {
                    StoreClientKey();
                }
                if (masterversion <= 0 && clientversion <= 0)
                {
                    log.write("No client application is installed");
                }
                // Success
                log.write("Congratulation!    Secure Provisioning Service has been successfully configured.");
            }
            catch (Exception e)
            {
                log.write("Error with configuration menu->" + e.ToString());
            }
            finally
            {
                // Closes the key on a client-only install or after an error; closing it again after
                // the master block does nothing.
                if (sKey != null) sKey.Close();
            }
        }

        /// <summary>
        /// Derives the master's host name from this machine's domain, then reads the client key
        /// from that host's remote registry. It stores the chosen key, the domain and the derived
        /// host name locally.
        /// </summary>
        private static void StoreClientKey()
        {
            // Clientkey window
            string masterHost;
            string remoteClientKey = null;
            System.Security.Cryptography.MD5CryptoServiceProvider md5 =
                    new System.Security.Cryptography.MD5CryptoServiceProvider();
            string hosteddomain = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;

            // ASCII encoding maps non-ASCII characters to '?', and LogDnsRecord hashes the same
            // bytes, so both produce the same name.
            byte[] data = System.Text.Encoding.ASCII.GetBytes(hosteddomain);
            byte[] hash = md5.ComputeHash(data);

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("IAC");
            // Three hash bytes as hex give six characters, e.g. "IAC" + "1A2B3C" + ".corp.local";
            // LogDnsRecord builds the same name so both must stay in step.
            for (int i = 0; i < 3; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }
            sb.Append("." + hosteddomain);
            masterHost = sb.ToString();
            try
            {
                // Any remote failure (host unreachable, key or value absent) is swallowed and
                // leaves remoteClientKey null.
                using (Microsoft.Win32.RegistryKey remoteKey = Microsoft.Win32.RegistryKey.OpenRemoteBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, masterHost))
                using (Microsoft.Win32.RegistryKey sKeyRemote = remoteKey.OpenSubKey(@"software\iam cloud\Server password transmission", false))
                {
                    remoteClientKey = (string)sKeyRemote.GetValue("clientkey");
                }
            }
            catch (Exception)
            {
            }
            // A key already set on CDM_installer wins; the remote key is used only when none was
            // set.
            CDM_installer.clientkey = CDM_installer.clientkey ?? remoteClientKey;

            // A mismatch is only logged, and the locally chosen key is still written below.
            if (CDM_installer.clientkey != remoteClientKey && remoteClientKey != null)
            {
                log.write("Keys do not match. Hope You know what You are doing.");
            }

            Microsoft.Win32.RegistryKey sKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"software\iam cloud\Server password transmission", true);
            // Null values are replaced with an empty string because RegistryKey.SetValue rejects
            // null.
            sKey.SetValue("clientkey", (CDM_installer.clientkey ?? ""), Microsoft.Win32.RegistryValueKind.String);
            sKey.SetValue("dcname", (System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName ?? ""), Microsoft.Win32.RegistryValueKind.String);
            sKey.SetValue("masterdc", (masterHost ?? ""), Microsoft.Win32.RegistryValueKind.String);
            sKey.Close();
        }

        /// <summary>
        /// Stores the supplied key, writing an empty string when none was given.
        /// </summary>
        private static void WriteSuppliedKey()
        {
            Microsoft.Win32.RegistryKey sKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"software\iam cloud\Server password transmission", true);
            sKey.SetValue("suppliedkey", (CDM_installer.suppliedkey ?? ""), Microsoft.Win32.RegistryValueKind.String);
            sKey.Close();
        }

        /// <summary>
        /// Writes the master's connection settings, with each unset field stored as an empty
        /// string.
        /// </summary>
        private static void WriteMasterSettings()
        {
            Microsoft.Win32.RegistryKey sKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"software\iam cloud\Server password transmission", true);
            sKey.SetValue("ip", (CDM_installer.ip ?? ""), Microsoft.Win32.RegistryValueKind.String);
            sKey.SetValue("secondaryip", (CDM_installer.secondaryip ?? ""), Microsoft.Win32.RegistryValueKind.String);
            sKey.SetValue("idcred", (CDM_installer.idcred ?? ""), Microsoft.Win32.RegistryValueKind.String);
            sKey.SetValue("tenid", (CDM_installer.tenid ?? ""), Microsoft.Win32.RegistryValueKind.String);
            sKey.Close();
        }


        /// <summary>
        /// Logs the DNS A record the administrator must create, built the same way as in
        /// StoreClientKey.
        /// </summary>
        private static void LogDnsRecord()
        {
            try
            {
                System.Security.Cryptography.MD5CryptoServiceProvider md5 =
                    new System.Security.Cryptography.MD5CryptoServiceProvider();
                string hosteddomain = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
                byte[] data = System.Text.Encoding.ASCII.GetBytes(hosteddomain);
                byte[] hash = md5.ComputeHash(data);

                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append("IAC");
                for (int i = 0; i < 3; i++)
                {
                    sb.Append(hash[i].ToString("X2"));
                }

                sb.Append("." + hosteddomain);
                string masterHost = sb.ToString();

                // Resolves this host's own name to find an address to show in the hint; "?" stays
                // if no IPv4 address is found.
                var hostName = System.Net.Dns.GetHostName();
                var ipAddress = "?";
                var hostEntry = System.Net.Dns.GetHostEntry(hostName);

                foreach (var ip in hostEntry.AddressList)
                {
                    // "InterNetwork" is the IPv4 family, so IPv6 entries are skipped. When several
                    // IPv4 addresses exist, the last one in the list is reported.
                    if (ip.AddressFamily.ToString() == "InterNetwork")
                    {
                        ipAddress = ip.ToString();
                    }
                }
                // Only a message is written; no DNS record is created.
                log.write("Please create an internal A record in your internal DNS for \"" + masterHost + "\"  to resolve to the internal IP address of this server.(" + ipAddress + "). If your server is multi-homed, please use the IP that is internally resolvable.");
            }
            catch (Exception e)
            {
                log.write("Error computing DNS A record.\n" + e.ToString());
            }

        }
    }
}
