using System;
using System.Diagnostics;
using System.Globalization;

namespace Lannoro.Client
{
    // writes each line with its UTC time through Trace; App.config sends Trace to client.log
    static class Log
    {
        public static void WriteLine(string line)
        {
            Trace.WriteLine(DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture) + " " + line);
        }

        public static void WriteException(Exception e)
        {
            WriteLine(e.ToString());
        }

        public static void WriteException(Exception e, string message)
        {
            WriteLine(message);
            WriteException(e);
        }
    }
}
