/*
 * Installer custom action that runs after the base install. It first routes Debug output to an
 * event log. It then launches an elevated driver installer from a Drivers folder beside the
 * installed assembly and waits for its exit code. On success it writes a driver reference count
 * under HKLM, consulting SharingDriver to decide whether to add to the stored count. It can then
 * launch an application chosen by context parameters. Errors are shown in message boxes instead of
 * being thrown.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using Microsoft.Win32;

namespace ZalriDor.MorphInstallClass
{
    /// <summary>
    /// RunInstaller(true) lets installer tools discover this class and run it as a custom action.
    /// </summary>
    [RunInstaller(true)]
    public class MorphDriverInstallerClass : Installer
    {
        private Container components;

        /// <summary>
        /// File launched after install when LaunchExeName is missing or empty.
        /// </summary>
        string _appFile = "MorphVOXPro.exe";

        public MorphDriverInstallerClass()
        {
            // This call is required by the Designer.
            InitializeComponent();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Components are released only on an explicit dispose; the base class is disposed in
            // both cases.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        public override void Install(System.Collections.IDictionary savedState)
        {
            // create an event log writer
            EventLog log = new EventLog("SB Install");
            log.Source = "ZalriDor";
            // Debug output is written to the "SB Install" log under the source set just above.
            EventLogTraceListener myWriter = new EventLogTraceListener(log);

            // route debug output to the event log
            Debug.Listeners.Add(myWriter);

            // The base install runs before the driver step.
            base.Install(savedState);
            try
            {
                // Install requires administrator permissions so manually launch driver
                // installer with runas verb.
                string assemblypath = Context.Parameters["assemblypath"];
                // Example: "C:\Apps\Tool\Setup.dll" gives "C:\Apps\Tool". A path with no backslash
                // makes Substring throw, and the outer catch reports it. A backslash only at index
                // 0 leaves an empty string, which falls back to the executing assembly's folder.
                string basepath = assemblypath.Substring(0, assemblypath.LastIndexOf(@"\"));
                if (basepath.Length == 0)
                {
                    basepath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                }
                string driversDir = Path.Combine(basepath, "Drivers");
                string driverpath = Path.Combine(driversDir, "SBDriverInstaller.exe");

                ProcessStartInfo info = new ProcessStartInfo(driverpath);
                info.UseShellExecute = true;
                info.WindowStyle = ProcessWindowStyle.Hidden;
                info.CreateNoWindow = true;
                // The runas verb with shell execute requests elevation, and "i" is passed to the
                // driver installer.
                info.Verb = "runas";
                info.Arguments = "i";

                Process driverInstaller = Process.Start(info);
                // ExitCode can be read only after the process has exited, so the call blocks here.
                driverInstaller.WaitForExit();
                int errcode = driverInstaller.ExitCode;
                // Exit codes 0 and 1 both count as success. Any other code shows a warning, and
                // installation still continues.
                if (errcode == 1 || errcode == 0)
                {
                    // success
                    // Increment ref count
                    RegistryKey keyHKLM = Registry.LocalMachine;
                    if (keyHKLM != null)
                    {
                        // If the key does not exist, no count is written.
                        RegistryKey key = keyHKLM.OpenSubKey(@"SOFTWARE\ZalriDor\InstallInfo", true);
                        if (key != null)
                        {
                            int cnt = 1; // for us!
                            object o = key.GetValue("AudioDriverRefCnt");
                            // Example: a stored 2 with a sharing product found becomes 3. A stored
                            // 2 with none found, or a missing value, becomes 1. The cast expects
                            // an integer value; any other type throws into the outer catch.
                            if (o != null && SharingDriver()) // only if other app installed and sharing current driver
                            {
                                cnt = (int)o;
								cnt++;
							}
							key.SetValue("AudioDriverRefCnt", cnt);
						}
					}
				}
				else {
					MessageBox.Show("Error: " + errcode, "Driver Installation Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                try
                {
                    string setDefaultDevice = Context.Parameters["SetDefaultDevice"];
                    // A missing parameter or non-numeric text throws, and the empty catch swallows
                    // it.
                    if (setDefaultDevice.Length > 0)
                    {
                        int.Parse(setDefaultDevice);
                    }
                }
                catch
                {
                }

                bool bLaunch = false;
                string launchFile = _appFile;
                try
                {
                    string installLaunch = Context.Parameters["InstallLaunch"];
                    if (installLaunch.Length > 0)
                    {
                        // Any nonzero integer enables launch. If parsing fails, bLaunch stays
                        // false and the default file remains.
                        bLaunch = int.Parse(installLaunch) != 0;
                        string launchExeName = Context.Parameters["LaunchExeName"];
                        if (launchExeName.Length > 0)
                        {
                            launchFile = launchExeName;
                        }
                    }
                }
                catch
                {
                }

                if (bLaunch)
                {
                    // The file name is resolved against the install folder.
                    Process.Start(Path.Combine(basepath, launchFile));
                }
            }
            catch (Exception e)
            {
                // The exception is reported but not rethrown, so Install returns normally.
                MessageBox.Show("Error: " + e.Message, "Installation Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            return;
        }

        /// <summary>
        /// Returns true at the first listed upgrade code found as a subkey of the Installer
        /// UpgradeCodes key. Returns false if none is found or the parent key cannot be opened.
        /// </summary>
        bool SharingDriver()
        {
            bool bSharing = false;
            // list possible upgrade codes and search them
            string[] upgradecodes = {
                                        "16DA5C9B2B6D4B7E9CC0D4770EDDA226",
                                        "036808B1A8D4B284D9E1FE45F2E725EE",
                                        "B9C5AD61D6B2E7B4C90C4D77E0DD2A62"
                                    };
            RegistryKey rkLM = Registry.LocalMachine;
            if (rkLM != null)
            { 
                foreach (string upgradecode in upgradecodes)
                {
                    RegistryKey rkCodesKey = rkLM.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes", true);
                    if (rkCodesKey != null)
                    {
                        RegistryKey rkCodeKey = rkCodesKey.OpenSubKey(upgradecode);
                        if (rkCodeKey != null)
                        {
                            bSharing = true;
                            break;
                        }
                    }
                }
            }
            return bSharing;
        }

        /// <summary>
        /// Creates the container that Dispose later releases.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
        }
    }
}
