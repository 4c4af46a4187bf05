/*
 * Custom uninstall step that the .NET installer framework runs when the product is removed.
 * Uninstall deletes the saved install-state files and the startup shortcut. It then runs the
 * bundled driver uninstaller, but only when no other registered install still needs the driver.
 * Next it deletes this product's install-file entries from the machine registry and may open a web
 * page in the browser. The helpers below read and write values under the vendor registry key; the
 * ProgID and IsJr parameters from the install context pick which entries and shortcut are
 * affected.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using Microsoft.Win32;
using System.Net;
using System.Net.NetworkInformation;

namespace ZalriDor.MorphDriverUninstall3
{
	/// <summary>
	/// RunInstaller(true) lets the installer tooling find this class and call Uninstall on it.
	/// </summary>
	[RunInstaller(true)]
	public class MorphDriverUninstall : System.Configuration.Install.Installer
	{
		/// <summary>
		/// Created by InitializeComponent and released in Dispose; nothing else is added to it
		/// here.
		/// </summary>
		private System.ComponentModel.Container components = null;
        /// <summary>
        /// Vendor key path, opened under HKLM and, as a fallback in GetInstallFileName, under HKCU.
        /// </summary>
        private static string _sbKey = @"SOFTWARE\ZalriDor";
        private static string _installInfoKey = "InstallInfo";
        /// <summary>
        /// Prefix of value names under InstallInfo; every value whose name begins with it holds a
        /// full path to an installer file.
        /// </summary>
        private static string _installFileKey = "InstallFile";

        /// <summary>
        /// Startup-folder shortcut names; Uninstall deletes only one of them, chosen by the IsJr
        /// parameter.
        /// </summary>
        private string _appLink = "MorphVOXPro.lnk";
        private string _appLinkJr = "MorphVOXJr.lnk";
        /// <summary>
        /// State files next to the assembly; both are deleted whenever they exist, whichever
        /// edition is being removed.
        /// </summary>
        private string _jrStateFile = "MorphJRDriverInstallClass.InstallState";
        private string _fullStateFile = "MorphDriverInstallClass.InstallState";

		public MorphDriverUninstall()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
		#endregion
        /// <summary>
        /// Each step runs in a fixed order. The base uninstall comes first, then files and
        /// shortcut, then the driver, then registry entries, and last the optional web page. A
        /// failure while removing the driver is logged and does not stop the later steps. Errors in
        /// the web page block are swallowed.
        /// </summary>
        public override void Uninstall(IDictionary savedState)
        {
            // Debug output is routed to the "SB Install" event log. In .NET Framework, Debug and
            // Trace share one listener collection, so the Trace.WriteLine in the driver catch
            // block also lands there.
            EventLog myLog = new EventLog("SB Install");
            myLog.Source = "ZalriDor";
            EventLogTraceListener myTraceListener = new EventLogTraceListener(myLog);
            Debug.Listeners.Add(myTraceListener);

			base.Uninstall(savedState);

            // The assemblypath parameter is the full path of this assembly. The directory is taken
            // as everything before its last backslash.
            string path = Context.Parameters["assemblypath"];
            string dir = path.Substring(0, path.LastIndexOf(@"\"));
            // The prefix is empty only when the last backslash is the first character. In that
            // case the directory of the running assembly is used instead.
            if (dir.Length == 0)
                dir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            string stateFile = Path.Combine(dir, _jrStateFile);
            if (File.Exists(stateFile))
            {
                File.Delete(stateFile);
            }
            stateFile = Path.Combine(dir, _fullStateFile);
            if (File.Exists(stateFile))
            {
                File.Delete(stateFile);
            }
            string link = string.Empty;
            // A literal "1" selects the junior shortcut; any other value, including a missing one,
            // selects the full-product shortcut.
            if ("1" == Context.Parameters["IsJr"])
                link = _appLinkJr;
            else
                link = _appLink;
            string fileName = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            fileName = Path.Combine(fileName, link);
            if (File.Exists(fileName))
                File.Delete(fileName);

            // CheckAllowDriverDelete also decrements or removes the shared driver reference count,
            // so it must run exactly once per uninstall.
            if (CheckAllowDriverDelete())
            {
                try
                {
                    string driverPath = Path.Combine(Path.Combine(dir, "Drivers"), "SBDriverInstaller.exe");
                    ProcessStartInfo startInfo = new ProcessStartInfo(driverPath);
                    // Verb "runas" only takes effect through the shell, which is why
                    // UseShellExecute must be true. The "u" argument asks the driver installer to
                    // uninstall.
                    startInfo.UseShellExecute = true;
                    startInfo.Verb = "runas";
                    startInfo.Arguments = "u";
                    startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    startInfo.CreateNoWindow = true;
                    Process p = Process.Start(startInfo);
                    // Waiting ensures the driver is gone before the recording-device defaults that
                    // point at it are cleared.
                    p.WaitForExit();
                    RemoveDefaultDevice();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Exception = " + ex.ToString());
                }
	        }

            // Crumbs are removed before CheckAllowUninstallPage runs. That check then finds a
            // matching install-file entry only if one survives in HKCU, or if HKLM deletion
            // failed, and a surviving entry suppresses the page.
            RemoveInstallFileCrumbs();
            if (CheckAllowUninstallPage() &&
                NetworkInterface.GetIsNetworkAvailable())
            {
                string webLoc = "https://vendor.example/support/UninstallLanding";
                try
                {
                    // A HEAD request with a 5-second timeout and no redirects probes the first
                    // address. Any failure, including a non-success status that GetResponse
                    // reports as an exception, switches to the second address.
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(webLoc);
                    request.Timeout = 5000;
                    request.AllowAutoRedirect = false;
                    request.Method = "HEAD";
                    using (WebResponse response = request.GetResponse())
                    { }
                }
                catch
                {
                    webLoc = "http://a.vendor.example/support/UninstallLanding";
                }

                try
                {
                    int progID = 0;
                    if (int.TryParse(Context.Parameters["ProgID"], out progID))
                    {
                        webLoc += "?I=" + progID.ToString();
                    }
                    Boolean processStarted = false;
                    try
                    {
                        // The first attempt hands the address to the shell so the default URL
                        // handler opens it.
                        ProcessStartInfo psi = new ProcessStartInfo(webLoc);
                        Process p = new Process();
                        p.StartInfo = psi;
                        p.Start();
                        processStarted = true;
                    }
                    catch { }
                    // If shell launch failed, the browser executable is resolved from the registry
                    // and started with the address as its argument. If that start also fails, or
                    // no browser is found, the code falls back to a shell launch again.
                    if (!processStarted)
                    {
                        Process p = new Process();
                        p.StartInfo.RedirectStandardOutput = false;
                        string defaultBrowserPath = GetDefaultBrowserPath();
                        if (defaultBrowserPath.Length > 0)
                        {
                            p.StartInfo.FileName = defaultBrowserPath;
                            p.StartInfo.Arguments = webLoc;
                            p.StartInfo.UseShellExecute = false;
                            try
                            {
                                p.Start();
                            }
                            catch
                            {
                                p.StartInfo.FileName = webLoc;
                                p.StartInfo.Arguments = string.Empty;
                                p.StartInfo.UseShellExecute = true;
                                p.Start();
                            }
                        }
                        else
                        {
                            p.StartInfo.FileName = webLoc;
                            p.StartInfo.Arguments = string.Empty;
                            p.StartInfo.UseShellExecute = true;
                            p.Start();
                        }
                    }
                }
                catch { }
            }
		}

        /// <summary>
        /// Returns the full path of an existing browser executable, or an empty string. It throws
        /// "no default" when HKCR\HTTP\shell\open\command is missing, and Uninstall's outer catch
        /// absorbs that.
        /// </summary>
        private static String GetDefaultBrowserPath()
        {
            String browser = string.Empty;
            RegistryKey key = null;
            try
            {
                OperatingSystem os = Environment.OSVersion;
                // On Windows Vista and later (major version 6+), the per-user UserChoice ProgId is
                // looked up first, then the open command for that ProgId under
                // HKLM\SOFTWARE\Classes.
                if (os.Platform == PlatformID.Win32NT &&
                    os.Version.Major >= 6)
                {
                    key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\shell\Associations\UrlAssociations\http\UserChoice", false);
                    if (key != null)
                    {
                        String progID = key.GetValue("Progid").ToString();
                        if (progID.Length > 0)
                        {
                            RegistryKey commandKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\" + progID + @"\shell\open\command", false);
                            if (commandKey != null)
                            {
                                browser = commandKey.GetValue(null).ToString();
                            }
                        }
                    }
                    else
                    {
                        key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\IE.HTTP\shell\open\command", false);
                        browser = key.GetValue("").ToString();
                    }
                }
                // With nothing found yet, the HKCR HTTP open command is used, lowercased and
                // stripped of quotes.
                if (browser.Length == 0)
                {
                    key = Registry.ClassesRoot.OpenSubKey(@"HTTP\shell\open\command", false);
                    if (key != null)
                    {
                        browser = key.GetValue(null).ToString().ToLower().Replace("\"", "");
                        // When that command names no ".exe", the HKLM HTTP open command is read
                        // instead.
                        if (-1 == browser.IndexOf(".exe"))
                        {
                            key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Classes\\HTTP\\shell\\open\\command", false);
                            browser = key.GetValue(null).ToString();
                        }
                        if (browser.IndexOf(".exe") >= 0)
                        {
                            // Everything after the last ".exe" is cut off. For example,
                            // c:\apps\web.exe -- %1 becomes c:\apps\web.exe, and a path that does
                            // not exist on disk yields an empty string.
                            if (!browser.EndsWith("exe"))
                            {
                                browser = browser.Substring(0, browser.LastIndexOf(".exe") + 4);
                            }
                            if (!File.Exists(browser))
                            {
                                browser = string.Empty;
                            }
                        }
                        else
                        {
                            browser = string.Empty;
                        }
                    }
                    else
                    {
                        throw new Exception("no default");
                    }
                }
                // The same normalization is applied again, so a command from the UserChoice branch
                // is also lowercased, unquoted, trimmed after ".exe" and checked on disk.
                if (browser.Length != 0)
                {
                    browser = browser.ToLower().Replace("\"", "");
                    if (-1 == browser.IndexOf(".exe"))
                    {
                        key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\HTTP\shell\open\command", false);
                        browser = key.GetValue(null).ToString().ToLower().Replace("\"", "");
                    }
                    if (browser.IndexOf(".exe") >= 0)
                    {
                        if (!browser.EndsWith("exe"))
                        {
                            browser = browser.Substring(0, browser.LastIndexOf(".exe") + 4);
                        }
                        if (!File.Exists(browser))
                        {
                            browser = string.Empty;
                        }
                    }
                    else
                    {
                        browser = string.Empty;
                    }
                }
            }
            finally
            {
                // Only the last key assigned to key is closed here; commandKey and earlier keys
                // reassigned to key are left open.
                if (key != null) key.Close();
            }
            return browser;
        }

        /// <summary>
        /// True only when the current user's default recording device under Sound Mapper is exactly
        /// the named driver. Any missing key or value, or any exception, yields false.
        /// </summary>
        private bool IsDefaultDeviceSB()
        {
            bool status = false;
            try
            {
                RegistryKey mediaKey = Registry.CurrentUser;
                if (mediaKey != null)
                {
                    RegistryKey sk = mediaKey.OpenSubKey(@"Software\Microsoft\Multimedia\Sound Mapper", true);
                    if (sk != null)
                    {
                        object mme = sk.GetValue("Record");
                        if (mme != null)
                        {
                            status = ((string)mme == "ZalriDor Audio Driver");
                        }
                    }
                }
            }
            catch
            { }
            return status;
        }
        /// <summary>
        /// Clears both recording-default values only when they point at the removed driver, so a
        /// user's choice of another device is kept. DeleteValue without a second argument throws if
        /// either value is absent; Uninstall catches and logs that.
        /// </summary>
        private void RemoveDefaultDevice()
        {
            RegistryKey mediaKey = Registry.CurrentUser;
            if (mediaKey != null)
            {
                RegistryKey sk = mediaKey.OpenSubKey(@"Software\Microsoft\Multimedia\Sound Mapper", true);
                if ((sk != null) &&
                    IsDefaultDeviceSB())
                {
                    sk.DeleteValue("Record");
                    sk.DeleteValue("ConsoleVoiceComRecord");
                }
            }
        }

        /// <summary>
        /// Maps a numeric program ID to the base name that its installer file names begin with. Two
        /// IDs share one name, and an unknown ID gives an empty string.
        /// </summary>
        private static string InstallExeName(int progID)
        {
            string name;
            switch ((ZalriDor.Defines.ProgramID)progID)
            {
                case ZalriDor.Defines.ProgramID.P_MEX:
                    name = "MorphVOX"; break;
                case ZalriDor.Defines.ProgramID.P_MEXC:
                    name = "MorphVOXClassic"; break;
                case ZalriDor.Defines.ProgramID.P_MEXP:
                    name = "MorphVOXPro"; break;
                case ZalriDor.Defines.ProgramID.P_MEXP4:
                case ZalriDor.Defines.ProgramID.P_MEXP_LIGHT:
                    name = "MorphVOXPro4"; break;
                case ZalriDor.Defines.ProgramID.P_MEXJ_V2:
                    name = "MorphVOXJunior"; break;
                case ZalriDor.Defines.ProgramID.P_MPS:
                    name = "ProgramSleuth"; break;
                case ZalriDor.Defines.ProgramID.P_PTG:
                    name = "PictureToGo"; break;
                case ZalriDor.Defines.ProgramID.P_SVS:
                    name = "ScriptVOXStudio"; break;
                case ZalriDor.Defines.ProgramID.P_TTV:
                    name = "TextToVoip"; break;
                default:
                    name = string.Empty;
                    break;
            }
            return name;
        }
        /// <summary>
        /// Returns the path stored in the last InstallFile* value under topKey\InstallInfo whose
        /// file name matches appName, or an empty string.
        /// </summary>
        private static string GetInstallFile(RegistryKey topKey, string appName)
        {
            string fullInstallPath = string.Empty;
            RegistryKey key = topKey.OpenSubKey(_installInfoKey);
            if (key != null)
            {
                string[] names = key.GetValueNames();
                foreach (string nm in names)
                {
                    if (nm.StartsWith(_installFileKey))
                    {
                        string val = (string)key.GetValue(nm);
                        string fileName = Path.GetFileName(val);
                        if (fileName.StartsWith(appName))
                        {
                            // The text before the first underscore must equal appName exactly.
                            // With appName Abc, Abc_setup.exe matches but Abc4_setup.exe does not,
                            // even though it starts with Abc. With an empty appName, only file
                            // names that begin with an underscore match.
                            string[] substrs = fileName.Split('_');
                            if ((substrs.Length > 0) &&
                                // A bit of extra care to verify that the install file matches
                                // the registry SBInstallFile entry
                                (substrs[0] == appName))
                            {
                                fullInstallPath = val;
                            }
                        }
                    }
                }
                key.Close();
            }
            return fullInstallPath;
        }
        /// <summary>
        /// Applies the same matching as GetInstallFile, but only in HKLM and with write access. It
        /// deletes every matching InstallFile* value and leaves the other products' entries in
        /// place.
        /// </summary>
        private void RemoveInstallFileCrumbs()
        {
            try
            {
                int progID = 0;
                if (int.TryParse(Context.Parameters["ProgID"], out progID))
                {
                    string baseName = InstallExeName(progID);
                    RegistryKey root = Registry.LocalMachine.OpenSubKey(_sbKey, true);
                    if (root != null)
                    {
                        RegistryKey key = root.OpenSubKey(_installInfoKey, true);
                        if (key != null)
                        {
                            string[] names = key.GetValueNames();
                            foreach (string nm in names)
                            {
                                if (nm.StartsWith(_installFileKey))
                                {
                                    string fileName = Path.GetFileName((string)key.GetValue(nm));
                                    if (fileName.StartsWith(baseName))
                                    {
                                        string[] substrs = fileName.Split('_');
                                        if ((substrs.Length > 0) &&
                                            // A bit of extra care to verify that the install file matches
                                            // the registry SBInstallFile entry
                                            (substrs[0] == baseName))
                                        {
                                            // Passing false keeps DeleteValue from throwing if the
                                            // value has already vanished. Any other error ends the
                                            // scan silently through the outer catch.
                                            key.DeleteValue(nm, false);
                                        }
                                    }
                                }
                            }
                            key.Close();
                        }
                        root.Close();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Searches HKLM first and HKCU only when HKLM gives nothing. An exception in either hive
        /// is treated as "not found" for that hive.
        /// </summary>
        private string GetInstallFileName(int progID)
        {
            string fullInstallPath = string.Empty;
            string baseName = InstallExeName(progID);
            try
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(_sbKey);
                if (key != null)
                {
                    fullInstallPath = GetInstallFile(key, baseName);
                    key.Close();
                }
            }
            catch { }
            if (fullInstallPath.Length == 0)
            {
                try
                {
                    RegistryKey key = Registry.CurrentUser.OpenSubKey(_sbKey);
                    if (key != null)
                    {
                        fullInstallPath = GetInstallFile(key, baseName);
                        key.Close();
                    }
                }
                catch { }
            }
            return fullInstallPath;
        }
        /// <summary>
        /// The page is allowed unless ProgID parses and an install-file entry for that program
        /// still exists. A missing or non-numeric ProgID always allows it.
        /// </summary>
        private bool CheckAllowUninstallPage()
        {
            bool allow = true;
            int progID = 0;
            if (int.TryParse(Context.Parameters["ProgID"], out progID))
            {
                if (GetInstallFileName(progID).Length > 0)
                {
                    allow = false;
                }
            }
            return allow;
        }
        /// <summary>
        /// Deleting the driver is refused when either listed Windows Installer upgrade code is
        /// registered, or when the audio driver reference count is above 1.
        /// </summary>
        private bool CheckAllowDriverDelete()
        {
            bool allow = true;
            string[] upgradeCodes = new string[2] {
                "036808B1A8D4B284D9E1FE45F2E725EE",
                "B9C5AD61D6B2E7B4C90C4D77E0DD2A62",
            };
            RegistryKey machineKey = Registry.LocalMachine;
            if (machineKey != null)
            {
                foreach (string code in upgradeCodes)
                {
                    RegistryKey codesKey = machineKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes", true);
                    if (codesKey != null)
                    {
                        RegistryKey sk = codesKey.OpenSubKey(code);
                        if (sk != null)
                        {
                            allow = false;
                            break;
                        }
                    }
                }
                RegistryKey root = machineKey.OpenSubKey(@"SOFTWARE\ZalriDor\InstallInfo", true);
                if (root != null)
                {
                    object cnt = root.GetValue("AudioDriverRefCnt");
                    if (cnt != null)
                    {
                        // The value must be stored as a DWORD for this cast to succeed.
                        int refCnt = (int)cnt;
                        if (refCnt > 1)
                        {
                            allow = false;
                        }
                        // With a count of 1 or less, the value is deleted whatever the
                        // upgrade-code result was. With a count above 1, allow is already false,
                        // so the count is decremented instead. For example, 3 becomes 2 and the
                        // method returns false.
                        if ((refCnt <= 1) || allow)
                        {
                            root.DeleteValue("AudioDriverRefCnt");
                        }
                        else
                        {
                            --refCnt;
                            root.SetValue("AudioDriverRefCnt", refCnt);
                        }
                    }
                }
            }
            return allow;
        }

	}
}
