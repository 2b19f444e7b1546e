/*
 * Runs the conversion plug-ins through Run.PlugIn on JSON fixtures and checks the text each run
 * writes: bills, queries, service calls and SQL parameters. A fixture gives the target bills, the
 * rows returned to queries whose SQL contains a given table name, and the answers of host
 * services. Tokens in the fixture text such as PLANFLAG or PK are swapped with Replace before the
 * run to pick a case. The three sale order tests share one fixture, while the transfer and
 * consignment tests each carry their own.
 */
using Xunit;

namespace Tests
{
    /// <summary>Conversions to outbound bills and consignment settlements.</summary>
    public class ConvertOutStockTests
    {
        /// <summary>
        /// Two outbound bills made from sale order entries. Bill 1, of stock org 12, links source
        /// entries 1001 and 1002; bill 2, of stock org 13, links 2001. PLANFLAG becomes the answer
        /// of GetBillTypeParamProfile, which the plan test shows is read for ControlByPlan. DUE2 is
        /// the planned date of entry 2001. With the system date 2024-05-10, plan rows dated
        /// 2024-05-08 are due and rows dated 2024-05-20 are not. The event lists entry 1002 before
        /// 1001, so the sort of source rows can be checked.
        /// </summary>
        private const string Orders = """
            {"formId": "SAL_OUTSTOCK", "entities": {"FEntity": "SAL_OUTSTOCKENTRY", "FOutStockTrace": "OutStockTrace"},
             "fields": {"FOwnerIdHead": {"property": "OwnerIdHead", "kind": "BaseDataField"}, "FOwnerID": {"property": "OwnerID", "kind": "BaseDataField", "entity": "FEntity"},
               "FHeadLocationId": {"property": "HeadLocationId", "kind": "BaseDataField"}, "FLogComId": {"property": "LogComId", "kind": "BaseDataField", "entity": "FOutStockTrace"}},
             "bills": [
              {"Id": 1, "Date": "2024-05-01", "BillTypeID_Id": "OSBT", "StockOrgId_Id": 12, "SaleOrgId_Id": 3, "BussinessType": "NORMAL", "OutStockTrace": [],
               "SAL_OUTSTOCKFIN": [{"LocalCurrId": {"Id": 1}, "ExchangeTypeId": {"Id": 1}, "SettleCurrId": {"Id": 2}}],
               "SAL_OUTSTOCKENTRY": [{"Id": 11, "CustMatID": {"Id": "a&b&7"}, "MaterialId": {"Id": 500}, "FEntity_Link": [{"SID": 1001, "SalBaseQty": 10, "BaseUnitQty": 10}]},
                                     {"Id": 12, "MaterialId": {"Id": 501}, "FEntity_Link": [{"SID": 1002, "SalBaseQty": 8, "BaseUnitQty": 8}]}]},
              {"Id": 2, "Date": "2024-05-02", "BillTypeID_Id": "OSBT", "StockOrgId_Id": 13, "SaleOrgId_Id": 3, "BussinessType": "NORMAL", "OutStockTrace": [],
               "SAL_OUTSTOCKFIN": [{"LocalCurrId": {"Id": 1}, "ExchangeTypeId": {"Id": 1}, "SettleCurrId": {"Id": 1}}],
               "SAL_OUTSTOCKENTRY": [{"Id": 21, "MaterialId": {"Id": 502}, "FEntity_Link": [{"SID": 2001, "SalBaseQty": 4, "BaseUnitQty": 4}]}]}],
             "database": [
               {"contains": "T_SAL_ORDERENTRYDELIPLAN", "rows": [
                 {"FEntryId": 1001, "FBaseDeliRemainQty": 3, "FPlanDeliveryDate": "2024-05-08", "FDetailLocId": 0, "FSTOCKBASEQTY": 20, "FBaseUnitQty": 10},
                 {"FEntryId": 1001, "FBaseDeliRemainQty": 5, "FPlanDeliveryDate": "2024-05-20", "FDetailLocId": 0, "FSTOCKBASEQTY": 20, "FBaseUnitQty": 10},
                 {"FEntryId": 1002, "FBaseDeliRemainQty": 8, "FPlanDeliveryDate": "2024-05-20", "FDetailLocId": 0, "FSTOCKBASEQTY": 8, "FBaseUnitQty": 8},
                 {"FEntryId": 2001, "FBaseDeliRemainQty": 4, "FPlanDeliveryDate": "DUE2", "FDetailLocId": 0, "FSTOCKBASEQTY": 4, "FBaseUnitQty": 4}]},
               {"contains": "T_SAL_ORDERTRACE", "rows": [{"FLogComId": 5, "FCarryBillNo": "WB1"}]}],
             "answers": {"ICommonService.GetExchangeRateAndDecimal": {"Key": 6.45678, "Value": 4}, "IBusinessDataService.LoadBillTypePara": {"BussinessType": "NORMAL"},
               "ICommonService.GetBillTypeParamProfile": PLANFLAG, "ITimeService.GetSystemDateTime": "2024-05-10", "IViewService.LoadSingle": {"Name": "carrier"}},
             "event": {"headGroupKey": "FCustomerID", "sourceData": [{"FID": 100, "FSaleOrderEntry_FEntryID": 1002, "FBillTypeId": "SOBT"},
               {"FID": 100, "FSaleOrderEntry_FEntryID": 1001, "FBillTypeId": "SOBT"}, {"FID": 200, "FSaleOrderEntry_FEntryID": 2001, "FBillTypeId": "SOBT"}]}}
            """;

        /// <summary>
        /// Without plan control, the conversion is expected to set owners and customer material ids
        /// from each bill's stock org. It sets a rate only where settle and local currency differ,
        /// adds the order's trace row, and never reads delivery plan rows.
        /// </summary>
        [Fact]
        public void SaleOrderToOutStockSetsOwnersRateBusinessTypeAndTrace()
        {
            string output = Run.PlugIn("SaleOrderToOutStock", Orders.Replace("PLANFLAG", "false"));
            // The source filter must carry this clause, which leaves out materials that have a
            // T_BD_MATERIALQUALITY row whose FCHECKDELIVERY is '1'.
            Assert.Contains("Not EXISTS (SELECT 1 FROM T_BD_MATERIALQUALITY B WHERE B.FCHECKDELIVERY = '1'", output);
            Assert.Contains("query: SelectItems=[FBillTypeID, FDetailLocAddress]", output);
            // The event gives entry 1002 before 1001 under FID 100, and the output must show them
            // in ascending entry order.
            Assert.Contains("source row: {FID: 100, FSaleOrderEntry_FEntryID: 1001, FBillTypeId: \"SOBT\"}\nsource row: {FID: 100, FSaleOrderEntry_FEntryID: 1002", output);
            // Without plan control the group key is the customer alone; the plan test below adds
            // FDetailLocAddress to it.
            Assert.Contains("group by: HeadGroupKey=\"FCustomerID\"\n", output);
            Assert.Contains("BussinessType: \"NORMAL\", OwnerTypeIdHead: \"BD_OwnerOrg\", OwnerIdHead_Id: 12", output);
            // CustMatID "a&b&7" must become "a&b&12": its last &-separated part takes 12, bill 1's
            // StockOrgId_Id, which is also the owner of the head and of every entry.
            Assert.Contains("{Id: 11, CustMatID: {Id: \"a&b&12\"}, CustMatID_Id: \"a&b&12\", MaterialId: {Id: 500}, MaterialId_Id: 500, OwnerTypeId: \"BD_OwnerOrg\", OwnerID_Id: 12", output);
            Assert.Contains("{Id: 12, MaterialId: {Id: 501}, MaterialId_Id: 501, OwnerTypeId: \"BD_OwnerOrg\", OwnerID_Id: 12", output);
            // Bill 2 has stock org 13, so its entry owner is 13, not the 12 of bill 1.
            Assert.Contains("{Id: 21, MaterialId: {Id: 502}, MaterialId_Id: 502, OwnerTypeId: \"BD_OwnerOrg\", OwnerID_Id: 13", output);
            // Bill 1 settles in currency 2 against local currency 1, so its rate comes from
            // GetExchangeRateAndDecimal. The answer 6.45678 is rounded to the 4 decimals that the
            // answer also gives, which yields 6.4568. Bill 2 settles in its local currency 1 and
            // gets rate 1.
            Assert.Contains("SettleCurrId_Id: 2, ExchangeRate: 6.4568}", output);
            Assert.Contains("SettleCurrId_Id: 1, ExchangeRate: 1}", output);
            // The T_SAL_ORDERTRACE row gives carrier id 5 and waybill WB1. The carrier object is
            // the IViewService.LoadSingle answer, and the added trace row is numbered Seq 1.
            Assert.Contains("OutStockTrace {LogComId: {Name: \"carrier\"}, LogComId_Id: 5, CarryBillNo: \"WB1\", Seq: 1}", output);
            // One statement must bind @FENTRYID to 2001 alone, the only source entry of bill 2.
            Assert.Contains("| @FENTRYID=[2001]", output);
            // With ControlByPlan false, the plan table must not be queried at all.
            Assert.DoesNotContain("T_SAL_ORDERENTRYDELIPLAN", output);
        }

        /// <summary>
        /// With plan control on and DUE2 set to 2024-05-09, the due rows are 1001's 3, dated 05-08,
        /// and 2001's 4, dated 05-09. Entry 1001's other 5 and all of 1002 fall on 05-20, after the
        /// system date 2024-05-10.
        /// </summary>
        [Fact]
        public void SaleOrderToOutStockByPlanLimitsLinksToDuePlanRowsAndDropsEmptyRows()
        {
            string output = Run.PlugIn("SaleOrderToOutStock", Orders.Replace("PLANFLAG", "true").Replace("DUE2", "2024-05-09"));
            // The parameter is read with the source bill type SOBT and the default "false"; the
            // answer "true" turns plan control on.
            Assert.Contains("call ICommonService.GetBillTypeParamProfile(\"SOBT\", \"Sal_SaleOrderBillTypeParaSetting\", \"ControlByPlan\", \"false\") -> True", output);
            // Under plan control the group key gains FDetailLocAddress, so bills split by plan
            // address as well as by customer.
            Assert.Contains("group by: HeadGroupKey=\"FCustomerID,FDetailLocAddress\"", output);
            // All three source entry ids, 1001, 1002 and 2001, go to the plan query in one
            // parameter.
            Assert.Contains("| @FID=[1001, 1002, 2001]", output);
            // Entry 11's link drops from 10 to the 3 that is due. Base quantities scale by
            // FSTOCKBASEQTY / FBaseUnitQty = 20 / 10 = 2, so BaseUnitQty and the must and real
            // quantities become 3 × 2 = 6. The sales-unit quantities stay 3.
            Assert.Contains("BaseUnitQty: 6, BaseMustQty: 6, SalBaseQty: 3, MustQty: 6, RealQty: 6, SalUnitQty: 3}\n    FEntity_Link {SID: 1001, SalBaseQty: 3, BaseUnitQty: 6}", output);
            // Entry 12 links only 1002, which has nothing due, so the row must be gone from bill
            // 1.
            Assert.DoesNotContain("{Id: 12,", output);
            // All of 2001's remaining 4 is due, so its link keeps 4.
            Assert.Contains("FEntity_Link {SID: 2001, SalBaseQty: 4, BaseUnitQty: 4}", output);
            // The plan rows have FDetailLocId 0, which leaves the head location null with id 0 and
            // an empty receive address.
            Assert.Contains("HeadLocationId: null, HeadLocationId_Id: 0, ReceiveAddress: \"\"", output);
        }

        [Fact]
        public void SaleOrderToOutStockByPlanWithNothingDueStopsTheConversion()
        {
            // Moving every plan date to 2024-05-20 leaves nothing due on 2024-05-10. The run must
            // then end in this KDException instead of producing bills.
            string output = Run.PlugIn("SaleOrderToOutStock", Orders.Replace("PLANFLAG", "true").Replace("DUE2", "2024-05-20").Replace("2024-05-08", "2024-05-20"));
            Assert.Contains("exception KDException: 参考交货计划执行，无可用数据，请检查销售订单交货明细页签！", output);
        }

        /// <summary>
        /// The event selects entries 1002, 1001 and 2001; GetSystemProfile answers true and
        /// GetOtherEntryIdOfSuite adds 1003 and 1001. With PkKey FEntryID the filter must list
        /// 1001, 1002, 1003 and 2001 once each in ascending order, so the returned 1001 is not
        /// repeated. With PkKey FID no InSelectedRowsSQL is written.
        /// </summary>
        [Theory]
        [InlineData("FEntryID", "selected rows: PkKey=\"FEntryID\", InSelectedRowsSQL=\"FEntryID in ('1001','1002','1003','2001')\"")]
        [InlineData("FID", "selected rows: PkKey=\"FID\"\n")]
        public void SaleOrderToOutStockAddsTheOtherSuiteEntriesOfSelectedEntries(string pkKey, string expected)
        {
            // PK takes the key field from the theory data. Each selected row carries an order id,
            // an entry id and a main org, and the third row's org is 0.
            string output = Run.PlugIn("SaleOrderToOutStock", """
                {"answers": {"ICommonService.GetSystemProfile": true, "ISaleService.GetOtherEntryIdOfSuite": [{"FENTRYID": 1003}, {"FENTRYID": 1001}]},
                 "event": {"pkKey": "PK", "selectedRows": [{"PrimaryKeyValue": "100", "EntryPrimaryKeyValue": "1002", "MainOrgId": 3},
                   {"PrimaryKeyValue": "100", "EntryPrimaryKeyValue": "1001", "MainOrgId": 3}, {"PrimaryKeyValue": "200", "EntryPrimaryKeyValue": "2001", "MainOrgId": 0}]}}
                """.Replace("PK", pkKey));
            Assert.Contains(expected, output);
        }

        /// <summary>S9: a transfer that yields two outbound bills fills the head of each from its own source.</summary>
        [Fact]
        public void StkTransferDirectToOutStockFillsEachHead()
        {
            // Each bill's link SID, 501 or 502, picks its own row of T_STK_STKTRANSFERINENTRY_LK
            // by FSTKEntryID. Row 502 differs in every head value and has the customer material
            // map "m&n&4", tax combination 8 and tax detail columns. Row 501 has combination 0 and
            // an empty map.
            string output = Run.PlugIn("StkTransferDirectToOutStock", """
                {"formId": "SAL_OUTSTOCK", "entities": {"FEntity": "SAL_OUTSTOCKENTRY", "SubHeadEntity": "SAL_OUTSTOCKFIN", "FTaxDetailSubEntity": "SAL_OUTSTOCKENTRYTAX"},
                 "fields": {"FCustomerID": {"property": "CustomerID", "kind": "BaseDataField"}, "FSaleOrgId": {"property": "SaleOrgId", "kind": "BaseDataField"},
                   "FReceiverID": {"property": "ReceiverID", "kind": "BaseDataField"}, "FSettleID": {"property": "SettleID", "kind": "BaseDataField"},
                   "FPayerID": {"property": "PayerID", "kind": "BaseDataField"},
                   "FSettleCurrId": {"property": "SettleCurrId", "kind": "BaseDataField", "entity": "SubHeadEntity"},
                   "FLocalCurrId": {"property": "LocalCurrId", "kind": "BaseDataField", "entity": "SubHeadEntity"},
                   "FExchangeTypeId": {"property": "ExchangeTypeId", "kind": "BaseDataField", "entity": "SubHeadEntity"},
                   "FSETTLEORGID": {"property": "SETTLEORGID", "kind": "OrgField", "entity": "SubHeadEntity"},
                   "FTaxCombination": {"property": "TaxCombination", "kind": "TaxCombinationField", "entity": "FEntity"},
                   "FPriceUnitId": {"property": "PriceUnitId", "kind": "BaseDataField", "entity": "FEntity"},
                   "FTaxRateId": {"property": "taxrateid", "kind": "BaseDataField", "entity": "FTaxDetailSubEntity"},
                   "FCustMatId": {"property": "CustMatId", "kind": "BaseDataField", "entity": "FEntity"}},
                 "bills": [{"Id": 1, "SAL_OUTSTOCKFIN": [{"Id": 1}], "SAL_OUTSTOCKENTRY": [{"Id": 11, "FEntity_Link": [{"SID": 501}], "SAL_OUTSTOCKENTRYTAX": [{"taxrate": 9}]}]},
                           {"Id": 2, "SAL_OUTSTOCKFIN": [{"Id": 2}], "SAL_OUTSTOCKENTRY": [{"Id": 21, "FEntity_Link": [{"SID": 502}], "SAL_OUTSTOCKENTRYTAX": [{"taxrate": 9}]}]}],
                 "database": [{"contains": "T_STK_STKTRANSFERINENTRY_LK", "rows": [
                   {"FSTKEntryID": 501, "FCustomerID": 71, "FSaleOrgId": 3, "FSalerID": 0, "FSaleGroupId": 0, "FSaleDeptID": 0, "FReceiverID": 71, "FSettleID": 71, "FPayerID": 71,
                    "FIsIncludedTax": "1", "FSettleCurrId": 1, "FLocalCurrId": 1, "FExchangeTypeId": 1, "FSETTLEORGID": 3, "FExchangeRate": 1, "FPrice": 10, "FTaxPrice": 11.3,
                    "FSysPrice": 0, "FLimitDownPrice": 0, "FTaxRate": 13, "FDiscountRate": 0, "FMapId": "", "FTaxCombination": 0, "FPriceCoefficient": 1, "FPriceUnitId": 5, "FIsFree": "0"},
                   {"FSTKEntryID": 502, "FCustomerID": 72, "FSaleOrgId": 4, "FSalerID": 0, "FSaleGroupId": 0, "FSaleDeptID": 0, "FReceiverID": 82, "FSettleID": 72, "FPayerID": 72,
                    "FIsIncludedTax": "0", "FSettleCurrId": 2, "FLocalCurrId": 1, "FExchangeTypeId": 1, "FSETTLEORGID": 4, "FExchangeRate": 6.5, "FPrice": 20, "FTaxPrice": 22.6,
                    "FSysPrice": 0, "FLimitDownPrice": 0, "FTaxRate": 13, "FDiscountRate": 0, "FMapId": "m&n&4", "FTaxCombination": 8, "FPriceCoefficient": 1, "FPriceUnitId": 5, "FIsFree": "1",
                    "Ftaxrateid": 31, "FSubTaxRate": 13, "Fcostpercent": 100, "Fsellerwithholding": "0", "Fbuyerwithholding": "0", "Fvat": "1"}]}]}
                """);
            Assert.Contains("bill {Id: 1, CustomerID_Id: 71, CustomerID: {Id: 71}, SaleOrgId_Id: 3", output);
            Assert.Contains("bill {Id: 2, CustomerID_Id: 72, CustomerID: {Id: 72}, SaleOrgId_Id: 4, SaleOrgId: {Id: 4}, SalesManID_Id: 0, SalesGroupID_Id: 0, SaleDeptID_Id: 0, ReceiverID_Id: 82", output);
            // FIsIncludedTax "1" and "0" become True and False on each bill's finance row.
            Assert.Contains("SAL_OUTSTOCKFIN {Id: 1, IsIncludedTax: True, SettleCurrId_Id: 1", output);
            // The source's FExchangeRate of 6.5 appears on bill 2 unchanged; this fixture gives no
            // rate answer.
            Assert.Contains("SAL_OUTSTOCKFIN {Id: 2, IsIncludedTax: False, SettleCurrId_Id: 2, SettleCurrId: {Id: 2}, LocalCurrId_Id: 1, LocalCurrId: {Id: 1}, ExchangeTypeId_Id: 1, ExchangeTypeId: {Id: 1}, SETTLEORGID_Id: 4, SETTLEORGID: {Id: 4}, ExchangeRate: 6.5}", output);
            // Price 10 and tax price 11.3 come from row 501, the source of entry 11.
            Assert.Contains("{Id: 11, Price: 10, TaxPrice: 11.3", output);
            // Row 502's FMapId "m&n&4" fills the customer material, and its FTaxCombination 8
            // fills the tax combination.
            Assert.Contains("CustMatId_Id: \"m&n&4\", CustMatId: {Id: \"m&n&4\"}, TaxCombination_Id: 8", output);
            // A tax row with rate 9, as given in the bills, must still be present.
            Assert.Contains("SAL_OUTSTOCKENTRYTAX {taxrate: 9}", output);
            // Bill 2 must also show a tax row filled from row 502: rate id 31, rate 13 from
            // FSubTaxRate, cost percent 100, and the "0"/"1" withholding and vat strings as
            // booleans.
            Assert.Contains("SAL_OUTSTOCKENTRYTAX {taxrateid_Id: 31, taxrateid: {Id: 31}, taxrate: 13, costpercent: 100, sellerwithholding: False, buyerwithholding: False, vat: True}", output);
        }

        /// <summary>S9: a push that yields two settlements fills the head of each; a missing receiver falls back to the customer.</summary>
        [Fact]
        public void TransferDirectToConsignmentSettleFillsEachHead()
        {
            // Bill 1 settles in currency 2 against local currency 1, and bill 2 settles in its
            // local currency 1. Source 501 has receiver 0, while 502 names receiver 82 and payer
            // 72.
            string output = Run.PlugIn("TransferDirectToConsignmentSettle", """
                {"formId": "SAL_ConsignmentSettle", "entities": {"FSelBillEntity": "SelBillEntity"},
                 "fields": {"FReceiveId": {"property": "ReceiveId", "kind": "BaseDataField"}, "FSettleId": {"property": "SettleId", "kind": "BaseDataField"},
                   "FChargeId": {"property": "ChargeId", "kind": "BaseDataField"}, "FReceiveContact": {"property": "ReceiveContact", "kind": "BaseDataField"},
                   "FHeadLocId": {"property": "HeadLocId", "kind": "BaseDataField"}},
                 "bills": [{"Id": 1, "Date": "2024-05-01", "CustId_Id": 71, "SaleCconsignSettleFinance": [{"LocalCurrId": {"Id": 1}, "ExchangeTypeId": {"Id": 1}, "SettleCurrId": {"Id": 2}}],
                            "SelBillEntity": [{"Id": 11, "FSelBillEntity_Link": [{"SID": 501}]}]},
                           {"Id": 2, "Date": "2024-05-02", "CustId_Id": 72, "SaleCconsignSettleFinance": [{"LocalCurrId": {"Id": 1}, "ExchangeTypeId": {"Id": 1}, "SettleCurrId": {"Id": 1}}],
                            "SelBillEntity": [{"Id": 21, "FSelBillEntity_Link": [{"SID": 502}]}]}],
                 "database": [{"contains": "T_STK_STKTRANSFERINENTRY_LK", "rows": [
                   {"FSTKEntryID": 501, "FRECEIVERID": 0, "FSettleId": 71, "FPAYERID": 71, "FRECCONTACTID": 91, "FHEADLOCID": 61, "FRECEIVEADDRESS": "Addr 1"},
                   {"FSTKEntryID": 502, "FRECEIVERID": 82, "FSettleId": 72, "FPAYERID": 72, "FRECCONTACTID": 92, "FHEADLOCID": 62, "FRECEIVEADDRESS": "Addr 2"}]}],
                 "answers": {"ICommonService.GetExchangeRateAndDecimal": {"Key": 6.45678, "Value": 4}}}
                """);
            // The same rounding as the sale order case applies: 6.45678 at 4 decimals gives 6.4568
            // for bill 1, and bill 2 gets rate 1.
            Assert.Contains("SettleCurrId_Id: 2, ExchangeRate: 6.4568}", output);
            Assert.Contains("SettleCurrId_Id: 1, ExchangeRate: 1}", output);
            // The source query binds both entry ids twice, as @FENTRYID and as @FENTRYID1.
            Assert.Contains("| @FENTRYID=[501, 502] | @FENTRYID1=[501, 502]", output);
            // Receiver 0 on row 501 falls back to the bill's customer 71.
            Assert.Contains("bill {Id: 1, Date: \"2024-05-01\", CustId_Id: 71, ReceiveId_Id: 71, SettleId_Id: 71, SettleId: {Id: 71}", output);
            // Bill 1's receiver object comes last among its values, after the address.
            Assert.Contains("HeadLocId_Id: 61, HeadLocId: {Id: 61}, RECEIVEADDRESS: \"Addr 1\", ReceiveId: {Id: 71}}", output);
            // Row 502's receiver 82 is used as given, and its payer 72 fills ChargeId.
            Assert.Contains("bill {Id: 2, Date: \"2024-05-02\", CustId_Id: 72, ReceiveId_Id: 82, ReceiveId: {Id: 82}, SettleId_Id: 72, SettleId: {Id: 72}, ChargeId_Id: 72, ChargeId: {Id: 72}, ReceiveContact_Id: 92, ReceiveContact: {Id: 92}, HeadLocId_Id: 62, HeadLocId: {Id: 62}, RECEIVEADDRESS: \"Addr 2\"}", output);
        }

        /// <summary>A source without receiver, location or contact takes them from the customer object that the host loads; a head without currency leaves the next head's rate to be set.</summary>
        [Fact]
        public void TransferDirectToConsignmentSettleFillsTheReceiverFromTheCustomer()
        {
            // Both source rows carry only their entry ids, and bill 1's finance row is empty. The
            // answers under SetBaseDataFieldValue@1 and @4 are customers 71 and 72. Customer 71
            // has two contacts in use, of which only 611 is the default consignee. Customer 72 has
            // no contact rows but a default contact 922 in its extension.
            string output = Run.PlugIn("TransferDirectToConsignmentSettle", """
                {"formId": "SAL_ConsignmentSettle", "entities": {"FSelBillEntity": "SelBillEntity"},
                 "fields": {"FReceiveId": {"property": "ReceiveId", "kind": "BaseDataField"}, "FReceiveContact": {"property": "ReceiveContact", "kind": "BaseDataField"},
                   "FHeadLocId": {"property": "HeadLocId", "kind": "BaseDataField"}},
                 "bills": [{"Id": 1, "CustId_Id": 71, "SaleCconsignSettleFinance": [{}], "SelBillEntity": [{"Id": 11, "FSelBillEntity_Link": [{"SID": 501}]}]},
                           {"Id": 2, "CustId_Id": 72, "SaleCconsignSettleFinance": [{"LocalCurrId": {"Id": 1}, "ExchangeTypeId": {"Id": 1}, "SettleCurrId": {"Id": 1}}],
                            "SelBillEntity": [{"Id": 21, "FSelBillEntity_Link": [{"SID": 502}]}]}],
                 "database": [{"contains": "T_STK_STKTRANSFERINENTRY_LK", "rows": [{"FSTKEntryID": 501}, {"FSTKEntryID": 502}]}],
                 "answers": {"FieldUtils.SetBaseDataFieldValue@1": {"Id": 71, "BD_CUSTCONTACT": [
                                {"Id": 611, "IsUsed": true, "IsDefaultConsignee": true, "ADDRESS": "Dock A", "TContact_Id": 911},
                                {"Id": 612, "IsUsed": true, "IsDefaultConsignee": false, "ADDRESS": "Dock B", "TContact_Id": 912}]},
                             "FieldUtils.SetBaseDataFieldValue@4": {"Id": 72, "BD_CUSTCONTACT": [], "BD_CUSTOMEREXT": [{"DefaultContact": {"Id": 922}}]}}}
                """);
            // Bill 1 takes default consignee 611: its id becomes the head location, its address is
            // Dock A and its contact is 911. Settle and charge stay null because the source gives
            // none.
            Assert.Contains("bill {Id: 1, CustId_Id: 71, ReceiveId_Id: 71, SettleId_Id: null, ChargeId_Id: null, ReceiveContact_Id: 911, HeadLocId_Id: 611, RECEIVEADDRESS: \"Dock A\",", output);
            // Bill 2 has no contact rows, so it takes contact 922 from the customer extension and
            // leaves the head location null.
            Assert.Contains("bill {Id: 2, CustId_Id: 72, ReceiveId_Id: 72, SettleId_Id: null, ChargeId_Id: null, ReceiveContact_Id: 922, HeadLocId_Id: null,", output);
            // The receiver falls back to customer 71; setting it yields the customer object that
            // the answer provides.
            Assert.Contains("call FieldUtils.SetBaseDataFieldValue(\"FReceiveId\", 71) -> {Id: 71}", output);
            // Only bill 2 has currencies, and because they are the same its rate is 1.
            Assert.Contains("SettleCurrId_Id: 1, ExchangeRate: 1}", output);
        }
    }
}
