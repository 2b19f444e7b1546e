/*
 * Exercises the SaleOrderChange plug-ins that apply sales order change bills to their sales
 * orders. Audit loads the change bills and opens a view per source order, where it edits, adds or
 * terminates lines. It then saves the orders and change bills and closes the views. Other tests
 * cover reserve-quantity notices and the change-flag SQL. Audit and Changing are templates: each
 * test replaces the placeholder words EFFECTIVE, SYNC, ACTIVE and DOWNSTREAM to pick a case.
 */
using Xunit;

namespace Tests
{
    public class SaleOrderChangeTests
    {
        private const string Audit = """
            {"formId": "SAL_SaleOrderChange", "bills": [{"Id": 7, "SaleOrgId_Id": 10}, {"Id": 8, "SaleOrgId_Id": 10}],
             "forms": {"SAL_SaleOrder": {"entities": {"FSaleOrderEntry": "SaleOrderEntry"}}},
             "context": {"UserId": 9}, "option": {"variables": {"EffectiveAfterAudit": "SYNC"}},
             "answers": {"SystemParameterServiceHelper.GetParamter": {"10": EFFECTIVE}, "ITimeService.GetSystemDateTime": "2025-06-10",
               "BusinessDataServiceHelper.Load": [
                 {"Id": 7, "IsActive": "A", "SourceBillId": 100, "Date": "2025-06-09", "ChangeReason": "customer", "SaleOrderChangeEntry": [
                   {"Id": 71, "ChangeType": "B", "OQty": 10, "NQty": 12, "NPrice": 5, "MaterialId": {"Id": 500, "MaterialSale": []},
                    "FSaleOrderEntry_Link": [{"SId": 101}], "SaleOrderChangeDeliPlan": []},
                   {"Id": 72, "ChangeType": "C", "OQty": 5, "NQty": 2, "NPrice": 4, "MaterialId": {"Id": 501, "MaterialSale": []},
                    "FSaleOrderEntry_Link": [{"SId": 102}], "SaleOrderChangeDeliPlan": []}]},
                 {"Id": 8, "IsActive": "ACTIVE", "SourceBillId": 200, "Date": "2025-06-09", "SaleOrderChangeEntry": [
                   {"Id": 81, "ChangeType": "A", "NQty": 6, "NBaseUnitQty": 12, "NPrice": 3, "NDeliveryDate": "2025-06-20",
                    "MaterialId": {"Id": 503, "Number": "M503", "Name": "Bolt", "MaterialSale": []}, "UnitId": {"Id": 1, "Number": "PCS"},
                    "SaleOrderChangeDeliPlan": [{"OrderFDetailId": 0, "NDeliveryDate": "2025-06-20", "NPlanQty": 6}]}]}],
               "IBillViewService.LoadData@1": {"Id": 100, "IsIncludedTax": false, "VersionNo": "004", "BillTypeID": {"Id": "BT1"}, "CloseStatus": "A",
                 "ChangeDate": null, "ChangeReason": null, "ChangerId": null, "CloserId": 0, "CloseDate": null, "SaleOrderFinance": [], "SaleOrderEntry": [
                   {"Id": 101, "Qty": 10, "BaseUnitQty": 10, "StockBaseQty": 10, "CanOutQty": 10, "BaseCanOutQty": 10, "StockBaseCanOutQty": 10, "MrpCloseStatus": "A", "IsFree": false, "Price": 5, "DeliveryDate": null},
                   {"Id": 102, "Qty": 5, "MrpCloseStatus": "A", "MRPTerminateStatus": "A", "IsFree": false, "Price": 4, "TerminateDate": null, "TerminaterId": 0}]},
               "IBillViewService.LoadData@2": {"Id": 200, "BusinessType": "NORMAL", "IsIncludedTax": false, "VersionNo": "001", "BillTypeID": {"Id": "BT1"}, "CloseStatus": "A",
                 "ChangeDate": null, "ChangeReason": null, "ChangerId": null, "CloserId": 0, "CloseDate": null, "SaleOrderFinance": [], "SaleOrderEntry": [
                   {"Id": 201, "MaterialId": {"Id": 502}, "UnitId": {"Id": 1}, "AuxPropId": {"Id": 0}, "Qty": 3, "StockQty": 3, "PriceUnitQty": 3, "CanOutQty": 3, "BaseCanOutQty": 3, "StockBaseCanOutQty": 3,
                    "MrpCloseStatus": "A", "IsFree": false, "Price": 2, "DeliveryDate": null, "OrderEntryPlan": [{"Id": 2011, "PlanQty": 3}]}]}}}
            """;

        [Fact]
        public void AuditChangesAndAddsOrderLinesAndClosesTheViews()
        {
            string output = Run.PlugIn("SaleOrderChange.Audit", Audit.Replace("EFFECTIVE", "true").Replace("ACTIVE", "A"));
            Assert.Contains("view set SAL_SaleOrder 100 FQty[0] = 12\n", output);
            Assert.Contains("view set SAL_SaleOrder 100 FCanOutQty[0] = 12\n", output);
            Assert.Contains("view set SAL_SaleOrder 100 FQty[1] = 2\n", output);
            Assert.Contains("view set SAL_SaleOrder 100 FMRPTerminateStatus[1] = \"B\"\nview set SAL_SaleOrder 100 FTerminaterId[1] = 9", output);
            // The added line's material is set by number through the view.
            Assert.Contains("call BillView.FMaterialId(\"M503\") -> {Number: \"M503\"}", output);
            Assert.Contains("  SaleOrderEntry {MaterialId: {Number: \"M503\"}, MaterialId_Id: null, IsFree: False, UnitId: {Number: \"PCS\"}, UnitId_Id: null, Qty: 6,", output);
            // The plan row copies its delivery date and quantity 6 from the change bill's delivery
            // plan, and takes its plan unit from UnitId 1.
            Assert.Contains("    OrderEntryPlan {Seq: \"1\", PlanDate: \"2025-06-20\", PlanUnitId_Id: 1, TransportLeadTime: null, PlanDeliveryDate: \"2025-06-20\", PlanQty: 6, DeliRemainQty: 6}", output);
            // The saved versions are expected to be 006 for order 100, loaded at 004, and 002 for
            // order 200, loaded at 001.
            Assert.Contains("call ISaveService.Save(Kingdee.BOS.Core.Metadata.BusinessInfo, [{Id: 100, IsIncludedTax: False, VersionNo: \"006\"", output);
            Assert.Contains("{Id: 200, BusinessType: \"NORMAL\", IsIncludedTax: False, VersionNo: \"002\"", output);
            // After the orders, change bill 7 is saved with IsActive B.
            Assert.Contains("call ISaveService.Save([{Id: 7, IsActive: \"B\"", output);
            Assert.Contains("view lock SAL_SaleOrder 100\n", output);
            Assert.Contains("view lock SAL_SaleOrder 200\n", output);
            // Both views are closed, 100 before 200.
            Assert.Contains("view close SAL_SaleOrder 100\nview close SAL_SaleOrder 200\n", output);
        }

        [Fact]
        public void AuditStopsWhenTheOrderRejectsTheMaterialOfAnAddedLine()
        {
            // Adding a null answer for setting the material makes the view reject material M503.
            string output = Run.PlugIn("SaleOrderChange.Audit", Audit.Replace("EFFECTIVE", "true").Replace("ACTIVE", "A")
                .Replace("\"ITimeService.GetSystemDateTime\"", "\"BillView.FMaterialId\": null, \"ITimeService.GetSystemDateTime\""));
            // The rejected new row, index 1 of order 200, is deleted before the exception.
            Assert.Contains("call BillView.FMaterialId(\"M503\") -> null\nview delete SAL_SaleOrder 200 FSaleOrderEntry[1]\n", output);
            Assert.Contains("exception KDException: 新增行失败。失败原因：存在物料【BoltM503】不符合以下条件：", output);
            // Nothing is saved once an added line fails.
            Assert.DoesNotContain("ISaveService", output);
        }

        /// <summary>
        /// With the org setting off, the caller's EffectiveAfterAudit variable decides: 0 applies
        /// nothing and 1 applies the changes.
        /// </summary>
        [Theory]
        [InlineData("false", "0", false)]
        [InlineData("false", "1", true)]
        public void AuditAppliesChangesOnlyWhenTheOrgOrTheCallerAsks(string effective, string sync, bool applied)
        {
            string output = Run.PlugIn("SaleOrderChange.Audit", Audit.Replace("EFFECTIVE", effective).Replace("SYNC", sync).Replace("ACTIVE", "A"));
            // A load of the change bills shows that the apply path ran.
            Assert.Equal(applied, output.Contains("call BusinessDataServiceHelper.Load"));
            Assert.Equal(applied, output.Contains("view close SAL_SaleOrder 200"));
        }

        [Fact]
        public void AuditAppliesNothingWhenAChangeIsAlreadyActive()
        {
            // With bill 8 already active, the bills are loaded, but no view is opened and nothing
            // is saved, for bill 7 as well.
            string output = Run.PlugIn("SaleOrderChange.Audit", Audit.Replace("EFFECTIVE", "true").Replace("ACTIVE", "B"));
            Assert.Contains("call BusinessDataServiceHelper.Load", output);
            Assert.DoesNotContain("view", output);
            Assert.DoesNotContain("ISaveService", output);
        }

        [Fact]
        public void ChangeReserveRelationSendsTerminatedLinesWithTheCancelledQuantityOff()
        {
            string output = Run.PlugIn("SaleOrderChange.ChangeReserveRelation", """
                {"formId": "SAL_SaleOrderChange",
                 "bills": [{"Id": 7, "SourceBillNo": "SO001", "SaleOrderChangeEntry": [
                     {"Id": 71, "ChangeType": "C", "MaterialId": {"Id": 500}, "OBaseUnitQty": 100, "NBaseUnitQty": 100, "FSaleOrderEntry_Link": [{"SBillId": 100, "SId": 101}]},
                     {"Id": 72, "ChangeType": "B", "MaterialId": {"Id": 501}, "FSaleOrderEntry_Link": [{"SBillId": 100, "SId": 102}]}]},
                   {"Id": 8, "SourceBillNo": "SO002", "SaleOrderChangeEntry": [
                     {"Id": 81, "ChangeType": "C", "MaterialId": {"Id": 502}, "OBaseUnitQty": 50, "NBaseUnitQty": 50, "FSaleOrderEntry_Link": [{"SBillId": 200, "SId": 201}]}]}],
                 "database": [{"contains": "FCANCELQTY", "rows": [{"FENTRYID": 101, "FCANCELQTY": 70}, {"FENTRYID": 201, "FCANCELQTY": 50}]}]}
                """);
            // Only the order lines of terminated rows, 101 and 201, are queried for cancelled
            // quantities.
            Assert.Contains("WHERE  TSOE.FENTRYID IN (101,201)", output);
            // Each quantity drops by its cancelled amount: 100 - 70 = 30 and 50 - 50 = 0.
            Assert.Contains("call IMFGServiceForSCM.OnBizBillChange([101: 100 -> 30, 201: 50 -> 0]", output);
        }

        [Fact]
        public void UpdateSaleOrderNonChangeResetsTheFlagOfEveryBillsOrderLines()
        {
            string output = Run.PlugIn("SaleOrderChange.UpdateSaleOrderNonChange", """{"formId": "SAL_SaleOrderChange", "bills": [{"Id": 7}, {"Id": 8}]}""");
            Assert.Contains("set FCHANGEFLAG=@ChangeFlag", output);
            // Both bill ids go as one list parameter, which resets their order lines to NotChange.
            Assert.Contains("| @ChangeFlag=\"NotChange\" | @FID=[7, 8]", output);
        }

        private const string Changing = """
            {"formId": "SAL_SaleOrderChange",
             "bills": [{"Id": 7, "BillNo": "SOC001", "DocumentStatus": "A", "SaleOrgId": {"Id": 10}, "SaleOrderChangeEntry": [
                 {"Id": 71, "Seq": 1, "ChangeType": "B", "OQty": 10, "NQty": 8, "FSaleOrderEntry_Link": [{"SBillId": 100, "SId": 101}]},
                 {"Id": 72, "Seq": 2, "ChangeType": "D", "OQty": 5, "NQty": 5, "FSaleOrderEntry_Link": [{"SBillId": 100, "SId": 102}]}]},
               {"Id": 8, "BillNo": "SOC002", "DocumentStatus": "A", "SaleOrgId": {"Id": 20}, "SaleOrderChangeEntry": [
                 {"Id": 81, "Seq": 1, "ChangeType": "C", "OQty": 4, "NQty": 0, "FSaleOrderEntry_Link": [{"SBillId": 200, "SId": 201}]}]}],
             "database": [{"contains": "DOWNSTREAM", "rows": [{"fid": 102}]},
                          {"contains": "fsoentryid", "rows": [{"fid": 7, "fsoentryid": 101}, {"fid": 7, "fsoentryid": 102}, {"fid": 8, "fsoentryid": 201}]}],
             "answers": {"ICommonService.GetSystemProfile@1": {"10": true}}}
            """;

        [Fact]
        public void UpdateSaleOrderChangingFlagsTheLinkedOrderLines()
        {
            string output = Run.PlugIn("SaleOrderChange.UpdateSaleOrderChanging", Changing);
            Assert.DoesNotContain("error", output);
            // Each change row yields the order id, line id, change row number, bill number, and
            // old and new quantities.
            Assert.Contains("\"fid\": 100, \"fentryid\": 101, \"frowno\": 1, \"fbillno\": \"SOC001\", \"fnewqty\": 8, \"foldqty\": 10, \"fallowclose\": \"A\"", output);
            // Bill 8, in org 20 with no profile answer, gets allow-close B, while bill 7 in org 10
            // gets A.
            Assert.Contains("\"fid\": 200, \"fentryid\": 201, \"frowno\": 1, \"fbillno\": \"SOC002\", \"fnewqty\": 0, \"foldqty\": 4, \"fallowclose\": \"B\"", output);
            Assert.Contains("and T_SAL_ORDERENTRY.fentryid=c.FSID\n\t\t                            ) | @ChangeFlag=\"Y\" | @FID=[7, 8]", output);
            // The line ids from the fsoentryid rows are passed twice, as before-save and
            // after-save ids, with flag N.
            Assert.Contains("@ChangeFlag=N | @FBeforeSaveID=[101, 102, 201] | @FAfterSaveID=[101, 102, 201]", output);
        }

        [Fact]
        public void UpdateSaleOrderChangingStopsAChangeBillWithoutSalesOrg()
        {
            // Removing bill 8's SaleOrgId raises SOChange001 for bill 8 only.
            string output = Run.PlugIn("SaleOrderChange.UpdateSaleOrderChanging", Changing.Replace("\"SaleOrgId\": {\"Id\": 20}, ", ""));
            Assert.Contains("error: Error SOChange001 (bill 8, index 1, row 0)", output);
            Assert.Contains("1 bill(s) stopped", output);
            // The stopped bill drops out, so only bill 7 is flagged.
            Assert.Contains("@ChangeFlag=\"Y\" | @FID=[7]", output);
        }

        [Fact]
        public void UpdateSaleOrderChangingStopsTheDeletionOfAPushedOrderLine()
        {
            string output = Run.PlugIn("SaleOrderChange.UpdateSaleOrderChanging", Changing.Replace("DOWNSTREAM", "T_SAL_DELIVERYNOTICEENTRY_LK"));
            Assert.Contains("| @FEntryID=[102]", output);
            Assert.Contains("error: Error SOChange014 (bill 7, index 0, row 1): 销售订单变更单SOC001第2行源单分录已下推，不能删除。", output);
            // Bill 7 stops, leaving only bill 8 flagged.
            Assert.Contains("@ChangeFlag=\"Y\" | @FID=[8]", output);
        }
    }
}
