using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Threading;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Class RFC Utilities
    /// </summary>
    internal static class RfcUtilities
    {
        /// <summary>
        /// JSON RFC 4627 compliant string encoding. Encodes control chars as \u plus 4 hex digits.
        /// </summary>
        /// <param name="s">the string to encode</param>
        /// <returns>the escaped string</returns>
        internal static string EscapeString(string s)
        {
            // Null and empty input come back unchanged, so a null value stays null rather than
            // becoming an empty string.
            if (String.IsNullOrEmpty(s))
            {
                return s;
            }
            // The builder is created only when the first character needing escape is found.
            // Strings with nothing to escape are returned as the same instance with no allocation.
            StringBuilder result = null;
            for (int i = 0; i < s.Length; ++i)
            {
                String subst = null;
                switch (s[i])
                {
                    case '"': subst = @"\"""; break;
                    case '\\': subst = @"\\"; break;
                    case '\n': subst = @"\n"; break;
                    case '\t': subst = @"\t"; break;
                    case '\f': subst = @"\f"; break;
                    case '\r': subst = @"\r"; break;
                    case '\b': subst = @"\b"; break;
                    default:
                        if (s[i] < 0x20)
                        {
                            subst = String.Format(@"\u{0}", ((int)s[i]).ToString("X4"));
                        }
                        break;
                }
                if (subst != null && result == null)
                {
                    // Copies the clean prefix before index i once, then every later character is
                    // appended one by one.
                    result = new StringBuilder(s.Substring(0, i));
                }
                if (result != null)
                {
                    if (subst == null)
                    {
                        result.Append(s[i]);
                    }
                    else
                    {
                        result.Append(subst);
                    }
                }
            }
            return (result != null) ? result.ToString() : s;
        }

        /// <summary>
        /// Returns the result of invoking ToString() on the specified object or "null" if the object is null.
        /// </summary>
        /// <param name="obj">this object's ToString() method is invoked</param>
        /// <returns>the string</returns>
        internal static String RobustToString(Object obj)
        {
            if (obj == null)
            {
                return "null";
            }
            else
            {
                return obj.ToString();
            }
        }

        /// <summary>
        /// Wraps a string in double quotes and escapes special characters
        /// </summary>
        /// <param name="s">the string to convert</param>
        /// <returns>the literal representation</returns>
        internal static String StringToLiteral(String s)
        {
            // Null becomes the bare word null without quotes, so the result can be written as a
            // JSON value as it stands.
            if (s == null)
            {
                return "null";
            }
            else
            {
                return "\"" + EscapeString(s) + "\"";
            }
        }

        /// <summary>
        /// Impose a maximum length by appending three dots
        /// </summary>
        /// <param name="s">strings to curtail</param>
        /// <param name="maxLen">the maximum length of the result</param>
        /// <returns>the curtailed string</returns>
        internal static String CurtailedString(string s, int maxLen)
        {
            // Strings up to maxLen + 5 characters are kept whole, because cutting would save
            // little once the three dots are added. Example with maxLen 10: length 15 is kept,
            // while length 16 becomes its first 10 characters plus "...", 13 in all.
            return (s.Length - 5 <= maxLen) ? s : s.Substring(0, maxLen) + "...";
        }

        /// <summary>
        /// Returns true if the specified string contains digits only.
        /// </summary>
        /// <param name="s">the string to test</param>
        /// <returns>true if the string contains digits only, false otherwise</returns>
        internal static bool DigitsOnly(String s)
        {
            // An empty string yields true. Char.IsDigit accepts any Unicode decimal digit, not
            // only '0' to '9'.
            for (int i = 0; i < s.Length; ++i)
            {
                if (!Char.IsDigit(s, i))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns true if the specified string contains chars order specified ony.
        /// </summary>
        /// <param name="s">the string to test</param>
        /// <param name="c">the charcters allowed in the string</param>
        /// <returns>true if the string contains only chars in c, false otherwise</returns>
        internal static bool GivenCharsOnly(string s, params Char[] c)
        {
            return GivenCharsOnly(s, 0, s.Length, c);
        }

        /// <summary>
        /// Returns true if the specified string contains chars order specified ony.
        /// </summary>
        /// <param name="s">the string to test</param>
        /// <param name="offset">the offset with the string</param>
        /// <param name="len">the length of the character sequence to test</param>
        /// <param name="c">the charcters allowed in the string</param>
        /// <returns>true if the string contains only chars in c, false otherwise</returns>
        internal static bool GivenCharsOnly(String s, int offset, int len, params Char[] c)
        {
            // The range is clipped at the end of the string, so an offset or length past the end
            // is not an error. An empty range yields true.
            for (int i = offset; i - offset < len && i < s.Length; ++i)
            {
                if (Array.IndexOf(c, s[i]) < 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Checks whether a profiler is enabled via the environment, unless switched off by configuration.
        /// </summary>
        /// <returns>true if profiling is enabled, false otherwise</returns>
        internal static Boolean IsWilyEnabled()
        {
            // Configuration switches this check off regardless of the environment.
            if (GeneralConfiguration.DisableWily)
            {
                return false;
            }
            string trace = Environment.GetEnvironmentVariable("Cor_Enable_Profiling");
            if (trace == null)
            {
                return false;
            }
            trace = trace.Trim();
            // A hex prefix is dropped so that values like 0x0 and 0 are treated the same way.
            if (trace.StartsWith("0x"))
            {
                trace = trace.Substring(2);
            }
            // Enabled when any character other than '0' remains. A value that is empty after
            // trimming, or is just "0x", counts as disabled.
            return !GivenCharsOnly(trace, '0');
        }

        /// <summary>
        /// Creates an initialized array of the given dimension.
        /// </summary>
        /// <typeparam name="T">the elements' type</typeparam>
        /// <param name="obj">the object with which the array is initialized</param>
        /// <param name="size">the size of the array</param>
        /// <returns>the initialized array</returns>
        internal static T[] CreateInitializedArray<T>(T obj, int size)
        {
            T[] a = new T[size];
            for (uint i = 0; i < size; ++i)
            {
                a[i] = obj;
            }
            return a;
        }

        /// <summary>
        /// Initializes the given array.
        /// </summary>
        /// <typeparam name="T">the elements' type</typeparam>
        /// <param name="obj">the object with which the array is initialized</param>
        /// <param name="offset">the offset of the initialization</param>
        /// <param name="a">the array to initialize</param>
        /// <returns>true if the array related to the offset is initialized, false otherwise</returns>
        internal static bool InitializedArray<T>(T obj, T[] a, int offset)
        {
            // Checks from offset to the end of the array.
            return InitializedArray<T>(obj, a, offset, a.Length - offset);
        }

        /// <summary>
        /// Tells whether the <paramref name="length"/> elements from <paramref name="offset"/> on all equal <paramref name="obj"/>.
        /// </summary>
        internal static bool InitializedArray<T>(T obj, T[] a, int offset, int length)
        {
            EqualityComparer<T> comparer = EqualityComparer<T>.Default;
            for (int i = offset; i < offset + length; i++)
            {
                if (!comparer.Equals(a[i], obj))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Convert a byte array to a hex string.
        /// </summary>
        /// <param name="ba">the byte array</param>
        /// <returns>the string</returns>
        internal static String ByteArrayToString(byte[] ba)
        {
            return ByteArrayToString(ba, 0, ba.Length);
        }

        /// <summary>
        /// Convert a byte array to a hex string.
        /// </summary>
        /// <param name="ba">the byte array</param>
        /// <param name="offset">the offset of the byte array</param>
        /// <param name="len">the length of the byte array</param>
        /// <returns>the string</returns>
        internal static String ByteArrayToString(byte[] ba, int offset, int len)
        {
            // Two uppercase hex digits per byte with no separator, e.g. bytes 0x0A 0xFF give
            // "0AFF".
            StringBuilder sb = new StringBuilder(len * 2);
            while (len-- > 0)
            {
                sb.Append(ba[offset++].ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the array as a string that shows the elements of the array separated by commas.
        /// </summary>
        /// <typeparam name="T">the array element type</typeparam>
        /// <param name="a">the array in question</param>
        /// <returns>the string</returns>
        internal static String ArrayToString<T>(T[] a)
        {
            // Negative limits turn truncation off, so every element is shown.
            return ArrayToString(a, -1, -1);
        }

        /// <summary>
        /// Returns the array as a string that shows the elements of the array separated by commas.
        /// </summary>
        /// <typeparam name="T">the array element type</typeparam>
        /// <param name="a">the array in question</param>
        /// <param name="maxLen">the maximal number of displayed elements</param>
        /// <param name="tolerance">if the number of elements play in here with maximum we output all</param> 
        /// <returns>the string</returns>
        internal static String ArrayToString<T>(T[] a, int maxLen, int tolerance)
        {
            if (a == null)
            {
                return "null";
            }

            int count = a.Length;
            if (maxLen >= 0 && tolerance >= 0)
            {
                if (count > maxLen + tolerance)
                {
                    count = maxLen;
                }
            }
            StringBuilder sb = new StringBuilder();
            sb.Append('{');
            for (int i = 0; i < a.Length; ++i)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }
                if (i < count)
                {
                    sb.Append(RobustToString(a[i]));
                }
                else
                {
                    // Takes the place of all remaining elements as a single entry and ends the
                    // loop.
                    sb.Append(String.Format("... omitting {0} of {1}", a.Length - i, a.Length));
                    break;
                }
            }
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// ToUpper()s all non-null strings in the given array.
        /// </summary>
        /// <param name="sa">the string array in question</param>
        internal static void StringArrayToUpper(string[] sa)
        {
            if (sa == null)
            {
                return;
            }
            for (int i = 0; i < sa.Length; ++i)
            {
                if (sa[i] != null)
                {
                    // ToUpper uses the current culture.
                    sa[i] = sa[i].ToUpper();
                }
            }
        }

        /// <summary>
        /// Performs Value.TrimEnd(' ') on all non-null strings in the given array
        /// </summary>
        /// <param name="sa">the string array in question</param>
        internal static void StringArrayTrimEnd(string[] sa)
        {
            if (sa == null)
            {
                return;
            }

            for (int i = 0; i < sa.Length; ++i)
            {
                if (sa[i] != null)
                {
                    sa[i] = sa[i].TrimEnd(' ');
                }
            }
        }

        /// <summary>
        /// Fills dataArray with the given value at index.
        /// </summary>
        /// <typeparam name="T">the array element type</typeparam>
        /// <param name="dataArray">the array to fill</param>
        /// <param name="index">the position to fill by</param>
        /// <param name="value">the value with which to fill the array</param>
        internal static void FillWith<T>(T[] dataArray, int index, T value)
        {
            FillWith<T>(dataArray, index, value, dataArray.Length - index);
        }

        /// <summary>
        /// Fills dataArray with the given value at index and count.
        /// </summary>
        /// <typeparam name="T">the array element type</typeparam>
        /// <param name="dataArray">the array to fill</param>
        /// <param name="index">the position to fill with</param>
        /// <param name="value">the value to fill the array with</param>
        /// <param name="count">the number of elements to fill</param>
        internal static void FillWith<T>(T[] dataArray, int index, T value, int count)
        {
            // No bounds check is made here. An index + count past the array length throws
            // IndexOutOfRangeException from the array access.
            for (int i = 0; i < count; ++i)
            {
                dataArray[i + index] = value;
            }
        }

        /// <summary>
        /// Converts a decimal (ABAP type P) as a string into a decimal.
        /// </summary>
        /// <param name="s">the string to convert</param>
        /// <returns>the decimal</returns>
        internal static decimal ConvertToDecimal(string s)
        {
            // Accepts surrounding whitespace, a leading or trailing sign, thousands separators and
            // an exponent. Parsing uses the current culture's decimal and group separators.
            return decimal.Parse(s, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent);
        }

        /// <summary>
        /// Converts a duration such as 1d2H3m4s (or a plain number of seconds) into a number of seconds.
        /// </summary>
        /// <param name="dHms">duration</param>
        /// <returns>seconds</returns>
        internal static int ConvertToSeconds(string dHms)
        {
            if (dHms == null)
            {
                return -1;
            }
            dHms = dHms.Trim();
            if (string.IsNullOrEmpty(dHms))
            {
                return -1;
            }

            // Units are case-sensitive and must appear in the order d, H, m, s. Any of them may be
            // left out. Example: "1d2H3m4s" gives 86400 + 7200 + 180 + 4 = 93784, and "2H30s"
            // gives 7230.
            char[] DHMS = { 'd', 'H', 'm', 's' };
            int[] FACTORS = { 86400, 3600, 60, 1 };
            int pos = 0;
            int retVal = 0;
            for (int i = 0; i < DHMS.Length && pos < dHms.Length; ++i)
            {
                int j = dHms.IndexOf(DHMS[i], pos);
                // A suffix found right at pos has no digits before it, so it is not consumed. The
                // input then falls through to the checks after the loop.
                if (j > pos)
                {
                    // Checked arithmetic makes an overflow throw OverflowException instead of
                    // wrapping.
                    int num = int.Parse(dHms.Substring(pos, checked(j - pos)));
                    if (num < 0)
                    {
                        throw new FormatException(string.Format("use of negative integers ({0}) not permitted in {1}", num, dHms));
                    }
                    retVal = checked(retVal + FACTORS[i] * num);
                    pos = j + 1;
                }
            }
            // No unit was consumed, so the whole text must be a plain integer number of seconds,
            // e.g. "90" gives 90. Any other text makes int.Parse throw FormatException.
            if (pos == 0)
            {
                return int.Parse(dHms);
            }
            else if (pos == dHms.Length)
            {
                return retVal;
            }
            else
            {
                throw new FormatException(string.Format("invalid trailing characters {0} (missing suffix 'd', 'H', 'm', or 's'?) in {1}", dHms.Substring(pos), dHms));
            }
        }

        /// <summary>
        /// equals NwRfcGetHash
        /// </summary>
        /// <param name="text">value which has to be hashed</param>
        /// <returns>hashed value</returns>
        internal static String GetHash(string text)
        {
            // Null input returns null, not a hash.
            if (text == null)
            {
                return null;
            }
            var sha = new SHA1CryptoServiceProvider();
            // The text is encoded as ASCII, so each non-ASCII character is hashed as '?'.
            var data = sha.ComputeHash(ASCIIEncoding.ASCII.GetBytes(text));
            var converted = new StringBuilder(data.Length * 2);
            foreach(var part in data)
            {
                // Convert.ToString with base 16 drops leading zeros, so a single digit is padded
                // to two. The result is always 40 lowercase hex characters.
                var s = Convert.ToString(part, 16);
                if (s.Length == 1)
                {
                    converted.Append('0');
                }
                converted.Append(s);
            }
            sha.Clear();
            return converted.ToString();
        }


        /// <summary>
        /// Return a humane readabla format of the given dictionary
        /// </summary>
        /// <typeparam name="K">ket type of the dictionary</typeparam>
        /// <typeparam name="V">value type of the dictionary</typeparam>
        /// <param name="map">the dictionary to format</param>
        /// <returns>a humane readable format of the given dictionary</returns>
        internal static String DictionaryToString<K, V>(this Dictionary<K, V> map)
        {
            if (map == null)
            {
                return "null";
            }
            StringBuilder sb = new StringBuilder();
            // Entries are separated by single spaces, e.g. [a=1 b=null]. The order follows the
            // dictionary's enumeration order.
            sb.Append('[');
            bool first = true;
            foreach (K key in map.Keys)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    sb.Append(' ');
                }
                sb.Append(key.ToString());
                sb.Append('=');
                sb.Append(map[key] == null ? "null" : map[key].ToString());
            }
            sb.Append(']');
            return sb.ToString();
        }

        /// <summary>
        /// Returns true only if the value mapped to the specified key in both dictionaries is equal (as per Equals()).
        /// </summary>
        /// <typeparam name="K">the dictionaries keys' type</typeparam>
        /// <typeparam name="V">the dictionaries values' type</typeparam>
        /// <param name="key">the key of the map</param>
        /// <param name="d1">the first dictionary</param>
        /// <param name="d2">the second dictionary</param>
        /// <returns>true if both values are equal, false otherwise</returns>
        internal static bool IsDictionaryValueEqual<K, V>(K key, Dictionary<K, V> d1, Dictionary<K, V> d2)
        {
            V v1;
            // A missing key yields default(V). A key that is missing in one dictionary therefore
            // compares equal to one mapped to null or the default value in the other.
            d1.TryGetValue(key, out v1);
            V v2;
            d2.TryGetValue(key, out v2);
            return IsValueEqual(v1, v2);
        }

        /// <summary>
        /// Returns true only if both objects are equal (as per Equals()).
        /// </summary>
        /// <typeparam name="V">the objects' type</typeparam>
        /// <param name="v1">the first object</param>
        /// <param name="v2">the second object</param>
        /// <returns>true if both objects were Equals(), false otherwise</returns>
        internal static bool IsValueEqual<V>(V v1, V v2)
        {
            // Two nulls count as equal. For value types these null checks are always false.
            if (v1 == null && v2 == null)
            {
                return true;
            }
            if (v1 == null || v2 == null)
            {
                return false;
            }
            return v1.Equals(v2);
        }

        /// <summary>
        /// Returns true only if both list content and sequence are equal (as per Equals()).
        /// </summary>
        /// <typeparam name="T">the lists' element type</typeparam>
        /// <param name="l1">the first list</param>
        /// <param name="l2">the second list</param>
        /// <returns>true if the lists contain the same elements in the same order, false otherwise</returns>
        internal static bool ListEquality<T>(List<T> l1, List<T> l2)
        {
            if (l1 == null && l2 == null)
            {
                return true;
            }
            if (l1 == null || l2 == null)
            {
                return false;
            }
            if (l1.Count != l2.Count)
            {
                return false;
            }
            for (int i = 0; i < l1.Count; ++i)
            {
                if (!IsValueEqual(l1[i], l2[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Return a nicer format of a list than List.ToString()
        /// </summary>
        /// <typeparam name="E">the lists' element type and the argument type of each invocation</typeparam>
        /// <param name="list">the list to format</param>
        /// <returns>the string</returns>
        internal static string ListToString<E>(List<E> list)
        {
            return ListToString<E>(list, true);
        }

        /// <summary>
        /// Return a nicer format of a list than List.ToString()
        /// </summary>
        /// <typeparam name="E">the lists' element type and the argument type of each invocation</typeparam>
        /// <param name="list">the list to format</param>
        /// <param name="withDelimiters">if the '{' and '}' and the commas are to be displayed</param>
        /// <returns>the string</returns>
        internal static string ListToString<E>(List<E> list, bool withDelimiters)
        {
            // Null elements would make element.ToString() throw. Only a null list is handled.
            if (list == null)
            {
                return "null";
            }
            StringBuilder sb = new StringBuilder();
            if (withDelimiters)
            {
                sb.Append('{');
            }
            bool first = true;
            foreach (E element in list)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    if (withDelimiters)
                    {
                        sb.Append(',');
                    }
                    sb.Append(' ');
                }
                sb.Append(element.ToString());
            }
            if (withDelimiters)
            {
                sb.Append('}');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Adjusts the given name to upper case unless toUpper is switched off
        /// </summary>
        /// <param name="name">property name</param>
        /// <param name="toUpper">toupper</param>
        /// <returns>the adjusted name or the name itself in case toUpper is switched off</returns>
        public static string AdjustedMetadataName(String name, bool toUpper)
        {
            // Upper-casing uses the current culture.
            if (name == null)
            {
                throw new RfcInvalidParameterException("metadata name must not be null");
            }
            return toUpper ? name.ToUpper() : name;
        }


        /// <summary>
        /// Removes all passwords from the config parameters in the given map
        /// </summary>
        /// <param name="parms">the map</param>
        internal static void RemoveSensitiveParameters(RfcConfigParameters parms)
        {
            // Removes the keys entirely, unlike MaskSensitiveParameters, which keeps them with a
            // placeholder value.
            parms.Remove("PASSWD");
            parms.Remove("MYSAPSSO2");
            parms.Remove("X509CERT");
            parms.Remove("REPOSITORY_PASSWD");
        }

        /// <summary>
        /// Masks all passwords from the config parameters in the given map
        /// </summary>
        /// <param name="parms">the map</param>
        internal static void MaskSensitiveParameters(RfcConfigParameters parms)
        {
            // Each key is masked only if present, so masking never adds a key the caller did not
            // set.
            if (parms.ContainsKey("PASSWD"))
            {
                parms["PASSWD"] = "********";
            }
            if (parms.ContainsKey("MYSAPSSO2"))
            {
                parms["MYSAPSSO2"] = "********";
            }
            if (parms.ContainsKey("X509CERT"))
            {
                parms["X509CERT"] = "********";
            }
            if (parms.ContainsKey("REPOSITORY_PASSWD"))
            {
                parms["REPOSITORY_PASSWD"] = "********";
            }
        }

        /// <summary>
        /// Converts an ABAP type into a corresponding RfcDataType
        /// </summary>
        /// <param name="type">the ABAP type</param>
        /// <returns>the mapped RfcDataType, or RfcDataType.UNKNOWN otherwise</returns>
        internal static RfcDataType AbapTypeToRfcDataType(char type)
        {
            switch (type)
            {
                case 'C': return RfcDataType.CHAR;
                case 'N': return RfcDataType.NUM;
                case 'P': return RfcDataType.BCD;
                case 'D': return RfcDataType.DATE;
                case 'T': return RfcDataType.TIME;
                case 'p': return RfcDataType.UTCLONG;
                case 'n': return RfcDataType.UTCSECOND;
                case 'w': return RfcDataType.UTCMINUTE;
                case 'd': return RfcDataType.DTDAY;
                case '7': return RfcDataType.DTWEEK;
                case 'x': return RfcDataType.DTMONTH;
                case 't': return RfcDataType.TSECOND;
                case 'i': return RfcDataType.TMINUTE;
                case 'c': return RfcDataType.CDAY;
                case 'F': return RfcDataType.FLOAT;
                case 'X': return RfcDataType.BYTE;
                case 'g': return RfcDataType.STRING;
                case 'y': return RfcDataType.XSTRING;
                case 'b': return RfcDataType.INT1;
                case 's': return RfcDataType.INT2;
                case 'I': return RfcDataType.INT4;
                case '8': return RfcDataType.INT8;
                case 'a': return RfcDataType.DECF16;
                case 'e': return RfcDataType.DECF34;
                case 'u': case 'v': return RfcDataType.STRUCTURE;
                case 'h': return RfcDataType.TABLE;
                case '*': case '+': return RfcDataType.CLASS;
                default: return RfcDataType.UNKNOWN;
            }
        }

        /// <summary>
        /// Converts an RfcDataType into a corresponding ABAP type
        /// </summary>
        /// <param name="type">the RfcDataType</param>
        /// <returns>the mapped ABAP type, or '?' otherwise</returns>
        internal static char RfcDataTypeToAbapType(RfcDataType type)
        {
            switch (type)
            {
                case RfcDataType.CHAR: return 'C';
                case RfcDataType.NUM: return 'N';
                case RfcDataType.BCD: return 'P';
                case RfcDataType.DATE: return 'D';
                case RfcDataType.TIME: return 'T';
                case RfcDataType.UTCLONG: return 'p';
                case RfcDataType.UTCSECOND: return 'n';
                case RfcDataType.UTCMINUTE: return 'w';
                case RfcDataType.DTDAY: return 'd';
                case RfcDataType.DTWEEK: return '7';
                case RfcDataType.DTMONTH: return 'x';
                case RfcDataType.TSECOND: return 't';
                case RfcDataType.TMINUTE: return 'i';
                case RfcDataType.CDAY: return 'c';
                case RfcDataType.FLOAT: return 'F';
                case RfcDataType.BYTE: return 'X';
                case RfcDataType.STRING: return 'g';
                case RfcDataType.XSTRING: return 'y';
                case RfcDataType.INT1: return 'b';
                case RfcDataType.INT2: return 's';
                case RfcDataType.INT4: return 'I';
                case RfcDataType.INT8: return '8';
                case RfcDataType.DECF16: return 'a';
                case RfcDataType.DECF34: return 'e';
                case RfcDataType.STRUCTURE: return 'u';
                case RfcDataType.TABLE: return 'h';
                case RfcDataType.CLASS: return '*';
                default: return '?';
            }
        }

        /// <summary>
        /// Converts an RfcDataType into a corresponding ABAP type name.
        /// </summary>
        /// <param name="type">the RfcDataType</param>
        /// <returns>the ABAP type name, or "???" otherwise</returns>
        internal static string RfcDataTypeToAbapTypeName(RfcDataType type)
        {
            switch (type)
            {
                case RfcDataType.CHAR: return "C";
                case RfcDataType.NUM: return "N";
                case RfcDataType.BCD: return "P";
                case RfcDataType.DATE: return "D";
                case RfcDataType.TIME: return "T";
                case RfcDataType.UTCLONG: return "UTCLONG";
                case RfcDataType.UTCSECOND: return "UTCSECOND";
                case RfcDataType.UTCMINUTE: return "UTCMINUTE";
                case RfcDataType.DTDAY: return "DTDAY";
                case RfcDataType.DTWEEK: return "DTWEEK";
                case RfcDataType.DTMONTH: return "DTMONTH";
                case RfcDataType.TSECOND: return "TSECOND";
                case RfcDataType.TMINUTE: return "TMINUTE";
                case RfcDataType.CDAY: return "CDAY";
                case RfcDataType.FLOAT: return "F";
                case RfcDataType.BYTE: return "X";
                case RfcDataType.STRING: return "STRING";
                case RfcDataType.XSTRING: return "XSTRING";
                case RfcDataType.INT1: return "b";
                case RfcDataType.INT2: return "s";
                case RfcDataType.INT4: return "I";
                case RfcDataType.INT8: return "INT8";
                case RfcDataType.DECF16: return "DECFLOAT16";
                case RfcDataType.DECF34: return "DECFLOAT34";
                case RfcDataType.STRUCTURE: return "u";
                case RfcDataType.TABLE: return "h";
                default: return "???";
            }
        }

        /// <summary>
        /// Converts an ABAP type name into a corresponding RfcDataType.
        /// </summary>
        /// <param name="type">the ABAP type</param>
        /// <returns>the RfcDataType</returns>
        internal static RfcDataType AbapTypeToRfcDataType(string type)
        {
            switch (type)
            {
                case "b": return RfcDataType.INT1;
                case "s": return RfcDataType.INT2;
                case "I": return RfcDataType.INT4;
                case "INT8": return RfcDataType.INT8;
                case "P": return RfcDataType.BCD;
                case "N": return RfcDataType.NUM;
                case "D": return RfcDataType.DATE;
                case "T": return RfcDataType.TIME;
                case "UTCLONG": return RfcDataType.UTCLONG;
                case "UTCSECOND": return RfcDataType.UTCSECOND;
                case "UTCMINUTE": return RfcDataType.UTCMINUTE;
                case "DTDAY": return RfcDataType.DTDAY;
                case "DTWEEK": return RfcDataType.DTWEEK;
                case "DTMONTH": return RfcDataType.DTMONTH;
                case "TSECOND": return RfcDataType.TSECOND;
                case "TMINUTE": return RfcDataType.TMINUTE;
                case "CDAY": return RfcDataType.CDAY;
                case "C": return RfcDataType.CHAR;
                case "F": return RfcDataType.FLOAT;
                case "DECFLOAT16": return RfcDataType.DECF16;
                case "DECFLOAT34": return RfcDataType.DECF34;
                case "X": return RfcDataType.BYTE;
                case "STRING": return RfcDataType.STRING;
                case "XSTRING": return RfcDataType.XSTRING;
                case "u": case "v": return RfcDataType.STRUCTURE;
                case "h": return RfcDataType.TABLE;
                default: return RfcDataType.UNKNOWN;
            }
        }

        /// <summary>
        /// Maps a given SAP language to its corresponding non-warped ISO equivalent or returns null.
        /// </summary>
        /// <param name="language">the SAP language</param>
        /// <returns>either the ISO language or null</returns>
        internal static string GetISOLanguage(string language)
        {
            if (language == null)
            {
                return null;
            }
            if (language.Length == 1)
            {
                switch (language[0])
                {
                    case '0': return "SR";
                    case '1': return "ZH";
                    case '2': return "TH";
                    case '3': return "KO";
                    case '4': return "RO";
                    case '5': return "SL";
                    case '6': return "HR";
                    case '7': return "MS";
                    case '8': return "UK";
                    case '9': return "ET";
                    case 'A': return "AR";
                    case 'B': return "HE";
                    case 'C': return "CS";
                    case 'D': return "DE";
                    case 'E': return "EN";
                    case 'F': return "FR";
                    case 'G': return "EL";
                    case 'H': return "HU";
                    case 'I': return "IT";
                    case 'J': return "JA";
                    case 'K': return "DA";
                    case 'L': return "PL";
                    case 'M': return "ZF";
                    case 'N': return "NL";
                    case 'O': return "NO";
                    case 'P': return "PT";
                    case 'Q': return "SK";
                    case 'R': return "RU";
                    case 'S': return "ES";
                    case 'T': return "TR";
                    case 'U': return "FI";
                    case 'V': return "SV";
                    case 'W': return "BG";
                    case 'X': return "LT";
                    case 'Y': return "LV";
                    case 'Z': return "Z1";
                    case 'a': return "AF";
                    case 'b': return "IS";
                    case 'c': return "CA";
                    case 'd': return "SH";
                    case 'i': return "ID";
                    default:
                        // The lower bound 44128 is 44032 + 96, so the first packed letter lies
                        // above space.
                        if (44128 < language[0] && language[0] < 53248)
                        {
                            // a two-letter code packed into a single char above 44032
                            char lidChar = Convert.ToChar(Convert.ToUInt16(language[0]) - Convert.ToUInt16(44032));
                            char first = Char.ToUpperInvariant((char)(lidChar / 96 + 32));
                            char second = Char.ToUpperInvariant((char)(lidChar % 96 + 32));
                            // A second letter of space means only one letter was packed, and that
                            // gives null.
                            return (second != ' ') ? new String(new char[] { first, second }) : null;
                        }
                        break;
                }
            }
            else if (language.Length == 2)
            {
                char first = Char.ToUpperInvariant(language[0]);
                char second = Char.ToUpperInvariant(language[1]);
                // Both characters must be printable ASCII above space, otherwise the result is
                // null.
                return (' ' < first && first < (char)0x80 && ' ' < second && second < (char)0x80) ? new String(new char[] { first, second }) : null;
            }
            return null;
        }

        /// <summary>
        /// Maps a given 2-letter ISO language to its corresponding non-warped SAP code or returns null. 
        /// </summary>
        /// <param name="language">the ISO language</param>
        /// <returns>either the SAP code or null</returns> 
        internal static string GetSAPLanguage(string language)
        {
            // The fixed table is tried first, so "EN" gives "E" rather than a packed character.
            if (String.IsNullOrEmpty(language) || language.Length > 2) return null;
            char d = MapLanguageISOToSAP(language);
            if (d != '\0') return Convert.ToString(d);
            if (language.Length == 1) {
                char first = language[0];
                if (44128 < first && first < 53248) { 
                    // a two-letter code packed into a single char above 44032
                    first = Convert.ToChar(Convert.ToUInt16(first) - Convert.ToUInt16(44032));
                    var m = Char.ToUpper((char)(first / 96 + 32));
                    var n = Char.ToUpper((char)(first % 96 + 32));
                    if (n != ' ') {
                        d = MapLanguageISOToSAP(new String(new char[]{ m, n }));
                        return Convert.ToString((d != '\0') ? d : (char)((m - 32) * 96 + (n - 32) + 44032));
                    }
                }
                return null;
            } else {
                // A two-letter code not found in the table is packed into one character, the
                // inverse of the decoding above. For letters m and n the value is (m - 32) * 96 +
                // (n - 32) + 44032.
                var m = Char.ToUpperInvariant(language[0]);
                var n = Char.ToUpperInvariant(language[1]);
                return (' ' < m && m < 0x80 && ' ' < n && n < 0x80) ? Convert.ToString((char)((m - 32) * 96 + (n - 32) + 44032)) : null;
            }
        }

        /// <summary>
        /// Map a given 2-letter ISO language to its corresponding SAP language code or '\0'.
        /// </summary>
        /// <param name="language">the ISO language</param>
        /// <returns>either the SAP code or '\0'</returns>
        private static char MapLanguageISOToSAP(string language)
        {
            if (language.Length == 2) {
                // Upper-cased first, so the lookup ignores case.
                switch (language.ToUpper()) {
                    case "SR": return '0';
                    case "ZH": return '1';
                    case "TH": return '2';
                    case "KO": return '3';
                    case "RO": return '4';
                    case "SL": return '5';
                    case "HR": return '6';
                    case "MS": return '7';
                    case "UK": return '8';
                    case "ET": return '9';
                    case "AR": return 'A';
                    case "HE": return 'B';
                    case "CS": return 'C';
                    case "DE": return 'D';
                    case "EN": return 'E';
                    case "FR": return 'F';
                    case "EL": return 'G';
                    case "HU": return 'H';
                    case "IT": return 'I';
                    case "JA": return 'J';
                    case "DA": return 'K';
                    case "PL": return 'L';
                    case "ZF": return 'M';
                    case "NL": return 'N';
                    case "NO": return 'O';
                    case "PT": return 'P';
                    case "SK": return 'Q';
                    case "RU": return 'R';
                    case "ES": return 'S';
                    case "TR": return 'T';
                    case "FI": return 'U';
                    case "SV": return 'V';
                    case "BG": return 'W';
                    case "LT": return 'X';
                    case "LV": return 'Y';
                    case "Z1": return 'Z';
                    case "AF": return 'a';
                    case "IS": return 'b';
                    case "CA": return 'c';
                    case "SH": return 'd';
                    case "ID": return 'i';
                }
            }
            return '\0';
        }

        /// <summary>
        /// checks whether the given tracing option is switched on
        /// </summary>
        /// <param name="destination">the destination, possibly null</param>
        /// <param name="tracing">the tracing option</param>
        /// <returns>true if the tracing option is switched on, false otherwise</returns>
        internal static bool IsTraceOn(RfcDestination destination, RfcTracing tracing)
        {
            if (tracing != RfcTracing.NONE)
            {
                // Every bit of the option must be set in the level, not just one of them. A null
                // destination falls back to the default trace level.
                return ((destination == null ? RfcTrace.DefaultTraceLevel : destination.TraceLevel) & (uint)tracing) == (uint)tracing;
            }
            return false;
        }

        /// <summary>
        /// checks whether the given tracing option is switched on
        /// </summary>
        /// <param name="tracing">the tracing option</param>
        /// <returns>true if the tracing option is switched on, false otherwise</returns>
        internal static bool IsTraceOn(RfcTracing tracing)
        {
            // NONE is always reported as off, because a zero mask would otherwise match any level.
            return tracing != RfcTracing.NONE && (RfcTrace.DefaultTraceLevel & (uint)tracing) == (uint)tracing;
        }

        /// <summary>
        /// checks whether the given tracing option is switched on
        /// </summary>
        /// <param name="level">the curent tarce level</param>
        /// <param name="tracing">the tracing option</param>
        /// <returns>true if the tracing option is switched on, false otherwise</returns>
        internal static bool IsTraceOn(uint level, RfcTracing tracing)
        {
            return tracing != RfcTracing.NONE && (level & (uint) tracing) == (uint)tracing;
        }

        /// <summary>
        /// adds the given name/value pair to the writer
        /// </summary>
        /// <param name="writer">the output writer</param>
        /// <param name="name">the name part</param>
        /// <param name="value">the value part</param>
        internal static void JsonWriteNVPair(TextWriter writer, string name, string value)
        {
            writer.Write('\"');
            // The name is written without escaping, so it must not contain quotes or control
            // characters.
            writer.Write(name);
            writer.Write('\"');
            writer.Write(':');
            writer.Write('\"');
            writer.Write(EscapeString(value));
            writer.Write('\"');
        }

        /// <summary>
        /// adds the given name/value pair to the writer
        /// </summary>
        /// <param name="writer">the output writer</param>
        /// <param name="name">the name part</param>
        /// <param name="value">the value part</param>
        internal static void JsonWriteNVPair(TextWriter writer, string name, char value)
        {
            JsonWriteNVPair(writer, name, value.ToString());
        }

        /// <summary>
        /// adds the given name/value pair to the writer
        /// </summary>
        /// <param name="writer">the output writer</param>
        /// <param name="name">the name part</param>
        /// <param name="value">the value part</param>
        internal static void JsonWriteNVPair(TextWriter writer, string name, bool value)
        {
            // The cast selects the Object overload, so the value is written unquoted as the JSON
            // literal true or false.
            JsonWriteNVPair(writer, name, (Object)value.ToString().ToLower());
        }

        /// <summary>
        /// adds the given name/value pair to the writer
        /// </summary>
        /// <param name="writer">the output writer</param>
        /// <param name="name">the name part</param>
        /// <param name="value">the value part</param>
        internal static void JsonWriteNVPair(TextWriter writer, String name, Object value)
        {
            writer.Write('\"');
            writer.Write(name);
            writer.Write('\"');
            writer.Write(':');
            // Written raw, without quotes or escaping. A null value throws.
            writer.Write(value.ToString());
        }

        /// <summary>
        /// adds the given string/string list pair to the writer
        /// </summary>
        /// <param name="writer">the output writer</param>
        /// <param name="key">the key part</param>
        /// <param name="stringList">the string list part</param>
        internal static void JsonWriteStrings(TextWriter writer, String key, List<String> stringList)
        {
            writer.Write('\"');
            writer.Write(key);
            writer.Write('\"');
            writer.Write(':');
            writer.Write('[');
            Boolean first = true;
            // Each string is quoted and escaped. A null entry passes through EscapeString as null
            // and is written between quotes as "".
            foreach (String str in stringList)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    writer.Write(',');
                }
                writer.Write('\"');
                writer.Write(EscapeString(str));
                writer.Write('\"');
            }
            writer.Write(']');
        }

        /// <summary>
        /// Writes a long value as a byte array
        /// </summary>
        /// <param name="value">the long value</param>
        internal static byte[] LongAsByteArray(long value)
        {
            // The result is big-endian on every platform, e.g. 1 gives 00 00 00 00 00 00 00 01.
            byte[] sizeInByteArray = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(sizeInByteArray);
            }
            return sizeInByteArray;
        }

        /// <summary>
        /// Writes a short value as a byte array
        /// </summary>
        /// <param name="value">the short value</param>
        internal static byte[] ShortAsByteArray(ushort value)
        {
            byte[] sizeInByteArray = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(sizeInByteArray);
            }
            return sizeInByteArray;
        }

        /// <summary>
        /// read unsigned short (16-bit integer) value from a buffer
        /// </summary>
        /// <param name="buffer">the buffer to read from</param>
        /// <param name="index">the start index in the buffer</param>
        /// <param name="bigEndian">the endian-ness of the value</param>
        /// <returns>the value read</returns>
        internal static ushort UInt16FromByteArray(byte[] buffer, int index, bool bigEndian)
        {
            // Two bytes are needed from index. Example: bytes 01 02 give 0x0102 = 258 in
            // big-endian order and 0x0201 = 513 in little-endian order.
            if (index + 2 > buffer.Length)
            {
                throw new RfcInvalidStateException("cannot get ushort at index " + index);
            }
            if (bigEndian)
            {
                return Convert.ToUInt16(buffer[index] << 8 | buffer[index + 1]);
            }
            else
            {
                return Convert.ToUInt16(buffer[index + 1] << 8 | buffer[index]);
            }
        }

        /// <summary>
        /// read unsigned short (16-bit integer) value from a buffer
        /// </summary>
        /// <param name="value">the byte value</param>
        /// <returns>the value read</returns>
        internal static ushort ByteArrayToUnsignedShort(byte[] value)
        {
            // Reverses the caller's array in place on little-endian machines. The array is
            // expected to hold exactly the value's 2 bytes in big-endian order.
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(value);
            }
            return BitConverter.ToUInt16(value, 0);
        }

        /// <summary>
        /// read signed long (64-bit integer) value from byte array
        /// </summary>
        /// <param name="value">the byte value</param>
        /// <returns>the value read</returns>
        internal static long ByteArrayToLong(byte[] value)
        {
            // Same in-place reversal. The array is expected to hold exactly 8 big-endian bytes.
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(value);
            }
            return BitConverter.ToInt64(value, 0);
        }

        /// <summary>
        /// convert a long value into an int value
        /// </summary>
        /// <param name="value">the long value</param>
        /// <returns>the int value</returns>
        internal static int SafeLongToInt(long value)
        {
            // Throws instead of truncating, e.g. 2147483648 is rejected.
            if (value < Int32.MinValue || value > Int32.MaxValue)
            {
                throw new ArgumentException(value + " cannot be cast to int without changing its value.");
            }
            return (int)value;
        }

        /// <summary>
        /// A timespan of -1 milliseconds
        /// </summary>
        internal static readonly TimeSpan TIMESPAN_INFINITY = new TimeSpan(0, 0, 0, 0, Timeout.Infinite);
    }
}
