// Stand-in for the default web browser that the uninstall opens its landing page in.
// Given a URL it says that it opened it and exits. Run with no argument it makes itself the
// default browser under HKCR\HTTP\shell\open\command, as a browser's "make default" does.
using System;
using System.Reflection;
using Microsoft.Win32;

namespace ZalriDor.Stubs
{
    public static class Browser
    {
        public static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                Console.WriteLine("browser: opened " + args[0]);
                return;
            }
            using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(@"HTTP\shell\open\command"))
            {
                key.SetValue(null, "\"" + Assembly.GetExecutingAssembly().Location + "\" \"%1\"");
            }
            Console.WriteLine("browser: now the default browser");
        }
    }
}
