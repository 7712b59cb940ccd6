/*
 * Implements WebSocket framing for WebSocketDriver. Each InternalRead call decodes one incoming
 * frame: it answers pings, checks pongs, and treats a close frame as the end of the connection.
 * The class also runs the local side of the close handshake. For the HTTP upgrade it holds header
 * constants, the accept hash, the proprietary header block, header-line lookup and end-of-header
 * detection. The mask key from a frame header is stored in currentMask and consumed by MaskData,
 * so ReadIfMasked must run before any unmasking of that frame.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using System.Reflection;
using SAP.Middleware.Connector.CpicLib;

namespace SAP.Middleware.Connector
{
	internal class WebSocketHelper
	{
		/// <summary>
		/// Opcodes fill the low four bits of the first frame byte, and the FIN forms add the 128
		/// final-fragment bit. For example, BINARY_FRAME_FIN is 130 (0x82) and CLOSE_FIN is 136
		/// (0x88).
		/// </summary>
		internal const byte CLOSE = 8;
		internal const byte PING = 9;
		internal const byte PONG = 10;
		private const byte BINARY_FRAME = 2;
		internal const byte CLOSE_FIN = 128 | CLOSE;
		internal const byte PING_FIN = 128 | PING;
		internal const byte PONG_FIN = 128 | PONG;
		internal const byte BINARY_FRAME_FIN = 128 | BINARY_FRAME;
		internal const string CRLF = "\r\n";
		internal const string BLANK = " ";
		
		internal const string HEADER_GET = "GET ";
		internal const string HEADER_HTTP = "HTTP/1.1";
		internal const string HEADER_HTTP10 = "HTTP/1.0";
		internal const string HEADER_HTTP10_101 = "HTTP/1.0 101";
		internal const string HEADER_HTTP11_101 = "HTTP/1.1 101";
		internal const string HEADER_HTTP_BLANK = " " + HEADER_HTTP;
		
		internal const string HOST = "Host";
		internal const string HEADER_HOST = HOST + ": ";
		internal const char HEADER_POINTS = ':';
		
		internal const string UPGRADE = "Upgrade";
		internal const string HEADER_UPGRADE = UPGRADE + ": websocket";

		internal const string CONNECTION = "Connection";
		internal const string HEADER_CONNECTION = CONNECTION + ": Upgrade";
		internal const string HEADER_SEC_WEBSOCKET_KEY = "Sec-WebSocket-Key: ";
		/// <summary>
		/// Appended to the key in GenerateSecWebSocketKey before hashing; both peers must use the
		/// same value or the computed strings differ.
		/// </summary>
		private const string WEBSOCKET_ID = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
		internal const string HEADER_SEC_WEBSOCKET_VERSION = "Sec-WebSocket-Version: 13";
		
		internal const string HEADER_RC_OK = "101";
		internal const string HEADER_SEC_WEBSOCKET_ACCECPT = "Sec-WebSocket-Accept: ";
		internal const string HEADER_USER_AGENT = "user-agent: ";
		internal const string HEADER_SEC_WEBSOCKET_PROTOCOL = "Sec-WebSocket-Protocol: rfc.sap.com";
		private const string HEADER_RFC_OPTIONS_DELTA_OFF = "sap-rfc-options: rfc-delta=off";
		private const string HEADER_SAP_RFC_SUBTYPE_SYNC = "sap-rfc-subtype: sync";
		/// <summary>
		/// Built at type initialization as "min-max" from the byte values of the minimum and
		/// maximum RFC types. It cannot be const because number-to-text conversion is not a
		/// compile-time constant.
		/// </summary>
		private static readonly String HEADER_RFCPRO_SUPPVERS = 
			"sap-rfcpro-suppvers: " + (byte)RfcAbstractChannelDriver.theCurMinRfcType + "-" + (byte)RfcAbstractChannelDriver.theCurMaxRfcType;
		private static readonly String HEADER_RFCSER_SUPPVERS = 
			"sap-rfcser-suppvers: " + RfcConstants.sz_ser_version + "-" + RfcConstants.ser_version;
		
		internal const string HEADER_SAP_PASSPORT = "sap-passport: ";
		internal const string HEADER_ICM_LOAD_BALANCE = "saplb: ";

		/// <summary>
		/// Overwritten by each masked frame header, so it always belongs to the most recent frame
		/// read.
		/// </summary>
		internal readonly byte[] currentMask = new byte[4];

		/// <summary>
		/// Values of the 7-bit length field that announce a 2-byte (126) or 8-byte (127) extended
		/// length; 0 to 125 are literal lengths.
		/// </summary>
		internal const byte PAYLOAD_LENGTH_16BIT = 126;
		internal const byte PAYLOAD_LENGTH_64BIT = 127;

		internal static readonly String[] LINE_SEPARATOR_PATTERN = {
				WebSocketHelper.CRLF, // Cr and Lf
				"\n", // Lf alone
				"\r", // Cr alone
				"\u2028", // line separator
				"\u2029", // paragraph separator
				"\u0085" // next line
			};

		internal static readonly byte[] PING_DATA = Encoding.UTF8.GetBytes("PING");

		internal const int minimalUpgradeHandshakeSizeFromServer = 129;

		/// <summary>
		/// Index of the line last matched by either CheckHeaderField method; unchanged when no line
		/// matches.
		/// </summary>
		internal int currentHeaderIndex;

		internal bool sentClose;
		
		internal bool closeSuccessful;

		internal bool closed;
		
		private readonly WebSocketDriver driver;

		internal readonly RfcControl control;

		/// <summary>
		/// When not -1, InternalRead uses this value as the first header byte instead of reading
		/// one, then resets it to -1.
		/// </summary>
		internal int bufferedFinRSVOpcode = -1;

		/// <summary>
		/// Updated in InternalRead's finally block, so failed reads count as activity too.
		/// </summary>
		internal System.DateTime lastIOActivity;

		internal WebSocketHelper(WebSocketDriver driver, RfcControl control)
		{
			this.driver = driver;
			this.control = control;
			this.sentClose = false;
			this.closeSuccessful = false;
			this.closed = false;
		}

		/// <summary>
		/// XORs byte i with currentMask[i % 4], so byte 5 uses currentMask[1]. XOR is its own
		/// inverse, so one call both masks and unmasks the first length bytes.
		/// </summary>
		internal void MaskData(byte[] buffer, int length)
		{
			for (int i = 0; i < length; i++)
			{
				buffer[i] ^= currentMask[i % currentMask.Length];
			}
		}

		/// <summary>
		/// Hashes the UTF-8 bytes of inputKey plus the fixed ID with SHA-1. The 20-byte digest is
		/// Base64-encoded into a 28-character string.
		/// </summary>
		internal static string GenerateSecWebSocketKey(string inputKey)
		{
			return Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(new StringBuilder(52).Append(inputKey + WEBSOCKET_ID).ToString())));
		}

		/// <summary>
		/// Must be the last append, because the final second CRLF ends the header block. The saplb
		/// line is written only when wsAppServerInstance is non-empty.
		/// </summary>
		internal void AddProprietaryHeaderFieldsAndFinishTag(StringBuilder buf)
		{
			if (!string.IsNullOrEmpty(control.wsAppServerInstance))
			{
				buf.Append(HEADER_ICM_LOAD_BALANCE).Append(control.wsAppServerInstance).Append(CRLF);
			}
			buf.Append(HEADER_SEC_WEBSOCKET_PROTOCOL).Append(CRLF);
			buf.Append(HEADER_RFC_OPTIONS_DELTA_OFF).Append(CRLF);
			buf.Append(HEADER_SAP_RFC_SUBTYPE_SYNC).Append(CRLF);
			buf.Append(HEADER_RFCPRO_SUPPVERS).Append(CRLF);
			buf.Append(HEADER_RFCSER_SUPPVERS).Append(CRLF).Append(CRLF);
		}

		/// <summary>
		/// Compares each line's first length characters case-insensitively. A line shorter than
		/// length makes Substring throw, and the swallowed exception counts it as no match. The
		/// first match sets currentHeaderIndex.
		/// </summary>
		internal bool CheckHeaderFieldMatches(String[] s_data, int length, String headerField)
		{
			for (int i = 0; i < s_data.Length; i++)
			{
				try
				{
					if (s_data[i] != null && s_data[i].Substring(0, length)
						.Equals(headerField, System.StringComparison.OrdinalIgnoreCase))
					{
						currentHeaderIndex = i;
						return true;
					}
				}
				catch (ArgumentOutOfRangeException)
				{ }
			}
			return false;
		}

		internal bool CheckHeaderFieldEquals(String[] s_data, String headerField)
		{
			for (int i = 0; i < s_data.Length; i++)
			{
				if (s_data[i] != null && s_data[i].Equals(headerField, System.StringComparison.OrdinalIgnoreCase))
				{
					currentHeaderIndex = i;
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Nothing is sent when the state is already CLOSING or still INITIAL_HANDSHAKE.
		/// </summary>
		internal void CloseWS()
		{
			if (RfcUtilities.IsTraceOn(control.trace, RfcTracing.ENTRY_EXIT))
			{
				RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod(), driver.State);
			}
			if (driver.State == RfcAbstractChannelDriver.InternalState.CLOSING
				|| driver.State == RfcAbstractChannelDriver.InternalState.INITIAL_HANDSHAKE)
			{
				if (RfcUtilities.IsTraceOn(control.trace, RfcTracing.ENTRY_EXIT))
				{
					if (driver.State == RfcAbstractChannelDriver.InternalState.CLOSING && !this.sentClose)
					{
						RfcTrace.WriteText(
							"websocket is already about to be closed, no additional close is sent");
					}
					else if (driver.State == RfcAbstractChannelDriver.InternalState.INITIAL_HANDSHAKE)
					{
						RfcTrace.WriteText(
							"websocket is not fully connected, no additional close is sent");
					}
					RfcTrace.EndApi(MethodBase.GetCurrentMethod());
				}
				return;
			}
			// Set before sending, so any later CloseWS call, even one nested in this close,
			// returns early instead of sending a second close frame.
			driver.State = RfcAbstractChannelDriver.InternalState.CLOSING;
			try
			{
				driver.SendClose();
			}
			catch (Exception e)
			{
				// If the send fails, the wrapped channel is closed at once and closeSuccessful is
				// cleared, so Cancel reports failure and no reply is awaited.
				RfcTrace.LogError(e);
				this.closeSuccessful = false;
				if (RfcUtilities.IsTraceOn(control.trace, RfcTracing.ENTRY_EXIT))
				{
					RfcTrace.WriteText("close directly without waiting for response");
				}
				this.CloseAll();
				this.closed = true;
				if (RfcUtilities.IsTraceOn(control.trace, RfcTracing.ENTRY_EXIT))
				{
					RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
				}
				return;
			}
			driver.HandleCloseResponse();
			if (RfcUtilities.IsTraceOn(control.trace, RfcTracing.ENTRY_EXIT))
			{
				RfcTrace.EndApi(MethodBase.GetCurrentMethod());
			}
		}

		internal void CloseAll()
		{
			driver.channelDriver.Close();
		}

		/// <summary>
		/// The ping payload is echoed back in the pong; a client driver masks it, as the protocol requires.
		/// </summary>
		internal void HandlePing(int payloadlength, bool isMasked)
		{
			byte[] data = new byte[payloadlength];
			driver.channelDriver.Read(data, 0, payloadlength);
			if (isMasked)
			{
				MaskData(data, payloadlength);
			}
			driver.SendPong(data);
		}

		/// <summary>
		/// InternalRead closes the connection and sets CLOSING when the driver rejects the pong.
		/// </summary>
		internal bool HandlePong(int payloadlength, bool isMasked)
		{
			byte[] data = new byte[payloadlength];
			driver.channelDriver.Read(data, 0, payloadlength);
			if (isMasked)
			{
				MaskData(data, payloadlength);
			}
			return driver.HandlePong(data);
		}

		/// <summary>
		/// OpCode           0x0: ContFrame 
		///                  0x1: TextFrame 
		///                  0x2: BinaryFrame 
		///                  0x8: ConnectionClose 
		///                  0x9: Ping 
		///                  0xA: Pong 
		/// binary data: first byte: 1000 0010; second byte: (1) xxx xxxx, x < 126 (bytes for payload length) 
		/// </summary>
		/// <exception cref="RfcCommunicationCanceledException"></exception>
		/// <exception cref="RfcCommunicationClosedException"></exception>
		/// <exception cref="RfcCommunicationException"></exception>
		/// <exception cref="IOException"></exception>
		internal void InternalRead(byte[] buffer, ref int bytes_read)
		{
			if (RfcUtilities.IsTraceOn(control.trace, RfcTracing.ENTRY_EXIT))
			{
				RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod(), driver.State);
			}
			try
			{
				// A ReadByte result of -1 means the stream ended before the header.
				int first_byte = -1;
				if (bufferedFinRSVOpcode == -1)
				{
					first_byte = driver.channelDriver.ReadByte();
				}
				else
				{
					first_byte = bufferedFinRSVOpcode;
					bufferedFinRSVOpcode = -1;
				}
				if (first_byte == -1)
				{
					throw new RfcCommunicationException(CPIC_CM.CM_OVERFLOW, 
						"read: EndOfStream reached when trying to read header", RfcBaseException.NCO_INVALID_PROTOCOL);
				}
				
				int second_byte = driver.channelDriver.ReadByte();
				if (second_byte == -1)
				{
					throw new RfcCommunicationException(CPIC_CM.CM_OVERFLOW, 
						"read: EndOfStream reached when trying to read header", RfcBaseException.NCO_INVALID_PROTOCOL);
				}
				// Low seven bits hold the length and the top bit the mask flag. For example, 0x85
				// means masked with 5 bytes, and 0xFE means masked with a 2-byte length following.
				int payloadlength = second_byte & 0x7F;
				if (payloadlength >= PAYLOAD_LENGTH_16BIT)
				{
					if (PAYLOAD_LENGTH_64BIT == payloadlength)
					{
						byte[] length64Bit = new byte[8];
						driver.channelDriver.Read(length64Bit, length64Bit.Length);
						try
						{
							// A length beyond int range makes SafeLongToInt throw
							// ArgumentException, reported with the eight raw length bytes.
							payloadlength = RfcUtilities.SafeLongToInt(RfcUtilities.ByteArrayToLong(length64Bit));
						}
						catch (ArgumentException)
						{
							throw new RfcCommunicationException(CPIC_CM.CM_OVERFLOW, "payload length " +
								String.Join(string.Empty, length64Bit) + " exceeds range of int", RfcBaseException.NCO_INVALID_PROTOCOL);
						}
					}
					else
					{
						byte[] length16Bit = new byte[2];
						driver.channelDriver.Read(length16Bit, length16Bit.Length);
						payloadlength = RfcUtilities.ByteArrayToUnsignedShort(length16Bit);
					}
				}
				// The mask key follows any extended length bytes, so it is read only after them.
				bool isMasked = ReadIfMasked(second_byte);

				int op_code = first_byte & 0x0F;
				// Control frames may carry at most 125 bytes. This check runs after the mask key
				// is read, so the header is already consumed when it fails.
				if ((op_code == PING || op_code == PONG || op_code == CLOSE) && payloadlength >= PAYLOAD_LENGTH_16BIT)
				{
					throw new RfcCommunicationException(CPIC_CM.CM_OVERFLOW, "control frame payload length " +
						payloadlength + " exceeds maximum of " + (PAYLOAD_LENGTH_16BIT - 1), RfcBaseException.NCO_INVALID_PROTOCOL);
				}
				// Ping and pong leave bytes_read unchanged, so the caller sees 0 bytes for them.
				switch (op_code)
				{
					case PING:
						HandlePing(payloadlength, isMasked);
						break;
					case PONG:
						if (!HandlePong(payloadlength, isMasked))
						{
							this.CloseWithoutWaitingForResponse();
							driver.State = RfcAbstractChannelDriver.InternalState.CLOSING;
						}
						break;
					case CLOSE:
						// backend wants to close this connection
						byte[] data = new byte[payloadlength];
						// The close payload is unmasked only for tracing. The connection is then
						// closed without waiting and the read ends with
						// RfcCommunicationClosedException.
						driver.channelDriver.Read(data, data.Length);
						if (isMasked)
						{
							MaskData(data, payloadlength);
						}
						this.CloseWithoutWaitingForResponse();
						driver.State = RfcAbstractChannelDriver.InternalState.CLOSING;
						if (RfcUtilities.IsTraceOn(control.trace, RfcTracing.ENTRY_EXIT))
						{
							RfcTrace.WriteText("Socket has been closed: {0}", BitConverter.ToString(data));
						}
						throw new RfcCommunicationClosedException("WS driver closed properly");
					default:
						// The whole payload must fit in buffer, and nothing carries over between
						// calls, so an oversized frame or a null buffer fails.
						if (buffer == null || payloadlength > buffer.Length)
						{
							throw new RfcCommunicationException(CPIC_CM.CM_OVERFLOW, "payload length " + payloadlength +
								" exceeds buffer size " + (buffer == null ? 0 : buffer.Length), RfcBaseException.NCO_INVALID_PROTOCOL);
						}
						if (driver.channelDriver.Read(buffer, payloadlength) != payloadlength)
						{
							throw new RfcCommunicationException(CPIC_CM.CM_OVERFLOW, "read: EndOfStream reached when trying to read payload", RfcBaseException.NCO_INVALID_PROTOCOL);
						}
						bytes_read += payloadlength;
						if (isMasked)
						{
							MaskData(buffer, payloadlength);
							if (RfcUtilities.IsTraceOn(RfcTracing.DATA))
							{
								RfcTrace.WriteHexEntry(buffer, 0, payloadlength, "Demasked data after read");
							}
						}
						break;
				}
			}
			catch (RfcCommunicationCanceledException ex)
			{
				// A canceled read closes the WebSocket through Cancel, and the new message records
				// whether that close succeeded.
				if (this.Cancel())
				{
					throw new RfcCommunicationCanceledException("cancel successful, " + ex.Message);
				}
				else
				{
					throw new RfcCommunicationCanceledException("cancel unsuccessful, " + ex.Message);
				}
			}
			catch (IOException ex)
			{
				// Cancellation wrapped in an IOException is handled the same way. Any other
				// IOException is rewrapped with the original as inner exception.
				if (ex.InnerException is RfcCommunicationCanceledException)
				{
					if (this.Cancel())
					{
						throw new RfcCommunicationCanceledException("cancel successful, " + ex.InnerException.Message);
					}
					else
					{
						throw new RfcCommunicationCanceledException("cancel unsuccessful, " + ex.InnerException.Message);
					}
				}
				else
				{
					throw new IOException("read: Reading from InputStream failed", ex);
				}
			}
			finally
			{
				lastIOActivity = System.DateTime.Now;
				if (RfcUtilities.IsTraceOn(control.trace, RfcTracing.ENTRY_EXIT))
				{
					RfcTrace.EndApi(MethodBase.GetCurrentMethod());
				}
			}
		}

		internal void CloseWithoutWaitingForResponse()
		{
			// The close frame is skipped once sentClose is set, and the wrapped channel is closed
			// without reading a reply.
			if (!this.sentClose)
			{
				driver.SendClose();
			}
			this.CloseAll();
		}

		/// <summary>
		/// Tests the 128 mask bit of the second header byte and, when it is set, reads the 4-byte
		/// key.
		/// </summary>
		internal bool ReadIfMasked(int maskAndPayloadlength)
		{
			bool isMasked = (maskAndPayloadlength & 128) == 128;
			if (isMasked)
			{
				driver.channelDriver.Read(currentMask, currentMask.Length);
			}
			return isMasked;
		}

		/// <summary>
		/// Returns closeSuccessful as CloseWS leaves it; CloseWS clears it only when sending fails.
		/// Exceptions are traced and rethrown.
		/// </summary>
		private bool Cancel()
		{
			if (RfcUtilities.IsTraceOn(control.trace, RfcTracing.ENTRY_EXIT))
			{
				RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod());
			}
			try
			{
				this.CloseWS();
				if (RfcUtilities.IsTraceOn(control.trace, RfcTracing.ENTRY_EXIT))
				{
					RfcTrace.EndApi(MethodBase.GetCurrentMethod(), closeSuccessful.ToString());
				}
				return closeSuccessful;
			}
			catch (Exception exception)
			{
				if (RfcUtilities.IsTraceOn(control.trace, RfcTracing.ENTRY_EXIT))
				{
					RfcTrace.EndApi(MethodBase.GetCurrentMethod(), exception);
				}
				throw;
			}
		}

		/// <summary>
		/// Looks for an empty line just before readOffset. The accepted forms are CRLF CRLF, two
		/// LF, two CR, two UTF-8 Next Line sequences (C2 85), or two Line/Paragraph Separators (E2
		/// 80 A8/A9). Every test stays in range only when readOffset is at least 6.
		/// </summary>
		internal static bool IsEndTag(byte[] data, int readOffset)
		{
			if (data[readOffset - 1] == '\n' && data[readOffset - 2] == '\r'
					&& data[readOffset - 3] == '\n' && data[readOffset - 4] == '\r')
			{
				return true;
			}

			if (data[readOffset - 1] == '\n' && data[readOffset - 2] == '\n')
			{
				return true;
			}

			if (data[readOffset - 1] == '\r' && data[readOffset - 2] == '\r')
			{
				return true;
			}

			// Next Line (u+0085)
			if (data[readOffset - 1] == 0x85 && data[readOffset - 2] == 0xC2
					&& data[readOffset - 3] == 0x85 && data[readOffset - 4] == 0xC2)
			{
				return true;
			}

			// Line Separator (u+2028) or Paragraph Separator (u+2029)
			if (data[readOffset - 2] == 0x80 && data[readOffset - 3] == 0xE2
					&& data[readOffset - 5] == 0x80 && data[readOffset - 6] == 0xE2)
			{
				if (data[readOffset - 1] == 0xA9 || data[readOffset - 1] == 0xA8)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Reschedules the timer to fire once after timeSpan with no repeat period, under the given
		/// mutex; a null timer is ignored.
		/// </summary>
		internal static void ChangePingTimerTo(TimeSpan timeSpan, Mutex mutex, Timer timerToChange)
		{
			if (RfcUtilities.IsTraceOn(RfcTracing.TIMING))
			{
				RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), mutex);
			}
			lock (mutex)
			{
				if (RfcUtilities.IsTraceOn(RfcTracing.TIMING))
				{
					RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), mutex);
				}
				try
				{
					if (timerToChange != null)
					{
						timerToChange.Change(timeSpan, RfcUtilities.TIMESPAN_INFINITY);
					}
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
}
