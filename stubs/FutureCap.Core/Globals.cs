// Stand-in for the core library: the program's folder.
using System;

namespace FutureCap.Helpers
{
    public static class Globals
    {
        public static string AppDir => AppDomain.CurrentDomain.BaseDirectory;
    }
}
