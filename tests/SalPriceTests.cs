/*
 * Runs the SalPrice plug-ins against price lists and checks three things: row validation on Save,
 * the default-list SQL on Audit, and the audit-status SQL on Submit, UnAudit and CancelAssign.
 * Lists is shared input of three lists, the third without rows, so tests can show that empty lists
 * write nothing.
 */
using Xunit;

namespace Tests
{
    public class SalPriceTests
    {
        private const string Lists = """
            {"formId": "BD_SAL_PriceList", "bills": [
              {"Id": 1, "SAL_PRICELISTENTRY": [{"Id": 11}, {"Id": 12}]}, {"Id": 2, "SAL_PRICELISTENTRY": [{"Id": 21}]}, {"Id": 3, "SAL_PRICELISTENTRY": []}]}
            """;

        [Fact]
        public void SaveReportsTheOverlapInEachPriceList()
        {
            // Bill 1 has two rows for material 5 and unit 3 whose To quantities, 100 and 80,
            // cross. Bill 2's rows share To quantity 100, and their date ranges overlap from
            // 2026-06-01 to 2026-12-31.
            string output = Run.PlugIn("SalPrice.Save", """
                {"bills": [{"Id": 1, "Number": "XSJMB001", "PriceObject": "A", "SAL_PRICELISTENTRY": [
                     {"SEQ": 1, "MaterialId_Id": 5, "UnitId_Id": 3, "ToQty": 100, "EffectiveDate": "2026-01-01", "ExpiryDate": "2100-01-01", "ForbidStatus": "A"},
                     {"SEQ": 2, "MaterialId_Id": 5, "UnitId_Id": 3, "ToQty": 80, "EffectiveDate": "2026-01-01", "ExpiryDate": "2100-01-01", "ForbidStatus": "A"}]},
                   {"Id": 2, "Number": "XSJMB002", "SAL_PRICELISTENTRY": [
                     {"SEQ": 1, "MaterialId_Id": 6, "UnitId_Id": 3, "ToQty": 100, "EffectiveDate": "2026-01-01", "ExpiryDate": "2026-12-31", "ForbidStatus": "A"},
                     {"SEQ": 2, "MaterialId_Id": 6, "UnitId_Id": 3, "ToQty": 100, "EffectiveDate": "2026-06-01", "ExpiryDate": "2027-12-31", "ForbidStatus": "A"}]}]}
                """);
            // Errors name the bill and its index but report row 0, so the offending row appears
            // only in the message text.
            Assert.Contains("error: NonSavable Pricelist001 (bill 1, index 0, row 0): 分录第2行与第1行的至不能允许区间交叉，请重新设置\n", output);
            Assert.Contains("error: NonSavable Pricelist002 (bill 2, index 1, row 0): 物料、辅助属性、BOM版本、批号、单位、至相同情况下，分录第2行与第1行", output);
            // Any such error stops the whole operation.
            Assert.Contains("operation stopped", output);
        }

        [Fact]
        public void SaveClearsLimitsWithoutRowsAndMovesTheStartOfACoveredRange()
        {
            // LimitSalesMan is set with no salesman rows, while LimitCustomer has one customer
            // row. Row 2 starts at 1000, inside row 1's range of 1 to 5000.
            string output = Run.PlugIn("SalPrice.Save", """
                {"bills": [{"Id": 1, "PriceObject": "A", "LimitCustomer": "1", "LimitSalesMan": "1", "SAL_APPLYCUSTOMER": [{"Id": 5}], "SAL_PRICELISTENTRY": [
                     {"SEQ": 1, "MaterialId_Id": 5, "FromQty": 1, "ToQty": 5000, "ForbidStatus": "A"},
                     {"SEQ": 2, "MaterialId_Id": 5, "FromQty": 1000, "ToQty": 10000, "ForbidStatus": "A"}]}]}
                """);
            // Only the limit that has no rows is cleared to an empty string.
            Assert.Contains("bill {Id: 1, PriceObject: \"A\", LimitCustomer: \"1\", LimitSalesMan: \"\"}", output);
            // Row 2's FromQty moves to 5000, row 1's upper bound, and both DefBaseData ids are
            // filled with "0".
            Assert.Contains("{SEQ: 2, MaterialId_Id: 5, FromQty: 5000, ToQty: 10000, ForbidStatus: \"A\", DefBaseDataO_Id: \"0\", DefBaseDataT_Id: \"0\"}", output);
        }

        /// <summary>
        /// The Administrative customer type drops the org filter, while Default adds FUseOrgId from
        /// bill 2's create org 10.
        /// </summary>
        [Theory]
        [InlineData("Administrative", "where FCUSTTYPEID = 'T''1'  and FTRADINGCURRID = 1")]
        [InlineData("Default", "where FCUSTTYPEID = 'T''1'  and FUseOrgId = 10  and FTRADINGCURRID = 1")]
        public void AuditSetsTheListAsDefaultOfItsCustomers(string customerType, string typeFilter)
        {
            string output = Run.PlugIn("SalPrice.Audit", """
                {"bills": [{"Id": 1, "LimitCustomer": "1", "CurrencyId": {"Id": 1}, "SAL_PRICELISTENTRY": [{"Id": 11}], "SAL_APPLYCUSTOMER": [
                     {"CustID": {"Id": 501}, "IsDefList": true}, {"CustID": {"Id": 502}, "IsDefList": false}]},
                   {"Id": 2, "LimitCustomer": "2", "CurrencyId": {"Id": 1}, "CreateOrgId": {"Id": 10}, "SAL_PRICELISTENTRY": [{"Id": 21}], "SAL_APPLYCUSTOMER": [
                     {"CustTypeID": {"Id": "T'1"}, "IsDefList": true}]}],
                 "answers": {"IOrganizationService.GetBaseDataType": "TYPE"}}
                """.Replace("TYPE", customerType));
            // All entries of all lists go as one comma-joined string parameter with state A.
            Assert.Contains("| @State=\"A\" | @FID=\"11,21\"", output);
            Assert.Contains("sql Update t_bd_customer set FPRICELISTID =  1 where fcustid = 501 and FTRADINGCURRID = 1", output);
            // Customer 502 is not a default row, so it gets no update.
            Assert.DoesNotContain("fcustid = 502", output);
            Assert.Contains("sql Update t_bd_customer set FPRICELISTID =  2 " + typeFilter, output);
        }

        [Theory]
        [InlineData("SalPrice.Submit", "I")]
        [InlineData("SalPrice.UnAudit", "R")]
        public void SubmitAndUnAuditSetTheStatusOfListsAndRows(string plugIn, string state)
        {
            string output = Run.PlugIn(plugIn, Lists);
            Assert.Contains("UPDATE T_SAL_PRICELIST AS  A SET FAUDITSTATUS= @State", output);
            Assert.Contains("UPDATE T_SAL_PRICELISTENTRY SET FROWAUDITSTATUS= @State", output);
            // Splitting on the shared parameter tail counts its uses. Both the list update and the
            // entry update carry ids 11,12,21, and list 3 adds none.
            Assert.Equal(2, output.Split("| @State=\"" + state + "\" | @FID=\"11,12,21\"\n").Length - 1);
        }

        [Fact]
        public void SubmitOfListsWithoutRowsWritesNothing()
        {
            string output = Run.PlugIn("SalPrice.Submit", """{"bills": [{"Id": 1, "SAL_PRICELISTENTRY": []}, {"Id": 2, "SAL_PRICELISTENTRY": []}]}""");
            Assert.DoesNotContain("sql", output);
        }

        [Fact]
        public void CancelAssignAsksForReauditOfEachListWithRows()
        {
            string output = Run.PlugIn("SalPrice.CancelAssign", Lists);
            // Statements come list by list, header first and then its rows, with the ids inlined.
            // List 3, which has no rows, is skipped.
            Assert.Contains("sql UPDATE T_SAL_PRICELIST SET FAUDITSTATUS = 'R' WHERE FID = 1\n"
                + "sql UPDATE T_SAL_PRICELISTENTRY SET FROWAUDITSTATUS = 'R' WHERE FENTRYID IN (11,12)\n"
                + "sql UPDATE T_SAL_PRICELIST SET FAUDITSTATUS = 'R' WHERE FID = 2\n"
                + "sql UPDATE T_SAL_PRICELISTENTRY SET FROWAUDITSTATUS = 'R' WHERE FENTRYID IN (21)\n", output);
            Assert.DoesNotContain("FID = 3", output);
        }
    }
}
