/*
 * Checks the conversions of one structure holding a date, a time, an 8-byte integer, a float and
 * two DECFLOAT fields. The first test sets each field through many .NET types and string forms and
 * reads it back through typed getters. It switches the current culture to invariant, so number
 * text is the same on every machine, and restores it in finally. The second test checks that
 * values that do not fit throw RfcTypeConversionException and keep the earlier value. It then
 * turns on AnyDateTimeValueAllowed to accept a date that does not exist, and turns it off again.
 * The collection attribute keeps tests that share this global setting from running in parallel.
 */
using System;
using System.Globalization;
using Xunit;

namespace SAP.Middleware.Connector.Tests
{
    // AnyDateTimeValueAllowed is a global setting.
    [Collection("Global configuration")]
    public class ScalarTypesTests
    {
        private static IRfcStructure CreateStructure()
        {
            RfcStructureMetadata metadata = new RfcStructureMetadata("ZSCALARS");
            metadata.AddField(new RfcFieldMetadata("D", RfcDataType.DATE, 0, 0));
            metadata.AddField(new RfcFieldMetadata("T", RfcDataType.TIME, 8, 16));
            metadata.AddField(new RfcFieldMetadata("I8", RfcDataType.INT8, 16, 32));
            metadata.AddField(new RfcFieldMetadata("F", RfcDataType.FLOAT, 24, 40));
            metadata.AddField(new RfcFieldMetadata("D16", RfcDataType.DECF16, 32, 48));
            metadata.AddField(new RfcFieldMetadata("D34", RfcDataType.DECF34, 40, 64));
            metadata.Lock();
            return metadata.CreateStructure();
        }

        private static string Hex(byte[] bytes)
        {
            // BitConverter writes "01-00-..."; dropping the dashes gives one uppercase hex string
            // to compare with the expected encodings.
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        [Fact]
        public void EachTypeTakesEveryAcceptedFormAndReadsItBack()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // Under the invariant culture "1.25E2" and "-1.5" parse and format with a dot whatever
            // the machine's settings are.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                IRfcStructure s = CreateStructure();
                // A new DATE field reads as 0000-00-00 and a new TIME field as 00:00:00.
                Assert.Equal("0000-00-00", s.GetString("D"));
                s.SetValue("D", "20240229");
                // 29 February 2024 exists, so it is accepted; GetValue gives the dashed form,
                // while GetCharArray gives the stored eight digits.
                Assert.Equal("2024-02-29", s.GetValue("D"));
                s.SetValue("D", "2023-12-31".ToCharArray());
                Assert.Equal("20231231", new string(s.GetCharArray("D")));
                Assert.Equal("00:00:00", s.GetString("T"));
                s.SetValue("T", "23:59:59");
                Assert.Equal("235959", new string(s.GetCharArray("T")));
                Assert.Equal("23:59:59", s.GetValue("T"));

                // INT8 takes byte, short, int, long, double, float, decimal and numeric text, and
                // each typed getter returns the value as long as it fits that type.
                s.SetValue("I8", (byte)200); Assert.Equal((byte)200, s.GetByte("I8"));
                s.SetValue("I8", (short)-5); Assert.Equal((short)-5, s.GetShort("I8"));
                s.SetValue("I8", int.MinValue); Assert.Equal(int.MinValue, s.GetInt("I8"));
                s.SetValue("I8", long.MaxValue); Assert.Equal("9223372036854775807", s.GetString("I8"));
                // 1e15 is a whole number within long's range, so it is kept exactly.
                s.SetValue("I8", 1e15); Assert.Equal(1e15, s.GetDouble("I8"));
                s.SetValue("I8", 4f); Assert.Equal(4f, s.GetFloat("I8"));
                s.SetValue("I8", 12345678901234567m); Assert.Equal(12345678901234567m, s.GetDecimal("I8"));
                // The text "-42" is parsed, and GetValue returns it boxed as a long.
                s.SetValue("I8", "-42"); Assert.Equal(-42L, s.GetValue("I8"));

                // FLOAT holds a double, so 1.5f reads back as the double 1.5.
                s.SetValue("F", 1.5f); Assert.Equal(1.5, s.GetValue("F"));
                s.SetValue("F", (byte)7); Assert.Equal(7, s.GetInt("F"));
                s.SetValue("F", (short)-7); Assert.Equal((short)-7, s.GetShort("F"));
                s.SetValue("F", 1L << 40); Assert.Equal(1L << 40, s.GetLong("F"));
                // 0.1m becomes the double nearest to 0.1, which GetDouble returns unchanged.
                s.SetValue("F", 0.1m); Assert.Equal(0.1, s.GetDouble("F"));
                // "1.25E2" is parsed as 125, and GetString prints it without an exponent or a
                // fraction.
                s.SetValue("F", "1.25E2"); Assert.Equal(125m, s.GetDecimal("F"));
                Assert.Equal("125", s.GetString("F"));

                // DECFLOAT values in IEEE 754 decimal64/decimal128 binary encoding, host byte order.
                Assert.Equal("0", s.GetString("D16"));
                s.SetValue("D16", 1); Assert.Equal("010000000000C031", Hex(s.GetByteArray("D16")));
                s.SetValue("D16", -1.5m); Assert.Equal("0F0000000000A0B1", Hex(s.GetByteArray("D16")));
                Assert.Equal("-1.5", s.GetString("D16"));
                Assert.Equal(-1.5, s.GetDouble("D16"));
                Assert.Equal(-1.5f, s.GetFloat("D16"));
                // 9999999999999999 has 16 digits, the most a decimal64 coefficient holds, so it is
                // stored and read back exactly.
                s.SetValue("D16", 9999999999999999L); Assert.Equal("FFFFC06FF286736C", Hex(s.GetByteArray("D16")));
                Assert.Equal(9999999999999999L, s.GetLong("D16"));
                // DECFLOAT keeps the exponent, so 1.50m comes back as "1.50", not "1.5".
                s.SetValue("D16", 1.50m); Assert.Equal("1.50", s.GetValue("D16"));
                // The double 0.1 comes back as the decimal 0.1, not as the longer digits of its
                // binary value.
                s.SetValue("D16", 0.1); Assert.Equal(0.1m, s.GetDecimal("D16"));
                s.SetValue("D16", (short)-300); Assert.Equal((short)-300, s.GetShort("D16"));
                s.SetValue("D16", (byte)200); Assert.Equal((byte)200, s.GetByte("D16"));
                s.SetValue("D16", 2.5f); Assert.Equal(2.5m, s.GetDecimal("D16"));
                s.SetValue("D16", "1E3"); Assert.Equal(1000, s.GetInt("D16"));
                // Setting the same bytes that encode 1 reads back as "1", so a byte array is taken
                // as the raw encoding.
                s.SetValue("D16", new byte[] { 1, 0, 0, 0, 0, 0, 0xC0, 0x31 }); Assert.Equal("1", s.GetString("D16"));

                s.SetValue("D34", 1); Assert.Equal("01000000000000000000000000004030", Hex(s.GetByteArray("D34")));
                // decimal.MinValue has 29 digits, which fit in decimal128's 34, so it round-trips
                // exactly.
                s.SetValue("D34", decimal.MinValue); Assert.Equal(decimal.MinValue, s.GetDecimal("D34"));
                // 34 significant digits, a full decimal128 coefficient, come back unchanged as
                // text.
                s.SetValue("D34", "1.234567890123456789012345678901234");
                Assert.Equal("1.234567890123456789012345678901234", s.GetString("D34"));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ValuesThatDoNotFitAreRefused()
        {
            IRfcStructure s = CreateStructure();
            // Set explicitly because another test in the collection may have changed the global
            // setting.
            GeneralConfiguration.AnyDateTimeValueAllowed = false;
            // Eight zeros, the initial value, is accepted even with the setting off.
            s.SetValue("D", "00000000");
            // 2023 is not a leap year, so 29 February does not exist; 240000 is beyond the last
            // time of day.
            Assert.Throws<RfcTypeConversionException>(() => s.SetValue("D", "20230229"));
            Assert.Throws<RfcTypeConversionException>(() => s.SetValue("T", "240000"));
            s.SetValue("I8", long.MaxValue);
            // long.MaxValue does not fit an int, so the getter throws instead of truncating.
            Assert.Throws<RfcTypeConversionException>(() => s.GetInt("I8"));
            // 9223372036854775808 is long.MaxValue + 1; it is refused whether given as decimal,
            // double or text.
            Assert.Throws<RfcTypeConversionException>(() => s.SetValue("I8", 9223372036854775808m));
            Assert.Throws<RfcTypeConversionException>(() => s.SetValue("I8", 9223372036854775808.0));
            Assert.Throws<RfcTypeConversionException>(() => s.SetValue("I8", "9223372036854775808"));
            // 1.5 has a fraction, so the integer field refuses it instead of rounding.
            Assert.Throws<RfcTypeConversionException>(() => s.SetValue("I8", 1.5));
            s.SetValue("F", 1e300);
            // 1e300 is beyond the float range of about 3.4e38 and the decimal range of about
            // 7.9e28.
            Assert.Throws<RfcTypeConversionException>(() => s.GetFloat("F"));
            Assert.Throws<RfcTypeConversionException>(() => s.GetDecimal("F"));
            Assert.Throws<RfcTypeConversionException>(() => s.SetValue("F", "abc"));
            // 17 digits is one more than decimal64 holds, in both the long and the decimal; 1E+385
            // is above its largest exponent.
            Assert.Throws<RfcTypeConversionException>(() => s.SetValue("D16", 12345678901234567L));
            Assert.Throws<RfcTypeConversionException>(() => s.SetValue("D16", 1.2345678901234567m));
            Assert.Throws<RfcTypeConversionException>(() => s.SetValue("D16", "1E+385"));
            // Four bytes are not the 8 bytes of a decimal64 encoding.
            Assert.Throws<RfcTypeConversionException>(() => s.SetValue("D16", new byte[4]));
            s.SetValue("D16", -1.5m);
            // -1.5 has a fraction, so it cannot be read as an int.
            Assert.Throws<RfcTypeConversionException>(() => s.GetInt("D16"));
            // 35 significant digits, one more than decimal128 holds.
            Assert.Throws<RfcTypeConversionException>(() => s.SetValue("D34", "12345678901234567890123456789012345"));
            // After all the refusals the date still holds the eight zeros set before them.
            Assert.Equal("0000-00-00", s.GetString("D"));

            // With any value allowed, a date that does not exist is kept as it is.
            GeneralConfiguration.AnyDateTimeValueAllowed = true;
            try
            {
                s.SetValue("D", "20230229");
                Assert.Equal("2023-02-29", s.GetString("D"));
            }
            finally
            {
                GeneralConfiguration.AnyDateTimeValueAllowed = false;
            }
        }
    }
}
