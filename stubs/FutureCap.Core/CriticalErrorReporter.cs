// Stand-in for the core library's reporter, which would send the report to the maker:
// each report is appended to critical.log in the program's folder.
using System;
using System.IO;
using FutureCap.AppSettings;

namespace FutureCap.Helpers
{
    public static class CriticalErrorReporter
    {
        private static readonly object Sync = new object();
        private static Settings settings;
        private static string appName;

        public static void Configure(Settings settings, string appName)
        {
            CriticalErrorReporter.settings = settings;
            CriticalErrorReporter.appName = appName;
        }

        public static void ReportCritical(string source, Exception ex, bool fatal = false)
        {
            ReportCriticalObject(source, ex, fatal);
        }

        public static void ReportCriticalObject(string source, object error, bool isTerminating)
        {
            var entry = $"{DateTime.Now:O}\t{appName}\t{settings?.UserData}\t{source}\t{error}\tfatal={isTerminating}{Environment.NewLine}";
            lock (Sync)
                File.AppendAllText(Path.Combine(Globals.AppDir, "critical.log"), entry);
        }
    }
}
