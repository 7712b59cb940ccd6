/*
 * CpicDriver adapts one CpicConnection, created in the constructor with the owning RfcConnection
 * and cancel manager, to the abstract channel driver, and most members just forward to it. Accept
 * and ReListen carry the real logic. Accept waits for an incoming conversation and its first data
 * in bounded timeout loops, and handles pings and ended conversations by re-listening,
 * re-accepting or closing. A static timer shared by every instance periodically refreshes logon
 * groups through CpicConnection and asks the connection pool to drop connections to application
 * server hosts that were lost. The timer interval starts from configuration and can be changed at
 * run time through LogonGroupCheckInterval.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;

using SAP.Middleware.Connector.CpicLib;
using Trace = System.Diagnostics.Trace;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Wrapper on CPIC API.
    /// </summary>
    internal class CpicDriver : RfcAbstractChannelDriver, IRfcTracable
    {
        /// <summary>
        /// Read by the static constructor and by the LogonGroupCheckInterval setter, and used as
        /// both the due time and the period of the timer.
        /// </summary>
        private static TimeSpan logonGroupCheckInterval = TimeSpan.FromSeconds(GeneralConfiguration.LogonGroupCheckInterval);
        /// <summary>
        /// Created once in the static constructor and later retimed only through Change, so one
        /// timer serves the whole process.
        /// </summary>
        private static readonly Timer logonGroupCheckTimer;

        static CpicDriver()
        {
            // Runs before the timer is created, so it always precedes the first UpdateLogonGroups
            // callback.
            LgSynchronizer.SetLgTimeout();
            // The callback runs on a thread-pool thread, first after one interval and then once
            // per interval: with an interval of 120 seconds, checks run at 120 s, 240 s, and so
            // on.
            logonGroupCheckTimer = new Timer(UpdateLogonGroups, null, logonGroupCheckInterval, logonGroupCheckInterval);
            // With tracing on, only the plain message is written; the warning about an interval
            // under 60 seconds is logged only when tracing is off.
            if (RfcTrace.DefaultTraceLevel > 0)
            {
                RfcTrace.WriteText("Logon group check timer started with due time and period {0}", logonGroupCheckInterval.ToString());
            }
            else if (logonGroupCheckInterval.TotalSeconds < 60)
            {
                RfcTrace.LogWarning("Logon group check timer started with due time and period {0}sec, which is less than the recommended minimum of 60 seconds", logonGroupCheckInterval.TotalSeconds);
            }
        }

        /// <summary>
        /// The RFC connection this channel driver serves for
        /// </summary>
        private readonly RfcConnection conn;

        private readonly CpicConnection cpicConn;

        public CpicDriver(RfcConnection conn, RfcCancelManager cancelManager, RfcProgramType type)
            : base(type)
        {
            // conn is assigned before it is passed on, so the field and the CpicConnection refer
            // to the same RfcConnection.
            cpicConn = new CpicConnection(this.conn = conn, cancelManager, type);
        }

        /// <summary>
        /// Accept treats an empty conversation ID as meaning that no conversation has been accepted
        /// yet.
        /// </summary>
        internal override string ConversationID => cpicConn == null ? "" : cpicConn.ConversationID;

        internal CpicConnection CpicConn => cpicConn;


        /// <summary>
        /// Write-only; an unchanged value returns early and leaves the running timer untouched.
        /// </summary>
        internal static TimeSpan LogonGroupCheckInterval
        {
            set
            {
                // Don't bother if the new value is the same as the current value.
                if (logonGroupCheckInterval.Equals(value))
                    return;

                logonGroupCheckInterval = value;
                // The new value becomes both due time and period, so the next check comes one full
                // new interval after the change, not at the old schedule.
                logonGroupCheckTimer.Change(logonGroupCheckInterval, logonGroupCheckInterval);
                if (RfcTrace.DefaultTraceLevel > 0)
                {
                    RfcTrace.WriteText("Logon group check interval changed to {0}", logonGroupCheckInterval.ToString());
                }
                else if (value.TotalSeconds < 60)
                {
                    RfcTrace.LogWarning("Logon group check interval changed to {0}sec, which is less than the recommended minimum of 60 seconds", value.TotalSeconds);
                }
            }
        }

        /// <summary>
        /// Queries SAP Message Server for logon groups changes
        /// and in case of lost AS hosts closes connections that refer to them.
        /// </summary>
        private static void UpdateLogonGroups(object state)
        {
            // Returns early so that no Message Server query is made while no logon group is
            // registered.
            if (CpicConnection.LogonGroupsCount() == 0)
                return; // no registered Logon Groups -- nothing to do

            try
            {
                // A null result means no host was lost; otherwise each key holds '|'-separated
                // system parameters and each value lists the lost hosts for that key.
                Dictionary<string, List<string>> removed = CpicConnection.UpdateLogonGroups();
                if (removed != null)
                {
                    foreach (string AsParams in removed.Keys)
                    {
                        // The first three fields of the key identify the system, and the pool uses
                        // them to find the connections to close.
                        var pr = AsParams.Split('|');
                        if (RfcTrace.DefaultTraceLevel > 0)
                        {
                            RfcTrace.WriteText("{0}:{1} {2} lost the following AS hosts: {3}", pr[0], pr[1], pr[2], RfcUtilities.ListToString(removed[AsParams]));
                        }

                        RfcConnectionPool.RemoveConnectionsWithoutAS(pr[0], pr[1], pr[2], removed[AsParams]);
                    }
                }

                if (RfcTrace.DefaultTraceLevel > 0)
                {
                    if (removed == null)
                    {
                        RfcTrace.WriteText("Logon groups updated -- no AS hosts removed");
                    }
                    string CurrentNetLgState = CpicConnection.LogonGroupsToString();
                    if (!String.IsNullOrEmpty(CurrentNetLgState))
                    {
                        RfcTrace.WriteText("Logon groups:\n{0}", CurrentNetLgState);
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure is logged and swallowed, so an exception does not escape the timer
                // callback; the next tick simply tries again.
                RfcTrace.LogError("Updating logon groups failed", e);
            }
        }

        /// <summary>
        /// Returns an RFC_RC as int: OK when data arrived, RETRY after a ping or when the
        /// conversation was re-accepted, and CLOSED when the server closed the connection.
        /// </summary>
        public override int Accept(int timeout)
        {
            bool trace = RfcUtilities.IsTraceOn(conn.TraceLevel, RfcTracing.Common);
            if (trace)
            {
                RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod(), timeout);
            }

            try
            {
                var rc = RFC_RC.RETRY;
                var cm_rc = CPIC_CM.CM_OK;

                int count = 0;
                // The wait for a conversation runs only when a handle exists and no conversation
                // is open yet; otherwise cm_rc stays CM_OK and the code goes straight to receiving
                // data.
                if (Handle != 0 && string.IsNullOrEmpty(ConversationID))
                {
                    do
                    {
                        if (trace && count == 1)
                        {
                            RfcTrace.WriteText("TIMEOUT/RETRY during Accept. Further consecutive TIMEOUT/RETRY occurrences will not be logged.");
                        }

                        // The native int result is cast unchecked into the CPIC_CM enum.
                        cm_rc = unchecked((CPIC_CM)cpicConn.Accept(timeout));
                        if (CPIC_CM.CM_TIMEOUT != cm_rc)
                        {
                            break;
                        }

                    } while (++count <= 100);

                    // count exceeds 100 only after 101 consecutive timeouts, so the message reads
                    // "Accept timed out 101 times in a row".
                    if (count > 100)
                    {
                        throw new RfcCommunicationException(
                            cm_rc,
                            string.Format("Accept timed out {0} times in a row", count),
                            RfcBaseException.NCO_ERROR_TIMEOUT
                            );
                    }

                    if (trace)
                    {
                        if (count > 0)
                        {
                            RfcTrace.WriteText("TIMEOUT/RETRY loop exited after {0} iteration{1}", count, count == 1 ? string.Empty : "s");
                        }

                        // A ping leaves cm_rc non-zero, so the receive step is skipped and Accept
                        // returns RETRY.
                        if (CPIC_CM.CM_PING == cm_rc)
                        {
                            RfcTrace.WriteText("PING during Accept");
                        }
                    }
                }

                // In case there are no errors and a new connection has been established - read the data on it.
                if (cm_rc == 0)
                {
                    try
                    {
                        // The receive loop keeps its own count of timeouts, separate from the
                        // accept loop.
                        count = 0;
                        do
                        {
                            if (trace && count == 1)
                            {
                                RfcTrace.WriteText("TIMEOUT/RETRY during CpicReceive. Further consecutive TIMEOUT/RETRY occurrences will not be logged.");
                            }

                            unsafe
                            {
                                // CpicReceive reports its status by writing into cm_rc through the
                                // pointer.
                                cpicConn.CpicReceive((int*)&cm_rc);
                            }

                            if (CPIC_CM.CM_OK == cm_rc)
                            {
                                rc = RFC_RC.OK;
                                break;
                            }
                            else if (CPIC_CM.CM_PING == cm_rc)
                            {
                                // With no handle left, the ping is ignored and Accept returns
                                // RETRY without re-listening.
                                if (Handle == 0)
                                {
                                    break;
                                }

                                // A stateful server context keeps its session and re-listens on
                                // the same conversation; any other context gets a fresh accept.
                                if (conn != null && conn.RFCServerContext != null && conn.RFCServerContext.Stateful)
                                {
                                    cpicConn.ReListenNonBlocking(conn);
                                }
                                else
                                {
                                    CpicConn.ReAccept();
                                }

                                break;
                            }
                            else if (CPIC_CM.CM_TIMEOUT != cm_rc)
                            {
                                // Any status other than OK, PING or TIMEOUT is treated as a
                                // protocol error.
                                throw new RfcCommunicationException(cm_rc, "illegal return code", RfcBaseException.NCO_ERROR_INVALID_STATE);
                            }
                        } while (RFC_RC.RETRY == rc && ++count <= 100);

                        // As in the accept loop, this is reached only after 101 consecutive
                        // timeouts.
                        if (count > 100)
                        {
                            throw new RfcCommunicationException(cm_rc, string.Format("no data received after {0} attempts", count), RfcBaseException.NCO_ERROR_TIMEOUT);
                        }

                        if (trace && count > 0)
                        {
                            RfcTrace.WriteText("TIMEOUT/RETRY loop exited after {0} iteration{1}", count, count == 1 ? string.Empty : "s");
                        }
                    }
                    catch (RfcCommunicationException ex)
                    {
                        // A breakpoint or an end of pings finishes the conversation but not the
                        // driver: with a handle, the server context is reset and a new accept
                        // starts while rc stays RETRY; without one, the server closes the
                        // connection and the result is CLOSED.
                        if (CPIC_CM.CM_BREAK_POINT == ex.CpicErrorCode || CPIC_CM.CM_NO_MORE_PING == ex.CpicErrorCode)
                        {
                            if (Handle != 0)
                            {
                                conn.ResetNCOServerContext();
                                cpicConn.ReAccept();
                            }
                            else
                            {
                                conn.RFCServer.CloseConnection(conn);
                                rc = RFC_RC.CLOSED;
                            }
                        }
                        else
                        {
                            throw;
                        }
                    }
                }

                if (trace)
                {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), Convert.ToString(rc));
                }

                return (int)rc;
            }
            catch (Exception e)
            {
                if (trace)
                {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                }

                // A bare throw keeps the original stack trace after the trace records the failure.
                throw;
            }
        }

        /// <summary>
        /// Reads through a temporary managed array and then copies count bytes to the native
        /// buffer; with a null buffer, the data is read and discarded.
        /// </summary>
        public override unsafe int Read(byte* buffer, int count)
        {
            byte[] data = new byte[count];
            int rc = Read(data, count);
            if (buffer != null)
            {
                Marshal.Copy(data, 0, new IntPtr(buffer), count);
            }
            return rc;
        }

        /// <summary>
        /// connBase is expected to be an RfcConnection. A stateful session is passivated before
        /// re-listening, and a stateless one has its server context reset before re-accepting; with
        /// no handle, the result stays 0.
        /// </summary>
        public override int ReListen(RfcConnectionBase connBase)
        {
            var realConn = connBase as RfcConnection;
            int rc = 0;
            if (realConn.RFCServerContext != null && realConn.RFCServerContext.Stateful)
            {
                RfcSessionManager.SessionProvider.PassivateSession(realConn.RFCServerContext.sessionID);

                if (realConn.Handle != 0) { rc = cpicConn.ReListen(realConn); }
            }
            else
            {
                realConn.ResetNCOServerContext();

                if (realConn.Handle != 0) { rc = cpicConn.ReAccept(); }
            }
            return rc;
        }

        public override unsafe void Write(byte* buffer, int count)
        {
            byte[] data = new byte[count];
            // The native bytes are copied into a managed array because CpicConnection.Write takes
            // a byte array.
            Marshal.Copy(new IntPtr(buffer), data, 0, count);
            cpicConn.Write(data, count);
        }

        public override void Close()
        {
            cpicConn.Close();
        }

        public override void ConnectAsClient(Dictionary<string, string> options, bool forRepository)
        {
            cpicConn.ConnectAsClient(options, forRepository);
        }

        public override void ConnectAsServer(string[] args)
        {
            cpicConn.ConnectAsServer(args);
        }

        public override void RegisterAsServer(Dictionary<string, string> options)
        {
            cpicConn.RegisterAsServer(options);
        }

        public override int ReAccept()
        {
            return cpicConn.ReAccept();
        }

        public override int Read(byte[] buffer, int count)
        {
            // Reads into the buffer starting at offset 0.
            return Read(buffer, 0, count);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return cpicConn.Read(buffer, offset, count);
        }

        public override void ReadFlush()
        {
            cpicConn.CpicReceiveFlush();
        }

        public override void ResetBuffer(bool forRead)
        {
            cpicConn.ResetBuffer(forRead);
        }

        public override void Write(byte[] buffer, int count)
        {
            cpicConn.Write(buffer, count);
        }

        public override void WriteFlush()
        {
            cpicConn.WriteFlush();
        }

        #region IRfcTracable Members

        public void WriteTo(RfcTrace trace)
        {
            cpicConn.WriteTo(trace);
        }

        #endregion IRfcTracable Members

        #region Unused Methods

        /// <summary>
        /// The driver supports block reads and writes only, so single-byte operations throw.
        /// </summary>
        public override void WriteByte(byte b)
        {
            throw new NotSupportedException();
        }

        public override int ReadByte()
        {
            throw new NotSupportedException();
        }

        #endregion Unused Methods

        #region Attributes

        internal override bool IsSncOn => cpicConn.IsSncOn;

        internal override string SncPartnerName => cpicConn.SncPartnerName;

        internal override byte[] SncPartnerKey => cpicConn.SncPartnerKey;

        internal override int Handle => cpicConn.Handle;

        internal override bool ReadFlushed => cpicConn.ReadFlushed;

        /// <summary>
        /// The performance counters of the CPIC connection are cast to ulong to match the base
        /// class.
        /// </summary>
        internal override ulong ReceivingTime => (ulong)cpicConn.ReceivingTime;

        internal override ulong SendingTime => (ulong)cpicConn.SendingTime;

        internal override ulong TotalReceivedBytes => cpicConn.TotalReceivedBytes;

        internal override ulong TotalSentBytes => cpicConn.TotalSentBytes;

        #endregion Attributes

        internal override void ResetRfcPerformanceCounters()
        {
            cpicConn.ResetRfcPerformanceCounters();
        }
    }
}
