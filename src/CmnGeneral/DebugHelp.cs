using System;
using System.Diagnostics;
using log4net;

namespace CmnGeneral
{
    /// <summary>
    /// Debugging helpers: exceptions with formatted messages, the standard way of logging a caught
    /// exception, and trace output.
    /// </summary>
    public static class DebugHelp
    {
        /// <summary>
        /// Returns (does not throw) an exception with the formatted message, so the caller writes
        /// "throw DebugHelp.NEW_EXCEPTION(...)".
        /// </summary>
        public static Exception NEW_EXCEPTION(string format, params object[] args)
        {
            return new Exception(string.Format(format, args));
        }

        public static void StdException(ILog log, Exception ex)
        {
            log.Error(ex.Message, ex);
        }

        public static void StdException(ILog log, Exception ex, string format, params object[] args)
        {
            log.Error(string.Format(format, args), ex);
        }

        public static void TRACE(string format, params object[] args)
        {
            Trace.Write(string.Format(format, args));
        }
    }
}
