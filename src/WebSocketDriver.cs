/*
 * Layers WebSocket framing over another channel driver. Reads are decoded one frame at a time by a
 * WebSocketHelper built around this object. Flushes, buffer resets, identifiers and traffic
 * counters pass straight to the wrapped driver. Reads, flushes and Close serialize on
 * ioStreamMutex, and state changes serialize on stateMutex and are mirrored into the wrapped
 * driver. Subclasses supply the close and pong handling that the helper calls back into.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
namespace SAP.Middleware.Connector
{
	internal abstract class WebSocketDriver : RfcAbstractChannelDriver
	{
		public const string WS_URL_PATH = "/sap/bc/rfc";

		/// <summary>
		/// Holds this instance, so the helper's calls to State, SendClose, SendPong and HandlePong
		/// reach the concrete subclass.
		/// </summary>
		internal readonly WebSocketHelper wsh;
		internal readonly RfcAbstractChannelDriver channelDriver;

		/// <summary>
		/// Shared lock for Read, ReadFlush, WriteFlush and Close, so only one of them uses the
		/// wrapped stream at a time.
		/// </summary>
		internal readonly Mutex ioStreamMutex = new Mutex("IO mutex");
		private readonly Mutex stateMutex = new Mutex("state mutex");

		public WebSocketDriver(RfcAbstractChannelDriver driver, RfcProgramType type, RfcControl control) : base(type)
		{
			this.wsh = new WebSocketHelper(this, control);
			this.channelDriver = driver;
		}

		/// <summary>
		/// Decodes into a temporary array, then copies count bytes to the native buffer. With a
		/// null pointer the frame is still consumed but its bytes are dropped. Ping and pong frames
		/// return 0.
		/// </summary>
		public override unsafe int Read(byte* buffer, int count)
		{
			byte[] barr = new byte[count];
			int read = this.Read(barr, count);
			if (null != buffer)
			{
				Marshal.Copy(barr, 0, (IntPtr)buffer, count);
			}
			return read;
		}

		/// <summary>
		/// The helper reads one whole frame sized against buffer.Length rather than count. With
		/// TIMING tracing, the lock wait is bracketed by request, begin and end entries, as in the
		/// methods below.
		/// </summary>
		public override int Read(byte[] buffer, int count)
		{
			int bytes_read = 0;
			if (RfcUtilities.IsTraceOn(RfcTracing.TIMING))
			{
				RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), ioStreamMutex);
			}
			lock (ioStreamMutex)
			{
				if (RfcUtilities.IsTraceOn(RfcTracing.TIMING))
				{
					RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), ioStreamMutex);
				}
				try
				{
					wsh.InternalRead(buffer, ref bytes_read);
					return bytes_read;
				}
				finally
				{
					if (RfcUtilities.IsTraceOn(RfcTracing.TIMING))
					{
						RfcTrace.EndLockingEntry();
					}
				}
			}
		}

		public override void ReadFlush()
		{
			if (RfcUtilities.IsTraceOn(RfcTracing.TIMING))
			{
				RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), ioStreamMutex);
			}
			lock (ioStreamMutex)
			{
				if (RfcUtilities.IsTraceOn(RfcTracing.TIMING))
				{
					RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), ioStreamMutex);
				}
				try
				{
					channelDriver.ReadFlush();
				}
				finally
				{
					if (RfcUtilities.IsTraceOn(RfcTracing.TIMING))
					{
						RfcTrace.EndLockingEntry();
					}
				}
			}
		}

		public override void ResetBuffer(bool forRead)
		{
			channelDriver.ResetBuffer(forRead);
		}

		public override void WriteFlush()
		{
			if (RfcUtilities.IsTraceOn(RfcTracing.TIMING))
			{
				RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), ioStreamMutex);
			}
			lock (ioStreamMutex)
			{
				if (RfcUtilities.IsTraceOn(RfcTracing.TIMING))
				{
					RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), ioStreamMutex);
				}
				try
				{
					channelDriver.WriteFlush();
				}
				finally
				{
					if (RfcUtilities.IsTraceOn(RfcTracing.TIMING))
					{
						RfcTrace.EndLockingEntry();
					}
				}
			}
		}

		/// <summary>
		/// Holding ioStreamMutex makes the close handshake wait for any read in progress on the
		/// same stream.
		/// </summary>
		public override void Close()
		{
			if (RfcUtilities.IsTraceOn(RfcTracing.TIMING))
			{
				RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), ioStreamMutex);
			}
			lock (ioStreamMutex)
			{
				if (RfcUtilities.IsTraceOn(RfcTracing.TIMING))
				{
					RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), ioStreamMutex);
				}
				try
				{
					wsh.CloseWS();
				}
				finally
				{
					if (RfcUtilities.IsTraceOn(RfcTracing.TIMING))
					{
						RfcTrace.EndLockingEntry();
					}
				}
			}
		}

		internal override string ConversationID
		{
			get
			{
				return channelDriver.ConversationID;
			}
		}

		internal override int Handle
		{
			get
			{
				return channelDriver.Handle;
			}
		}

		internal override bool ReadFlushed
		{
			get
			{
				return channelDriver.ReadFlushed;
			}
		}

		internal override ulong ReceivingTime
		{
			get
			{
				return channelDriver.ReceivingTime;
			}
		}

		internal override ulong SendingTime
		{
			get
			{
				return channelDriver.SendingTime;
			}
		}

		internal override ulong TotalReceivedBytes
		{
			get
			{
				return channelDriver.TotalReceivedBytes;
			}
		}

		internal override ulong TotalSentBytes
		{
			get
			{
				return channelDriver.TotalSentBytes;
			}
		}

		internal override void ResetRfcPerformanceCounters()
		{
			channelDriver.ResetRfcPerformanceCounters();
		}

		/// <summary>
		/// Only the setter is overridden. It sets this driver and the wrapped driver together under
		/// stateMutex, so concurrent assignments cannot leave the two out of step.
		/// </summary>
		internal override InternalState State
		{
			set
			{
				if (RfcUtilities.IsTraceOn(RfcTracing.TIMING))
				{
					RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), stateMutex);
				}
				lock (stateMutex)
				{
					if (RfcUtilities.IsTraceOn(RfcTracing.TIMING))
					{
						RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), stateMutex);
					}
					try
					{
						base.State = value;
						channelDriver.State = value;
					}
					finally
					{
						if (RfcUtilities.IsTraceOn(RfcTracing.TIMING))
						{
							RfcTrace.EndLockingEntry();
						}
					}
				}
			}
		}

		/// <summary>
		/// The helper calls SendClose and HandleCloseResponse from its close paths, SendPong for a
		/// received ping, and HandlePong for a pong, where false makes it close the connection.
		/// </summary>
		internal abstract void SendClose();
		
		internal abstract void HandleCloseResponse();
		
		internal abstract void SendPong(byte[] buffer);
		
		internal abstract bool HandlePong(byte[] recBuffer);
	}
}
