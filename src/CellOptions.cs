using System;

namespace Solrovia.Emcs.Protocol.ProtocolDiagnostics.Serial
{
    /// <summary>
    /// Provides value for the trace monitor cell options.
    /// </summary>
    [Flags]
    public enum CellOptions : int
    {
        /// <summary>
        /// No option.
        /// </summary>
        None = 0,
        /// <summary>
        /// Indicates that the receiver for this data is DCE.
        /// </summary>
        ActiveSenderIsDce = 0x800,
    }
}
