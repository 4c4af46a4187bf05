// Stand-in for MorphVOXPro.exe, the voice changer that the install launches (the program
// itself is not part of this project). It says that it started, with its arguments, and exits.
using System;

namespace ZalriDor.Stubs
{
    public static class MorphVOXPro
    {
        public static void Main(string[] args)
        {
            Console.WriteLine("MorphVOX Pro started: " + string.Join(" ", args));
        }
    }
}
