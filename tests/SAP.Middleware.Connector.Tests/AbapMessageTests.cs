/*
 * Checks that an ABAP message exception builds its text by filling T100 placeholders from its
 * variables, both bare & and the numbered &V1& form.
 */
using Xunit;

namespace SAP.Middleware.Connector.Tests
{
    public class AbapMessageTests
    {
        [Fact]
        public void T100TextGetsEveryPlaceholderFilled()
        {
            // Bare & placeholders take the variables in order, so 4711 fills the first one and
            // 1000 the second.
            var e = new RfcAbapMessageException("Material & not found in plant &", "E", "M7", "001", "4711", "1000", null, null);
            Assert.Equal("Material 4711 not found in plant 1000", e.Message);

            e = new RfcAbapMessageException("Value &V1& too large", "E", "M7", "002", "99", null, null, null);
            Assert.Equal("Value 99 too large", e.Message);
        }
    }
}
