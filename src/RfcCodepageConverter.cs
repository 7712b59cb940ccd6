using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// A converter between SAP codepage and .Net encoding.
    /// </summary>
    internal class RfcCodepageConverter
    {
        /// <summary>
        /// Definition of SAP Codepage mapping.
        /// </summary>
        private static readonly Dictionary<int, int> sapCP2msCP = CreateRfcCodepageConverter();

        private static Dictionary<int, int> CreateRfcCodepageConverter()
        {
            // Keys are SAP code page numbers and values are .NET code page numbers. Several SAP
            // pages share one .NET page; for example, 1400 and 1401 both map to 28592. The leading
            // zeros in keys such as 0120 are plain decimal in C#, so 0120 is 120, and
            // ToString("D4") prints it back as "0120".
            return new Dictionary<int, int>(50)
                {
                    { 0120, 1148 },
                    { 0410, 0870 },
                    { 0500, 21025 },
                    { 0610, 1026 },
                    { 0700, 20423 },
                    { 0800, 20424 },
                    { 1100, 28591 },
                    { 1160, 1252 },
                    { 1400, 28592 },
                    { 1401, 28592 },
                    { 1404, 1250 },
                    { 1405, 1250 },
                    { 1500, 28595 },
                    { 1504, 1251 },
                    { 1600, 28593 },
                    { 1601, 28593 },
                    { 1610, 28599 },
                    { 1611, 28599 },
                    { 1614, 1254 },
                    { 1700, 28597 },
                    { 1701, 28597 },
                    { 1704, 1253 },
                    { 1800, 28598 },
                    { 1804, 1255 },
                    { 1810, 28598 },
                    { 1900, 28594 },
                    { 1904, 1257 },
                    { 4102, 1201 },
                    { 4103, 1200 },
                    { 4110, 65001 },
                    { 6300, 932 },
                    { 8000, 932 },
                    { 8004, 932 },
                    { 8300, 950 },
                    { 8304, 950 },
                    { 8340, 950 },
                    { 8341, 950 },
                    { 8400, 936 },
                    { 8404, 936 },
                    { 8500, 949 },
                    { 8504, 949 },
                    { 8600, 874 },
                    { 8604, 874 },
                    { 8700, 28596 },
                    { 8704, 1256 }
                };
        }

        /// <summary>
        /// Internal SAP codepage.
        /// </summary>
        private readonly int sapCP;

        /// <summary>
        /// .Net encoding.
        /// </summary>
        private readonly Encoding encoding;

        /// <summary>
        /// Creates a converter between a SAP codepage and .Net encoding.
        /// </summary>
        /// <param name="sapCP">SAP codepage.</param>
        internal RfcCodepageConverter(int sapCP)
        {
            this.sapCP = sapCP;
            int msCP;
            // An unknown SAP code page throws RfcInvalidCodepageException instead of falling back
            // to a default encoding. Encoding.GetEncoding can still throw if the mapped .NET code
            // page is not available on the machine.
            if (sapCP2msCP.TryGetValue(sapCP, out msCP))
            {
                // The replacement fallbacks substitute "#" for unmappable characters in both
                // directions. Because of that, the conversion methods below do not throw for those
                // characters with this constructor.
                this.encoding = Encoding.GetEncoding(msCP, new EncoderReplacementFallback("#"), new DecoderReplacementFallback("#"));
            }
            else
            {
                throw new RfcInvalidCodepageException(sapCP);
            }
        }

        /// <summary>
        /// Creates a converter between a SAP codepage and .Net encoding.
        /// </summary>
        /// <param name="sapCP">SAP codepage.</param>
        /// <param name="replaceString">Character to use if character can't be converted</param>
        internal RfcCodepageConverter(int sapCP, string replaceString)
        {
            this.sapCP = sapCP;
            int msCP;
            if (sapCP2msCP.TryGetValue(sapCP, out msCP))
            {
                // A null or empty replaceString falls back to "#". This keeps the replacement
                // fallback from silently dropping unmappable characters.
                if (string.IsNullOrEmpty(replaceString)) replaceString = "#"; // Default !
                this.encoding = Encoding.GetEncoding(msCP, new EncoderReplacementFallback(replaceString), new DecoderReplacementFallback(replaceString));
            }
            else
            {
                throw new RfcInvalidCodepageException(sapCP);
            }
        }

        /// <summary>
        /// Chooses between the vendor encoding package and the built-in .NET code pages, and
        /// between strict and replacing error handling. An exceptionOnError of true makes later
        /// conversions throw on unmappable data instead of substituting "#".
        /// </summary>
        internal RfcCodepageConverter(int sapCP, bool exceptionOnError, string[] useSAPCodepages)
        {
            this.sapCP = sapCP;
            bool useSAP = false;
            // Step 1 - Check well-known exceptions which are not supported by SAP
            // or where Unicode is as good or even better than SAP codepage
            if (sapCP != 4102 &&        // UTF-16BE
                sapCP != 4103 &&        // UTF-16LE
                sapCP != 4110)          // UTF-8
            {
                // Step 2 - Only continue if useSAPCodepages is set
                if (useSAPCodepages != null && useSAPCodepages.Length > 0)
                {
                    foreach (var s in useSAPCodepages)
                    {
                        int val = 0;
                        // An entry of "*" selects the vendor encoding for every code page. Entries
                        // that are not numbers are skipped, and a numeric entry only counts when
                        // it equals sapCP exactly, so "1100" matches 1100 but "01100" also parses
                        // to 1100 and matches.
                        if (s == "*" || (int.TryParse(s, out val) && val == sapCP))
                        {
                            useSAP = true;
                            break;
                        }
                    }
                }
            }

            // Code pages 4102, 4103 and 4110 never reach this branch. They always map to the .NET
            // Unicode encodings 1201, 1200 and 65001, whatever useSAPCodepages holds.
            if (useSAP)
            {
                // Step 3 - Use SAPEncoding
                this.encoding = SAPEncodingLoader.GetSAPEncoding(sapCP, !exceptionOnError);
            }
            else
            {
                // Step 4 - Only use Microsoft Codepage definitions
                int msCP;
                // A code page missing from the table fails here at construction time. Because of
                // that, a constructed converter always has a usable encoding.
                if (sapCP2msCP.TryGetValue(sapCP, out msCP))
                {
                    if (exceptionOnError)
                    {
                        this.encoding = Encoding.GetEncoding(msCP, new EncoderExceptionFallback(), new DecoderExceptionFallback());
                    }
                    else
                    {
                        this.encoding = Encoding.GetEncoding(msCP, new EncoderReplacementFallback("#"), new DecoderReplacementFallback("#"));
                    }
                }
                else
                {
                    throw new RfcInvalidCodepageException(sapCP);
                }
            }
        }

        /// <summary>
        /// Retrieves the SAP codepage of this converter.
        /// </summary>
        internal int SAPCodepage
        {
            get
            {
                return this.sapCP;
            }
        }

        /// <summary>
        /// Converts a string to SAP codepage as a byte array.
        /// </summary>
        /// <param name="src">String to be converted to SAP codepage.</param>
        /// <returns>A byte array</returns>
        internal byte[] GetBytes(string src)
        {
            try
            {
                return this.encoding.GetBytes(src);
            }
            catch (Exception ex)
            {
                // Every conversion failure is wrapped so callers only need to catch
                // RfcCodepageConversionException, with the original exception kept as the inner
                // exception. The code page is padded to four digits, so 120 shows as "0120".
                throw new RfcCodepageConversionException("Error when converting data from unicode to SAP codepage " + this.sapCP.ToString("D4"), ex);
            }
        }

        /// <summary>
        /// Converts a character array to SAP codepage as a byte array.
        /// </summary>
        /// <param name="src">Character array to be converted to SAP codepage.</param>
        /// <returns>A byte array</returns>
        internal byte[] GetBytes(char[] src)
        {
            try
            {
                return this.encoding.GetBytes(src);
            }
            catch (Exception ex)
            {
                throw new RfcCodepageConversionException("Error when converting data from unicode to SAP codepage " + this.sapCP.ToString("D4"), ex);
            }
        }

        /// <summary>
        /// Converts a string to SAP codepage as a byte array.
        /// </summary>
        /// <param name="src">String to be converted.</param>
        /// <param name="charIndex">Index of the first character to be converted.</param>
        /// <param name="charCount">Number of characters to be converted.</param>
        /// <param name="dest">Destination byte output array.</param>
        /// <param name="byteIndex">First index in destination array to receive converted characters.</param>
        /// <returns>Number of bytes written to destination array.</returns>
        internal int GetBytes(string src, int charIndex, int charCount, byte[] dest, int byteIndex)
        {
            try
            {
                // The destination must have room from byteIndex on. If it is too small, Encoding
                // throws ArgumentException, and that is wrapped here like any other failure.
                return this.encoding.GetBytes(src, charIndex, charCount, dest, byteIndex);
            }
            catch (Exception ex)
            {
                throw new RfcCodepageConversionException("Error when converting data from unicode to SAP codepage " + this.sapCP.ToString("D4"), ex);
            }
        }

        /// <summary>
        /// Converts a character array to SAP codepage as a byte array.
        /// </summary>
        /// <param name="src">Character array to be converted.</param>
        /// <param name="charIndex">Index of the first character to be converted.</param>
        /// <param name="charCount">Number of characters to be converted.</param>
        /// <param name="dest">Destination byte output array.</param>
        /// <param name="byteIndex">First index in destination array to receive converted characters.</param>
        /// <returns>Number of bytes written to destination array.</returns>
        internal int GetBytes(char[] src, int charIndex, int charCount, byte[] dest, int byteIndex)
        {
            try
            {
                return this.encoding.GetBytes(src, charIndex, charCount, dest, byteIndex);
            }
            catch (Exception ex)
            {
                throw new RfcCodepageConversionException("Error when converting data from unicode to SAP codepage " + this.sapCP.ToString("D4"), ex);
            }
        }

        /// <summary>
        /// Pointer version of GetBytes
        /// </summary>
        /// <param name="src">Character array to be converted.</param>
        /// <param name="charCount">Number of characters to be converted.</param>
        /// <param name="dest">Destination byte output array.</param>
        /// <param name="byteCount">Number of bytes to receive converted characters.</param>
        /// <returns>Number of bytes written to destination array.</returns>
        unsafe internal int GetBytes(char* src, int charCount, byte* dest, int byteCount)
        {
            try
            {
                // The caller must keep both pointers pinned and valid for charCount chars and
                // byteCount bytes during the call. An output that does not fit in byteCount throws
                // and is reported as a conversion error.
                return this.encoding.GetBytes(src, charCount, dest, byteCount);
            }
            catch (Exception ex)
            {
                throw new RfcCodepageConversionException("Error when converting data from unicode to SAP codepage " + this.sapCP.ToString("D4"), ex);
            }
        }

        /// <summary>
        /// Converts a byte array with SAP codepage to a string.
        /// </summary>
        /// <param name="src">Byte array to be converted to string.</param>
        /// <param name="index">Index of first element to be converted.</param>
        /// <param name="count">Number of bytes to be converted.</param>
        /// <returns>A string</returns>
        internal string GetString(byte[] src, int index, int count)
        {
            try
            {
                // Decoding uses the same fallback as encoding. With the strict constructor, an
                // invalid byte sequence throws here, while the replacing constructors yield "#"
                // instead.
                return this.encoding.GetString(src, index, count);
            }
            catch (Exception ex)
            {
                throw new RfcCodepageConversionException("Error when converting data from SAP codepage " + this.sapCP.ToString("D4") + " to unicode", ex);
            }
        }

        /// <summary>
        /// Converts a bytes array with SAP codepage to a character array.
        /// </summary>
        /// <param name="src">Byte array to be converted.</param>
        /// <param name="index">Index of first element to be converted.</param>
        /// <param name="count">Number of bytes to be converted.</param>
        /// <returns>A character array</returns>
        internal char[] GetChars(byte[] src, int index, int count)
        {
            try
            {
                return this.encoding.GetChars(src, index, count);
            }
            catch (Exception ex)
            {
                throw new RfcCodepageConversionException("Error when converting data from SAP codepage " + this.sapCP.ToString("D4") + " to unicode", ex);
            }
        }

        /// <summary>
        /// Converts a byte array with SAP codepage to a string.
        /// </summary>
        /// <param name="src">Byte array to be converted.</param>
        /// <param name="byteIndex">Index of first byte to be converted.</param>
        /// <param name="byteCount">Number of bytes to be converted.</param>
        /// <param name="dest">Destination character output array.</param>
        /// <param name="charIndex">First index in destination array to receive converted bytes.</param>
        /// <returns>Number of characters written to destination array.</returns>
        internal int GetChars(byte[] src, int byteIndex, int byteCount, char[] dest, int charIndex)
        {
            try
            {
                return this.encoding.GetChars(src, byteIndex, byteCount, dest, charIndex);
            }
            catch (Exception ex)
            {
                throw new RfcCodepageConversionException("Error when converting data from SAP codepage " + this.sapCP.ToString("D4") + " to uniocde", ex);
            }
        }

        /// <summary>
        /// Pointer version of GetString.
        /// </summary>
        /// <param name="src">Byte array to be converted.</param>
        /// <param name="byteCount">Number of bytes to be converted.</param>
        /// <param name="dest">Destination character output array.</param>
        /// <param name="charCount">Number of bytes to receive converted characters.</param>
        /// <returns>Number of characters written to destination array.</returns>
        unsafe internal int GetChars(byte* src, int byteCount, char* dest, int charCount)
        {
            try
            {
                // The caller must keep both buffers pinned and sized for byteCount bytes and
                // charCount chars. An output larger than charCount throws and is wrapped.
                return this.encoding.GetChars(src, byteCount, dest, charCount);
            }
            catch (Exception ex)
            {
                throw new RfcCodepageConversionException("Error when converting data from SAP codepage " + this.sapCP.ToString("D4") + " to unicode", ex);
            }
        }

        public override string ToString()
        {
            // The output is built with RfcUtilities.RobustToString rather than calling
            // encoding.ToString directly. An example result is "RfcCodepageConverter[1100,…]".
            return this.GetType().Name + "[" + Convert.ToString(this.sapCP) + "," + RfcUtilities.RobustToString(this.encoding) + "]";
        }
    }

    /// <summary>
    /// The exception that is thrown when a function receives an invalid SAP codepage.
    /// </summary>
    public class RfcInvalidCodepageException : Exception
    {
        /// <summary>
        /// Creates a new instance of the RfcInvalidCodepageException class.
        /// </summary>
        /// <param name="sapCP">SAP codepage.</param>
        internal RfcInvalidCodepageException(int sapCP)
            : base("Invalid SAP codepage " + sapCP.ToString("D4"))
        {
        }
    }

    /// <summary>
    /// The exception that is thrown when an error occurs during conversion between SAP codepage and unicode.
    /// </summary>
    public class RfcCodepageConversionException : Exception
    {
        /// <summary>
        /// Creates a new instance of the RfcCodepageConversionException class.
        /// </summary>
        /// <param name="message">Exception message.</param>
        /// <param name="innerExcption">Exception thrown by the converter.</param>
        internal RfcCodepageConversionException(string message, Exception innerExcption)
            : base(message, innerExcption)
        {
        }
    }
}
