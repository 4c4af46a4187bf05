/*
 * Gives each test a throwaway copy of the built install folder under a random temp root, with a
 * Mono registry that lives inside that root. Run and its Host wrappers start programs under mono
 * with MONO_REGISTRY_PATH and HOME pointed into the root. They can also run on a private Xvfb
 * display, where xdotool presses Return on an expected message box. CreateKey, SetValue and
 * GetValue read and write the same registry by editing Mono's key folders and values.xml files
 * directly, so tests seed keys before a run and check them after. Dispose removes the root, folder
 * and registry together.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace ZalriDor.Tests
{
    // A copy of the install folder (the host, both installers and the stand-ins) with a registry
    // of its own, in Mono's files: HKLM and HKCR under reg/, HKCU under home/.
    public sealed class InstallFolder : IDisposable
    {
        /// <summary>
        /// The key InstallHost creates before it installs; the tests keep the driver's reference
        /// count and install-file entries here.
        /// </summary>
        public const string InstallInfo = @"SOFTWARE\ZalriDor\InstallInfo";
        public const string SoundMapper = @"Software\Microsoft\Multimedia\Sound Mapper";
        /// <summary>
        /// Tests create this key, with no values, to stand for another installed product that
        /// shares the driver.
        /// </summary>
        public const string SharingProduct = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes\036808B1A8D4B284D9E1FE45F2E725EE";

        // Lower case: the uninstaller finds the browser only at an all-lower-case path.
        readonly string root = Path.Combine(Path.GetTempPath(), "morph" + Path.GetRandomFileName());
        /// <summary>
        /// The app folder inside root; programs run from here and find each other here.
        /// </summary>
        public readonly string Dir;

        public InstallFolder()
        {
            Dir = Path.Combine(root, "app");
            // The test build's output folder, which must hold every file copied below, with the
            // driver installer under Drivers.
            string built = AppDomain.CurrentDomain.BaseDirectory;
            // File.Copy does not create folders, so Drivers must exist before
            // SBDriverInstaller.exe is copied into it.
            Directory.CreateDirectory(Path.Combine(Dir, "Drivers"));
            foreach (string file in new[] { "InstallHost.exe", "MorphDriverInstallClass.dll", "MorphDriverUninstall3.dll",
                                            "MorphVOXPro.exe", "browser.exe", "Drivers/SBDriverInstaller.exe" })
                File.Copy(Path.Combine(built, file), Path.Combine(Dir, file));
        }

        // Runs a program of the install folder under mono, from that folder, with this registry;
        // returns what it and the programs it starts print.
        public string Run(string exe, params string[] args) { return Run(null, exe, args); }

        // With a box's title, runs it on a display of its own and answers that box when it shows;
        // with none, without a display, where a message box throws.
        string Run(string box, string exe, string[] args)
        {
            // Arguments are joined with single spaces and not quoted, so one argument containing a
            // space would reach the program as two.
            ProcessStartInfo info = new ProcessStartInfo("mono", exe + " " + string.Join(" ", args));
            info.WorkingDirectory = Dir;
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            // Mono keeps HKLM and HKCR under MONO_REGISTRY_PATH and HKCU under HOME's .mono
            // folder, the same layout KeyDir builds paths for.
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(root, "reg");
            info.EnvironmentVariables["HOME"] = Path.Combine(root, "home");
            // With no box, no DISPLAY is inherited, so a message box throws instead of waiting for
            // a click.
            info.EnvironmentVariables.Remove("DISPLAY");
            Process display = null;
            if (box != null)
            {
                // With -displayfd 1, Xvfb picks a free display and writes its number to stdout;
                // for example, 99 becomes DISPLAY :99.
                display = Start("Xvfb", "-displayfd 1 -nolisten tcp", null);
                info.EnvironmentVariables["DISPLAY"] = ":" + display.StandardOutput.ReadLine();
            }
            try
            {
                using (Process process = Process.Start(info))
                {
                    // Output is read while the process runs, so a full pipe cannot stall it while
                    // the box is answered or the exit is awaited.
                    Task<string> output = process.StandardOutput.ReadToEndAsync();
                    // The box must show before the process exits, or the test fails here.
                    if (box != null)
                        Assert.True(AnswerBox(box, info.EnvironmentVariables["DISPLAY"], process), "no box \"" + box + "\" showed");
                    process.WaitForExit();
                    // Any non-zero exit fails the test and shows everything that was printed.
                    Assert.True(process.ExitCode == 0, exe + " exited with " + process.ExitCode + ": " + output.Result);
                    return output.Result;
                }
            }
            finally
            {
                // This runs even when an assertion throws, so no Xvfb outlives the test.
                if (display != null)
                {
                    display.Kill();
                    display.WaitForExit();
                }
            }
        }

        /// <summary>
        /// Polls every 100 ms, through xdotool's regular-expression search, for a window whose
        /// whole title equals title. It presses Return in the first one found and returns false
        /// once the process has exited with no such window.
        /// </summary>
        static bool AnswerBox(string title, string display, Process process)
        {
            while (!process.HasExited)
            {
                Process search = Start("xdotool", "search --name \"^" + title + "$\"", display);
                string window = search.StandardOutput.ReadLine();
                search.WaitForExit();
                if (window != null)
                {
                    Start("xdotool", "key --window " + window + " Return", display).WaitForExit();
                    return true;
                }
                Thread.Sleep(100);
            }
            return false;
        }

        /// <summary>
        /// Starts a helper with its output redirected, on the given display when one is named.
        /// </summary>
        static Process Start(string program, string args, string display)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, args);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            if (display != null)
                info.EnvironmentVariables["DISPLAY"] = display;
            return Process.Start(info);
        }

        public string Host(params string[] args) { return Run("InstallHost.exe", args); }

        public string HostAnsweringBox(string box, params string[] args) { return Run(box, "InstallHost.exe", args); }

        /// <summary>
        /// Maps a key to its folder in Mono's registry, lower-cased with slashes. HKCU:Software\X
        /// becomes home/.mono/registry/CurrentUser/software/x. A name without a colon gives IndexOf
        /// -1, so Substring(0) keeps it whole under reg/LocalMachine.
        /// </summary>
        string KeyDir(string key)
        {
            string hive = key.StartsWith("HKCU:") ? "home/.mono/registry/CurrentUser" : "reg/LocalMachine";
            return Path.Combine(root, hive, key.Substring(key.IndexOf(':') + 1).ToLowerInvariant().Replace('\\', '/'));
        }

        // Keys are HKLM unless named "HKCU:...".
        public void CreateKey(string key) { Directory.CreateDirectory(KeyDir(key)); }

        /// <summary>
        /// Adds a value element to the key's values.xml, typed int for an int and string for
        /// anything else. An existing value of the same name is not replaced, and GetValue reads
        /// the first one.
        /// </summary>
        public void SetValue(string key, string name, object value)
        {
            CreateKey(key);
            string file = Path.Combine(KeyDir(key), "values.xml");
            XElement values = File.Exists(file) ? XElement.Load(file) : new XElement("values");
            values.Add(new XElement("value", new XAttribute("name", name),
                                    new XAttribute("type", value is int ? "int" : "string"), value));
            values.Save(file);
        }

        /// <summary>
        /// Returns the value's text, for example "1" for an int 1, or null when the key has no
        /// values.xml or no value of that name.
        /// </summary>
        public string GetValue(string key, string name)
        {
            string file = Path.Combine(KeyDir(key), "values.xml");
            if (!File.Exists(file))
                return null;
            XElement value = XElement.Load(file).Elements("value").FirstOrDefault(v => (string)v.Attribute("name") == name);
            return value == null ? null : value.Value;
        }

        public void Dispose()
        {
            // Removes the copied folder and the registry along with it.
            Directory.Delete(root, true);
        }
    }
}
