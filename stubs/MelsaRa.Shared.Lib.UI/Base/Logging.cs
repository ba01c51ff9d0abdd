// Stand-in for the maker's shared library (MelsaRa.Shared.Lib): the program's logger, written through System.Diagnostics.Trace.
using System;
using System.Diagnostics;

namespace MelsaRa.Shared.Lib.Base.Logging
{
    /// <summary>Holds the logger the program writes to.</summary>
    public static class Internals
    {
        public static Logger Log { get; set; } = new Logger();
    }

    /// <summary>Writes debug and error lines to the trace listeners.</summary>
    public class Logger
    {
        public void Debug(string format, params object[] args)
        {
            Write("DEBUG", format, args);
        }

        public void Error(string format, params object[] args)
        {
            Write("ERROR", format, args);
        }

        public void Error(string message, Exception exception)
        {
            Write("ERROR", "{0}: {1}", message, exception);
        }

        public void Error(Exception exception)
        {
            Write("ERROR", "{0}", exception);
        }

        private static void Write(string level, string format, params object[] args)
        {
            // A message without arguments is written as it is, so braces in it need no escaping.
            string message = args.Length == 0 ? format : string.Format(format, args);
            Trace.WriteLine(string.Format("{0:s} {1} {2}", DateTime.Now, level, message));
        }
    }
}
