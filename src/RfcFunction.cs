/*
 * Holds the parameter values for one call of a remote function described by an
 * RfcFunctionMetadata, and runs that call over a connection. Invoke checks the destination and
 * picks a connection: the running server call's connection for a back destination, otherwise one
 * from RfcSessionManager. RfcCallReceive then marks that connection busy under a lock, writes the
 * request with RfcSerialize, reads the reply with RfcDeserialize, and clears the busy flag again.
 * The parameters array follows metadata order, so a name resolves to a slot through the metadata's
 * name-to-index lookup. A trace mode field, set just around each trace write, tells WriteTo which
 * direction and which parameters to print.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Implementation of an RFC function.
    /// </summary>
    internal class RfcFunction : RfcDataContainer<RfcParameterMetadata>, IRfcFunction, IRfcTracable
    {
        /// <summary>
        /// One RfcParameter per metadata parameter, at the same index as in the metadata, so an
        /// index from NameToIndex or TryNameToIndex selects the matching value holder.
        /// </summary>
        private readonly RfcParameter[] parameters;

        /// <summary>
        /// Passed unchanged to WriteRfcCallBegin when RfcSerialize writes the call header.
        /// </summary>
        private RfcAbapClassException.Mode abapClassExceptionMode;
        /// <summary>
        /// When true, RfcSerialize does not ask for a context reset in the header and
        /// RfcCallReceive skips resetting the partner context after a stateless call; Invoke sets
        /// it to true for back destinations and does not reset it afterwards.
        /// </summary>
        private bool keepContext;
        /// <summary>
        /// A system function never triggers the client passport callbacks in RfcCallReceive.
        /// </summary>
        private bool systemFunction;

        /// <summary>
        /// Chooses what WriteTo prints; it stays None outside a trace write, which makes WriteTo
        /// print nothing, so callers set it right before WriteTracable and put it back to None
        /// right after.
        /// </summary>
        private TraceMode currentTraceMode;

        /// <summary>
        /// Milliseconds spent in the last RfcSerialize, stored in its finally block, so a failed
        /// serialization is timed too.
        /// </summary>
        private long serializationTime;
        /// <summary>
        /// Milliseconds spent in the last RfcDeserialize, stored in its finally block like the
        /// serialization time.
        /// </summary>
        private long deserializationTime;

        /// <summary>
        /// Initializes a new ABAP function instance.
        /// </summary>
        /// <param name="metadata">The function's metadata.</param>
        internal RfcFunction(RfcFunctionMetadata metadata)
            : base(metadata, true)
        {
            // Each parameter is created with this function as its owner and set to its default
            // before any caller can see the function.
            parameters = new RfcParameter[metadata.ParameterCount];
            for (int i = 0; i < metadata.ParameterCount; i++)
            {
                parameters[i] = new RfcParameter(this.metadata[i], this);
                parameters[i].SetDefaultValue();
            }

            // Routes the container's value-set notification, which carries a parameter index, to
            // OnValueSet and so to the parameter at that index.
            ValueSetEvent += OnValueSet;
        }

        /// <summary>
        /// Copy constructor used by Clone: each source parameter is cloned and then given this
        /// instance as owner, so the copy's parameters do not point back at the source function.
        /// </summary>
        private RfcFunction(RfcFunction function)
            : base(function, true)
        {
            // For this one-dimensional array, GetLength(0) equals Length.
            int size = function.parameters.GetLength(0);
            parameters = new RfcParameter[size];

            for (int i = 0; i < size; i++)
            {
                parameters[i] = (RfcParameter)function[i].Clone();
                parameters[i].Owner = this;
            }

            ValueSetEvent += OnValueSet;
        }

        /// <summary>
        /// Gets function metadata.
        /// </summary>
        /// <value>This function's metadata.</value>
        public RfcFunctionMetadata Metadata => (RfcFunctionMetadata)metadata;

        /// <summary>
        /// Needs to be set by an RFC server function.
        /// </summary>
        public RfcAbapClassException.Mode AbapClassExceptionMode
        {
            set => abapClassExceptionMode = value;
            get => abapClassExceptionMode;
        }

        /// <summary>
        /// Write-only, so other trace writers can set the mode that WriteTo reads.
        /// </summary>
        internal TraceMode CurrentTraceMode
        {
            set => currentTraceMode = value;
        }

        internal bool KeepRfcServerContext
        {
            set => keepContext = value;
            get => keepContext;
        }

        internal bool SystemFunction
        {
            set => systemFunction = value;
            get => systemFunction;
        }

        internal long SerializationTime => serializationTime;

        internal long DeserializationTime => deserializationTime;

        /// <inheritdoc />
        public System.Collections.Generic.IEnumerator<IRfcParameter> GetEnumerator()
        {
            // Walks this function through the base container enumerator; the typed Current casts
            // each item to IRfcParameter.
            return new RfcParameterEnumerator(this);
        }

        /// <inheritdoc />
        public IRfcParameter this[int index]
        {
            get
            {
                // Any failure of the array access, such as an index below zero or past the last
                // parameter, is logged and rethrown as RfcInvalidParameterException naming the
                // index and the function.
                try
                {
                    return parameters[index];
                }
                catch (Exception e)
                {
                    RfcTrace.LogError(e);
                    throw new RfcInvalidParameterException("Parameter access using index=" + Convert.ToString(index) + " on " + metadata.GetDescription() + " failed", e);
                }
            }
        }

        /// <inheritdoc />
        public IRfcParameter this[string name] => this[metadata.NameToIndex(name)];

        /// <inheritdoc />
        public override IRfcDataContainer Clone()
        {
            // Builds the copy through the private copy constructor, which clones every parameter
            // and re-owns it.
            return new RfcFunction(this);
        }

        /// <inheritdoc />
        public bool IsParameterActive(int index)
        {
            // Goes through the indexer, so an out-of-range index throws
            // RfcInvalidParameterException instead of returning false.
            return this[index].Active;
        }

        /// <inheritdoc />
        public bool IsParameterActive(string name)
        {

            return this[name].Active;
        }

        /// <inheritdoc />
        public void SetParameterActive(int index, bool active)
        {
            this[index].Active = active;
        }

        /// <inheritdoc />
        public void SetParameterActive(string name, bool active)
        {
            this[name].Active = active;
        }

        /// <inheritdoc />
        public void Invoke(RfcDestination destination)
        {

            // API entry and exit are traced when either the API or the FUNCTION level is on; the
            // flag is kept so each exit path closes the entry it opened.
            bool logApiEntry = RfcUtilities.IsTraceOn(destination, RfcTracing.API) || RfcUtilities.IsTraceOn(destination, RfcTracing.FUNCTION);
            if (logApiEntry)
            {
                RfcTrace.BeginApi(metadata.GetDescription(), MethodBase.GetCurrentMethod(), destination);
            }

            // Stays null until a connection is obtained; the catch and finally blocks treat null
            // as no connection of this call to release.
            RfcConnection conn = null;

            try
            {
                // checking parameters
                if (destination == null)
                {
                    throw new RfcInvalidParameterException("Invalid RFC destination: destination must not be null");
                }
                if (!destination.IsValid())
                {
                    throw new RfcInvalidStateException("destination " + destination.Name + " is invalid");
                }

                if (RfcUtilities.IsTraceOn(destination, RfcTracing.FUNCTION | RfcTracing.METADATA))
                {
                    RfcTrace.WriteTracable(metadata);
                }

                // we need to use the connection used to handle an RFC server call thread
                if (destination.IsBack)
                {
                    // A back destination reuses the connection of the server call being handled,
                    // which must be in callback mode at this point.
                    conn = destination.GetClient(false);
                    if (!conn.InCallbackMode)
                    {
                        throw new RfcInvalidStateException("Calling back to ABAP system only possible from within an RFC server function");
                    }
                    keepContext = true;
                }
                else
                {
                    conn = RfcSessionManager.GetConnection(destination); // get stateful or stateless connection
                }

                if (RfcUtilities.IsTraceOn(destination, RfcTracing.API))
                {
                    // A missing GROUP or SNC_MODE entry leaves the local null, and it prints as a
                    // placeholder.
                    destination.AllParameters.TryGetValue("GROUP", out string grp);
                    destination.AllParameters.TryGetValue("SNC_MODE", out string sncMode);
                    RfcTrace.WriteText("Connection Details: " + destination.Name + ":" + (conn.control.user ?? "?USER?") + "|" + (conn.control.client ?? "?CLIENT?") + "|" + (conn.control.lang ?? "?LANG?") + "|" + Convert.ToString(conn.control.communication_cp) + "|" + (conn.control.sysid ?? "?SYSID?") + "|" + (conn.control.sysnr ?? "?SYSNR?") + "|" + (conn.control.target ?? "?ASHOST?") + "|" + (grp ?? "?GROUP?") + "|" + (sncMode ?? "?SNC_MODE?"));
                }

                // log all input values
                if (RfcUtilities.IsTraceOn(destination, RfcTracing.API | RfcTracing.IO))
                {
                    // Input-side trace: in ClientSending mode WriteTo skips EXPORT parameters and
                    // marks inactive or unset optional ones with a minus.
                    currentTraceMode = TraceMode.ClientSending;
                    RfcTrace.WriteTracable(this);
                    currentTraceMode = TraceMode.None;
                }

                // Request and reply run on the chosen connection; any failure, including an ABAP
                // exception from the partner, is handled by the catch blocks below.
                RfcCallReceive(conn);
                conn.InvokeInvisibleGui();

                if (RfcUtilities.IsTraceOn(destination, RfcTracing.API | RfcTracing.IO))
                {
                    // log all output values including changing and tables
                    currentTraceMode = TraceMode.ClientReceiving;
                    RfcTrace.WriteTracable(this);
                    currentTraceMode = TraceMode.None;
                }
            }
            catch (RfcConcurrentCallException e)
            {
                conn = null; // do not touch the connection of someone else
                RfcTrace.LogError(destination.AllParameters.ToString(), e);
                if (logApiEntry)
                {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                }
                throw;
            }
            catch (Exception e)
            {
                // destination is null here when the first check in the try threw, so the log falls
                // back to the exception alone.
                if (destination == null)
                {
                    RfcTrace.LogError(e);
                }
                else
                {
                    RfcTrace.LogError(destination.AllParameters.ToString(), e);
                }

                // Only failures other than ABAP exceptions release the stateful session state;
                // after an ABAP exception the stateful session stays in place for further calls.
                if (!(e is RfcAbapException || e is RfcAbapClassException) && destination != null && conn != null)
                {
                    if (conn.Stateful)
                    {
                        RfcSessionManager.ReleaseStatefulClientSessionState(destination);
                    }
                }

                if (logApiEntry)
                {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                }
                throw;
            }
            finally
            {
                // requires conn to be != null
                if (conn != null && !conn.Stateful)
                {
                    // Stateless connections are reset and handed back after every call, successful
                    // or failed; stateful ones stay with the session, and a concurrent-call
                    // failure skips this because conn was set to null.
                    conn.ResetDM();
                    RfcSessionManager.ReleaseStatelessClientSessionState(destination);
                }
            }

            // Reached only on success; the failure paths close the API entry in their catch blocks
            // before rethrowing.
            if (logApiEntry)
            {
                RfcTrace.EndApi(MethodBase.GetCurrentMethod());
            }
        }

        /// <summary>
        /// Returns the named parameter only if its metadata direction matches; forceActive switches
        /// it on. An unknown name or a direction mismatch gives null instead of an exception.
        /// </summary>
        internal RfcParameter GetParameter(string name, RfcDirection direction, bool forceActive)
        {
            // do not use this[name], since empty name leads to exception
            RfcParameter rfcParam = TryGetParameter(name);
            if (rfcParam != null && rfcParam.Metadata.DirectionMatch(direction))
            {
                if (forceActive)
                {
                    rfcParam.Active = true;
                }
                return rfcParam;
            }
            return null;
        }

        /// <summary>
        /// TryNameToIndex gives a negative index for an unknown name, which is mapped to null here.
        /// </summary>
        internal RfcParameter TryGetParameter(string name)
        {
            // do not use this[name], since empty name leads to exception
            int index = metadata.TryNameToIndex(name);
            return index < 0 ? null : parameters[index];
        }

        /// <summary>
        /// Copies the parameters in order into array starting at slot index; for example, index 2
        /// with three parameters fills slots 2, 3 and 4.
        /// </summary>
        protected override void CopyItemsTo(System.Array array, int index)
        {
            for (int i = 0; i < parameters.Length; i++)
            {
                array.SetValue(parameters[i], i + index);
            }
        }

        internal override string ToShortString()
        {
            return string.Format("FUNCTION {0}", metadata.Name);
        }

        /// <inheritdoc />
        public override string ToString()
        {
            // Joins each parameter's own text with commas, e.g. FUNCTION F (p1, p2); with no
            // parameters it prints FUNCTION F ().
            StringBuilder sb = new StringBuilder();
            sb.Append("FUNCTION ");
            sb.Append(metadata.Name);
            sb.Append(" (");
            bool first = true;
            foreach (RfcParameter para in parameters)
            {
                if (!first)
                {
                    sb.Append(", ");
                }
                sb.Append(para.ToString());
                first = false;
            }
            sb.Append(")");
            return sb.ToString();
        }

        void IRfcTracable.WriteTo(RfcTrace trace)
        {
            // With no mode set by the caller nothing is written, so a WriteTracable call outside
            // the set-and-reset pattern leaves no function block in the trace.
            if (currentTraceMode == TraceMode.None)
            {
                return;
            }
            StreamWriter writer = trace.Writer;
            // Sending is ClientSending | ServerSending (0x01 | 0x08 = 0x09), so both sending modes
            // get >>> and both receiving modes get <<<; for example, ClientReceiving gives 0x02 &
            // 0x09 = 0, hence <<<.
            string eye = (currentTraceMode & TraceMode.Sending) != 0 ? ">>>  " : "<<<  ";
            writer.Write(eye);
            switch (currentTraceMode)
            {
                case TraceMode.ClientReceiving:
                    writer.Write("Client receiving ");
                    break;
                case TraceMode.ClientSending:
                    writer.Write("Client sending ");
                    break;
                case TraceMode.ServerReceiving:
                    writer.Write("Server receiving ");
                    break;
                case TraceMode.ServerSending:
                    writer.Write("Server sending ");
                    break;
            }
            writer.Write(metadata.Name);
            writer.Write(" (");
            writer.Write(RfcTrace.TimeStamp());
            // When threads share one trace stream, the header line also names the thread.
            if (!RfcTrace.TracePerThread)
            {
                RfcTrace.ThreadToStream(writer);
            }
            writer.WriteLine(')');

            for (int p = 0; p < Metadata.ParameterCount; p++)
            {
                RfcParameterMetadata mdp = Metadata[p];
                // In ClientSending and ServerReceiving modes EXPORT parameters are skipped, and in
                // ClientReceiving and ServerSending modes IMPORT ones are; the equality test lets
                // CHANGING and TABLES parameters appear in every mode.
                if ((currentTraceMode == TraceMode.ClientSending || currentTraceMode == TraceMode.ServerReceiving) && mdp.Direction == RfcDirection.EXPORT)
                {
                    continue;
                }
                if ((currentTraceMode == TraceMode.ClientReceiving || currentTraceMode == TraceMode.ServerSending) && mdp.Direction == RfcDirection.IMPORT)
                {
                    continue;
                }

                writer.Write(eye);
                writer.Write("   ");
                // Only on client sending, a leading minus marks a parameter that is inactive, or
                // optional with no value set, such as an optional IMPORT that was never assigned.
                writer.Write((currentTraceMode == TraceMode.ClientSending && (!parameters[p].Active || (mdp.Optional && !parameters[p].ValueSet))) ? "-" : " ");
                writer.Write(mdp.Direction.ToString());
                writer.Write(' ');
                writer.Write(mdp.Name);
                writer.Write(" (");
                writer.Write(mdp.TypeMetadata.GetDescription());
                writer.Write(')');

                // Types ordered at or after STRUCTURE are traced as nested blocks under a prefix
                // of arrow, indent and parameter name; all earlier types are single values printed
                // after '='.
                if (mdp.DataType >= RfcDataType.STRUCTURE)
                {
                    string prefix = eye + "      " + mdp.Name;
                    switch (mdp.DataType)
                    {

                        case RfcDataType.STRUCTURE:
                            writer.WriteLine(':');
                            ((IRfcType)parameters[p].GetStructure(true)).WriteTrace(writer, prefix);
                            break;

                        case RfcDataType.TABLE:
                            // GetTable(false) may give null, and a null table is traced as 0 rows
                            // without a nested block.
                            IRfcTable table = parameters[p].GetTable(false);
                            if (table != null)
                            {
                                writer.Write(": ");
                                writer.Write(table.RowCount);
                                // Singular only for exactly one row, e.g. 1 row, 3 rows.
                                writer.WriteLine((table.RowCount == 1) ? " row" : " rows");
                                ((IRfcType)table).WriteTrace(writer, prefix);
                            }
                            else
                            {
                                writer.WriteLine(": 0 rows");
                            }
                            break;

                        case RfcDataType.CLASS:
                            writer.WriteLine(':');
                            ((IRfcType)parameters[p].GetAbapObject(true)).WriteTrace(writer, prefix);
                            break;

                        default:
                            writer.WriteLine("???");
                            break;
                    }
                }
                else
                {
                    writer.Write('=');
                    // GetString renders the simple value at parameter index p.
                    writer.WriteLine(GetString(p));
                }
            }
        }

        private void OnValueSet(int index)
        {
            parameters[index].OnValueSet();
        }

        /// <summary>
        /// Writes the call header and then the parameters to conn in one of three encodings:
        /// column-based when the connection enables it, BASXML when the conditions below hold,
        /// otherwise the classic per-parameter format. stream replaces the connection's IO stream;
        /// RfcCallReceive passes null.
        /// </summary>
        internal void RfcSerialize(RfcConnection conn, IRfcIOStream stream, RFCID rid)
        {
            // With no connection the default trace level decides; a null conn is still rejected
            // inside the try, so the API exit gets traced.
            bool logApiEntry = RfcUtilities.IsTraceOn(conn == null ? RfcTrace.DefaultTraceLevel : conn.TraceLevel, RfcTracing.INTERNAL_API);
            if (logApiEntry)
            {
                RfcTrace.BeginApi(metadata.GetDescription(), MethodBase.GetCurrentMethod(), conn, stream == null ? null : stream.GetType().ToString(), rid);
            }

            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                if (conn == null)
                {
                    throw new RfcInvalidParameterException("Parameter conn must not be null");
                }
                conn.IOStream = stream;
                // The I/O buffer is reset before the header is written, so nothing left over from
                // an earlier exchange precedes this call.
                conn.ResetRfcIOBuffer(false);

                // BASXML needs column-based serialization off, noBASXML off and a non-TQBG
                // connection, plus either partnerUseBASXML while in callback mode, or
                // partnerSupportBASXML together with BasXmlEnabled on the metadata. For example,
                // partner support with BasXmlEnabled false outside a callback selects the classic
                // format.
                bool useBasXml = !conn.control.ColumnBasedSerializationEnabled && !conn.control.noBASXML && !conn.IsTQBG && (((conn.control.partnerUseBASXML && conn.InCallbackMode) || (conn.control.partnerSupportBASXML && Metadata.BasXmlEnabled)));

                // The flag before useBasXml asks for a context reset only when the connection is
                // stateless and keepContext is false.
                conn.WriteRfcCallBegin(Metadata.Name, rid, AbapClassExceptionMode, !conn.Stateful && !keepContext, useBasXml);

                if (conn.control.ColumnBasedSerializationEnabled)
                {
                    bool logPerfEntry = RfcUtilities.IsTraceOn(RfcTracing.PERFORMANCE | RfcTracing.COLUMN_BASED_SERIALIZATION);
                    if (logPerfEntry)
                    {
                        RfcTrace.BeginPerformanceEntry($"column-based serialization of function {metadata.Name}");
                    }

                    // Saved here and restored in finally, so whatever the serializer does to the
                    // mask does not outlive this call.
                    ushort serializationMask = conn.control.serializationMask;
                    try
                    {
                        CbRfcSerializer serializer = new CbRfcSerializer(conn);

                        // Supply-out data is written only on plain client calls, not on TQBG
                        // connections or in callback mode; the column-based path does this for
                        // every parameter, while the classic path below skips inactive ones.
                        if (!conn.IsTQBG && !conn.InCallbackMode)
                        {
                            for (int i = 0; i < parameters.Length; i++)
                            {
                                serializer.SerializeSupplyOut(parameters[i]);
                            }
                        }
                        // Every non-null parameter goes to its own column-based serialization;
                        // inactive ones are not filtered here.
                        for (int i = 0; i < parameters.Length; i++)
                        {
                            RfcParameter para = parameters[i];
                            if (para != null)
                            {
                                para.CbRfcSerialize(serializer);
                            }
                        }
                        // Finishes the column-based payload before the call end is written below.
                        serializer.Close();

                        if (logPerfEntry)
                        {
                            RfcTrace.WriteText("column-based serialization traffic -- bytes appended: {0}, bytes written: {1}", serializer.BytesAppended, serializer.BytesWritten);
                        }
                    }
                    finally
                    {
                        conn.control.serializationMask = serializationMask;
                        if (logPerfEntry)
                        {
                            RfcTrace.EndPerformanceEntry();
                        }
                    }
                }
                else
                {
                    if (!conn.IsTQBG && !conn.InCallbackMode)
                    {
                        for (int i = 0; i < parameters.Length; i++)
                        {
                            if (parameters[i] != null && parameters[i].Active)
                            {
                                parameters[i].RfcSupplyOutParam(conn);
                            }
                        }
                    }

                    if (useBasXml)
                    {
                        if (RfcUtilities.IsTraceOn(conn.TraceLevel, RfcTracing.INTERNAL_API))
                        {
                            RfcTrace.WriteText("BASXML serialization of " + Metadata.GetDescription());
                        }
                        // Only active parameters are encoded, each by passing this function and
                        // its index to the writer.
                        RfcBasXMLWriter writer = new RfcBasXMLWriter(conn, false, (conn.control.protocol & 0x0002) != 0);
                        for (int i = 0; i < parameters.Length; i++)
                        {
                            if (parameters[i] != null && parameters[i].Active)
                            {
                                writer.Encode(this, i);
                            }
                        }
                        // In callback mode partnerUseBASXML is cleared after use, so a later
                        // callback picks BASXML through that flag only after it has been set
                        // again.
                        if (conn.InCallbackMode)
                        {
                            conn.control.partnerUseBASXML = false;
                        }
                        writer.Close();
                    }
                    else
                    {
                        // The classic format hands every non-null parameter, active or not, to its
                        // own RfcSerialize.
                        for (int i = 0; i < parameters.Length; i++)
                        {
                            RfcParameter para = parameters[i];
                            if (para != null)
                            {
                                para.RfcSerialize(conn);
                            }
                        }
                    }
                }
                // Shared end of all three encodings.
                conn.WriteRfcCallEnd();

                if (logApiEntry)
                {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod());
                }
            }
            catch (Exception e)
            {
                if (logApiEntry)
                {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                }
                throw;
            }
            finally
            {
                watch.Stop();
                // Set in finally, so a serialization that throws still records how long it ran.
                serializationTime = watch.ElapsedMilliseconds;
            }
        }

        internal void RfcDeserialize(RfcConnection conn, IRfcIOStream stream)
        {
            bool logApiEntry = RfcUtilities.IsTraceOn(conn == null ? RfcTrace.DefaultTraceLevel : conn.TraceLevel, RfcTracing.INTERNAL_API);
            if (logApiEntry)
            {
                RfcTrace.BeginApi(metadata.GetDescription(), MethodBase.GetCurrentMethod(), conn, stream == null ? null : stream.GetType().ToString());
            }

            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                if (conn == null)
                {
                    throw new RfcInvalidParameterException("Parameter conn must not be null");
                }
                // A null stream keeps an RfcFileStream already on the connection; in every other
                // case the connection's stream becomes stream, even when that is null.
                if (stream != null || !(conn.IOStream is RfcFileStream))
                {
                    conn.IOStream = stream;
                }
                // The connection receives the reply with this function as its target.
                conn.RfcReceive(this);

                if (logApiEntry)
                {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod());
                }
            }
            catch (Exception e)
            {
                if (logApiEntry)
                {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                }
                throw;
            }
            finally
            {
                watch.Stop();
                deserializationTime = watch.ElapsedMilliseconds;
            }
        }

        internal void RfcCallReceive(RfcConnection conn)
        {
            // Uses RFCID 0 when no id is given.
            RfcCallReceive(conn, 0);
        }

        /// <summary>
        /// Runs one request–reply round trip on conn. Under the connection lock it rejects busy,
        /// inactive or canceled connections and raises the callback count and busy flag. It then
        /// serializes, deserializes and, when registered, reports start and end to the client
        /// passport handler. The finally block lowers the count and busy flag again under the lock,
        /// except after a concurrent-call rejection, which does not touch the other call's state.
        /// </summary>
        internal void RfcCallReceive(RfcConnection conn, RFCID rid)
        {
            bool logApiEntry = RfcUtilities.IsTraceOn(conn == null ? RfcTrace.DefaultTraceLevel : conn.TraceLevel, RfcTracing.INTERNAL_API);
            if (logApiEntry)
            {
                RfcTrace.BeginApi(metadata.GetDescription(), MethodBase.GetCurrentMethod(), conn, null, rid);
            }

            try
            {
                if (conn == null)
                {
                    throw new RfcInvalidParameterException("Parameter conn must not be null");
                }

                // Tracks whether OnClientCallStart ran and OnClientCallEnd is still owed, so the
                // end callback runs once, either on success or from the catch block, never both.
                bool isClientCallCB = false;
                // Read once, so each lock request, begin and end trace entry comes in a matching
                // set.
                bool doLockTrace = RfcUtilities.IsTraceOn(RfcTracing.LOCKING);

                try
                {
                    // only lock the connection for the setting and resetting of conn.control.busy
                    if (doLockTrace)
                    {
                        RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), conn);
                    }
                    lock (conn)
                    {
                        if (doLockTrace)
                        {
                            RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), conn);
                        }
                        try
                        {
                            // A busy connection rejects a second call unless it is in callback
                            // mode, where the nested call runs on the connection that is already
                            // busy.
                            if (conn.control.busy && !conn.InCallbackMode)
                            {
                                throw new RfcConcurrentCallException("cannot execute a call through a busy connection");
                            }
                            // An inactive or already canceled connection is refused before
                            // anything is written or any state changes.
                            if (!conn.IsActive || conn.control.cancelManager.IsCanceled())
                            {
                                throw new RfcCommunicationCanceledException("client call canceled before initiating serialization");
                            }

                            // The callback count and the busy flag are raised together under this
                            // lock and lowered together under the lock in the finally block below.
                            conn.IncrementCallbackCount();
                            // Passport callbacks run only when a client passport handler is
                            // registered, the connection is not TQBG and this is not a system
                            // function.
                            isClientCallCB = RfcPassportManager.ClientPassportHandler != null && !conn.IsTQBG && !systemFunction;
                            conn.control.busy = true; // as a part of incrementing callback count
                        }
                        finally
                        {
                            if (doLockTrace)
                            {
                                RfcTrace.EndLockingEntry();
                            }
                        }
                    }

                    if (conn.InCallbackMode && !conn.Driver.ReadFlushed)
                    {
                        throw new RfcInvalidStateException("Calling back to ABAP system not possible before incoming data has been read completely.");
                    }

                    if (isClientCallCB)
                    {
                        conn.OnClientCallStart(this);
                    }

                    // The request is fully written before the reply is read on the same
                    // connection.
                    RfcSerialize(conn, null, rid);
                    conn.control.rfcServerResetDone = false; // ensure incoming call is always received, SetServerCallResetDone
                    RfcDeserialize(conn, null);

                    if (isClientCallCB)
                    {
                        conn.OnClientCallEnd(this, null);
                        isClientCallCB = false;
                    }

                    // After a successful stateless call the partner context is reset unless
                    // keepContext is set, as it is for back-destination callbacks.
                    if (!conn.Stateful && !keepContext)
                    {
                        conn.ResetSAPServerContext();
                    }

                    if (logApiEntry)
                    {
                        RfcTrace.EndApi(MethodBase.GetCurrentMethod());
                    }
                }
                catch (RfcConcurrentCallException)
                {
                    // has not been set by this call, thus should not be reset - destination must remain busy
                    conn = null; // do not touch the connection of someone else
                    throw;
                }
                catch (Exception e)
                {
                    // A cancellation nested one or two levels deep replaces e, so OnClientCallEnd
                    // and the ABAP-exception test below see the cancel exception; the bare throw
                    // still rethrows the exception originally caught.
                    RfcTrace.LogError(e);

                    if (e.InnerException is RfcCommunicationCanceledException)
                    {
                        e = e.InnerException;
                    }
                    if (e.InnerException != null && e.InnerException.InnerException is RfcCommunicationCanceledException)
                    {
                        e = e.InnerException.InnerException;
                    }
                    // RFC server header not yet written => may be given another chance for error handling
                    conn.control.headerWritten = false;

                    if (isClientCallCB)
                    {
                        try
                        {
                            // An exception from the end callback is only logged, so the original
                            // failure is the one rethrown.
                            conn.OnClientCallEnd(this, e);
                        }
                        catch (Exception x)
                        {
                            RfcTrace.LogError(x);
                            if (logApiEntry)
                            {
                                RfcTrace.WriteText("ClientCallEnd failed with {0} during exception handling --- see log for details", x.Message);
                            }
                        }
                    }

                    // the connection might be in an undefined state, so close it unless the ABAP exception is expected
                    if (!(e is RfcAbapException || e is RfcAbapClassException))
                    {
                        // An ABAP exception keeps the connection open; any other failure closes it
                        // before the finally block lowers the count and busy flag on it.
                        conn.Close();
                    }
                    throw;
                }
                finally
                {
                    // true, except for RfcConcurrentCallException, see above
                    if (conn != null)
                    {
                        // no other thread should probe busy state until decrementing is done in sync
                        if (doLockTrace)
                        {
                            RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), conn);
                        }
                        lock (conn)
                        {
                            if (doLockTrace)
                            {
                                RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), conn);
                            }
                            try
                            {
                                conn.DecrementCallbackCount();
                                conn.control.busy = false; // as a part of clearing callback count
                                // Runs after every call that got past the concurrency check,
                                // whether it succeeded or failed.
                                conn.ClearDM();
                            }
                            finally
                            {
                                if (doLockTrace)
                                {
                                    RfcTrace.EndLockingEntry();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Only closes the API trace entry; the exception is rethrown unchanged.
                if (logApiEntry)
                {
                    RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
                }
                throw;
            }
        }

        internal void DeactivateUnrequestedParameters(RfcConnection conn)
        {
            // Acts only when the partner kernel release starts with a digit above '4' or with
            // "46"; for example, "753" and "46C" qualify, while "45B" does not.
            if (conn.control.partnerKernelRel[0] > '4' || (conn.control.partnerKernelRel[0] == '4' && conn.control.partnerKernelRel[1] == '6'))
            {
                foreach (RfcParameter para in parameters)
                {
                    // Parameters not requested are switched off; requested ones keep their current
                    // active state.
                    if (para != null && !para.Requested)
                    {
                        para.Active = false;
                    }
                }
            }
        }

        #region Enum

        /// <summary>
        /// Bit flags: each concrete mode has its own bit, and Sending combines the two sending bits
        /// so WriteTo can choose the arrow with one mask test.
        /// </summary>
        internal enum TraceMode
        {
            None = 0,
            ClientSending = 0x01,
            ClientReceiving = 0x02,
            ServerReceiving = 0x04,
            ServerSending = 0x08,
            Sending = 0x09
        }

        #endregion

    }

    /// <summary>
    /// Typed enumerator over a function's parameters: Current casts the base container item, and
    /// Dispose has nothing to release.
    /// </summary>
    internal class RfcParameterEnumerator : RfcContainerEnumerator, System.Collections.Generic.IEnumerator<IRfcParameter>
    {

        internal RfcParameterEnumerator(IRfcFunction function)
            : base(function)
        {

        }

        public new IRfcParameter Current => (IRfcParameter)base.Current;

        public void Dispose()
        {

        }
    }
}
