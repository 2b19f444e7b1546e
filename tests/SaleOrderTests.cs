/*
 * Drives each sales order operation plug-in through Run.PlugIn with a JSON scenario and checks
 * substrings of the text it returns, such as the SQL sent, the service calls, the bills as saved,
 * the validators added and the errors raised. A scenario holds the bills, canned answers for
 * service calls under "answers", and canned rows under "database", each tied to a "contains"
 * string. Orders is a fragment that the tests wrap in braces and may extend with more keys. Plans
 * is a whole document whose LEFT placeholder becomes the database remaining amount of advance YS2.
 */
using Xunit;

namespace Tests
{
    public class SaleOrderTests
    {
        /// <summary>
        /// Two orders of sales org 10: SO001 has entry 11 unlocked and entry 12 (Seq 2) locked, and
        /// SO002 has unlocked entry 21. So closing with locks released unlocks ids 11, 12 and 21,
        /// and closing with locks kept stops on SO001 row 2 alone.
        /// </summary>
        private const string Orders = """
            "formId": "SAL_SaleOrder",
            "bills": [{"Id": 1, "BillNo": "SO001", "SaleOrgId": {"Id": 10}, "CustId": {"Id": 7}, "SaleOrderEntry": [
                         {"Id": 11, "Seq": 1, "FLOCKFLAG": false, "DeliveryStatus": "A"}, {"Id": 12, "Seq": 2, "FLOCKFLAG": true, "DeliveryStatus": "B"}]},
                      {"Id": 2, "BillNo": "SO002", "SaleOrgId": {"Id": 10}, "CustId": {"Id": 8}, "SaleOrderEntry": [{"Id": 21, "Seq": 1, "FLOCKFLAG": false, "DeliveryStatus": "A"}]}]
            """;

        [Fact]
        public void AuditRegistersTheFrozenCustomerCheck()
        {
            // Audit is expected to report the FSysPrice and FCustId fields and a
            // FreezeCustValidator that reads the customer from CustId_Id and has AlwaysValidate
            // set.
            string output = Run.PlugIn("SaleOrder.Audit", "{" + Orders + "}");
            Assert.Contains("FSysPrice, FCustId\n", output);
            Assert.Contains("validator FreezeCustValidator billHeadOrm=\"SaleOrder\" freezeType=\"SaleOrder\" custId=\"CustId_Id\" AlwaysValidate=True", output);
        }

        [Fact]
        public void BillCloseClosesEveryOrderAndUnlocksItsEntriesWhenLocksAreReleased()
        {
            // The true answer to the system profile call lets the close go ahead without any
            // validator. Each order gets ManualClose True, entry 12 moves from status B to C, and
            // one unlock call covers every entry, the unlocked ones included.
            string output = Run.PlugIn("SaleOrder.BillClose", "{" + Orders + """
                , "operation": "YLBillClose", "answers": {"ICommonService.GetSystemProfile@1": true}}
                """);
            Assert.DoesNotContain("validator", output);
            Assert.Contains("bill {Id: 2, BillNo: \"SO002\", SaleOrgId: {Id: 10}, SaleOrgId_Id: 10, CustId: {Id: 8}, CustId_Id: 8, ManualClose: True}", output);
            Assert.Contains("SaleOrderEntry {Id: 12, Seq: 2, FLOCKFLAG: True, DeliveryStatus: \"C\"}", output);
            Assert.Contains("call ISaleService.UnLockDataByEntryIds([11, 12, 21])", output);
        }

        [Fact]
        public void BillCloseStopsOnLockedEntriesWhenLocksAreKept()
        {
            // No profile answer is given here, so the locked entry 12 of SO001 raises the
            // interaction exception keyed SO001~|~ plus its row, and no order reaches ManualClose
            // True.
            string output = Run.PlugIn("SaleOrder.BillClose", "{" + Orders + """, "operation": "YLBillClose"}""");
            Assert.Contains("exception KDInteractionException: SaleOrderReserveLockCheckError BOS_K3Displayer: 销售订单已锁库，不允许执行整单关闭操作，请先解锁！ [\"SO001~|~第2行\"]", output);
            Assert.DoesNotContain("ManualClose: True", output);
        }

        [Theory]
        [InlineData("[]", "exception KDInteractionException: SaleOrderReserveLockCheckError BOS_K3Displayer: 整单关闭将会删除预留关系，是否继续？ [\"SO002~|~已存在\"]")]
        [InlineData("[\"SaleOrderReserveLockCheckError\"]", "call ISaleService.UnLockDataByEntryIds([11, 12, 21])")]
        public void BillCloseAsksBeforeDroppingReservationsUnlessAnswered(string flags, string expected)
        {
            // The ORDERID 2 row under T_PLN_RESERVELINK marks SO002 as reserved. With no flags the
            // plug-in raises the confirmation exception for SO002. Once the flag
            // SaleOrderReserveLockCheckError is present it goes on to unlock 11, 12 and 21.
            string output = Run.PlugIn("SaleOrder.BillClose", "{" + Orders + """
                , "operation": "YLBillClose", "option": {"flags": FLAGS},
                "answers": {"ICommonService.GetSystemProfile": true}, "database": [{"contains": "T_PLN_RESERVELINK", "rows": [{"ORDERID": 2}]}]}
                """.Replace("FLAGS", flags));
            Assert.Contains(expected, output);
        }

        [Fact]
        public void BillUnCloseReopensOrdersWithAnOpenEntryAndRebuildsDeliveryStatus()
        {
            // Delivery status is rebuilt per entry from MrpCloseStatus and BaseStockOutQty: A with
            // 0 gives A (entry 11), A with 3 gives B (entry 12), and B gives C (entry 13). SO001
            // and SO002 each hold an A entry and are reopened. Every entry of SO003 is B, so it
            // gets error SaleOrder100 for bill 3 at index 2 and keeps ManualClose.
            string output = Run.PlugIn("SaleOrder.BillUnClose", """
                {"bills": [{"Id": 1, "BillNo": "SO001", "ManualClose": true, "SaleOrderEntry": [
                             {"Id": 11, "MrpCloseStatus": "A", "BaseStockOutQty": 0}, {"Id": 12, "MrpCloseStatus": "A", "BaseStockOutQty": 3},
                             {"Id": 13, "MrpCloseStatus": "B", "BaseStockOutQty": 5}]},
                           {"Id": 2, "BillNo": "SO002", "ManualClose": true, "SaleOrderEntry": [{"Id": 21, "MrpCloseStatus": "A", "BaseStockOutQty": 0}]},
                           {"Id": 3, "BillNo": "SO003", "ManualClose": true, "SaleOrderEntry": [{"Id": 31, "MrpCloseStatus": "B", "BaseStockOutQty": 2}]}]}
                """);
            Assert.Contains("bill {Id: 1, BillNo: \"SO001\", ManualClose: False}", output);
            Assert.Contains("bill {Id: 2, BillNo: \"SO002\", ManualClose: False}", output);
            Assert.Contains("{Id: 11, MrpCloseStatus: \"A\", BaseStockOutQty: 0, DeliveryStatus: \"A\"}", output);
            Assert.Contains("{Id: 12, MrpCloseStatus: \"A\", BaseStockOutQty: 3, DeliveryStatus: \"B\"}", output);
            Assert.Contains("{Id: 13, MrpCloseStatus: \"B\", BaseStockOutQty: 5, DeliveryStatus: \"C\"}", output);
            Assert.Contains("error: Error SaleOrder100 (bill 3, index 2, row 0): 销售订单【SO003】所有明细行已业务关闭", output);
            Assert.DoesNotContain("SO003\", ManualClose: False", output);
        }

        [Fact]
        public void CreCheckForWFFillsTheCreditFiguresOfEachOrder()
        {
            // The answer with suffix @1 fills the finance row of the first order and @2 that of
            // the second. OVERCREDITAMOUNT, OVERCREDITDAYS and OVERAMOUNT land in CreChkAmount,
            // CreChkDays and CreChkOverAmount.
            string output = Run.PlugIn("SaleOrder.CRECheckForWF", """
                {"bills": [{"Id": 1, "SaleOrderFinance": [{"Id": 1}]}, {"Id": 2, "SaleOrderFinance": [{"Id": 2}]}],
                 "answers": {"CreditFuncs.GetOverCreditAmountAndDays@1": {"OVERCREDITAMOUNT": 500, "OVERCREDITDAYS": 3, "OVERAMOUNT": 120},
                             "CreditFuncs.GetOverCreditAmountAndDays@2": {"OVERCREDITAMOUNT": 0, "OVERCREDITDAYS": 0, "OVERAMOUNT": 0}}}
                """);
            Assert.Contains("SaleOrderFinance {Id: 1, CreChkAmount: 500, CreChkDays: 3, CreChkOverAmount: 120}", output);
            Assert.Contains("SaleOrderFinance {Id: 2, CreChkAmount: 0, CreChkDays: 0, CreChkOverAmount: 0}", output);
        }

        [Fact]
        public void DeleteRemovesTheReceiptLinksOfLinkedOrdersOnly()
        {
            // Only bill 1 has link rows (entries 501 and 502). Its links are deleted, and the
            // totals of 501 and 502 are summed again from the links left; the double space after
            // WHERE is part of the expected text. Bill 2 is only queried, and no SQL statement may
            // directly follow its SELECT.
            string output = Run.PlugIn("SaleOrder.Delete", """
                {"bills": [{"Id": 1}, {"Id": 2}], "database": [{"contains": "FASSBILLID=1", "rows": [{"FENTRYID": 501}, {"FENTRYID": 502}]}]}
                """);
            Assert.Contains("sql DELETE T_AR_ASSSALESORDER WHERE  FASSBILLID=1\n", output);
            Assert.Contains("SET FASSTOTALAMOUNTFOR =(SELECT isnull(sum(FASSAMOUNTFOR),0) FROM T_AR_ASSSALESORDER T2 WHERE T1.FENTRYID=T2.FENTRYID )  WHERE FENTRYID IN (501,502)", output);
            Assert.Contains("sql SELECT FENTRYID FROM T_AR_ASSSALESORDER WHERE FASSBILLID=2\n", output);
            Assert.DoesNotContain("FASSBILLID=2\nsql", output);
        }

        [Fact]
        public void MrpCloseClosesTheDeliveryOfEveryEntry()
        {
            // Every entry ends with DeliveryStatus C, whatever its lock flag or earlier status.
            string output = Run.PlugIn("SaleOrder.MRPClose", "{" + Orders + "}");
            Assert.Contains("{Id: 11, Seq: 1, FLOCKFLAG: False, DeliveryStatus: \"C\"}", output);
            Assert.Contains("{Id: 21, Seq: 1, FLOCKFLAG: False, DeliveryStatus: \"C\"}", output);
        }

        [Fact]
        public void MrpUnCloseRebuildsTheDeliveryStatusOfEveryEntryInTheDatabase()
        {
            // The rebuild runs as one SQL statement over entry ids 11, 12 and 21. The asserted
            // branch maps MRP status A with zero stock-out quantity to A.
            string output = Run.PlugIn("SaleOrder.MRPUnClose", "{" + Orders + "}");
            Assert.Contains("when e.FMRPCLOSESTATUS = 'A' and r.FBaseStockOutQty =0 then 'A'", output);
            Assert.Contains("where p.fentryid in (11,12,21)", output);
        }

        [Fact]
        public void UnAuditRefusesChangingOrdersAndOrdersWithReceipts()
        {
            string output = Run.PlugIn("SaleOrder.UnAudit", """
                {"operation": "UnAudit", "bills": [{"Id": 1, "BillNo": "SO001", "SaleOrderEntry": [{"Id": 11, "ChangeFlag": "N"}, {"Id": 12, "ChangeFlag": "I"}]},
                           {"Id": 2, "BillNo": "SO002", "SaleOrderEntry": [{"Id": 21, "ChangeFlag": "C"}]},
                           {"Id": 3, "BillNo": "SO003", "SaleOrderEntry": [{"Id": 31, "ChangeFlag": "N"}]}],
                 "database": [{"contains": "T_SAL_XORDER", "rows": [{"FBILLNO": "X1"}, {"FBILLNO": "X2"}]},
                              {"contains": "T_AR_RECEIVEBILL", "rows": [{"FBILLNO": "SK1", "FSALEORDERID": 3}, {"FBILLNO": "SK1", "FSALEORDERID": 3}, {"FBILLNO": "SK2", "FSALEORDERID": 3}, {"FBILLNO": "SK1", "FSALEORDERID": 1}]}]}
                """);
            Assert.Contains("validator UnAuditValidator", output);
            Assert.Contains("error: Error SaleOrderChangingUnAudit (bill 1, index 0, row 0): 销售订单【SO001】正在变更中", output);
            Assert.Contains("error: Error SaleOrderChangingUnAudit (bill 2, index 1, row 0): 销售订单【SO002】存在下游变更单【X1,X2】", output);
            Assert.Contains("WHERE A.FPKIDX = 2\n", output);
            Assert.DoesNotContain("FPKIDX = 1", output);
            Assert.Contains("WHERE B.FSALEORDERID IN (1,2,3)", output);
            // Bill 3 has receipt rows SK1, SK1 and SK2 yet exactly two errors, so the repeated SK1
            // row yields one error only.
            Assert.Equal(2, output.Split("Error SaleOrder100 (bill 3, index 2, row 0)").Length - 1);
            Assert.Contains("收款单SK1相关联", output);
            Assert.Contains("收款单SK2相关联", output);
            // Bill 1 gets a receipt error for SK1 besides its changing error.
            Assert.Contains("Error SaleOrder100 (bill 1, index 0, row 0): 销售订单与收款单SK1相关联", output);
        }

        /// <summary>
        /// Bill 1 (AccountTimeJudge 2) has a second plan row due earlier than the first, while 60 +
        /// 40 matches its 100. Bill 2 (AccountTimeJudge 1) has the same order of due dates but 60 +
        /// 30 = 90 against 100. Bill 3 balances -80 against -80 and links two receipts of 20 to
        /// advance entry 502 (YS2) with RemainAmount 50.
        /// </summary>
        private const string Plans = """
            {"bills": [{"Id": 1, "BillNo": "SO001", "SaleOrderFinance": [{"Id": 1, "BillAllAmount": 100, "RecConditionId": {"Id": 5, "AccountTimeJudge": 2, "RECMETHOD": 1}}],
                        "SaleOrderEntry": [{"Id": 11, "SettleOrgId": {"Id": 10}, "AllAmount": 100}],
                        "SaleOrderPlan": [{"Id": 101, "MustDate": "2024-01-10", "RecAdvanceAmount": 60, "SAL_ORDERPLANENTRY": []},
                                          {"Id": 102, "MustDate": "2024-01-05", "RecAdvanceAmount": 40, "SAL_ORDERPLANENTRY": []}]},
                       {"Id": 2, "BillNo": "SO002", "SaleOrderFinance": [{"Id": 2, "BillAllAmount": 100, "RecConditionId": {"Id": 6, "AccountTimeJudge": 1, "RECMETHOD": 1}}],
                        "SaleOrderEntry": [{"Id": 21, "SettleOrgId": {"Id": 10}, "AllAmount": 100}],
                        "SaleOrderPlan": [{"Id": 201, "MustDate": "2024-01-10", "RecAdvanceAmount": 60, "SAL_ORDERPLANENTRY": []},
                                          {"Id": 202, "MustDate": "2024-01-05", "RecAdvanceAmount": 30, "SAL_ORDERPLANENTRY": []}]},
                       {"Id": 3, "BillNo": "SO003", "SaleOrderFinance": [{"Id": 3, "BillAllAmount": -80, "RecConditionId": {"Id": 5, "AccountTimeJudge": 2, "RECMETHOD": 1}}],
                        "SaleOrderEntry": [{"Id": 31, "SettleOrgId": {"Id": 10}, "AllAmount": 80}],
                        "SaleOrderPlan": [{"Id": 301, "MustDate": "2024-01-01", "RecAdvanceAmount": -80, "SAL_ORDERPLANENTRY": [
                                            {"Id": 3001, "ADVANCEENTRYID": 502, "AdvanceNo": "YS2", "ActRecAmount": 20, "RemainAmount": 50, "SettleOrgId": {"Id": 10}},
                                            {"Id": 3002, "ADVANCEENTRYID": 502, "AdvanceNo": "YS2", "ActRecAmount": 20, "RemainAmount": 50, "SettleOrgId": {"Id": 10}}]}]}],
             "database": [{"contains": "FREMAINAMOUNT", "rows": [{"FREMAINAMOUNT": LEFT, "FSEQ": 1, "FBILLNO": "YS2"}]},
                          {"contains": "FROM T_AR_ASSSALESORDER WHERE FASSBILLID=3", "rows": [{"FENTRYID": 499}]}]}
            """;

        [Fact]
        public void UnCancelChecksTheReceiptPlanAndRelinksTheAdvancesOfTheOthers()
        {
            // With 10 left, only the due-date error of bill 1 and the total error of bill 2 come
            // up, so bill 2's earlier second due date raises nothing under AccountTimeJudge 1.
            // Bill 3's old link to entry 499 is deleted, the two receipts of 20 are inserted as
            // one link of 40 to entry 502, and the total of 502 is then recomputed.
            string output = Run.PlugIn("SaleOrder.UnCancel", Plans.Replace("LEFT", "10"));
            Assert.Contains("error: Error SaleOrder007 (bill , index 0, row 0): 整单收款计划分录行2，到期日的值必须大于等于上一行分录行到期日。", output);
            Assert.Contains("error: Error SaleOrder009 (bill , index 1, row 0): 整单收款计划应收金额合计不等于整单价税合计", output);
            Assert.Equal(2, output.Split("error:").Length - 1);
            Assert.Contains("sql DELETE T_AR_ASSSALESORDER WHERE FENTRYID in (499) AND FASSBILLID=3\n", output);
            Assert.Contains("VALUES(502,", output);
            Assert.Contains(",'SO003',3,40);", output);
            Assert.Contains("WHERE FENTRYID IN (502)", output);
        }

        [Fact]
        public void UnCancelRefusesAdvancesUsedBeyondWhatIsLeft()
        {
            // With RemainAmount 30 the two receipts total 40 and exceed it, so SaleOrder008 stops
            // bill 3 and the text FREMAINAMOUNT,FSEQ,'YS2' does not appear. With RemainAmount 50
            // that check passes, but the database remaining amount of -5 raises SaleOrder009
            // instead.
            string output = Run.PlugIn("SaleOrder.UnCancel", Plans.Replace("LEFT", "-5").Replace("\"RemainAmount\": 50", "\"RemainAmount\": 30"));
            Assert.Contains("error: Error SaleOrder008 (bill , index 2, row 0): 整单收款计划分录行1，关联的预收单号YS2,实收金额大于未关联金额", output);
            Assert.DoesNotContain("FREMAINAMOUNT,FSEQ,'YS2'", output);
            output = Run.PlugIn("SaleOrder.UnCancel", Plans.Replace("LEFT", "-5"));
            Assert.Contains("error: Error SaleOrder009 (bill , index 2, row 0): 整单收款计划关联的预收单号YS2,分录1,实收金额大于未关联金额", output);
        }

        [Fact]
        public void SubmitValidatorFlagsEachUnbalancedBuyRowOnce()
        {
            // Bill 1 is listed twice but queried once, as FID IN (1,2) shows. The two unbalanced
            // plan rows of bill 2 (Seq 2 and 3) each give one SaleOrder119 error, and one bill is
            // counted as stopped.
            string output = Run.PlugIn("SaleOrder.SubmitValidator", """
                {"bills": [{"Id": 1}, {"Id": 2}, {"Id": 1}], "database": [{"contains": "T_SAL_ORDERPLAN", "rows": [{"FSEQ": 2, "FID": 2}, {"FSEQ": 3, "FID": 2}]}]}
                """);
            Assert.Contains("GROUP BY B.FID,B.FSEQ) B ON A.FID=B.FID AND A.FSEQ=B.FSEQ WHERE B.FRECADVANCEAMOUNT<>B.FRECAMOUNT AND A.FID IN (1,2) AND A.FCONTROLSEND='BUY'", output);
            Assert.Contains("error: Error SaleOrder119 (bill 2, index 1, row 0): 截止到第2行", output);
            Assert.Contains("error: Error SaleOrder119 (bill 2, index 1, row 0): 截止到第3行", output);
            Assert.Contains("1 bill(s) stopped", output);
        }

        [Fact]
        public void SaleLimitPriceCtrlValidatorRaisesNothing()
        {
            // The validator is registered but raises no error on the Orders fixture.
            string output = Run.PlugIn("SaleOrder.SaleLimitPriceCtrlValidator", "{" + Orders + "}");
            Assert.Contains("validator SaleLimitPriceCtrlValidator", output);
            Assert.DoesNotContain("error", output);
        }
    }
}
