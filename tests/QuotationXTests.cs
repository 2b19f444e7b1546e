/*
 * Drives the QuotationX plug-ins for Audit, Delete and Save through Run.PlugIn. Each test gives a
 * JSON document of bills, context and canned service answers, then checks the text trace the
 * runner writes: service calls, SQL with its parameters, options and exceptions. The assertions
 * match exact fragments of that trace. A change in the runner's wording, parameter order or
 * separators therefore breaks them even when the behaviour is unchanged.
 */
using Xunit;

namespace Tests
{
    public class QuotationXTests
    {
        [Fact]
        public void AuditAppliesTheChangeToTheQuotationWhereTheOrgMakesItEffective()
        {
            // Bill 1 is in sales org 10 and bill 2 in org 20. The first Load answer maps change
            // bill 1 to quotation 100 through PKIDX, and the second returns that quotation with
            // two entries.
            string output = Run.PlugIn("QuotationX.Audit", """
                {"context": {"UserId": 7}, "bills": [{"Id": 1, "BillNo": "XQ001", "SaleOrgId": {"Id": 10}}, {"Id": 2, "BillNo": "XQ002", "SaleOrgId": {"Id": 20}}],
                 "answers": {"ICommonService.GetSystemProfile@1": true, "IViewService.Load@1": [{"Id": 1, "PKIDX": 100}],
                             "IViewService.Load@2": [{"Id": 100, "SAL_QUOTATIONENTRY": [{"Id": 1001}, {"Id": 1002}]}],
                             "ITimeService.GetSystemDateTime": "2024-05-01T10:00:00", "ISaveService.Save": {"IsSuccess": true}}}
                """);
            Assert.Contains("call QuotationChangeHandler.UpdateChangeFlagToChangedWhenActive(100)", output);
            Assert.Contains("option IsOrderChange = True", output);
            Assert.Contains("call ISaveService.Save(Kingdee.BOS.Core.Metadata.BusinessInfo, [{Id: 100}]", output);
            // The activation update takes its date from the time service answer and its user from
            // context UserId 7, and it lists only change bill 1.
            Assert.Contains("| @ActiveDate=2024-05-01 10:00:00 | @ActiverId=7 | @FIDs=[1]", output);
            Assert.Contains("call ICommonService.SaveOrderChangeVersionData([{Type: \"B\", Data: {Id: 100}}], False)", output);
            Assert.Contains("的销售报价变更单，生效成功！", output);
            // Only one profile answer is true, so bill 2 in org 20 must never have its quotation
            // loaded.
            Assert.DoesNotContain("IViewService.Load([2])", output);
        }

        [Fact]
        public void AuditFailsWithTheReasonsOfTheQuotationsFailedSave()
        {
            string output = Run.PlugIn("QuotationX.Audit", """
                {"bills": [{"Id": 1, "BillNo": "XQ001", "SaleOrgId": {"Id": 10}}],
                 "answers": {"ICommonService.GetSystemProfile@1": true, "IViewService.Load@1": [{"Id": 1, "PKIDX": 100}], "IViewService.Load@2": [{"Id": 100, "SAL_QUOTATIONENTRY": [{"Id": 1001}]}],
                             "ISaveService.Save": {"IsSuccess": false, "ValidationErrors": [{"Message": "Price below floor"}, {"Message": "Customer frozen"}],
                                                   "OperateResult": [{"Message": "Save refused"}]}}}
                """);
            // The failure message lists each validation error and then each operate-result
            // message, every one ending in CRLF. Here two validation messages and one operate
            // message give three lines in that order.
            Assert.Contains("exception KDInteractionException:  : 销售报价单变更失败。失败原因：\r\nPrice below floor\r\nCustomer frozen\r\nSave refused\r\n", output);
            // A failed save must stop before any version data is written.
            Assert.DoesNotContain("SaveOrderChangeVersionData", output);
        }

        [Fact]
        public void DeleteResetsTheQuotationLinesAndHeadByVersion()
        {
            string output = Run.PlugIn("QuotationX.Delete", """
                {"bills": [{"Id": 1, "PKIDX": 100, "VersionNo": "002", "SAL_QUOTATIONENTRY": [{"Id": 11, "PKIdX": 1001}, {"Id": 12, "PKIdX": 1002}]},
                           {"Id": 2, "PKIDX": 200, "VersionNo": "001", "SAL_QUOTATIONENTRY": [{"Id": 21, "PKIdX": 2001}]}]}
                """);
            // The entry ids written are the entries' PKIdX values, 1001 and 1002, not their own
            // ids 11 and 12.
            Assert.Contains("| @ChangeFlag=\"Changed\" | @FEntryID=[1001, 1002]\n", output);
            Assert.Contains("SET FCHANGESTATUS = @ChangeStatus WHERE FID = @FID | @ChangeStatus=\"Initialized\" | @FID=200\n", output);
            // Bill 1 at version 002 yields one pair, while bill 2 at version 001 also yields a 000
            // pair for quotation 200.
            Assert.Contains("[[\"100\", \"002\"], [\"200\", \"001\"], [\"200\", \"000\"]]", output);
        }

        [Fact]
        public void SaveMarksEachQuotationAsChangingAndStoresTheOriginalOnTheFirstSaveOnly()
        {
            // Bill 1 is new, while bill 2 is marked as read from the database, and that mark
            // decides whether the original quotation is stored.
            string output = Run.PlugIn("QuotationX.Save", """
                {"bills": [{"Id": 1, "DocumentStatus": "A", "PKIDX": 100, "SAL_QUOTATIONENTRY": [{"Id": 11, "PKIdX": 1001}, {"Id": 12, "PKIdX": 1002}]},
                           {"Id": 2, "$fromDatabase": true, "DocumentStatus": "A", "PKIDX": 200, "SAL_QUOTATIONENTRY": [{"Id": 21, "PKIdX": 2001}]}],
                 "answers": {"IViewService.Load@1": [{"Id": 100, "VersionNo": "000"}], "IViewService.Load@2": [{"Id": 200, "VersionNo": "000"}]}}
                """);
            Assert.Contains("| @ChangeFlag=\"Changing\" | @FEntryID=[1001, 1002]\n", output);
            Assert.Contains("| @ChangeStatus=\"Changing\" | @FID=100\n", output);
            Assert.Contains("| @ChangeFlag=\"Changing\" | @FEntryID=[2001]\n", output);
            Assert.Contains("| @ChangeStatus=\"Changing\" | @FID=200\n", output);
            // Bill 1 stores a type C snapshot with cleared status and reason plus the loaded
            // version record, with the flag True. Bill 2 stores only the version record, with
            // False.
            Assert.Contains("SaveOrderChangeVersionData([{Type: \"C\", Data: {Id: 100, VersionNo: \"000\", ChangeStatus: \"\", ChangeReason: \"\"}}, {Type: \"\", Data: {Id: 100, VersionNo: \"000\"}}], True)", output);
            Assert.Contains("SaveOrderChangeVersionData([{Type: \"\", Data: {Id: 200, VersionNo: \"000\"}}], False)", output);
        }
    }
}
