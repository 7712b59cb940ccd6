using Backend;
using Xunit;

namespace SAP.Middleware.Connector.Tests
{
    public class BackendErrorTests
    {
        [Fact]
        public void AbapErrorsReachTheCallerWithTheirDetails()
        {
            using (BackendStandIn backend = BackendStandIn.Start(Loopback.FreePort()))
            {
                RfcDestination destination = BackendMetadataTests.Destination(backend);

                IRfcFunction divide = destination.Repository.CreateFunction("Z_STANDIN_DIVIDE");
                // DIVISOR is never set, and the call fails with the classic exception
                // DIVISION_BY_ZERO.
                divide.SetValue("DIVIDEND", 7);
                RfcAbapException classic = Assert.Throws<RfcAbapException>(() => divide.Invoke(destination));
                Assert.Equal("DIVISION_BY_ZERO", classic.Key);

                IRfcFunction check = destination.Repository.CreateFunction("Z_STANDIN_CHECK_QUANTITY");
                check.SetValue("MATERIAL", "M-4711");
                check.SetValue("PLANT", "1000");
                // The material and plant show up as the message variables in the text asserted
                // below.
                RfcAbapMessageException message = Assert.Throws<RfcAbapMessageException>(() => check.Invoke(destination));
                Assert.Equal("Material M-4711 in plant 1000 has no positive quantity", message.Message);
                // Class, number and type are joined with spaces only so that all three are
                // compared in one assertion.
                Assert.Equal("ZSTANDIN 001 E", message.AbapMessageClass + " " + message.AbapMessageNumber + " " + message.AbapMessageType);

                IRfcFunction limit = destination.Repository.CreateFunction("Z_STANDIN_LIMIT");
                limit.SetValue("VALUE", 12);
                limit.SetValue("LIMIT", 10);
                // Unless the caller asks for class exceptions, the backend sends a message instead.
                Assert.Contains("ZCX_STANDIN_LIMIT", Assert.Throws<RfcAbapMessageException>(() => limit.Invoke(destination)).Message);
                // With FULL the same call throws RfcAbapClassException, carrying the exception
                // object.
                limit.AbapClassExceptionMode = RfcAbapClassException.Mode.FULL;
                RfcAbapClassException exception = Assert.Throws<RfcAbapClassException>(() => limit.Invoke(destination));
                Assert.Equal("ZCX_STANDIN_LIMIT", exception.ClassName);
                // The object holds the attributes of ZCX_STANDIN_LIMIT, and its TEXT is built from
                // VALUE 12 and LIMIT 10.
                Assert.Equal(new object[] { 12, 10, "Value 12 exceeds the limit 10" },
                    new object[] { exception.ExceptionObject.GetInt("VALUE"), exception.ExceptionObject.GetInt("LIMIT"), exception.ExceptionObject.GetString("TEXT") });
                // The object's metadata also records the class hierarchy, and level 1 of it is
                // CX_ROOT.
                Assert.Equal("CX_ROOT", exception.ExceptionObject.Metadata.GetParentClass(1));

                // The call after the errors still works on the same destination.
                limit.SetValue("VALUE", 3);
                limit.Invoke(destination);
                // HEADROOM is LIMIT minus VALUE: 10 - 3 = 7.
                Assert.Equal(7, limit.GetInt("HEADROOM"));
            }
        }
    }
}
