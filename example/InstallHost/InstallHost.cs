// The host's part of Windows Installer or InstallUtil, for running the installer classes here:
//   InstallHost.exe [/u] [/Name=Value ...] <assembly>
// It loads the assembly, creates each [RunInstaller(true)] Installer in it, hands it the
// parameters as given, and calls Install, or Uninstall with /u.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using Microsoft.Win32;

namespace ZalriDor.Example
{
    public static class InstallHost
    {
        public static int Main(string[] args)
        {
            bool uninstall = false;
            string assemblyFile = null;
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            foreach (string arg in args)
            {
                // Anything that is neither /u nor /Name=Value is taken as the assembly, so the
                // last such argument wins. Only the first '=' splits, so "/A=b=c" sets A to "b=c",
                // and a repeated name keeps its last value.
                int eq = arg.IndexOf('=');
                if (arg == "/u")
                    uninstall = true;
                else if (arg.StartsWith("/") && eq > 0)
                    parameters[arg.Substring(1, eq - 1)] = arg.Substring(eq + 1);
                else
                    assemblyFile = arg;
            }
            if (assemblyFile == null)
            {
                Console.Error.WriteLine("usage: InstallHost.exe [/u] [/Name=Value ...] <assembly>");
                return 2;
            }
            string assemblyPath = Path.GetFullPath(assemblyFile);
            // The installers' saved state, kept beside the assembly as InstallUtil keeps it.
            string statePath = Path.ChangeExtension(assemblyPath, ".InstallState");
            BinaryFormatter formatter = new BinaryFormatter();
            IDictionary state = new Hashtable();
            // The installer raises AudioDriverRefCnt only when this key already exists, so it must
            // be created before any Install runs.
            if (!uninstall)
            {
                // The product's setup writes its registry keys before its custom actions run.
                Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ZalriDor\InstallInfo").Close();
            }
            else if (File.Exists(statePath))
            {
                using (Stream stream = File.OpenRead(statePath))
                    state = (IDictionary)formatter.Deserialize(stream);
            }

            foreach (Type type in Assembly.LoadFrom(assemblyPath).GetTypes())
            {
                RunInstallerAttribute run = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
                if (run == null || !run.RunInstaller || !typeof(Installer).IsAssignableFrom(type))
                    continue;
                Installer installer = (Installer)Activator.CreateInstance(type);
                // The installers cut assemblypath at its last backslash, so it must hold one even
                // where the platform separator is '/'.
                installer.Context = new InstallContext();
                // As Windows Installer hands it: the install folder, a backslash, the file name.
                installer.Context.Parameters["assemblypath"] = Path.GetDirectoryName(assemblyPath) + @"\" + Path.GetFileName(assemblyPath);
                // Given parameters go in after assemblypath, so /assemblypath=... replaces it.
                foreach (KeyValuePair<string, string> parameter in parameters)
                    installer.Context.Parameters[parameter.Key] = parameter.Value;
                if (uninstall)
                    installer.Uninstall(state);
                else
                    installer.Install(state);
            }

            if (uninstall)
            {
                // The state file is removed even when no installer ran. File.Delete does not throw
                // when the file is missing.
                File.Delete(statePath);
            }
            else
            {
                using (Stream stream = File.Create(statePath))
                    formatter.Serialize(stream, state);
            }
            return 0;
        }
    }
}
