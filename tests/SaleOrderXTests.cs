/*
 * Runs the sales order change plug-ins through Run.PlugIn. Audit carries an effective change back
 * onto its sales order, and Delete resets the linked order lines and removes stored versions.
 */
using Xunit;

namespace Tests
{
    public class SaleOrderXTests
    {
        [Fact]
        public void AuditAppliesTheChangeToTheOrderWhereTheOrgMakesItEffective()
        {
            // Only X001 of org 10 takes effect: X002 of org 20 yields no message and its id is
            // never loaded. Change 1 points at order 100 and lists "1001,,1002", which becomes
            // [1001, 1002] with the empty item dropped. Order 100 was closed (B) but still has
            // open entry 1001, so it is saved open with its closer and date cleared. Attachment
            // 900 of change entry 11 (PKIDX 1001) is copied with Id 0 onto order entry 1001, and
            // FActiverId takes UserId 7 from the context.
            string output = Run.PlugIn("SaleOrderX.Audit", """
                {"context": {"UserId": 7}, "bills": [{"Id": 1, "BillNo": "X001", "SaleOrgId": {"Id": 10}}, {"Id": 2, "BillNo": "X002", "SaleOrgId": {"Id": 20}}],
                 "answers": {"ICommonService.GetSystemProfile@1": true, "ICommonService.GetSystemProfile@2": true, "ICommonService.GetSystemProfile@4": true,
                             "IViewService.Load@1": [{"Id": 1, "PKIDX": 100, "FFormId": "SAL_XORDER", "SaleOrderFinance": [{"Id": 1, "PARTOFENTRYIDS": "1001,,1002"}],
                                                      "SaleOrderEntry": [{"Id": 11, "PKIDX": 1001}]}],
                             "IViewService.Load@2": [{"Id": 100, "FFormId": "SAL_SaleOrder", "CloseStatus": "B", "SaleOrderEntry": [
                                                      {"Id": 1001, "MrpCloseStatus": "A", "OrderEntryPlan": []}, {"Id": 1002, "MrpCloseStatus": "B", "OrderEntryPlan": []}]}],
                             "ISaveService.Save": {"IsSuccess": true}, "BusinessDataServiceHelper.Save": {"IsSuccess": true},
                             "BusinessDataServiceHelper.Load": [{"Id": 900, "EntryInterID": 11, "BillType": "SAL_XORDER", "InterID": 1}]},
                 "database": [{"contains": "T_BAS_Attachment", "rows": [{"FId": 900}]}, {"contains": "T_SAL_ORDERENTRY T1", "rows": [{"FENTRYID": 1001}, {"FENTRYID": 1002}]}]}
                """);
            Assert.Contains("call XSaleOrderCommon.SetNewDataFromOriginalData(100, 1, True, [1001, 1002])", output);
            Assert.Contains("call ISaveService.Save(Kingdee.BOS.Core.Metadata.BusinessInfo, [{Id: 100, FFormId: \"SAL_SaleOrder\", CloseStatus: \"A\", CloserId_Id: 0, CloseDate: null}]", output);
            Assert.Contains("call BusinessDataServiceHelper.Save(\"BOS_Attachment\", [{Id: 0, EntryInterID: 1001, BillType: \"SAL_SaleOrder\", InterID: 100}])", output);
            Assert.Contains("call ICreditService.ReBuildCreditTrackBySOBill(100, [1001, 1002])", output);
            Assert.Contains("sql UPDATE T_SAL_XORDERFIN SET FIsActive='B'", output);
            Assert.Contains(",FActiverId=7 WHERE FID IN (1)", output);
            Assert.Contains("call ICommonService.SaveOrderChangeVersionData(", output);
            Assert.Contains("result:   False 单据编号为”X001“的销售订单新变更单，生效成功！", output);
            Assert.DoesNotContain("X002“", output);
            Assert.DoesNotContain("IViewService.Load([2])", output);
        }

        [Fact]
        public void DeleteResetsTheOrderLinesByVersionAndDropsTheSavedVersions()
        {
            // Entries with PKIdX 0 are left out. Bill 1 at version 002 marks 1001 and 1002
            // cInChanging, and bill 2 at version 001 marks 2001 Unknown. The version pairs deleted
            // are 100/002 and, for bill 2, both 200/001 and 200/000.
            string output = Run.PlugIn("SaleOrderX.Delete", """
                {"bills": [{"Id": 1, "PKIDX": 100, "VersionNo": "002", "SaleOrderEntry": [{"Id": 11, "PKIdX": 1001}, {"Id": 12, "PKIdX": 1002}, {"Id": 13, "PKIdX": 0}]},
                           {"Id": 2, "PKIDX": 200, "VersionNo": "001", "SaleOrderEntry": [{"Id": 21, "PKIdX": 2001}]}]}
                """);
            Assert.Contains("| @ChangeFlag=\"cInChanging\" | @FEntryID=[1001, 1002]\n", output);
            Assert.Contains("| @ChangeFlag=\"Unknown\" | @FEntryID=[2001]\n", output);
            Assert.Contains("batch delete T_SCM_BILLCHANGEVERSIONS where f1=FOldFId and f2=FVersion [[\"100\", \"002\"], [\"200\", \"001\"], [\"200\", \"000\"]]", output);
        }
    }
}
