using System;
using System.Diagnostics;

namespace ATI.ACE.LOG.Foundation
{
    /// <summary>
    /// Writes errors through System.Diagnostics.Trace.
    /// </summary>
    public static class LogMessages
    {
        public static void LogError(string message)
        {
            Trace.TraceError(message);
        }

        public static void Exception(Exception exc)
        {
            Trace.TraceError(exc.ToString());
        }

        /// <summary>Logs that the named argument is null and throws ArgumentNullException for it</summary>
        public static void ReportErrorAndThrowException(string argumentName)
        {
            LogError("Argument " + argumentName + " is null.");
            throw new ArgumentNullException(argumentName);
        }
    }
}
