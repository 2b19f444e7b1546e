/*
 * Exercises the sales-return plug-ins for save, audit, unaudit, delete and three write-backs
 * through Run.PlugIn. Each test first replaces the upper-case placeholders in its JSON fixture.
 * Save checks that kits are complete and rebuilds the outbound return links. Audit, unaudit and
 * delete write back consignment settlement for their sources. The write-backs adjust sales order
 * or return request quantities by the linked amount. Several assertions pin exact SQL and
 * parameter lists.
 */
using Xunit;

namespace Tests
{
    public class ReturnStockTests
    {
        /// <summary>
        /// Bill 900 has kit parent P1 and son S1 from outbound bill 50, owned by org 2, and KIT may
        /// add a second son. Bill 901 has one supplier-owned entry linked to 511. The
        /// customer-or-supplier answer maps org 2 to supplier 77 and customer 88.
        /// </summary>
        private const string Save = """
            {"formId": "SAL_RETURNSTOCK", "entities": {"FEntity": "SAL_RETURNSTOCKENTRY"}, "fields": {"FDate": "Date", "FStockOrgId": "StockOrgId"},
             "bills": [{"Id": 900, "FFormId": "SAL_RETURNSTOCK", "BillTypeID": {"Id": "ea4889bc7c004230babdbe8f6ef889b7"}, "StockOrgId": {"Id": 1},
                        "SAL_RETURNSTOCKFIN": [{"IsGenForIOS": GENERATED, "SettleOrgID": {"Id": 1}}],
                        "SAL_RETURNSTOCKENTRY": [
                          {"Id": 91, "RowType": "Parent", "RowId": "P1", "SrcBillTypeID": "SAL_OUTSTOCK", "OwnerTypeID": "BD_OwnerOrg", "OwnerID": {"Id": 2},
                           "FEntity_Link": [{"Id": 9101, "SBillId": 50, "SId": 501}]},
                          {"Id": 92, "RowType": "Son", "RowId": "S1", "ParentRowId": "P1", "SrcBillTypeID": "SAL_OUTSTOCK", "OwnerTypeID": "BD_OwnerOrg", "OwnerID": {"Id": 2},
                           "FEntity_Link": [{"Id": 9201, "SBillId": 50, "SId": 502}]}
                          KIT]},
                       {"Id": 901, "StockOrgId": {"Id": 1}, "SAL_RETURNSTOCKFIN": [{"SettleOrgID": {"Id": 1}}],
                        "SAL_RETURNSTOCKENTRY": [{"Id": 95, "SrcBillTypeID": "SAL_OUTSTOCK", "OwnerTypeID": "BD_OwnerSupplier", "FEntity_Link": [{"Id": 9501, "SBillId": 51, "SId": 511}]}]}],
             "answers": {"ICommonService.GetSystemProfile": true, "ICommonService.GetSystemProfile@2": false, "ICommonService.GetSystemProfile@4": false,
               "ICommonService.GetSystemProfile@5": "1",
               "ISaleService.GetUpSuiteRowInfo": [{"FParentRowId": "P1", "FRowId": "S1"}, {"FParentRowId": "P1", "FRowId": "S2"}],
               "ICommonService.GetCustomOrSupplier": [{"FCorrespondOrgId": 2, "FSupplierId": 77, "FUseOrgId": 2, "FCUSTID": 88}]}}
            """;

        /// <summary>
        /// Son S2 completes kit P1, but it comes from consignment settlement 601 and is
        /// supplier-owned.
        /// </summary>
        private const string Kit = """
            , {"Id": 93, "RowType": "Son", "RowId": "S2", "ParentRowId": "P1", "SrcBillTypeID": "SAL_ConsignmentSettle", "OwnerTypeID": "BD_OwnerSupplier",
               "FEntity_Link": [{"Id": 9301, "SBillId": 60, "SId": 601}]}
            """;

        [Fact]
        public void SaveOfAReturnWithoutAKitChildGivesTheSuiteError()
        {
            // Without S2 the kit is incomplete. Only the parent's link 501 reaches the suite
            // lookup, not son S1's 502.
            string output = Run.PlugIn("ReturnStock.Save", Save.Replace("GENERATED", "false").Replace("KIT", ""));
            Assert.Contains("call ISaleService.GetUpSuiteRowInfo({501: 50}, {})", output);
            // Bill 900 is stopped, so later SQL carries only FID 901 and no link row for entry 91
            // is inserted.
            Assert.Contains("error: Error ReturnSuiteCheck01 (bill 900, index 0, row 0)", output);
            Assert.Contains("@FID=[901]", output);
            Assert.DoesNotContain("FENTRYID\": 91", output);
        }

        [Fact]
        public void SaveOfAWholeKitRebuildsTheOutboundReturnLinks()
        {
            string output = Run.PlugIn("ReturnStock.Save", Save.Replace("GENERATED", "false").Replace("KIT", Kit));
            Assert.DoesNotContain("error", output);
            // Owner org 2 matches the correspondence answer, so the entry takes supplier 77 and
            // customer 88.
            Assert.Contains("OwnerID_Id: 2, EOwnerSupplierId_Id: 77, ESettleCustomerId_Id: 88, IsOverLegalOrg: False", output);
            Assert.Contains("MERGE INTO T_SAL_CONSIGSETTLEENTRY_R", output);
            // Son S2's consignment-settlement source 601 is written back.
            Assert.Contains("@FID=[601]", output);
            // Old links of both bills are deleted before the insert.
            Assert.Contains("DELETE FROM T_SAL_SALOUTRETURNTABLE WHERE FID IN (SELECT FID FROM TABLE(fn_StrSplit(@FID, ',', 1)))  | @FID=[900, 901]", output);
            // Only outbound-sourced entries 91, 92 and 95 get link rows; entry 93, sourced from
            // consignment settlement, gets none.
            Assert.Contains("bulk insert T_SAL_SALOUTRETURNTABLE [{\"FLINKID\": 9101, \"FENTRYID\": 91, \"FID\": 900, \"FSBILLID\": 50, \"FSID\": 501}, "
                + "{\"FLINKID\": 9201, \"FENTRYID\": 92, \"FID\": 900, \"FSBILLID\": 50, \"FSID\": 502}, {\"FLINKID\": 9501, \"FENTRYID\": 95, \"FID\": 901, \"FSBILLID\": 51, \"FSID\": 511}]", output);
        }

        [Fact]
        public void SaveOfABillGeneratedForIOSAddsNoValidators()
        {
            // A bill generated for IOS registers no validator, so the suite check never runs.
            string output = Run.PlugIn("ReturnStock.Save", Save.Replace("GENERATED", "true").Replace("KIT", ""));
            Assert.DoesNotContain("validator", output);
            Assert.DoesNotContain("ReturnSuiteCheck01", output);
        }

        /// <summary>
        /// Bill 900 (stock org 1, owner 1) has entry 91 from consignment settlement 601 and 602,
        /// and entry 92 from outbound 501. Bill 901 (stock org 2, owner 3) has entry 95 from
        /// consignment 611. POINT is the stock-point answer, and RULE may add a second
        /// transfer-rule answer.
        /// </summary>
        private const string Returns = """
            {"formId": "SAL_RETURNSTOCK", "entities": {"FEntity": "SAL_RETURNSTOCKENTRY"}, "fields": {"FDate": "Date", "FStockOrgId": "StockOrgId"},
             "bills": [{"Id": 900, "FFormId": "SAL_RETURNSTOCK", "BillTypeID": {"Id": "ea4889bc7c004230babdbe8f6ef889b7"}, "StockOrgId": {"Id": 1},
                        "OwnerTypeIdHead": "BD_OwnerOrg", "OwnerIdHead": {"Id": 1}, "SAL_RETURNSTOCKFIN": [{"SettleOrgId": {"Id": 1}}],
                        "SAL_RETURNSTOCKENTRY": [{"Id": 91, "SrcBillTypeID": "SAL_ConsignmentSettle", "FEntity_Link": [{"SId": 601}, {"SId": 602}]},
                                                 {"Id": 92, "SrcBillTypeID": "SAL_OUTSTOCK", "FEntity_Link": [{"SId": 501}]}]},
                       {"Id": 901, "FFormId": "SAL_RETURNSTOCK", "BillTypeID": {"Id": "0dda70fa0c55451ab1d40d3f78400a4f"}, "StockOrgId": {"Id": 2},
                        "OwnerTypeIdHead": "BD_OwnerOrg", "OwnerIdHead": {"Id": 3}, "SAL_RETURNSTOCKFIN": [{"SettleOrgId": {"Id": 2}}],
                        "SAL_RETURNSTOCKENTRY": [{"Id": 95, "SrcBillTypeID": "SAL_ConsignmentSettle", "FEntity_Link": [{"SId": 611}]}]}],
             "answers": {"ICommonService.GetSystemProfile": "POINT", "IOverOrgSettleService.GetRule": {"Id": "rule"} RULE}}
            """;

        [Theory]
        [InlineData("ReturnStock.Audit", "2", "validator AuditValidator")]
        [InlineData("ReturnStock.UnAudit", "2", "validator IsPushValidator")]
        [InlineData("ReturnStock.Delete", "1", "DELETE FROM T_SAL_SALOUTRETURNTABLE WHERE FID IN (SELECT FID FROM TABLE(fn_StrSplit(@FID, ',', 1)))  | @FID=[900, 901]")]
        public void OperationsWriteBackTheConsignmentSettlementOfTheReturnedEntries(string plugIn, string point, string expected)
        {
            // Each operation reads the stock point, asserted here for org 2, and writes back only
            // the consignment sources 601, 602 and 611, never outbound 501. The expected argument
            // is the extra line each operation must print.
            string output = Run.PlugIn(plugIn, Returns.Replace("POINT", point).Replace("RULE", ""));
            Assert.DoesNotContain("error", output);
            Assert.Contains("call ICommonService.GetSystemProfile(2, \"STK_StockParameter\", \"UpdateStockPoint\", False) -> \"" + point + "\"", output);
            Assert.Contains("WHEN MATCHED THEN UPDATE SET TT.FBASERETURNQTY=ST.FBASERETURNQTY,TT.FRETURNQTY=ST.FRETURNQTY | @FID=[601, 602, 611]", output);
            Assert.Contains(expected, output);
        }

        [Fact]
        public void AuditWithoutTheTransferInRuleStopsOnlyTheBillSettledByAnotherOrg()
        {
            // With the second rule answer null, bill 901, whose owner 3 differs from its stock org
            // 2, is stopped with SalReturnStock001. Bill 900, owned by its own org 1, passes and
            // writes back 601 and 602 alone.
            string output = Run.PlugIn("ReturnStock.Audit", Returns.Replace("POINT", "2").Replace("RULE", ", \"IOverOrgSettleService.GetRule@2\": null"));
            Assert.Contains("error: Error SalReturnStock001 (bill 901, index 1, row 0)", output);
            Assert.DoesNotContain("SalReturnStock000", output);
            Assert.Contains("| @FID=[601, 602]", output);
        }

        [Fact]
        public void UnAuditOfAFormWithoutTheStockDateFieldsThrows()
        {
            // Renaming the fields key drops the date and stock-org field map, so UnAudit throws
            // before any MERGE.
            string output = Run.PlugIn("ReturnStock.UnAudit", Returns.Replace("\"fields\"", "\"other\"").Replace("POINT", "2").Replace("RULE", ""));
            Assert.Contains("exception KDException: The stock date fields are not loaded.", output);
            Assert.DoesNotContain("MERGE", output);
        }

        /// <summary>
        /// Return entries 91 and 92 carry 4 and 2.5, the link table answers 3, and REQROWS fills
        /// the KSQL_USERTABLES answer. Order entry 11 has stock-out 10 of 12, and entry 12 has a
        /// return of -10 with ReturnType Return. RULE1 commits stock-out to row 0 and RULE2 commits
        /// return to row 1.
        /// </summary>
        private const string WriteBack = """
            {"formId": "SAL_RETURNSTOCK", "entities": {"FEntity": "SAL_RETURNSTOCKENTRY"},
             "bills": [{"Id": 900, "StockOrgId": {"Id": 1}, "SAL_RETURNSTOCKENTRY": [{"Id": 91, "BaseunitQty": 4}, {"Id": 92, "BaseunitQty": 2.5}]}],
             "database": [{"contains": "T_SAL_RETURNSTOCKENTRY_LK", "rows": [{"FBaseQtyUp": 3}]}, {"contains": "KSQL_USERTABLES", "rows": REQROWS}],
             "answers": {"ICommonService.GetSystemProfile": "POINT", "IUnitConvertService.GetUnitConvertRate": {"ConvertNumerator": 1, "ConvertDenominator": 1}},
             "event": {"operation": "OPERATION",
               "source": {"formId": "SOURCE", "entities": {"FEntity": "SaleOrderEntry"},
                 "bills": [{"Id": 100, "BillTypeId": {"Id": "a300e2620037435492aed9842875b451"}, "SaleOrderEntry": [
                    {"Id": 11, "BaseStockOutQty": 10, "BaseUnitQty": 12}, {"Id": 12, "BaseReturnQty": -10, "BaseUnitQty": 12, "ReturnType": "Return"}]}]},
               "rules": [{"rule": "RULE1", "commitField": "FBaseStockOutQty", "sourceEntity": "FEntity", "entity": "FEntity"},
                         {"rule": "RULE2", "commitField": "FBaseReturnQty", "sourceEntity": "FEntity", "sourceRow": 1, "entity": "FEntity", "row": 1}]}}
            """;

        [Fact]
        public void WriteBackTakesTheLinkedQuantityOffAndAddsItBackForRedReturns()
        {
            string output = Run.PlugIn("ReturnStock.WriteBackNew", WriteBack.Replace("POINT", "2").Replace("OPERATION", "Audit").Replace("SOURCE", "SAL_SaleOrder")
                .Replace("RULE1", "0be3ca08-855f-461c-b6e3-11b22ebc7546").Replace("RULE2", "984c32ae-b9b6-4e0b-b7e6-84bd94762bb1").Replace("REQROWS", "[]"));
            Assert.Contains("read field keys: FBaseReturnQty, FBaseRemainOutQty, FRemainOutQty, FBaseReBackQty, FBaseUnitQty, FBaseDeliQty, FBaseStockOutQty, FReturnType, FBillTypeId", output);
            // At stock point 2 on Audit, three audit rule ids are added as an option.
            Assert.Contains("option RunByAuditRules = [\"14921b27-685c-4331-9c7b-8a0f9ecbe2c7\", \"114f176a-4fec-42d2-8c8f-645d5e07877e\", \"b7a55346-097c-48d3-b0b7-0b6c6c270275\"]", output);
            // Entry 11's stock-out drops by the linked 3 to 7, leaving remain-out 5 of its 12.
            // Entry 12's negative return rises by 3 to -7.
            Assert.Contains("SaleOrderEntry {Id: 11, BaseStockOutQty: 7, BaseUnitQty: 12, BaseRemainOutQty: 5, RemainOutQty: 5}", output);
            Assert.Contains("SaleOrderEntry {Id: 12, BaseReturnQty: -7, BaseUnitQty: 12, ReturnType: \"Return\", BaseRemainOutQty: -19, RemainOutQty: -19}", output);
            // The link quantity is read for return entry 92 against order entry 12.
            Assert.Contains("WHERE FENTRYID =92 AND FSID=12", output);
        }

        [Fact]
        public void WriteBackLeavesOtherRulesAndAddsNoAuditRulesForAnotherStockPoint()
        {
            string output = Run.PlugIn("ReturnStock.WriteBackNew", WriteBack.Replace("POINT", "1").Replace("OPERATION", "Audit").Replace("SOURCE", "SAL_SaleOrder")
                .Replace("RULE1", "other").Replace("RULE2", "other").Replace("REQROWS", "[]"));
            Assert.DoesNotContain("RunByAuditRules", output);
            Assert.DoesNotContain("T_SAL_RETURNSTOCKENTRY_LK", output);
            // With other rule ids, entry 11 keeps stock-out 10, yet remain-out is still filled as
            // 12 minus 10, which is 2.
            Assert.Contains("SaleOrderEntry {Id: 11, BaseStockOutQty: 10, BaseUnitQty: 12, BaseRemainOutQty: 2", output);
        }

        [Theory]
        [InlineData("Audit", "FTOTALRETURNBASEQTY+4", "FTOTALRETURNBASEQTY+2.5")]
        [InlineData("UnAudit", "FTOTALRETURNBASEQTY-4", "FTOTALRETURNBASEQTY-2.5")]
        public void BBCWriteBackAddsOnAuditAndTakesOffOtherwise(string operation, string first, string second)
        {
            // Against source CP_BBCReturnReq with a non-empty KSQL_USERTABLES answer, Audit adds
            // each return entry's quantity (4, then 2.5) to the request total, and UnAudit
            // subtracts it.
            string output = Run.PlugIn("ReturnStock.WriteBackBBCReturnReq", WriteBack.Replace("OPERATION", operation).Replace("SOURCE", "CP_BBCReturnReq")
                .Replace("RULE1", "SalReturnStock_BBCReturnReq_Stock").Replace("RULE2", "SalReturnStock_BBCReturnReq_Stock").Replace("REQROWS", "[{\"X\": 1}]"));
            // The status CASE expressions embed that signed quantity: the first uses row 91's 4,
            // the second row 92's 2.5.
            Assert.Contains("CASE WHEN FRETURNREQBASEQTY>" + first + " AND " + first + ">0 THEN 'H'", output);
            Assert.Contains("@FENTRYID=11", output);
            Assert.Contains("CASE WHEN FRETURNREQBASEQTY<=" + second + " THEN  'I'", output);
            Assert.Contains("MERGE INTO T_ESS_RETURNREQ T0", output);
            // The request header of bill 100 is merged as well as entry 11.
            Assert.Contains("| @FID=100", output);
        }

        [Theory]
        [InlineData("ReturnStock.WriteBackBBCReturnReq")]
        [InlineData("ReturnStock.WriteBackCredit")]
        public void BBCWriteBackWithoutTheRequestTableAndCreditWriteBackChangeNothing(string plugIn)
        {
            // An empty KSQL_USERTABLES answer keeps the BBC write-back from merging, and the
            // credit write-back merges nothing with this fixture.
            string output = Run.PlugIn(plugIn, WriteBack.Replace("OPERATION", "Audit").Replace("SOURCE", "CP_BBCReturnReq")
                .Replace("RULE1", "SalReturnStock_BBCReturnReq_Stock").Replace("RULE2", "SalReturnStock_BBCReturnReq_Stock").Replace("REQROWS", "[]"));
            Assert.DoesNotContain("MERGE", output);
        }
    }
}
