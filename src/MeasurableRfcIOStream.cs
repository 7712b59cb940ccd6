using System;
using System.Diagnostics;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Performance measurement of stream.
    /// </summary>
    internal partial class MeasurableRfcIOStream : IAsyncRfcIOStreamExtended
    {
        /// <summary>
        /// Internal stream.
        /// </summary>
        private readonly IAsyncRfcIOStreamExtended internalStream;

        /// <summary>
        /// Stopwatch for measurement.
        /// </summary>
        private readonly Stopwatch stopwatch = new Stopwatch();

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="internalStream">Stream for performance measurement.</param>
        public MeasurableRfcIOStream(IAsyncRfcIOStreamExtended internalStream)
        {
            // All timing and byte counts cover only the calls that go through this wrapper.
            this.internalStream = internalStream;
        }

        /// <summary>
        /// Close stream with trace information.
        /// </summary>
        public void Close()
        {
            if (RfcUtilities.IsTraceOn(RfcTracing.TraceTime))
            {
                RfcTrace.WriteText("MeasurableRfcIOStream.Close() - ReceivingTime: {0}ms, SendingTime: {1}ms, TotalReceivedBytes: {2}, TotalSentBytes: {3}", this.ReceivingTime, this.SendingTime, this.TotalReceivedBytes, this.TotalSentBytes);
            }

            this.internalStream.Close();
        }

        /// <summary>
        /// Receive time for performance measurement.
        /// </summary>
        internal ulong ReceivingTime { get; set; }

        /// <summary>
        /// Send time for performance measurement.
        /// </summary>
        internal ulong SendingTime { get; set; }

        /// <summary>
        /// Total received bytes for performance measurement.
        /// </summary>
        internal ulong TotalReceivedBytes { get; set; }

        /// <summary>
        /// Total sent bytes for performance measurement.
        /// </summary>
        internal ulong TotalSentBytes { get; set; }

        /// <summary>
        /// Reset performance counters.
        /// </summary>
        internal void ResetRfcPerformanceCounters()
        {
            // The previous totals are traced before zeroing, so values from before the reset
            // remain visible in the trace.
            if (RfcUtilities.IsTraceOn(RfcTracing.TraceTime))
            {
                RfcTrace.WriteText("MeasurableRfcIOStream.ResetRfcPerformanceCounters() - Previous ReceivingTime: {0}ms, SendingTime: {1}ms, TotalReceivedBytes: {2}, TotalSentBytes: {3}", this.ReceivingTime, this.SendingTime, this.TotalReceivedBytes, this.TotalSentBytes);
            }

            this.SendingTime = this.ReceivingTime = 0;
            this.TotalSentBytes = this.TotalReceivedBytes = 0;
        }

        /// <summary>
        /// Write a byte.
        /// </summary>
        /// <param name="value">Value to write.</param>
        public void WriteByte(byte value)
        {
            // Restart zeroes the stopwatch, so each call adds only its own duration.
            // ElapsedMilliseconds truncates: 1000 writes of 0.4 ms each add 0 ms to SendingTime.
            this.stopwatch.Restart();
            this.internalStream.WriteByte(value);
            this.stopwatch.Stop();
            this.SendingTime += (ulong)this.stopwatch.ElapsedMilliseconds;
            ++this.TotalSentBytes;
        }

        /// <summary>
        /// Read a block.
        /// </summary>
        /// <param name="buffer">Buffer to read.</param>
        /// <param name="offset">Offset of buffer.</param>
        /// <param name="count">Count to read.</param>
        /// <returns>Read count.</returns>
        public int Read(byte[] buffer, int offset, int count)
        {
            bool logReadOperation = RfcUtilities.IsTraceOn(RfcTracing.TraceTime);
            if (logReadOperation)
            {
                RfcTrace.WriteText("MeasurableRfcIOStream.Read() requested {0} bytes", count);
            }

            this.stopwatch.Restart();
            int result = this.internalStream.Read(buffer, offset, count);
            this.stopwatch.Stop();
            // The time is added even when the read returns 0 bytes, so waiting time with no data
            // is still counted.
            this.ReceivingTime += (ulong)this.stopwatch.ElapsedMilliseconds;
            this.TotalReceivedBytes += (ulong)result;

            if (logReadOperation)
            {
                RfcTrace.WriteText("MeasurableRfcIOStream.Read() received {0} bytes in {1}ms", result, this.stopwatch.ElapsedMilliseconds);
            }

            return result;
        }

        /// <summary>
        /// Read a byte.
        /// </summary>
        /// <returns>Read value.</returns>
        public int ReadByte()
        {
            this.stopwatch.Restart();
            int result = this.internalStream.ReadByte();
            this.stopwatch.Stop();
            this.ReceivingTime += (ulong)this.stopwatch.ElapsedMilliseconds;
            ++this.TotalReceivedBytes;

            return result;
        }

        /// <summary>
        /// Read a byte non-blocking way.
        /// </summary>
        /// <returns>Read value.</returns>
        public int ReadByteNonBlocking()
        {
            this.stopwatch.Restart();
            // A negative result means no byte, so it is timed but not counted.
            int result = this.internalStream.ReadByteNonBlocking();
            this.stopwatch.Stop();
            this.ReceivingTime += (ulong)this.stopwatch.ElapsedMilliseconds;
            if (result >= 0)
            {
                ++this.TotalReceivedBytes;
            }

            return result;
        }

        /// <summary>
        /// Begin read in asynchronous way.
        /// </summary>
        /// <param name="buffer">Buffer to read.</param>
        /// <param name="offset">Offset of buffer.</param>
        /// <param name="size">Size of buffer.</param>
        /// <param name="callback">Callback function.</param>
        /// <param name="state">State to pass.</param>
        /// <returns>Asynchronous result.</returns>
        public IAsyncResult BeginRead(byte[] buffer, int offset, int size, AsyncCallback callback, object state)
        {
            // BeginRead is not timed. Only the time spent inside EndRead is added to
            // ReceivingTime.
            return this.internalStream.BeginRead(buffer, offset, size, callback, state);
        }

        /// <summary>
        /// Begin write in asynchronous way.
        /// </summary>
        /// <param name="buffer">Buffer to write.</param>
        /// <param name="offset">Offset of buffer.</param>
        /// <param name="size">Size of buffer.</param>
        /// <param name="callback">Callback function.</param>
        /// <param name="state">State to pass.</param>
        /// <returns>Asynchronous result.</returns>
        public IAsyncResult BeginWrite(byte[] buffer, int offset, int size, AsyncCallback callback, object state)
        {
            // Asynchronous writes are counted in neither SendingTime nor TotalSentBytes.
            return this.internalStream.BeginWrite(buffer, offset, size, callback, state);
        }

        /// <summary>
        /// End read in asynchronous way.
        /// </summary>
        /// <param name="asyncResult">Asynchronous result.</param>
        /// <returns>Reading count.</returns>
        public int EndRead(IAsyncResult asyncResult)
        {
            // EndRead is timed and its byte count added, while BeginRead was not. The figures
            // therefore include waiting for completion, not the time spent issuing the read.
            this.stopwatch.Restart();
            int result = this.internalStream.EndRead(asyncResult);
            this.stopwatch.Stop();
            this.ReceivingTime += (ulong)this.stopwatch.ElapsedMilliseconds;
            if (result >= 0)
            {
                this.TotalReceivedBytes += (ulong)result;
            }

            return result;
        }

        /// <summary>
        /// End write in asynchronous way.
        /// </summary>
        /// <param name="asyncResult">Asynchronous result.</param>
        public void EndWrite(IAsyncResult asyncResult)
        {
            this.internalStream.EndWrite(asyncResult);
        }

        /// <summary>
        /// Checks if the stream is closed.
        /// </summary>
        /// <returns>True if the stream is closed.</returns>
        public bool IsClosed()
        {
            return this.internalStream.IsClosed();
        }

        /// <summary>
        /// Read from the stream.
        /// </summary>
        /// <param name="buffer">The buffer into which the data should be read.</param>
        /// <param name="count">Count to read.</param>
        /// <returns>Read count.</returns>
        public unsafe int Read(byte* buffer, int count)
        {
            // Data is read into a fresh managed array. All count bytes are then copied to the
            // pointer, so positions past the returned length receive zeros.
            byte[] lBufferCopy = new byte[count];
            int result = this.Read(lBufferCopy, count);

            // With a null pointer the data is discarded, but it is still counted in
            // TotalReceivedBytes.
            if (buffer != null)
            {
                System.Runtime.InteropServices.Marshal.Copy(lBufferCopy, 0, (IntPtr)buffer, count);
            }

            return result;
        }

        /// <summary>
        /// Read from the stream.
        /// </summary>
        /// <param name="buffer">The buffer into which the data should be read.</param>
        /// <param name="count">Count to read.</param>
        /// <returns>Read count.</returns>
        public int Read(byte[] buffer, int count)
        {
            return this.Read(buffer, 0, count);
        }

        /// <summary>
        /// Write to the stream.
        /// </summary>
        /// <param name="buffer">The buffer from which the data should be taken.</param>
        /// <param name="count">Count to write.</param>
        public void Write(byte[] buffer, int count)
        {
            bool logWriteOperation = RfcUtilities.IsTraceOn(RfcTracing.TraceTime);
            if (logWriteOperation)
            {
                RfcTrace.WriteText("MeasurableRfcIOStream.Write() sending {0} bytes", count);
            }

            this.stopwatch.Restart();
            this.internalStream.Write(buffer, count);
            this.stopwatch.Stop();
            this.SendingTime += (ulong)this.stopwatch.ElapsedMilliseconds;
            // The requested count is added, since the inner Write returns no count.
            this.TotalSentBytes += (ulong)count;

            if (logWriteOperation)
            {
                RfcTrace.WriteText("MeasurableRfcIOStream.Write() sent {0} bytes in {1}ms", count, this.stopwatch.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// Resets the internal buffers.
        /// </summary>
        /// <param name="forRead">Reset for reading.</param>
        public void ResetBuffer(bool forRead)
        {
            // A read reset does nothing here. A write reset pushes pending output through
            // WriteFlush.
            if (!forRead)
            {
                this.internalStream.WriteFlush();
            }
        }

        /// <summary>
        /// Ensures that all the remaining outgoing data has been written to the wire before processing continues.
        /// </summary>
        public void WriteFlush()
        {
            this.internalStream.WriteFlush();
        }
    }
}
