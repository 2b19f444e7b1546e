/*
 * Covers the scheduled plug-ins PlanAudit and PlanBatchAudit. The fixtures hold no bills; the
 * plug-ins load the due ones themselves through IViewService.Load, then apply them to price lists
 * and stamp them. The first Load answer supplies the due bills, and the Lists fragment supplies
 * the price lists loaded next. That fragment is spliced into each fixture just before the closing
 * braces.
 */
using Xunit;

namespace Tests
{
    public class PlanTests
    {
        /// <summary>
        /// Two answer entries rather than a whole JSON document: list 900 with a current row 91 at
        /// 10 and a 2025 row 92 at 9, and list 901 with row 95 at 25 for material 6.
        /// </summary>
        private const string Lists = """
            "IViewService.Load@2": [{"Id": 900, "SAL_PRICELISTENTRY": [
              {"Id": 91, "MaterialId_Id": 5, "UnitId_Id": 3, "Price": 10, "EffectiveDate": "2026-01-01", "ExpiryDate": "2100-01-01", "ForbidStatus": "A"},
              {"Id": 92, "MaterialId_Id": 5, "UnitId_Id": 3, "Price": 9, "EffectiveDate": "2025-01-01", "ExpiryDate": "2025-12-31", "ForbidStatus": "A"}]}],
            "IViewService.Load@3": [{"Id": 901, "SAL_PRICELISTENTRY": [
              {"Id": 95, "MaterialId": {"Id": 6}, "UnitId_Id": 3, "Price": 25, "EffectiveDate": "2026-01-01", "ExpiryDate": "2100-01-01", "ForbidStatus": "A"}]}]
            """;

        [Fact]
        public void PlanAuditAppliesEachDueAdjustmentAndMarksItEffective()
        {
            string output = Run.PlugIn("PlanAudit", """
                {"answers": {"IViewService.Load@1": [
                   {"Id": 1, "PriceListIdHead": {"Id": 900, "PriceObject": "A"}, "SAL_ADJUSTPRICERESULT": [
                     {"AdjustNo": "1", "MaterialId_Id": 5, "MatUnitId_Id": 3, "BeforeEffDate": "2026-01-01", "BeforeUnEffDate": "2100-01-01",
                      "AfterPrice": 12, "AfterEffDate": "2026-01-01", "AfterUnEffDate": "2100-01-01"}]},
                   {"Id": 2, "PriceListIdHead": {"Id": 901, "PriceObject": "A"}, "SAL_ADJUSTPRICERESULT": [
                     {"AdjustNo": "", "MaterialId": {"Id": 6, "MaterialAuxPty": []}, "MatUnitId_Id": 3, "AfterPrice": 30, "AfterEffDate": "2026-07-01", "AfterUnEffDate": "2100-01-01"}]}],
                """ + Lists + "}}");
            // The filter is checked in two pieces because the date literal between TO_DATE( and
            // the format is not asserted. The rest demands document status C and effective status
            // K.
            Assert.Contains("call IViewService.Load({FormId: SAL_ADJUSTPRICE, filter:  FPLANEFFECTIVEDATE <=TO_DATE(", output);
            Assert.Contains("','YYYY-MM-DD HH24:MI:SS') AND FDOCUMENTSTATUS='C' and FEffectiveStatus='K'}", output);
            Assert.Contains("SAL_PRICELISTENTRY {Id: 91, MaterialId_Id: 5, UnitId_Id: 3, Price: 12,", output);
            // Row 92's 2025 dates differ from the adjustment's before-dates, so it keeps price 9.
            Assert.Contains("SAL_PRICELISTENTRY {Id: 92, MaterialId_Id: 5, UnitId_Id: 3, Price: 9,", output);
            Assert.Contains("Price: 30, DownPrice: 0, EffectiveDate: 2026-07-01 00:00:00", output);
            // Unlike PAT.Audit, this status update binds the bill id as the @FID parameter.
            Assert.Contains("sql UPDATE T_SAL_ADJUSTPRICE SET FEFFECTIVESTATUS = 'S' WHERE FID = @FID | @FID=1\n", output);
            Assert.Contains("sql UPDATE T_SAL_ADJUSTPRICE SET FEFFECTIVESTATUS = 'S' WHERE FID = @FID | @FID=2\n", output);
        }

        [Fact]
        public void PlanBatchAuditAppliesEachDueBatchBillAndStampsIt()
        {
            string output = Run.PlugIn("PlanBatchAudit", """
                {"context": {"UserId": 7}, "answers": {"IViewService.Load@1": [
                   {"Id": 1, "SAL_BATCHADJUSTENTRY": [
                     {"PriceListId": {"Id": 900}, "AdjustType": "B", "PriceObject": "A", "MaterialId_Id": 5, "MatUnitId_Id": 3,
                      "BeforeEffDate": "2026-01-01", "BeforeUnEffDate": "2100-01-01", "AfterPrice": 12, "AfterEffDate": "2026-01-01", "AfterUnEffDate": "2100-01-01"}]},
                   {"Id": 2, "SAL_BATCHADJUSTENTRY": [
                     {"PriceListId": {"Id": 901}, "AdjustType": "A", "PriceObject": "A", "MaterialId": {"Id": 6, "MaterialAuxPty": []}, "MatUnitId_Id": 3,
                      "AfterPrice": 30, "AfterEffDate": "2026-07-01", "AfterUnEffDate": "2100-01-01"}]}],
                """ + Lists + "}}");
            Assert.Contains("call IViewService.Load({FormId: SAL_BATCHADJUSTPRICE, filter:  FPLANEFFECTIVEDATE <=TO_DATE(", output);
            Assert.Contains("','YYYY-MM-DD HH24:MI:SS') AND FDOCUMENTSTATUS='C' and FEffectiveStatus='K'}", output);
            Assert.Contains("SAL_PRICELISTENTRY {Id: 91, MaterialId_Id: 5, UnitId_Id: 3, Price: 12,", output);
            Assert.Contains("Price: 30, DownPrice: 0, EffectiveDate: 2026-07-01 00:00:00", output);
            // The effective user 7 comes from the fixture's context.
            Assert.Contains(",FEFFECTIVEUSERID=7 WHERE FID = 1\n", output);
            Assert.Contains(",FEFFECTIVEUSERID=7 WHERE FID = 2\n", output);
        }

        [Fact]
        public void PlanBatchAuditMatchesFractionalToQuantities()
        {
            // This update row carries no before- or after-dates, yet it must still reprice only
            // row 92 by its ToQty of 10.4. The add row must land on row 93.
            string output = Run.PlugIn("PlanBatchAudit", """
                {"answers": {"IViewService.Load@1": [{"Id": 1, "SAL_BATCHADJUSTENTRY": [
                   {"PriceListId": {"Id": 900}, "AdjustType": "B", "PriceObject": "A", "MaterialId_Id": 5, "MatUnitId_Id": 3, "ToQty": 10.4, "AfterPrice": 12},
                   {"PriceListId": {"Id": 900}, "AdjustType": "A", "PriceObject": "A", "MaterialId": {"Id": 5, "MaterialAuxPty": []}, "MatUnitId_Id": 3, "ToQty": 10.5,
                    "AfterPrice": 30, "AfterEffDate": "2026-01-01", "AfterUnEffDate": "2100-01-01"}]}],
                 "IViewService.Load@2": LIST}}
                """.Replace("LIST", PATTests.FractionalList));
            Assert.Contains("ToQty: 10.2, Price: 10,", output);
            Assert.Contains("ToQty: 10.4, Price: 12,", output);
            Assert.Contains("ToQty: 10.5, Price: 30,", output);
            Assert.DoesNotContain("Seq: 4", output);
        }
    }
}
