/*
 * Both overloads write to the Enterprise Library Logger with a fixed prefix; the second adds the
 * exception's text to the message after a colon.
 */
using System;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace BroadSoftIntegration_Part
{
    /// <summary>Writes to the host application's log.</summary>
    internal static class Log
    {
        public static void Write(string message)
        {
            Logger.Write("BroadSoftIntegrationPart: " + message);
        }

        public static void Write(string message, Exception e)
        {
            Write(string.Format("{0}: {1}", message, e));
        }
    }
}
