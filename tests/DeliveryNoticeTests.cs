/*
 * Runs the delivery notice plug-ins for save, workflow credit, write-back and the audit, unaudit,
 * cancel and uncancel operations, and checks their printed output. The save tests share one
 * fixture whose OPTION token sets the operation option. The write-back tests share another whose
 * RULE and PLAN tokens pick the rule id and the plan control answer.
 */
using Xunit;

namespace Tests
{
    public class DeliveryNoticeTests
    {
        /// <summary>
        /// Bill 1, of sale org 10, has a Parent row linked to order entry 101 and a Standard row
        /// linked to 102. Bill 2, of org 20, has a Son row linked to 103, with its source type in
        /// upper case. The suite service answers entry 104, which no notice links.
        /// </summary>
        private const string Notices = """
            {"formId": "SAL_DELIVERYNOTICE", "entities": {"FEntity": "SAL_DELIVERYNOTICEENTRY"},
             "bills": [{"Id": 1, "SaleOrgId": {"Id": 10}, "SAL_DELIVERYNOTICEENTRY": [
                          {"Id": 11, "RowType": "Parent", "SrcType": "SAL_SaleOrder", "FEntity_Link": [{"SID": 101, "SBillID": 100}]},
                          {"Id": 12, "RowType": "Standard", "SrcType": "SAL_SaleOrder", "FEntity_Link": [{"SID": 102, "SBillID": 100}]}]},
                       {"Id": 2, "SaleOrgId": {"Id": 20}, "SAL_DELIVERYNOTICEENTRY": [
                          {"Id": 21, "RowType": "Son", "SrcType": "SAL_SALEORDER", "FEntity_Link": [{"SID": 103, "SBillID": 200}]}]}],
             "answers": {"ICommonService.GetSystemProfile": true, "ISaleService.GetOtherEntryIdOfSuite": [{"FEntryId": 104}]},
             "option": OPTION}
            """;

        [Fact]
        public void SaveStopsNoticesThatShipPartOfASuite()
        {
            string output = Run.PlugIn("DeliveryNotice.Save", Notices.Replace("OPTION", "{}"));
            // Only the Parent and Son rows go to the suite check, as entries 101 and 103 with
            // orders 100 and 200. The Standard row 102 is left out, and bill 2's upper-case source
            // type is still passed as SAL_SaleOrder.
            Assert.Contains("call ISaleService.GetOtherEntryIdOfSuite(\"SAL_SaleOrder\", [101, 103], [100, 200]) -> [{FEntryId: 104}]", output);
            // Entry 104 belongs to a shipped suite but is on no notice, so the save must end in a
            // fatal error and stop.
            Assert.Contains("error: FatalError OutStockBySuiteCheck02", output);
            Assert.Contains("operation stopped", output);
        }

        /// <summary>
        /// Either the flag or the option variable OutStockBySuiteCheckError skips the check: the
        /// suite service is never asked and bill 2 is saved.
        /// </summary>
        [Theory]
        [InlineData("""{"flags": ["OutStockBySuiteCheckError"]}""")]
        [InlineData("""{"variables": {"OutStockBySuiteCheckError": true}}""")]
        public void SaveSkipsTheSuiteCheckOnceConfirmed(string option)
        {
            string output = Run.PlugIn("DeliveryNotice.Save", Notices.Replace("OPTION", option));
            Assert.DoesNotContain("GetOtherEntryIdOfSuite", output);
            Assert.DoesNotContain("error", output);
            Assert.Contains("bill {Id: 2,", output);
        }

        [Fact]
        public void SaveLeavesOutNoticesOfAnOrgThatDoesNotShipBySuite()
        {
            // The @5 answer of GetSystemProfile is false, and the expected call shows that it is
            // the one asked for org 20.
            string output = Run.PlugIn("DeliveryNotice.Save", Notices.Replace("OPTION", "{}")
                .Replace("\"ICommonService.GetSystemProfile\": true", "\"ICommonService.GetSystemProfile\": true, \"ICommonService.GetSystemProfile@5\": false"));
            Assert.Contains("call ICommonService.GetSystemProfile(20, \"SAL_SystemParameter\", \"OutStockBySuite\", False) -> False", output);
            // With org 20 not shipping by suite, bill 2's entry 103 and order 200 drop out of the
            // check.
            Assert.Contains("GetOtherEntryIdOfSuite(\"SAL_SaleOrder\", [101], [100])", output);
        }

        [Fact]
        public void CreditForWorkflowWritesTheFirstFinanceRowOfEachNotice()
        {
            string output = Run.PlugIn("DeliveryNotice.CRECreditForWF", """
                {"formId": "SAL_DELIVERYNOTICE",
                 "bills": [{"Id": 1, "SAL_DELIVERYNOTICEFIN": [{"Id": 11}, {"Id": 12}]}, {"Id": 2, "SAL_DELIVERYNOTICEFIN": [{"Id": 21}]}],
                 "answers": {"CreditFuncs.GetOverCreditAmountAndDays@1": {"OVERCREDITAMOUNT": 500.5, "OVERCREDITDAYS": 3, "OVERAMOUNT": 20},
                             "CreditFuncs.GetOverCreditAmountAndDays@2": {"OVERCREDITAMOUNT": 0, "OVERCREDITDAYS": 7, "OVERAMOUNT": 0}}}
                """);
            // Only the first finance row of each notice gets credit values. Row 11 takes bill 1's
            // answer of 500.5, 3 and 20, row 12 stays as given, and row 21 takes bill 2's answer.
            Assert.Contains("SAL_DELIVERYNOTICEFIN {Id: 11, CreChkAmount: 500.5, CreChkDays: 3, CreChkOverAmount: 20}\n  SAL_DELIVERYNOTICEFIN {Id: 12}", output);
            Assert.Contains("SAL_DELIVERYNOTICEFIN {Id: 21, CreChkAmount: 0, CreChkDays: 7, CreChkOverAmount: 0}", output);
        }

        [Fact]
        public void ControlForWorkflowWritesTheFlagsOfEachBill()
        {
            string output = Run.PlugIn("DeliveryNotice.CreDelNoticeControlForWF", """
                {"formId": "SAL_DELIVERYNOTICE",
                 "bills": [{"Id": 1, "SAL_DELIVERYNOTICEFIN": [{"Id": 11, "CrePreBatchOver": false, "CreMonControlOver": false}]},
                           {"Id": 2, "SAL_DELIVERYNOTICEFIN": [{"Id": 21, "CrePreBatchOver": false, "CreMonControlOver": false}]}],
                 "answers": {"CreditFuncs.GetOverCreditControls@1": {"CREPREBATCHOVER": true, "CREMONCONTROLOVER": false},
                             "CreditFuncs.GetOverCreditControls@2": {"CREPREBATCHOVER": false, "CREMONCONTROLOVER": true}}}
                """);
            // The flag fields must be requested first, followed by org, customer, currency and
            // salesman.
            Assert.Contains("field keys: FCrePreBatchOver, FCreMonControlOver, FSaleOrgId, FCustomerID, FSettleCurrId, FSalesManID,", output);
            Assert.Contains("SAL_DELIVERYNOTICEFIN {Id: 11, CrePreBatchOver: True, CreMonControlOver: False}", output);
            Assert.Contains("SAL_DELIVERYNOTICEFIN {Id: 21, CrePreBatchOver: False, CreMonControlOver: True}", output);
        }

        /// <summary>
        /// Order 100's entry 101 has a delivered base quantity of 10 and four plan rows; entry 102
        /// has 3 and one plan row. The first rule carries 9 for entry 101, and the second carries 7
        /// for entry 102 from bill 2. The link table answers a base quantity of 4, the unit rate
        /// 1/2 turns base into sales-unit quantity, and the system date is 2025-06-10.
        /// </summary>
        private const string WriteBack = """
            {"formId": "SAL_DELIVERYNOTICE", "entities": {"FEntity": "SAL_DELIVERYNOTICEENTRY"},
             "bills": [{"Id": 1, "PlanRecAddress": "North", "SAL_DELIVERYNOTICEENTRY": [{"Id": 11}]},
                       {"Id": 2, "PlanRecAddress": "South", "SAL_DELIVERYNOTICEENTRY": [{"Id": 21}]}],
             "database": [{"contains": "T_SAL_DELIVERYNOTICEENTRY_LK", "rows": [{"FBaseQtyUp": 4}]}],
             "answers": {"ICommonService.GetBillTypeParamProfile": PLAN, "ITimeService.GetSystemDateTime": "2025-06-10",
                         "IUnitConvertService.GetUnitConvertRate": {"ConvertNumerator": 1, "ConvertDenominator": 2}},
             "event": {"operation": "Save",
               "source": {"formId": "SAL_SaleOrder", "entities": {"FSaleOrderEntry": "SaleOrderEntry"},
                 "bills": [{"Id": 100, "BillTypeId": {"Id": "BT1"}, "SaleOrderEntry": [
                    {"Id": 101, "BaseDeliQty": 10, "OrderEntryPlan": [
                      {"Id": 1011, "DetailLocAddress": "North", "PlanDeliveryDate": "2025-06-09", "BasePlanQty": 10, "NOTICEBASEQTY": 0},
                      {"Id": 1012, "DetailLocAddress": "North", "PlanDeliveryDate": "2025-06-01", "BasePlanQty": 6, "NOTICEBASEQTY": 2},
                      {"Id": 1013, "DetailLocAddress": "North", "PlanDeliveryDate": "2025-07-01", "BasePlanQty": 5, "NOTICEBASEQTY": 0},
                      {"Id": 1014, "DetailLocAddress": "South", "PlanDeliveryDate": "2025-06-01", "BasePlanQty": 9, "NOTICEBASEQTY": 0}]},
                    {"Id": 102, "BaseDeliQty": 3, "OrderEntryPlan": [
                      {"Id": 1021, "DetailLocAddress": "South", "PlanDeliveryDate": "2025-06-05", "BasePlanQty": 4, "NOTICEBASEQTY": 0}]}]}]},
               "rules": [{"rule": "RULE", "commitField": "FBaseDeliQty", "sourceEntity": "FSaleOrderEntry", "entity": "FEntity", "val": 9},
                         {"rule": "RULE", "commitField": "FBaseDeliQty", "sourceEntity": "FSaleOrderEntry", "sourceRow": 1, "bill": 1, "entity": "FEntity", "val": 7}]}}
            """;

        /// <summary>
        /// Entry 101's delivered 10 must become 14 by adding the linked 4. The first rule's 9 goes
        /// to due North rows by date. Row 1012, dated 06-01 with 2 already noticed, takes 4 to
        /// reach its plan of 6. Row 1011, dated 06-09, takes the other 5 of its 10. Sales-unit
        /// values are half of base: 3 and 2.5.
        /// </summary>
        [Fact]
        public void WriteBackAddsTheLinkedQuantityAndSpreadsItOverDuePlanRows()
        {
            string output = Run.PlugIn("DeliveryNotice.WriteBackNew", WriteBack.Replace("RULE", "5879ee41-2d04-4f2f-9c8d-12e3ab4b37ea").Replace("PLAN", "true"));
            Assert.Contains("SaleOrderEntry {Id: 101, BaseDeliQty: 14}", output);
            // The link query for bill 2 binds its entry 21 and source entry 102.
            Assert.Contains("| @FEntryId=21 | @FSId=102", output);
            Assert.Contains("OrderEntryPlan {Id: 1012, DetailLocAddress: \"North\", PlanDeliveryDate: \"2025-06-01\", BasePlanQty: 6, NOTICEBASEQTY: 6, NOTICEREMAINBASEQTY: 0, NOTICEQTY: 3, NOTICEREMAINQTY: 0}", output);
            // Row 1014 is due but lies at South, not bill 1's North, so it keeps notice 0 and
            // gains no remaining or sales-unit values.
            Assert.Contains("OrderEntryPlan {Id: 1014, DetailLocAddress: \"South\", PlanDeliveryDate: \"2025-06-01\", BasePlanQty: 9, NOTICEBASEQTY: 0}", output);
            Assert.Contains("OrderEntryPlan {Id: 1011, DetailLocAddress: \"North\", PlanDeliveryDate: \"2025-06-09\", BasePlanQty: 10, NOTICEBASEQTY: 5, NOTICEREMAINBASEQTY: 5, NOTICEQTY: 2.5, NOTICEREMAINQTY: 2.5}", output);
            // Row 1013, dated 07-01, is not due on 2025-06-10 and stays untouched.
            Assert.Contains("OrderEntryPlan {Id: 1013, DetailLocAddress: \"North\", PlanDeliveryDate: \"2025-07-01\", BasePlanQty: 5, NOTICEBASEQTY: 0}", output);
            // The second rule's 7 all lands on 1021, the only due South row of entry 102, though
            // its plan is 4. The remaining quantity stops at 0 rather than -3, and the sales-unit
            // quantity is 7 × 1/2 = 3.5.
            Assert.Contains("OrderEntryPlan {Id: 1021, DetailLocAddress: \"South\", PlanDeliveryDate: \"2025-06-05\", BasePlanQty: 4, NOTICEBASEQTY: 7, NOTICEREMAINBASEQTY: 0, NOTICEQTY: 3.5, NOTICEREMAINQTY: 0}", output);
        }

        [Fact]
        public void WriteBackOfAnotherRuleWithoutPlanControlLeavesTheOrder()
        {
            // With another rule id and plan control off, the delivered quantity must stay 10, the
            // link table is not read, and no plan row gets notice quantities.
            string output = Run.PlugIn("DeliveryNotice.WriteBackNew", WriteBack.Replace("RULE", "another-rule").Replace("PLAN", "false"));
            Assert.Contains("SaleOrderEntry {Id: 101, BaseDeliQty: 10}", output);
            Assert.DoesNotContain("T_SAL_DELIVERYNOTICEENTRY_LK", output);
            Assert.DoesNotContain("NOTICEQTY:", output);
        }

        /// <summary>
        /// Each operation must request its own field keys; only the audit also adds a customer
        /// freeze validator on CustomerID_Id that always runs.
        /// </summary>
        [Theory]
        [InlineData("DeliveryNotice.Audit", "field keys: FCustomerID, FPlanRecAddress\nvalidator FreezeCustValidator billHeadOrm=\"SAL_DELIVERYNOTICE\" freezeType=\"DeliveryNotice\" custId=\"CustomerID_Id\" AlwaysValidate=True")]
        [InlineData("DeliveryNotice.UnAudit", "field keys: FPlanRecAddress\n")]
        [InlineData("DeliveryNotice.Cancel", "field keys: FMaterialID\n")]
        [InlineData("DeliveryNotice.UnCancel", "field keys: FMaterialID\n")]
        public void OperationsAskForTheirFieldKeys(string plugIn, string expected)
        {
            // The bills carry only ids; these checks look at the requested field keys and
            // validators, not at bill values.
            string output = Run.PlugIn(plugIn, """{"formId": "SAL_DELIVERYNOTICE", "bills": [{"Id": 1}, {"Id": 2}]}""");
            Assert.Contains(expected, output);
        }
    }
}
