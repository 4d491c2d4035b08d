// Stand-in for the host service's GfiLogging library: writes each line with its level to standard
// output.
using System;

namespace GfiLogging
{
    public static class GFILog
    {
        public static void LogInfo(string format, params object[] args)
        {
            Write("INFO", format, args);
        }

        public static void LogWarning(string format, params object[] args)
        {
            Write("WARNING", format, args);
        }

        public static void LogError(string format, params object[] args)
        {
            Write("ERROR", format, args);
        }

        private static void Write(string level, string format, object[] args)
        {
            Console.WriteLine("{0} {1}: {2}", DateTime.Now.ToString("HH:mm:ss"), level, String.Format(format, args));
        }
    }
}
