/*
 * Creates and caches metadata objects for scalar RFC data types, and converts .NET values to and
 * from the form in which each type keeps its value. The static GetScalarMetadata overloads fill in
 * default lengths and decimals and build a cache key. Under a lock on the shared dictionary they
 * return a cached instance or create one through CreateScalarMetadata. The instances hold no value
 * themselves: each Convert* method writes into a caller-owned slot passed as ref currentValue, and
 * each Get* method reads that slot back. Most base members throw RfcTypeConversionException, and
 * the CHAR, NUM and BYTE subclasses override the pairs they support, with null in the slot
 * standing for the initial value of blanks or zeros.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Describes a type only; the value lives in the object slot the caller passes by ref, so one
    /// cached instance can be shared by any number of values of the same type and length.
    /// </summary>
    internal abstract class RfcScalarMetadata : IRfcTypeMetadata
    {
        /// <summary>
        /// Shared by every caller and never evicted. It is a plain Dictionary, so every access
        /// locks on it.
        /// </summary>
        private static readonly Dictionary<string, RfcScalarMetadata> metadataCache = new Dictionary<string, RfcScalarMetadata>();

        internal static RfcScalarMetadata GetScalarMetadata(RfcDataType dataType)
        {
            // The -1 lengths make the main overload pick each sized type's defaults. Decimals 0
            // stays 0 even for BCD, because only a negative value selects 2, so this overload
            // yields the key "BCD:8:0".
            return GetScalarMetadata(dataType, -1, -1, 0);
        }

        internal static RfcScalarMetadata GetScalarMetadata(RfcDataType dataType, int nucLength)
        {
            // ucLength starts equal to nucLength and is kept that way for BYTE, BCD and every
            // unsized type.
            int ucLength = nucLength;

            switch (dataType)
            {
                case RfcDataType.CHAR:
                case RfcDataType.NUM:
                case RfcDataType.DATE:
                case RfcDataType.TIME:
                    // Doubles the length for the four character-like types, so CHAR with nucLength
                    // 10 gets ucLength 20, while BYTE 16 stays 16/16.
                    ucLength <<= 1;
                    break;
            }
            return GetScalarMetadata(dataType, nucLength, ucLength, 0);
        }

        internal static RfcScalarMetadata GetScalarMetadata(RfcDataType dataType, int nucLength,
                                                           int ucLength)
        {
            return GetScalarMetadata(dataType, nucLength, ucLength, 0);
        }

        internal static RfcScalarMetadata GetScalarMetadata(RfcDataType dataType, int nucLength, int ucLength,
                                                           int decimals)
        {
            // For any type other than CHAR, NUM, BYTE and BCD the key is the bare type name, such
            // as "DATE", so the lengths passed in never split those types into several entries;
            // CreateScalarMetadata ignores them anyway.
            string key = dataType.ToString();
            switch (dataType)
            {
                case RfcDataType.CHAR:
                case RfcDataType.NUM:
                case RfcDataType.BYTE:
                case RfcDataType.BCD:
                    // Only a negative nucLength selects the defaults, and then ucLength is
                    // overwritten too: CHAR and NUM get 1/2, BYTE 1/1, and BCD 8/8.
                    if (nucLength < 0)
                        switch (dataType)
                        {
                            case RfcDataType.CHAR:
                            case RfcDataType.NUM:
                                nucLength = 1;
                                ucLength = 2;
                                break;

                            case RfcDataType.BYTE:
                                nucLength = ucLength = 1;
                                break;

                            case RfcDataType.BCD:
                                nucLength = ucLength = 8;
                                break;
                        }
                    // A negative decimals value becomes 2 for BCD. CHAR, NUM and BYTE are forced
                    // to 0, so a stray decimals argument cannot create a second cache entry for
                    // the same length.
                    if (dataType == RfcDataType.BCD)
                    {
                        if (decimals < 0)
                            decimals = 2;
                    }
                    else
                        decimals = 0;

                    // Produces keys such as "CHAR:10:0" or "BCD:8:2". Only nucLength and decimals
                    // go into the key, so an instance keeps the ucLength it was first created
                    // with.
                    key = key + ":" + Convert.ToString(nucLength) + ":" + Convert.ToString(decimals);
                    break;
            }
            RfcScalarMetadata metadata;
            lock (metadataCache)
            {
                metadataCache.TryGetValue(key, out metadata);
                if (metadata == null)
                {
                    // Check-then-insert under the cache lock, so each key is built once.
                    metadata = CreateScalarMetadata(dataType, nucLength, ucLength, decimals);
                    metadataCache[key] = metadata;
                }
            }
            // The returned object is the shared cached instance; its length fields are readonly,
            // so sharing it does not let one caller's conversion affect another's.
            return metadata;
        }

        /// <summary>
        /// Maps a data type to its subclass. Only CHAR and NUM get both lengths, BYTE gets
        /// nucLength alone, BCD gets nucLength and decimals, and all other constructors take no
        /// size.
        /// </summary>
        private static RfcScalarMetadata CreateScalarMetadata(RfcDataType dataType, int nucLength, int ucLength,
                                                             int decimals)
        {
            switch (dataType)
            {
                case RfcDataType.CHAR:
                    return new RfcScalarMetadataChar(nucLength, ucLength);

                case RfcDataType.NUM:
                    return new RfcScalarMetadataNum(nucLength, ucLength);

                case RfcDataType.BYTE:
                    return new RfcScalarMetadataByte(nucLength);

                case RfcDataType.BCD:
                    return new RfcScalarMetadataBcd(nucLength, decimals);

                case RfcDataType.INT1:
                    return new RfcScalarMetadataInt1();

                case RfcDataType.INT2:
                    return new RfcScalarMetadataInt2();

                case RfcDataType.INT4:
                    return new RfcScalarMetadataInt4();

                case RfcDataType.INT8:
                    return new RfcScalarMetadataInt8();

                case RfcDataType.FLOAT:
                    return new RfcScalarMetadataFloat();

                case RfcDataType.DECF16:
                    return new RfcScalarMetadataDecF16();

                case RfcDataType.DECF34:
                    return new RfcScalarMetadataDecF34();

                case RfcDataType.DATE:
                    return new RfcScalarMetadataDate();

                case RfcDataType.TIME:
                    return new RfcScalarMetadataTime();

                case RfcDataType.UTCLONG:
                    return new RfcScalarMetadataUtclong();

                case RfcDataType.UTCSECOND:
                    return new RfcScalarMetadataUtcsecond();

                case RfcDataType.UTCMINUTE:
                    return new RfcScalarMetadataUtcminute();

                case RfcDataType.DTDAY:
                    return new RfcScalarMetadataDtday();

                case RfcDataType.DTWEEK:
                    return new RfcScalarMetadataDtweek();

                case RfcDataType.DTMONTH:
                    return new RfcScalarMetadataDtmonth();

                case RfcDataType.TSECOND:
                    return new RfcScalarMetadataTsecond();

                case RfcDataType.TMINUTE:
                    return new RfcScalarMetadataTminute();

                case RfcDataType.CDAY:
                    return new RfcScalarMetadataCday();

                case RfcDataType.STRING:
                    return new RfcScalarMetadataString();

                case RfcDataType.XSTRING:
                    return new RfcScalarMetadataXString();

                default:
                    // Throws for any type without a scalar subclass. Because this runs inside the
                    // cache lock before the insert, no entry is stored, and the lock is released
                    // as the exception leaves the lock block.
                    throw new RfcInvalidStateException("Data type " + dataType.ToString() +
                                                       " cannot be used for scalar metadata");
            }
        }

        /// <summary>
        /// A scalar type has no container of its own, so this returns null rather than an IRfcType.
        /// </summary>
        public IRfcType CreateContainer()
        {
            return null;
        }

        // --- interface IRfcTypeMetadata

        string IRfcTypeMetadata.DdicName
        {
            // Gives the bare type name, for example "CHAR" without a length, whereas the
            // subclasses' GetDescription adds the length.
            get { return DataType.ToString(); }
        }

        public abstract RfcDataType DataType { get; }

        /// <summary>
        /// Every subclass must accept a string and store its own representation in currentValue;
        /// several base converters fall back to this method.
        /// </summary>
        internal abstract void ConvertString(string value, ref object currentValue);

        /// <summary>
        /// Reads the slot back as text in the type's external form; GetCharArray and the CHAR and
        /// NUM GetValue build on it.
        /// </summary>
        internal abstract string GetString(ref object value);

        internal abstract object GetValue(ref object value);

        /// <summary>
        /// The base sizes of 8 and 8 apply only to subclasses that do not override them; CHAR, NUM
        /// and BYTE return their stored lengths instead.
        /// </summary>
        public virtual int NucLength
        {
            get { return 8; }
        }

        public virtual int UcLength
        {
            get { return 8; }
        }

        public virtual int Decimals
        {
            get { return 0; }
        }

        /// <summary>
        /// Alignment defaults to 1; CHAR and NUM override UcAlignment with 2.
        /// </summary>
        public virtual int NucAlignment
        {
            get { return 1; }
        }

        public virtual int UcAlignment
        {
            get { return 1; }
        }

        public virtual string GetDescription()
        {
            return DataType.ToString();
        }

        /// <summary>
        /// The base Convert* methods reject the input and name the target through GetDescription.
        /// For example, ConvertInt on a BYTE of length 4 throws "int cannot be converted into
        /// BYTE[4]", because BYTE does not override it.
        /// </summary>
        internal virtual void ConvertByte(byte value, ref object currentValue)
        {
            throw new RfcTypeConversionException("byte cannot be converted into " + GetDescription());
        }

        internal virtual void ConvertByteArray(byte[] value, int offset, int len, ref object currentValue)
        {
            throw new RfcTypeConversionException("byte[] cannot be converted into " + GetDescription());
        }

        internal virtual void ConvertChar(char value, ref object currentValue)
        {
            // By default a char is treated as a one-character string and goes through
            // ConvertString. CHAR and BYTE override this with their own rules.
            ConvertString(new string(value, 1), ref currentValue);
        }

        /// <summary>
        /// Not virtual, so a char[] always reaches the target through ConvertString, whatever the
        /// subclass.
        /// </summary>
        internal void ConvertCharArray(char[] value, ref object currentValue)
        {
            ConvertString(new string(value), ref currentValue);
        }

        internal virtual void ConvertShort(short value, ref object currentValue)
        {
            throw new RfcTypeConversionException("short cannot be converted into " + GetDescription());
        }

        internal virtual void ConvertInt(int value, ref object currentValue)
        {
            throw new RfcTypeConversionException("int cannot be converted into " + GetDescription());
        }

        internal virtual void ConvertLong(long value, ref object currentValue)
        {
            throw new RfcTypeConversionException("long cannot be converted into " + GetDescription());
        }

        internal virtual void ConvertFloat(float value, ref object currentValue)
        {
            throw new RfcTypeConversionException("float cannot be converted into " + GetDescription());
        }

        internal virtual void ConvertDouble(double value, ref object currentValue)
        {
            throw new RfcTypeConversionException("double cannot be converted into " + GetDescription());
        }

        internal virtual void ConvertDecimal(decimal value, ref object currentValue)
        {
            throw new RfcTypeConversionException("decimal cannot be converted into " + GetDescription());
        }

        /// <summary>
        /// Dispatches a boxed value to the typed converter for its runtime type, so subclass
        /// overrides apply. A byte[] is passed whole, with offset 0 and its full length.
        /// </summary>
        internal virtual void ConvertObject(object value, ref object currentValue)
        {
            if (value is string)
                ConvertString((string)value, ref currentValue);
            else if (value is byte)
                ConvertByte((byte)value, ref currentValue);
            else if (value is byte[])
            {
                var bytes = (byte[])value;
                ConvertByteArray(bytes, 0, bytes.Length, ref currentValue);
            }
            else if (value is char)
                ConvertChar((char)value, ref currentValue);
            else if (value is char[])
                ConvertCharArray((char[])value, ref currentValue);
            else if (value is short)
                ConvertShort((short)value, ref currentValue);
            else if (value is int)
                ConvertInt((int)value, ref currentValue);
            else if (value is long)
                ConvertLong((long)value, ref currentValue);
            else if (value is float)
                ConvertFloat((float)value, ref currentValue);
            else if (value is double)
                ConvertDouble((double)value, ref currentValue);
            else if (value is decimal)
                ConvertDecimal((decimal)value, ref currentValue);
            else
                throw new RfcTypeConversionException(value.GetType() + " cannot be converted into " + DataType.ToString());
        }

        /// <summary>
        /// The base Get* methods reject the conversion, with a message that starts with the type
        /// name.
        /// </summary>
        internal virtual byte GetByte(ref object value)
        {
            throw new RfcTypeConversionException(DataType.ToString() + " cannot be converted into byte");
        }

        internal virtual byte[] GetByteArray(ref object value)
        {
            throw new RfcTypeConversionException(DataType.ToString() + " cannot be converted into byte[]");
        }

        internal virtual void GetByteArray(ref object value, byte[] target, int offset)
        {
            throw new RfcTypeConversionException(DataType.ToString() + " cannot be copied to byte[]");
        }

        internal virtual byte[] GetByteArrayReference(ref object value)
        {
            throw new RfcTypeConversionException("cannot get byte[] reference from " + DataType.ToString());
        }

        internal virtual char GetChar(ref object value)
        {
            throw new RfcTypeConversionException(DataType.ToString() + " cannot be converted into char");
        }

        internal virtual char[] GetCharArray(ref object value)
        {
            // Any type with a string form yields its characters through GetString; CHAR overrides
            // this to pad to its length.
            return GetString(ref value).ToCharArray();
        }

        internal virtual short GetShort(ref object value)
        {
            throw new RfcTypeConversionException(DataType.ToString() + " cannot be converted into short");
        }

        internal virtual int GetInt(ref object value)
        {
            throw new RfcTypeConversionException(DataType.ToString() + " cannot be converted into int");
        }

        internal virtual long GetLong(ref object value)
        {
            throw new RfcTypeConversionException(DataType.ToString() + " cannot be converted into long");
        }

        internal virtual float GetFloat(ref object value)
        {
            throw new RfcTypeConversionException(DataType.ToString() + " cannot be converted into float");
        }

        internal virtual double GetDouble(ref object value)
        {
            throw new RfcTypeConversionException(DataType.ToString() + " cannot be converted into double");
        }

        internal virtual decimal GetDecimal(ref object value)
        {
            throw new RfcTypeConversionException(DataType.ToString() + " cannot be converted into decimal");
        }

        internal static string ScientificToCultureSensitive(string number)
        {
            // Turns a number written with '.' into the current culture's form; with a ","
            // separator, "1.5E3" becomes "1,5E3".
            string sep = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;

            return (!sep.Equals("."))
                ? number.Replace(".", sep)
                : number;
        }

        internal static string CultureSensitiveToScientific(string number)
        {
            string sep;
            // The group separator is removed before the decimal separator is replaced. In a
            // culture using "." for groups and "," for decimals, "1.234,5" first becomes "1234,5"
            // and then "1234.5"; in the other order the new '.' would be deleted as a group
            // separator.
            if (!string.IsNullOrEmpty(sep = CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator))
                number = number.Replace(sep, string.Empty);
            if (!(sep = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator).Equals("."))
                number = number.Replace(sep, ".");
            return number;
        }

        public override string ToString()
        {
            return DataType.ToString();
        }
    }

    /// <summary>
    /// Keeps a CHAR value as a string with trailing blanks removed and at most nucLength
    /// characters. A null slot means all blanks.
    /// </summary>
    internal class RfcScalarMetadataChar : RfcScalarMetadata
    {
        private readonly int nucLength;

        private readonly int ucLength;

        /// <summary>
        /// ucLength is only reported through UcLength; every conversion limits and pads by
        /// nucLength.
        /// </summary>
        internal RfcScalarMetadataChar(int nucLength, int ucLength)
        {
            this.ucLength = ucLength;
            this.nucLength = nucLength;
        }

        public override string GetDescription()
        {
            // No separator is added, so a length of 10 gives "CHAR10".
            return (RfcDataType.CHAR.ToString()) + Convert.ToString(nucLength);
        }

        public override RfcDataType DataType
        {
            get { return RfcDataType.CHAR; }
        }

        public override int NucLength
        {
            get { return nucLength; }
        }

        public override int UcLength
        {
            get { return ucLength; }
        }

        public override int UcAlignment
        {
            get { return 2; }
        }

        internal override void ConvertChar(char value, ref object currentValue)
        {
            // A blank, or a field of length below 1, stores null (all blank). Any other char fits,
            // because nucLength is at least 1.
            currentValue = value == ' ' || nucLength < 1 ? null : new string(value, 1);
        }

        internal override void ConvertByte(byte value, ref object currentValue)
        {
            // Numeric inputs are formatted with ToString and rejected when longer than the field,
            // unlike ConvertString, which truncates. Byte 255 needs three characters, so it fails
            // for CHAR2.
            string val = value.ToString();
            if (val.Length > nucLength)
                throw new RfcTypeConversionException(String.Format("Cannot convert Byte value {0} into CHAR of length {1}", val, nucLength));
            currentValue = val;
        }

        internal override void ConvertShort(short value, ref object currentValue)
        {
            string val = value.ToString();
            if (val.Length > nucLength)
                throw new RfcTypeConversionException(String.Format("Cannot convert Int16 value {0} into CHAR of length {1}", val, nucLength));
            currentValue = val;
        }

        internal override void ConvertInt(int value, ref object currentValue)
        {
            // The minus sign counts toward the length: -123 formats as "-123", four characters, so
            // it fails for CHAR3 but fits CHAR4.
            string val = value.ToString();
            if (val.Length > nucLength)
                throw new RfcTypeConversionException(String.Format("Cannot convert Int32 value {0} into CHAR of length {1}", val, nucLength));
            currentValue = val;
        }

        internal override void ConvertLong(long value, ref object currentValue)
        {
            string val = value.ToString();
            if (val.Length > nucLength)
                throw new RfcTypeConversionException(String.Format("Cannot convert Int64 value {0} into CHAR of length {1}", val, nucLength));
            currentValue = val;
        }

        internal override void ConvertFloat(float value, ref object currentValue)
        {
            // "R" gives a round-trip form, so 0.1f becomes "0.1" rather than a longer expansion;
            // the result must still fit nucLength.
            string val = value.ToString("R");
            if (val.Length > nucLength)
                throw new RfcTypeConversionException(String.Format("Cannot convert float value {0} into CHAR of length {1}", val, nucLength));
            currentValue = val;
        }

        internal override void ConvertDouble(double value, ref object currentValue)
        {
            string val = value.ToString("R");
            if (val.Length > nucLength)
                throw new RfcTypeConversionException(String.Format("Cannot convert double value {0} into CHAR of length {1}", val, nucLength));
            currentValue = val;
        }

        internal override void ConvertDecimal(decimal value, ref object currentValue)
        {
            // "G" keeps the decimal's scale, so 1.50m becomes "1.50", four characters.
            string val = value.ToString("G");
            if (val.Length > nucLength)
                throw new RfcTypeConversionException(String.Format("Cannot convert decimal value {0} into CHAR of length {1}", val, nucLength));
            currentValue = val;
        }

        internal override void ConvertString(string value, ref object currentValue)
        {
            // A string holding only blanks stores null, which is the same as the initial value.
            if (RfcUtilities.GivenCharsOnly(value, ' '))
                currentValue = null;
            else
            {
                // Trailing blanks are removed before the length check, and longer text is cut
                // silently. For CHAR3, "ABCDE  " becomes "ABCDE" and is stored as "ABC".
                value = value.TrimEnd(' ');
                currentValue = value.Length > nucLength ? value.Substring(0, nucLength) : value;
            }
        }

        internal override char GetChar(ref object value)
        {
            // Null and empty both read as a blank. Since trailing blanks were trimmed on the way
            // in, "A" followed by blanks in a CHAR10 still returns 'A'.
            if (value == null)
                return ' ';
            string s = (string)value;
            switch (s.Length)
            {
                case 0:
                    return ' ';

                case 1:
                    return s[0];

                // Two or more stored characters cannot be a single char, so this throws; the
                // message reports the field length, not the text's length.
                default:
                    throw new RfcTypeConversionException("Cannot convert CHAR of length " + Convert.ToString(nucLength) + " into char");
            }
        }

        internal override char[] GetCharArray(ref object value)
        {
            // Always returns exactly nucLength characters: null gives all blanks, and a shorter
            // string is padded with blanks on the right, so "AB" in CHAR4 gives "AB  ".
            if (value == null)
                return RfcUtilities.CreateInitializedArray(' ', nucLength);
            string s = (string)value;
            int sLen = s.Length;
            if (sLen == nucLength)
                return s.ToCharArray();

            char[] chars = new char[nucLength];
            for (int i = 0; i < nucLength; i++)
                chars[i] = i < sLen ? s[i] : ' ';
            return chars;
        }

        internal override byte GetByte(ref object value)
        {
            // The numeric getters hand the stored string, null included, to the
            // RfcScalarMetadataString parsers, so CHAR content is parsed as text.
            return RfcScalarMetadataString.StringToByte((string)value);
        }

        internal override short GetShort(ref object value)
        {
            return RfcScalarMetadataString.StringToShort((string)value);
        }

        internal override int GetInt(ref object value)
        {
            return RfcScalarMetadataString.StringToInt((string)value);
        }

        internal override long GetLong(ref object value)
        {
            return RfcScalarMetadataString.StringToLong((string)value);
        }

        internal override float GetFloat(ref object value)
        {
            return RfcScalarMetadataString.StringToFloat((string)value);
        }

        internal override double GetDouble(ref object value)
        {
            return RfcScalarMetadataString.StringToDouble((string)value);
        }

        internal override decimal GetDecimal(ref object value)
        {
            return RfcScalarMetadataString.StringToDecimal((string)value);
        }

        internal override string GetString(ref object value)
        {
            // Unlike GetCharArray, this gives the trimmed text and does not pad; a blank field
            // gives an empty string.
            return value != null ? (string)value : string.Empty;
        }

        internal override object GetValue(ref object value)
        {
            return GetString(ref value);
        }
    }

    /// <summary>
    /// Keeps a NUM value as a digit string without leading zeros and no longer than nucLength; a
    /// null slot means all zeros.
    /// </summary>
    internal class RfcScalarMetadataNum : RfcScalarMetadata
    {
        /// <summary>
        /// The character set used to strip leading zeros in ConvertString.
        /// </summary>
        private static readonly char[] zero = { '0' };

        private readonly int nucLength;

        private readonly int ucLength;

        internal RfcScalarMetadataNum(int nucLength, int ucLength)
        {
            this.ucLength = ucLength;
            this.nucLength = nucLength;
        }

        public override string GetDescription()
        {
            // Includes the length in parentheses, for example "NUM(6)".
            return (RfcDataType.NUM.ToString()) + "(" + Convert.ToString(nucLength) + ")";
        }

        public override RfcDataType DataType
        {
            get { return RfcDataType.NUM; }
        }

        public override int NucLength
        {
            get { return nucLength; }
        }

        public override int UcLength
        {
            get { return ucLength; }
        }

        public override int UcAlignment
        {
            get { return 2; }
        }

        internal override void ConvertByte(byte value, ref object currentValue)
        {
            // A byte cannot be negative, so it goes straight to ConvertString, which still checks
            // the length.
            ConvertString(value.ToString(), ref currentValue);
        }

        internal override void ConvertShort(short value, ref object currentValue)
        {
            // NUM holds no sign, so negative integers are rejected here; the rest pass through
            // ConvertString for the digit and length checks.
            if (value < 0)
                throw new RfcTypeConversionException("Cannot convert negative short " + value.ToString() + " into NUM");
            ConvertString(value.ToString(), ref currentValue);
        }

        internal override void ConvertInt(int value, ref object currentValue)
        {
            if (value < 0)
                throw new RfcTypeConversionException("Cannot convert negative int " + value.ToString() + " into NUM");
            ConvertString(value.ToString(), ref currentValue);
        }

        internal override void ConvertLong(long value, ref object currentValue)
        {
            if (value < 0L)
                throw new RfcTypeConversionException("Cannot convert negative long " + value.ToString() + " into NUM");
            ConvertString(value.ToString(), ref currentValue);
        }

        internal override void ConvertFloat(float value, ref object currentValue)
        {
            // Only non-negative whole numbers are accepted; 12.0f becomes "12" through "F0", while
            // 12.5f and -1f throw.
            if (value < 0 || Math.Truncate(value) != value)
                throw new RfcTypeConversionException("Cannot convert float " + value.ToString() + " into NUM");
            ConvertString(value.ToString("F0"), ref currentValue);
        }

        internal override void ConvertDouble(double value, ref object currentValue)
        {
            if (value < 0 || Math.Truncate(value) != value)
                throw new RfcTypeConversionException("Cannot convert double " + value.ToString() + " into NUM");
            ConvertString(value.ToString("F0"), ref currentValue);
        }

        internal override void ConvertDecimal(decimal value, ref object currentValue)
        {
            // The decimal path applies the same whole, non-negative rule; 7.00m passes as "7".
            if (value < decimal.Zero || Math.Truncate(value) != value)
                throw new RfcTypeConversionException("Cannot convert decimal " + value.ToString() + " into NUM");
            ConvertString(value.ToString("F0"), ref currentValue);
        }

        internal override void ConvertString(string value, ref object currentValue)
        {
            // Whitespace is trimmed and leading zeros removed before any check, so " 00120 "
            // becomes "120", and "00123" fits NUM3.
            value = value.Trim().TrimStart(zero);
            // Text that was all zeros, such as "000", is left empty and stores null, the same as
            // the initial value; a string of only '\0' characters does too.
            if (value.Length == 0 || RfcUtilities.GivenCharsOnly(value, '\0'))
                currentValue = null;
            else if (!RfcUtilities.DigitsOnly(value))
                throw new RfcTypeConversionException("Cannot convert " + RfcUtilities.StringToLiteral(value) +
                                                    " into NUM (it contains non-digit characters)");
            else if (value.Length > nucLength)
                throw new RfcTypeConversionException("Cannot convert " + RfcUtilities.StringToLiteral(value) +
                                                    " into NUM: loss of significant digits");
            else
                currentValue = value;
        }

        internal override char GetChar(ref object value)
        {
            // Only a NUM of length 1 maps to a char, and a null slot reads as '0'.
            if (nucLength != 1)
                throw new RfcTypeConversionException("Cannot convert NUM of length " + Convert.ToString(nucLength) +
                                                    " into char");
            return value != null ? ((string)value)[0] : '0';
        }

        internal override byte GetByte(ref object value)
        {
            try
            {
                // The numeric getters map null to 0 and otherwise parse the digit string; overflow
                // is wrapped too, so "300" into byte or "70000" into short throws
                // RfcTypeConversionException.
                return value == null ? (byte)0 : Byte.Parse((string)value);
            }
            catch (Exception ex)
            {
                throw new RfcTypeConversionException("Cannot convert " + value + " into byte", ex);
            }
        }

        internal override short GetShort(ref object value)
        {
            try
            {
                return value == null ? (short)0 : Int16.Parse((string)value);
            }
            catch (Exception ex)
            {
                throw new RfcTypeConversionException("Cannot convert " + value + " into short", ex);
            }
        }

        internal override int GetInt(ref object value)
        {
            try
            {
                return value == null ? 0 : Int32.Parse((string)value);
            }
            catch (Exception ex)
            {
                throw new RfcTypeConversionException("Cannot convert " + value + " into int", ex);
            }
        }

        internal override long GetLong(ref object value)
        {
            try
            {
                return value == null ? 0L : Int64.Parse((string)value);
            }
            catch (Exception ex)
            {
                throw new RfcTypeConversionException("Cannot convert " + value + " into long", ex);
            }
        }

        internal override float GetFloat(ref object value)
        {
            try
            {
                return value == null ? 0 : Single.Parse((string)value);
            }
            catch (Exception ex)
            {
                throw new RfcTypeConversionException("Cannot convert " + value + " into float", ex);
            }
        }

        internal override double GetDouble(ref object value)
        {
            try
            {
                return value == null ? 0d : Double.Parse((string)value);
            }
            catch (Exception ex)
            {
                throw new RfcTypeConversionException("Cannot convert " + value + " into double", ex);
            }
        }

        internal override decimal GetDecimal(ref object value)
        {
            try
            {
                return value == null ? decimal.Zero : Decimal.Parse((string)value);
            }
            catch (Exception ex)
            {
                throw new RfcTypeConversionException("Cannot convert " + value + " into decimal", ex);
            }
        }

        internal override string GetString(ref object value)
        {
            // Restores the leading zeros for output: with NUM5, "42" gives "00042" and null gives
            // "00000".
            return value != null ? ((string)value).PadLeft(nucLength, '0') : new string('0', nucLength);
        }

        internal override object GetValue(ref object value)
        {
            // The value is exposed as the zero-padded string, not as a number.
            return GetString(ref value);
        }
    }

    /// <summary>
    /// Keeps a BYTE value as a byte[] of length bytes, or null for all zeros; BYTE is also its own
    /// length in both NucLength and UcLength.
    /// </summary>
    internal class RfcScalarMetadataByte : RfcScalarMetadata
    {
        private readonly int length;

        internal RfcScalarMetadataByte(int length)
        {
            this.length = length;
        }

        public override string GetDescription()
        {
            // Shows the length in brackets, for example "BYTE[4]".
            return (RfcDataType.BYTE.ToString()) + "[" + Convert.ToString(length) + "]";
        }

        public override RfcDataType DataType
        {
            get { return RfcDataType.BYTE; }
        }

        public override int NucLength
        {
            get { return length; }
        }

        public override int UcLength
        {
            get { return length; }
        }

        /// <summary>
        /// Reads the char as one hex digit for byte 0. '0' means all zeros, a blank is rejected,
        /// and a field of length 0 or less cannot hold a nonzero digit.
        /// </summary>
        internal override void ConvertChar(char value, ref object currentValue)
        {
            if (value == '0')
            {
                // A null slot already means all zeros, so only an existing array needs clearing.
                if (currentValue != null)
                    RfcUtilities.FillWith((byte[])currentValue, 0, (byte)0, length);
            }
            else if (value == ' ')
                throw new RfcTypeConversionException("Cannot convert ' ' into BYTE");
            else if (length <= 0)
                throw new RfcTypeConversionException("Cannot convert '" + Convert.ToString(value) + "' into BYTE of length " + Convert.ToString(length));
            else
                try
                {
                    byte[] byteArray = currentValue == null
                                        ? (byte[])(currentValue = new byte[length])
                                        : (byte[])currentValue;

                    // The leading "0" forms a two-digit hex string, so 'A' becomes 0x0A. Byte 0 is
                    // set, and the other bytes of an existing array are cleared.
                    byteArray[0] = Byte.Parse("0" + value, NumberStyles.HexNumber);
                    RfcUtilities.FillWith(byteArray, 1, (byte)0, length - 1);
                }
                catch (Exception ex)
                {
                    // A non-hex char such as 'G' makes Byte.Parse fail, and that failure is
                    // wrapped here.
                    throw new RfcTypeConversionException("Cannot convert '" + Convert.ToString(value) + "' into BYTE", ex);
                }
        }

        internal override void ConvertByte(byte value, ref object currentValue)
        {
            // Like ConvertChar, a nonzero byte also clears bytes 1 and up of an existing array.
            if (value == 0)
            {
                // A zero byte clears an existing array and leaves a null slot null.
                if (currentValue != null)
                    RfcUtilities.FillWith((byte[])currentValue, 0, (byte)0, length);
            }
            else if (length <= 0)
                throw new RfcTypeConversionException("Cannot convert " + Convert.ToString(value) + " into BYTE of length " + Convert.ToString(length));
            else
            {
                byte[] byteArray;
                // A new array is already all zeros, so only a reused array gets bytes 1 and up
                // cleared.
                if (currentValue == null)
                    byteArray = (byte[])(currentValue = new byte[length]);
                else
                    RfcUtilities.FillWith(byteArray = (byte[])currentValue, 1, (byte)0, length - 1);
                byteArray[0] = value;
            }
        }

        /// <summary>
        /// Copies a section of the input into the field. A section longer than the field is
        /// accepted only when the bytes past the first length bytes are zero.
        /// </summary>
        internal override void ConvertByteArray(byte[] value, int offset, int len, ref object currentValue)
        {
            // For BYTE[2], the section {1, 2, 0, 0} with len 4 is cut to len 2, while {1, 2, 3, 0}
            // throws because a nonzero byte would be lost.
            if (len > length)
                if (RfcUtilities.InitializedArray((byte)0, value, offset + length))
                    len = length;
                else
                    throw new RfcTypeConversionException(
                        "length exceeded: cannot convert byte[" + len + "] into BYTE[" + length + "]");
            // An all-zero section is treated like the initial value: an existing array is cleared
            // and a null slot stays null.
            if (RfcUtilities.InitializedArray((byte)0, value, offset, len))
            {
                if (currentValue != null)
                    RfcUtilities.FillWith((byte[])currentValue, 0, (byte)0, length);
            }
            else
                try
                {
                    byte[] byteArray;
                    // A reused array has bytes from len on cleared so that no old content remains
                    // past the copied part; a new array is already zero.
                    if (currentValue == null)
                        byteArray = (byte[])(currentValue = new byte[length]);
                    else
                        RfcUtilities.FillWith(byteArray = (byte[])currentValue, len, (byte)0, length - len);
                    Buffer.BlockCopy(value, offset, byteArray, 0, len);
                }
                catch (Exception ex)
                {
                    // A bad offset or len makes the copy fail, and that is reported as an invalid
                    // parameter rather than as a conversion error.
                    throw new RfcInvalidParameterException(
                        "Invalid section of byte[] that has length " + value.Length + ": offset=" + Convert.ToString(offset)
                        + ", len=" + Convert.ToString(len), ex);
                }
        }

        /// <summary>
        /// Stores the caller's array itself, not a copy, so later writes through either reference
        /// change the field. The array must have exactly length bytes, while null is allowed and
        /// means all zeros.
        /// </summary>
        internal void SetByteArrayReference(byte[] value, ref object currentValue)
        {
            if (value != null && value.Length != length)
                throw new RfcInvalidParameterException("cannot set byte array reference since expected length (" + length + ") and actual length (" + value.Length + ") differ");
            currentValue = value;
        }

        internal override void ConvertString(string value, ref object currentValue)
        {
            // Outer blanks are trimmed, but a blank inside the text, as in "0A FF", is rejected.
            value = value.Trim();
            if (value.IndexOf(' ') >= 0)
                throw new RfcTypeConversionException("Cannot convert " + RfcUtilities.StringToLiteral(value) + " into BYTE");
            int valueLen = value.Length;
            // Two hex digits make one byte, so an odd number of digits such as "0A1" falls through
            // to the final throw. A string of only zeros clears the field.
            if ((valueLen & 1) == 0)
                if (RfcUtilities.GivenCharsOnly(value, '0'))
                {
                    if (currentValue != null)
                        RfcUtilities.FillWith((byte[])currentValue, 0, (byte)0, length);
                }
                else
                {
                    // valueLen becomes the number of hex pairs, that is, the number of input
                    // bytes.
                    valueLen >>= 1;
                    byte[] byteArray;

                    if (currentValue == null)
                        byteArray = (byte[])(currentValue = new byte[length]);
                    else
                        byteArray = (byte[])currentValue;

                    // Fills every one of the length bytes: pairs beyond the field are ignored and
                    // missing ones become 0. "0AFF" into BYTE[3] gives {0x0A, 0xFF, 0x00}, and
                    // "0102FF" into BYTE[2] gives {0x01, 0x02}.
                    for (int i = 0; i < length; i++)
                    {
                        try
                        {
                            byteArray[i] = i < valueLen
                                            ? Byte.Parse(value.Substring(i << 1, 2), NumberStyles.HexNumber)
                                            : (byte)0;
                        }
                        catch (Exception ex)
                        {
                            throw new RfcTypeConversionException("Cannot convert \"" + value + "\" into BYTE", ex);
                        }
                    }
                }
            else
                throw new RfcTypeConversionException("Cannot convert \"" + value + "\" into BYTE");
        }

        internal override byte GetByte(ref object value)
        {
            // Only a BYTE of length 1 maps to a single byte, and null reads as 0.
            if (length != 1)
                throw new RfcTypeConversionException("Cannot convert BYTE of length " + Convert.ToString(length) + " into byte");
            return value != null ? ((byte[])value)[0] : (byte)0;
        }

        internal override byte[] GetByteArray(ref object value)
        {
            // Always returns a new array of length bytes, so the caller cannot change the stored
            // value through it; null yields zeros.
            byte[] dataBytes = new byte[length];
            if (value == null)
                return dataBytes;

            byte[] valBytes = (byte[])value;
            Buffer.BlockCopy(valBytes, 0, dataBytes, 0, length);

            return dataBytes;
        }

        internal override byte[] GetByteArrayReference(ref object value)
        {
            // Returns the live array. A null slot is first given a new zeroed array through the
            // ref parameter, so writes to the result change the stored value.
            if (value == null)
                value = new byte[length];
            return (byte[])value;
        }

        /// <summary>
        /// Writes exactly length bytes into target starting at offset, with zeros for a null slot.
        /// A target too short for offset + length causes a failure, which is wrapped in
        /// RfcTypeConversionException.
        /// </summary>
        internal override void GetByteArray(ref object value, byte[] target, int offset)
        {
            try
            {
                if (value == null)
                {
                    int i = 0;
                    int j = offset;
                    while (i < length)
                    {
                        target[j] = 0;
                        i++;
                        j++;
                    }
                }
                else
                {
                    Buffer.BlockCopy(value as byte[], 0, target, offset, length);
                }
            }
            catch (Exception e)
            {
                throw new RfcTypeConversionException("Cannot copy given byte[] to target byte[]", e);
            }
        }

        internal override string GetString(ref object value)
        {
            // Renders two uppercase hex digits per byte, with "00" for positions past a shorter or
            // null array: {0x0A, 0xFF} in BYTE[2] gives "0AFF", and null gives "0000".
            byte[] byteArray = (byte[])value;
            int valLen = byteArray == null ? 0 : byteArray.GetLength(0);
            StringBuilder sb = new StringBuilder(length << 1);

            for (int i = 0; i < length; i++)
            {
                sb.Append(i >= valLen ? "00" : byteArray[i].ToString("X2"));
            }
            return sb.ToString();
        }

        internal override object GetValue(ref object value)
        {
            // Returns a copy through GetByteArray, so the value handed out cannot change the
            // stored array.
            return GetByteArray(ref value);
        }
    }
}
