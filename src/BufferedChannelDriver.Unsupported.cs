/*
 * Marks the buffer and single-byte reads, the single-byte write and the trace output of
 * BufferedChannelDriver as unsupported: each of these members throws NotSupportedException
 * whenever it is called.
 */
using System;
using System.Collections.Generic;

namespace SAP.Middleware.Connector
{
    internal partial class BufferedChannelDriver : RfcAbstractChannelDriver, IRfcTracable
    {
        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override int ReadByte()
        {
            throw new NotSupportedException();
        }

        public void WriteTo(RfcTrace trace)
        {
            throw new NotSupportedException();
        }

        public override void WriteByte(byte value)
        {
            throw new NotSupportedException();
        }
    }
}
