/*
 * Records figures for one remote call, and keeps running averages over many calls. Internal code
 * fills RfcCallStatistics through its internal setters, and callers read it through the public
 * getters. Its ToString joins the time fields with an "ms" suffix, then the two byte counts, then
 * the exception's type name and message when one was recorded. RfcPerformanceCounters folds each
 * reported call into averages of response time, received bytes and sent bytes, under a lock on the
 * instance. Its properties round those averages to whole numbers when read.
 */
using System;
using System.Text;
using System.Reflection;

#pragma warning disable 1591


namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Every field stays at its default, zero or null, until internal code sets it, because the
    /// public API can only read these values.
    /// </summary>
    public class RfcCallStatistics
    {
        private ulong bytesSent;
        private ulong bytesReceived;
        private long serializationTime;
        private long deserializationTime;
        private long sendingTime;
        private long receivingTime;
        private long fctExecutionTime;
        /// <summary>
        /// This is null when the call ended without an exception, and ToString checks for that
        /// before adding the exception part.
        /// </summary>
        private Exception exceptionThrown;

        internal RfcCallStatistics()
        {

        }

        public ulong BytesSent
        {
            get { return bytesSent; }
            internal set { bytesSent = value; }
        }

        public ulong BytesReceived
        {
            get { return bytesReceived; }
            internal set { bytesReceived = value; }
        }

        public long SerializationTime
        {
            get { return serializationTime; }
            internal set { serializationTime = value; }
        }

        public long DeserializationTime
        {
            get { return deserializationTime; }
            internal set { deserializationTime = value; }
        }

        public long SendingTime
        {
            get { return sendingTime; }
            internal set { sendingTime = value; }
        }

        public long ReceivingTime
        {
            get { return receivingTime; }
            internal set { receivingTime = value; }
        }

        public long FunctionExecutionTime
        {
            get { return fctExecutionTime; }
            internal set { fctExecutionTime = value; }
        }

        public Exception ExceptionThrown
        {
            get { return exceptionThrown; }
            internal set { exceptionThrown = value; }
        }

        public override String ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Serialization Time: ");
            sb.Append(serializationTime);
            sb.Append("ms, Deserialization Time: ");
            sb.Append(deserializationTime);
            sb.Append("ms, CMSEND: ");
            sb.Append(sendingTime);
            sb.Append("ms, CMRCV: ");
            sb.Append(receivingTime);
            sb.Append("ms, Function Execution Time: ");
            sb.Append(fctExecutionTime);
            sb.Append("ms, Bytes Sent: ");
            sb.Append(bytesSent);
            sb.Append(", Bytes Received: ");
            sb.Append(bytesReceived);
            if(exceptionThrown!=null)
            {
                sb.Append(exceptionThrown.GetType().Name);
                sb.Append(':');
                sb.Append(' ');
                // A null or empty message is shown as "<no message>", so the type name is never
                // followed by a bare colon.
                sb.Append(String.IsNullOrEmpty(exceptionThrown.Message) ? "<no message>" : exceptionThrown.Message);
            }
            return sb.ToString();
        }
    }

    internal class RfcPerformanceCounters
    {
        #region MEMBERS
        /// <summary>
        /// The averages are kept as double so that fractions carry over from one update to the
        /// next; they are rounded only when a property reads them.
        /// </summary>
        private double avgResponsetime;
        private double avgReceivedBytes;
        private double avgSetBytes;
        private long totalCount;
        #endregion MEMBERS

        #region METHODS
        /// <summary>
        /// Each call recomputes every mean as (old mean × count + new value) / (count + 1), and
        /// only then raises the count. For example, a mean of 100 over 2 calls and a responseTime
        /// of 130 give (200 + 130) / 3 = 110, and the count becomes 3. The first call, with count
        /// 0, sets each mean to the value itself.
        /// </summary>
        internal void Update(long responseTime, long receivedBytes, long sentBytes)
        {
            if (RfcUtilities.IsTraceOn(RfcTracing.PERFORMANCECOUNTERS))
                RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), this);
            // The lock makes the three averages and the count change together, so two concurrent
            // updates cannot both weight by the same old count. The trace calls around it mark
            // when the lock is requested, held and released.
            lock (this)
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.PERFORMANCECOUNTERS))
                    RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), this);
                // Calculate new average responsetime
                avgResponsetime = ((avgResponsetime * totalCount) + responseTime) / ((double)(totalCount + 1));
                avgReceivedBytes = ((avgReceivedBytes * totalCount) + receivedBytes) / ((double)(totalCount + 1));
                avgSetBytes = ((avgSetBytes * totalCount) + sentBytes) / ((double)(totalCount + 1));

                // Adapt request counter
                totalCount++;

                if (RfcUtilities.IsTraceOn(RfcTracing.PERFORMANCECOUNTERS))
                    RfcTrace.EndLockingEntry();
            }
        }
        #endregion METHODS

        #region PROPERTIES

        internal long AverageResponseTime
        {
            get
            {
                // Math.Round with no mode rounds halves to the even neighbour, so 2.5 gives 2 and
                // 3.5 gives 4. This getter reads the field without taking the lock.
                return Convert.ToInt64(Math.Round(avgResponsetime));
            }
        }

        internal long AverageReceivedBytes
        {
            get
            {
                return Convert.ToInt64(Math.Round(avgReceivedBytes));
            }
        }

        internal long AverageSentBytes
        {
            get
            {
                return Convert.ToInt64(Math.Round(avgSetBytes));
            }
        }

        /// <summary>
        /// This is the number of calls folded into the averages so far, and it is the weight Update
        /// gives the old mean.
        /// </summary>
        internal long TotalCount
        {
            get
            {
                return totalCount;
            }
        }
        #endregion PROPERTIES
    }
}
