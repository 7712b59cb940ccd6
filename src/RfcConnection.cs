namespace SAP.Middleware.Connector
{
   using System;
   using System.Reflection;
   using System.Text;
   using System.Globalization;

   using System.Runtime.InteropServices;
   using System.Collections.Generic;

   using System.Threading;
   using SAP.Middleware.Connector.CpicLib;

    /// <summary>
    /// This class represents an <see cref="RfcConnection"/> to an AS.
    /// </summary>
   internal class RfcConnection : RfcConnectionBase, IDisposable
   {
      /// <summary>
      /// The metadata for the ABAP function SYSTEM_PREPARE_ATTACH_GUI
      /// </summary>
      private static readonly RfcFunctionMetadata systemPrepareAttachGuiMetadata = CreateSystemPrepareAttachGuiMetadata();

      /// <summary>
      /// The metadata for the ABAP function SYSTEM_FINISH_ATTACH_GUI
      /// </summary>
      private static readonly RfcFunctionMetadata systemFinishAttachGuiMetadata = CreateSystemFinishAttachGuiMetadata();

      /// <summary>
      /// Default client 
      /// </summary>
      private const string DEFAULT_CLIENT = "XXX";

      /// <summary>
      /// The initial length of the read buffer
      /// </summary>
      private const int READ_BUFFER_LENGTH = 1024;

      /// <summary>
      /// Timeout (msecs) when accepting an RFC request on a server connection
      /// </summary>
      private const int CPIC_TIMEOUT = 30000;       // milliseconds timeout

      /// <summary>
      /// Provides a array of character delimiters for parsing a list of codepages 
      /// </summary>
      internal static char[] CODEPAGE_DELIMITERS = new char[] { ',', ';', ' ' };

      /// <summary>
      /// Maximum length of basXml column-based compression segments
      /// </summary>
      internal const int BASXML_COMPR_SEG_SIZE = 16 * 1024;

      /// <summary>
      /// The original connection header information used before switching from TQBG stream to connection opened for callback 
      /// </summary>
      private RfcControlHeader origCntlHeader;

      /// <summary>
      /// The I/O stream for sending and receiving RFC data
      /// </summary>
      private IRfcIOStream ioStream;

      /// <summary>
      /// The underlying RFC transaction
      /// </summary>
      private RfcTransaction transaction;

      /// <summary>
      /// The underlying RFC background unit
      /// </summary>
      private RfcBackgroundUnit bgUnit;

      /// <summary>
      /// The RFC extended marker parser
      /// </summary>
      private RfcXRfcParser xRfcParser;

      /// <summary>
      /// The number of callbacks
      /// </summary>
      private short callbackCount;

      /// <summary>
      /// The codepage converter
      /// </summary>
      private RfcCodepageConverter codepageConverter;

      /// <summary>
      /// The UTF8 codepage converter
      /// </summary>
      private RfcCodepageConverter utf8CodepageConverter;

      /// <summary>
      /// The read buffer
      /// </summary>
      private byte[] readBuffer;

      /// <summary>
      /// The timestamp of the last activity involving this RFC connection
      /// </summary>
      private DateTime lastActivity;

      /// <summary>
      /// Determines whether we need to make a call to the ABAP function module SYSTEM_INVISIBLE_GUI
      /// </summary>
      private bool invokeInvisibleGui;

      /// <summary>
      /// The basXML parser
      /// </summary>
      private RfcBasXMLParser basXmlParser;

      /// <summary>
      /// The column-based deserializer
      /// </summary>
      private CbRfcDeserializer cbDeserializer;

      /// <summary>
      /// The RFC remote context
      /// </summary>
      private RfcRemoteContext remoteContext;

      /// <summary>
      /// The RFC server to which this RFC connection belongs. It is <code>null</code> for RFC client connections.
      /// </summary>
      private RfcServer rfcServer;

      /// <summary>
      /// The protocol driver tasked with the concrete implementions of the RFC communication
      /// </summary>
      private RfcAbstractChannelDriver driver;

      /// <summary>
      /// The server context of the current RFC connection instance. It exists iff. this object represents a server connection. 
      /// </summary>
      private RfcServerContext rfcServerContext;

      /// <summary>
      /// The thread name of the last user of this connection
      /// </summary>
      private string threadName;

      /// <summary>
      /// The thread ID of the last user of this connection
      /// </summary>
      private long threadID;

      /// <summary>
      /// The name of the associated destination object
      /// </summary>
      internal string destName;

      /// <summary>
      /// The logical name of the server associated with this connection if it's an RFC server connection
      /// </summary>
      internal string serverName;

      /// <summary>
      /// The hostname of the SAP gateway to which this connection belongs.
      /// </summary>
      internal string gwhost;

      /// <summary>
      /// The service name or port number of the SAP gateway
      /// </summary>
      internal string gwserv;

      /// <summary>
      /// The program ID of the connection if it's a registered RFC server connection
      /// </summary>
      internal string progID;

      /// <summary>
      /// The destination object used for open connections on which to check the user information (time), or <code>null</code>, if none
      /// </summary>
      internal RfcDestination dest;

      /// <summary>
      /// Our current DM table ID. Each time a table with size (number of rows) is sent it is given an ID such that the changed
      /// table can be sent back at a later stage and we know to which table the changes refer. 
      /// </summary>
      private int dmTableId = 0;

      /// <summary>
      /// A Dictionary that maps Delta Management table IDs to table peers when using delta-transfers, otherwise <code>null</code>
      /// </summary>
      private Dictionary<int, RfcTable> dmTables;

      /// <summary>
      /// Condensed version of RFC connection parameters with low memory allocation and quick addressability
      /// </summary>
      internal readonly RfcControl control;

      /// <summary>
      /// The connection pool to which this connection belongs if it was explicitly opened.
      /// </summary>
      internal RfcConnectionPool pool;

      /// <summary>
      /// True if the environment variable SAP_IPv6_ACTIVE is set to 1.
      /// </summary>
      private readonly bool SAP_IPv6_ACTIVE = 
         String.Equals("1", Environment.GetEnvironmentVariable("SAP_IPv6_ACTIVE"));

      /// <summary>
      /// Object with some counters to be used for collecting performance statistics.
      /// </summary>
      internal RfcPerformanceCounters perfConters = new RfcPerformanceCounters();

      /// <summary>
      /// Initializes an instance of the <see cref="RfcConnection"/> class.
      /// </summary>
      /// <param name="traceLevel">The trace level</param>
      internal RfcConnection(uint traceLevel)
      {
         control = new RfcControl();
         control.trace = traceLevel;
         lastActivity = DateTime.Now;
         // This is the starting size. The read methods grow the buffer on demand, and only the
         // UTF-8 readers shrink it back to this size.
         readBuffer = new byte[READ_BUFFER_LENGTH];
      }

      /// <summary>
      /// Finalizes an instance of the <see cref="RfcConnection"/> class.
      /// </summary>
      ~RfcConnection()
      {
         if (RfcUtilities.IsTraceOn( TraceLevel, RfcTracing.METHOD_ENTRIES_AND_EXITS))
         { RfcTrace.BeginApi( this, MethodBase.GetCurrentMethod() ); }

         // The finalizer closes the connection too. Errors are logged, because an exception
         // escaping on the finalizer thread would end the process.
         try
         {
            Close();

            if (RfcUtilities.IsTraceOn( TraceLevel, RfcTracing.METHOD_ENTRIES_AND_EXITS))
            { RfcTrace.EndApi( MethodBase.GetCurrentMethod() ); }
         }
         catch (Exception ex)
         {
            RfcTrace.LogError("Error in Finalizer of {0}", ex, this);
            if (RfcUtilities.IsTraceOn(TraceLevel, RfcTracing.METHOD_ENTRIES_AND_EXITS))
            { RfcTrace.EndApi(MethodBase.GetCurrentMethod(), ex); }
         }
      }

      #region IDisposable Members

      /// <summary>
      /// Inherited from <see cref="IDisposable"/>
      /// </summary>
      public void Dispose()
      {
         bool traceOn = RfcUtilities.IsTraceOn( TraceLevel, RfcTracing.NO_METHOD_ENTRIES );
         if (traceOn)
         { RfcTrace.BeginApi( this, MethodBase.GetCurrentMethod() ); }

         try
         {
            // move to finalization queue and do no longer call finalizer (finalizer will do what is done in Dispose)
            System.GC.SuppressFinalize(this);
            this.Close();

            if (traceOn)
            { RfcTrace.EndApi( MethodBase.GetCurrentMethod() ); }
         }
         catch (Exception ex)
         {
            // Errors are logged, not thrown, so Dispose never raises.
            RfcTrace.LogError(ex);
            if (traceOn)
            { RfcTrace.EndApi( MethodBase.GetCurrentMethod(), ex ); }
         }
      }
      #endregion

      /// <summary>
      /// Records new trace options
      /// </summary>
      /// <param name="options">Provides the new trace options</param>
      internal void UpdateParameters(Dictionary<string, string> options)
      {
         // Ignored until a driver exists.
         if (this.driver != null)
         {
            this.driver.UpdateParameters(options);
         }
      }

      /// <summary>
      /// Resets the RFC connection
      /// </summary>
      private void Reset()
      {
         this.lastActivity = DateTime.Now;
         this.control.connected = false;
         this.control.busy = false;

         this.origCntlHeader = null;
         this.driver = null;
         this.transaction = null;
         this.ioStream = null;
         this.bgUnit = null;
         this.callbackCount = 0;
         this.codepageConverter = null;
         this.control.passport = null;
         this.rfcServer = null;
         // The context is marked stateless before it is dropped.
         if (this.rfcServerContext != null)
         {
            this.rfcServerContext.Stateful = false;
         }
         this.rfcServerContext = null;
         if (this.control.passport != null)
         {
            this.control.passport.Dispose();
            this.control.passport = null;
         }
         this.dmTables = null;
         // Delta table ids start again at 1.
         this.dmTableId = 0;
      }

      #region Basic Properties

      /// <summary>
      /// Returns the handle ID of the CPIC driver. Zero if not applicable.
      /// </summary>
      internal int Handle
      {
         get { return (this.driver == null) ? 0 : this.driver.Handle; }
      }

      /// <summary>
      /// Returns the conversation ID of the CPIC driver. Returns empty if not applicable.
      /// </summary>
      internal string ConversationID
      {
         get { return(this.driver == null)? "" : this.driver.ConversationID; }
      }

      /// <summary>
      /// Gets the ID of the current tRFC/qRFC/bgRFC transaction
      /// </summary>
      internal RfcTID TransactionID
      {
         get { return (this.transaction == null)? null : this.transaction.Tid; }
      }

      /// <summary>
      /// Gets the ID of the current bgRFC unit
      /// </summary>
      internal RfcUnitID UnitID
      {
         get { return (this.bgUnit == null)? null : this.bgUnit.UnitID; }
      }
      
      /// <summary>
      /// Returns a new object containing the current attribute values used by this connection
      /// </summary>
      internal RfcSystemAttributes SystemAttributes
      {
         get
         {
            // A new object per call, so callers get a snapshot.
            RfcSystemAttributes attribs = new RfcSystemAttributes();
            SetAttributeValues(attribs);
            return attribs;
         }
      }

      /// <summary>
      /// Returns true if we've received a callback from ABAP.
      /// </summary>
      internal bool InCallbackMode
      {
         // Odd counts mean a callback is in progress, e.g. 1 or 3. 0 and 2 do not.
         get { return ((callbackCount & 1) != 0); }
      }

      internal bool Stateful
      {
         get
         {
            return control.stateful;
         }
         set
         {
            control.stateful = value;
         }
      }
      /// <summary>
      /// Gets the timestamp of the last activity on this connection
      /// </summary>
      internal DateTime LastActivity
      {
         get { return lastActivity; }
      }

      /// <summary>
      /// Returns true if this instance represents a valid connection to a partner.
      /// </summary>
      internal bool IsValid
      {
         // A connection without a conversation ID is never valid.
         get { return control.connected && !String.IsNullOrEmpty(ConversationID); }
      }

      /// <summary>
      /// Returns true if this connection is currently owned by a user
      /// </summary>
      internal bool IsActive
      {
         // Connections without a pool always count as active.
         get { return pool == null || pool.IsAllocated(this); }
      }
      #region state methods
      internal void IncrementCallbackCount()
      {
         // Has no effect at zero. Only Dispatch and RfcReceive start the count.
         if (this.callbackCount > 0)
         {
            this.callbackCount = (short)(this.callbackCount + 1);
         }
      }

      internal void DecrementCallbackCount()
      {
         // Never goes below zero.
         if (this.callbackCount > 0)
         {
            this.callbackCount = (short)(this.callbackCount - 1);
         }
      }
      #endregion

      public override uint TraceLevel
      {
         get { return control.trace; }
         set { control.trace = value; }
      }

      /// <summary>
      /// Returns true if this object is connected to either a tRFC, qRFC or bgRFC transaction
      /// </summary>
      internal bool IsTQBG
      {
         get { return (transaction != null || bgUnit != null); }
      }

      /// <summary>
      /// Returns the Stream if this objected is tRFC/qRFC- or bgRFC-enabled. Otherwise null.
      /// </summary>
      internal IRfcIOStream TQBGStream
      {
         get { return (transaction != null)? transaction : bgUnit; }
      }

      /// <summary>
      /// Returns the passport currently in use
      /// </summary>
      internal RfcPassport Passport
      {
         get { return control.passport; }
      }

      /// <summary>
      /// Returns the RFC server object if it exists
      /// </summary>
      internal RfcServer RFCServer
      {
         get { return rfcServer; }
      }

      /// <summary>
      /// Returns the channel driver object
      /// </summary>
      internal RfcAbstractChannelDriver Driver
      {
         get { return driver; }
      }

      /// <summary>
      /// The server context of the RFC session on this connection or <code>null</code> if the current RFC connection instance
      /// is a client connection
      /// </summary>
      internal RfcServerContext RFCServerContext
      {
         get { return rfcServerContext; }
      }

      /// <summary>
      /// Returns true if we're not in a callback, not a TQBG stream, and the delta protocol is enabled
      /// </summary>
      internal bool ShouldUseDelta
      {
         get { return (control.delta && callbackCount == 0 && !IsTQBG); }
      }

      internal bool ApplicationServerUnavailable()
      {
         if (driver == null)
         {
            return false;
         }
         // Only CPIC drivers can report this. Other drivers answer false.
         CpicDriver cpicDriver = driver as CpicDriver;
         return (cpicDriver != null && cpicDriver.CpicConn.ApplicationServerUnavailable());
      }
      #endregion

      /// <summary>
      /// Converts all parameter keys and values to uppercase and returns the result
      /// </summary>
      /// <param name="options">Input collection</param>
      /// <returns>Uppercase collection</returns>
      internal static RfcConfigParameters NormalizeConnectionOptions(RfcConfigParameters options)
      {
         // Keys are trimmed and uppercased, values are only trimmed, and entries with a null value
         // are dropped. The secure passwords are copied explicitly below.
         RfcConfigParameters normalized = new RfcConfigParameters();
         foreach (KeyValuePair<string, string> pair in options)
         {
            if (null != pair.Value)
            {
               normalized.Add( pair.Key.Trim().ToUpper(), pair.Value.Trim() );
            }
         }
         normalized.SecurePassword = options.SecurePassword;
         normalized.SecureRepositoryPassword = options.SecureRepositoryPassword;
         return normalized;
      }

      /// <summary>
      /// Set the 2-way-scrambled password from a secure string
      /// </summary>
      /// <param name="secret">provides the logon password as secure string</param>
      private unsafe void SetSecurePassword(System.Security.SecureString secret)
      {
         // The plain copy lives in unmanaged memory so it can be zeroed on release. The byte
         // buffer allows 4 bytes per char, e.g. 12 chars give 48 bytes.
         IntPtr unmanaged = Marshal.SecureStringToGlobalAllocUnicode( secret );
         int bufferLength = secret.Length * 4;
         IntPtr pwBuffer = Marshal.AllocHGlobal( bufferLength );
         try
         {
            // bufferLength is replaced by the number of bytes actually produced, and only that
            // many are scrambled.
            bufferLength = CodepageConverter.GetBytes( (char*)unmanaged, secret.Length, (byte*)pwBuffer, bufferLength );
            this.control.scrambledPW = CpicConnection.ScrambleBytes( (byte*)pwBuffer, bufferLength );
         }
         finally
         {
            Marshal.ZeroFreeGlobalAllocUnicode( unmanaged );
            Marshal.FreeHGlobal( pwBuffer );
         }
      }

      /// <summary>
      /// Returns the password once: the scrambled copy is dropped, so a second call returns null.
      /// </summary>
      private string UnscramblePassword()
      {
         string password = null;
         if (control.scrambledPW != null)
         {
            byte[] logonPw = CpicConnection.UnscrambleBytes( this.control.scrambledPW, this.control.scrambledPW.Length );
            this.control.scrambledPW = null;
            password = CodepageConverter.GetString( logonPw, 0, logonPw.Length );
            logonPw = null;
         }
         return password;
      }

      /// <summary>
      /// Applies the value of certain RFC options to this instance
      /// </summary>
      /// <param name="options">Provides the RFC options</param>
      /// <param name="rfcRole">Provides which role this object has</param>
      /// <param name="forRepository">Designates RFC repository operations</param>
      private void SetConnOptions(RfcConfigParameters options, char rfcRole, bool forRepository)
      {
         bool traceOn = RfcUtilities.IsTraceOn( TraceLevel, RfcTracing.NO_METHOD_ENTRIES );
         if (traceOn)
         { RfcTrace.BeginApi( this, MethodBase.GetCurrentMethod(), new object[] { options, rfcRole, forRepository } ); }

         try
         {
            lastActivity = DateTime.Now;

            string value;
            bool pcsWasApplied = false;
            bool usedRepoUser = false;
            if (options.TryGetValue( "TRACE", out value ) && !String.IsNullOrEmpty( value ))
            {
               control.trace = RfcTrace.StringToRfcTracing( value );
            }

            if (options.TryGetValue( "PCS", out value ) && !String.IsNullOrEmpty( value ))
            {
               if (!byte.TryParse( value, out control.pcs ))
               {
                  throw new RfcInvalidParameterException( "Invalid connection parameter PCS=" + value );
               }

               // A PCS equal to the Unicode char size implies codepage 4103.
               if (control.pcs == NCo2_AbapCodePageConstants.UnicodePCS)
               {
                  control.communication_cp = 4103;
               }
               // Records an explicit choice, so the logon language check below throws instead of
               // switching silently.
               pcsWasApplied = true;
            }

            if (options.TryGetValue( "USE_SAP_CODEPAGES", out value ) && !String.IsNullOrEmpty( value ))
            {
               control.useSAPCodepages = value.Split( CODEPAGE_DELIMITERS );
            }

            // CODEPAGE is read after PCS and overrides it. 4102 or 4103 forces char size 2 and
            // codepage 4103.
            if (options.TryGetValue( "CODEPAGE", out value ) && !String.IsNullOrEmpty( value ))
            {
               if (!Int32.TryParse( value, out control.communication_cp ))
               {
                  throw new RfcInvalidParameterException( "Invalid connection parameter CODEPAGE=" + value );
               }
               if (control.communication_cp == 4102 || control.communication_cp == 4103)
               {
                  control.pcs = 2;
                  control.communication_cp = 4103;
               }
               pcsWasApplied = true;
            }

            if (options.TryGetValue( "CFIT", out value ) && !String.IsNullOrEmpty( value ))
            {
               // The value is parsed as hex with or without a "0x" prefix, so "0x23" and "23" give
               // the same substitution char.
               if (value.StartsWith( "0x" ))
               {
                  value = value.Substring( 2 );
               }
               UInt32 temp;
               if (!UInt32.TryParse( value, NumberStyles.AllowHexSpecifier, null, out temp ))
               {
                  throw new RfcInvalidParameterException( "Invalid connection parameter CFIT=" + value );
               }
               // The parsed value is truncated to a 16-bit char.
               control.substituteSymbol = (char)temp;
            }

            if (options.TryGetValue( "ON_CCE", out value ) && !String.IsNullOrEmpty( value ))
            {
               if (!Byte.TryParse( value, out control.ignoreConvErr ))
               {
                  throw new RfcInvalidParameterException( "Invalid connection parameter ON_CCE=" + value );
               }
            }

            if (options.TryGetValue( "NO_COMPRESSION", out value ) && !String.IsNullOrEmpty( value ))
            {
               int compression = 0;
               // Any non-zero number turns compression off. A non-numeric value leaves it on.
               if (Int32.TryParse( value, out compression ) && compression != 0)
               {
                  control.protocol &= (~RfcSAPProtocol.SAPCOMPR_BIT);
               }
            }

            // Reset on every call, because the readonly control block outlives a single connect.
            control.noBASXML = false;
            if (options.TryGetValue( "NO_BASXML", out value ) && !String.IsNullOrEmpty( value ))
            {
               int noXML = 0;
               if (Int32.TryParse( value, out noXML ) && noXML != 0)
               {
                  control.noBASXML = true;
               }
            }

            // Delta is on by default. Only an explicit 0 turns it off; non-numeric values leave it
            // on.
            control.delta = true;
            if (options.TryGetValue( "DELTA", out value ) && !String.IsNullOrEmpty( value ))
            {
               int delta = 1;
               if (Int32.TryParse( value, out delta ) && delta == 0)
               {
                  control.delta = false;
               }
            }

            control.rfcRole = rfcRole;
            // Logon fields are taken only for the client role 'C'. Server connections read them
            // from the partner's stream in ReadUpTo.
            if (rfcRole == 'C')
            {
               options.TryGetValue( "ASHOST", out control.target );
               options.TryGetValue( "SYSNR", out control.sysnr );
               // REPOSITORY_USER is used only for repository connections and only when non-empty.
               // The password choice below follows the same flag.
               if (forRepository && options.TryGetValue( "REPOSITORY_USER", out control.user ) && !String.IsNullOrEmpty( control.user ))
               {
                  usedRepoUser = true;
               }

               if (!usedRepoUser)         // allow non-repo creds to be passed in, if present
               {
                  options.TryGetValue( "USER", out control.user );
                  options.TryGetValue( "ALIAS_USER", out control.alias_user );
               }
               options.TryGetValue( "CLIENT", out control.client );
               options.TryGetValue( "LANG", out control.lang );
               // Values of one char are kept as they are. Longer values are converted with
               // LangIsoToSap.
               if (control.lang != null && control.lang.Length > 1)
               {
                  string temp = CpicConnection.LangIsoToSap( control.lang );
                  if (String.IsNullOrEmpty( temp ))
                  {
                     throw new RfcInvalidParameterException( "Invalid logon language " + control.lang );
                  }
                  // A converted code above 44032 needs two-byte partner chars. If PCS or CODEPAGE
                  // was given explicitly this is an error; otherwise the connection switches to
                  // 4103.
                  if (temp[0] > 44032 && control.pcs != 2)
                  {
                     if (pcsWasApplied)
                     {
                        throw new RfcInvalidParameterException( string.Format( "Logon language {0} doesn't match the codepage {1}. "
                           + "Please either set the parameter Codepage to 4103 or set the parameter PartnerCharSize to 2.",
                           control.lang, control.communication_cp ) );
                     }
                     control.pcs = 2;
                     control.communication_cp = 4103;
                  }
                  control.lang = temp;
               }

               // A SecureString takes priority over the plain-text option. Either way, only the
               // scrambled bytes are kept in control.scrambledPW.
               if (usedRepoUser)
               {
                  // if we have a secure password, we should use it
                  if (options.SecureRepositoryPassword != null && options.SecureRepositoryPassword.Length > 0)
                  {
                     SetSecurePassword( options.SecureRepositoryPassword );
                  }
                  else if (options.TryGetValue( "REPOSITORY_PASSWD", out value ) && !String.IsNullOrEmpty( value ))
                  {
                     byte[] logonPw = CodepageConverter.GetBytes( value );
                     control.scrambledPW = CpicConnection.ScrambleBytes( logonPw, logonPw.Length );
                  }
               }
               else
               {
                  // if we have a secure password, we should use it
                  if (options.SecurePassword != null && options.SecurePassword.Length > 0)
                  {
                     SetSecurePassword( options.SecurePassword );
                  }
                  else if (options.TryGetValue( "PASSWD", out value ) && !String.IsNullOrEmpty( value ))
                  {
                     byte[] logonPw = CodepageConverter.GetBytes( value );
                     control.scrambledPW = CpicConnection.ScrambleBytes( logonPw, logonPw.Length );
                  }
               }

               // R3NAME is the fallback when SYSID is missing or empty.
               if (!options.TryGetValue( "SYSID", out control.sysid ) || String.IsNullOrEmpty( control.sysid ))
               {
                  options.TryGetValue( "R3NAME", out control.sysid );
               }

               // A certificate already held in the control block is kept. The option is read only
               // when none is set.
               if (String.IsNullOrEmpty( control.x509cert ))
               {
                  options.TryGetValue( "X509CERT", out control.x509cert );
               }

               options.TryGetValue( "MYSAPSSO2", out control.sso2 );
               options.TryGetValue( "EXTIDDATA", out control.extiddata );
               options.TryGetValue( "EXTIDTYPE", out control.extidtype );

               if (options.TryGetValue( "USE_SAPGUI", out value ) && !String.IsNullOrEmpty( value ))
               {
                  Byte.TryParse( value, out control.useSAPGUI );
                  // Values above 2 fall back to 0. A non-numeric value also yields 0 through
                  // TryParse.
                  if (control.useSAPGUI < 0 || control.useSAPGUI > 2)
                  {
                     control.useSAPGUI = 0;
                  }
               }

               if (options.TryGetValue( "ABAP_DEBUG", out value ) && !String.IsNullOrEmpty( value ))
               {
                  // Accepts a number or "true"/"false". Anything else, including numbers above
                  // 255, gives 0.
                  if (!Byte.TryParse( value, out control.abapDebug ))
                  {
                     bool isTrue = false;
                     Boolean.TryParse( value, out isTrue );
                     control.abapDebug = (isTrue) ? (byte)1 : (byte)0;
                  }

                  // Debugging needs a GUI, so GUI mode 1 is switched on if none was requested.
                  if (control.abapDebug != 0 && control.useSAPGUI == 0)
                  {
                     control.useSAPGUI = 1;
                  }
               }

               // "/H/" is added once. A value that already starts with it is kept as is.
               if (options.TryGetValue( "GWHOST", out control.gwhost ) && !String.IsNullOrEmpty( control.gwhost ) && !control.gwhost.StartsWith( "/H/" ))
               {
                  control.gwhost = "/H/" + control.gwhost;
               }

               // A missing key leaves sncWithoutSSO unchanged. A key that is present but empty or
               // non-numeric makes TryParse yield 0, which turns SSO off.
               if (options.TryGetValue( "SNC_SSO", out value ))
               {
                  byte sncAndSSO = 1;
                  Byte.TryParse( value, out sncAndSSO );
                  control.sncWithoutSSO = (sncAndSSO == 0);
               }

               // Only the exact value 1 enables certificate logon. A present but non-numeric value
               // parses to 0 and disables it.
               if (options.TryGetValue( "TLS_CLIENT_CERTIFICATE_LOGON", out value ))
               {
                  byte clientCertAvailable = 1;
                  Byte.TryParse( value, out clientCertAvailable );
                  control.TLSClientCertificateLogon = (clientCertAvailable == 1);
               }
            }

            if (traceOn)
            { RfcTrace.EndApi( MethodBase.GetCurrentMethod() ); }
         }
         catch (Exception e)
         {
            if (traceOn)
            { RfcTrace.EndApi( MethodBase.GetCurrentMethod(), e ); }
            throw;
         }
      }

      /// <summary>
      /// Provides a <see cref="IRfcIOStream"/> dependent on context.
      /// </summary>
      /// <value>
      /// if an <see cref="RfcTransaction"/> or <see cref="RfcBackgroundUnit"/> were opened on this connection,
      /// it returns this object. Otherwise the object representing the main connection to gateway.
      /// </value>
      internal IRfcIOStream IOStream
      {
         get { return ioStream; }
         set
         {
            // Leaving a TQBG stream restores the main connection's header values saved by
            // ReadRfcHeader.
            if (value == null && origCntlHeader != null && IsTQBG)
            {
               // restore original settings which apply to the main connection
               control.conv_int = origCntlHeader.conv_int;
               control.conv_float = origCntlHeader.conv_float;
               control.conv_char = origCntlHeader.conv_char;
               control.conversion = origCntlHeader.conversion;
               control.protocol = origCntlHeader.protocol;
               control.pcs = origCntlHeader.pcs;
               control.charset = origCntlHeader.charset;
               control.communication_cp = origCntlHeader.communication_cp;
               control.destination = origCntlHeader.destination;
               origCntlHeader = null;
               transaction = null;
               bgUnit = null;
            }

            if (value != null)
            {
               // Setting a transaction leaves bgUnit unchanged. Any other stream sets bgUnit from
               // the cast, which is null if the stream is not a unit.
               transaction = value as RfcTransaction;
               if (transaction == null)
               {
                  bgUnit = value as RfcBackgroundUnit;
               }
               ioStream = value;
            }
            else
            {
               // Null switches back to the driver stream.
               ioStream = driver;
               transaction = null;
               bgUnit = null;
            }
         }
      }

      #region RFC functions

      /// <summary>
      /// The protocol driver connects to a partner (SAPGW).
      /// </summary>
      /// <param name="destination">Destination object from which to derive logon data</param>
      /// <param name="forRepository">Designates RFC repository operations</param>
      internal void ConnectAsClient(RfcDestination destination, bool forRepository)
      {
         bool traceOn = RfcUtilities.IsTraceOn( TraceLevel, RfcTracing.NO_METHOD_ENTRIES );
         if (traceOn)
         { RfcTrace.BeginApi( this, System.Reflection.MethodBase.GetCurrentMethod(),
            new object[] { destination, forRepository } ); }

         try
         {
            lastActivity = DateTime.Now;
            invokeInvisibleGui = false;
            control.busy = true;


            // An empty parameter set is rejected before any driver is created.
            if (destination.AllParameters.Count == 0)
            {
               throw new RfcInvalidParameterException("Invalid parameters for connecting to a SAP ABAP system");
            }
            control.serializationMask = destination.SerializationMask;

            this.destName = destination.Name;
            destination.UpdateTicket();

            RfcConfigParameters destParams = new RfcConfigParameters( destination.AllParameters );
            RfcAbstractChannelDriver.RfcProgramType clientType = this.DetermineClientType(destParams);
            if (clientType == RfcAbstractChannelDriver.RfcProgramType.HTTPClient
               || clientType == RfcAbstractChannelDriver.RfcProgramType.HTSPClient)
            {
               // HTTP-based clients run the passport start actions for the ping function before
               // the driver exists. OnClientCallStart skips the counter reset while driver is
               // null.
               OnClientCallStart(RfcDestination.fmPing);
            }

            driver = RfcChannelDriverFactory.CreateChannelDriver( clientType, this, destination );
            driver.ConnectAsClient(destParams, forRepository);

            SetConnOptions(destParams, 'C', forRepository);
            // Read this before the logon is written, because WriteRfcSessionLogon sends the
            // scrambled password and then sets it to null.
            bool passwordGiven = (control.scrambledPW != null && control.scrambledPW.Length != 0);
            this.ioStream = driver;     // must set IO stream property now since initialization activity already accesses base properties

            if (driver.RfcProgType == RfcAbstractChannelDriver.RfcProgramType.CpicClient)
            {
               WriteCpicHeader();
            }

            byte doLogin = 1;
            string loginCheck = String.Empty;
            // A non-numeric LCHECK makes TryParse leave doLogin at 0. That skips the logon and the
            // ping, so control.connected stays false.
            if (destParams.TryGetValue( "LCHECK", out loginCheck) && !String.IsNullOrEmpty(loginCheck))
            {
               Byte.TryParse(loginCheck, out doLogin);
            }
            if (doLogin != 0)
            {
               WriteRfcSessionHeader();
               WriteRfcSessionLogon();
               control.transactionConfirmed = true;
               WriteRfcCallBegin("RFCPING");
               WriteRfcCallEnd();
               RfcReceive(null);
               destination.CheckUser(control.user);
               control.connected = true;
            }
            if (passwordGiven && control.PasswordChangeEnforced)
            {
               string msg = null;
               switch (control.pwState)
               {
                  case PasswordState.PasswordInitial:
                     msg = "password is initial";
                     break;
                  case PasswordState.PasswordExpired:
                     msg = "password is expired";
                     break;
                  case PasswordState.PasswordRulesEnforced:
                     msg = "password does not conform to current security policy";
                     break;
                  default:
                     msg = "unknown -- password state is " + control.pwState.ToString();
                     break;
               }
               control.pwState = PasswordState.ChangePasswordNotRequired;  // so that we don't keep throwing this -- allow the retry to catch it
               // enforcement is off by default
               bool forcePwChange = false;
               if (destParams.TryGetValue("PASSWORD_CHANGE_ENFORCED", out loginCheck) 
                  && !String.IsNullOrEmpty(loginCheck) 
                  && Int32.TryParse(loginCheck, out int forceChange))
               {
                  forcePwChange = (forceChange != 0);
               }
               RfcLogonException ex = new RfcLogonException("Password must be changed: " + msg);
               // With no callback, and PASSWORD_CHANGE_ENFORCED absent or 0, the exception is
               // built but never thrown and the connection stays usable.
               if (RfcDestination.passwordChangeCallback != null)
               {
                  RfcSystemAttributes attribs = new RfcSystemAttributes();
                  SetAttributeValues(attribs);
                  try
                  {
                     string newPassword = "";
                     string oldPassword = "";
                     // The callback gets up to two tries. The second call carries an
                     // RfcInvalidParameterException if either password came back empty.
                     RfcDestination.passwordChangeCallback(attribs, out oldPassword, out newPassword, ex);
                     if (String.IsNullOrEmpty(newPassword) || String.IsNullOrEmpty(oldPassword))
                     {
                        RfcInvalidParameterException iex = new RfcInvalidParameterException("Invalid password or invalid new password provided.");
                        RfcDestination.passwordChangeCallback(attribs, out oldPassword, out newPassword, iex);
                        if (String.IsNullOrEmpty(newPassword) || String.IsNullOrEmpty(oldPassword))
                        {
                           throw iex;
                        }
                     }
                     try
                     {
                        ChangePassword(oldPassword, newPassword);
                        // Both parameter sets are updated, so later connects from this destination
                        // log on with the new password.
                        destination.AllParameters["PASSWD"] = newPassword;
                        destination.ConfigurationParameters["PASSWD"] = newPassword;
                     }
                     catch (RfcAbapException pwChangeEx)
                     {
                        // If the ABAP side rejects the change, the callback gets one more attempt
                        // and receives that rejection.
                        RfcDestination.passwordChangeCallback(attribs, out oldPassword, out newPassword, pwChangeEx);
                        if (String.IsNullOrEmpty(newPassword) || String.IsNullOrEmpty(oldPassword))
                        {
                           throw new RfcInvalidParameterException("Invalid password or invalid new password provided.");
                        }
                        ChangePassword(oldPassword, newPassword);
                        destination.AllParameters["PASSWD"] = newPassword;
                        destination.ConfigurationParameters["PASSWD"] = newPassword;
                     }
                  }
                  catch (Exception changePasswordException)
                  {
                     // Every failure in the change flow is reported as RfcLogonException,
                     // including the parameter exceptions thrown above.
                     throw new RfcLogonException("Changing password failed", changePasswordException);
                  }
               }
               else if (forcePwChange)
               {
                  control.connected = false;
                  throw ex;
               }
            }
            control.busy = false;

            // basXML support comes from the protocol bit the partner sent. Failing that, it comes
            // from a partner release of at least "702`, compared char by char: "701" fails, while
            // "710" and "800" pass. Release strings shorter than three chars never qualify.
            if ((control.protocol & RfcSAPProtocol.SAPBASXML_BIT) != 0)
            {
               control.partnerSupportBASXML = true;
            }
            else if (control.partnerRel != null && control.partnerRel.Length >= 3
                && (control.partnerRel[0] > '7' || (control.partnerRel[0] == '7' 
                    && (control.partnerRel[1] > '0' || (control.partnerRel[1] == '0' && control.partnerRel[2] >= '2')))))
            {
               // if the initial RFC header was rewritten then the new header will include all new protocol bit sets
               control.protocol |= RfcSAPProtocol.SAPBASXML_BIT;  // force it true...
               control.partnerSupportBASXML = true;
               control.headerWritten = false;         // resend the header
            }
            // Launch SAP GUI, if requested
            if (!forRepository && control.useSAPGUI > 0 && doLogin != 0)
            {
               // The GUI is attached only after a real logon, and never for repository
               // connections.
               AttachSAPGui(destParams);
            }

            if (traceOn)
            { RfcTrace.EndApi( MethodBase.GetCurrentMethod() ); }
         }
         catch (RfcAbapMessageException e)
         {
            if (traceOn)
            { RfcTrace.EndApi( MethodBase.GetCurrentMethod(), e ); }
            // ABAP messages raised during logon are reported as logon failures.
            throw new RfcLogonException( e.Message, e );
         }
         catch (RfcAbapRuntimeException e)
         {
            if (traceOn)
            { RfcTrace.EndApi( MethodBase.GetCurrentMethod(), e ); }

            // Only these two runtime keys count as logon failures. Other runtime errors pass
            // through unchanged.
            if (e.Key == "CALL_FUNCTION_SIGNON_REJECTED" || e.Key == "CALL_FUNCTION_SIGNON_INCOMPL")
            {
               throw new RfcLogonException( e.Message, e );
            }
            else
            {
               throw;
            }
         }
         catch (Exception e)
         {
            if (traceOn)
            { RfcTrace.EndApi( MethodBase.GetCurrentMethod(), e ); }
            throw;
         }
         finally
         {
            control.busy = false;
         }
      }

      private void WriteCpicHeader()
      {
         if (!IsTQBG)
         {
            // The communication header is written once per connection, and only outside callbacks
            // and TQBG streams.
            if (control.headerWritten)
            {
               return;
            }

            if (callbackCount == 0 && !control.comHeaderWritten)
            {
               // A non-zero trace level selects the traced variant of the header.
               if (control.trace > 0)
               {
                  WriteBytes(RfcControl.TRACE_COM_HEADER, RfcControl.TRACE_COM_HEADER.Length);
               }
               else
               {
                  WriteBytes(RfcControl.COM_HEADER, RfcControl.TRACE_COM_HEADER.Length);
               }
               control.comHeaderWritten = true;
            }

            control.headerWritten = true;
         }
      }

      /// <summary>
      /// The protocol driver accepts an RFC requests from a partner (SAPGW)
      /// </summary>
      /// <param name="rfcServer">RFC Server that owns the connection</param>
      /// <param name="args">List of arguments</param>
      /// <param name="options">List of connection parameters</param>
      internal void ConnectAsServer(RfcServer rfcServer, string[] args, RfcConfigParameters options)
      {
         bool traceOn = RfcUtilities.IsTraceOn( TraceLevel, RfcTracing.NO_METHOD_ENTRIES );
         if (traceOn)
         { RfcTrace.BeginApi( this, System.Reflection.MethodBase.GetCurrentMethod(),
            new object[] { rfcServer, RfcUtilities.ArrayToString(args), options } ); }

         try
         {
            lastActivity = DateTime.Now;
            control.busy = true;
            // An empty argument array is rejected before a driver is created.
            if (args == null || args.Length == 0)
            {
               throw new RfcInvalidParameterException("Invalid parameters for started RFC server.");
            }

            driver = new CpicDriver(this, control.cancelManager, RfcAbstractChannelDriver.RfcProgramType.CpicServerStarted);

            RfcConfigParameters normOptions = NormalizeConnectionOptions(options);
            normOptions.TryGetValue( "NAME", out serverName);
            normOptions.TryGetValue( "GWHOST", out gwhost);
            normOptions.TryGetValue( "GWSERV", out gwserv);
            driver.ConnectAsServer(args);
            // Options are applied after the driver connects. Role 'S' skips all logon fields.
            SetConnOptions(normOptions, 'S', false);
            ioStream = driver;
            control.connected = true;
            this.rfcServer = rfcServer;

            if (traceOn)
            { RfcTrace.EndApi( MethodBase.GetCurrentMethod() ); }
         }
         catch (Exception e)
         {
            if (traceOn)
            { RfcTrace.EndApi( MethodBase.GetCurrentMethod(), e ); }
            throw;
         }
         finally
         {
            control.busy = false;
         }
      }


      /// <summary>
      /// The protocol driver registers with a partner (SAPGW)
      /// </summary>
      /// <param name="rfcServer">RFC Server that owns the connection</param>
      /// <param name="options">List of connection parameters</param>
      internal void RegisterAsServer(RfcServer rfcServer, RfcConfigParameters options)
      {
         bool traceOn = RfcUtilities.IsTraceOn( TraceLevel, RfcTracing.METHOD_ENTRIES_AND_EXITS );
         if (traceOn)
         { RfcTrace.BeginApi( this, MethodBase.GetCurrentMethod(), new object[] { rfcServer, options } ); }

         try
         {
            lastActivity = DateTime.Now;
            control.busy = true;
            if (options == null || options.Count == 0)
            {
               throw new RfcInvalidParameterException("Invalid parameters for registered RFC server.");
            }

            RfcConfigParameters normOptions = NormalizeConnectionOptions(options);

            normOptions.TryGetValue( "NAME", out serverName);
            normOptions.TryGetValue( "GWHOST", out gwhost);
            normOptions.TryGetValue( "GWSERV", out gwserv);
            normOptions.TryGetValue( "PROGRAM_ID", out progID);

            driver = new CpicDriver(this, control.cancelManager, RfcAbstractChannelDriver.RfcProgramType.CpicServerRegistered);
            driver.RegisterAsServer(normOptions);
            SetConnOptions(normOptions, 'S', false);
            ioStream = driver;
            control.connected = true;
            this.rfcServer = rfcServer;

            if (traceOn)
            { RfcTrace.EndApi( MethodBase.GetCurrentMethod() ); }
         }
         catch (Exception e)
         {
            if (traceOn)
            { RfcTrace.EndApi( MethodBase.GetCurrentMethod(), e ); }
            throw;
         }
         finally
         {
            control.busy = false;
         }
      }

      internal void AcceptAsServer(RfcServer rfcServer, RfcAbstractChannelDriver driver)
      {
         bool traceOn = RfcUtilities.IsTraceOn(TraceLevel, RfcTracing.METHOD_ENTRIES_AND_EXITS);
         if (traceOn)
         {
            RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod(), new object[] { rfcServer, driver });
         }

         try
         {
            control.connected = false;
            lastActivity = DateTime.Now;
            control.busy = true;
            this.driver = driver;
            this.rfcServer = rfcServer;

            ioStream = driver;
            // -1 waits without a timeout.
            driver.Accept(-1);

            control.connected = true;

            SetConnOptions(rfcServer.parameters, 'S', false);

            if (traceOn)
            {
               RfcTrace.EndApi(MethodBase.GetCurrentMethod());
            }
         }
         catch (Exception e)
         {
            if (traceOn)
            {
               RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
            }
            throw;
         }
         finally
         {
            control.busy = false;

         }
      }

      private RfcAbstractChannelDriver.RfcProgramType DetermineClientType(RfcConfigParameters destParams)
      {
         // WSHOST takes priority over MSHOST and ASHOST, and together with PROXY_HOST it selects
         // the HTSP variant. No host at all yields the loopback type.
         if (destParams.ContainsKey("WSHOST"))
         {
            if (destParams.ContainsKey("PROXY_HOST"))
            {
               return RfcAbstractChannelDriver.RfcProgramType.HTSPClient;
            }
            return RfcAbstractChannelDriver.RfcProgramType.HTTPClient;
         }
         else if (destParams.ContainsKey("MSHOST") || destParams.ContainsKey("ASHOST"))
         {
            return RfcAbstractChannelDriver.RfcProgramType.CpicClient;
         }
         return RfcAbstractChannelDriver.RfcProgramType.NiCpicLoopback;
      }

      /// <summary>
      /// Gives the connection back to its pool or closes it if it does not belong to a pool.
      /// </summary>
      internal void Release()
      {
         bool traceOn = RfcUtilities.IsTraceOn( TraceLevel, RfcTracing.METHOD_ENTRIES_AND_EXITS );
         if (traceOn)
         {
            RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod());
         }

         try
         {
            // Server connections are left alone here.
            if (control.rfcRole != 'S')
            {
               control.sessionId = null;
               if (pool == null)
               {
                  if (RfcUtilities.IsTraceOn(RfcTracing.LOCKING))
                  { RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), RfcConnectionPool.DetachedConnections); }
                  lock (RfcConnectionPool.DetachedConnections)
                  {
                     if (RfcUtilities.IsTraceOn(RfcTracing.LOCKING))
                     { RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), RfcConnectionPool.DetachedConnections); }
                     // A connection without a pool is listed in DetachedConnections and must leave
                     // that list before it is closed.
                     RfcConnectionPool.DetachedConnections.Remove(this);
                     if (RfcUtilities.IsTraceOn( TraceLevel, RfcTracing.METHOD_ENTRIES_AND_EXITS ))
                     { RfcTrace.WriteText("Connection removed from list of detached connections (current number of entries: {0})", RfcConnectionPool.DetachedConnections.Count); }
                     if (RfcUtilities.IsTraceOn(RfcTracing.LOCKING))
                     { RfcTrace.EndLockingEntry(); }
                  }
                  try
                  {
                     Close();
                  }
                  catch (RfcBaseException rfcEx)
                  {
                     // Close errors are only logged, so releasing does not fail on them.
                     RfcTrace.LogError("Error when closing single connection", rfcEx);
                     if (traceOn)
                     { RfcTrace.WriteText("Error when closing single connection: {0} --- see log for details", rfcEx.Message); }
                  }
               }
               else
               {
                  pool.Release(this);
               }
            }
            if (traceOn)
            {
               RfcTrace.EndApi(MethodBase.GetCurrentMethod());
            }
         }
         catch (Exception e)
         {
            RfcTrace.LogError("Error when releasing connection", e);
            if (traceOn)
            { RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e); }
            throw;
         }
      }

      /// <summary>
      /// Quick test of an established connection by calling the RFC_PING function module.
      /// </summary>
      internal void RfcPing()
      {
         bool traceOn = RfcUtilities.IsTraceOn( TraceLevel, RfcTracing.METHOD_ENTRIES_AND_EXITS );
         if (traceOn)
         { RfcTrace.BeginApi( this, MethodBase.GetCurrentMethod() ); }

         try
         {
            WriteRfcCallBegin( "RFC_PING" );
            WriteRfcCallEnd();
            RfcReceive(null);

            if (traceOn)
            { RfcTrace.EndApi( MethodBase.GetCurrentMethod() ); }
         }
         catch (Exception e)
         {
            if (traceOn)
            { RfcTrace.EndApi( MethodBase.GetCurrentMethod(), e ); }
            throw;
         }
      }

      /// <summary>
      /// This function launches the SAP GUI
      /// </summary>
      /// <param name="options">logon parameters</param>
      private void AttachSAPGui(RfcConfigParameters options)
      {
         bool traceOn = RfcUtilities.IsTraceOn( TraceLevel, RfcTracing.METHOD_ENTRIES_AND_EXITS );
         if (traceOn)
         { RfcTrace.BeginApi( this, MethodBase.GetCurrentMethod(), new object[] { options } ); }

         try
         {
            RfcFunction prepareAttachFunc = new RfcFunction( systemPrepareAttachGuiMetadata );
            prepareAttachFunc.SystemFunction = true;
            prepareAttachFunc.KeepRfcServerContext = true;

            prepareAttachFunc.SetValue( "GUI", (int)control.useSAPGUI );
            // DEBUG is passed only for exactly 1. Other non-zero values still force the GUI but
            // are not passed on.
            if (control.abapDebug == 1)
            {
               prepareAttachFunc.SetValue( "DEBUG", 1 );
            }

            bool withSNCLogon = (options.GetSncMode() > 0);
            if (withSNCLogon)
            {
               prepareAttachFunc.SetValue( "SNC", 1 );
            }

            prepareAttachFunc.RfcCallReceive(this);
            string startGuiCommand = prepareAttachFunc.GetString("START_GUI_COMMAND");
            if (traceOn)
            { RfcTrace.WriteText( "Original StartGuiCommand: {0}", startGuiCommand ); }

            string systemId;
            int systemNumber;
            string sapGuiId = prepareAttachFunc.GetString("SAPGUI_ID");

            string hostName = null;
            options.TryGetValue("ASHOST", out hostName);
            string sapRouter = null;
            options.TryGetValue("SAPROUTER", out sapRouter);

            StringBuilder guiParams = new StringBuilder(64);
            // With ASHOST the command is built locally. Otherwise the partner's START_GUI_COMMAND
            // is used with only the router prepended.
            if (!String.IsNullOrEmpty(hostName))
            {
               systemId = control.sysid;
               // A non-numeric system number counts as 0.
               if (!Int32.TryParse(control.sysnr, out systemNumber))
               {
                  systemNumber = 0;
               }

               if (String.IsNullOrEmpty(sapRouter))
               {
                  guiParams.Append("/H/");
               }
               else if (sapRouter.EndsWith("/H/"))
               {
                  guiParams.Append(sapRouter);
               }
               else
               {
                  guiParams.Append( sapRouter ).Append( "/H/" );
               }
               // The GUI port is 3200 plus the system number, e.g. with no router, host "hostA"
               // and sysnr "05" the command is "/H/hostA/S/3205".
               guiParams.Append( hostName ).Append( "/S/" ).Append( 3200 + systemNumber );
               if (withSNCLogon)
               {
                  int sncQop = 8;
                  // A missing or non-numeric QOP parses to 0, which the range check turns into 8.
                  Int32.TryParse(options.ContainsKey("SNC_QOP") ? options["SNC_QOP"] : null, out sncQop);
                  if (sncQop < 1 || sncQop > 9)
                  {
                     sncQop = 8;
                  }
                  string sncPartner = "";
                  if (options.ContainsKey("SNC_PARTNERNAME"))
                  {
                     sncPartner = options["SNC_PARTNERNAME"];
                  }
                  guiParams.Append(" SNC_PARTNERNAME=\"").Append(sncPartner).Append("\" SNC_QOP=").Append(sncQop);
               }
               startGuiCommand = guiParams.ToString();
            }
            else
            {
               systemId = prepareAttachFunc.GetString("SYSTEM_ID");
               systemNumber = prepareAttachFunc.GetInt("SYSTEM_NR");
               if (!String.IsNullOrEmpty(sapRouter))
               {
                  if (sapRouter.EndsWith("/H/"))
                  {
                     // A router ending in "/H/" has those three chars cut off.
                     guiParams.Append(sapRouter, 0, sapRouter.Length - 3);
                  }
                  else
                  {
                     guiParams.Append(sapRouter);
                  }
               }
               startGuiCommand = guiParams.Append(startGuiCommand).ToString();
            }

            if (traceOn)
            { RfcTrace.WriteText( "Revised StartGuiCommand: {0}", startGuiCommand ); }

            string errorMsg = "";
            // On success, errorMsg carries the connect string that SYSTEM_FINISH_ATTACH_GUI
            // receives.
            int errorCode = (int)RfcSAPGui.LaunchGui( startGuiCommand, sapGuiId, systemId, (uint)systemNumber, ref errorMsg, RfcUtilities.IsTraceOn( TraceLevel, RfcTracing.METHOD_ENTRIES_AND_EXITS ) );

            /* Report error or connect string */
            RfcFunction finishAttachFunc = new RfcFunction( systemFinishAttachGuiMetadata );
            finishAttachFunc.KeepRfcServerContext = true;
            finishAttachFunc.SystemFunction = true;
            if (errorCode == 0)
            {
               finishAttachFunc.SetValue( "CONNECTSTRING", errorMsg );
            }
            else
            {
               finishAttachFunc.SetValue( "MESSAGE", errorMsg );
            }
            finishAttachFunc.SetValue( "SAPGUI_ID", sapGuiId );
            // The finish call is made before any error is thrown, so the partner learns the
            // outcome either way.
            finishAttachFunc.RfcCallReceive(this);
            if (errorCode != 0)
            {
               throw new RfcInvalidStateException( "Launching SAP GUI failed: " + errorMsg );
            }

            /* invoke SYSTEM_INVISIBLE_GUI later */
            invokeInvisibleGui = (control.useSAPGUI == 2);

            if (traceOn)
            { RfcTrace.EndApi( MethodBase.GetCurrentMethod() ); }
         }
         catch (Exception ex)
         {
            if (traceOn)
            { RfcTrace.EndApi( MethodBase.GetCurrentMethod(), ex ); }
            throw;
         }
      }

      /// <summary>
      /// Creates the metadata for ABAP function module SYSTEM_FINISH_ATTACH_GUI
      /// </summary>
      /// <returns>metadata</returns>
      private static RfcFunctionMetadata CreateSystemFinishAttachGuiMetadata()
      {
         RfcFunctionMetadata finishAttachFunc = new RfcFunctionMetadata( "SYSTEM_FINISH_ATTACH_GUI" );

         finishAttachFunc.AddParameter( new RfcParameterMetadata( "MESSAGE", RfcDataType.CHAR, 128, 256, RfcDirection.IMPORT, false ) );
         finishAttachFunc.AddParameter( new RfcParameterMetadata( "CONNECTSTRING", RfcDataType.CHAR, 1024, 2048, RfcDirection.IMPORT, false ) );
         finishAttachFunc.AddParameter( new RfcParameterMetadata( "SAPGUI_ID", RfcDataType.CHAR, 32, 64, RfcDirection.IMPORT, false ) );
         finishAttachFunc.Lock();
         return finishAttachFunc;
      }

      /// <summary>
      /// Creates the metadata for ABAP function module SYSTEM_PREPARE_ATTACH_GUI
      /// </summary>
      /// <returns>metadata</returns>
      private static RfcFunctionMetadata CreateSystemPrepareAttachGuiMetadata()
      {
         RfcFunctionMetadata prepareAttachFunc = new RfcFunctionMetadata( "SYSTEM_PREPARE_ATTACH_GUI" );

         prepareAttachFunc.AddParameter( new RfcParameterMetadata( "DEBUG", RfcDataType.INT4, RfcDirection.IMPORT, true ) );
         prepareAttachFunc.AddParameter( new RfcParameterMetadata( "GUI", RfcDataType.INT4, RfcDirection.IMPORT, true ) );
         prepareAttachFunc.AddParameter( new RfcParameterMetadata( "SNC", RfcDataType.INT4, RfcDirection.IMPORT, true ) );
         prepareAttachFunc.AddParameter( new RfcParameterMetadata( "START_GUI_COMMAND", RfcDataType.CHAR, 1024, 2048, RfcDirection.EXPORT, false ) );
         prepareAttachFunc.AddParameter( new RfcParameterMetadata( "SYSTEM_ID", RfcDataType.CHAR, 8, 16, RfcDirection.EXPORT, false ) );
         prepareAttachFunc.AddParameter( new RfcParameterMetadata( "SYSTEM_NR", RfcDataType.INT4, RfcDirection.EXPORT, false ) );
         prepareAttachFunc.AddParameter( new RfcParameterMetadata( "SAPGUI_ID", RfcDataType.CHAR, 32, 64, RfcDirection.EXPORT, false ) );
 
         prepareAttachFunc.Lock();
         return prepareAttachFunc;
      }

      /// <summary>
      /// Calls the ABAP function module SYSTEM_INVISIBLE_GUI if this was requested when attaching the SAP GUI
      /// </summary>
      internal void InvokeInvisibleGui()
      {
         bool traceOn = RfcUtilities.IsTraceOn( TraceLevel, RfcTracing.METHOD_ENTRIES_AND_EXITS );
         if (traceOn)
         { RfcTrace.BeginApi( this, MethodBase.GetCurrentMethod() ); }

         try
         {
            // Set only by AttachSAPGui, when USE_SAPGUI is 2.
            if (invokeInvisibleGui)
            {
               if (RfcUtilities.IsTraceOn( TraceLevel, RfcTracing.METHOD_ENTRIES_AND_EXITS ))
               { RfcTrace.WriteText("----- calling SYSTEM_INVISIBLE_GUI -----"); }
               WriteRfcCallBegin( "SYSTEM_INVISIBLE_GUI" );
               WriteRfcCallEnd();
               RfcReceive(null);
            }
            if (traceOn)
            { RfcTrace.EndApi( MethodBase.GetCurrentMethod() ); }
         }
         catch (Exception e)
         {
            if (traceOn)
            { RfcTrace.EndApi( MethodBase.GetCurrentMethod(), e ); }
            throw;
         }
      }

      private void ResetRfcSessionHeader()
      {
         control.headerWritten = false;     // resend session logon
         control.infoWritten = false;
      }

      /// <summary>
      /// Resets the server context for NetWeaver Connector Server
      /// </summary>
      internal void ResetNCOServerContext()
      {
         ResetRfcSessionHeader();
         if
         (this.rfcServerContext != null)
         {
            rfcServerContext.inSessionCleanup = true;       // re-entrant protection
            CleanupSessionInfo(rfcServerContext.sessionID);
            if (this.rfcServerContext != null)
            {
               this.rfcServerContext.Stateful = false;
               this.rfcServerContext = null;
            }
         }
         if (control.passport != null)
         {
            control.passport.Dispose();
            control.passport = null;
         }
      }

      internal void CleanupSessionInfo(string sessionId)
      {
         RfcSessionManager.SessionProvider.DestroySession(sessionId);
         RfcSessionManager.RemoveClientSession(sessionId);
         RfcSessionManager.RemoveServerSession(sessionId);
      }

      /// <summary>
      /// Resets the server context on the partner side by calling SYSTEM_RESET_RFC_SERVER, if not done yet
      /// </summary>
      internal void ResetSAPServerContext()
      {
         bool traceOn = RfcUtilities.IsTraceOn( TraceLevel, RfcTracing.METHOD_ENTRIES_AND_EXITS );
         if (traceOn)
         { RfcTrace.BeginApi( this, System.Reflection.MethodBase.GetCurrentMethod() ); }

         try
         {
            lastActivity = DateTime.Now;
            // The reset call is sent at most once until the flag is cleared. The partner can also
            // report it through RfcServerResetDone.
            if (!control.rfcServerResetDone)
            {
               WriteRfcCallBegin( "SYSTEM_RESET_RFC_SERVER" );
               WriteRfcCallEnd();
               RfcReceive(null);
               control.rfcServerResetDone = true;
            }
            ResetRfcSessionHeader();
            if (control.passport != null)
            {
               control.passport.Dispose();
               control.passport = null;
            }
            if (traceOn)
            { RfcTrace.EndApi( MethodBase.GetCurrentMethod() ); }
         }
         catch (Exception e)
         {
            if (traceOn)
            { RfcTrace.EndApi( MethodBase.GetCurrentMethod(), e ); }
            throw;
         }
         finally
         {
            // Delta tables are dropped even when the reset call fails.
            ResetDM();
         }
      }

      /// <summary>
      /// Called from the thread pool.
      /// </summary>
      /// <param name="rfcConnObj">The object has to be an <see cref="RfcConnection"/> object.</param>
      internal static void RfcServerWorkerThreadProc( object rfcConnObj )
      {
         RfcConnection rfcConn = rfcConnObj as RfcConnection;
         if (rfcConn == null)
         {
            RfcTrace.LogError( "{0} called with unsuitable connection: {1}", MethodBase.GetCurrentMethod(), (rfcConnObj == null ? "null" : rfcConnObj.GetType().Name) );
            return;
         }

         RfcServer server = rfcConn.RFCServer;
         try
         {
            // Waits up to CPIC_TIMEOUT (30000 ms) for a request.
            RFC_RC returnCode = rfcConn.Accept(CPIC_TIMEOUT);
            if (returnCode == RFC_RC.OK)
            {
               // Counts the threads inside Dispatch. When the count falls to zero or below,
               // waiters on server.mutex are woken.
               Interlocked.Increment( ref RfcServer.activeListenerThreads );
               try
               {
                  try
                  {
                     rfcConn.Dispatch();
                  }
                  catch (RfcCommunicationException rfcCommEx)
                  {
                     // A conversation type mismatch resets the session and re-accepts on the same
                     // handle instead of failing.
                     if (rfcCommEx.CpicErrorCode == CPIC_CM.CM_CONVERSATION_TYPE_MISMATCH)
                     {
                        if (rfcConn.Handle != 0)
                        {
                           rfcConn.ResetNCOServerContext();
                           if (rfcConn.Driver != null)
                           {
                              rfcConn.Driver.ReAccept();
                           }
                        }
                     }
                     else
                     {
                        throw;
                     }
                  }
               }
               finally
               {
                  Interlocked.Decrement( ref RfcServer.activeListenerThreads );
                  if (server != null && RfcServer.activeListenerThreads <= 0)
                  {
                     if (RfcUtilities.IsTraceOn(RfcTracing.LOCKING))
                     { RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), server.mutex); }
                     lock (server.mutex)
                     {
                        if (RfcUtilities.IsTraceOn(RfcTracing.LOCKING))
                        { RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), server.mutex); }
                        try
                        {
                           Monitor.PulseAll( server.mutex );      // wake up the ListenThread
                        }
                        finally
                        {
                           if (RfcUtilities.IsTraceOn(RfcTracing.LOCKING))
                           { RfcTrace.EndLockingEntry(); }
                        }
                     }
                  }
               }
            }
            else
            {
               // No request accepted (e.g. timeout or closed conversation): the connection is no longer busy
               rfcConn.control.busy = false;
               if (RfcUtilities.IsTraceOn( rfcConn.TraceLevel, RfcTracing.METHOD_ENTRIES_AND_EXITS ))
               { RfcTrace.WriteText( "Non-OK return code when calling RfcConnection.Accept: {0}", returnCode.ToString() ); }
            }
         }
         catch (RfcAbapClassException rfcEx)
         {
            // ABAP exceptions are only logged. The connection is not closed here.
            RfcTrace.LogError( rfcEx );
         }
         catch (RfcAbapClassicException rfcEx)
         {
            RfcTrace.LogError( rfcEx );
         }
         catch (Exception ex)
         {
            RfcTrace.LogError( ex );
            // Any other error takes the connection out of the server's set.
            if (server != null)
            {
               server.CloseConnection(rfcConn);
               server.UpdateConnections();
               server.CheckState();
            }
         }
         finally
         {
            if (server != null && server.UpdateConnectionsRequired)
            {
               try
               {
                  // Errors here are dropped so the finally cannot replace the original outcome.
                  server.UpdateConnections();
               }
               catch (Exception)
               {
               }
            }
         }
      }

      /// <summary>
      /// Loops and processes incoming RFC requests
      /// </summary>
      /// <returns>The status of the last call to Accept, i.e.
      /// <see cref="RFC_RC.OK"/> or <see cref="RFC_RC.CLOSED"/></returns>
      internal RFC_RC AcceptAndDispatch()
      {
         if (RfcUtilities.IsTraceOn(TraceLevel, RfcTracing.METHOD_ENTRIES_AND_EXITS))
         { RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod()); }

         RFC_RC rc = RFC_RC.OK;
         try
         {
            // Only CLOSED ends the loop; timeouts and other codes lead to another accept. An
            // exception also ends the loop, and the last rc is returned, which may be OK.
            while (rc != RFC_RC.CLOSED)
            {
               rc = Accept(CPIC_TIMEOUT);
               if (rc == RFC_RC.OK)
               {
                  Dispatch();
               }
            }
         }
         catch (Exception ex)
         {
            RfcTrace.LogError(ex);
            if (RfcUtilities.IsTraceOn(TraceLevel, RfcTracing.METHOD_ENTRIES_AND_EXITS))
            {
               RfcTrace.WriteText("{0}.{1} exits normally, but incurred an error: {2} --- see log for details", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
            }
         }
         if (RfcUtilities.IsTraceOn(TraceLevel, RfcTracing.METHOD_ENTRIES_AND_EXITS))
         { RfcTrace.EndApi(MethodBase.GetCurrentMethod(), rc.ToString()); }
         return rc;
      }

      /// <summary>
      /// Accepts an incoming RFC request
      /// </summary>
      /// <param name="timeout">timeout value in ms or -1 for no timeout</param>
      /// <returns>
      /// One of the return codes defined in <see cref="RFC_RC"/>. The most two most important
      /// values are <see cref="RFC_RC.OK"/> and <see cref="RFC_RC.CLOSED"/>. <see cref="RFC_RC.OK"/>
      /// is returned if a new RFC request was successfully accepted. <see cref="RFC_RC.CLOSED"/>
      /// is returned if the underlying RFC connection was closed.
      /// </returns>
      private RFC_RC Accept(int timeout)
      {
         bool traceOn = RfcUtilities.IsTraceOn( TraceLevel, RfcTracing.METHOD_ENTRIES_AND_EXITS );
         if (traceOn)
         { RfcTrace.BeginApi( this, MethodBase.GetCurrentMethod(), new object[] { timeout } ); }

         try
         {
            lastActivity = DateTime.Now;
            // The driver's int is cast to RFC_RC, so both must use the same codes.
            RFC_RC rc = (RFC_RC)driver.Accept(timeout);
            if (traceOn)
            { RfcTrace.EndApi( MethodBase.GetCurrentMethod(), rc.ToString() ); }
            return rc;
         }
         catch (Exception e)
         {
            if (traceOn)
            { RfcTrace.EndApi( MethodBase.GetCurrentMethod(), e ); }
            throw;
         }
      }

      /// <summary>
      /// Internal function used when we're dispatching a function.
      /// This reads the RFC request until it receives the function name,
      /// then it calls the function dispatcher.
      /// </summary>
      internal void Dispatch()
      {
         bool traceOn = RfcUtilities.IsTraceOn( TraceLevel, RfcTracing.METHOD_ENTRIES_AND_EXITS );
         if (traceOn)
         { RfcTrace.BeginApi( this, MethodBase.GetCurrentMethod() ); }

         try
         {
            if (!IsTQBG)
            {
               // Raised for the duration of the request so that InCallbackMode is true while it is
               // handled. The finally below lowers it again.
               callbackCount = (short)(callbackCount + 1);
            }

            // A request on a connection without a server cannot be handled, so the partner gets a
            // function-not-found error.
            if (rfcServer == null)
            {
               RfcFunctionNotFoundException ex = new RfcFunctionNotFoundException("RFC callback server not available");
               SendRfcError(ex);
               throw ex;
            }

            // SNC partner admission is checked before any request data is read.
            if (driver.IsSncOn && !this.rfcServer.accessInfo.IsSncPartnerAdmitted(driver.SncPartnerKey))
            {
               RfcServerAuthorizationException ex = new RfcServerAuthorizationException("access denied (SNC partner): " + driver.SncPartnerName);
               ReturnRfcServerError(ex);
               throw ex;
            }

            if (rfcServer.State != RfcServerState.Initial && rfcServer.State != RfcServerState.Running)
            {
               var ex = new RfcInvalidStateException("illegal server state: " + rfcServer.State);
               SendRfcError(ex);
               throw ex;
            }

            System.Exception ioex = null;
            RFCID rid = RFCID.NotUsed;
            try
            {
               // Only codepage exceptions are caught here. They are answered to the partner below
               // instead of being rethrown from the read.
               rid = ReadUpTo(RFCGET.FUNCTIONNAME, null, RFCID.FunctionName);
            }
            catch (RfcCodepageConversionException e)
            {
               ioex = e;
            }
            catch (RfcInvalidCodepageException e)
            {
               ioex = e;
            }

            // A zero id returns the connection to listening without sending any reply.
            if (rid == 0)
            {
               // I/O error, cannot continue
               rfcServer.ReListen(this);

               if (traceOn)
               {
                  if (ioex == null)
                  {
                     RfcTrace.WriteText("returning immediately");
                  }
                  else
                  {
                     RfcTrace.WriteText("aborting because of {0}: {1}", ioex.GetType().Name, ioex.Message);
                  }
                  RfcTrace.EndApi(MethodBase.GetCurrentMethod());
               }
               return;
            }

            if (String.IsNullOrEmpty(control.sysid))
            {
               // A placeholder keeps the system admission check from running on an empty id.
               control.sysid = "<UNKNOWN>";
            }

            // we wait for the function name since we want to catch exceptions and also ignore if a client just connects
            if (rid != RFCID.FunctionName || String.IsNullOrEmpty(control.functionName))
            {
               if (ioex == null)
               {
                  ioex = new RfcInvalidStateException("unable to determine function name");
               }

               ReturnRfcServerError(ioex);
               throw ioex;
            }

            // System admission needs the sysid from the request header, so it runs after the read.
            if (!rfcServer.accessInfo.AdmittedSystem(control.sysid))
            {
               RfcServerAuthorizationException authEx = new RfcServerAuthorizationException("access denied (system): " + control.sysid);
               ReturnRfcServerError(authEx);
               throw authEx;
            }


            bool newContext = (this.rfcServerContext == null);
            if (newContext)
            {
               this.rfcServerContext = new RfcServerContext(this);
               // A new context is stateful when there is no CPIC handle or the server is stateful.
               if (Handle == 0 || rfcServer.IsStateful)
               {
                  this.rfcServerContext.Stateful = true;
               }
            }

            if (control.rfcRole == 'S')
            {
               // Set session provider context for server connections.
               RfcSessionProvider.serverContext = this.rfcServerContext;
            }

            try
            {
               try
               {
                  // Creates and authenticates a new session, or checks that the existing one is
                  // still alive, before the handler runs.
                  CreateOrActivateSession(newContext);
                  this.rfcServer.Dispatch(this);
               }
               catch (RfcBaseException rfcEx)
               {
                  // RfcServerAuthenticationException and RfcInvalidSessionException require an ErrorMessage
                  if (!IsTQBG)
                  {
                     if (rfcEx is RfcServerAuthenticationException || rfcEx is RfcInvalidSessionException)
                     {
                        try
                        {
                           ReturnRfcServerError(rfcEx);
                        }
                        catch (Exception)
                        {
                           RfcTrace.LogError( rfcEx );
                           throw;
                        }
                     }
                  }
                  throw;
               }
            }
            finally
            {
               // End the call context
               if (!IsTQBG)
               {
                  // decrement if it's not the TQUEUEBACKGROUND request
                  callbackCount = (short)(callbackCount - 1);
               }

               // busy is cleared only when no nested request is still active.
               if (callbackCount == 0)
               {
                  control.busy = false;
               }
               // The serialization mask applies to one request only.
               control.serializationMask = 0;
            }

            if (!IsTQBG)
            {
               if (rfcServer.State == RfcServerState.Stopping)        // Server is to be stopped?
               {
                  rfcServer.CloseConnection(this);
               }
               else
               {
                  rfcServer.ReListen(this); // From now on, rfcConnection is free to serve new requests.
               }
            }
            if (traceOn)
            { RfcTrace.EndApi( MethodBase.GetCurrentMethod() ); }
         }
         catch (Exception ex)
         {
            RfcTrace.LogError(ex);
            if (traceOn)
            { RfcTrace.EndApi( MethodBase.GetCurrentMethod(), ex ); }
            throw;
         }
         finally
         {
            // Cleared on every exit, so a thread never keeps another connection's context.
            RfcSessionProvider.serverContext = null;
         }
      }

      internal void CreateOrActivateSession( bool newContext )
      {
         if (newContext)
         {
            this.rfcServerContext.sessionID = RfcSessionManager.SessionProvider.CreateSession();
            if (rfcServer.SecurityHandler != null)
            {
               // UnscramblePassword consumes the partner's scrambled password, so the logon check
               // sees it only once. The client certificate is passed only when TLS certificate
               // logon was flagged.
               RfcSecurityData securityData = RfcSecurityDataFactory.CreateSecurityData(
                  this.control.user, this.UnscramblePassword(), this.control.sso2, 
          driver.SncPartnerName, driver.SncPartnerKey,
                  this.control.TLSClientCertificateLogon ? this.control.remoteCertificate : null);
               if (!rfcServer.SecurityHandler.LogonCheck(rfcServerContext, securityData))
               {
                  throw new RfcServerAuthenticationException("authentication failed for user " + RfcUtilities.RobustToString(control.user));
               }
            }

            RfcSessionManager.AddServerSession(this.rfcServerContext);
         }
         else
         {
            // A reused context whose session has expired is rejected, and Dispatch reports this to
            // the partner.
            if (!RfcSessionManager.SessionProvider.IsAlive(this.rfcServerContext.sessionID))
            {
               throw new RfcInvalidSessionException("Session expired");
            }
            RfcSessionManager.SessionProvider.ActivateSession(this.rfcServerContext.sessionID);
         }
      }

      /// <summary>
      /// To be called after an exception has been thrown during an RFC request.
      /// </summary>
      /// <remarks>
      /// Application exceptions raise the application error event and their inner exception is returned;
      /// all other exceptions raise the server error event. ABAP exceptions are returned to the partner,
      /// any other exception is returned as well, after which the connection is closed and the server re-registers.
      /// </remarks>
      /// <param name="ex">the exception object which shall be returned to the partner</param>
      internal void ReturnRfcServerError(Exception ex)
      {
         bool traceOn = RfcUtilities.IsTraceOn( TraceLevel, RfcTracing.METHOD_ENTRIES_AND_EXITS );
         if (traceOn)
         {RfcTrace.BeginApi( this, MethodBase.GetCurrentMethod(), new object[] { ex == null ? (object)null : ex.GetType().ToString() + ":" + ex.Message }
         ); }
         try
         {
            if (ex == null)
            {
               if (traceOn)
               {
                  RfcTrace.WriteText("ignoring call with parameter ex == null");
               }
            }
            else if (this.rfcServer == null)
            {
               if (traceOn)
               {
                  RfcTrace.WriteText( "exception not returned to server since server is not available anymore (null): {0}", ex.Message );
               }
            }
            else
            {
               if (ex is RfcServerApplicationException)
               {
                  this.rfcServer.RaiseRfcServerApplicationErrorEvent( new RfcServerErrorEventArgs(rfcServerContext, ex) );
                  // strip off application exception to reveal ABAP exception for RFC standard
                  ex = ex.InnerException;
               }
               else
               {
                  this.rfcServer.RaiseRfcServerErrorEvent(new RfcServerErrorEventArgs(rfcServerContext, ex));
               }
               // ABAP - ERROR_MESSAGE
               if (ex is RfcAbapException || ex is RfcAbapClassException)
               {
                  // ABAP exceptions leave the connection open for the next request.
                  this.SendRfcError(ex);
               }
               else
               {
                  this.SendRfcError(ex);
                  // Held in a local so that ReregisterAndCheck still has the server if closing
                  // resets this.rfcServer.
                  var server = this.rfcServer;
                  server.CloseConnection(this);
                  server.ReregisterAndCheck();
               }
            }
            if (traceOn)
            { RfcTrace.EndApi( MethodBase.GetCurrentMethod() ); }
         }
         catch (Exception e)
         {
            if (traceOn)
            { RfcTrace.EndApi( MethodBase.GetCurrentMethod(), e ); }
            throw;
         }
      }

      /// <summary>
      /// Same as <see cref="Close()"/>, but logs system errors instead of throwing them
      /// </summary>
      internal void RobustClose()
      {
         try
         {
            Close();
         }
         catch (Exception ex)
         {
            string convID = ToString();
            RfcTrace.LogError("Error when closing {0}", ex, convID );
            if (TraceLevel != 0)
            { RfcTrace.WriteText("Error when closing {0}: {1} --- see log for details", convID, ex.Message); }
         }
      }

      /// <summary>
      /// Closes the connection and the underlying TCP connection
      /// </summary>
      internal void Close()
      {
         bool locking = RfcUtilities.IsTraceOn(RfcTracing.LOCKING);
         if (locking)
         { RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), this); }
         // Close and Cancel both lock this. Monitor locks are reentrant, so Cancel can call Close
         // while holding the lock.
         lock (this)
         {
            if (locking)
            { RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), this); }

            bool traceOn = RfcUtilities.IsTraceOn( TraceLevel, RfcTracing.METHOD_ENTRIES_AND_EXITS );
            if (traceOn)
            { RfcTrace.BeginApi( this, MethodBase.GetCurrentMethod() ); }

            try
            {
               // The driver is closed first, so no traffic runs while the state is reset.
               if (driver != null)
               {
                  driver.Close();
               }

               // The session id must be read before Reset, which drops rfcServerContext. It is
               // left alone when ResetNCOServerContext is already cleaning up that session.
               string sessionIdToDestroy = null;
               if (this.rfcServerContext == null || this.rfcServerContext.inSessionCleanup == false)
               {
                  sessionIdToDestroy = this.rfcServerContext == null ? null : this.rfcServerContext.sessionID;
               }
               this.Reset();

               if (sessionIdToDestroy != null)
               {
                  CleanupSessionInfo(sessionIdToDestroy);
               }
               if (traceOn)
               { RfcTrace.EndApi( MethodBase.GetCurrentMethod() ); }
            }
            catch (Exception e)
            {
               if (traceOn)
               { RfcTrace.EndApi( MethodBase.GetCurrentMethod(), e ); }
               throw;
            }
            finally
            {
               if (locking)
               { RfcTrace.EndLockingEntry(); }
            }
         }
      }

      /// <summary>
      /// Sends raw data directly to the I/O stream
      /// </summary>
      /// <param name="buffer">Data bytes</param>
      /// <param name="count">Number of bytes, or zero to send all</param>
      private void WriteBytes(byte[] buffer, int count)
      {
         ioStream.Write(buffer, count);
      }

      /// <summary>
      /// Sends raw data directly to the I/O stream
      /// </summary>
      /// <param name="buffer">Data bytes</param>
      /// <param name="count">Number of bytes, or zero to send all</param>
      private unsafe void WriteBytes(byte* buffer, int count)
      {
         ioStream.Write(buffer, count);
      }

      /// <summary>
      /// Completes an RFC request by sending any remaining data to the I/O stream
      /// </summary>
      internal void WriteFlush()
      {
         lastActivity = DateTime.Now;
         ioStream.WriteFlush();
      }

      /// <summary>
      /// Reinitializes the RFC I/O buffer
      /// </summary>
      /// <param name="forRead">True if preparing for reading, false if preparing for writing</param>
      internal void ResetRfcIOBuffer(bool forRead)
      {
         lastActivity = DateTime.Now;
         ioStream.ResetBuffer(forRead);
      }

      /// <summary>
      /// Generates the RFC container header
      /// </summary>
      /// <param name="rid">The container identifier</param>
      /// <param name="length">The length of the container content</param>
      internal unsafe void WriteRfcIDBegin(RFCID rid, int length)
      {
         RFCPRO_HEADER header = new RFCPRO_HEADER(rid, length);
         // Sends 8 header bytes when the length needs the 4-byte form, otherwise 4.
         WriteBytes((byte*)&header.rid, (header.leng16 == RfcSAPProtocol.SAP_INT4_REQUIRED) ? 8 : 4);
      }

      /// <summary>
      /// Generates the RFC container footer
      /// </summary>
      /// <param name="rid">The container identifier</param>
      internal unsafe void WriteRfcIDEnd(RFCID rid)
      {
         RFCPRO_END end = new RFCPRO_END(rid);
         // The end mark is the 2-byte id alone.
         WriteBytes((byte*)&end.rid, 2);
      }

      /// <summary>
      /// Generates the RFC container containing the given data
      /// </summary>
      /// <param name="rid">The container identifier, specifying the data format</param>
      /// <param name="buffer">The data</param>
      /// <param name="length">The length of the data, or zero to send entire buffer</param>
      internal void WriteRfcData(RFCID rid, byte[] buffer, int length)
      {
         WriteRfcIDBegin(rid, length);
         if (buffer != null && length > 0)
         {
            WriteBytes(buffer, length);
         }
         WriteRfcIDEnd(rid);
      }

      /// <summary>
      /// Generates the RFC container containing the given data
      /// </summary>
      /// <param name="rid">The container identifier, specifying the data format</param>
      /// <param name="buffer">The data</param>
      /// <param name="length">The length of the data, or zero to send entire buffer</param>
      internal unsafe void WriteRfcData(RFCID rid, byte* buffer, int length)
      {
         WriteRfcIDBegin(rid, length);
         if (buffer != null && length > 0)
         {
            WriteBytes(buffer, length);
         }
         WriteRfcIDEnd(rid);
      }

      internal unsafe void WriteRfcInt(RFCID rid, int intVal)
      {
         intVal = RfcNumberConverter.Int32ToSAP_INT4(intVal);
         // Sent as 4 bytes in SAP int format.
         WriteRfcData(rid, (byte*)&intVal, sizeof(int));
      }

      /// <summary>
      /// Generates the RFC container containing the given UTF-16 encoded string in codepage-encoded form if the partner
      /// uses one-byte characters, otherwise as UTF-16 binary data.
      /// </summary>
      /// <param name="rid">The container identifier, specifying the data format</param>
      /// <param name="buffer">The data</param>
      internal unsafe void WriteRfcString(RFCID rid, string buffer)
      {
         // Null and empty strings both send an empty container.
         if (String.IsNullOrEmpty(buffer))
         {
            WriteRfcData( rid, (byte[])null, 0 );
            return;
         }

         // With fewer than two bytes per char the text goes through the codepage. Otherwise raw
         // .NET chars are sent, 2 bytes each, e.g. "ABC" gives 6 bytes.
         if (control.pcs < 2)
         {
            // send as character
            byte[] encbuf = CodepageConverter.GetBytes(buffer);
            WriteRfcData(rid, encbuf, encbuf.Length);
         }
         else
         {
            // send as binary
            fixed (char* pBuffer = buffer)
            {
               WriteRfcData(rid, (byte*)pBuffer, buffer.Length * 2);
            }
         }
      }


      /// <summary>
      /// Generates the RFC container containing the given UTF-16 encoded character array in codepage-encoded form if the partner
      /// uses one-byte characters, otherwise as UTF-16 binary data.
      /// </summary>
      /// <param name="rid">The container identifier, specifying the data format</param>
      /// <param name="buffer">The data</param>
      internal unsafe void WriteRfcChars(RFCID rid, char[] buffer)
      {
         if (buffer == null || buffer.Length == 0)
         {
            WriteRfcData( rid, (byte[])null, 0 );
            return;
         }

         if (control.pcs < 2)
         {
            // send as character
            byte[] encbuf = CodepageConverter.GetBytes(buffer);
            WriteRfcData(rid, encbuf, encbuf.Length);
         }
         else
         {
            // send as binary
            fixed (char* pBuffer = buffer)
            {
               WriteRfcData(rid, (byte*)pBuffer, buffer.Length * 2);
            }
         }
      }

      /// <summary>
      /// Sends a UTF-16 encoded string in UTF-8 encoded form.
      /// </summary>
      /// <param name="rid">The container identifier, specifying the data format</param>
      /// <param name="buffer">The data</param>
      internal void WriteRfcUTF8String(RFCID rid, string buffer)
      {
         if (String.IsNullOrEmpty(buffer))
         {
            WriteRfcData(rid, (byte[])null, 0);
            return;
         }

         // send as UTF-8 character
         byte[] encbuf = GetUTF8CodepageConverter().GetBytes(buffer);
         WriteRfcData(rid, encbuf, encbuf.Length);
      }

      /// <summary>
      /// Sends a UTF-16 encoded character array in UTF-8 encoded form.
      /// </summary>
      /// <param name="rid">The container identifier, specifying the data format</param>
      /// <param name="buffer">The data</param>
      internal void WriteRfcUTF8Chars(RFCID rid, char[] buffer)
      {
         if (buffer == null || buffer.Length == 0)
         {
            WriteRfcData(rid, (byte[])null, 0);
            return;
         }

         // send as UTF-8 character
         byte[] encbuf = GetUTF8CodepageConverter().GetBytes(buffer);
         WriteRfcData(rid, encbuf, encbuf.Length);
      }

      /// <summary>
      /// Generates the metadata info about the given table data
      /// </summary>
      /// <param name="rowCount">The number of occurrances</param>
      /// <param name="rowLength">The length of the row</param>
      internal unsafe void WriteRfcTableInfo(int rowCount, int rowLength)
      {
         RFCTABINFO tabinfo;

         // Both fields go out in SAP int format.
         tabinfo.fill = RfcNumberConverter.Int32ToSAP_INT4(rowCount);
         tabinfo.leng = RfcNumberConverter.Int32ToSAP_INT4(rowLength);
         WriteRfcData(RFCID.TableInfo, (byte*)&tabinfo, sizeof(RFCTABINFO));
      }

      /// <summary>
      /// Reads and parses the RFC metadata information for table data
      /// </summary>
      /// <param name="rowCount">The number of occurrances</param>
      /// <param name="rowLength">The length of the row</param>
      /// <param name="length">The length of the RFC container</param>
      internal unsafe void ReadRfcTableInfo(out int rowCount, out int rowLength, int length)
      {
         RFCTABINFO tabinfo;

         ReadRfcData((byte*)&tabinfo, sizeof(RFCTABINFO), length, false);
         rowCount = RfcNumberConverter.SAP_INT4ToInt32(tabinfo.fill);
         rowLength = RfcNumberConverter.SAP_INT4ToInt32(tabinfo.leng);
      }

      /// <summary>
      /// Reads and parses a delta log container
      /// </summary>
      /// <param name="delta">The parsed delta log container</param>
      /// <param name="length">The length of the RFC container</param>
      internal unsafe void ReadRfcDeltaLog(out DELTA_LOG delta, int length)
      {
         DELTA_LOG log;

         ReadRfcData((byte*)&log, sizeof(DELTA_LOG), length, false);
         log.opcode = RfcNumberConverter.SAP_INT4ToInt32(log.opcode);
         log.objectId = RfcNumberConverter.SAP_INT4ToInt32(log.objectId);
         log.line = RfcNumberConverter.SAP_INT4ToInt32(log.line);
         delta = log;
      }

      /// <summary>
      /// Reads raw bytes from the I/O stream into the given buffer
      /// </summary>
      /// <param name="buffer">The buffer, or null to skip the data there</param>
      /// <param name="count">The number of bytes to read</param>
      private int ReadBytes(byte[] buffer, int count)
      {
         // Only the managed overload checks the buffer size.
         if (buffer != null && buffer.Length < count)
         {
            throw new ArgumentException( string.Format("count is greater than the buffer size ({0} > {1})", count, buffer.Length ) );
         }

         try
         {
            return ioStream.Read(buffer, count);
         }
         catch (RfcCommunicationException rfcEx)
         {
            if (rfcEx.HasCpicMessage)
            {
               // communication event on CPIC level; automatically read until RFCID_END is encountered, preparing for next read
               try
               {
                  ReadUpTo( RFCGET.DATA, null, RFCID.NotUsed );
               }
               catch (Exception)
               {
                  RfcTrace.LogError( rfcEx );
                  throw;
               }
            }
            throw;
         }
      }

      /// <summary>
      /// Reads raw bytes from the I/O stream into the given buffer
      /// </summary>
      /// <param name="buffer">The buffer, or null to skip the data there</param>
      /// <param name="count">The number of bytes to read</param>
      private unsafe int ReadBytes(byte* buffer, int count)
      {
         try
         {
            return ioStream.Read(buffer, count);
         }
         catch (RfcCommunicationException rfcEx)
         {
            if (rfcEx.HasCpicMessage)
            {
               // communication event on CPIC level; automatically read until RFCID_END is encountered, preparing for next read
               try
               {
                  ReadUpTo(RFCGET.DATA, null, RFCID.NotUsed);
               }
               catch (Exception)
               {
                  RfcTrace.LogError(rfcEx);
                  throw;
               }
               // error raised on RFC level, e.g. codepage conversion error 
               if (RFC_RC.OK != control.rc)
               {
                  ThrowRfcErrorMsg();
               }
            }
            throw;
         }
      }

      /// <summary>
      /// Skips bytes from the I/O stream
      /// </summary>
      /// <param name="count">The number of bytes to skip</param>
      internal unsafe int SkipBytes(int count)
      {
         int rc;
         try
         {
            rc = ioStream.Read((byte*)null, count);
         }
         catch (RfcCommunicationException rfcEx)
         {
            if (rfcEx.HasCpicMessage)
            {
               // communication event on CPIC level; automatically read until RFCID_END is encountered, preparing for next read
               try
               {
                  ReadUpTo(RFCGET.DATA, null, RFCID.NotUsed);
               }
               catch (Exception)
               {
                  RfcTrace.LogError(rfcEx);
                  throw;
               }
            }
            throw;
         }
         return rc;
      }

      /// <summary>
      /// Completes an RFC response by ensuring that all remaining data is actually taken from the I/O stream 
      /// </summary>
      private void ReadFlush()
      {
         if (!IsTQBG)
         {
            ioStream.ReadFlush();
            // After a file stream, IOStream is reset, which points it back to the driver.
            if (ioStream is RfcFileStream)
            {
               IOStream = null;
            }
         }

         if (control.charset != control.communication_cp)
         {
            // A partner announcing 4102 or 4103 in its Unicode header switches this side to
            // two-byte chars.
            if (control.charset == 4102 || control.charset == 4103)
            {
               // reset these values on the header received
               control.pcs = 2;
               control.communication_cp = control.charset;
            }
         }
      }

      /// <summary>
      /// Reads a short from the I/O stream
      /// </summary>
      /// <returns>The short value</returns>
      internal unsafe short ReadRfcINT2()
      {
         short ret = 0;
         ReadBytes((byte*)&ret, sizeof(short));
         // Swapped only when the partner's integer format differs, as set in ReadRfcHeader.
         if (control.conv_int)
         {
            ret = RfcNumberConverter.SAP_INT2ToInt16(ret);
         }
         return ret;
      }

      /// <summary>
      /// Reads an integer from the I/O stream
      /// </summary>
      /// <returns>The integer value</returns>
      internal unsafe int ReadRfcINT4()
      {
         int ret = 0;
         ReadBytes((byte*)&ret, sizeof(int));
         if (control.conv_int)
         {
            ret = RfcNumberConverter.SAP_INT4ToInt32(ret);
         }
         return ret;
      }

      /// <summary>
      /// Reads a SAP-formatted integer from the I/O stream
      /// </summary>
      /// <returns>The integer value</returns>
      internal unsafe int ReadSAPINT4()
      {
         int ret = 0;
         ReadBytes((byte*)&ret, sizeof(int));
         // Always converted, like the values written by WriteRfcInt.
         ret = RfcNumberConverter.SAP_INT4ToInt32(ret);
         return ret;
      }

      /// <summary>
      /// Reads a long from the I/O stream
      /// </summary>
      /// <returns>The long value</returns>
      internal unsafe long ReadRfcINT8()
      {
         long ret = 0;
         ReadBytes((byte*)&ret, sizeof(long));
         if (control.conv_int)
         {
            ret = RfcNumberConverter.SAP_INT8ToInt64(ret);
         }
         return ret;
      }

      /// <summary>
      /// Reads a double from the I/O stream
      /// </summary>
      /// <returns>The double value</returns>
      internal unsafe double ReadRfcFloat()
      {
         double ret = 0;
         ReadBytes((byte*)&ret, sizeof(double));
         if (control.conv_float)
         {
            ret = RfcNumberConverter.SAPFloatToHostOrder( ret );
         }
         return ret;
      }

      /// <summary>
      /// Reads a decimal floating point value from the I/O stream
      /// </summary>
      /// <returns>The raw bytes of the value</returns>
      internal unsafe byte[] ReadRfcDecFloat(int length)
      {
         byte[] ret = new byte[length];
         ReadBytes(ret, length);
         // The bytes are reversed when the partner's float format differs.
         if (control.conv_float)
         {
            fixed (byte* buffer = &(ret[0]))
            {
               RfcNumberConverter.BytesReverse( buffer, length );
            }
         }
         return ret;
      }

      /// <summary>
      /// Reads the RFC container header
      /// </summary>
      /// <param name="length">The length of the content as stated in the header</param>
      /// <returns>The container identifier</returns>
      private unsafe RFCID ReadRfcIDBegin(out int length)
      {
         // The header starts with a 2-byte id and a 2-byte length. If the length field holds
         // SAP_INT4_REQUIRED, a 4-byte length follows, so headers are 4 or 8 bytes long.
         RFCPRO_HEADER header = new RFCPRO_HEADER(RFCID.NotUsed, 0);
         ReadBytes((byte*)&header.rid, 4);
         if (header.leng16 == RfcSAPProtocol.SAP_INT4_REQUIRED)
         {
            ReadBytes((byte*)&header.leng32, 4);
            length = RfcNumberConverter.SAP_INT4ToInt32(header.leng32);
         }
         else
         {
            // The short length is read as unsigned.
            length = (UInt16)RfcNumberConverter.SAP_INT2ToInt16(header.leng16);
         }
         return (RFCID)(UInt16)RfcNumberConverter.SAP_INT2ToInt16(header.rid);
      }

      /// <summary>
      /// Reads the RFC container footer
      /// </summary>
      /// <param name="expectedRid">The expected container identifier</param>
      private unsafe void ReadRfcIDEnd(RFCID expectedRid, ref RfcParameter param, ref RfcTable table)
      {
         RFCPRO_END end = new RFCPRO_END(RFCID.NotUsed);

         ReadBytes((byte*)&end.rid, 2);
         RFCID rid = (RFCID)(UInt16)RfcNumberConverter.SAP_INT2ToInt16(end.rid);
         if (expectedRid != rid)
         {
            if (param == null && table == null)
            {
               throw new RfcSerializationException( string.Format( "End mark {0} expected, but {1} received", RfcidToString(expectedRid), RfcidToString(rid)) );
            }
            else
            {
               string objectName;
               if (param != null)
               {
                  objectName = param.Metadata.Name;
               }
               else
               {
                  objectName = table.Metadata.Name;
               }
               throw new RfcSerializationException( string.Format( "End mark {0} expected, but {1} received while processing parameter {2}", RfcidToString(expectedRid), RfcidToString(rid), objectName) );
            }
         }
      }

      /// <summary>
      /// Reads the given amount of bytes from the RFC container
      /// </summary>
      /// <param name="buffer">The buffer in which to copy the data, or null to skip the data</param>
      /// <param name="srcLength">The number of bytes to copy into the buffer</param>
      /// <param name="skip">True to skip the bytes that could not be read</param>
      /// <returns>The number of bytes actually copied</returns>
      internal int ReadRfcData(byte[] buffer, int srcLength, bool skip)
      {
         int ret = ReadBytes(buffer, srcLength);
         // With skip, bytes the stream did not deliver are consumed so the next container starts
         // where expected.
         if (skip && ret < srcLength)
         {
            SkipBytes(srcLength - ret);
         }
         return ret;
      }

      /// <summary>
      /// Reads the given amount of bytes from the RFC container
      /// </summary>
      /// <param name="buffer">The buffer in which to copy the data, or null to skip the data</param>
      /// <param name="destLength">The size of the buffer</param>
      /// <param name="srcLength">The number of bytes to copy into the buffer</param>
      /// <param name="skip">True to skip the bytes that did not fit into the buffer</param>
      /// <returns>The number of bytes actually copied</returns>
      internal unsafe int ReadRfcData(byte* buffer, int destLength, int srcLength, bool skip)
      {
         // Reads at most the buffer size. With skip, the rest of srcLength is consumed, e.g.
         // destLength 8 and srcLength 12 read 8 bytes and skip 4.
         int len = (destLength < srcLength) ? destLength : srcLength;
         int ret = ReadBytes(buffer, len);
         if (skip && ret < srcLength)
         {
            SkipBytes(srcLength - ret);
         }
         return ret;
      }

      /// <summary>
      /// Reads the given amount of codepage converted characters from the RFC container and stores
      /// them the given buffer.
      /// </summary>
      /// <param name="buffer">The character buffer</param>
      /// <param name="offset">The logical position within the buffer</param>
      /// <param name="srcLength">The number of bytes to copy into the buffer</param>
      /// <returns></returns>
      internal unsafe int ReadRfcChars(char[] buffer, int offset, int srcLength)
      {
         if (srcLength == 0)
         {
            return 0;
         }
         if (control.conv_char)
         {
            // readBuffer grows to fit and is not shrunk here.
            if (this.readBuffer.Length < srcLength)
            {
               Array.Resize(ref this.readBuffer, srcLength);
            }
            ReadRfcData(this.readBuffer, srcLength, true);
            return CodepageConverter.GetChars( this.readBuffer, 0, srcLength, buffer, offset );
         }
         else
         {
            int len, read;
            fixed (char* pBuffer = &buffer[offset])
            {
               // This is the byte capacity of the rest of the char buffer. Surplus source bytes
               // are skipped, and the result counts chars, e.g. 20 bytes read give 10.
               len = (buffer.Length - offset) * 2;
               read = ReadRfcData( (byte*)pBuffer, len, srcLength, true );
            }
            return (read / 2);
         }
      }

      /// <summary>
      /// <inheritdoc cref="ReadRfcChars(char[], int, int)"/>
      /// </summary>
      /// <param name="buffer">The character buffer in unmanaged memory</param>
      /// <param name="destLength">The size of the target character buffer</param>
      /// <param name="srcLength">The number of bytes to copy into the buffer</param>
      /// <returns></returns>
      internal unsafe int ReadRfcChars(char* buffer, int destLength, int srcLength)
      {
         if (srcLength == 0)
         {
            return 0;
         }
         // With nowhere to store the data, the bytes are still consumed so the stream stays
         // aligned.
         if (null == buffer || destLength == 0)
         {
            this.SkipBytes( srcLength );
            return 0;
         }

         if (control.conv_char)
         {
            if (readBuffer.Length < srcLength)
            {
               Array.Resize( ref readBuffer, srcLength );
            }
            this.ReadRfcData( readBuffer, srcLength, true );
            fixed (byte* pReadBuffer = readBuffer)
            {
               destLength = CodepageConverter.GetChars( pReadBuffer, srcLength, buffer, destLength );
            }
            return destLength;
         }
         else
         {
            return (this.ReadRfcData( (byte*)buffer, destLength * 2, srcLength, true ) / 2);
         }
      }

      /// <summary>
      /// Reads the given amount of codepage converted characters from the RFC container
      /// </summary>
      /// <param name="srcLength">The number of characters to read</param>
      /// <returns>The string</returns>
      internal unsafe string ReadRfcString(int srcLength)
      {
         string ret = "";
         if (srcLength == 0)
         {
            return ret;
         }

         if (readBuffer.Length < srcLength)
         {
            Array.Resize(ref readBuffer, srcLength);
         }
         ReadRfcData(readBuffer, srcLength, true);

         // Trailing zero chars are cut pcs bytes at a time, and trailing blanks are trimmed
         // afterwards. With pcs 2, a final zero byte preceded by a non-zero byte is kept as half
         // of a char, e.g. x y 00 00 00 00 with y non-zero keeps 2 bytes.
         while (srcLength > 0 && readBuffer[srcLength - 1] == (byte)0)
         {
            if (control.pcs > 1 && readBuffer[srcLength - 2] != (byte)0)
            {
               break;
            }
            srcLength -= control.pcs;
         }

         if (control.conv_char)
         {
            ret = CodepageConverter.GetString( readBuffer, 0, srcLength ).TrimEnd(' ');
         }
         else
         {
            fixed (byte* pReadBuffer = readBuffer)
            {
               // srcLength counts bytes, e.g. 10 bytes give 5 chars.
               ret = new string( (char*)pReadBuffer, 0, srcLength / 2 ).TrimEnd(' ');
            }
         }
         return ret;
      }

      /// <summary>
      /// Reads the given amount of characters from the RFC container encoded in UTF-8 and converts it to UTF-16
      /// </summary>
      /// <param name="srcLength">The number of bytes to read</param>
      /// <returns>The character array</returns>
      internal char[] ReadRfcUTF8Chars(int srcLength)
      {
         if (0 == srcLength)
         {
            return new char[0];
         }

         if (srcLength > readBuffer.Length)
         {
            Array.Resize(ref readBuffer, srcLength);
         }
         ReadRfcData(readBuffer, srcLength, false);
         char[] ret = this.GetUTF8CodepageConverter().GetChars(readBuffer, 0, srcLength);
         if (srcLength > READ_BUFFER_LENGTH)
         {
            Array.Resize(ref readBuffer, READ_BUFFER_LENGTH); // give back to garbage collector
         }
         return ret;
      }

      /// <summary>
      /// Reads the given amount of characters from the RFC container encoded in UTF-8 and converts it to UTF-16
      /// </summary>
      /// <param name="srcLength">The number of bytes to read</param>
      /// <returns>The character string</returns>
      internal string ReadRfcUTF8String(int srcLength)
      {
         if (0 == srcLength)
         {
            return "";
         }

         if (srcLength > readBuffer.Length)
         {
            Array.Resize(ref readBuffer, srcLength);
         }
         ReadRfcData(readBuffer, srcLength, false);
         // retrieve the true length without trailing zero bytes
         for (; (srcLength > 0) && (readBuffer[srcLength - 1] == 0); srcLength--) ;

         string ret = this.GetUTF8CodepageConverter().GetString( readBuffer, 0, srcLength ).TrimEnd();
         if (srcLength > READ_BUFFER_LENGTH)
         {
            Array.Resize(ref readBuffer, READ_BUFFER_LENGTH); // give back to garbage collector
         }
         return ret;
      }

      /// <summary>
      /// Reads the Extended Passport from the server container sequence
      /// </summary>
      /// <param name="srcLength">The length of the container data in bytes</param>
      private void ReadRfcEpp(int srcLength)
      {
         if (RfcPassportManager.ServerPassportHandler == null && !RfcUtilities.IsWilyEnabled())
         {
            // no server handler means nobody is interested in the contents, so don't waste time with deserializing
            SkipBytes(srcLength);
            return;
         }

         // create new passport or update existing one
         if (srcLength > this.readBuffer.Length)
         {
            Array.Resize( ref this.readBuffer, srcLength );
         }
         ReadRfcData( this.readBuffer, srcLength, false );
         // The previous passport is disposed before it is replaced.
         if (this.control.passport != null)
         {
            this.control.passport.Dispose();
         }
         try
         {
            this.control.passport = new RfcPassport( this.readBuffer, 0, srcLength );
         }
         catch (RfcPassportException rfcEx)
         {
            RfcTrace.LogError( rfcEx );
         }
      }

      #endregion

      #region base connection functions

      /// <summary>
      /// The codepage converter
      /// </summary>
      internal RfcCodepageConverter CodepageConverter
      {
         get
         {
            bool traceOn = (codepageConverter == null || codepageConverter.SAPCodepage != control.communication_cp)
               && RfcUtilities.IsTraceOn( TraceLevel, RfcTracing.METHOD_ENTRIES_AND_EXITS );
            if (traceOn)
            { RfcTrace.BeginApi( this, MethodBase.GetCurrentMethod() ); }
            try
            {
               // Rebuilt whenever communication_cp changes, e.g. after ReadRfcHeader picks up a
               // new partner codepage.
               if (codepageConverter == null || codepageConverter.SAPCodepage != control.communication_cp)
               {

                  /*
                   * If a special substitution character is specified, we'll need to switch on the stopOnError
                   * flag in .NET, otherwise the default converter silently substitutes the invalid character
                   * by a question mark.
                   * On the other hand, if a special substitution character is specified but conversion errors
                   * shall be ignored in general, then we use the default converter and post-process the 
                   * characters.
                   */
                  string substChars = control.substituteSymbol.ToString();
                  bool stopOnError = (control.ignoreConvErr == 0);
                  codepageConverter = (stopOnError || substChars == "#")?
                           new RfcCodepageConverter(control.communication_cp, stopOnError, control.useSAPCodepages)
                           : new RfcCodepageConverter(control.communication_cp, substChars);
               }
               if (traceOn)
               { RfcTrace.EndApi( MethodBase.GetCurrentMethod(), RfcUtilities.RobustToString(codepageConverter) ); }
               return codepageConverter;
            }
            catch (Exception e)
            {
               if (traceOn)
               { RfcTrace.EndApi( MethodBase.GetCurrentMethod(), e ); }
               throw;
            }
         }
         set { codepageConverter = value; }
      }

      /// <summary>
      /// Returns a converter on request for the UTF-8 codepage
      /// </summary>
      /// <returns>A codepage converter suitable for UTF-8</returns>
      private RfcCodepageConverter GetUTF8CodepageConverter()
      {
         if (utf8CodepageConverter == null)
         {
            utf8CodepageConverter = new RfcCodepageConverter(4110);
         }
         return utf8CodepageConverter;
      }

      #endregion

      #region RFC protocol functions

      /// <summary>
      /// Generates the RFC session header
      /// </summary>
      internal unsafe void WriteRfcSessionHeader()
      {
         RFCHEADER header;
         header.version = 3;
         switch (control.pcs)
         {
            case 2:
               // UTF-16 big endian
               header.compression = 5;
               break;
            case 4:
               // UTF-32 big endian
               header.compression = 6;
               break;
            default:
               header.compression = 1;
               break;
         }
         // Partners with two- or four-byte chars are always told 4103 here, whatever
         // communication_cp holds.
         if (control.pcs < 2)
         {
            header.codepage = RfcNumberConverter.SAPCodepageToSAP_INT4(control.communication_cp);
         }
         else
         {
            header.codepage = RfcNumberConverter.SAPCodepageToSAP_INT4(4103);
         }
         header.intformat = SAPConnectorInfo.IntegerFormat;
         header.floatformat = SAPConnectorInfo.FloatFormat;
         WriteRfcData(RFCID.Header, (byte*)&header, sizeof(RFCHEADER));
         int proto = control.protocol;
         if (IsTQBG)
         {
            // ignore the XML compression setting when tunnelling BXML output
            proto &= (~RfcSAPProtocol.SAPCOMPR_BIT);
         }
         this.WriteRfcInt( RFCID.Protocol, proto );

         // Unicode header bytes: 0 to 3 hold codepage 4103, 4 the ignore-conversion flag, 5 the
         // engine type, 6 the char size, and from 7 the substitution char as four UTF-32 bytes.
         RFC_UNICODE_HEADER uniheader = new RFC_UNICODE_HEADER();
         byte[] uniheaderV3Buffer = new byte[RFC_UNICODE_HEADER.Size];
         uniheader.codepage = RfcNumberConverter.SAPCodepageToSAP_INT4( 4103 );
         byte[] bytes = BitConverter.GetBytes(uniheader.codepage);
         int uniheaderV3BufferIndex = bytes.Length;
         Buffer.BlockCopy(bytes, 0, uniheaderV3Buffer, 0, uniheaderV3BufferIndex);  // size must be 4
         uniheader.charSize = 2;
         uniheader.ignoreConvErr = (byte)(control.ignoreConvErr == 0 ? 0 : 1);
         uniheader.enginetype = (byte)9;
         uniheaderV3Buffer[uniheaderV3BufferIndex++] = uniheader.ignoreConvErr;
         uniheaderV3Buffer[uniheaderV3BufferIndex++] = uniheader.enginetype;
         uniheaderV3Buffer[uniheaderV3BufferIndex++] = uniheader.charSize;
         byte[] substBytes = System.Text.Encoding.UTF32.GetBytes(control.substituteSymbol.ToString());
         // Encoding.UTF32 emits little-endian bytes. On little-endian hosts the reversal gives
         // big-endian order.
         if (BitConverter.IsLittleEndian)
         {
            Array.Reverse(substBytes);
         }
         Buffer.BlockCopy(substBytes, 0, uniheaderV3Buffer, uniheaderV3BufferIndex, substBytes.Length);
         WriteRfcData(RFCID.UnicodeHeader, uniheaderV3Buffer, uniheaderV3Buffer.Length);

         // Only a client sends its connection UUID.
         if (control.rfcRole == 'C')
         {
            byte[] uuidBytes = control.uuid.ToByteArray();
            WriteRfcData(RFCID.Uuid, uuidBytes, uuidBytes.Length);
         }
      }

      /// <summary>
      /// Generate the RFC session information
      /// </summary>
      internal void WriteRfcSessionInfo()
      {
         // Written once per session. TQBG streams get it on every call.
         if (!IsTQBG && control.infoWritten) 
         {
            return;
         }

         this.WriteRfcString(RFCID.IpAddress, SAPConnectorInfo.IpV4);
         if (this.SAP_IPv6_ACTIVE)
         {
            if (!String.IsNullOrEmpty(SAPConnectorInfo.IpV6))
            {
               // An IPv4-mapped IPv6 address (prefix "::ffff:") is not sent.
               if (SAPConnectorInfo.IpV6.Length < 7
                  || SAPConnectorInfo.IpV6.Substring(0,7) != "::ffff:")
               {
                  this.WriteRfcString(RFCID.IpAddressv6, SAPConnectorInfo.IpV6);
               }
            }
         }
         this.WriteRfcString( RFCID.OwnType, "E" );   // use External version
         this.WriteRfcString( RFCID.OwnRel, SAPConnectorInfo.SAPRelease );  // use same release as SAP uses
         this.WriteRfcString( RFCID.KernelRel, SAPConnectorInfo.KernelRelease );  // use same release as SAP uses

         // tell what partner this is but only if this is not a callback
         if (!InCallbackMode)
         {
            this.WriteRfcString( RFCID.CDestination, SAPConnectorInfo.Host );  // tell partner what partner this is
            if (!String.IsNullOrEmpty( control.destination ))
            {
               this.WriteRfcString( RFCID.Destination, control.destination );
            }
         }

         AssemblyName name = Assembly.GetExecutingAssembly().GetName();
         this.WriteRfcString( RFCID.ProgramName, name.Name + name.Version.ToString() );
         control.infoWritten = true;
      }

      /// <summary>
      /// Generates the RFC session logon 
      /// </summary>
      internal unsafe void WriteRfcSessionLogon()
      {
         byte b;
         // Sent only while logonWritten is false. ResetRfcSessionHeader leaves that flag alone.
         if (control.logonWritten)
            return;

         if (String.IsNullOrEmpty(control.client))
         {
            // HTTP based connections get an empty logon client container instead of the default client
            if (this.Driver.RfcProgType == RfcAbstractChannelDriver.RfcProgramType.HTTPClient
               || this.Driver.RfcProgType == RfcAbstractChannelDriver.RfcProgramType.HTSPClient)
            {
               this.WriteRfcData(RFCID.LogonClient, (byte[])null, 0);
            }
            else
            {
               this.WriteRfcString(RFCID.Client, RfcConnection.DEFAULT_CLIENT);
            }
         }
         else
         {
            this.WriteRfcString(RFCID.Client, control.client);
         }

         // Only one logon method is sent, in this priority: SSO2 ticket, external id, X.509
         // certificate, then user and password.
         if (!String.IsNullOrEmpty( control.sso2 ))
         {
            // SAP SET/GET_SSO2 functionality
            this.WriteRfcString( RFCID.Sso2Logon, control.sso2 );
            // The ticket is sent once and then cleared.
            control.sso2 = String.Empty;
            if (!string.IsNullOrEmpty( control.user ))
            {
               this.WriteRfcString( RFCID.UserId, control.user );
            }
         }
         else if (!String.IsNullOrEmpty( control.extiddata ))
         {// SNC security filter logon
            this.WriteRfcString( RFCID.ExtIdData, control.extiddata );
            if (!String.IsNullOrEmpty( control.extidtype ))
            {
               this.WriteRfcString( RFCID.ExtIdType, control.extidtype );
            }

            if (!string.IsNullOrEmpty( control.user ))
            {
               this.WriteRfcString( RFCID.UserId, control.user );
            }
         }
         else if (!String.IsNullOrEmpty( control.x509cert ))
         {// X.509 certificate extension
            this.WriteRfcString( RFCID.X509Cert, control.x509cert );

            if (!string.IsNullOrEmpty( control.user ))
            {
               this.WriteRfcString( RFCID.UserId, control.user );
            }
         }
         else if (!string.IsNullOrEmpty( control.user ) || !string.IsNullOrEmpty( control.alias_user ))
         {   // user ID and password authentication
            if (!String.IsNullOrEmpty( control.user ))
            {
               this.WriteRfcString( RFCID.UserId, control.user );
            }
            else
            {
               this.WriteRfcString( RFCID.AliasUserID, control.alias_user );
            }
            if (control.scrambledPW != null && control.scrambledPW.Length != 0)
            {
               this.WriteRfcData( RFCID.ScramblePW, control.scrambledPW, control.scrambledPW.Length );
               // The scrambled password is dropped from the control block once it has been sent.
               control.scrambledPW = null;
            }
         }
         if (control.getsso2)
         {
            this.WriteRfcData( RFCID.GetSso2, (byte[])null, 0 );
         }
         // A single blank is sent when no language is set.
         this.WriteRfcString( RFCID.Language, String.IsNullOrEmpty( control.lang ) ? " " : control.lang );
         if (control.sncWithoutSSO)
         {
            this.WriteRfcData( RFCID.NoSncSso, (byte[])null, 0 );
         }
         if (control.TLSClientCertificateLogon)
         {
            this.WriteRfcData( RFCID.x509Logon, (byte[])null, 0 );
         }
         b = (byte)1;
         this.WriteRfcData( RFCID.ItsaMode, &b, 1 );
         control.logonWritten = true;
      }

      /// <summary>
      /// Starts an RFC call
      /// </summary>
      /// <param name="functionName">The name of the function module</param>
      internal void WriteRfcCallBegin(string functionName)
      {
         WriteRfcCallBegin(functionName, RFCID.NotUsed, RfcAbapClassException.Mode.OFF, false, false);
      }
         /// <summary>
         /// Starts an RFC call
         /// </summary>
         /// <param name="functionName">The name of the function module</param>
         /// <param name="rid">Extends the call with a custom RFC ID</param>
         /// <param name="classExceptionMode">Initiates usage of ABAP class exceptions</param>
         /// <param name="rfcServerReset">Indicates if RfcServerReset is to be performed</param>
         /// <param name="usebasXML">If true, delta management is switched off for this call</param>
      internal void WriteRfcCallBegin(string functionName, RFCID rid, RfcAbapClassException.Mode classExceptionMode, bool rfcServerReset, bool usebasXML)
      {
         // Recorded for the monitoring data in FillConnectionData.
         Thread thread = Thread.CurrentThread;
         threadID = thread.ManagedThreadId;
         threadName = thread.Name;

         control.functionName = functionName;
         control.lastFunctionName = functionName;
         if (this.Driver.RfcProgType == RfcAbstractChannelDriver.RfcProgramType.CpicClient)
         {
            WriteCpicHeader();
         }
         WriteRfcSessionHeader();
         // Only clients send logon data.
         if (control.rfcRole == 'C')
         {
            WriteRfcSessionLogon();
         }
         if (RFCID.ARFC_Agent == rid || RFCID.ARFC_Agent_Off == rid)
         {
            WriteRfcData(rid, (byte[])null, 0);
         }
         WriteRfcSessionInfo();
         // Release, class-exception flags and function name go out only on a new request, not on a
         // callback reply.
         if (!InCallbackMode)
         {
            WriteRfcData(RFCID.CSapRelType, (byte[])null, 0);
            this.WriteRfcString(RFCID.CSapRel, SAPConnectorInfo.SAPRelease);
            if (!IsTQBG && RfcAbapClassException.Mode.OFF != classExceptionMode)
            {
               byte[] classExceptionsInFullMode = new byte[1];
               if (RfcAbapClassException.Mode.EXCEPTION_CHAIN == classExceptionMode)
               {
                  classExceptionsInFullMode[0] = RfcSAPProtocol.RFC_EXCEPTION_IN_EXCEPTION_CHAIN;
               }
               else
               {
                  // 0x01 requests full mode. Exception-chain mode uses its own protocol constant.
                  classExceptionsInFullMode[0] = 0x01;
               }
               this.WriteRfcData(RFCID.UseClassExceptions, classExceptionsInFullMode, 1);
            }
            this.WriteRfcString(RFCID.FunctionName, functionName);
            if (!IsTQBG && rfcServerReset)
            {
               this.WriteRfcData(RFCID.RfcServerReset, (byte[])null, 0);
            }
         }
         // NoDelta is sent when delta is disabled, callbackCount is non-zero, the stream is TQBG,
         // or basXML is requested.
         if (!ShouldUseDelta || usebasXML)
         {
            this.WriteRfcData(RFCID.NoDelta, (byte[])null, 0);
         }
         if (!InCallbackMode && !IsTQBG)
         {
            if (control.passport != null)
            {
               // readBuffer doubles as scratch space for the serialized passport.
               int eppBufferLength = control.passport.Serialize(ref readBuffer);
               if (eppBufferLength > 0)
               {
                  WriteRfcData(RFCID.ThClientId, readBuffer, eppBufferLength);
               }
            }
            // EndHeader is sent only on a top-level call outside TQBG.
            this.WriteRfcData(RFCID.EndHeader, (byte[])null, 0);
         }
      }

      internal void WriteRfcCallEnd()
      {
         // Set by OnServerCallEnd when the server handler replaced the passport. The new passport
         // is sent once, before End.
         if (control.eppNeedsResending)
         {
            control.eppNeedsResending = false;
            if (control.passport != null)
            {
               int eppLength = control.passport.Serialize(ref readBuffer);
               if (eppLength > 0)
               {
                  WriteRfcData(RFCID.ThClientId, readBuffer, eppLength);
               }
            }
         }
         this.WriteRfcData(RFCID.End, (byte[])null, 0);
         WriteFlush();
      }

      /// <summary>
      /// Reads a header information which the other side has sent, adjusting the connection parameters
      /// </summary>
      /// <param name="length">The length of the data</param>
      internal unsafe void ReadRfcHeader(int length)
      {
         // The main connection's settings are saved once, on the first header of a TQBG stream.
         // The IOStream setter restores them.
         if (IsTQBG && origCntlHeader == null)
         {
            origCntlHeader = new RfcControlHeader();
            origCntlHeader.conv_int = control.conv_int;
            origCntlHeader.conv_float = control.conv_float;
            origCntlHeader.conv_char = control.conv_char;
            origCntlHeader.conversion = control.conversion;
            origCntlHeader.protocol = control.protocol;
            origCntlHeader.pcs = control.pcs;
            origCntlHeader.charset = control.charset;
            origCntlHeader.communication_cp = control.communication_cp;
            origCntlHeader.destination = control.destination;
         }
         
         RFCHEADER header;
         ReadRfcData((byte*)&header, sizeof(RFCHEADER), length, false);

         // conv_float is also set whenever integers need swapping.
         control.conv_int = !SAPConnectorInfo.IntegerFormat.Equals(header.intformat);
         control.conv_float = control.conv_int || !SAPConnectorInfo.FloatFormat.Equals(header.floatformat);
         control.pcs = (byte)((header.compression == 5) ? 2 : 1);
         int codepage = RfcNumberConverter.SAP_INT4ToSAPCodepage(header.codepage);
         // A changed codepage forces the session header to be written again with the new value.
         if (control.communication_cp != codepage)
         {
            control.communication_cp = codepage;
            control.headerWritten = false;
         }
         // Only 4103 is read directly as .NET chars. Every other codepage goes through
         // CodepageConverter.
         control.conv_char = (codepage != 4103);
         control.conversion = (control.conv_int || control.conv_float || control.conv_char);
      }

      internal unsafe void ReadRfcUnicodeHeader(int length)
      {
         RFC_UNICODE_HEADER uniheader;
         ReadRfcData((byte*)&uniheader, sizeof(RFC_UNICODE_HEADER), length, false);
         control.charset = RfcNumberConverter.SAP_INT4ToSAPCodepage(uniheader.codepage);
      }

      internal void ReadRfcErrorMsg(RFCID rid, int length)
      {
         // Message fields set ABAP_MESSAGE only while rc is still OK, so an Exception or SnapDump
         // code read earlier is kept. Exception and SnapDump always overwrite rc, and SystMsgv2 to
         // SystMsgv4 never change it.
         switch (rid)
         {
            case RFCID.ErrorMessage:
               if (control.rc == RFC_RC.OK)
               {
                  control.rc = RFC_RC.ABAP_MESSAGE;
               }
               control.errMessage = ReadRfcString(length);
               break;
            case RFCID.SystMsgid:
               if (control.rc == RFC_RC.OK)
               {
                  control.rc = RFC_RC.ABAP_MESSAGE;
               }
               control.msgId = ReadRfcString(length);
               break;
            case RFCID.SystMsgty:
               if (control.rc == RFC_RC.OK)
               {
                  control.rc = RFC_RC.ABAP_MESSAGE;
               }
               control.msgTy = ReadRfcString(length);
               break;
            case RFCID.SystMsgno:
               if (control.rc == RFC_RC.OK)
               {
                  control.rc = RFC_RC.ABAP_MESSAGE;
               }
               control.msgNo = ReadRfcString(length);
               break;
            case RFCID.SystMsgv1:
               if (control.rc == RFC_RC.OK)
               {
                  control.rc = RFC_RC.ABAP_MESSAGE;
               }
               control.msgV1 = this.ReadRfcString(length);
               break;
            case RFCID.SystMsgv2:
               control.msgV2 = ReadRfcString(length);
               break;
            case RFCID.SystMsgv3:
               control.msgV3 = ReadRfcString(length);
               break;
            case RFCID.SystMsgv4:
               control.msgV4 = ReadRfcString(length);
               break;
            case RFCID.Exception:
               control.rc = RFC_RC.ABAP_EXCEPTION;
               control.errId = ReadRfcString(length);
               break;
            case RFCID.SnapDump:
               control.rc = RFC_RC.ABAP_RUNTIME_FAILURE;
               control.errId = ReadRfcString(length);
               break;
            case RFCID.T100Key:
               if (control.rc == RFC_RC.OK)
               {
                  control.rc = RFC_RC.ABAP_MESSAGE;
               }
               control.t100key = ReadRfcString(length);
               break;
            default:
               this.SkipBytes(length);
               break;
         }
      }

      /// <summary>
      /// Retrieves the partner hostname from RFCID.CDestination
      /// </summary>
      /// <param name="length">RFC data length</param>
      internal void ReadRfcCDestination(int length)
      {
         string csUpdated = this.ReadRfcString(length);
         if (!String.IsNullOrEmpty(control.wsAppServerInstance)
            && control.wsAppServerInstance != csUpdated
            && RfcUtilities.IsTraceOn(TraceLevel, RfcTracing.METHOD_ENTRIES_AND_EXITS))
         {
            RfcTrace.WriteText("WS routing to Application Server {0} did not work. Partner routed to {1}", control.wsAppServerInstance, csUpdated);
         }
         // Ignored when the partner already sent host, system id and number as separate fields.
         if (!this.control.receivedCdestAsSingleFields)
         {
            // A value whose third-last char is '_' is split from the right, e.g. "hostA_ABC_00"
            // gives target "hostA", sysid "ABC" and sysnr "00". Any other value is taken as the
            // host.
            if (csUpdated.Length > 2 && csUpdated[csUpdated.Length - 3] == '_')
            {
               int j = csUpdated.LastIndexOf('_');
               this.control.sysnr = csUpdated.Substring(j + 1);
               csUpdated = csUpdated.Substring(0, j);
               j = csUpdated.LastIndexOf('_');
               this.control.sysid = csUpdated.Substring(j + 1);
               this.control.target = csUpdated.Substring(0, j);
            }
            else
            {
               this.control.target = csUpdated;
            }
         }
      }

      /// <summary>
      /// Reads the RFC metadata information for table data
      /// </summary>
      /// <param name="length">Length of RFC data container</param>
      /// <returns>Raw table metadata</returns>
      private unsafe RFCTABINFO ReadRfcTableInfo(int length)
      {
         RFCTABINFO tabinfo;
         ReadRfcData((byte*)&tabinfo, sizeof(RFCTABINFO), length, true);
         tabinfo.fill = RfcNumberConverter.SAP_INT4ToInt32(tabinfo.fill);
         tabinfo.leng = RfcNumberConverter.SAP_INT4ToInt32(tabinfo.leng);
         return tabinfo;
      }

      /// <summary>
      /// Reads the RFC stream until a certain container was reached
      /// </summary>
      /// <param name="readState">determines what parts of the RFC call are expected at this point.</param>
      /// <param name="function">The RFC function module</param>
      /// <param name="toRid">If this is RFCID.End, the method will return when the end of the RFC stream is reached. Otherwise
      /// it will also stop at the given container.</param>
      /// <returns>Last ID read</returns>
      private unsafe RFCID ReadUpTo(RFCGET readState, RfcFunction function, RFCID toRid)
      {
         RFCID rid = RFCID.NotUsed;
         RfcParameter param = null;
         RfcTable table = null;
         RFCTABINFO tabinfo = new RFCTABINFO();
         // Stays -1 until a TableUsedLen container arrives for the current table.
         int tableUsedLength = -1;
         DELTA_LOG log = new DELTA_LOG();
         bool ignoreRows = false;
         bool shouldQuit = false;
         bool ignoreXMLData = false;
         // Set once a UserId or AliasUserID has been read, so a later CUserId cannot overwrite it.
         bool admitted = false;

         try
         {
            // Each container is a begin header, a payload, and an end mark with the same id.
            // readState enforces the order: FieldName then FieldValue; TableName, then TableInfo,
            // then table content; DeltaLogMore then DeltaData; BasXmlInit then its segments.
            do
            {
               int length = 0;
               rid = ReadRfcIDBegin(out length);

               string strValue;
               switch (rid)
               {
                  case RFCID.Header:
                     ReadRfcHeader(length);
                     break;
                  case RFCID.Protocol:
                     int proto = 0;
                     ReadBytes((byte*)&proto, sizeof(int));
                     proto = RfcNumberConverter.SAP_INT4ToInt32(proto);
                     // pay attention that xml compression isn't applied if not activated on our end
                     bool noXmlCompression = (control.protocol & RfcSAPProtocol.SAPCOMPR_BIT) == 0;
                     control.protocol = noXmlCompression? proto & (~RfcSAPProtocol.SAPCOMPR_BIT) : proto;   // save the protocol
                     break;
                  case RFCID.UnicodeHeader:
                     ReadRfcUnicodeHeader(length);
                     break;
                  case RFCID.IpAddress:
                     control.partnerIp = ReadRfcString(length);
                     break;
                  case RFCID.IpAddressv6:
                     control.partnerIpv6 = ReadRfcString(length);
                     break;
                  case RFCID.OwnType:
                     string ownType = ReadRfcString(length);
                     // A server accepts only partner type "3", unless the driver type is
                     // NiCpicLoopback or later in the enum.
                     if (control.rfcRole == 'S' && ownType != "3" && this.Driver.RfcProgType < RfcAbstractChannelDriver.RfcProgramType.NiCpicLoopback)
                     {
                        throw new RfcUnsupportedPartnerException("Non-ABAP RFC client (partner type " + ownType + ") not supported");
                     }
                     break;
                  case RFCID.OwnRel:
                     control.partnerRel = ReadRfcString(length);
                     break;
                  case RFCID.KernelRel:
                     control.partnerKernelRel = ReadRfcString(length);
                     break;
                  case RFCID.HostName:
                  case RFCID.HostNameServer:
                     control.target = ReadRfcString(length);
                     control.receivedCdestAsSingleFields = true;
                     break;
                  case RFCID.SystemId:
                  case RFCID.SystemIdServer:
                     control.sysid = ReadRfcString(length);
                     control.receivedCdestAsSingleFields = true;
                     break;
                  case RFCID.InstanceNr:
                  case RFCID.InstanceNrServer:
                     control.sysnr = ReadRfcString(length);
                     control.receivedCdestAsSingleFields = true;
                     break;
                  case RFCID.LicenseNr:
                  case RFCID.LicenseNrServer:
                     control.license = ReadRfcString( length );
                     control.receivedCdestAsSingleFields = true;
                     break;
                  case RFCID.CDestination:
                     ReadRfcCDestination(length);
                     break;
                  case RFCID.Destination:
                     this.control.destination = ReadRfcString(length);
                     break;
                  case RFCID.UserId:
                  case RFCID.AliasUserID:
                     control.user = ReadRfcString(length);
                     admitted = true;
                     break;
                  case RFCID.CUserId:
                     if (control.rfcRole == 'S' && !admitted)
                     {
                        control.user = ReadRfcString(length);
                     }
                     else
                     {
                        this.SkipBytes(length);
                     }
                     break;
                  case RFCID.Client:
                     control.client = ReadRfcString(length);
                     break;
                  case RFCID.LogonClient:
                     if (control.rfcRole == 'S')
                     {
                        control.client = ReadRfcString(length);
                     }
                     else
                     {
                        this.SkipBytes(length);
                     }
                     break;
                  case RFCID.ScramblePW:
                     // Only servers keep the partner's scrambled password. It is used for the
                     // logon check in CreateOrActivateSession.
                     if (control.rfcRole == 'S')
                     {
                        this.control.scrambledPW = new byte[length];
                        this.ReadRfcData(control.scrambledPW, length, false);
                     }
                     else
                     {
                        this.SkipBytes(length);
                     }
                     break;
                  case RFCID.x509Logon:
                     this.control.TLSClientCertificateLogon = true;
                     break;
                  case RFCID.Language:
                     control.lang = ReadRfcString(length);
                     break;
                  case RFCID.LoggedOnUser:
                     control.user = ReadRfcString(length);
                     break;
                  case RFCID.LoggedOnClient:
                     control.client = ReadRfcString(length);
                     break;
                  case RFCID.LoggedOnLanguage:
                     control.lang = ReadRfcString(length);
                     break;
                  case RFCID.ProgramName:
                     control.partnerProgname = ReadRfcString(length).Trim();
                     break;
                  case RFCID.Sso2Logon:
                  case RFCID.Sso2:
                     if (length > 0)
                     {
                        // The ticket is capped at 4096 chars. For example, with pcs 2 a length of
                        // 8194 bytes (4097 chars) is rejected.
                        if (length / control.pcs > 4096)
                        {
                           throw new RfcSerializationException("Invalid SSO ticket length= " + length.ToString(), RfcSerializationException.RfcComponent.RFC);
                        }
                        control.sso2 = ReadRfcString(length);
                     }
                     break;
                  case RFCID.PwState:
                     control.pwState = (PasswordState)ReadRfcINT4();
                     break;
                  case RFCID.ThClientId:
                  case RFCID.ThClientIdEx:
                     ReadRfcEpp(length);
                     break;
                  case RFCID.FieldIsSupl:
                     strValue = ReadRfcString(length);
                     param = null;
                     table = null;
                     if (function != null)
                     {
                        // Supplied-flags use the opposite direction from FieldName: EXPORT in
                        // callbacks, IMPORT otherwise.
                        param = function.GetParameter(strValue, InCallbackMode ? RfcDirection.EXPORT : RfcDirection.IMPORT, InCallbackMode);
                        if (param != null)
                        {
                           param.Requested = true;
                        }
                     }
                     break;
                  case RFCID.FieldName:
                     strValue = ReadRfcString(length);
                     param = null;
                     table = null;
                     if (function != null)
                     {
                        // An unknown parameter name is logged, and its value is skipped instead of
                        // failing the call.
                        try
                        {
                           param = function.GetParameter(strValue, InCallbackMode ? RfcDirection.IMPORT : RfcDirection.EXPORT, InCallbackMode);
                        }
                        catch (Exception ex)
                        {
                           RfcTrace.LogError( ex );
                        }
                        if (param != null && InCallbackMode)
                        {
                           param.Requested = true;
                        }
                     }
                     // The next container must be FieldValue or FieldValueScr.
                     readState = RFCGET.FIELDVALUE;
                     break;
                  case RFCID.FieldValue:
                  case RFCID.FieldValueScr:
                     if (readState != RFCGET.FIELDVALUE)
                     {
                        throw new RfcSerializationException("Unexpected data received: " + RfcidToString(rid), RfcSerializationException.RfcComponent.RFC);
                     }
                     readState = RFCGET.DATA;
                     if (param != null && length > 0)
                     {
                        param.RfcDeserialize(this, length);
                     }
                     else if (length > 0)
                     {
                        this.SkipBytes(length);
                     }
                     break;
                  case RFCID.TableName:
                     strValue = this.ReadRfcString(length);
                     param = null;
                     table = null;
                     ignoreRows = false;
                     if (function != null)
                     {
                        param = function.GetParameter( strValue, InCallbackMode ? RfcDirection.IMPORT : RfcDirection.EXPORT, InCallbackMode );
                        if (param != null && InCallbackMode)
                        {
                           param.Requested = true;
                        }
                     }
                     readState = RFCGET.TABLEINFO;
                     break;
                  case RFCID.TableInfo:
                     if (readState != RFCGET.TABLEINFO)
                     {
                        throw new RfcSerializationException("Unexpected data received: " + RfcidToString(rid), RfcSerializationException.RfcComponent.RFC);
                     }
                     readState = RFCGET.TABLECONTENT;
                     // The table is skipped when neither a parameter nor a delta-log object is
                     // pending. ignoreRows then drops all content containers of this table.
                     if (param == null && log.objectId == 0)
                     {
                        // callback and we're not interested in this field
                        this.SkipBytes(length);
                        ignoreRows = true;
                     }
                     else
                     {
                        tabinfo = this.ReadRfcTableInfo(length);
                        tableUsedLength = -1;
                        IRfcTable iRfcTable;
                        if (param == null)
                        {
                           iRfcTable = GetDMTable(log.objectId);
                        }
                        else
                        {
                           iRfcTable = (IRfcTable)param.GetTable(true);
                        }
                        table = iRfcTable as RfcTable;
                        if (table != null)
                        {
                           // Existing rows are cleared before the incoming content is read into
                           // the table.
                           table.Clear();
                           table.DisposeRfcCompressor();
                        }
                        else
                        {
                           ignoreRows = true;
                        }
                     }
                     break;
                  case RFCID.TableUsedLen:
                      if (readState != RFCGET.TABLECONTENT)
                      {
                          throw new RfcSerializationException("Unexpected data received: " + this.RfcidToString(rid), RfcSerializationException.RfcComponent.RFC);
                      }
                      tableUsedLength = ReadSAPINT4();
                      break;
                  case RFCID.TableContent:
                     if (readState != RFCGET.TABLECONTENT)
                     {
                        throw new RfcSerializationException("Unexpected data received: " + RfcidToString(rid), RfcSerializationException.RfcComponent.RFC);
                     }
                     if (ignoreRows || table == null)
                     {
                        this.SkipBytes(length);
                     }
                     else
                     {
                        table.RfcDeserialize(this, length, tabinfo.leng, tabinfo.leng, TableCompression.NoCompression);
                     }
                     break;
                  case RFCID.TableCompr:
                     if (readState != RFCGET.TABLECONTENT)
                     {
                        throw new RfcSerializationException("Unexpected data received: " + RfcidToString(rid), RfcSerializationException.RfcComponent.RFC);
                     }
                     if (ignoreRows || table == null)
                     {
                        this.SkipBytes(length);
                     }
                     else
                     {
                        table.RfcDeserialize(this, length, tabinfo.leng, tabinfo.leng, TableCompression.SimpleCompression);
                     }
                     break;
                  case RFCID.TableContLZ:
                     if (readState != RFCGET.TABLECONTENT)
                     {
                         throw new RfcSerializationException("Unexpected data received: " + RfcidToString(rid), RfcSerializationException.RfcComponent.RFC);
                     }
                     if (ignoreRows || table == null)
                     {
                        this.SkipBytes(length);
                     }
                     else
                     {
                        // LZ content uses tableUsedLength, which stays -1 if no TableUsedLen came
                        // before it.
                        table.RfcDeserialize(this, length, tabinfo.leng, tableUsedLength, TableCompression.LZCompression);
                     }
                     break;
                  case RFCID.TableEndLZ:
                     this.SkipBytes(length);
                     if (table != null)
                     {
                        table.DisposeRfcCompressor();
                        table = null;
                     }
                     // TableEndLZ closes the table, so further content needs a new TableName.
                     readState = RFCGET.DATA;
                     break;
                  case RFCID.DeltaRequest:
                     this.SkipBytes(length);
                     break;
                  case RFCID.DeltaConfirm:
                     int dmID = this.ReadSAPINT4();
                     RfcTable tbl = this.GetDMTable(dmID);
                     if (tbl != null)
                     {
                        tbl.DeltaState = DELTA_STATE.CONFIRM;
                     }
                     break;
                  case RFCID.DeltaLog:
                     param = null;
                     ReadRfcDeltaLog(out log, length);
                     RfcTable logTable = GetDMTable(log.objectId);
                     if (logTable != null)
                     {
                        logTable.MergeDelta(this, log, null, 0);
                     }
                     break;
                  case RFCID.DeltaLogMore:
                     param = null;
                     ReadRfcDeltaLog(out log, length);
                     table = GetDMTable(log.objectId);
                     readState = RFCGET.DELTADATA;
                     break;
                  case RFCID.DeltaFull:
                     ReadRfcDeltaLog(out log, length);
                     param = null;
                     table = GetDMTable(log.objectId);
                     // DeltaFull is followed by TableInfo and content, just like a named table.
                     readState = RFCGET.TABLEINFO;
                     break;
                  case RFCID.DeltaData:
                     if (readState != RFCGET.DELTADATA)
                     {
                        throw new RfcSerializationException("Unexpected data received: " + RfcidToString(rid), RfcSerializationException.RfcComponent.RFC);
                     }
                     readState = RFCGET.DATA;
                     if (table != null)
                     {
                        // The buffer has one spare byte beyond the line length. MergeDelta is
                        // given the real length.
                        byte[] tableLine = new byte[length + 1];
                        ReadRfcData(tableLine, length, false);
                        table.MergeDelta(this, log, tableLine, length);
                     }
                     else
                     {
                        this.SkipBytes(length);
                     }
                     // A delta log applies to one DeltaData container only.
                     log.Reset();
                     break;
                  case RFCID.DeltaWithdraw:
                     int dt = ReadSAPINT4();
                     RfcTable taw = GetDMTable(dt);
                     if (taw != null)
                     {
                        taw.DeltaState = DELTA_STATE.WITHDRAW;
                        RemoveDMTable(dt);
                     }
                     break;
                  case RFCID.XMLParameter:
                     param = null;
                     table = null;
                     ignoreXMLData = false;
                     // A new XML parameter finishes the parser of the previous one.
                     if (xRfcParser != null)
                     {
                        xRfcParser.SetFinished();
                        xRfcParser = null;
                     }
                     break;
                  case RFCID.XMLData:
                     if (!ignoreXMLData)
                     {
                        ReadRfcXmlData(function, ref param, length);
                        if (param == null)
                        {
                           // Once no parameter matches, the remaining XMLData containers are
                           // skipped until the next XMLParameter.
                           ignoreXMLData = true;
                        }
                     }
                     else
                     {
                        SkipBytes(length);
                     }
                     break;
                  case RFCID.BasXmlInit:
                     if (function == null)
                     {
                        throw new RfcInvalidStateException( "no function available when processing RFCID.BasXmlInit" );
                     }
                     readState = ReceiveBasXMLInit(function, length, false);
                     break;
                  case RFCID.BasXmlSegment:
                     if (readState != RFCGET.BASXML_DATA)
                     {
                        throw new RfcSerializationException( "Unexpected basXML data segment received" );
                     }
                     ReceiveBasXMLData(length, false);
                     break;
                  case RFCID.BasXmlSegmentCompr:
                     if (readState != RFCGET.BASXML_COMPRESSED_DATA)
                     {
                        throw new RfcSerializationException( "Unexpected compressed basXML data segment received" );
                     }
                     ReceiveBasXMLData(length, true);
                     break;
                  case RFCID.BasXmlFinit:
                     if (basXmlParser == null)
                     {
                        throw new RfcSerializationException( "Unexpected end of basXML marker (RFCID.BasXmlFinit) received" );
                     }
                     basXmlParser.SetFinished();
                     basXmlParser = null;
                     readState = RFCGET.DATA;
                     break;
                  case RFCID.CbRfcSegment:
                     ProcessCbContainer(RFCID.CbRfcSegment, length, function, log);
                     break;
                  case RFCID.CbRfcLastSegment:
                     ProcessCbContainer(RFCID.CbRfcLastSegment, length, function, log);
                     // The last segment must leave the deserializer idle. Data still pending at
                     // this point is a protocol error.
                     if (cbDeserializer.InProgress())
                     {
                        throw new RfcSerializationException( "CB deserializer waiting for further data after processing last segment" );
                     }
                     if (this.rfcServer != null)
                     {
                        // Only servers take the serialization mask from the incoming data.
                        control.serializationMask = cbDeserializer.SerializationMask;
                     }
                     
                     if (RfcUtilities.IsTraceOn( RfcTracing.PERFORMANCE ))
                     {
                        RfcTrace.WriteText("column-based deserialization traffic -- bytes received: {0}, bytes consumed: {1}, bytes skipped: {2}, bytes read: {3}",
                           this.cbDeserializer.BytesReceived, this.cbDeserializer.BytesConsumed, this.cbDeserializer.BytesSkipped, this.cbDeserializer.BytesRead);
                        RfcTrace.EndPerformanceEntry();
                     }
                     cbDeserializer = null;
                     break;
                  case RFCID.Exception:
                  case RFCID.ErrorMessage:
                  case RFCID.SnapDump:
                  case RFCID.T100Key:
                  case RFCID.SystMsgv1:
                  case RFCID.SystMsgv2:
                  case RFCID.SystMsgv3:
                  case RFCID.SystMsgv4:
                  case RFCID.SystMsgid:
                  case RFCID.SystMsgty:
                  case RFCID.SystMsgno:
                     ReadRfcErrorMsg(rid, length);
                     break;
                  case RFCID.CallBack:
                     SkipBytes(length);
                     // A callback request seen while reading plain data ends the read, and
                     // RfcReceive then rejects it.
                     if (RFCGET.DATA == readState)
                     {
                        shouldQuit = true;
                     }
                     break;
                  case RFCID.FunctionName:
                     control.functionName = ReadRfcString(length);
                     control.lastFunctionName = control.functionName;
                     break;
                  case RFCID.CallStack:
                     control.abapCallstack = this.ReadRfcString(length);
                     break;
                  case RFCID.UseClassExceptions:
                     RfcAbapClassException.Mode mode = RfcAbapClassException.Mode.FULL;
                     // A one-byte mask can select exception-chain mode, and any bytes after the
                     // first are skipped. An empty container means full mode.
                     if (0 < length)
                     {
                        byte mask = 0;
                        ReadBytes(&mask, 1);
                        if (RfcSAPProtocol.RFC_EXCEPTION_IN_EXCEPTION_CHAIN == mask)
                        {
                           mode = RfcAbapClassException.Mode.EXCEPTION_CHAIN;
                        }
                        SkipBytes(length - 1);
                     }
                     if (function != null)
                     {
                        function.AbapClassExceptionMode = mode;
                     }
                     else
                     {
                        // Without a function, the mode is stored on the connection and later
                        // decides how SendRfcError encodes class exceptions.
                        control.partnerUseClassException = mode;
                     }
                     break;
                  case RFCID.ClassException:
                     readState = this.ReceiveBasXMLInit(function, length, true);
                     break;
                  case RFCID.ClassExceptionInfo:
                     if (remoteContext == null)
                     {
                        remoteContext = new RfcRemoteContext();
                     }
                     remoteContext.ScanAbapClassExceptionInfo(ReadRfcString(length));
                     break;
                  case RFCID.ClassExceptionEnd:
                     if (basXmlParser == null)
                     {
                        throw new RfcSerializationException("Unexpected end of basXML marker (RFCID.ClassExceptionEnd) received");
                     }
                     if (remoteContext == null)
                     {
                        remoteContext = new RfcRemoteContext();
                     }
                     remoteContext.Destination = this.control.destination;
                     remoteContext.ServerHostName = control.target;
                     remoteContext.CallStackAbap = control.abapCallstack;
                     remoteContext.Client = control.client;
                     remoteContext.User = control.user;
                     remoteContext.Language = control.lang ?? " ";
                     basXmlParser.SetFinished();
                     if (basXmlParser.AbapClassException == null)
                     {
                        throw new RfcInvalidStateException("no ABAP class exception available in basXML parser when reading RFCID.ClassExceptionEnd");
                     }
                     // The class exception is stored together with its remote context and thrown
                     // later by ThrowRfcErrorMsg.
                     control.rc = RFC_RC.ABAP_CLASS_EXCEPTION;
                     control.abapClassException = basXmlParser.AbapClassException;
                     control.abapClassException.RemoteContext = remoteContext;
                     remoteContext = null;
                     basXmlParser = null;
                     readState = RFCGET.DATA;
                     break;
                  case RFCID.ARFC_Agent:
                     control.inARfcMode = true;
                     break;
                  case RFCID.ARFC_Agent_Off:
                     control.inARfcMode = false;
                     break;
                  case RFCID.RfcServerResetDone:
                     control.rfcServerResetDone = true;
                     break;
                  case RFCID.End:
                     SkipBytes(length);
                     if (xRfcParser != null)
                     {
                        xRfcParser.SetFinished();
                        xRfcParser = null;
                     }
                     break;
                  default:
                     if (RfcUtilities.IsTraceOn( TraceLevel, RfcTracing.METHOD_ENTRIES_AND_EXITS ))
                     { RfcTrace.WriteText("skipping RFCID 0x{0}={1} ({2} {3})", ((RFCID)rid).ToString("X"), rid.ToString(), Convert.ToString(length), (length == 1) ? "byte" : "bytes"); }
                     // Unknown ids are skipped by their length. A read failure here is reported as
                     // a serialization error that names the id.
                     try
                     {
                        this.SkipBytes(length);
                     }
                     catch (RfcCommunicationException ex)
                     {
                        RfcTrace.LogError(ex);
                        throw new RfcCommunicationException(String.Format("Communication error '{0}' when skipping {1} {2} of unknown RFCID 0x{3} -- possibly caused by invalid data transmitted by unsupported partner", ex.Message, Convert.ToString(length), (length != 1) ? "bytes" : "byte", ((RFCID)rid).ToString("X")), RfcBaseException.NCO_ERROR_SERIALIZATION);
                     }
                     break;
               }

               // Every container must close with its own id. A mismatch throws and names the
               // parameter or table being read.
               this.ReadRfcIDEnd(rid, ref param, ref table);
            }
            while (!shouldQuit && (rid != toRid && rid != RFCID.End));
         }
         finally
         {
            // The parsers are dropped on every exit, so a failed read leaves no half-filled state
            // for the next call.
            xRfcParser = null;
            basXmlParser = null;
            if (cbDeserializer != null && RfcUtilities.IsTraceOn( RfcTracing.PERFORMANCE ))
            {
               RfcTrace.EndPerformanceEntry();
            }
            cbDeserializer = null;
         }
         return rid;
      }

      private unsafe void ReceiveBasXMLData(int length, bool compressed)
      {
         byte[] buffer;

         if (length <= 0)
         {
            return;
         }
         buffer = new byte[length];
         ReadBytes(buffer, length);
         if (compressed)
         {
            basXmlParser.SetCompressedBytes(buffer);
         }
         else
         {
            basXmlParser.SetBytes(buffer);
         }
      }

      private unsafe void ProcessCbContainer(RFCID rfcid, int length, RfcFunction function, DELTA_LOG deltaLog)
      {
         byte[] buffer;

         if (length <= 0)
         {
            return;
         }
         buffer = new byte[length];
         ReadBytes(buffer, length);
         if (this.cbDeserializer == null)
         {
            this.cbDeserializer = new CbRfcDeserializer( function, this, deltaLog );
            if (RfcUtilities.IsTraceOn( RfcTracing.PERFORMANCE ))
            {
               RfcTrace.BeginPerformanceEntry( String.Format( "column-based deserialization of function {0}", function.Metadata.Name ) );
            }
         }
         cbDeserializer.ProcessSegment( rfcid, buffer, length );
      }

      private string RfcidToString(RFCID rid)
      {
         StringBuilder buf = new StringBuilder(32);
         buf.Append("RFCID.");
         string str = null;
         try
         {
            str = Enum.GetName(typeof(RFCID), rid);
         }
         catch (Exception)
         {}
         buf.Append(String.IsNullOrEmpty(str)? "???" : str);
         buf.Append(" (0x");
         buf.Append(((RFCID)rid).ToString("X"));
         buf.Append(')');
         return buf.ToString();
      } // RfcidToString

      /// <summary>
      /// Reads and parses an XML container that contains the value for one parameter or table
      /// </summary>
      /// <param name="function">The function module, or null to ignore the data</param>
      /// <param name="param">The parameter or table</param>
      /// <param name="length">Length of XML data in container</param>
      internal void ReadRfcXmlData(RfcFunction function, ref RfcParameter param, int length)
      {
         if (length == 0)
         {
            return;
         }
         if (function == null)
         {
            this.SkipBytes(length);
            return;
         }

         // read byte chunk from stream
         if (length > readBuffer.Length)
         {
            Array.Resize( ref readBuffer, length );
         }
         length = this.ReadRfcData( readBuffer, length, true );

         if (xRfcParser == null)
         {
            xRfcParser = new RfcXRfcParser( function, this.GetUTF8CodepageConverter() );
         }
         xRfcParser.SetBytes( readBuffer, 0, length );
         string paramName = xRfcParser.Parse();

         if (param == null && !String.IsNullOrEmpty(paramName))
         {
            param = function.TryGetParameter(paramName);
            if (param != null && InCallbackMode)
            {
               param.Requested = true;
            }
         }
      }

      /// <summary>
      /// Clears all observed error message indicators
      /// </summary>
      private void ResetErrorMsg()
      {
         control.t100key = "";
         control.msgId = "";
         control.msgTy = "";
         control.msgNo = "";
         control.msgV1 = "";
         control.msgV2 = "";
         control.msgV3 = "";
         control.msgV4 = "";
         control.errId = "";
         control.errMessage = "";
         control.rc = RFC_RC.OK;
      }

      /// <summary>
      /// Throws an exception with all available error information
      /// </summary>
      private void ThrowRfcErrorMsg()
      {
         if (RFC_RC.ABAP_EXCEPTION == control.rc)
         {
            // rc is reset before throwing. In the message and runtime cases rc stays set until the
            // next ResetErrorMsg.
            control.rc = RFC_RC.OK;
            throw new RfcAbapException(control.errId, control.t100key, control.msgTy, control.msgId, control.msgNo, control.msgV1, control.msgV2, control.msgV3, control.msgV4);
         }
         else if (RFC_RC.ABAP_CLASS_EXCEPTION == control.rc)
         {
            control.rc = RFC_RC.OK;
            RfcAbapClassException ex = control.abapClassException;
            control.abapClassException = null;
            throw ex;
         }
         else
         {
            if (RFC_RC.ABAP_RUNTIME_FAILURE == control.rc)
            {
               // An X-type message dump is reported as a message exception, not as a runtime
               // failure.
               if ("MESSAGE_TYPE_X" == control.errId)
               {
                  control.rc = RFC_RC.ABAP_MESSAGE;
               }
            }
            if (RFC_RC.ABAP_MESSAGE == control.rc)
            {
               // The message text is taken, in order of preference, from the T100 key, the error
               // id, or the plain message.
               if (!String.IsNullOrEmpty(control.t100key))
               {
                  throw new RfcAbapMessageException(control.t100key, control.msgTy, control.msgId, control.msgNo, control.msgV1, control.msgV2, control.msgV3, control.msgV4);
               }
               else if (!String.IsNullOrEmpty(control.errId))
               {
                  throw new RfcAbapMessageException(control.errId, control.msgTy, control.msgId, control.msgNo, control.msgV1, control.msgV2, control.msgV3, control.msgV4);
               }
               else
               {
                  throw new RfcAbapMessageException(control.errMessage, control.msgTy);
               }
            }
            else
            {
               throw new RfcAbapRuntimeException(control.errId, control.errMessage, control.msgTy);
            }
         }
      }

      /// <summary>
      /// Receives and decodes all information in an RFC call
      /// </summary>
      /// <param name="function">The function containing the parameter source data, or null to ignore all data</param>
      /// <exception cref="RfcAbapException">If the RFC call incurred an ABAP error define in the R/3 system</exception>
      /// <exception cref="RfcAbapMessageException">If the RFC call incurred an ABAP error define in the R/3 system</exception>
      /// <exception cref="RfcAbapRuntimeException">If the RFC call incurred an ABAP error define in the R/3 system</exception>
      /// <exception cref="RfcSerializationException">If the system received invalid or unexpected data</exception>
      /// <exception cref="RfcCommunicationException">If the system walked into an I/O error</exception>
      internal void RfcReceive(RfcFunction function)
      {
         lastActivity = DateTime.Now;
         // Clears the error state of the previous call, so a stale rc cannot throw here.
         ResetErrorMsg();
         if (RFCID.CallBack == ReadUpTo(RFCGET.DATA, function, RFCID.NotUsed))
         {
            // Set to 1 so that SendRfcError sees callback mode and returns the rejection to the
            // partner.
            callbackCount = 1;
            Exception ex = new RfcAbapRuntimeException("Callbacks from ABAP are not supported");
            SendRfcError(ex);
            throw ex;
        }
         ReadFlush();
         if (control.rc != RFC_RC.OK)
         {
            ThrowRfcErrorMsg();
         }
      }

      /// <summary>
      /// Writes an ABAP message from a classic exception -- see <see cref="SendRfcError(Exception)"/>
      /// </summary>
      /// <param name="abapEx">the exception carrying an ABAP message parameter</param>
      private void WriteAbapMsg(RfcAbapClassicException abapEx)
      {
         if (!String.IsNullOrEmpty(abapEx.AbapMessageClass))
         {
            this.WriteRfcString(RFCID.SystMsgid, abapEx.AbapMessageClass);
         }
         if (0 != abapEx.AbapMessageType && ' ' != abapEx.AbapMessageType)
         {
            this.WriteRfcString(RFCID.SystMsgty, abapEx.AbapMessageType.ToString());
         }
         if (!String.IsNullOrEmpty(abapEx.AbapMessageNumber))
         {
            this.WriteRfcString(RFCID.SystMsgno, abapEx.AbapMessageNumber);
         }
         if (!String.IsNullOrEmpty(abapEx.AbapT100Message))
         {
            this.WriteRfcString(RFCID.T100Key, abapEx.AbapT100Message);
         }
         if (abapEx.AbapMessageParameters != null)
         {
            if (!String.IsNullOrEmpty(abapEx.AbapMessageParameters[0]))
            {
               this.WriteRfcString(RFCID.SystMsgv1, abapEx.AbapMessageParameters[0]);
            }
            if (!String.IsNullOrEmpty(abapEx.AbapMessageParameters[1]))
            {
               this.WriteRfcString(RFCID.SystMsgv2, abapEx.AbapMessageParameters[1]);
            }
            if (!String.IsNullOrEmpty(abapEx.AbapMessageParameters[2]))
            {
               this.WriteRfcString(RFCID.SystMsgv3, abapEx.AbapMessageParameters[2]);
            }
            if (!String.IsNullOrEmpty(abapEx.AbapMessageParameters[3]))
            {
               this.WriteRfcString(RFCID.SystMsgv4, abapEx.AbapMessageParameters[3]);
            }
         }
      }

      /// <summary>
      /// Sends an error message back to the other side of the RFC connection as described in <see cref="ReturnRfcServerError(Exception)"/>
      /// </summary>
      /// <param name="ex">the exception object to serialize into an RFC error response</param>

      private void SendRfcError(Exception ex)
      {
         bool traceOn = RfcUtilities.IsTraceOn( TraceLevel, RfcTracing.METHOD_ENTRIES_AND_EXITS );
         if (traceOn)
         { RfcTrace.BeginApi( this, MethodBase.GetCurrentMethod(), new object[] { ex.GetType().ToString() + ":" + ex.Message }
         ); }

         try
         {
            // Replies only while a partner request is being handled on a valid, non-TQBG
            // connection. Otherwise it does nothing.
            if (IsValid && !IsTQBG && InCallbackMode)
            {
               // Remaining request data is drained before the reply is written.
               ReadFlush();
               WriteRfcCallBegin(null);
               RfcAbapClassicException abapEx = ex as RfcAbapClassicException;
               if (abapEx != null)
               {
                  WriteAbapMsg(abapEx);
                  if (abapEx is RfcAbapException)
                  {
                     WriteRfcString(RFCID.Exception, abapEx.Key);
                  }
                  else if (abapEx is RfcFunctionNotFoundException)
                  {
                     WriteRfcString(RFCID.SnapDump, abapEx.Key);
                     WriteRfcString(RFCID.ErrorMessage, abapEx.Message);
                  }
                  else
                  {
                     WriteRfcString(RFCID.ErrorMessage, abapEx.Message);
                  }
               }
               else
               {
                  RfcAbapClassException rfcClassEx = ex as RfcAbapClassException;
                  if (rfcClassEx != null)
                  {
                     // A partner that did not announce class exceptions gets a plain error message
                     // instead.
                     if (RfcAbapClassException.Mode.OFF == control.partnerUseClassException)
                     {
                         WriteRfcString(RFCID.ErrorMessage, "ABAP class exception wrapping " + rfcClassEx.ExceptionObject.Metadata.Name + ": " + rfcClassEx.Message);
                     }
                     else
                     {
                        WriteRfcString(RFCID.CallStack, rfcClassEx.CreateCallStack());
                        WriteRfcString(RFCID.ClassExceptionInfo, rfcClassEx.CreateExceptionInfo());
                        RfcBasXMLWriter basXmlWriter = new RfcBasXMLWriter(this, true, (control.protocol & RfcSAPProtocol.SAPCOMPR_BIT) != 0);
                        basXmlWriter.Encode(rfcClassEx);
                        basXmlWriter.Close();
                     }
                  }
                  else
                  {
                     WriteRfcString(RFCID.ErrorMessage, ex.Message);
                  }
               }
               WriteRfcCallEnd();
            }
            if (traceOn)
            { RfcTrace.EndApi( MethodBase.GetCurrentMethod() ); }
         }
         catch (Exception e)
         {
            if (traceOn)
            { RfcTrace.EndApi( MethodBase.GetCurrentMethod(), e ); }
            throw;
         }
      }

      /// <summary>
      /// Initializes BASXML data reception on client side
      /// </summary>
      /// <param name="function">RFC function (if available)</param>
      /// <param name="length">Length of data container</param>
      /// <param name="forClassException">If true, ABAP class exception encoding is being received rather than parameter data</param>
      /// <returns>New RFC read state</returns>
      private unsafe RFCGET ReceiveBasXMLInit(RfcFunction function, int length, bool forClassException)
      {
         RFC_BASXML_INFO baseXmlInfo = new RFC_BASXML_INFO();
         baseXmlInfo.compression = 0;
         ReadRfcData((byte*)&baseXmlInfo.version, 2, length, true);
         if (baseXmlInfo.version != RfcSAPProtocol.RFC_BASXML_V2 && baseXmlInfo.version != RfcSAPProtocol.RFC_BASXML_V1)
         {
            throw new RfcSerializationException("Invalid binary XML header version.", RfcSerializationException.RfcComponent.RFC_XML);
         }
         basXmlParser = forClassException? new RfcBasXMLParser(TraceLevel, (baseXmlInfo.compression == RfcSAPProtocol.RFC_BASXML_COMPRESSION_LZC), function != null && function.Metadata.Origin != null ? function.Metadata.Origin.Repository : null)
            : new RfcBasXMLParser(function, this.InCallbackMode, TraceLevel, (baseXmlInfo.compression == RfcSAPProtocol.RFC_BASXML_COMPRESSION_LZC));
         if (this.InCallbackMode)
         {
            control.partnerUseBASXML = true;
         }
         if (baseXmlInfo.compression != RfcSAPProtocol.RFC_BASXML_COMPRESSION_LZC)
         {
            return RFCGET.BASXML_DATA;
         }
         return RFCGET.BASXML_COMPRESSED_DATA;
      }

      /// <summary>
      /// Cancels the current RFC request by shutting down the TCP connection.
      /// </summary>
      /// <exception cref="RfcCommunicationException">If the TCP connection cannot be closed.</exception>
      internal void Cancel()
      {
         bool traceOn = RfcUtilities.IsTraceOn( TraceLevel, RfcTracing.NO_METHOD_ENTRIES );
         if (traceOn)
         { RfcTrace.BeginApi( this, MethodBase.GetCurrentMethod() ); }
         try
         {
            lastActivity = DateTime.Now;
            if (RfcUtilities.IsTraceOn( RfcTracing.LOCKING ))
            { RfcTrace.LockRequestEntry( MethodBase.GetCurrentMethod(), this ); }
            lock (this)
            {
               if (RfcUtilities.IsTraceOn( RfcTracing.LOCKING ))
               {RfcTrace.BeginLockingEntry( MethodBase.GetCurrentMethod(), this ); }
               try
               {
                  // A busy connection is interrupted through the cancel manager. An idle one is
                  // closed.
                  if (control.busy)
                  {
                     control.cancelManager.Cancel();
                  }
                  else
                  {
                     Close();
                  }
               }
               finally
               {
                  if (RfcUtilities.IsTraceOn( RfcTracing.LOCKING ))
                  { RfcTrace.EndLockingEntry(); }
               }
            }
            if (traceOn)
            { RfcTrace.EndApi( MethodBase.GetCurrentMethod() ); }
         }
         catch (Exception e)
         {
            RfcTrace.LogError(e);
            if (traceOn)
            { RfcTrace.EndApi( MethodBase.GetCurrentMethod(), e ); }
            throw;
         }
      }

      /// <summary>
      /// Executes all pre call actions for client passports
      /// </summary>
      /// <param name="func">The RFC function</param>
      internal void OnClientCallStart(RfcFunction func)
      {
         if (driver != null)
         {
            // The counters restart for every call, even without a passport handler.
            driver.ResetRfcPerformanceCounters();
         }

         if (RfcPassportManager.ClientPassportHandler == null)
         {
            return;
         }

         RfcPassport oldPassport = control.passport;
         // The handler may create or replace the passport. A new passport gets this connection's
         // UUID, the user (or else the external id) and the client.
         RfcPassportManager.ClientPassportHandler.OnCallStart( ref control.passport, control.uuid, control.sysid, func.Metadata.Name );
         if (control.passport == null)
         {
            return;
         }
         control.passport.ConnectionCounter = (control.passport.ConnectionCounter + 1);
         if (control.passport != oldPassport)
         {
            control.passport.ConnectionId = control.uuid;
            control.passport.User = control.user != null && control.user.Length > 0? control.user : ((control.extiddata != null && control.extiddata.Length > 0)? control.extiddata: "");
            control.passport.Client = control.client;
         }
         if (RfcUtilities.IsTraceOn( TraceLevel, RfcTracing.METHOD_ENTRIES_AND_EXITS ))
         {
            RfcTrace.WriteText("{0}.{1} for {2} - Root context ID: {3} - Transaction ID: {4}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, func.Metadata.Name, control.passport.RootContextId, control.passport.TransactionId);
            RfcTrace.WriteText("{0}.{1} for {2} - Connection ID: {3}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, func.Metadata.Name, control.passport.ConnectionId);
         }
      }

      /// <summary>
      /// Executes all post call actions for client passports
      /// </summary>
      /// <param name="func">The RFC function</param>
      internal void OnClientCallEnd(RfcFunction func, Exception ex)
      {
         if (RfcPassportManager.ClientPassportHandler == null)
         {
            return;
         }
         RfcCallStatistics statistics = new RfcCallStatistics();

         statistics.SerializationTime = func.SerializationTime;
         statistics.DeserializationTime = func.DeserializationTime;
         statistics.FunctionExecutionTime = func.DeserializationTime;
         statistics.ExceptionThrown = ex;

         if (driver != null)
         {
            statistics.BytesReceived = driver.TotalReceivedBytes;
            statistics.BytesSent = driver.TotalSentBytes;
            statistics.SendingTime = (long)driver.SendingTime;
            statistics.ReceivingTime = (long) driver.ReceivingTime;
         }
         RfcPassportManager.ClientPassportHandler.OnCallEnd(control.passport, control.uuid, control.sysid, func.Metadata.Name, statistics);
      }

      /// <summary>
      /// Executes all pre call actions for server passports
      /// </summary>
      internal void OnServerCallStart(string functionName, string methodName, string serverName)
      {
         // Does nothing unless both a passport and a server handler exist.
         if (control.passport == null || RfcPassportManager.ServerPassportHandler == null)
         {
            return;
         }
         if (driver != null)
         {
            driver.ResetRfcPerformanceCounters();
         }

         control.passport.ConnectionCounter = (control.passport.ConnectionCounter + 1);
         if (RfcUtilities.IsTraceOn( TraceLevel, RfcTracing.METHOD_ENTRIES_AND_EXITS ))
         {
            RfcTrace.WriteText("{0}.{1} for {2} - Root context ID: {3} - Transaction ID: {4}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, functionName, control.passport.RootContextId, control.passport.TransactionId);
            RfcTrace.WriteText("{0}.{1} for {2} - Connection ID: {3}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, functionName, control.passport.ConnectionId);
         }
         RfcPassportManager.ServerPassportHandler.OnCallStart(control.passport, control.uuid, serverName, functionName, methodName);
      }

      /// <summary>
      /// Executes all post call actions for server passports
      /// </summary>
      internal void OnServerCallEnd(string functionName, string methodName, string serverName, RfcCallStatistics statistics)
      {
         if (control.passport == null || RfcPassportManager.ServerPassportHandler == null)
         {
            return;
         }
         RfcPassport oldPassport = control.passport;
         RfcPassportManager.ServerPassportHandler.OnCallEnd(control.passport, control.uuid, serverName, functionName, methodName, statistics);
         if (control.passport == null || control.passport == oldPassport)
         {
            return;
         }
         control.eppNeedsResending = true;
      }

      internal void FillConnectionData(RfcConnectionData data)
      {
         data.uuid = control.uuid.ToString();
         data.sessionID = control.sessionId;
         data.function = control.lastFunctionName;
         if (control.eppBuffer != null)
         {
            // Cloned so the caller cannot change the stored buffer.
            data.epp = (byte[])control.eppBuffer.Clone();
         }
         else
         {
            data.epp = new byte[0];
         }
         data.rfcRole = control.rfcRole;
         data.destination = destName ?? "";
         data.server = serverName ?? "";
         data.gwhost = gwhost ?? "";
         data.gwserv = gwserv ?? "";
         data.progID = progID ?? "";
         RfcSystemAttributes attribs = SystemAttributes;
         data.sid = attribs.SystemID;
         data.ashost = attribs.PartnerHost;
         data.sysnr = attribs.SystemNumber;
         data.client = attribs.Client;
         data.user = attribs.User;
         data.lang = attribs.Language;
         data.convID = ConversationID;
         data.lastActivity = lastActivity;
         data.threadID = threadID;
         data.threadName = threadName;
         // An inactive pooled connection is reported as POOLED regardless of its stateful flag.
         if (IsActive)
         {
            data.currentState = (control.stateful) ?
                                            RfcConnectionData.ConnectionStates.STATEFUL
                                            : RfcConnectionData.ConnectionStates.STATELESS;
         }
         else
         {
            data.currentState = RfcConnectionData.ConnectionStates.POOLED;
         }
         data.perfCounters = this.perfConters;
      }

      /// <summary>
      /// Changes the password of the user logged on to this connection.
      /// </summary>
      /// <param name="password">Old password</param>
      /// <param name="newPassword">New password</param>
      internal void ChangePassword(string password, string newPassword)
      {
         RfcFunction fm = new RfcFunction(RfcDestination.fmSUsrUserChangePasswordRfc);
         fm.SystemFunction = true;
         fm.KeepRfcServerContext = true;
         fm.SetValue("BNAME", this.control.user);
         fm.SetValue("NEW_PASSWORD", newPassword);
         fm.SetValue("PASSWORD", password);
         // busy is lifted for the nested call and restored afterwards, also on failure.
         // scrambleParameters is set for this call only.
         bool busy = control.busy;
         control.busy = false;
         control.scrambleParameters = true;
         try
         {
            fm.RfcCallReceive(this);
         }
         finally
         {
            control.busy = busy;
            control.scrambleParameters = false;
         }
      }

      /// <summary>
      /// Changes a password of the user without necessarily having to open a connection as this user.
      /// </summary>
      /// <param name="user">User</param>
      /// <param name="password">Old password</param>
      /// <param name="newPassword">New password</param>
      internal void ChangePassword(string user, string password, string newPassword)
      {
         RfcFunction fm = new RfcFunction(RfcDestination.fmSUsrUserChangePasswordRfc);
         fm.SystemFunction = true;
         fm.KeepRfcServerContext = true;
         fm.SetValue("BNAME", user);
         fm.SetValue("PASSWORD", password);
         fm.SetValue("NEW_PASSWORD", newPassword);
         fm.SetValue("USE_NEW_EXCEPTION", 1);
         fm.SetValue("USE_BAPI_RETURN", 1);
         bool busy = control.busy;
         control.busy = false;
         try
         {
            // force the communication and session headers to be sent again
            control.comHeaderWritten = false;
            control.headerWritten = false;
            control.scrambleParameters = true;
            fm.RfcCallReceive(this);
            IRfcStructure returnStruct = fm.GetStructure("RETURN");
            string errorType = (string)returnStruct.GetValue("TYPE");
            // With USE_BAPI_RETURN the outcome arrives in RETURN. Any TYPE other than "S" becomes
            // PASSWORD_NOT_CHANGED; a null TYPE does not throw.
            if (errorType != null && !errorType.Equals("S"))
            {
               string errorMsgNumber = (string)returnStruct.GetValue("NUMBER");
               string errorMsgV1 = (string)returnStruct.GetValue("MESSAGE_V1");
               string errorMsgV2 = (string)returnStruct.GetValue("MESSAGE_V2");
               string errorMsgV3 = (string)returnStruct.GetValue("MESSAGE_V3");
               string errorMsgV4 = (string)returnStruct.GetValue("MESSAGE_V4");
               throw new RfcAbapException("PASSWORD_NOT_CHANGED", "", errorType, "", errorMsgNumber, errorMsgV1, errorMsgV2, errorMsgV3, errorMsgV4);
            }
         }
         catch (Exception e)
         {
            RfcTrace.LogError(e);
            if (RfcUtilities.IsTraceOn( TraceLevel, RfcTracing.NO_METHOD_ENTRIES ))
            { RfcTrace.EndApi( MethodBase.GetCurrentMethod(), e ); }
            throw;
         }
         finally
         {
            control.busy = busy;
            control.scrambleParameters = false;
         }
      }

      /// <summary>
      /// Retrieves the current logon attribute values used by this connection
      /// </summary>
      /// <param name="attribs">The attribute retrievable interface to update</param>
      internal void SetAttributeValues(RfcSystemAttributes attribs)
      {
         SetAttributeValues(attribs, null);
      }

      /// <summary>
      /// Retrieves the current logon attribute values used by this connection
      /// </summary>
      /// <param name="attribs">The attribute retrievable interface to update</param>
      /// <param name="user">User name to use if the connection has no user</param>
      internal void SetAttributeValues(RfcSystemAttributes attribs, string user)
      {
         attribs.sysID = control.sysid;
         attribs.client = control.client;
         attribs.user = string.IsNullOrEmpty(control.user) ? user : control.user;
         attribs.language = control.lang == null ? " " : control.lang;
         // Two blanks are used when no language is known.
         attribs.isoLanguage = control.lang == null ? "  " : RfcUtilities.GetISOLanguage(control.lang);
         attribs.partnerHost = control.target;
         attribs.sysNr = control.sysnr;
         attribs.codePage = control.communication_cp;
         attribs.partnerCodePage = control.charset;
         attribs.kernelRelease = control.partnerKernelRel;
         attribs.partnerRelease = control.partnerRel;
         attribs.release = SAPConnectorInfo.SAPRelease;
         attribs.ownHost = SAPConnectorInfo.Host;
         if (attribs.partnerRelease != null && attribs.partnerRelease.Length >= 3)
         {
            // Three chars become a number, e.g. "740" gives 740. A letter in the third place
            // counts from 'A' = 0, e.g. "75A" gives 750.
            attribs.partnerReleaseNumber = (attribs.partnerRelease[0] - 48) * 100 +
                  (attribs.partnerRelease[1] - 48) * 10 +
                  attribs.partnerRelease[2] - (char.IsDigit(attribs.partnerRelease, 2) ? 48 : 65);
         }
         else
         {
            attribs.partnerReleaseNumber = -1;
         }
         attribs.destination = control.destination;
         if (RfcUtilities.IsTraceOn( TraceLevel, RfcTracing.METHOD_ENTRIES_AND_EXITS ))
         { RfcTrace.WriteText("Attribute values set: {0}", attribs.ToString());}
      }

      /// <summary>
      /// Returns a new valid DM table ID
      /// </summary>
      /// <param name="table">A table to be associated with this ID or null</param>
      /// <returns>A unique ID for the internal table peer instances</returns>
      internal int GetNextDMTableId(RfcTable table)
      {
         if (table == null)
         {
            return 0;
         }

         if (dmTables == null)
         {
            dmTables = new Dictionary<int, RfcTable>();
         }
         // Ids start at 1. 0 means no table, and GetDMTable ignores it.
         dmTables.Add(++dmTableId, table);
         return dmTableId;
      }

      /// <summary>
      /// Returns a delta management table object or <code>null</code>
      /// </summary>
      /// <param name="tableId">ID of table</param>
      /// <returns>An internal, delta management table object</returns>
      internal RfcTable GetDMTable(int tableId)
      {
         if (tableId != 0 && dmTables != null)
         {
            RfcTable value;
            dmTables.TryGetValue(tableId, out value);
            return value;
         }
         return null;
      }

      /// <summary>
      /// Removes an entry from the Delta Management table list
      /// </summary>
      /// <param name="tableId">This entry will no longer be reachable through this ID</param> 
      internal void RemoveDMTable(int tableId)
      {
         // dmTables must exist. ReadUpTo calls this only after GetDMTable has found the id.
         dmTables.Remove(tableId);
      }

      /// <summary>
      /// Resets the Delta Management table list to zero
      /// </summary>
      internal void ResetDM()
      {
         if (dmTables != null)
         {
            dmTables.Clear();
         }
         // Unlike ClearDM, this also restarts the numbering.
         dmTableId = 0;
      }

      /// <summary>
      /// Resets the Delta Management table list only.
      /// </summary>
      internal void ClearDM()
      {
         if (dmTables != null)
         {
            // dmTableId is kept, so new ids never reuse old ones.
            dmTables.Clear();
         }
      }
      #endregion

      /// <summary>
      /// Returns a string that represents the current object.
      /// </summary>
      /// <returns>A string that represents the current object.</returns>
      public override string ToString()
      {
         StringBuilder buffer = new StringBuilder();
         buffer.Append("connection [convID=").Append(RfcUtilities.RobustToString(ConversationID));
         buffer.Append(" uuid=").Append(control.uuid);
         buffer.Append(" connected=").Append(control.connected);
         buffer.Append(' ').Append(RfcUtilities.RobustToString(pool)).Append( ']' );
         CpicDriver cpicDriver = driver as CpicDriver;
         if (cpicDriver != null && cpicDriver.CpicConn.AsFromMs != null)
         {
            buffer.Append( " using AS " ).Append( cpicDriver.CpicConn.AsFromMs );
         }
         return buffer.ToString();
      }
   }
}
