/*
 * Runs the price-adjustment plug-ins named "PAT.*" through Run.PlugIn against JSON fixtures of
 * bills, context and canned service answers, then checks the printed trace of calls, SQL and saved
 * entries. The single-bill tests share the Adjustment fixture. The batch tests share Batches, and
 * each test replaces its BEFORE placeholder to decide whether the update row finds its list row.
 * FractionalList is public so PlanTests can reuse it. Assertions match substrings of the trace, so
 * their wording and order must follow the plug-ins' output exactly.
 */
using Xunit;

namespace Tests
{
    public class PATTests
    {
        /// <summary>
        /// Bill 1 (org 10, list 900) holds an update row (AdjustNo "1") whose before-dates equal
        /// those of list row 91 at price 10, and an insert row (empty AdjustNo) for material 6 at
        /// 20 from 2026-02-01. Bill 2 (org 20, list 901) has no rows at all.
        /// </summary>
        private const string Adjustment = """
            {"formId": "SAL_ADJUSTPRICE", "context": {"UserId": 7},
             "bills": [{"Id": 1, "SaleOrgId": {"Id": 10}, "PriceListIdHead": {"Id": 900, "PriceObject": "A"}, "SAL_ADJUSTPRICERESULT": [
                 {"Id": 11, "AdjustNo": "1", "MaterialId_Id": 5, "MatUnitId_Id": 3, "BeforeEffDate": "2026-01-01", "BeforeUnEffDate": "2100-01-01",
                  "AfterPrice": 12, "AfterEffDate": "2026-01-01", "AfterUnEffDate": "2100-01-01"},
                 {"Id": 12, "AdjustNo": "", "MapId_Id": 77, "MaterialId": {"Id": 6, "MaterialAuxPty": [], "MaterialSale": [{"SalePriceUnitId": {"Id": 3}}]},
                  "MatUnitId_Id": 3, "AfterPrice": 20, "AfterEffDate": "2026-02-01", "AfterUnEffDate": "2100-01-01"}]},
               {"Id": 2, "SaleOrgId": {"Id": 20}, "PriceListIdHead": {"Id": 901, "PriceObject": "A"}, "SAL_ADJUSTPRICERESULT": []}],
             "answers": {"ISystemParameterService.GetParamter@1": true, "ISystemParameterService.GetParamter@2": false,
               "IViewService.Load@1": [{"Id": 900, "SAL_PRICELISTENTRY": [
                 {"Id": 91, "MaterialId_Id": 5, "UnitId_Id": 3, "Price": 10, "EffectiveDate": "2026-01-01", "ExpiryDate": "2100-01-01", "ForbidStatus": "A"}]}]}}
            """;

        /// <summary>
        /// Once BEFORE becomes 2026-01-01, PL001 (AdjustType B) reprices row 91 of list 900 from 10
        /// to 12. PL002 (AdjustType A) adds material 6 at 30 from 2026-07-01 to list 901, where row
        /// 95 at 25 already runs to 2100-01-01. Both bills sit in org 10 and the single parameter
        /// answer is true.
        /// </summary>
        private const string Batches = """
            {"formId": "SAL_BATCHADJUSTPRICE", "context": {"UserId": 7},
             "bills": [{"Id": 1, "BillNo": "PL001", "SaleOrgId": {"Id": 10}, "SAL_BATCHADJUSTENTRY": [
                 {"Id": 11, "PriceListId": {"Id": 900, "Name": "List A"}, "AdjustType": "B", "PriceObject": "A", "MaterialId_Id": 5, "MatUnitId_Id": 3,
                  "BeforeEffDate": "BEFORE", "BeforeUnEffDate": "2100-01-01", "AfterPrice": 12, "AfterEffDate": "2026-01-01", "AfterUnEffDate": "2100-01-01"}]},
               {"Id": 2, "BillNo": "PL002", "SaleOrgId": {"Id": 10}, "SAL_BATCHADJUSTENTRY": [
                 {"Id": 21, "PriceListId": {"Id": 901}, "AdjustType": "A", "PriceObject": "A", "MaterialId": {"Id": 6, "MaterialAuxPty": []}, "MatUnitId_Id": 3,
                  "AfterPrice": 30, "AfterEffDate": "2026-07-01", "AfterUnEffDate": "2100-01-01"}]}],
             "answers": {"SystemParameterServiceHelper.GetParamter": true,
               "IViewService.Load@1": [{"Id": 900, "SAL_PRICELISTENTRY": [
                 {"Id": 91, "MaterialId_Id": 5, "UnitId_Id": 3, "Price": 10, "EffectiveDate": "2026-01-01", "ExpiryDate": "2100-01-01", "ForbidStatus": "A"}]}],
               "IViewService.Load@2": [{"Id": 901, "SAL_PRICELISTENTRY": [
                 {"Id": 95, "MaterialId": {"Id": 6}, "UnitId_Id": 3, "Price": 25, "EffectiveDate": "2026-01-01", "ExpiryDate": "2100-01-01", "ForbidStatus": "A"}]}]}}
            """;

        [Fact]
        public void EffectiveRepricesTheMatchedRowAndInsertsTheNewOne()
        {
            // Row 91 keeps its id and takes price 12. The insert becomes Seq 2, with unit 3 copied
            // into UnitId, price base 1, to-quantity 0 and down price 0.
            string output = Run.PlugIn("PAT.Effective", Adjustment);
            // The two pieces are joined by a newline, so the save result must be printed directly
            // before the repriced row 91.
            Assert.Contains("call ISaveService.Save(Kingdee.BOS.Core.Metadata.BusinessInfo, [{Id: 900}], null, null) -> result IsSuccess=True\n"
                + "  SAL_PRICELISTENTRY {Id: 91, MaterialId_Id: 5, UnitId_Id: 3, Price: 12,", output);
            Assert.Contains("  SAL_PRICELISTENTRY {Seq: 2, UnitId_Id: 3, UnitId: {Id: 3}, PriceBase: 1, ToQty: 0, Price: 20, DownPrice: 0, EffectiveDate: 2026-02-01 00:00:00", output);
            // Only the audit path is expected to print the row's MapId of 77; the effective path
            // must leave it out.
            Assert.DoesNotContain("MapId_Id: \"77\"", output);
        }

        [Fact]
        public void AuditMakesEffectiveOnlyTheBillsWhoseOrgAsksForIt()
        {
            string output = Run.PlugIn("PAT.Audit", Adjustment);
            Assert.Contains("Price: 12,", output);
            Assert.Contains("MapId_Id: \"77\"", output);
            // The joined string pins the order: bill 1 is stamped 'S' before the parameter for
            // bill 2's org 20 is read. That read returns False, so FID 2 never appears.
            Assert.Contains("sql UPDATE T_SAL_ADJUSTPRICE SET FEFFECTIVESTATUS = 'S' WHERE FID = 1\n"
                + "call ISystemParameterService.GetParamter(20, 0, \"SAL_SystemParameter\", \"AdjustEffectWithoutClick\", 0) -> False", output);
            Assert.DoesNotContain("FID = 2", output);
        }

        [Theory]
        [InlineData("PAT.Effective")]
        [InlineData("PAT.Audit")]
        public void ARowClosedByALaterRowIsTheRowItMatched(string plugIn)
        {
            // Two rows inserted in one run both lack an id; the third row overlaps the second and must close it, not the first.
            string output = Run.PlugIn(plugIn, """
                {"bills": [{"Id": 1, "PriceListIdHead": {"Id": 900, "PriceObject": "A"}, "SAL_ADJUSTPRICERESULT": [
                   {"AdjustNo": "", "MaterialId": {"Id": 7, "MaterialAuxPty": []}, "MatUnitId_Id": 4, "AfterPrice": 70, "AfterEffDate": "2026-01-01", "AfterUnEffDate": "2100-01-01"},
                   {"AdjustNo": "", "MaterialId": {"Id": 6, "MaterialAuxPty": [], "MaterialSale": [{"SalePriceUnitId_Id": 4}]}, "MatUnitId_Id": 3, "AfterPrice": 60, "AfterEffDate": "2026-01-01", "AfterUnEffDate": "2100-01-01"},
                   {"AdjustNo": "", "MaterialId": {"Id": 6, "MaterialAuxPty": []}, "MatUnitId_Id": 4, "AfterPrice": 65, "AfterEffDate": "2026-07-01", "AfterUnEffDate": "2100-01-01"}]}],
                 "answers": {"ISystemParameterService.GetParamter": true, "IViewService.Load": [{"Id": 900, "SAL_PRICELISTENTRY": []}]}}
                """);
            // The 70 row for material 7 stays open to 2100-01-01, although it was inserted first.
            Assert.Contains("Price: 70, DownPrice: 0, EffectiveDate: 2026-01-01 00:00:00, ExpiryDate: 2100-01-01 00:00:00", output);
            // The 60 row is closed to 2026-06-30, the day before the 65 row starts on 2026-07-01.
            // Its MatUnitId is 3 while the closing row's is 4 (the 60 row's sale price unit is 4),
            // so the match does not require MatUnitId to agree.
            Assert.Contains("Price: 60, DownPrice: 0, EffectiveDate: 2026-01-01 00:00:00, ExpiryDate: 2026-06-30 00:00:00", output);
        }

        [Theory]
        [InlineData("PAT.BatchEffective", 0)]
        [InlineData("PAT.BatchAudit", 2)]
        public void BatchBillsUpdateEachPriceListAndAreEachStampedEffective(string plugIn, int messages)
        {
            // Replacing BEFORE with 2026-01-01 makes PL001's before-dates equal those of list row
            // 91, so the update finds that row.
            string output = Run.PlugIn(plugIn, Batches.Replace("BEFORE", "2026-01-01"));
            Assert.Contains("SAL_PRICELISTENTRY {Id: 91, MaterialId_Id: 5, UnitId_Id: 3, Price: 12,", output);
            // Row 95 of list 901 is closed to 2026-06-30, the day before PL002's new price of 30
            // starts.
            Assert.Contains("ExpiryDate: 2026-06-30 00:00:00", output);
            Assert.Contains("Price: 30, DownPrice: 0, EffectiveDate: 2026-07-01 00:00:00", output);
            // The effective user 7 comes from the fixture's context UserId.
            Assert.Contains(",FEFFECTIVEUSERID=7 WHERE FID = 1\n", output);
            Assert.Contains(",FEFFECTIVEUSERID=7 WHERE FID = 2\n", output);
            // Splitting on the success message yields one more piece than there are occurrences,
            // hence the minus one.
            Assert.Equal(messages, output.Split("批量调价单，生效成功！").Length - 1);
            Assert.Equal(messages > 0, output.Contains("【PL002】"));
        }

        [Fact]
        public void BatchAuditMakesEffectiveOnlyTheBillsWhoseOrgAsksForIt()
        {
            // PL002 is moved to org 20, and a second, false answer is added for the parameter
            // helper, so only PL001 should be applied.
            string output = Run.PlugIn("PAT.BatchAudit", Batches.Replace("BEFORE", "2026-01-01")
                .Replace("\"PL002\", \"SaleOrgId\": {\"Id\": 10}", "\"PL002\", \"SaleOrgId\": {\"Id\": 20}")
                .Replace("\"SystemParameterServiceHelper.GetParamter\": true", "\"SystemParameterServiceHelper.GetParamter\": true, \"SystemParameterServiceHelper.GetParamter@2\": false"));
            // The batch audit reads the parameter through SystemParameterServiceHelper with three
            // arguments, unlike the five-argument service call of the single-bill audit.
            Assert.Contains("call SystemParameterServiceHelper.GetParamter(20, \"SAL_SystemParameter\", \"AdjustEffectWithoutClick\") -> False", output);
            Assert.Contains("【PL001】", output);
            Assert.DoesNotContain("【PL002】", output);
            // Skipping PL002 also skips loading its list 901 and stamping FID 2.
            Assert.DoesNotContain("IViewService.Load([901])", output);
            Assert.DoesNotContain("WHERE FID = 2", output);
        }

        /// <summary>Fractional to-quantities: an update reprices only the row of its own quantity, and an insert finds the row of its quantity instead of adding another.</summary>
        [Fact]
        public void BatchEffectiveMatchesFractionalToQuantities()
        {
            // Entry 11 (AdjustType B, ToQty 10.4) must reprice only row 92. Entry 12 (AdjustType
            // A, ToQty 10.5, same dates as row 93) must reprice row 93 instead of adding a fourth
            // row.
            string output = Run.PlugIn("PAT.BatchEffective", """
                {"formId": "SAL_BATCHADJUSTPRICE", "bills": [{"Id": 1, "SAL_BATCHADJUSTENTRY": [
                     {"Id": 11, "PriceListId": {"Id": 900}, "AdjustType": "B", "PriceObject": "A", "MaterialId_Id": 5, "MatUnitId_Id": 3, "ToQty": 10.4,
                      "BeforeEffDate": "2026-01-01", "BeforeUnEffDate": "2100-01-01", "AfterPrice": 12, "AfterEffDate": "2026-01-01", "AfterUnEffDate": "2100-01-01"},
                     {"Id": 12, "PriceListId": {"Id": 900}, "AdjustType": "A", "PriceObject": "A", "MaterialId": {"Id": 5, "MaterialAuxPty": []}, "MatUnitId_Id": 3, "ToQty": 10.5,
                      "AfterPrice": 30, "AfterEffDate": "2026-01-01", "AfterUnEffDate": "2100-01-01"}]}],
                 "answers": {"IViewService.Load": LIST}}
                """.Replace("LIST", FractionalList));
            // Row 91 at 10.2 keeps price 10, so to-quantities only 0.2 apart are not treated as
            // equal.
            Assert.Contains("ToQty: 10.2, Price: 10,", output);
            Assert.Contains("ToQty: 10.4, Price: 12,", output);
            Assert.Contains("ToQty: 10.5, Price: 30,", output);
            // A fourth entry would print Seq: 4, so its absence shows that the insert matched row
            // 93.
            Assert.DoesNotContain("Seq: 4", output);
        }

        /// <summary>
        /// Three rows of material 5, unit 3 on list 900 that differ only in ToQty (10.2, 10.4,
        /// 10.5) and price.
        /// </summary>
        public const string FractionalList = """
            [{"Id": 900, "SAL_PRICELISTENTRY": [
              {"Id": 91, "MaterialId_Id": 5, "MaterialId": {"Id": 5}, "UnitId_Id": 3, "ToQty": 10.2, "Price": 10, "EffectiveDate": "2026-01-01", "ExpiryDate": "2100-01-01", "ForbidStatus": "A"},
              {"Id": 92, "MaterialId_Id": 5, "MaterialId": {"Id": 5}, "UnitId_Id": 3, "ToQty": 10.4, "Price": 11, "EffectiveDate": "2026-01-01", "ExpiryDate": "2100-01-01", "ForbidStatus": "A"},
              {"Id": 93, "MaterialId_Id": 5, "MaterialId": {"Id": 5}, "UnitId_Id": 3, "ToQty": 10.5, "Price": 20, "EffectiveDate": "2026-01-01", "ExpiryDate": "2100-01-01", "ForbidStatus": "A"}]}]
            """;

        [Fact]
        public void BatchEffectiveStopsOnARowThatMatchesNoListRow()
        {
            // With BEFORE set to 2025-01-01, the update row's before-dates no longer equal row
            // 91's 2026-01-01, so no list row matches.
            string output = Run.PlugIn("PAT.BatchEffective", Batches.Replace("BEFORE", "2025-01-01"));
            // The exception names batch row 1 and refers to the list by its Name, List A.
            Assert.Contains("exception KDException: 批量调价单生效失败！原因如下：\r\n批量调价第1行的", output);
            Assert.Contains("与原价目表List A无匹配明细条目", output);
            // The failure comes before any save or stamping, so even PL002 is neither saved nor
            // stamped.
            Assert.DoesNotContain("ISaveService.Save", output);
            Assert.DoesNotContain("T_SAL_BATCHADJUST", output);
        }

        [Fact]
        public void BatchSaveReportsClashingRowsAndFillsTheOldPriceOfOthers()
        {
            // Bill 1 holds an update row whose list carries row 91 at 10, plus two material-group
            // rows that differ only in unit (3 and 4) and must not clash. Bill 2 holds two
            // material 6, unit 3 rows whose ranges overlap from 2026-06-01 to 2026-12-31, and a
            // third row with no material.
            string output = Run.PlugIn("PAT.BatchSave", """
                {"formId": "SAL_BATCHADJUSTPRICE",
                 "bills": [{"Id": 1, "SAL_BATCHADJUSTENTRY": [
                     {"Id": 11, "Seq": 1, "AdjustType": "B", "PriceObject": "A", "MaterialId": {"Id": 5}, "MatUnitId": {"Id": 3}, "ToQty": 0,
                      "PriceListId": {"Id": 900, "SAL_PRICELISTENTRY": [{"Id": 91, "SEQ": 1, "MaterialId_Id": 5, "UnitId_Id": 3, "ToQty": 0, "Lot_Text": " ", "Price": 10,
                        "EffectiveDate": "2026-01-01", "ExpiryDate": "2100-01-01"}]},
                      "AfterPrice": 12, "AfterEffDate": "2026-01-01", "AfterUnEffDate": "2100-01-01"},
                     {"Id": 12, "Seq": 2, "AdjustType": "A", "PriceObject": "B", "MaterialGroupId": {"Id": 8}, "MatUnitId": {"Id": 3}, "PriceListId": {"Id": 900}, "AfterEffDate": "2026-01-01", "AfterUnEffDate": "2100-01-01"},
                     {"Id": 13, "Seq": 3, "AdjustType": "A", "PriceObject": "B", "MaterialGroupId": {"Id": 8}, "MatUnitId": {"Id": 4}, "PriceListId": {"Id": 900}, "AfterEffDate": "2026-01-01", "AfterUnEffDate": "2100-01-01"}]},
                   {"Id": 2, "SAL_BATCHADJUSTENTRY": [
                     {"Id": 21, "Seq": 1, "PriceListId_Id": 901, "PriceObject": "A", "MaterialId": {"Id": 6}, "MatUnitId_Id": 3, "AfterEffDate": "2026-01-01", "AfterUnEffDate": "2026-12-31"},
                     {"Id": 22, "Seq": 2, "PriceListId_Id": 901, "PriceObject": "A", "MaterialId": {"Id": 6}, "MatUnitId_Id": 3, "AfterEffDate": "2026-06-01", "AfterUnEffDate": "2027-12-31"},
                     {"Id": 23, "Seq": 3, "PriceListId_Id": 901, "PriceObject": "A", "MatUnitId_Id": 3, "AfterEffDate": "2026-06-01", "AfterUnEffDate": "2027-12-31"}]}]}
                """);
            // Bill 2 is stopped at index 1. The message gives the third row's missing material
            // first, then the clash between rows 1 and 2, joined by a newline.
            Assert.Contains("error: Error SALADJUST002 (bill 2, index 1, row 0): 第 3 行的物料编码是必录项！\n物料、辅助属性、BOM版本、批号、单位、至、自定义字段相同情况下，分录第1行与第2行", output);
            Assert.Contains("1 bill(s) stopped", output);
            // Bill 1's update row gets its before-price and before-dates copied from list row 91
            // (10, 2026-01-01, 2100-01-01), and its custom-data id printed as "0".
            Assert.Contains("AfterDefBaseDataT_Id: \"0\", BeforePrice: 10, BeforeEffDate: \"2026-01-01\", BeforeUnEffDate: \"2100-01-01\"}", output);
            // Rows of the stopped bill 2 are not printed.
            Assert.DoesNotContain("{Id: 21", output);
        }

        [Fact]
        public void SaveReportsDuplicateAndIncompleteRowsOfABill()
        {
            // Bill 1 (PaObject A) repeats material 5, unit 3 with equal dates in rows 1 and 2, and
            // gives row 3 material 0. Bill 2 (PaObject B) uses group 8 with back-to-back ranges
            // that do not overlap, so it passes.
            string output = Run.PlugIn("PAT.Save", """
                {"bills": [{"Id": 1, "PaObject": "A", "SAL_ADJUSTPRICERESULT": [
                     {"Seq": 1, "MaterialId_Id": 5, "MatUnitId_Id": 3, "AfterEffDate": "2026-01-01", "AfterUnEffDate": "2026-12-31"},
                     {"Seq": 2, "MaterialId_Id": 5, "MatUnitId_Id": 3, "AfterEffDate": "2026-01-01", "AfterUnEffDate": "2026-12-31"},
                     {"Seq": 3, "MaterialId_Id": 0, "MatUnitId_Id": 3, "AfterEffDate": "2027-01-01", "AfterUnEffDate": "2027-12-31"}]},
                   {"Id": 2, "PaObject": "B", "SAL_ADJUSTPRICERESULT": [
                     {"Seq": 1, "MaterialGroupId_Id": 8, "MatUnitId_Id": 3, "AfterEffDate": "2026-01-01", "AfterUnEffDate": "2026-06-30"},
                     {"Seq": 2, "MaterialGroupId_Id": 8, "MatUnitId_Id": 3, "AfterEffDate": "2026-07-01", "AfterUnEffDate": "2026-12-31"}]}]}
                """);
            // A material id of 0 counts as missing. Bill 1's duplicate and missing-field messages
            // come in one error, duplicate first.
            Assert.Contains("error: Error SALADJUST002 (bill 1, index 0, row 0): 第 1 行物料和第 2 行物料的 [ 物料编码 + 单位 + BOM版本 + 批号 + 辅助属性 + 至 + 调后生效日 + 调后失效日 + 自定义字段 ] 重复！\n"
                + "第 3 行物料的物料编码和计价单位是必填项！", output);
            Assert.Contains("1 bill(s) stopped", output);
            // A passing row gets all four before and after custom-data ids filled with "0".
            Assert.Contains("AfterUnEffDate: \"2026-12-31\", BeforeDefBaseDataO_Id: \"0\", AfterDefBaseDataO_Id: \"0\", BeforeDefBaseDataT_Id: \"0\", AfterDefBaseDataT_Id: \"0\"}", output);
        }
    }
}
