/*
 * RfcParameter holds one parameter of an RfcFunction: its value sits in the owner's ElementValues
 * slot at OwnerIndex, and three flags (active, requested, valueSet) steer how it is processed.
 * SetDefaultValue fills that slot from the metadata default, but only for scalars and only while
 * no value has been set. For outbound calls, RfcSerialize (plain RFC) and CbRfcSerialize
 * (serializer-based) first ask SerializationRequired, which filters on name, activity, optionality
 * and direction. Only then does the value go onto the RfcConnection, either as typed tokens or as
 * xRFC XML. RfcDeserialize reads an incoming value of a given byte length and stores it through
 * SetValue, or through the structure's own deserializer.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Globalization;
using SAP.Middleware.Connector.CpicLib;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// This class represents a parameter or a property of an RFC_FUNCTION.
    /// RfcParameter objects cannot be constructed directly, they are obtained from a containing RfcFunction.
    /// </summary>
    class RfcParameter : RfcElement<RfcParameterMetadata>, IRfcParameter
    {
        /// <summary>
        /// Indicates an active parameter (true by default)
        /// </summary>
        private bool active;
        /// <summary>
        /// Indicates whether the user explicitly called GetValue() on this parameter. Only set to false for output scalars.
        /// </summary>
        private bool requested;
        /// <summary>
        /// Indicates whether the user explicitly called SetValue(...) on this parameter since the last RfcGetValue operation.
        /// </summary>
        private bool valueSet;

        /// <summary>
        /// New parameters start active and requested, with no value set, so a fresh parameter is
        /// serialized unless it is optional.
        /// </summary>
        internal RfcParameter(RfcParameterMetadata metadata, RfcFunction owner)
            : base(metadata, owner)
        {
            active = true;
            requested = true;
            valueSet = false;
        }


        /// <summary>
        /// Copies the three flags; the base copy constructor handles the metadata, owner and value
        /// state it manages.
        /// </summary>
        private RfcParameter(RfcParameter parameter)
            : base(parameter)
        {
            active = parameter.active;
            requested = parameter.requested;
            valueSet = parameter.valueSet;
        }


        /// <summary>
        /// The clone keeps the source's flags, so a cloned optional parameter with a value set is
        /// still serialized.
        /// </summary>
        public override IRfcElement Clone()
        {
            return new RfcParameter(this);
        }

        /// <summary>
        /// An inactive parameter is not processed.
        /// At the beginning of every RFC this property is set to true.
        /// To set a parameter inactive, use IRfcFunction.SetActive(string, bool).
        /// </summary>
        /// <value>
        /// <c>true</c> if active; otherwise, <c>false</c>.
        /// </value>
        public bool Active
        {
            get { return active; }
            // No side effects; SerializationRequired reads this flag and skips inactive parameters
            // entirely.
            set { active = value; }
        }

        /// <summary>
        /// Only relevant for scalars. True, if the user explicitly requested the value through
        /// a call to IRfcFunction.GetValue(...). For all other parameters this property always returns true.
        /// </summary>
        internal bool Requested
        {
            get { return requested; }
            // Only stored here; this file never reads it when serializing.
            set { requested = value; }
        }

        /// <summary>
        /// True, if the user explicitly called RfcSetValue(...) on this parameter since the last RfcGetValue operation.
        /// </summary>
        internal bool ValueSet
        {
            // Read-only from outside; OnValueSet is the only code in this file that changes it,
            // and it only ever sets it to true.
            get { return valueSet; }
        }

        /// <summary>
        /// To be executed by RfcFunction.SetValue(...)
        /// </summary>
        internal void OnValueSet()
        {
            // Once true, SetDefaultValue no longer overwrites the value, and an optional parameter
            // becomes eligible for serialization.
            valueSet = true;
        }

        /// <summary>
        /// Returns the default value of the underlying metadata with parenthesis removed, null if there is no default value.
        /// In case of special RFC types SY-DATUM, SY-UZEIT, etc. it is evaluated to a meaningful value.
        /// </summary>
        /// <value>
        /// The default value.
        /// </value>
        public string DefaultValue
        {
            // Recomputed on every read, so time-based defaults such as SY-UZEIT give a different
            // result each time.
            get { return EvaluateDefaultValue(); }
        }

        /// <summary>
        /// Applies the default value to a structure or scalar reading its default value from the ABAP Dictionary.
        /// </summary>
        internal void SetDefaultValue()
        {
            // Skips when the user already set a value, when there is no default, or when the
            // type's numeric enum value is at or above STRUCTURE; the cast means the check depends
            // on the order of RfcDataType members.
            if (valueSet || (metadata.DefaultValue == null) || ((int)metadata.DataType >= (int)RfcDataType.STRUCTURE))  // default may apply for scalar types only!
            {
                return;
            }
            try
            {
                // A null result, for example from SPACE, from empty quotes or from an unknown SY-
                // field, leaves the slot unchanged.
                string s = EvaluateDefaultValue();
                if (s != null)
                {
                    if (metadata.DataType == RfcDataType.FLOAT || metadata.DataType == RfcDataType.DECF16   // handle floats and decimals separately
                        || metadata.DataType == RfcDataType.DECF34 || metadata.DataType == RfcDataType.BCD)
                    {
                        // Numeric defaults are parsed with the invariant culture, so "1.5" means
                        // one and a half on any machine locale; the result is written by reference
                        // into the owner's value slot.
                        double d = Double.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
                        ((RfcScalarMetadata)metadata.TypeMetadata).ConvertDouble(d, ref Owner.ElementValues[OwnerIndex]);
                    }
                    else
                    {
                        ((RfcScalarMetadata)metadata.TypeMetadata).ConvertString(s, ref Owner.ElementValues[OwnerIndex]);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any parse or conversion failure is only logged; the parameter keeps its previous
                // value and the caller never sees the exception.
                RfcTrace.LogError(ex);
            }
        }

        /// <summary>
        /// Turns the raw metadata default into the text actually used: it strips quotes, maps ABAP
        /// constants and SY- system fields, and passes other text through.
        /// </summary>
        private string EvaluateDefaultValue()
        {
            if (string.IsNullOrEmpty(metadata.DefaultValue))
            {
                return null;  // no default value at all
            }

            int length = metadata.DefaultValue.Length;
            // A value is treated as quoted only if it has at least two characters and starts and
            // ends with a quote: "'ABC'" has length 5, which becomes 3 and yields "ABC", while
            // "''" becomes 0 and yields null. A lone "'" is returned as is.
            if (length > 1 && metadata.DefaultValue[0] == '\'' && metadata.DefaultValue[length - 1] == '\'')
            {  // default value in quotes: return it without quotes
                length -= 2;
                if (length == 0)
                {
                    return null;
                }
                return metadata.DefaultValue.Substring(1, length);
            }

            // The uppercase copy is used only for matching; the final fallback returns the
            // original casing.
            string DV = metadata.DefaultValue.ToUpperInvariant();                            // compare uppercase
            switch (DV)
            {
                // SPACE gives null, so SetDefaultValue writes nothing for it.
                case "SPACE": return null;
                // ABAP booleans map to "X" for true, " " for false and "-" for undefined.
                case "ABAP_ON": case "ABAP_TRUE": return "X";                // true
                case "ABAP_OFF": case "ABAP_FALSE": return " ";              // false
                case "ABAP_UNDEFINED": return "-";                           // tristate
                // Local clock, formatted with the invariant culture: eight digits for the date,
                // and six digits on the next line for the time.
                case "SY-DATUM": case "SY-DATLO": return DateTime.Now.ToString("yyyyMMdd", DateTimeFormatInfo.InvariantInfo);
                case "SY-UZEIT": case "SY-TIMLO": return DateTime.Now.ToString("HHmmss", DateTimeFormatInfo.InvariantInfo);
                // Gives "X" during local daylight saving time, otherwise null, which means no
                // default.
                case "SY-DAYST": return TimeZoneInfo.Local.IsDaylightSavingTime(DateTime.Now) ? "X" : null;
                // DayOfWeek as a number, Sunday being "0" and Saturday "6".
                case "SY-FDAYW": return Convert.ToString((int)DateTime.Now.DayOfWeek);
                case "SY-ZONLO":
                    {
                        TimeZoneInfo Z = TimeZoneInfo.Local;
                        // Returns the local zone's daylight name or standard name, whichever is in
                        // effect now.
                        return Z.IsDaylightSavingTime(DateTime.Now) ? Z.DaylightName : Z.StandardName;
                    }
                // UTC offset in whole seconds, for example "3600" for a zone one hour ahead of
                // UTC.
                case "SY-TZONE": return Convert.ToString((int)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalSeconds);
                // Uses the current UI culture's two-letter ISO code and converts it to the SAP
                // language code.
                case "SY-LANGU": return RfcUtilities.GetSAPLanguage(CultureInfo.CurrentCulture.TwoLetterISOLanguageName);
                case "SY-HOST": return System.Net.Dns.GetHostName();
                case "SY-OPSYS": return Environment.OSVersion.VersionString;
                case "SY-ABCDE": return "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
                case "SY-SYSID": return "NCo";
                case "SY-SAPRL": return SAPConnectorInfo.KernelRelease;      // kernel release
                case "SY-VLINE": return "|";
                // A line of 255 dashes.
                case "SY-ULINE": return new string('-', 255);
            }

            // Any other SY- field gives null; anything else, such as a literal number or a
            // constant name, is returned unchanged.
            return DV.StartsWith("SY-") ? null : metadata.DefaultValue;
        }

        /// <summary>
        /// Produces text like "IMPORT PARAMETER NAME=value", or "IMPORT PARAMETER NAME (not
        /// active)" for an inactive parameter.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(metadata.Direction.ToString());
            sb.Append(" PARAMETER ");
            sb.Append(metadata.Name);

            if (active)
            {
                object V = GetValue(false);
                // When the current value is null, the raw metadata default is shown instead,
                // passed through RobustToString.
                sb.Append('=').Append(V == null ? RfcUtilities.RobustToString(metadata.DefaultValue) : V.ToString());
            }
            else
            {
                sb.Append(" (not active)");
            }
            return sb.ToString();
        }



        #region Connection Serialization / Deserialization   ==================================================================================================


        /// <summary>
        /// Writes the name as a FieldIsSupl token for any direction that shares a bit with EXPORT;
        /// other directions write nothing.
        /// </summary>
        internal void RfcSupplyOutParam(RfcConnection conn)
        {
            if ((metadata.Direction & RfcDirection.EXPORT) != 0)
            {
                conn.WriteRfcString(RFCID.FieldIsSupl, metadata.Name);
            }
        }

        internal unsafe void RfcSerialize(RfcConnection conn)
        {
            // Falls back to the default trace level when conn is null, but SerializationRequired
            // then throws for the null connection.
            bool DebugRFC = RfcUtilities.IsTraceOn(conn == null ? RfcTrace.DefaultTraceLevel : conn.TraceLevel, RfcTracing.Trace_Level_Debug);

            
            if (DebugRFC)
            {
                RfcTrace.BeginApi(metadata.GetDescription(), System.Reflection.MethodBase.GetCurrentMethod(), conn);
            }
            
            try
            {
                // Returns false for inactive, unnamed, unset-optional or wrong-direction
                // parameters; such parameters write nothing at all.
                if (SerializationRequired(conn, true))
                {
                    // A table passed as IMPORT, EXPORT or CHANGING is sent as xRFC XML; only a
                    // TABLES parameter writes a TableName token followed by the table's own
                    // serialization.
                    if (RfcDataType.TABLE == metadata.DataType)
                    {
                        IRfcTable ita = GetTable();

                        if (ita != null)
                        {
                            if (RfcDirection.TABLES != metadata.Direction)
                            {
                                XRfcSerialize(conn, ita);
                            }
                            else
                            {
                                conn.WriteRfcString(RFCID.TableName, metadata.Name);
                                ((RfcTable)ita).RfcSerialize(conn);
                            }
                        }
                    }
                    else if (RfcDataType.STRUCTURE == metadata.DataType)
                    {
                        IRfcStructure str = GetStructure();

                        if (str != null)
                        {
                            // is the structure a "flattened" exception?
                            if (((RfcStructureMetadata)str.Metadata).NestingType == RfcStructureNestingType.TYPE2)
                            {
                                XRfcSerialize(conn, str);
                            }
                            else
                            {
                                conn.WriteRfcString(RFCID.FieldName, metadata.Name);
                                ((RfcStructure)str).RfcSerialize(conn, false, null);
                            }
                        }
                    }
                    else
                    {
                        // Every scalar writes its name token first, then exactly one value token.
                        conn.WriteRfcString(RFCID.FieldName, metadata.Name);

                        switch (metadata.DataType)
                        {
                            case RfcDataType.UTCLONG:
                            case RfcDataType.UTCSECOND:
                            case RfcDataType.UTCMINUTE:
                            case RfcDataType.INT8:
                                {
                                    // The long's in-memory bytes are sent directly, 8 bytes in the
                                    // host's byte order; the int, short, byte and double cases
                                    // below work the same way with 4, 2, 1 and 8 bytes.
                                    long java_long = GetLong();
                                    conn.WriteRfcData(RFCID.FieldValue, (byte*)&java_long, 8);
                                    break;
                                }
                            case RfcDataType.DTDAY:
                            case RfcDataType.DTWEEK:
                            case RfcDataType.DTMONTH:
                            case RfcDataType.TSECOND:
                            case RfcDataType.INT4:
                                {
                                    int java_int = GetInt();
                                    conn.WriteRfcData(RFCID.FieldValue, (byte*)&java_int, 4);
                                    break;
                                }
                            case RfcDataType.TMINUTE:
                            case RfcDataType.CDAY:
                            case RfcDataType.INT2:
                                {
                                    short java_short = GetShort();
                                    conn.WriteRfcData(RFCID.FieldValue, (byte*)&java_short, 2);
                                    break;
                                }
                            case RfcDataType.INT1:
                                {
                                    byte java_byte = GetByte();
                                    conn.WriteRfcData(RFCID.FieldValue, &java_byte, 1);
                                    break;
                                }
                            case RfcDataType.FLOAT:
                                {
                                    double java_double = GetDouble();
                                    conn.WriteRfcData(RFCID.FieldValue, (byte*)&java_double, 8);
                                    break;
                                }
                            case RfcDataType.CHAR:
                                {
                                    // With scrambling on, the string is encoded by the
                                    // connection's codepage converter, scrambled, and sent under
                                    // FieldValueAlt instead of FieldValue.
                                    if (conn.control.scrambleParameters)
                                    {
                                        byte[] B = conn.CodepageConverter.GetBytes(GetString());
                                        byte[] B2 = CpicConnection.ScrambleBytes(B, B.Length);
                                        conn.WriteRfcData(RFCID.FieldValueAlt, B2, B2.Length);
                                    }
                                    else
                                    {
                                        conn.WriteRfcString(RFCID.FieldValue, GetString());
                                    }
                                    break;
                                }
                            case RfcDataType.NUM:
                            case RfcDataType.DATE:
                            case RfcDataType.TIME:
                                {
                                    // NUM, DATE and TIME use the character array rather than a
                                    // string, both in the scrambled and in the plain path.
                                    if (conn.control.scrambleParameters)
                                    {
                                        byte[] B = conn.CodepageConverter.GetBytes(GetCharArray());
                                        byte[] B2 = CpicConnection.ScrambleBytes(B, B.Length);
                                        conn.WriteRfcData(RFCID.FieldValueAlt, B2, B2.Length);
                                    }
                                    else
                                    {
                                        conn.WriteRfcChars(RFCID.FieldValue, GetCharArray());
                                    }
                                    break;
                                }
                            case RfcDataType.STRING:
                                {
                                    // STRING values go out as UTF-8, unlike CHAR, which goes
                                    // through WriteRfcString.
                                    conn.WriteRfcUTF8String(RFCID.FieldValue, GetString());
                                    break;
                                }
                            case RfcDataType.XSTRING:
                                {
                                    byte[] B = (byte[])GetObject();
                                    // A null XSTRING is sent as a value token of length 0.
                                    conn.WriteRfcData(RFCID.FieldValue, B, B == null ? 0 : B.Length);
                                    break;
                                }
                            case RfcDataType.BYTE:
                                {
                                    // BYTE uses the stored array by reference and reads B.Length
                                    // without a null check.
                                    byte[] B = GetByteArrayReference();
                                    conn.WriteRfcData(RFCID.FieldValue, B, B.Length);
                                    break;
                                }
                            default:
                                {
                                    // All remaining types, for example DECF16, DECF34 and BCD, are
                                    // sent as their byte array; null is sent with length 0.
                                    byte[] B = GetByteArray();
                                    conn.WriteRfcData(RFCID.FieldValue, B, B == null ? 0 : B.Length);
                                    break;
                                }
                        }
                    }
                }
                if (DebugRFC)
                {
                    RfcTrace.EndApi(System.Reflection.MethodBase.GetCurrentMethod());
                }
            }
            catch (Exception ex)
            {
                if (DebugRFC)
                {
                    RfcTrace.EndApi(System.Reflection.MethodBase.GetCurrentMethod(), ex);
                }
                // The tracing above only records the failure; the original exception always
                // reaches the caller.
                throw;
            }
        }

        /// <summary>
        /// Encodes the table or structure as XML under the parameter's name; Close is needed to
        /// finish the output on the connection.
        /// </summary>
        private void XRfcSerialize(RfcConnection conn, IRfcDataContainer record)
        {
            RfcXrfcWriter xmlWriter = new RfcXrfcWriter(conn);
            xmlWriter.Encode(record, metadata.Name);
            xmlWriter.Close();
        }

        /// <summary>
        /// Uses the same SerializationRequired gate as RfcSerialize but hands the whole parameter
        /// to the serializer instead of writing tokens here; the serializer's connection must not
        /// be null.
        /// </summary>
        internal void CbRfcSerialize(CbRfcSerializer serializer)
        {
            bool DebugRFC = RfcUtilities.IsTraceOn(serializer.connection.TraceLevel, RfcTracing.Trace_Level_Debug);
            if (DebugRFC)  
            {
                RfcTrace.BeginApi(metadata.GetDescription(), System.Reflection.MethodBase.GetCurrentMethod(), serializer);
            }
            try 
            {
                if (SerializationRequired(serializer.connection, true))
                {
                    serializer.Serialize(this);
                }
                if (DebugRFC)
                {
                    RfcTrace.EndApi(System.Reflection.MethodBase.GetCurrentMethod());
                }
            }
            catch (Exception ex)
            {
                if (DebugRFC)
                {
                    RfcTrace.EndApi(System.Reflection.MethodBase.GetCurrentMethod(), ex);  
                }
                throw;
            }
            
        }

        /// <summary>
        /// Checks run in a fixed order (name, Active, optional without value, direction, CLASS),
        /// and the first failing check decides the trace text. Only a null connection or a CLASS
        /// type throws; every other rejection returns false.
        /// </summary>
        internal bool SerializationRequired(RfcConnection conn, bool allowTracing)
        {
            if (conn == null)
            {
                throw new RfcInvalidParameterException("Parameter conn must not be null");
            }

            bool traceSerializationStatus = allowTracing && RfcUtilities.IsTraceOn(conn.TraceLevel, RfcTracing.Trace_Level_Debug);

            if (string.IsNullOrEmpty(metadata.Name))
            {
                if (traceSerializationStatus)
                {
                    RfcTrace.WriteText("{0} parameter was not serialized because its metadata name is null or the empty string", metadata.Direction.ToString());
                }
                return false;
            }

            if (!Active)
            {
                if (traceSerializationStatus)
                {
                    RfcTrace.WriteText("{0} parameter {1} was not serialized because it is inactive", metadata.Direction.ToString(), metadata.Name);
                }
                return false;
            }

            // An optional parameter is sent only after a value was set on it; a default value
            // alone does not count.
            if (metadata.Optional && !valueSet)
            {
                if (traceSerializationStatus)
                {
                    RfcTrace.WriteText("{0} parameter {1} was not serialized because it is optional and no value was set", metadata.Direction.ToString(), metadata.Name);
                }
                return false;
            }

            // direction sanity check
            if (conn.InCallbackMode && RfcDirection.IMPORT == metadata.Direction)
            {
                if (traceSerializationStatus)
                {
                    RfcTrace.WriteText("Connection in callback mode --> IMPORT parameter {0} was not serialized", metadata.Name);
                }
                return false;
            }
            // Exact equality is used here, so only pure IMPORT parameters are skipped in callback
            // mode and only pure EXPORT parameters outside it; CHANGING and TABLES pass both
            // checks.
            if (!conn.InCallbackMode && RfcDirection.EXPORT == metadata.Direction)
            {
                if (traceSerializationStatus)
                {
                    RfcTrace.WriteText("Connection not in callback mode --> EXPORT parameter {0} was not serialized", metadata.Name);
                }
                return false;
            }
            // CLASS parameters that pass every filter throw instead of being skipped silently.
            if (RfcDataType.CLASS == metadata.DataType)
            {
                throw new RfcTypeConversionException("Cannot serialize " + RfcDataType.CLASS + " (not supported)");
            }
            return true;
        }



        /// <summary>
        /// length is the byte count the connection announced for this value; each case below reads
        /// exactly that many bytes, except the fixed-size integer and float readers.
        /// </summary>
        internal void RfcDeserialize(RfcConnection conn, int length)
        {
            bool DebugRFC = RfcUtilities.IsTraceOn(conn == null ? RfcTrace.DefaultTraceLevel : conn.TraceLevel, RfcTracing.Trace_Level_Debug);
            
            if (DebugRFC)
            {
                RfcTrace.BeginApi(metadata.GetDescription(), System.Reflection.MethodBase.GetCurrentMethod(), conn, length);
            }
            
            try
            {
                if (conn == null)
                {
                    throw new RfcInvalidParameterException("Parameter conn must not be null");
                }

                // With length 0 the existing value stays untouched and nothing is read from the
                // connection.
                if (length != 0) // length 0 = no value passed by networking stack, return quietly (getting a null pointer)
                {
                    switch (metadata.DataType)
                    {
                        case RfcDataType.UTCLONG:
                        case RfcDataType.UTCSECOND:
                        case RfcDataType.UTCMINUTE:
                        case RfcDataType.INT8:
                            SetValue(conn.ReadRfcINT8());
                            break;
                        case RfcDataType.DTDAY:
                        case RfcDataType.DTWEEK:
                        case RfcDataType.DTMONTH:
                        case RfcDataType.TSECOND:
                        case RfcDataType.INT4:
                            SetValue(conn.ReadRfcINT4());
                            break;
                        case RfcDataType.TMINUTE:
                        case RfcDataType.CDAY:
                        case RfcDataType.INT2:
                            SetValue(conn.ReadRfcINT2());
                            break;
                        case RfcDataType.FLOAT:
                            SetValue(conn.ReadRfcFloat());
                            break;
                        case RfcDataType.DECF16:
                        case RfcDataType.DECF34:
                            // Decimal floats pass the length through, because DECF16 and DECF34
                            // have different byte sizes.
                            SetValue(conn.ReadRfcDecFloat(length));
                            break;
                        case RfcDataType.CHAR:
                            SetValue(conn.ReadRfcString(length));
                            break;
                        case RfcDataType.NUM:
                            {
                                String s = conn.ReadRfcString(length);
                                // NUM values shorter than NucLength are padded on the left with
                                // '0'. For example, "12" with NucLength 4 becomes "0012".
                                if (s.Length < metadata.NucLength)
                                {
                                    s = s.PadLeft(metadata.NucLength, '0');
                                }
                                SetValue(s);
                            }
                            break;
                        case RfcDataType.DATE:
                            SetValue(conn.ReadRfcString(length));
                            break;
                        case RfcDataType.TIME:
                            SetValue(conn.ReadRfcString(length));
                            break;
                        // Structures are filled in place via their own RfcDeserialize instead of
                        // being replaced through SetValue.
                        case RfcDataType.STRUCTURE:
                            ((RfcStructure)GetStructure()).RfcDeserialize(conn, length, null);
                            break;
                        case RfcDataType.STRING:
                            SetValue(conn.ReadRfcUTF8String(length));
                            break;
                        default:
                            {
                                // All other types get a fresh array of exactly length bytes, which
                                // is stored as the new value.
                                byte[] B = new byte[length];
                                conn.ReadRfcData(B, length, false);
                                SetValue(B);
                                break;
                            }
                    }
                }
                if (DebugRFC)
                {
                    RfcTrace.EndApi(System.Reflection.MethodBase.GetCurrentMethod());
                }
            }
            catch (Exception ex)
            {
                if (DebugRFC)
                {
                    RfcTrace.EndApi(System.Reflection.MethodBase.GetCurrentMethod(), ex);
                }
                throw;
            }
        }

        #endregion


    }
}
