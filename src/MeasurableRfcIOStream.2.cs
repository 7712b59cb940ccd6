using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Internal class used to measure total amount of sent and received bytes.
    /// </summary>
    internal class MeasurableRfcIOStream : IAsyncRfcIOStreamExtended
    {
        /// <summary>
        /// Every counted call goes through this stream, so the counters and the shared stopwatch
        /// assume one caller at a time; concurrent use would mix up elapsed times.
        /// </summary>
        private readonly IAsyncRfcIOStreamExtended internalStream;
        private readonly Stopwatch stopwatch = new Stopwatch();

        public MeasurableRfcIOStream(IAsyncRfcIOStreamExtended internalStream)
        {
            this.internalStream = internalStream;
        }

#region Interface IRfcIOStreamExtended

        public void Close()
        {
            internalStream.Close();
        }

        internal ulong ReceivingTime { get; set; }

        internal ulong SendingTime { get; set; }

        internal ulong TotalReceivedBytes { get; set; }

        internal ulong TotalSentBytes { get; set; }

        /// <summary>
        /// Zeroes the byte counts and the accumulated milliseconds together so that a new
        /// measurement window starts from a consistent state.
        /// </summary>
        internal void ResetRfcPerformanceCounters()
        {
            TotalSentBytes = SendingTime = 0;
            TotalReceivedBytes = ReceivingTime = 0;
        }

        public void WriteByte(byte value)
        {
            // Restart rather than Start, so each call measures only its own duration and the
            // totals are accumulated here instead of inside the stopwatch.
            stopwatch.Restart();
            internalStream.WriteByte(value);
            stopwatch.Stop();
            // Whole milliseconds are added, so many sub-millisecond calls each contribute 0 and
            // the total can stay below the real time spent.
            SendingTime += (ulong) stopwatch.ElapsedMilliseconds;
            TotalSentBytes += 1;
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            stopwatch.Restart();
            int readBytes = internalStream.Read(buffer, offset, count);
            stopwatch.Stop();
            ReceivingTime += (ulong) stopwatch.ElapsedMilliseconds;
            // Only the bytes actually returned are counted, not the requested count; a read of 100
            // that returns 40 adds 40.
            TotalReceivedBytes += (ulong) readBytes;
            return readBytes;

        }

        public int ReadByte()
        {
            stopwatch.Restart();
            int b = internalStream.ReadByte();
            stopwatch.Stop();
            ReceivingTime += (ulong) stopwatch.ElapsedMilliseconds;
            TotalReceivedBytes += 1;
            return b;
        }

        public int ReadByteNonBlocking()
        {
            stopwatch.Restart();
            int b = internalStream.ReadByteNonBlocking();
            stopwatch.Stop();
            ReceivingTime += (ulong) stopwatch.ElapsedMilliseconds;
            // A negative result means no byte was available, so only the waiting time is recorded
            // and the byte counter is left unchanged.
            if (b >= 0)
            {
                TotalReceivedBytes += 1;
            }
            return b;
        }

#endregion

#region Interface IAsyncRfcIOStreamExtended

        /// <summary>
        /// Begin calls are passed through untimed; the time is taken around EndRead only, so it
        /// covers completing the read, not the whole wait from BeginRead.
        /// </summary>
        public IAsyncResult BeginRead(byte[] buffer, int offset, int size, AsyncCallback callback, object state)
        {
            IAsyncResult result = internalStream.BeginRead(buffer, offset, size, callback, state);
            return result;
        }

        /// <summary>
        /// Async writes are neither timed nor counted, so TotalSentBytes and SendingTime reflect
        /// only synchronous writes.
        /// </summary>
        public IAsyncResult BeginWrite(byte[] buffer, int offset, int size, AsyncCallback callback, object state)
        {
            IAsyncResult result = internalStream.BeginWrite(buffer, offset, size, callback, state);
            return result;
        }

        public int EndRead(IAsyncResult asyncResult)
        {
            stopwatch.Restart();
            int readBytes = internalStream.EndRead(asyncResult);
            stopwatch.Stop();

            ReceivingTime += (ulong) stopwatch.ElapsedMilliseconds;
            if (readBytes >= 0)
            {
                TotalReceivedBytes += (uint) readBytes;
            }

            return readBytes;
        }

        public void EndWrite(IAsyncResult asyncResult)
        {
            internalStream.EndWrite(asyncResult);
        }

        public bool IsClosed()
        {
            return internalStream.IsClosed();
        }

#endregion

#region Interface IRfcIOStream

        public unsafe int Read(byte* buffer, int count)
        {
            // Reads into a managed array and then copies into the unmanaged buffer; a null pointer
            // still performs the read, but the data is discarded.
            byte[] localBuffer = new byte[count];
            int readBytes = Read(localBuffer, count);
            if (buffer != null)
            {
                Marshal.Copy(localBuffer, 0, (IntPtr) buffer, count);
            }
            return readBytes;
        }

        public int Read(byte[] buffer, int count)
        {
            return Read(buffer, 0, count);
        }

        public void Write(byte[] buffer, int count)
        {
            stopwatch.Restart();
            internalStream.Write(buffer, count);
            stopwatch.Stop();
            SendingTime += (ulong) stopwatch.ElapsedMilliseconds;
            TotalSentBytes += (ulong)count;
        }

        public unsafe void Write(byte* buffer, int count)
        {
            throw new NotSupportedException();
        }

        public void ReadFlush()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Only the write direction does anything here: the write side is flushed, and a read reset
        /// is ignored.
        /// </summary>
        public void ResetBuffer(bool forRead)
        {
            if (!forRead)
            {
                internalStream.WriteFlush();
            }
        }

        public void WriteFlush()
        {
            internalStream.WriteFlush();
        }

        #endregion

    }
}
