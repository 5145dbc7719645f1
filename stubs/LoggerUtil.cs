// Stand-in for the diagnosis library's logger: writes each line to standard output with the calling method's name.
using System;
using System.Runtime.CompilerServices;

namespace Hp.PrintScanDoctor.Shared.Utils
{
    public static class LoggerUtil
    {
        static void Write(string caller, string text)
        {
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, caller, text);
        }

        public static void LogEntry([CallerMemberName] string caller = "")
        {
            Write(caller, "Entry");
        }

        public static void LogEntry(char separator, [CallerMemberName] string caller = "")
        {
            Write(caller, new string(separator, 60));
            Write(caller, "Entry");
        }

        public static void LogExit(string message = "", [CallerMemberName] string caller = "")
        {
            Write(caller, ("Exit " + message).TrimEnd());
        }

        public static void LogExit(char separator, string message = "", [CallerMemberName] string caller = "")
        {
            LogExit(message, caller);
            Write(caller, new string(separator, 60));
        }

        public static void LogInfo(string message = "", [CallerMemberName] string caller = "")
        {
            Write(caller, message);
        }

        public static void LogException(Exception exception, string message = "", [CallerMemberName] string caller = "")
        {
            Write(caller, ("Exception: " + message).TrimEnd() + " " + exception);
        }
    }
}
