using System;
using System.Diagnostics;

namespace WelveRex
{
    enum THLogPriority
    {
        DEBUG,
        INFO,
        WARN,
        ERROR,
        FATAL
    }

    /// <summary>
    /// Game-wide logger. Every line goes to the console and to the debugger output, prefixed
    /// with its priority. The verbose calls are compiled only into DEBUG builds.
    /// </summary>
    static class THDebug
    {
        public static void Print(string message)
        {
            Print(THLogPriority.DEBUG, message);
        }

        public static void Print(THLogPriority priority, string message)
        {
            string line = "[" + priority + "] " + message;
            Console.WriteLine(line);
            Debug.WriteLine(line);
        }

        [Conditional("DEBUG")]
        public static void PrintVerbose(string message)
        {
            Print(THLogPriority.DEBUG, message);
        }

        [Conditional("DEBUG")]
        public static void PrintVerbose(THLogPriority priority, string message)
        {
            Print(priority, message);
        }

        public static void PrintException(THLogPriority priority, string message, Exception exception)
        {
            Print(priority, message + " " + exception);
        }

        public static void Log(string message)
        {
            Print(THLogPriority.INFO, message);
        }
    }
}
