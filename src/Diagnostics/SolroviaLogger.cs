/*
 * Logger named for the type that uses it. Error entries go to System.Diagnostics.Trace, so
 * whatever trace listeners the calling program adds receive them.
 */
using System;
using System.Diagnostics;

namespace Solrovia.Diagnostics
{
    /// <summary>
    /// Provides error logging for a type.
    /// </summary>
    public sealed class SolroviaLogger
    {
        private readonly Type type;

        private SolroviaLogger(Type type)
        {
            this.type = type;
        }

        /// <summary>
        /// Gets a logger named for a type.
        /// </summary>
        /// <param name="type">The type that logs.</param>
        /// <returns>The logger.</returns>
        public static SolroviaLogger GetLogger(Type type)
        {
            return new SolroviaLogger(type);
        }

        /// <summary>
        /// Logs an error with the exception's type, message and stack trace.
        /// </summary>
        /// <param name="exception">The exception.</param>
        public void Error(Exception exception)
        {
            Trace.TraceError("{0}: {1}", type.FullName, exception);
        }
    }
}
