/*
 * Runs the lot-picking plug-in for a sale outbound bill and checks that the filter gains a
 * not-for-sale stock condition and that a repeated RowId is replaced.
 */
using Xunit;

namespace Tests
{
    public class LotPickingTests
    {
        [Fact]
        public void LotPickingFiltersOutNotForSaleStockAndRenumbersARepeatedRowId()
        {
            string output = Run.PlugIn("LotPickingExtendForSale", """
                {"formId": "SAL_OUTSTOCK", "entities": {"FEntity": "SAL_OUTSTOCKENTRY"},
                 "bills": [{"Id": 100, "SAL_OUTSTOCKENTRY": [{"Id": 11, "RowId": "r1"}, {"Id": 12, "RowId": "r1"}, {"Id": 13, "RowId": "r2"}]}],
                 "event": {"filter": "FMATERIALID = 8"}}
                """);
            Assert.Contains("filter: FMATERIALID = 8 AND FSTKSTATUSNOTSALE = '0' \n", output);
            Assert.Contains("SAL_OUTSTOCKENTRY {Id: 11, RowId: \"r1\"}", output);
            Assert.DoesNotContain("{Id: 12, RowId: \"r1\"}", output);
            // Entry 12 repeats r1, so it gets a new GUID-shaped RowId, while entry 11, the first
            // holder, keeps r1.
            Assert.Matches("SAL_OUTSTOCKENTRY {Id: 12, RowId: \"[0-9a-f]{8}-[0-9a-f-]{27}\"}", output);
            Assert.Contains("SAL_OUTSTOCKENTRY {Id: 13, RowId: \"r2\"}", output);
        }
    }
}
