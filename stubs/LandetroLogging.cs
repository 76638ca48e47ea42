// Stand-in for the maker's logging library (LandetroLogging): hands every entry on to GfiLogging.GFILog.
// LANDETROKey stands in for the maker's licence-key machinery: a plain stand-in that holds no key.
using GfiLogging;

namespace LandetroLogging
{
    public enum LANDETROLogType { Error, Warning, LANDETROLogError }

    public static class LANDETROLog
    {
        public static void LogEntry(LANDETROLogType type, string message, params object[] args)
        {
            GFILog.LogEntry(type == LANDETROLogType.Warning ? GFILogType.Warning : GFILogType.Error, message, args);
        }

        public static void LogError(string message, params object[] args) { GFILog.LogError(message, args); }
        public static void LogInfo(string message, params object[] args) { GFILog.LogInfo(message, args); }
        public static void LogWarning(string message, params object[] args) { GFILog.LogWarning(message, args); }
    }

    public static class LANDETROKey
    {
        // The real library drops its cached licence key here; the stand-in caches none.
        public static void ResetLANDETROKeyCall()
        {
        }
    }
}
