using System;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Data type of an element (field, parameter or attribute) of an ABAP data container.
    /// </summary>
    /// <remarks>
    /// The numbers are relied on: the 24 scalar types take 0..23 (CHAR, NUM and BYTE, which need
    /// explicit lengths, up to BCD), STRUCTURE is 24 and every deep type comes after it, TABLE
    /// above STRUCTURE and CLASS above TABLE. UNKNOWN is treated like STRUCTURE and sorts with the
    /// deep types. Do not renumber.
    /// </remarks>
    public enum RfcDataType
    {
        /// <summary>
        /// Fixed-length character field (ABAP type C)
        /// </summary>
        CHAR = 0,
        /// <summary>
        /// Numeric character field (ABAP type N)
        /// </summary>
        NUM = 1,
        /// <summary>
        /// Fixed-length byte field (ABAP type X)
        /// </summary>
        BYTE = 2,
        /// <summary>
        /// Packed number (ABAP type P)
        /// </summary>
        BCD = 3,
        /// <summary>
        /// Date YYYYMMDD (ABAP type D)
        /// </summary>
        DATE = 4,
        /// <summary>
        /// Time HHMMSS (ABAP type T)
        /// </summary>
        TIME = 5,
        /// <summary>
        /// Binary floating point number (ABAP type F)
        /// </summary>
        FLOAT = 6,
        /// <summary>
        /// Variable-length character string
        /// </summary>
        STRING = 7,
        /// <summary>
        /// Variable-length byte string
        /// </summary>
        XSTRING = 8,
        /// <summary>
        /// 1-byte integer
        /// </summary>
        INT1 = 9,
        /// <summary>
        /// 2-byte integer
        /// </summary>
        INT2 = 10,
        /// <summary>
        /// 4-byte integer
        /// </summary>
        INT4 = 11,
        /// <summary>
        /// 8-byte integer
        /// </summary>
        INT8 = 12,
        /// <summary>
        /// Decimal floating point number with 16 digits
        /// </summary>
        DECF16 = 13,
        /// <summary>
        /// Decimal floating point number with 34 digits
        /// </summary>
        DECF34 = 14,
        /// <summary>
        /// UTC time stamp
        /// </summary>
        UTCLONG = 15,
        /// <summary>
        /// UTC time stamp in seconds
        /// </summary>
        UTCSECOND = 16,
        /// <summary>
        /// UTC time stamp in minutes
        /// </summary>
        UTCMINUTE = 17,
        /// <summary>
        /// Day
        /// </summary>
        DTDAY = 18,
        /// <summary>
        /// Week
        /// </summary>
        DTWEEK = 19,
        /// <summary>
        /// Month
        /// </summary>
        DTMONTH = 20,
        /// <summary>
        /// Time in seconds
        /// </summary>
        TSECOND = 21,
        /// <summary>
        /// Time in minutes
        /// </summary>
        TMINUTE = 22,
        /// <summary>
        /// Calendar day
        /// </summary>
        CDAY = 23,
        /// <summary>
        /// Structure
        /// </summary>
        STRUCTURE = 24,
        /// <summary>
        /// Table
        /// </summary>
        TABLE = 25,
        /// <summary>
        /// ABAP object
        /// </summary>
        CLASS = 26,
        /// <summary>
        /// Type not known; handled like a structure
        /// </summary>
        UNKNOWN = 27,
    }
}
