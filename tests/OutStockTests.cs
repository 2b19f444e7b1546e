/*
 * Runs the sale outbound bill plug-ins for audit, save, unaudit, cancel, delete, disassembly,
 * merge, credit and write-back against JSON scenarios. It checks the text output for field values,
 * SQL fragments with their parameters, service calls and errors. Each shared constant holds bills
 * for one operation, and tests use Replace to swap words such as SPLIT, CANRETURN, OTHERBILL,
 * DELETED, PUSHED, FIELD, RULE1, RULE2 and SOURCE to steer a case. The worked quantities in the
 * assertions follow from the numbers in these constants, so changing one of those numbers changes
 * the expected results in the tests that use it.
 */
using System.Linq;
using Xunit;

namespace Tests
{
    public class OutStockTests
    {
        /// <summary>
        /// Bill 100 carries two consignment-settlement lines, one with an order number and one
        /// without. Bill 200 has a different bill type, stock org 2 and one line with an order
        /// number.
        /// </summary>
        private const string Audit = """
            {"formId": "SAL_OUTSTOCK", "operation": "Audit", "entities": {"FEntity": "SAL_OUTSTOCKENTRY"},
             "bills": [
              {"Id": 100, "FFormId": "SAL_OUTSTOCK", "BillTypeID": {"Id": "ea4889bc7c004230babdbe8f6ef889b7"}, "StockOrgId": {"Id": 1},
               "SaleDeptID": {"Id": 31}, "DeliveryDeptID": {"Id": 41},
               "SAL_OUTSTOCKENTRY": [{"Id": 11, "SrcType": "SAL_ConsignmentSettle", "SoorDerno": "SO001", "FEntity_Link": [{"SId": 501}]},
                                     {"Id": 12, "SrcType": "SAL_ConsignmentSettle", "SoorDerno": "", "FEntity_Link": [{"SId": 502}]}]},
              {"Id": 200, "FFormId": "SAL_OUTSTOCK", "BillTypeID": {"Id": "f9744c3493db410cbe2ef85a5a1290c3"}, "StockOrgId": {"Id": 2},
               "SaleDeptID": {"Id": 32}, "DeliveryDeptID": {"Id": 42}, "SAL_OUTSTOCKENTRY": [{"Id": 21, "SoorDerno": "SO002"}]}],
             "answers": {"ICommonService.GetSystemProfile@1": "true", "ICommonService.GetSystemProfile@2": "true", "ICommonService.GetSystemProfile@3": "2",
                         "IUserParameterService.Load": {"FSaveAndSubmit": true}}}
            """;

        /// <summary>
        /// Entry 11 is owned by org 2 while its bill settles in org 1. Entry 12 is customer owned
        /// and already has supplier 5 and customer 6 set. Bill 200 has another bill type and one
        /// org-owned entry. DeleteSerialIds lists serials 901 and 902 under one key.
        /// </summary>
        private const string Save = """
            {"formId": "SAL_OUTSTOCK", "operation": "Save", "entities": {"FEntity": "SAL_OUTSTOCKENTRY"},
             "fields": {"FDate": "Date", "FStockOrgId": "StockOrgId"},
             "bills": [
              {"Id": 100, "FFormId": "SAL_OUTSTOCK", "BillTypeID_Id": "ea4889bc7c004230babdbe8f6ef889b7", "StockOrgId_Id": 1,
               "SaleDeptID": {"Id": 31}, "DeliveryDeptID": {"Id": 41}, "SAL_OUTSTOCKFIN": [{"SettleOrgID": {"Id": 1}}],
               "SAL_OUTSTOCKENTRY": [
                 {"Id": 11, "SoorDerno": "SO001", "OwnerTypeID": "BD_OwnerOrg", "OwnerID": {"Id": 2}, "SrcType": "SAL_ConsignmentSettle", "FEntity_Link": [{"SId": 501}]},
                 {"Id": 12, "SoorDerno": "", "OwnerTypeID": "BD_Customer", "OwnerID": {"Id": 3}, "EOwnerSupplierID_Id": 5, "ESettleCustomerId_Id": 6, "FEntity_Link": []}]},
              {"Id": 200, "FFormId": "SAL_OUTSTOCK", "BillTypeID_Id": "other", "StockOrgId_Id": 1,
               "SaleDeptID": {"Id": 32}, "DeliveryDeptID": {"Id": 42}, "SAL_OUTSTOCKFIN": [{"SettleOrgID": {"Id": 1}}],
               "SAL_OUTSTOCKENTRY": [{"Id": 21, "SoorDerno": "", "OwnerTypeID": "BD_OwnerOrg", "OwnerID": {"Id": 2}, "FEntity_Link": []}]}],
             "option": {"variables": {"DeleteSerialIds": {"5|3|0": [901, 902]}}},
             "answers": {"ICommonService.GetSystemProfile": "1", "ICommonService.IsOverOrg": true,
               "ICommonService.GetCustomOrSupplier@1": [{"FCorrespondOrgId": 2, "FSupplierId": 77}],
               "ICommonService.GetCustomOrSupplier@2": [{"FUseOrgId": 2, "FCUSTID": 88}]}}
            """;

        /// <summary>
        /// Both bills have DocumentStatus C. Entry 11 has three return-data rows over orders
        /// SO0010, SO001 and SO0010, each on a base quantity of 10, and CANRETURN sets the middle
        /// row's returnable quantity. Entry 21 has one row that can return all 4.
        /// </summary>
        private const string UnAudit = """
            {"formId": "SAL_OUTSTOCK", "operation": "UnAudit", "entities": {"FEntity": "SAL_OUTSTOCKENTRY"},
             "fields": {"FDate": "Date", "FStockOrgId": "StockOrgId"},
             "bills": [
              {"Id": 100, "DocumentStatus": "C", "BillTypeID_Id": "other",
               "SAL_OUTSTOCKENTRY": [{"Id": 11, "ARRIVALSTATUS": "B", "ARRIVALDATE": "2024-05-01", "ARRIVALCONFIRMOR_ID": 5, "VALIDATESTATUS": "B", "VALIDATEDATE": "2024-05-02", "VALIDATECONFIRMOR_ID": 5}]},
              {"Id": 200, "DocumentStatus": "C", "BillTypeID_Id": "other", "SAL_OUTSTOCKENTRY": [{"Id": 21, "ARRIVALSTATUS": "B"}]}],
             "answers": {"ISaleService.GetOrderLinkReturnData": [
                {"FOutEntryId": 11, "FBaseUnitQty": 10, "OrderBillNo": "SO0010", "FBaseCanReturnQty": 2},
                {"FOutEntryId": 11, "FBaseUnitQty": 10, "OrderBillNo": "SO001", "FBaseCanReturnQty": CANRETURN},
                {"FOutEntryId": 11, "FBaseUnitQty": 10, "OrderBillNo": "SO0010", "FBaseCanReturnQty": 1},
                {"FOutEntryId": 21, "FBaseUnitQty": 4, "OrderBillNo": "SO002", "FBaseCanReturnQty": 4}]}}
            """;

        /// <summary>
        /// Bill index 0 is a new copy of XSCKD001 with Id 0, and bill 100 is the source; the
        /// database returns XSCKD001_002 as the highest existing number. Row 1 of the copy has 4
        /// price units, 2 of them already joined to receivables, and SPLIT as its split quantity.
        /// </summary>
        private const string Disassembly = """
            {"formId": "SAL_OUTSTOCK", "operation": "Disassembly", "entities": {"FEntity": "SAL_OUTSTOCKENTRY"},
             "bills": [
              {"Id": 0, "BillNo": "XSCKD001", "BillTypeID_Id": "other", "SAL_OUTSTOCKENTRY": [
                {"Id": 0, "Seq": 1, "MaterialId": {"Id": 8, "MsterId": 8, "Name": "Bolt"}, "PriceUnitQty": 4, "DisPriceQty": SPLIT, "FBaseARJoinQty": 2, "ReturnQty": 1, "BaseInvoicedQty": 2},
                {"Id": 0, "Seq": 2, "MaterialId": {"Id": 9, "MsterId": 9, "Name": "Nut"}, "PriceUnitQty": 6, "DisPriceQty": 3, "FBaseARJoinQty": 0}]},
              {"Id": 100, "BillNo": "XSCKD001", "BillTypeID_Id": "other", "SAL_OUTSTOCKENTRY": [{"Id": 11, "PriceUnitQty": 12, "PriceBaseQty": 24, "FBaseARJoinQty": 6}]}],
             "database": [{"contains": "Max(h.FBillNo)", "rows": [{"FBillNo": "XSCKD001_002"}]}]}
            """;

        /// <summary>
        /// Bill 100 is kept, OTHERBILL can add a second bill, DELETED can add more deleted bills
        /// after bill 300, and PUSHED sets the IsPush answer.
        /// </summary>
        private const string Merge = """
            {"formId": "SAL_OUTSTOCK", "operation": "Merge", "entities": {"FEntity": "SAL_OUTSTOCKENTRY"},
             "bills": [{"Id": 100, "BillTypeID_Id": "other", "SAL_OUTSTOCKENTRY": [{"Id": 11, "PriceUnitQty": 12, "PriceBaseQty": 24, "FBaseARJoinQty": 6},
                                                                               {"Id": 12, "PriceUnitQty": 5, "PriceBaseQty": 0, "FBaseARJoinQty": 2}]}
                       OTHERBILL],
             "option": {"variables": {"DeleteData": [{"Id": 300} DELETED]}}, "answers": {"IBusinessFlowDataService.IsPush": PUSHED}}
            """;

        /// <summary>
        /// Entry 11 comes from a delivery notice with QmEntryID 0, and entry 12 links to source row
        /// 92. The link query returns FBaseQtyUp 4, and the unit rate is 1/2. Source row 91 has 7
        /// of 10 out and 2 returned; row 92 has 12 of 10 out. The second rule targets source row 1
        /// and target row 1 with closeStatus B.
        /// </summary>
        private const string WriteBackNew = """
            {"formId": "SAL_OUTSTOCK", "entities": {"FEntity": "SAL_OUTSTOCKENTRY"},
             "bills": [{"Id": 100, "StockOrgId_Id": 1, "SAL_OUTSTOCKENTRY": [{"Id": 11, "SrcType": "SAL_DELIVERYNOTICE", "QmEntryID": 0}, {"Id": 12}]}],
             "database": [{"contains": "T_SAL_OUTSTOCKENTRY_LK", "rows": [{"FBaseQtyUp": 4}]}],
             "answers": {"ICommonService.GetSystemProfile": "2", "ICommonService.GetBillTypeParamProfile": "false",
                         "IUnitConvertService.GetUnitConvertRate": {"ConvertNumerator": 1, "ConvertDenominator": 2}},
             "event": {"operation": "Audit",
               "source": {"formId": "SOURCE", "entities": {"FEntity": "SOURCEENTRY"}, "bills": [{"Id": 900, "BillTypeId_Id": "so-type", "SOURCEENTRY": [
                 {"Id": 91, "Qty": 10, "BaseUnitQty": 10, "BaseStockOutQty": 7, "BaseReBackQty": 2, "MaterialId": {"Id": 8}},
                 {"Id": 92, "Qty": 10, "BaseUnitQty": 10, "BaseStockOutQty": 12, "BaseReBackQty": 0}]}]},
               "rules": [{"rule": "RULE1", "commitField": "FIELD", "sourceEntity": "FEntity", "entity": "FEntity", "closeStatus": "A"},
                         {"rule": "RULE2", "commitField": "FIELD", "sourceEntity": "FEntity", "sourceRow": 1, "entity": "FEntity", "row": 1, "closeStatus": "B"}]}}
            """;

        [Fact]
        public void AuditSetsPickDepartmentsAndWritesBackOrdersAndSettlements()
        {
            string output = Run.PlugIn("OutStock.Audit", Audit);
            // Entry 11 has an order number and gets sale department 31. Entry 12 has none and gets
            // delivery department 41. Bill 200's entry gets its own sale department, 32.
            Assert.Contains("SoorDerno: \"SO001\", PickDeptId_Id: 31,", output);
            Assert.Contains("SoorDerno: \"\", PickDeptId_Id: 41,", output);
            Assert.Contains("SoorDerno: \"SO002\", PickDeptId_Id: 32,", output);
            // Only bill 200, with the other bill type, is pushed to STK_InStock with status B.
            Assert.Contains("call IDRPBaseService.AutoCreateBillByConvertRule({SrcFormId: \"SAL_OUTSTOCK\", DestFormId: \"STK_InStock\", DestBillTypeId: \"503b2f425825455ea0a9c545a8045b01\", DestDocumentStatus: \"B\"}, [{PrimaryKeyValue: \"200\",", output);
            // The consignment write-back uses the link SIds 501 and 502, while the sign status
            // goes to every entry id of both bills.
            Assert.Contains("TT.FOutQty=ST.FSTOCKOUTQTY | @FID=[501, 502]", output);
            Assert.Contains("MERGE INTO T_SAL_CONSIGSETTLEENTRY_R", output);
            Assert.Contains("update set TT.FSignStatus='B' | @FID=[11, 12, 21]", output);
        }

        [Fact]
        public void AuditValidatorReportsAMissingTransferRuleOnlyForOrgOwnedBillsSettledElsewhere()
        {
            string output = Run.PlugIn("OutStock.Audit", """
                {"formId": "SAL_OUTSTOCK", "operation": "Audit", "entities": {"FEntity": "SAL_OUTSTOCKENTRY"},
                 "bills": [{"Id": 100, HEAD, "OwnerTypeIdHead": "BD_OwnerOrg", "OwnerIdHead": {"Id": 1}, "SAL_OUTSTOCKFIN": [{"SettleOrgId": {"Id": 2}}]},
                           {"Id": 200, HEAD, "OwnerTypeIdHead": "BD_OwnerOrg", "OwnerIdHead": {"Id": 1}, "SAL_OUTSTOCKFIN": [{"SettleOrgId": {"Id": 1}}]},
                           {"Id": 300, HEAD, "OwnerTypeIdHead": "BD_Customer", "OwnerIdHead": {"Id": 1}, "SAL_OUTSTOCKFIN": [{"SettleOrgId": {"Id": 2}}]},
                           {"Id": 400, HEAD, "OwnerTypeIdHead": "BD_OwnerOrg", "OwnerIdHead": {"Id": 1}, "SAL_OUTSTOCKFIN": [{"SettleOrgId": {"Id": 3}}]}],
                 "answers": {"IOverOrgSettleService.GetRule@1": null, "IOverOrgSettleService.GetRule@2": {"Id": "SalOutStockToTransferIn"}}}
                """.Replace("HEAD", "\"BillTypeID\": {\"Id\": \"x\"}, \"StockOrgId\": {\"Id\": 1}, \"SAL_OUTSTOCKENTRY\": []"));
            // Bills 100 and 400 are org owned and settle in an org other than owner 1. Bill 200
            // settles in its owner, and bill 300 is customer owned. Only the first two lead to
            // rule lookups, and both are stopped.
            Assert.Contains("error: Error SalOutStock000 (bill 100, index 0, row 0)", output);
            Assert.Contains("error: Error SalOutStock000 (bill 400, index 3, row 0)", output);
            Assert.DoesNotContain("SalOutStock001", output);
            // Exactly two rule lookups are made, matching the two bills reported.
            Assert.Equal(2, output.Split('\n').Count(l => l.StartsWith("call IOverOrgSettleService.GetRule")));
            Assert.Contains("2 bill(s) stopped", output);
        }

        [Fact]
        public void CancelTakesEveryLineOffItsSettlementEntry()
        {
            string output = Run.PlugIn("OutStock.Cancel", """
                {"formId": "SAL_OUTSTOCK", "operation": "Cancel", "entities": {"FEntity": "SAL_OUTSTOCKENTRY"},
                 "bills": [{"Id": 100, "StockOrgId_Id": 1, "SAL_OUTSTOCKENTRY": [
                             {"Id": 11, "SrcType": "SAL_ConsignmentSettle", "FEntity_Link": [{"SId": 501, "BaseUnitQty": 3}]},
                             {"Id": 12, "SrcType": "SAL_ConsignmentSettle", "FEntity_Link": [{"SId": 501, "BaseUnitQty": 4}]}]},
                           {"Id": 200, "StockOrgId_Id": 2, "SAL_OUTSTOCKENTRY": [{"Id": 21, "SrcType": "SAL_ConsignmentSettle", "FEntity_Link": [{"SId": 601, "BaseUnitQty": 1}]}]}],
                 "database": [{"contains": "T_SAL_CONSIGSETTENTRYDEL", "rows": [{"FENTRYID": 501, "FDETAILID": 7001, "FSETTLEQTY": 20, "FBASESETTLEQTY": 10, "FBASEOUTQTY": 10}]}],
                 "answers": {"ICommonService.GetSystemProfile@1": "1", "ICommonService.GetSystemProfile@2": "2"}}
                """);
            string[] lines = output.Split('\n');
            // Both lines take quantity off settlement entry 501, whose detail 7001 has 10 base
            // units out: 10 minus 3 minus 4 leaves 3 base units. At the detail's ratio of 20 to
            // 10, that is 3 times 2, or 6, in the settle unit. The last matching line is the one
            // checked.
            Assert.Contains("@FQTY=3 | @FID=7001", lines.Last(l => l.Contains("SET FBASEOUTQTY = @FQTY WHERE FDETAILID")));
            Assert.Contains("@FQTY=6 | @FID=7001", lines.Last(l => l.Contains("SET FOUTQTY = @FQTY WHERE FDETAILID")));
            // Bill 200, with stock org 2 and the second profile answer, never writes back
            // settlement entry 601.
            Assert.DoesNotContain("@FID=601", output);
        }

        [Theory]
        [InlineData("OutStock.CreControlForWF", "SAL_OUTSTOCKFIN {Id: 1, CrePreBatchOver: True, CreMonControlOver: False}", "SAL_OUTSTOCKFIN {Id: 2, CrePreBatchOver: False, CreMonControlOver: True}")]
        [InlineData("OutStock.CRECheckForWF", "SAL_OUTSTOCKFIN {Id: 1, CreChkAmount: 500.5, CreChkDays: 3, CreChkOverAmount: 20}", "SAL_OUTSTOCKFIN {Id: 2, CreChkAmount: 0, CreChkDays: 0, CreChkOverAmount: 0}")]
        public void CreditPlugInsWriteTheCreditResultsToTheFinanceRow(string plugIn, string first, string second)
        {
            // The @1 and @2 answers end up on the finance rows of bills 100 and 200 in turn, with
            // the upper-case result keys landing in the Cre fields.
            string output = Run.PlugIn(plugIn, """
                {"formId": "SAL_OUTSTOCK", "bills": [{"Id": 100, "SAL_OUTSTOCKFIN": [{"Id": 1}]}, {"Id": 200, "SAL_OUTSTOCKFIN": [{"Id": 2}]}],
                 "answers": {"CreditFuncs.GetOverCreditControls@1": {"CREPREBATCHOVER": true, "CREMONCONTROLOVER": false},
                             "CreditFuncs.GetOverCreditControls@2": {"CREPREBATCHOVER": false, "CREMONCONTROLOVER": true},
                             "CreditFuncs.GetOverCreditAmountAndDays@1": {"OVERCREDITAMOUNT": 500.5, "OVERCREDITDAYS": 3, "OVERAMOUNT": 20},
                             "CreditFuncs.GetOverCreditAmountAndDays@2": {"OVERCREDITAMOUNT": 0, "OVERCREDITDAYS": 0, "OVERAMOUNT": 0}}}
                """);
            Assert.Contains(first, output);
            Assert.Contains(second, output);
        }

        [Fact]
        public void DeleteWritesBackSettlementsOnlyWhereStockIsUpdatedAtSave()
        {
            string output = Run.PlugIn("OutStock.Delete", """
                {"formId": "SAL_OUTSTOCK", "operation": "Delete", "entities": {"FEntity": "SAL_OUTSTOCKENTRY"},
                 "bills": [{"Id": 100, "FFormId": "SAL_OUTSTOCK", "BillTypeID_Id": "ea4889bc7c004230babdbe8f6ef889b7", "StockOrgId_Id": 1,
                            "SAL_OUTSTOCKENTRY": [{"Id": 11, "SrcType": "SAL_ConsignmentSettle", "FEntity_Link": [{"SId": 501}]},
                                                  {"Id": 12, "SrcType": "SAL_SaleOrder", "FEntity_Link": [{"SId": 900}]}]},
                           {"Id": 200, "FFormId": "SAL_OUTSTOCK", "BillTypeID_Id": "ea4889bc7c004230babdbe8f6ef889b7", "StockOrgId_Id": 2,
                            "SAL_OUTSTOCKENTRY": [{"Id": 21, "SrcType": "SAL_ConsignmentSettle", "FEntity_Link": [{"SId": 601}]}]}],
                 "answers": {"ICommonService.GetSystemProfile@1": "1", "ICommonService.GetSystemProfile@2": "2"}}
                """);
            Assert.Contains("SET T.FOUTSTKFLAG = '0' | @FID=[100, 200]", output);
            Assert.Contains("TT.FOutQty=ST.FSTOCKOUTQTY | @FID=[501]\n", output);
        }

        [Fact]
        public void DisassemblyNumbersTheCopyAfterTheHighestSuffixAndClearsItsLinks()
        {
            string output = Run.PlugIn("OutStock.Disassembly", Disassembly.Replace("SPLIT", "2"));
            // The highest number, XSCKD001_002, leads to suffix 003 for the copy, which is flagged
            // as a disassembly.
            Assert.Contains("bill {Id: 0, BillNo: \"XSCKD001_003\", BillTypeID_Id: \"other\", DisassemblyFlag: True}", output);
            // The copied row keeps the split quantity 2 and clears its joined, returned and
            // invoiced quantities.
            Assert.Contains("DisPriceQty: 2, FBaseARJoinQty: 0, ReturnQty: 0, BaseInvoicedQty: 0,", output);
            // In source row 11, 6 joined base units at 12 price units per 24 base units equal 3
            // price units, so 12 minus 3 leaves 9 unlinked.
            Assert.Contains("{Id: 11, PriceUnitQty: 12, PriceBaseQty: 24, FBaseARJoinQty: 6, ARNOTJOINQTY: 9}", output);
            // The slash escapes the underscore, so the LIKE matches entries of bill 100 followed
            // by a literal underscore.
            Assert.Contains("LIKE '100/_%' ESCAPE '/'", output);
            Assert.Contains("call IBusinessFlowTrackerService.Audit(", output);
        }

        [Fact]
        public void DisassemblyOfMoreThanIsUnlinkedStopsWithAnError()
        {
            string output = Run.PlugIn("OutStock.Disassembly", Disassembly.Replace("SPLIT", "4"));
            // A split of 4 exceeds the 2 price units not yet joined (4 minus 2), so row 1 errors.
            // Bill 100 gets its own error as well.
            Assert.Contains("error: Error OutStockDisassembly001 (bill 0, index 0, row 0): 第1行分录物料【Bolt】拆分数量（计价）【4】不合法！最大拆分数量必须小于等于未关联应收的数量【2】！", output);
            Assert.Contains("error: Error OutStockDisassembly002 (bill 100, index 1, row 0)", output);
            // The conversion lookup passes the material's MsterId 8 as MasterId, with the other
            // ids left at 0.
            Assert.Contains("call IUnitConvertService.GetUnitConvertRate({MaterialId: 0, MasterId: 8, SourceUnitId: 0, DestUnitId: 0})", output);
            Assert.Contains("operation stopped", output);
            // Once the operation is stopped, no new XSCKD001_ number is assigned.
            Assert.DoesNotContain("XSCKD001_", output);
        }

        [Fact]
        public void MergeRecomputesTheUnlinkedQuantityAndDeletesTheAbsorbedBill()
        {
            string output = Run.PlugIn("OutStock.Merge", Merge.Replace("OTHERBILL", """
                , {"Id": 200, "BillTypeID_Id": "ea4889bc7c004230babdbe8f6ef889b7", "SAL_OUTSTOCKENTRY": [{"Id": 21, "PriceUnitQty": 12, "ARNOTJOINQTY": 1}]}
                """).Replace("DELETED", "").Replace("PUSHED", "false"));
            // Entry 12 has PriceBaseQty 0, and its 3 equals 5 minus its 2 joined units, with no
            // conversion.
            Assert.Contains("FBaseARJoinQty: 6, ARNOTJOINQTY: 9}", output);
            Assert.Contains("FBaseARJoinQty: 2, ARNOTJOINQTY: 3}", output);
            // Bill 200 keeps its ARNOTJOINQTY of 1 instead of having it recomputed.
            Assert.Contains("{Id: 21, PriceUnitQty: 12, ARNOTJOINQTY: 1}", output);
            // With IsPush false, the single deleted bill 300 goes to DeleteLotBillFlow.
            Assert.Contains("call DeleteLotBillFlow.DoAction({Id: 300})", output);
        }

        [Fact]
        public void MergeValidatorRejectsAPushedOrSecondAbsorbedBill()
        {
            string output = Run.PlugIn("OutStock.Merge", Merge.Replace("OTHERBILL", "").Replace("DELETED", """, {"Id": 301}""").Replace("PUSHED", "true"));
            // Both reasons, the push and the second deleted bill 301, are reported against bill
            // 300, and nothing is deleted.
            Assert.Contains("OutStockMerge001 (bill 300, index 0, row 0): 合并操作的新单已关联下游单据", output);
            Assert.Contains("OutStockMerge001 (bill 300, index 0, row 0): 合并操作的新单超过一张", output);
            Assert.DoesNotContain("DeleteLotBillFlow", output);
        }

        [Fact]
        public void SaveLinksOrgOwnersWritesBackSettlementsAndFlagsSerials()
        {
            string output = Run.PlugIn("OutStock.Save", Save);
            // Entry 11, owned by org 2 while settling in org 1, gets supplier 77 and customer 88
            // from the two lookups, and the bill is marked as over legal org.
            Assert.Contains("PickDeptId_Id: 31, PickDeptId: {Id: 31}, EOwnerSupplierId_Id: 77, ESettleCustomerId_Id: 88, IsOverLegalOrg: True}", output);
            // Customer-owned entry 12 has its preset supplier 5 and customer 6 reset to 0.
            Assert.Contains("EOwnerSupplierID_Id: 0, ESettleCustomerId_Id: 0, PickDeptId_Id: 41,", output);
            // Bill 200's org-owned entry gets zero ids with null objects.
            Assert.Contains("PickDeptId_Id: 42, PickDeptId: {Id: 42}, EOwnerSupplierId_Id: 0, EOwnerSupplierId: null, ESettleCustomerId_Id: 0, ESettleCustomerId: null, IsOverLegalOrg: True}", output);
            // The org pair 1 and 2 appears in both bills, but IsOverOrg is called only once for
            // it.
            Assert.Single(output.Split('\n'), l => l.StartsWith("call ICommonService.IsOverOrg(1, 2)"));
            // Only entry 11 has a consignment-settlement link, so 501 alone is written back.
            Assert.Contains("TT.FOutQty=ST.FSTOCKOUTQTY | @FID=[501]", output);
            // Serials 901 and 902 are each paired with 5 as FQMENTRYID.
            Assert.Contains("[{\"FSERIALID\": 901, \"FQMENTRYID\": 5}, {\"FSERIALID\": 902, \"FQMENTRYID\": 5}]", output);
            Assert.Contains("SET T.FOUTSTKFLAG = '1' | @FID=[100, 200]", output);
        }

        [Theory]
        [InlineData("OutStock.Save")]
        [InlineData("OutStock.UnAudit")]
        public void SaveAndUnAuditStopWithoutTheStockDateFields(string plugIn)
        {
            string output = Run.PlugIn(plugIn, """{"formId": "SAL_OUTSTOCK", "bills": [{"Id": 1, "SAL_OUTSTOCKFIN": [{"Id": 1}]}, {"Id": 2}]}""");
            // The scenario has no fields map, so the stock date fields are missing and a
            // KDException is expected.
            Assert.Contains("exception KDException: The stock date fields are not loaded.", output);
        }

        [Fact]
        public void UnAuditNamesEachLinkedOrderOnceWhenTooLittleIsReturnable()
        {
            string output = Run.PlugIn("OutStock.UnAudit", UnAudit.Replace("CANRETURN", "3"));
            // Entry 11's returnable rows total 2 + 3 + 1 = 6 against its base quantity of 10. Each
            // order is named once, in first-seen order, and bill 200 (4 of 4) is saved on its own.
            Assert.Contains("error: Error SalOutStock003 (bill 100, index 0, row 0): 出库单关联的上游订单SO0010,SO001已有退货业务", output);
            Assert.Contains("1 bill(s) stopped", output);
            Assert.Contains("call ISaveService.Save([{Id: 200,", output);
        }

        [Fact]
        public void UnAuditClearsTheConfirmationsAndSaves()
        {
            // With 7, the total 2 + 7 + 1 reaches the base quantity of 10, so no bill is stopped.
            string output = Run.PlugIn("OutStock.UnAudit", UnAudit.Replace("CANRETURN", "7"));
            Assert.DoesNotContain("error", output);
            // Arrival and validation status, date and confirmer are reset on every entry.
            Assert.Contains("{Id: 11, ARRIVALSTATUS: \"\", ARRIVALDATE: null, ARRIVALCONFIRMOR_ID: 0, VALIDATESTATUS: \"\", VALIDATEDATE: null, VALIDATECONFIRMOR_ID: 0}", output);
            Assert.Contains("{Id: 21, ARRIVALSTATUS: \"\", ARRIVALDATE: null, ARRIVALCONFIRMOR_ID: 0,", output);
            Assert.Contains("call ISaveService.Save([{Id: 100, DocumentStatus: \"C\", BillTypeID_Id: \"other\"}, {Id: 200,", output);
            // The exclamation mark escapes the underscore in the source-entry pattern for bill
            // 100.
            Assert.Contains("e.FSRCENTRYID LIKE '100!_%' ESCAPE '!'", output);
        }

        [Theory]
        [InlineData("OutStock.Submit", "field keys: \n")]
        [InlineData("OutStock.UnCancel", "field keys: FMaterialID\n")]
        [InlineData("OutStock.WriteBackCredit", "read field keys: \n")]
        public void PlugInsWithoutWorkOfTheirOwnRunThrough(string plugIn, string keys)
        {
            string output = Run.PlugIn(plugIn, """{"bills": [{"Id": 1}, {"Id": 2}], "event": {"operation": "Audit"}}""");
            // The first output line lists the field keys the plug-in asks for; only UnCancel
            // requests one.
            Assert.StartsWith(keys, output);
            Assert.DoesNotContain("exception", output);
        }

        [Fact]
        public void WriteBackNewAddsTheLinkedQuantityForTheTransferRuleAndSubtractsItForInspection()
        {
            string output = Run.PlugIn("OutStock.WriteBackNew", WriteBackNew.Replace("FIELD", "FQty")
                .Replace("RULE1", "73455b4e-f14e-4763-a33c-aa06481aee25").Replace("RULE2", "67012d13-f593-4eb5-8355-2f7a475b14ff"));
            // The linked quantity 4 is added under the first rule (10 + 4 = 14) and subtracted
            // under the second (10 - 4 = 6).
            Assert.Contains("SOURCEENTRY {Id: 91, Qty: 14,", output);
            Assert.Contains("SOURCEENTRY {Id: 92, Qty: 6,", output);
            // The second rule's target row 1, entry 12, is tied to source row 92.
            Assert.Contains("WHERE FENTRYID =12 AND FSID=92", output);
            Assert.Contains("option RunByAuditRules = [\"a5ed8ce5-e578-4a21-83cf-aba780838697\", \"8c14e5eb-6e2a-4568-bbba-d9e6b82bf71f\", \"2ac20b0a-555a-4636-b09d-caacddfa5e2e\"]", output);
        }

        [Fact]
        public void WriteBackNewKeepsTheOrderRemainderAndDeliveryStatusAndUnlocksClosedRows()
        {
            string output = Run.PlugIn("OutStock.WriteBackNew", WriteBackNew.Replace("SOURCE", "SAL_SaleOrder").Replace("FIELD", "FBaseStockOutQty"));
            // For row 91, 10 minus 7 out plus 2 returned leaves 5 base units, which at the 1/2
            // rate is 2.5, with delivery status B.
            Assert.Contains("BaseReBackQty: 2, MaterialId: {Id: 8}, MaterialId_Id: 8, BaseRemainOutQty: 5, RemainOutQty: 2.5, DeliveryStatus: \"B\"}", output);
            // Row 92 has shipped 12 of 10, so its remainder stays at 0 with status C, and row 92
            // is the one unlocked.
            Assert.Contains("BaseReBackQty: 0, BaseRemainOutQty: 0.0, RemainOutQty: 0.0, DeliveryStatus: \"C\"}", output);
            Assert.Contains("call ISaleService.UnLockDataByEntryIds([92])", output);
        }

        [Fact]
        public void WriteBackNewFailsWhenTheNoticeRowHasNoInspectionRow()
        {
            string output = Run.PlugIn("OutStock.WriteBackNew", WriteBackNew.Replace("FIELD", "FBaseJoinQualifiedQty").Replace("\"Qty\"", "\"BaseJoinQualifiedQty\"")
                .Replace("RULE1", "f4e616f0-1f96-4476-a627-2a2b6f298554"));
            // Entry 11 from the delivery notice has QmEntryID 0, so the write-back fails before
            // any inspection update.
            Assert.Contains("exception KDException: 反写【库存请检单】失败，请检查发货检验流程单据是否是审核状态、库存状态是否可销售！", output);
            Assert.DoesNotContain("UPDATE T_QM_STKAPPINSPECTENTRY_A", output);
        }

        [Fact]
        public void WriteBackB2CBillTakesTheQuantityOffAndTellsTheShopService()
        {
            string output = Run.PlugIn("OutStock.WriteBackB2CBill", """
                {"formId": "SAL_OUTSTOCK", "entities": {"FEntity": "SAL_OUTSTOCKENTRY"},
                 "bills": [{"Id": 100, "SAL_OUTSTOCKENTRY": [{"Id": 11, "B2COrderDetailId": 301, "BaseUnitQty": 5}, {"Id": 12, "B2COrderDetailId": 0}]}],
                 "event": {"operation": "Save",
                   "source": {"formId": "ECC_AllThirdOrder", "entities": {"FEntity": "ECC_ORDERENTRY"},
                     "bills": [{"Id": 900, "SourceOrderNum": " ", "ECC_ORDERENTRY": [{"Id": 91, "BaseJoinStockOutQty": 15}, {"Id": 92, "BaseJoinStockOutQty": 15}]}]},
                   "rules": [{"rule": "OutStockWriteB2CBillBySave", "commitField": "FBaseJoinStockOutQty", "sourceEntity": "FEntity", "entity": "FEntity", "history": [{"Val": 20}]},
                             {"rule": "OutStockWriteB2CBillBySave", "commitField": "FBaseJoinStockOutQty", "sourceEntity": "FEntity", "sourceRow": 1, "entity": "FEntity", "row": 1, "val": 3}]}}
                """);
            // Entry 11's 5 units come off source row 91 (15 - 5 = 10). Entry 12 has no B2C detail
            // id and leaves row 92 alone.
            Assert.Contains("ECC_ORDERENTRY {Id: 91, BaseJoinStockOutQty: 10}", output);
            Assert.Contains("ECC_ORDERENTRY {Id: 92, BaseJoinStockOutQty: 15}", output);
            // The shop service gets -5 for detail 301, the history value 20 negated for row 91,
            // and True for the blank source order number.
            Assert.Contains("call IECCServiceForSCM.UpdateScheduleBillBaseJoinStockOutQty(301, -5)", output);
            Assert.Contains("call IECCServiceForSCM.OutStockWriteB2CBillBySave(900, 91, 301, -20)", output);
            Assert.Contains("call IECCServiceForSCM.UpdateNoSourceOrderNumB2COrderBill(900, 91, 301, True)", output);
        }

        [Fact]
        public void OutStockWriteBackToBBCSetsLineAndOrderStatusAndRecordsTheCourier()
        {
            string output = Run.PlugIn("OutStock.OutStockWriteBackToBBC", """
                {"formId": "SAL_OUTSTOCK", "entities": {"FEntity": "SAL_OUTSTOCKENTRY"},
                 "bills": [{"Id": 100, "SAL_OUTSTOCKENTRY": [{"Id": 11}, {"Id": 12}]}],
                 "database": [{"contains": "T_SAL_OUTSTOCKTRACE", "rows": [{"FLOGCOMID": 4, "FCARRYBILLNO": "SF123", "FCODE": "sf"}]}],
                 "answers": {"BusinessDataServiceHelper.Load": [{"Id": 100, "BillTypeID_Id": "other"}]},
                 "event": {"operation": "Audit",
                   "source": {"formId": "CP_BBCOrder", "entities": {"FEntity": "FEntity"},
                     "bills": [{"Id": 900, "Status": "E", "FEntity": [{"Id": 91, "BaseOutNums": 8, "BaseApproveNums": 10, "OrderStatus": "E"},
                                                                      {"Id": 92, "BaseOutNums": 5, "BaseApproveNums": 5, "OrderStatus": "G"}]}]},
                   "rules": [{"rule": "r", "commitField": "FBaseOutNums", "sourceEntity": "FEntity", "entity": "FEntity"}]}}
                """);
            // Row 91 has 8 of its 10 approved units out and moves from E to F with OutStockType 1,
            // and the source bill's status also becomes F. The trace row supplies the courier
            // parameters for entry 91.
            Assert.Contains("source bill {Id: 900, Status: \"F\"}", output);
            Assert.Contains("FEntity {Id: 91, BaseOutNums: 8, BaseApproveNums: 10, OrderStatus: \"F\", OutStockType: \"1\"}", output);
            Assert.Contains("@outstockId=100 | @compantyId=4 | @code=\"sf\" | @carryBillNo=\"SF123\" | @entryId=91", output);
        }
    }
}
