/*
 * Tests two return-notice plug-ins through Run.PlugIn with JSON fixtures. WriteBackNew moves a
 * linked quantity onto sales order entries, depending on the write-back rule. Save checks that kit
 * parent rows bring all their child rows and stops bills that do not.
 */
using Xunit;

namespace Tests
{
    public class ReturnNoticeTests
    {
        /// <summary>
        /// The database answer gives a linked quantity of 3. RULE1 ties notice row 0 to order entry
        /// 11 (10), and RULE2 ties row 1 to entry 12 (13); both commit FBaseReturnQty.
        /// </summary>
        private const string WriteBack = """
            {"formId": "SAL_RETURNNOTICE", "entities": {"FEntity": "SAL_RETURNNOTICEENTRY"},
             "bills": [{"Id": 700, "SAL_RETURNNOTICEENTRY": [{"Id": 71}, {"Id": 72}]}],
             "database": [{"contains": "T_SAL_RETURNNOTICEENTRY_LK", "rows": [{"FBaseQtyUp": 3}]}],
             "event": {"operation": "Save",
               "source": {"formId": "SAL_SaleOrder", "entities": {"FEntity": "SaleOrderEntry"},
                 "bills": [{"Id": 100, "SaleOrderEntry": [{"Id": 11, "BaseReturnQty": 10}, {"Id": 12, "BaseReturnQty": 13}]}]},
               "rules": [{"rule": "RULE1", "commitField": "FBaseReturnQty", "sourceEntity": "FEntity", "entity": "FEntity"},
                         {"rule": "RULE2", "commitField": "FBaseReturnQty", "sourceEntity": "FEntity", "sourceRow": 1, "entity": "FEntity", "row": 1}]}}
            """;

        [Fact]
        public void WriteBackAddsTheLinkedQuantityOnRejectAndTakesItOffOnRejectReturn()
        {
            // With the two specific rule ids, entry 11 rises by 3 to 13 and entry 12 falls by 3 to
            // 10.
            string output = Run.PlugIn("ReturnNotice.WriteBackNew", WriteBack
                .Replace("RULE1", "c465fb0a-71a7-4b07-a3aa-4f61c2fd49ed").Replace("RULE2", "bdc85dd5-849d-4245-b88c-d269d6f609f0"));
            Assert.Contains("SaleOrderEntry {Id: 11, BaseReturnQty: 13}", output);
            Assert.Contains("SaleOrderEntry {Id: 12, BaseReturnQty: 10}", output);
            // For the second rule, the linked quantity is read for notice entry 72 and order entry
            // 12.
            Assert.Contains("T_SAL_RETURNNOTICEENTRY_LK WHERE FENTRYID = @FEntryId AND FSID = @FSId  | @FEntryId=72 | @FSId=12", output);
        }

        [Fact]
        public void WriteBackLeavesOtherRules()
        {
            // Any other rule id leaves both quantities as loaded and runs no SQL.
            string output = Run.PlugIn("ReturnNotice.WriteBackNew", WriteBack.Replace("RULE1", "another").Replace("RULE2", "another"));
            Assert.Contains("SaleOrderEntry {Id: 11, BaseReturnQty: 10}", output);
            Assert.Contains("SaleOrderEntry {Id: 12, BaseReturnQty: 13}", output);
            Assert.DoesNotContain("sql", output);
        }

        [Fact]
        public void SaveChecksKitsOfOutboundAndNoticeSourcesAndStopsTheBillWithABrokenKit()
        {
            // Bill 801 takes its parent from another return notice (55/551). Bill 800 takes its
            // parent from an outbound bill (50/501) with only son S1, while the suite answer says
            // P1 needs S1 and S2.
            string output = Run.PlugIn("ReturnNotice.Save", """
                {"formId": "SAL_RETURNNOTICE",
                 "bills": [{"Id": 801, "RetorgId": {"Id": 2}, "SAL_RETURNNOTICEENTRY": [
                             {"RowType": "Parent", "RowId": "P5", "SrcType": "SAL_RETURNNOTICE", "FEntity_Link": [{"SBillID": 55, "SID": 551}]}]},
                           {"Id": 800, "RetorgId": {"Id": 1}, "SAL_RETURNNOTICEENTRY": [
                             {"RowType": "Parent", "RowId": "P1", "SrcType": "SAL_OUTSTOCK", "FEntity_Link": [{"SBillID": 50, "SID": 501}]},
                             {"RowType": "Son", "RowId": "S1", "ParentRowId": "P1"}]}],
                 "answers": {"ICommonService.GetSystemProfile": true, "ICommonService.GetSystemProfile@2": false, "ICommonService.GetSystemProfile@4": false,
                   "ISaleService.GetUpSuiteRowInfo": [{"FParentRowId": "P1", "FRowId": "S1"}, {"FParentRowId": "P1", "FRowId": "S2"}]}}
                """);
            // The suite validator is set up with RetorgId as main org and SrcType as source bill
            // type.
            Assert.Contains("sMainOrgKeyProp=\"RetorgId\" sSRCBillTypeKeyProp=\"SrcType\"", output);
            // Outbound links and notice links are passed as separate maps from source entry to
            // source bill.
            Assert.Contains("call ISaleService.GetUpSuiteRowInfo({501: 50}, {551: 55})", output);
            // Only bill 800, at index 1, is stopped for its missing S2.
            Assert.Contains("error: Error ReturnSuiteCheck01 (bill 800, index 1, row 0)", output);
            Assert.Contains("1 bill(s) stopped", output);
        }
    }
}
