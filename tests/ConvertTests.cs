/*
 * Runs conversions into sales orders, purchase orders, order changes and internal outbound and
 * return bills, plus the push validation for sales orders, and checks the printed bills, calls,
 * queries and exceptions. Two conversions are expected to leave their input untouched. The others
 * fill currency and rate, units, tax, orgs, business types, contacts and payment plans from
 * answered service calls and database rows. NeedApplications is a whole input shared by two tests
 * that differ only in bill 2's material.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>Bill conversions to sales orders, purchase orders and order changes, and the internal ones.</summary>
    public class ConvertTests
    {
        [Theory]
        [InlineData("ConsignToReturnStock")]
        [InlineData("DeliveryNoticeToTransferInRuleService")]
        public void ConversionsWithoutOverridesLeaveTheBills(string plugIn)
        {
            // The whole output must equal the echoed filter, source rows and bills, so any change
            // to them fails the test.
            string output = Run.PlugIn(plugIn, """
                {"bills": [{"Id": 1, "FEntity": [{"Id": 11}, {"Id": 12}]}, {"Id": 2, "FEntity": [{"Id": 21}]}],
                 "event": {"filter": "FDocumentStatus = 'C'", "sourceData": [{"FID": 100}, {"FID": 200}]}}
                """);
            Assert.Equal("filter: FilterPolicySQL=\"FDocumentStatus = 'C'\"\nsource row: {FID: 100}\nsource row: {FID: 200}\nbill {Id: 1}\n  FEntity {Id: 11}\n  FEntity {Id: 12}\nbill {Id: 2}\n  FEntity {Id: 21}\n", output);
        }

        [Theory]
        [InlineData("IosConvertToOutStock", "SAL_OUTSTOCKFIN", "SettleOrgID_Id", "ExchangeTypeID_Id")]
        [InlineData("IosConvertToReturnStock", "SAL_RETURNSTOCKFIN", "SettleOrgId_Id", "ExchangeTypeId_Id")]
        public void InternalConversionsTakeCurrencyAndRateOfTheSettleOrg(string plugIn, string finance, string settleOrg, string exchangeType)
        {
            // FIN and ORG are replaced by each plug-in's own finance entity and settle-org
            // property name. Every bill starts with rate 9.
            string output = Run.PlugIn(plugIn, """
                {"bills": [{"Id": 1, "Date": "2024-05-01", "FIN": [{"ORG": 3, "SettleCurrId_Id": 2, "ExchangeRate": 9}]},
                           {"Id": 2, "Date": "2024-05-02", "FIN": [{"ORG": 4, "SettleCurrId_Id": 1, "ExchangeRate": 9}]},
                           {"Id": 3, "Date": "2024-05-03", "FIN": [{"ORG": 0, "SettleCurrId_Id": 0, "ExchangeRate": 9}]}],
                 "answers": {"ICommonService.GetDefCurrencyAndExchangeTypeByBizOrgID": {"FCyForID": 1, "FRateType": 4},
                             "ICommonService.GetExchangeRateAndDecimal": {"Key": 6.45678, "Value": 4}}}
                """.Replace("FIN", finance).Replace("ORG", settleOrg));
            // Bill 1 has settle org 3 and settles in currency 2. The org's defaults give local
            // currency 1 and exchange type 4, and the rate call for 2 against 1 with type 4 gives
            // 6.4568.
            Assert.Contains("SettleCurrId_Id: 2, ExchangeRate: 6.4568, LocalCurrId_Id: 1, " + exchangeType + ": 4}", output);
            Assert.Contains("call ICommonService.GetExchangeRateAndDecimal(2, 1, 4, 2024-05-01 00:00:00, 2024-05-01 00:00:00)", output);
            // Bill 2 settles in the local currency 1, so its rate of 9 becomes 1.
            Assert.Contains("SettleCurrId_Id: 1, ExchangeRate: 1, LocalCurrId_Id: 1, " + exchangeType + ": 4}", output);
            // Bill 3 has no settle org: its local currency and type stay 0, its rate still becomes
            // 1, and no default lookup is made for org 0.
            Assert.Contains("SettleCurrId_Id: 0, ExchangeRate: 1, LocalCurrId_Id: 0, " + exchangeType + ": 0}", output);
            Assert.DoesNotContain("GetDefCurrencyAndExchangeTypeByBizOrgID(0)", output);
        }

        [Theory]
        [InlineData(0, "exception KDException SOCreatorMustBeSaler: 当前用户不是销售员，不能下推生成订单！组织South设置了参数：限制销售员等于制单员！")]
        [InlineData(41, "call ISaleService.GetSellerIdFromUserId(4, 7) -> 41\n")]
        public void PushSaleOrderValidateStopsAUserWhoIsNoSalesman(long seller, string expected)
        {
            // The switch that makes the seller equal the bill creator is answered only for the
            // second profile call, for org 4 named South. SELLER sets the seller found for user 7.
            string output = Run.PlugIn("PushSaleOrderValidate", """
                {"context": {"UserId": 7}, "bills": [{"Id": 1, "SaleOrgId": {"Id": 3, "Name": "North"}}, {"Id": 2, "SaleOrgId": {"Id": 4, "Name": "South"}}],
                 "answers": {"ICommonService.GetSystemProfile@2": true, "ISaleService.GetSellerIdFromUserId": SELLER}}
                """.Replace("SELLER", seller.ToString()));
            // Org 3 gets null from the switch, so its seller is never looked up.
            Assert.Contains("call ICommonService.GetSystemProfile(3, \"SAL_SystemParameter\", \"SellerEqualBillCreator\", False) -> null", output);
            Assert.DoesNotContain("GetSellerIdFromUserId(3", output);
            // Seller 0 stops the push with the org name in the message; seller 41 passes.
            Assert.Contains(expected, output);
        }

        [Theory]
        [InlineData(100, "exception KDException: 销售订单SO002与变更单中源订单不同")]
        [InlineData(0, "field mapping: FireFieldMappingEvent=True")]
        public void SaleOrderToChangeServiceTakesRowsOfTheChangedOrderOnly(long sourceBillId, string expected)
        {
            // The profile is answered per org: 3 and 5 true, 4 false. Two orders are selected,
            // SO001 with id 100 and SO002 with id 200. SOURCE sets bill 1's source order.
            string output = Run.PlugIn("SaleOrderToChangeService", """
                {"bills": [{"Id": 1, "SourceBillId": SOURCE}, {"Id": 2, "SourceBillId": 0}],
                 "answers": {"ICommonService.GetSystemProfile": {"3": true, "4": false, "5": true}},
                 "event": {"draw": true, "filter": "FDocumentStatus = 'C'", "pkKey": "FEntryID",
                   "selectedRows": [{"PrimaryKeyValue": "100", "EntryPrimaryKeyValue": "1001", "BillNo": "SO001"}, {"PrimaryKeyValue": "200", "EntryPrimaryKeyValue": "2001", "BillNo": "SO002"}]}}
                """.Replace("SOURCE", sourceBillId.ToString()));
            // Closed rows are kept out unless their sale org is in the list, which holds 0 and the
            // orgs answered true, 3 and 5.
            Assert.Contains("FilterPolicySQL=\"FDocumentStatus = 'C' and ( (FMrpCloseStatus ='A' and FCLOSESTATUS = 'A') or  FSALEORGID IN  (0,3,5) )\"", output);
            Assert.Contains("query: SelectItems=[FIsIncludedTax, FPrice, FTaxPrice]", output);
            // With source 100, the other selected order, SO002, is reported as not matching, and
            // SO001 is never named. With source 0 nothing is thrown and field mapping runs.
            Assert.Contains(expected, output);
            Assert.DoesNotContain("SO001与", output);
        }

        [Fact]
        public void SaleOrderPurSetsPurchaseUnitBusinessTypeTaxAndOrgs()
        {
            // The entries declare the unit, require org and receive org so the plug-in can set
            // them. Row 11's material buys in unit 2, row 12's in its own unit 3, and row 21's
            // material has no purchase data.
            string output = Run.PlugIn("SaleOrderPur", """
                {"formId": "PUR_PurchaseOrder", "entities": {"FPOOrderEntry": "POOrderEntry", "FPOOrderFinance": "POOrderFinance"},
                 "fields": {"FUnitId": {"property": "UnitId", "kind": "BaseDataField", "entity": "FPOOrderEntry"},
                            "FRequireOrgId": {"property": "RequireOrgId", "kind": "OrgField", "entity": "FPOOrderEntry"},
                            "FReceiveOrgId": {"property": "ReceiveOrgId", "kind": "OrgField", "entity": "FPOOrderEntry"}},
                 "bills": [{"Id": 1, "FFormId": "PUR_PurchaseOrder", "BillTypeId_Id": "PBT", "PurchaseOrgId": {"Id": 5}, "POOrderFinance": [{"IsIncludedTax": true}],
                            "POOrderEntry": [{"Id": 11, "UnitId": {"Id": 1}, "MaterialId": {"Id": 500, "MaterialPurchase": [{"PurchaseUnitID_Id": 2}]}},
                                             {"Id": 12, "UnitId": {"Id": 3}, "MaterialId": {"Id": 501, "MaterialPurchase": [{"PurchaseUnitID_Id": 3}]}}]},
                           {"Id": 2, "FFormId": "PUR_PurchaseOrder", "BillTypeId_Id": "PBT", "PurchaseOrgId": {"Id": 6}, "POOrderFinance": [{"IsIncludedTax": true}],
                            "POOrderEntry": [{"Id": 21, "UnitId": {"Id": 1}, "MaterialId": {"Id": 502}}]}],
                 "answers": {"IBusinessDataService.LoadBillTypePara": {"BusinessType": "CG"}, "ISystemParameterService.GetParamter": true,
                   "IViewService.LoadSingle@1": {"Id": 2, "Number": "BOX"}, "IViewService.LoadSingle": {"Id": 8, "Number": "ORG8"},
                   "IOrganizationService.GetOrgByBizRelationship@1": [8], "IOrganizationService.GetOrgByBizRelationship@3": [8],
                   "IOrganizationService.ReadOrgInfoByOrgId@1": {"OrgFunctions": "101,103"}, "IOrganizationService.ReadOrgInfoByOrgId@2": {"OrgFunctions": "101"}}}
                """);
            // Row 11's unit 1 is replaced by purchase unit 2, loaded by the first LoadSingle
            // answer.
            Assert.Contains("{Id: 11, UnitId: {Id: 2, Number: \"BOX\"}, UnitId_Id: 2", output);
            Assert.Contains("{Id: 12, UnitId: {Id: 3}, UnitId_Id: 3", output);
            // The tax-mix parameter is read right before a LoadSingle call. Because it is on,
            // IsIncludedTax becomes False on both bills.
            Assert.Contains("call ISystemParameterService.GetParamter(-1, -1, \"EnalbeTaxMixSystemParameter\", \"ENABLEDTAXMIX\", 0) -> True\ncall IViewService", output);
            Assert.Equal(2, Regex.Matches(output, ", BusinessType: \"CG\"}").Count);
            Assert.Equal(2, Regex.Matches(output, "POOrderFinance {IsIncludedTax: False}").Count);
            // Row 11's require and receive orgs become 8, the org found by business relationship
            // and loaded as ORG8, whose org info is then read.
            Assert.Contains("RequireOrgId_Id: 8, RequireOrgId: {Id: 8, Number: \"ORG8\"}, ReceiveOrgId_Id: 8", output);
            Assert.Contains("call IOrganizationService.ReadOrgInfoByOrgId(8)", output);
            // Row 21 keeps unit 1 and gets only the bill's purchase org 6 as its require org.
            Assert.Contains("{Id: 21, UnitId: {Id: 1}, UnitId_Id: 1, MaterialId: {Id: 502}, MaterialId_Id: 502, RequireOrgId: {Id: 6}, RequireOrgId_Id: 6}", output);
        }

        [Fact]
        public void CrmContractToSaleOrderRebuildsThePlanFromTheContract()
        {
            // Bill 1's receipt condition has method 3 and bill 2's has method 1, and both already
            // have a plan row. The database answers only the query that joins on the material
            // sequence, with two contract plan rows.
            string output = Run.PlugIn("CrmContractToSaleOrder", """
                {"formId": "SAL_SaleOrder", "entities": {"FSaleOrderEntry": "SaleOrderEntry", "FSaleOrderPlan": "SaleOrderPlan", "FOrderEntryPlan": "OrderEntryPlan"},
                 "bills": [{"Id": 1, "SaleOrderFinance": [{"RecConditionId": {"Id": 5, "RECMETHOD": "3"}}], "SaleOrderPlan": [{"Seq": 1, "RecAmount": 99}],
                            "SaleOrderEntry": [{"Id": 11, "MaterialId": {"Id": 500}, "UnitId": {"Id": 1}, "BaseUnitId": {"Id": 1}, "Qty": 10, "BaseUnitQty": 10, "DeliveryDate": "2024-06-01",
                                                "FSaleOrderEntry_Link": [{"SID": 9001}, {"SID": 9002}], "OrderEntryPlan": []},
                                               {"Id": 12, "Qty": 3, "FSaleOrderEntry_Link": [{"SID": 9001}], "OrderEntryPlan": []}]},
                           {"Id": 2, "SaleOrderFinance": [{"RecConditionId": {"Id": 6, "RECMETHOD": "1"}}], "SaleOrderPlan": [{"Seq": 1, "RecAmount": 50}],
                            "SaleOrderEntry": [{"Id": 21, "MaterialId": {"Id": 501}, "Qty": 4, "FSaleOrderEntry_Link": [{"SID": 9101}], "OrderEntryPlan": [{"PlanQty": 1}]}]}],
                 "database": [{"contains": "A.FSEQ=P.FMaterialSeq", "rows": [
                   {"FSEQ": 3, "FRecAdvanceRate": 30, "FRecAdvanceAmount": 300, "FMustDate": "2024-06-01 00:00:00", "FRecJoinAmount": 0, "FReMark": "first", "FPlanMaterialId": 500, "FMaterialSeq": 1, "FNeedRecAdvance": 1, "FControlSend": "BUY"},
                   {"FSEQ": 7, "FRecAdvanceRate": 70, "FRecAdvanceAmount": 700, "FMustDate": "0001-01-01 00:00:00", "FRecJoinAmount": 0, "FReMark": "second", "FPlanMaterialId": 500, "FMaterialSeq": 1, "FNeedRecAdvance": 0, "FControlSend": ""}]}]}
                """);
            // Bill 1's query, for source entries 9001 and 9002, joins plan rows to entries by
            // material sequence. Bill 2's query, for 9101, has no such join and so gets no rows
            // here.
            Assert.Contains("where A.FSEQ=P.FMaterialSeq Order By P.FSEQ  | @FENTRYID=[9001, 9002]", output);
            Assert.Contains("Inner Join T_Crm_ContractPlan P ON A.FID = P.FID Order By P.FSEQ  | @FENTRYID=[9101]", output);
            // The contract plan rows replace bill 1's plan, so RecAmount 99 is gone. The first row
            // takes Seq 1, a received amount of 0 and its date. The second, whose date is the
            // minimum, shows no MustDate.
            Assert.Contains("SaleOrderPlan {RecAdvanceRate: 30, RecAdvanceAmount: 300, MustDate: 2024-06-01 00:00:00, RecAmount: 0, ReMark: \"first\", PlanMaterialId_Id: 500, MaterialSeq: 1, NeedRecAdvance: 1, ControlSend: \"BUY\", Seq: 1}", output);
            Assert.Contains("SaleOrderPlan {RecAdvanceRate: 70, RecAdvanceAmount: 700, RecAmount: 0, ReMark: \"second\"", output);
            Assert.DoesNotContain("RecAmount: 99", output);
            // Row 11 gets one entry plan from its quantity 10, its units and its delivery date.
            // The lead time is 0, so the planned delivery equals that date.
            Assert.Contains("OrderEntryPlan {PlanUnitId: {Id: 1}, PlanUnitId_Id: 1, PlanBaseUnitId: {Id: 1}, PlanBaseUnitId_Id: 1, PlanQty: 10, DeliRemainQty: 10, BasePlanQty: 10, BaseDeliRemainQty: 10, NOTICEREMAINQTY: 10, NOTICEREMAINBASEQTY: 10, PlanDate: \"2024-06-01\", TransportLeadTime: 0, PlanDeliveryDate: 2024-06-01 00:00:00}", output);
            // Row 12 gets no entry plan.
            Assert.Contains("{Id: 12, Qty: 3}\n    FSaleOrderEntry_Link {SID: 9001}\nbill", output);
            // Bill 2 keeps its own plan and entry plan.
            Assert.Contains("SaleOrderPlan {Seq: 1, RecAmount: 50}", output);
            Assert.Contains("OrderEntryPlan {PlanQty: 1}", output);
        }

        private const string NeedApplications = """
            {"formId": "SAL_SaleOrder", "context": {"UserId": 7}, "entities": {"FSaleOrderEntry": "SaleOrderEntry", "FSaleOrderFinance": "SaleOrderFinance"},
             "fields": {"FSettleCurrId": {"property": "SettleCurrId", "kind": "BaseDataField", "entity": "FSaleOrderFinance"},
               "FSalerId": {"property": "SalerId", "kind": "BaseDataField"}, "FReceiveId": {"property": "ReceiveId", "kind": "BaseDataField"},
               "FHEADLOCID": {"property": "HEADLOCID", "kind": "BaseDataField"}, "FReceiveContact": {"property": "ReceiveContact", "kind": "BaseDataField"},
               "FStockOrgId": {"property": "StockOrgId", "kind": "OrgField", "entity": "FSaleOrderEntry"}, "FBomId": {"property": "BomId", "kind": "BaseDataField", "entity": "FSaleOrderEntry"}},
             "bills": [{"Id": 1, "BillTypeId_Id": "abcd6b700d1343b5b60e20b992c84469", "SaleOrgId_Id": 3, "CorrespondOrgId_Id": 30, "CustId": {"Id": 71, "SELLER_Id": 41, "TRADINGCURRID_Id": 2},
                        "ReceiveId": {"Id": 81, "BD_CUSTCONTACT": [{"Id": 61, "IsUsed": true, "TContact_Id": 91}, {"Id": 62, "IsUsed": true, "IsDefaultConsignee": true, "TContact_Id": 92}, {"Id": 63, "IsUsed": false}]},
                        "SaleOrderFinance": [{"SettleCurrId_Id": 0}],
                        "SaleOrderEntry": [{"Id": 11, "MaterialId": {"Id": 500, "MaterialPlan": [{"ReserveType": "1"}], "MaterialStock": [{"ExpUnit": "D", "ExpPeriod": 30}]}, "StockOrgId_Id": 3, "OrderEntryPlan": [{"PlanDate": "2024-05-20"}]}]},
                       {"Id": 2, "BillTypeId_Id": "other", "SaleOrgId_Id": 4, "CorrespondOrgId_Id": 40, "CustId": {"Id": 72, "SELLER_Id": 0, "TRADINGCURRID_Id": 2},
                        "SaleOrderFinance": [{"SettleCurrId_Id": 1}],
                        "SaleOrderEntry": [{"Id": 21, "MaterialId": MATERIAL, "StockOrgId_Id": 4, "OrderEntryPlan": [{"PlanDate": "2024-05-20"}]}]}],
             "answers": {"IViewService.LoadSingle": {"Name": "loaded", "ADDRESS": "Addr 9"}, "ICommonService.GetUserOperatorId": 42, "IDRPBaseService.GetDefaultChannelStockOrgId@1": 15,
               "IDRPBaseService.GetLeadTimeByChannel": 3, "ICommonService.GetDefaultCurrencyByBizOrgID": 1, "ICommonService.GetDefaultExchangeTypeByBizOrgID": 1,
               "IFINServiceForCommon.GetExchangeBusRateAndDecimal": {"Key": 0.15487, "Value": 4}, "STKService.GetBomDefaultValueByMaterial@1": 88}}
            """;

        [Fact]
        public void DRPNeedAppToSaleOrderFillsTheOrderDefaults()
        {
            string output = Run.PlugIn("DRPNeedAppToSaleOrder", NeedApplications.Replace("MATERIAL", """{"Id": 501, "MaterialPlan": [{"ReserveType": "3"}], "MaterialStock": [{"ExpUnit": "M", "ExpPeriod": 6}]}"""));
            // Bill 1 takes seller 41 from the customer and contact 62, the default consignee in
            // use, as its head location. That contact's 92 becomes the receive contact.
            Assert.Contains("ReceiveId_Id: 81, SalerId_Id: 41, SalerId: {Name: \"loaded\", ADDRESS: \"Addr 9\"}, HEADLOCID_Id: 62", output);
            Assert.Contains("ReceiveAddress: \"Addr 9\", ReceiveContact_Id: 92", output);
            // Bill 1's bill type gives DRPSALE and bill 2's gives DRPTRANS.
            Assert.Contains("BusinessType: \"DRPSALE\"}", output);
            // Row 11 gets channel stock org 15, its material's reserve type, expiry unit and
            // period, and BOM 88.
            Assert.Contains("StockOrgId_Id: 15, StockOrgId: {Name: \"loaded\", ADDRESS: \"Addr 9\"}, ReserveType: \"1\", ExpUnit: \"D\", ExpPeriod: 30, BomId_Id: 88", output);
            // The planned delivery is the plan date less a lead time of 3 days, so 2024-05-20
            // gives 2024-05-17.
            Assert.Contains("OrderEntryPlan {PlanDate: \"2024-05-20\", TransportLeadTime: 3, PlanDeliveryDate: 2024-05-17 00:00:00}", output);
            // Settle currency 0 is replaced by the customer's trading currency 2, and the rate
            // 0.15487 rounded to 4 decimals is 0.1549.
            Assert.Contains("SaleOrderFinance {SettleCurrId_Id: 2, SettleCurrId: {Name: \"loaded\", ADDRESS: \"Addr 9\"}, LocalCurrId_Id: 1, ExchangeTypeId_Id: 1, ExchangeRate: 0.1549}", output);
            // Bill 2's customer has no seller, so the operator of user 7 in org 4 is looked up and
            // gives 42. The receiver falls back to customer 72.
            Assert.Contains("call ICommonService.GetUserOperatorId(7, 4, \"XSY\") -> 42", output);
            Assert.Contains("CustId_Id: 72, SalerId_Id: 42, SalerId: {Name: \"loaded\", ADDRESS: \"Addr 9\"}, ReceiveId_Id: 72", output);
            Assert.Contains("BusinessType: \"DRPTRANS\"}", output);
            // Row 21 keeps stock org 4 and gets no BOM, but still takes its material's reserve and
            // expiry values.
            Assert.Contains("{Id: 21, MaterialId: {Id: 501}, MaterialId_Id: 501, StockOrgId_Id: 4, ReserveType: \"3\", ExpUnit: \"M\", ExpPeriod: 6}", output);
        }

        [Fact]
        public void DRPNeedAppToSaleOrderStopsOnAMaterialMissingInTheTargetOrg()
        {
            // A missing material makes the conversion throw KDException.
            string output = Run.PlugIn("DRPNeedAppToSaleOrder", NeedApplications.Replace("MATERIAL", "null"));
            Assert.Contains("exception KDException: 物料在目标组织不存在，生成销售订单失败", output);
        }
    }
}
