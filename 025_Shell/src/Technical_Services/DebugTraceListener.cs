/*
 * Forwards each traced line to the Enterprise Library Logger with a "TRACE: " prefix.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace Shell.Technical_Services
{
    [ExcludeFromCodeCoverage /* Do not add unit tests to this file */]
    public class DebugTraceListener : TraceListener
    {
        /// <summary>
        /// Text written without a line ending is discarded, so only WriteLine output reaches the
        /// log.
        /// </summary>
        public override void Write(string message) {}

        public override void WriteLine(string message)
        {
            Logger.Write(string.Format("TRACE: {0}", message));
        }
    }
}
