// Stand-in for SBDriverInstaller.exe, the installer of the ZalriDor audio driver (a device
// driver, not rebuilt here). It installs nothing: it says what it was asked to do and exits 0,
// as the real one does on success; any other argument gets its usage and a non-zero exit code.
using System;

namespace ZalriDor.Stubs
{
    public static class SBDriverInstaller
    {
        public static int Main(string[] args)
        {
            string arg = args.Length == 1 ? args[0] : string.Empty;
            if (arg == "i" || arg == "u")
            {
                Console.WriteLine("SBDriverInstaller: " + (arg == "i" ? "installed" : "uninstalled") + " the ZalriDor audio driver");
                return 0;
            }
            Console.Error.WriteLine("usage: SBDriverInstaller.exe i|u");
            return 2;
        }
    }
}
