/*
 * Runs the customer-material mapping Delete and Save plug-ins through Run.PlugIn with JSON
 * scenarios and checks the text they return. The Delete tests vary the answer given to
 * ISaleService.GetCustMatMappingRef. The Save tests vary the rows returned for queries whose text
 * contains FCreateOrgId or V_SAL_CUSTMATMAPPING, and check both the duplicate-number errors and
 * the default-clearing and cache steps that only a passing save reaches.
 */
using Xunit;

namespace Tests
{
    public class CustMatMappingTests
    {
        /// <summary>
        /// Bill 1 has two entries, and only entry 11 is marked DefCarry. Bill 2 has one entry and
        /// no names. The text has no outer braces, so each test wraps it in an object with its own
        /// extra keys.
        /// </summary>
        private const string Bills = """
            "bills": [{"Id": 1, "SaleOrgId": {"Id": 1, "Name": "Org"}, "CustomerId": {"Id": 5, "Name": "Cust"},
                       "SAL_CustMatMappingEntry": [{"Id": 11, "CustMatNo": "A1", "DefCarry": true}, {"Id": 12, "CustMatNo": "A2", "DefCarry": false}]},
                      {"Id": 2, "SaleOrgId": {"Id": 1}, "CustomerId": {"Id": 5}, "SAL_CustMatMappingEntry": [{"Id": 21, "CustMatNo": "B1", "DefCarry": false}]}]
            """;

        [Fact]
        public void DeleteOfReferencedEntriesStopsTheOperation()
        {
            string output = Run.PlugIn("CustMatMapping.Delete", "{" + Bills + """, "answers": {"ISaleService.GetCustMatMappingRef": true}}""");
            // A single call carries the ids of every entry from both bills as strings, in bill
            // order and then row order.
            Assert.Contains("call ISaleService.GetCustMatMappingRef([\"11\", \"12\", \"21\"]) -> True", output);
            Assert.Contains("error: FatalError Ref001", output);
            Assert.Contains("operation stopped", output);
        }

        [Fact]
        public void DeleteRunsThroughWhenNothingIsReferenced()
        {
            string output = Run.PlugIn("CustMatMapping.Delete", "{" + Bills + """, "answers": {"ISaleService.GetCustMatMappingRef": false}}""");
            Assert.DoesNotContain("error", output);
            Assert.DoesNotContain("stopped", output);
        }

        [Fact]
        public void DeleteOfBillsWithoutEntriesAsksNothing()
        {
            // Even with a true answer queued, bills without entries must lead to no reference call
            // at all.
            string output = Run.PlugIn("CustMatMapping.Delete", """{"bills": [{"Id": 1}, {"Id": 2}], "answers": {"ISaleService.GetCustMatMappingRef": true}}""");
            Assert.DoesNotContain("GetCustMatMappingRef", output);
            Assert.DoesNotContain("error", output);
        }

        [Fact]
        public void SaveClearsOtherDefaultsOnlyForBillsWithADefaultRow()
        {
            string output = Run.PlugIn("CustMatMapping.Save", "{" + Bills + """
                , "database": [{"contains": "FCreateOrgId", "rows": [{"FId": "1&11", "FSaleOrgId": 1, "FCustomerId": 5, "FNumber": "A1"}]},
                               {"contains": "V_SAL_CUSTMATMAPPING", "rows": [{"Fid": "1&11"}, {"Fid": "2&21"}]}]}
                """);
            Assert.Contains("validator SaveValitor AlwaysValidate=True EntityKey=\"FBillHead\"", output);
            Assert.DoesNotContain("error", output);
            // Only bill 1 has a DefCarry row, so the merge that clears other defaults is limited
            // to fid 1. The FCreateOrgId row 1&11 is entry 11 itself and raises no duplicate.
            Assert.Contains("where tscme.fdefcarry = 1 AND tscm.fid in (1)\n)\nmerge into t_Sal_CustMatMappingEntry cm USING(\n", output);
            Assert.Contains("update set CM.FDEFCARRY='0'", output);
            Assert.Contains("@FHeadFId=[1, 2]", output);
            // The view query covers both bills, and 2&21, which it returns, is evicted from the
            // cache.
            Assert.Contains("cache remove Sal_CustMatMappingView 2&21", output);
        }

        [Fact]
        public void SaveStopsOnANumberThatAnotherRowUses()
        {
            // b1 differs from entry 21's B1 only in case and belongs to another row, 9&99, so the
            // check matches case-insensitively; the error points at bill index 1, row 0.
            string output = Run.PlugIn("CustMatMapping.Save", "{" + Bills + """
                , "database": [{"contains": "FCreateOrgId", "rows": [{"FId": "9&99", "FSaleOrgId": 1, "FCustomerId": 5, "FNumber": "b1"}]}]}
                """);
            Assert.Contains("CustMatMappingSaveCheck001 (bill , index 1, row 0): 客户物料编号【B1】", output);
            Assert.DoesNotContain("【A1】", output);
            // A failed check ends the save before the default clearing and the cache eviction.
            Assert.DoesNotContain("FDEFCARRY", output);
            Assert.DoesNotContain("cache remove", output);
        }

        [Fact]
        public void SaveStopsOnANumberRepeatedInTheBill()
        {
            string output = Run.PlugIn("CustMatMapping.Save", """
                {"bills": [{"Id": 1, "SaleOrgId": {"Id": 1}, "CustomerId": {"Id": 5}, "SAL_CustMatMappingEntry": [
                   {"Id": 11, "CustMatNo": "", "DefCarry": true}, {"Id": 12, "CustMatNo": "A1"}, {"Id": 13, "CustMatNo": "A2"}, {"Id": 14, "CustMatNo": "A1"}]}]}
                """);
            // A1 on entries 12 and 14 gives exactly one error, reported at row 0. The empty number
            // on entry 11 is not counted as a repeat.
            Assert.Single(output.Split('\n'), l => l.StartsWith("error:"));
            Assert.Contains("CustMatMappingSaveCheck001 (bill , index 0, row 0): 客户物料编号【A1】", output);
            Assert.DoesNotContain("FDEFCARRY", output);
        }
    }
}
