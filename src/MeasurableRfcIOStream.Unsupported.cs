using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Internal class used to measure total amount of sent and received bytes.
    /// </summary>
    internal partial class MeasurableRfcIOStream : IAsyncRfcIOStreamExtended
    {
        public unsafe void Write(byte* buffer, int count)
        {
            throw new NotSupportedException();
        }

        public void ReadFlush()
        {
            throw new NotSupportedException();
        }
    }
}
