// Stand-in for the maker's logging library (GfiLogging): only the members this project calls.
// Each entry is written with its type to System.Diagnostics.Trace, whose listeners the host sets.
using System;
using System.Diagnostics;

namespace GfiLogging
{
    public enum GFILogType
    {
        Debug, Error, Information, Internal, LogError, PolicyEditorError, Warning
    }

    public static class GFILog
    {
        public static void LogEntry(GFILogType type, string message, params object[] args)
        {
            string text = message ?? string.Empty;
            if (args != null && args.Length > 0)
            {
                try { text = string.Format(text, args); }
                catch (FormatException) { text = text + " " + string.Join(", ", args); }
            }
            Trace.WriteLine(string.Format("{0:u} [{1}] {2}", DateTime.Now, type, text));
        }

        public static void LogError(string message, params object[] args) { LogEntry(GFILogType.Error, message, args); }
        public static void LogInfo(string message, params object[] args) { LogEntry(GFILogType.Information, message, args); }
        public static void LogWarning(string message, params object[] args) { LogEntry(GFILogType.Warning, message, args); }
    }
}
