using System;
using Xunit;

namespace SAP.Middleware.Connector.Tests
{
    public class CodepageTests
    {
        [RfcServerFunction(Name = "Z_ECHO")]
        private static void Echo(RfcServerContext ctx, IRfcFunction f)
        {
            f.SetValue("OUT", f.GetString("IN"));
        }

        [Fact]
        public void NonUnicodeClientConvertsThroughItsCodepage()
        {
            var metadata = new RfcFunctionMetadata("Z_ECHO");
            metadata.AddParameter(new RfcParameterMetadata("IN", RfcDataType.CHAR, 10, 20, RfcDirection.IMPORT, false));
            metadata.AddParameter(new RfcParameterMetadata("OUT", RfcDataType.CHAR, 10, 20, RfcDirection.EXPORT, false));
            metadata.Lock();
            var repository = new RfcCustomRepository("CODEPAGE");
            repository.AddFunctionMetadata(metadata);
            using (var lb = new Loopback(p => p["CONNECTION_COUNT"] = "10", repository, typeof(CodepageTests)))
            {
                // Without the logon check the first call carries the logon: the client sends it in
                // its own code page (the server takes the code page from the client's header) and the
                // server answers in Unicode.
                Func<Action<RfcConfigParameters>, string> echo = configure =>
                {
                    var dest = lb.Destination(p => { p["LCHECK"] = "0"; configure(p); });
                    IRfcFunction f = metadata.CreateFunction();
                    f.SetValue("IN", "aäé€");
                    f.Invoke(dest);
                    return f.GetString("OUT");
                };
                // ISO 8859-1 has no euro sign: the default fault indicator '#', or CFIT's.
                Assert.Equal("aäé#", echo(p => p["CODEPAGE"] = "1100"));
                Assert.Equal("aäé*", echo(p => { p["CODEPAGE"] = "1100"; p["CFIT"] = "0x002A"; }));
                Assert.Throws<RfcCodepageConversionException>(() => echo(p => { p["CODEPAGE"] = "1100"; p["ON_CCE"] = "0"; }));
                // EBCDIC 0120 has it; column-based segments carry the code page as four digits.
                Assert.Equal("aäé€", echo(p => { p["CODEPAGE"] = "0120"; p["SERIALIZATION_FORMAT"] = "columnbased"; }));
                Assert.Throws<RfcInvalidCodepageException>(() => echo(p => p["CODEPAGE"] = "1234"));
            }
        }
    }
}
