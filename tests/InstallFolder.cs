using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace ZalriDor.Tests
{
    // A copy of the install folder (the host, both installers and the stand-ins) with a registry
    // of its own, in Mono's files: HKLM and HKCR under reg/, HKCU under home/.
    public sealed class InstallFolder : IDisposable
    {
        public const string InstallInfo = @"SOFTWARE\ZalriDor\InstallInfo";
        public const string SoundMapper = @"Software\Microsoft\Multimedia\Sound Mapper";
        public const string SharingProduct = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes\036808B1A8D4B284D9E1FE45F2E725EE";

        // Lower case: the uninstaller finds the browser only at an all-lower-case path.
        readonly string root = Path.Combine(Path.GetTempPath(), "morph" + Path.GetRandomFileName());
        public readonly string Dir;

        public InstallFolder()
        {
            Dir = Path.Combine(root, "app");
            string built = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(Path.Combine(Dir, "Drivers"));
            foreach (string file in new[] { "InstallHost.exe", "MorphDriverInstallClass.dll", "MorphDriverUninstall3.dll",
                                            "MorphVOXPro.exe", "browser.exe", "Drivers/SBDriverInstaller.exe" })
                File.Copy(Path.Combine(built, file), Path.Combine(Dir, file));
        }

        // Runs a program of the install folder under mono, from that folder, with this registry;
        // returns what it and the programs it starts print.
        public string Run(string exe, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", exe + " " + string.Join(" ", args));
            info.WorkingDirectory = Dir;
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(root, "reg");
            info.EnvironmentVariables["HOME"] = Path.Combine(root, "home");
            info.EnvironmentVariables.Remove("DISPLAY");
            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, exe + " exited with " + process.ExitCode + ": " + output);
                return output;
            }
        }

        public string Host(params string[] args) { return Run("InstallHost.exe", args); }

        string KeyDir(string key)
        {
            string hive = key.StartsWith("HKCU:") ? "home/.mono/registry/CurrentUser" : "reg/LocalMachine";
            return Path.Combine(root, hive, key.Substring(key.IndexOf(':') + 1).ToLowerInvariant().Replace('\\', '/'));
        }

        // Keys are HKLM unless named "HKCU:...".
        public void CreateKey(string key) { Directory.CreateDirectory(KeyDir(key)); }

        public void SetValue(string key, string name, object value)
        {
            CreateKey(key);
            string file = Path.Combine(KeyDir(key), "values.xml");
            XElement values = File.Exists(file) ? XElement.Load(file) : new XElement("values");
            values.Add(new XElement("value", new XAttribute("name", name),
                                    new XAttribute("type", value is int ? "int" : "string"), value));
            values.Save(file);
        }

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
            Directory.Delete(root, true);
        }
    }
}
