/*
 * Alerts a developer, through an attached debugger, that an instance was finalized without being
 * disposed. With no debugger attached it does nothing, so a program running normally is never
 * stopped by it.
 */
using System.Diagnostics;

namespace Solrovia.Diagnostics
{
    /// <summary>
    /// Provides debugger alerts for instances of <typeparamref name="T"/>.
    /// </summary>
    /// <typeparam name="T">The type of the instance.</typeparam>
    public static class DebuggingAsserter<T>
    {
        /// <summary>
        /// Alerts the attached debugger, if any, that an instance was finalized without being
        /// disposed.
        /// </summary>
        /// <param name="instance">The finalized instance.</param>
        public static void DisplayAlertIfDebuggee(T instance)
        {
            if (Debugger.IsAttached)
            {
                Debugger.Log(0, typeof(T).Name,
                    typeof(T).FullName + " was finalized without being disposed.\n");
                Debugger.Break();
            }
        }
    }
}
