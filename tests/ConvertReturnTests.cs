/*
 * Runs the conversions that build return bills, return notices and outbound stocks from sales
 * orders, outbound stocks, PurMRB bills and return notices, and checks the printed bills, calls
 * and queries. Rates answers every exchange-rate call with 6.45678 at 4 decimals, so a filled rate
 * reads 6.4568, while a bill whose settle currency equals its local one gets 1. PurMRB and
 * ReturnNotice are whole inputs that single tests alter by string replacement. Several tests check
 * that a bill lacking a local currency does not stop the bills after it.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>Conversions to return bills and return notices.</summary>
    public class ConvertReturnTests
    {
        /// <summary>
        /// This is a JSON fragment, not a whole input: each test appends it after a trailing comma
        /// and closes the object with a brace. With no @ suffix, LoadBillTypePara answers
        /// BussinessType RETURN to any call.
        /// </summary>
        private const string Rates = """
            "answers": {"ICommonService.GetExchangeRateAndDecimal": {"Key": 6.45678, "Value": 4},
                        "IBusinessDataService.LoadBillTypePara": {"BussinessType": "RETURN"}}
            """;

        /// <summary>
        /// A given filter is joined with AND, and a null one is replaced outright. The expected
        /// strings keep the plug-in's exact spacing, including the leading space and the double
        /// space.
        /// </summary>
        [Theory]
        [InlineData("FDocumentStatus = 'C'", "FDocumentStatus = 'C' AND  abs(FBaseCanReturnQty) > 0 ")]
        [InlineData(null, " abs(FBaseCanReturnQty) > 0 ")]
        public void SaleOrderToSalReturnStockAddsTheReturnableQuantityToTheFilter(string filter, string expected)
        {
            // A null filter is written as the bare JSON literal; any other is quoted.
            string output = Run.PlugIn("SaleOrderToSalReturnStock", """{"event": {"filter": FILTER}}""".Replace("FILTER", filter == null ? "null" : "\"" + filter + "\""));
            Assert.Contains("FilterPolicySQL=\"" + expected + "\", PlugFilterDesc=\"可退数量（基本单位）必须大于0才允许下推！\"", output);
        }

        [Fact]
        public void SaleOrderToSalReturnStockFillsRateBusinessTypeAndMappingId()
        {
            // Bill 1 settles in its local currency 1 and bill 2 in currency 2. Both entries carry
            // a mapping id whose last &-separated part is 7.
            string output = Run.PlugIn("SaleOrderToSalReturnStock", """
                {"formId": "SAL_RETURNSTOCK", "entities": {"FEntity": "SAL_RETURNSTOCKENTRY"},
                 "bills": [{"Id": 1, "Date": "2024-05-01", "BillTypeID_Id": "BT1", "StockOrgId_Id": 12,
                            "SAL_RETURNSTOCKFIN": [{"LocalCurrId": {"Id": 1}, "ExchangeTypeId": {"Id": 1}, "SettleCurrId": {"Id": 1}}],
                            "SAL_RETURNSTOCKENTRY": [{"Id": 11, "MapId": {"Id": "a&b&7"}}]},
                           {"Id": 2, "Date": "2024-05-02", "BillTypeID_Id": "BT2", "StockOrgId_Id": 13,
                            "SAL_RETURNSTOCKFIN": [{"LocalCurrId": {"Id": 1}, "ExchangeTypeId": {"Id": 1}, "SettleCurrId": {"Id": 2}}],
                            "SAL_RETURNSTOCKENTRY": [{"Id": 21, "MapId": {"Id": "c&d&7"}}]}],
                """ + Rates + "}");
            // Bill 1 gets rate 1, since its settle and local currency are both 1.
            Assert.Contains("SettleCurrId_Id: 1, ExchangeRate: 1}", output);
            // The rate call passes settle currency 2, local currency 1, exchange type 1, and bill
            // 2's date twice.
            Assert.Contains("call ICommonService.GetExchangeRateAndDecimal(2, 1, 1, 2024-05-02 00:00:00, 2024-05-02 00:00:00)", output);
            // 6.45678 rounded to the answered 4 decimals is 6.4568.
            Assert.Contains("SettleCurrId_Id: 2, ExchangeRate: 6.4568}", output);
            // The bill-type parameters are read from the return-stock parameter form for BT2, and
            // both bills take BussinessType RETURN from the answer.
            Assert.Contains("LoadBillTypePara(\"Sal_RSrBillTypeParaSetting\", \"BT2\", True)", output);
            Assert.Equal(2, Regex.Matches(output, ", BussinessType: \"RETURN\"").Count);
            // The last part of the mapping id, 7, becomes the bill's stock org (12 for bill 1, 13
            // for bill 2), both in MapId and in MapId_Id.
            Assert.Contains("{Id: 11, MapId: {Id: \"a&b&12\"}, MapId_Id: \"a&b&12\"}", output);
            Assert.Contains("{Id: 21, MapId: {Id: \"c&d&13\"}, MapId_Id: \"c&d&13\"}", output);
        }

        /// <summary>W4: a bill without a local currency skips only its own rate; the next bill and the entries are still filled.</summary>
        [Theory]
        [InlineData("SaleOrderToSalReturnStock", "SAL_RETURNSTOCK")]
        [InlineData("SaleOrderToSalReturnNotice", "SAL_RETURNNOTICE")]
        [InlineData("SaleOrderToOutStock", "SAL_OUTSTOCK")]
        public void AMissingCurrencySkipsOnlyThatBill(string plugIn, string form)
        {
            // Bill 1 has no LocalCurrId in its finance row; bill 2 has one and settles in another
            // currency. Both orgs are given under the stock and the return names, so one input
            // fits all three forms whose names replace FORM.
            string output = Run.PlugIn(plugIn, """
                {"entities": {"FEntity": "FORMENTRY"}, "mainOrgField": "FSaleOrgId",
                 "bills": [{"Id": 1, "Date": "2024-05-01", "StockOrgId_Id": 12, "RetOrgId_Id": 12, "SaleOrgId": {"Id": 3}, "OwnerIdHead_Id": 5,
                            "FORMFIN": [{"ExchangeTypeId": {"Id": 1}, "SettleCurrId": {"Id": 2}}],
                            "FORMENTRY": [{"Id": 11, "MapId": {"Id": "a&b&7"}, "CustMatID": {"Id": "a&b&7"}, "OwnerID_Id": 5, "FEntity_Link": []}]},
                           {"Id": 2, "Date": "2024-05-02", "StockOrgId_Id": 13, "RetOrgId_Id": 13, "SaleOrgId": {"Id": 3}, "OwnerIdHead_Id": 5,
                            "FORMFIN": [{"LocalCurrId": {"Id": 1}, "ExchangeTypeId": {"Id": 1}, "SettleCurrId": {"Id": 2}}],
                            "FORMENTRY": [{"Id": 21, "MapId": {"Id": "c&d&7"}, "CustMatID": {"Id": "c&d&7"}, "OwnerID_Id": 5, "FEntity_Link": []}]}],
                """.Replace("FORM", form) + Rates + "}");
            Assert.DoesNotContain("exception", output);
            Assert.Contains("ExchangeRate: 6.4568", output);
            // Exactly one business type is written, so only one of the two bills gets it. The
            // mapping ids of both bills still take their org, 12 and 13.
            Assert.Single(Regex.Matches(output, ", BussinessType: \"RETURN\""));
            Assert.Contains("\"a&b&12\"", output);
            Assert.Contains("\"c&d&13\"", output);
        }

        /// <summary>With suite products on, a repeated row id gets a new one and the son rows follow their parent; with it off nothing changes.</summary>
        [Theory]
        [InlineData("SaleOrderToSalReturnStock", "SAL_RETURNSTOCK")]
        [InlineData("SaleOrderToSalReturnNotice", "SAL_RETURNNOTICE")]
        [InlineData("OutStockToSalReturnNotice", "SAL_RETURNNOTICE")]
        [InlineData("OutStockToSalReturnStock", "SAL_RETURNSTOCK")]
        [InlineData("SaleOrderToOutStock", "SAL_OUTSTOCK")]
        public void AfterConvertRenumbersRepeatedSuiteRows(string plugIn, string form)
        {
            // Each bill has three rows: two parents sharing RowId P and a son pointing at P.
            // Replacing N with the bill number gives ids 11 to 13 in bill 1 and 21 to 23 in bill
            // 2.
            const string rows = """
                [{"Id": N1, "RowId": "P", "RowType": "Parent", "OwnerID_Id": 5, "FEntity_Link": []},
                 {"Id": N2, "RowId": "P", "RowType": "Parent", "OwnerID_Id": 5, "FEntity_Link": []},
                 {"Id": N3, "RowId": "S", "RowType": "Son", "ParentRowId": "P", "OwnerID_Id": 5, "FEntity_Link": []}]
                """;
            // The @1 and @2 answers turn the suite-product profile on for the first call and off
            // for the second, so only bill 1 is renumbered.
            string output = Run.PlugIn(plugIn, """
                {"entities": {"FEntity": "FORMENTRY"}, "mainOrgField": "FSaleOrgId",
                 "bills": [{"Id": 1, "SaleOrgId": {"Id": 3}, "OwnerIdHead_Id": 5, "FORMFIN": [{"ExchangeRate": 1, "LocalCurrId": {"Id": 1}, "ExchangeTypeId": {"Id": 1}, "SettleCurrId": {"Id": 1}}], "FORMENTRY": ROWS1},
                           {"Id": 2, "SaleOrgId": {"Id": 4}, "OwnerIdHead_Id": 5, "FORMFIN": [{"ExchangeRate": 1, "LocalCurrId": {"Id": 1}, "ExchangeTypeId": {"Id": 1}, "SettleCurrId": {"Id": 1}}], "FORMENTRY": ROWS2}],
                 "answers": {"ICommonService.GetSystemProfile@1": true, "ICommonService.GetSystemProfile@2": false}}
                """.Replace("FORM", form).Replace("ROWS1", rows.Replace("N", "1")).Replace("ROWS2", rows.Replace("N", "2")));
            // The repeated parent, row 12, must get a new 36-character hyphenated id. The regex
            // captures it so that the son's parent link can be checked against it; an empty
            // capture means no renumbering happened.
            string newId = Regex.Match(output, "Id: 12, RowId: \"([0-9a-f-]{36})\"").Groups[1].Value;
            Assert.NotEqual("", newId);
            Assert.Contains("{Id: 11, RowId: \"P\"", output);
            // The son follows the new id rather than the first P row, which keeps P.
            Assert.Contains("{Id: 13, RowId: \"S\", RowType: \"Son\", ParentRowId: \"" + newId + "\"", output);
            // Bill 2 keeps both P rows and the son's link unchanged.
            Assert.Contains("{Id: 22, RowId: \"P\"", output);
            Assert.Contains("{Id: 23, RowId: \"S\", RowType: \"Son\", ParentRowId: \"P\"", output);
        }

        [Fact]
        public void SaleOrderToSalReturnNoticeFillsRateAndPointsTheMappingIdAtTheReturnOrg()
        {
            // Both bills start with rate 5. Bill 1, settling in currency 2, must get 6.4568, and
            // bill 2, settling in its local currency, must get 1. The mapping ids take the return
            // org, 12 and 13.
            string output = Run.PlugIn("SaleOrderToSalReturnNotice", """
                {"formId": "SAL_RETURNNOTICE", "entities": {"FEntity": "SAL_RETURNNOTICEENTRY"},
                 "bills": [{"Id": 1, "Date": "2024-05-01", "BillTypeID_Id": "BT1", "RetOrgId_Id": 12,
                            "SAL_RETURNNOTICEFIN": [{"ExchangeRate": 5, "LocalCurrId": {"Id": 1}, "ExchangeTypeId": {"Id": 1}, "SettleCurrId": {"Id": 2}}],
                            "SAL_RETURNNOTICEENTRY": [{"Id": 11, "MapId": {"Id": "a&b&7"}}]},
                           {"Id": 2, "Date": "2024-05-02", "BillTypeID_Id": "BT2", "RetOrgId_Id": 13,
                            "SAL_RETURNNOTICEFIN": [{"ExchangeRate": 5, "LocalCurrId": {"Id": 1}, "ExchangeTypeId": {"Id": 1}, "SettleCurrId": {"Id": 1}}],
                            "SAL_RETURNNOTICEENTRY": [{"Id": 21, "MapId": {"Id": "c&d&7"}}]}],
                """ + Rates + "}");
            Assert.Contains("{ExchangeRate: 6.4568, LocalCurrId", output);
            Assert.Contains("{ExchangeRate: 1, LocalCurrId", output);
            // Here the parameters come from the return-notice parameter form, for BT1.
            Assert.Contains("LoadBillTypePara(\"Sal_RNBillTypeParaSetting\", \"BT1\", True)", output);
            Assert.Contains("{Id: 11, MapId: {Id: \"a&b&12\"}", output);
            Assert.Contains("{Id: 21, MapId: {Id: \"c&d&13\"}", output);
        }

        [Fact]
        public void OutStockToSalReturnNoticeFillsRateAndBusinessType()
        {
            // The currencies are the same as in the test above, but the bills carry no org and row
            // 21 has no mapping id. The mapping id a&b&7 keeps its value and is only copied to
            // MapId_Id.
            string output = Run.PlugIn("OutStockToSalReturnNotice", """
                {"formId": "SAL_RETURNNOTICE", "entities": {"FEntity": "SAL_RETURNNOTICEENTRY"},
                 "bills": [{"Id": 1, "Date": "2024-05-01", "BillTypeID_Id": "BT1",
                            "SAL_RETURNNOTICEFIN": [{"ExchangeRate": 5, "LocalCurrId": {"Id": 1}, "ExchangeTypeId": {"Id": 1}, "SettleCurrId": {"Id": 2}}],
                            "SAL_RETURNNOTICEENTRY": [{"Id": 11, "MapId": {"Id": "a&b&7"}}]},
                           {"Id": 2, "Date": "2024-05-02", "BillTypeID_Id": "BT2",
                            "SAL_RETURNNOTICEFIN": [{"ExchangeRate": 5, "LocalCurrId": {"Id": 1}, "ExchangeTypeId": {"Id": 1}, "SettleCurrId": {"Id": 1}}],
                            "SAL_RETURNNOTICEENTRY": [{"Id": 21}]}],
                """ + Rates + "}");
            Assert.Contains("{ExchangeRate: 6.4568, LocalCurrId", output);
            Assert.Contains("{ExchangeRate: 1, LocalCurrId", output);
            Assert.Contains("LoadBillTypePara(\"Sal_RNBillTypeParaSetting\", \"BT2\", True)", output);
            // Both bills get the RETURN business type.
            Assert.Equal(2, Regex.Matches(output, ", BussinessType: \"RETURN\"").Count);
            Assert.Contains("MapId_Id: \"a&b&7\"", output);
        }

        [Fact]
        public void OutStockToSalReturnStockSplitsRowsByWantedRefusedAndRepairedQuantities()
        {
            // The return-type field is declared as an assistant field of the entry so the plug-in
            // can set it on rows. Bill 1's rate is 0 and bill 2's is 7, and both settle in
            // currency 2. The database answers the outbound-entry query for 1001 to 1003; 2001 has
            // no row.
            string output = Run.PlugIn("OutStockToSalReturnStock", """
                {"formId": "SAL_RETURNSTOCK", "entities": {"FEntity": "SAL_RETURNSTOCKENTRY"},
                 "fields": {"FReturnType": {"property": "ReturnType", "kind": "AssistantField", "entity": "FEntity"}},
                 "bills": [{"Id": 1, "Date": "2024-05-01", "BillTypeID_Id": "BT1",
                            "SAL_RETURNSTOCKFIN": [{"ExchangeRate": 0, "LocalCurrId": {"Id": 1}, "ExchangeTypeId": {"Id": 1}, "SettleCurrId": {"Id": 2}}],
                            "SAL_RETURNSTOCKENTRY": [{"Id": 11, "MaterialId": {"Id": 500}, "FEntity_Link": [{"SID": 1001}]},
                                                     {"Id": 12, "MaterialId": {"Id": 501}, "FEntity_Link": [{"SID": 1002}]},
                                                     {"Id": 13, "MaterialId": {"Id": 502}, "FEntity_Link": [{"SID": 1003}]}]},
                           {"Id": 2, "Date": "2024-05-02", "BillTypeID_Id": "BT2",
                            "SAL_RETURNSTOCKFIN": [{"ExchangeRate": 7, "LocalCurrId": {"Id": 1}, "ExchangeTypeId": {"Id": 1}, "SettleCurrId": {"Id": 2}}],
                            "SAL_RETURNSTOCKENTRY": [{"Id": 21, "MaterialId": {"Id": 503}, "FEntity_Link": [{"SID": 2001}]}]}],
                 "database": [{"contains": "FROM T_SAL_OUTSTOCKENTRY", "rows": [
                   {"FENTRYID": 1001, "FISREPAIR": "1", "FWANTRETQTY": 4, "FREFUSEQTY": 0, "FREPAIRQTY": 0, "FREALQTY": 10, "FBASEUNITQTY": 20, "FRETURNNOTE": "want"},
                   {"FENTRYID": 1002, "FISREPAIR": "0", "FWANTRETQTY": 0, "FREFUSEQTY": 5, "FREPAIRQTY": 5, "FREALQTY": 10, "FBASEUNITQTY": 10},
                   {"FENTRYID": 1003, "FISREPAIR": "0", "FWANTRETQTY": 0, "FREFUSEQTY": 6, "FREPAIRQTY": 2, "FREALQTY": 10, "FBASEUNITQTY": 10}]}],
                 "event": {"filter": "FDocumentStatus = 'C'", "filterDesc": "Audited. "},
                """ + Rates + "}");
            // The filter gains a NOT EXISTS test against materials flagged for return checking,
            // and the description gains its note after the given one.
            Assert.Contains("FilterPolicySQL=\"FDocumentStatus = 'C' AND  NOT EXISTS  (SELECT 1 FROM T_BD_MATERIALQUALITY B WHERE B.FCHECKRETURN = '1' AND B.FMATERIALID=FMaterialID) \", PlugFilterDesc=\"Audited. 退货需检验物料", output);
            // Bill 1's zero rate is filled with 6.4568, while bill 2 keeps its 7.
            Assert.Contains("ExchangeRate: 6.4568", output);
            Assert.Contains("ExchangeRate: 7", output);
            // The linked source entries of both bills are all read in one query.
            Assert.Contains("@FENTRYID=[1001, 1002, 1003, 2001]", output);
            // This is a fixed return-type id; the assertions expect it on rows 11 and 12 and on
            // the new row, but not on row 13.
            const string reason = "ReturnType_Id: \"b9349cf911cd4fdbbf18bec028ee7fe1\"";
            // Source 1001 is flagged for repair, with a wanted quantity of 4 against 10 real and
            // 20 base units. Row 11 becomes 8, keeps the return note and has no refuse flag.
            Assert.Contains(reason + ", BaseUnitQty: 8, Note: \"want\", RefuseFlag: False, RealQty: 8", output);
            // Source 1002 refuses 5 and repairs all 5, so row 12 takes 5, the refuse flag and the
            // return type without being split.
            Assert.Contains("{Id: 12, MaterialId: {Id: 501}, MaterialId_Id: 501, BaseUnitQty: 5, RefuseFlag: True, RealQty: 5, SalUnitQty: 5, SalBaseQty: 5, ReturnType", output);
            // Source 1003 refuses 6, of which 2 are repaired, so row 13 keeps the other 4 without
            // a return type.
            Assert.Contains("{Id: 13, MaterialId: {Id: 502}, MaterialId_Id: 502, RefuseFlag: True, BaseUnitQty: 4, RealQty: 4, SalUnitQty: 4, SalBaseQty: 4}", output);
            // The 2 repaired units go to a new row with id 0 and the return type. It takes Seq 4,
            // after the three existing rows, and its link carries 2 as both the old and the new
            // base quantity.
            Assert.Contains("{Id: 0, MaterialId: {Id: 502}, MaterialId_Id: 502, RefuseFlag: True, BaseUnitQty: 2, RealQty: 2, SalUnitQty: 2, SalBaseQty: 2, ReturnType", output);
            Assert.Contains(reason + ", Seq: 4}", output);
            Assert.Contains("FEntity_Link {SID: 1003, BaseUnitQtyOld: 2, BaseUnitQty: 2", output);
            // Source 2001 has no database row, so row 21 is left as it came.
            Assert.Contains("{Id: 21, MaterialId: {Id: 503}, MaterialId_Id: 503}", output);
        }

        [Fact]
        public void PurMRBToSalReturnFillsCustomerStockOrgAndSettleOrgOfTheLockedType()
        {
            string output = Run.PlugIn("PurMRBToSalReturn", PurMRB.Replace("MATERIAL", "{\"Id\": 501}"));
            // The plug-in queries the source bill types. Only source bill 100 has the type given
            // in sourceData.
            Assert.Contains("query: SelectItems=[FBillTypeID]", output);
            Assert.Contains("ExchangeRate: 6.4568", output);
            // The customer is looked up by sale org 3 and correspond org 30. Only that query has a
            // database row, so bill 1 gets customer 77, loaded, plus stock org 15, while bill 2
            // gets customer 0 and null.
            Assert.Contains("sql select fcustId from t_bd_customer where fuseorgid=3  and fcorrespondorgid=30", output);
            Assert.Contains("BussinessType: \"RETURN\", RetcustId_Id: 77, RetcustId: {Name: \"loaded\"}, StockOrgId_Id: 15", output);
            Assert.Contains("BussinessType: \"RETURN\", RetcustId_Id: 0, RetcustId: null}", output);
            Assert.Contains("SettleOrgId: {Id: 9}", output);
            // Only bill 1, whose source has that bill type, asks for a settle org by its sale org
            // 3 and gets 9.
            Assert.Contains("call ISaleService.SetSettleOrgDefValueBySaleOrgBizRelationship(3) -> 9", output);
            Assert.DoesNotContain("SetSettleOrgDefValueBySaleOrgBizRelationship(4)", output);
        }

        [Fact]
        public void PurMRBToSalReturnStopsOnAMaterialMissingInTheTargetOrg()
        {
            string output = Run.PlugIn("PurMRBToSalReturn", PurMRB.Replace("MATERIAL", "null"));
            // An entry without a material makes the conversion throw KDException, which the run
            // prints.
            Assert.Contains("exception KDException: 物料在目标组织不存在，生成销售退货单失败", output);
        }

        [Fact]
        public void PurMRBToSalReturnFillsLaterBillsWhenOneLacksItsCurrency()
        {
            // The replaced text matches only bill 1's finance row, since bill 2 settles in
            // currency 1. Bill 1 loses its local currency but still gets its business type, and
            // bill 2 still gets rate 1.
            string output = Run.PlugIn("PurMRBToSalReturn", PurMRB.Replace("MATERIAL", "{\"Id\": 501}").Replace("[{\"LocalCurrId\": {\"Id\": 1}, \"ExchangeTypeId\": {\"Id\": 1}, \"SettleCurrId\": {\"Id\": 2}}]", "[{\"LocalCurrId\": null}]"));
            Assert.Contains("bill {Id: 1, Date: \"2024-05-01\", BillTypeID_Id: \"BT1\", SaleOrgId_Id: 3, CorrespondOrgId_Id: 30, BussinessType: \"RETURN\"", output);
            Assert.Contains("SettleCurrId: {Id: 1}, SettleCurrId_Id: 1, ExchangeRate: 1}", output);
        }

        /// <summary>
        /// MATERIAL is replaced by each test with bill 2's material. The SubHeadEntity name places
        /// the settle-org field on the finance rows. GetDefaultChannelStockOrgId answers only its
        /// first call, with 15.
        /// </summary>
        private const string PurMRB = """
            {"formId": "SAL_RETURNSTOCK", "entities": {"FEntity": "SAL_RETURNSTOCKENTRY", "SubHeadEntity": "SAL_RETURNSTOCKFIN"},
             "fields": {"FStockOrgId": {"property": "StockOrgId", "kind": "OrgField"}, "FRetcustId": {"property": "RetcustId", "kind": "BaseDataField"},
                        "FSettleOrgId": {"property": "SettleOrgId", "kind": "BaseDataField", "entity": "SubHeadEntity"}},
             "bills": [{"Id": 1, "Date": "2024-05-01", "BillTypeID_Id": "BT1", "SaleOrgId_Id": 3, "CorrespondOrgId_Id": 30,
                        "SAL_RETURNSTOCKFIN": [{"LocalCurrId": {"Id": 1}, "ExchangeTypeId": {"Id": 1}, "SettleCurrId": {"Id": 2}}],
                        "SAL_RETURNSTOCKENTRY": [{"Id": 11, "MaterialId": {"Id": 500}, "FEntity_Link": [{"SID": 1001, "SBillId": 100}]}]},
                       {"Id": 2, "Date": "2024-05-02", "BillTypeID_Id": "BT2", "SaleOrgId_Id": 4, "CorrespondOrgId_Id": 40,
                        "SAL_RETURNSTOCKFIN": [{"LocalCurrId": {"Id": 1}, "ExchangeTypeId": {"Id": 1}, "SettleCurrId": {"Id": 1}}],
                        "SAL_RETURNSTOCKENTRY": [{"Id": 21, "MaterialId": MATERIAL, "FEntity_Link": [{"SID": 2001, "SBillId": 200}]}]}],
             "database": [{"contains": "fcorrespondorgid=30", "rows": [{"fcustId": 77}]}],
             "answers": {"ICommonService.GetExchangeRateAndDecimal": {"Key": 6.45678, "Value": 4}, "IBusinessDataService.LoadBillTypePara": {"BussinessType": "RETURN"},
               "IDRPBaseService.GetDefaultChannelStockOrgId@1": 15, "IViewService.LoadSingle": {"Name": "loaded"},
               "ISaleService.SetSettleOrgDefValueBySaleOrgBizRelationship": 9},
             "event": {"sourceData": [{"FID": 100, "FBillTypeId": "8f32d0db72e14464a3bd093b0a5e1813"}, {"FID": 200, "FBillTypeId": "other"}]}}
            """;

        [Fact]
        public void ReturnNoticeToSalReturnStockSplitsCheckedRowsByQualityType()
        {
            // Only the checked rows, 11 and 21, have their source rows read.
            string output = Run.PlugIn("ReturnNoticeToSalReturnStock", ReturnNotice);
            // The filter is widened with a clause on FIsReturnCheck.
            Assert.Contains("FilterPolicySQL=\"FDocumentStatus = 'C' AND ( FIsReturnCheck = '0' ", output);
            Assert.Contains("ExchangeRate: 6.4568", output);
            Assert.Contains("@FENTRYID=[1001, 2001]", output);
            // Source 1001 has 5 qualified units (1 already joined), 3 unqualified and 2 junked.
            // Row 11 keeps the 4 remaining qualified units, with MustQty 5 and status 10000.
            Assert.Contains("{Id: 11, IsReturnCheck: True, MaterialID_Id: 500, StockStatusId: {Id: 10000}, StockStatusId_Id: 10000, SalUnitQty: 4, SalBaseQty: 4, BaseUnitQty: 4, MustQty: 5, RealQty: 4, PriceUnitQty: 4, PriceBaseQty: 4, QualifyType: \"hgth\"}", output);
            Assert.Contains("{Id: 12, IsReturnCheck: False, MaterialID_Id: 501}", output);
            // The 3 unqualified and 2 junked units go to new rows at Seq 4 and 5, each with its
            // own status and quality type.
            Assert.Contains("StockStatusId_Id: 10257, SalUnitQty: 3, SalBaseQty: 3, BaseUnitQty: 3, MustQty: 3, RealQty: 3, PriceUnitQty: 3, PriceBaseQty: 3, QualifyType: \"bhgth\", Seq: 4}", output);
            Assert.Contains("StockStatusId_Id: 10006, SalUnitQty: 2, SalBaseQty: 2, BaseUnitQty: 2, MustQty: 2, RealQty: 2, PriceUnitQty: 2, PriceBaseQty: 2, QualifyType: \"bfth\", Seq: 5}", output);
            // Source 2001 has only junked units, 4 less 1 joined. Row 21 is set to 3 with the
            // junked status and is not split.
            Assert.Contains("{Id: 21, IsReturnCheck: True, MaterialID_Id: 503, StockStatusId: {Id: 10006}, StockStatusId_Id: 10006, SalUnitQty: 3", output);
        }

        [Fact]
        public void ReturnNoticeToSalReturnStockFromBarcodeCollectionNeitherFiltersNorSplits()
        {
            // With IsFromWMS set in the option variables, the filter is kept as given (the newline
            // ends it), no source query runs and the rows stay as they are, but the rate is still
            // filled.
            string output = Run.PlugIn("ReturnNoticeToSalReturnStock", ReturnNotice.Replace("\"event\"", "\"option\": {\"variables\": {\"IsFromWMS\": true}}, \"event\""));
            Assert.Contains("FilterPolicySQL=\"FDocumentStatus = 'C'\"\n", output);
            Assert.Contains("ExchangeRate: 6.4568", output);
            Assert.DoesNotContain("T_SAL_RETURNNOTICEENTRY", output);
            Assert.Contains("{Id: 11, IsReturnCheck: True, MaterialID_Id: 500}", output);
        }

        [Fact]
        public void ReturnNoticeToSalReturnStockFillsLaterBillsWhenOneLacksItsCurrency()
        {
            // As with PurMRB, only bill 1's finance row is replaced, and bill 2 still gets rate 1.
            string output = Run.PlugIn("ReturnNoticeToSalReturnStock", ReturnNotice.Replace("[{\"LocalCurrId\": {\"Id\": 1}, \"ExchangeTypeId\": {\"Id\": 1}, \"SettleCurrId\": {\"Id\": 2}}]", "[{\"LocalCurrId\": null}]"));
            Assert.Contains("SettleCurrId: {Id: 1}, SettleCurrId_Id: 1, ExchangeRate: 1}", output);
        }

        /// <summary>
        /// Bill 1 has one checked and one unchecked row, and bill 2 one checked row. The database
        /// answers the return-notice entry query with the qualified, unqualified and junked
        /// quantities and how much of each is already joined.
        /// </summary>
        private const string ReturnNotice = """
            {"formId": "SAL_RETURNSTOCK", "entities": {"FEntity": "SAL_RETURNSTOCKENTRY"},
             "fields": {"FSTOCKSTATUSID": {"property": "StockStatusId", "kind": "BaseDataField", "entity": "FEntity"}},
             "bills": [{"Id": 1, "Date": "2024-05-01", "SAL_RETURNSTOCKFIN": [{"LocalCurrId": {"Id": 1}, "ExchangeTypeId": {"Id": 1}, "SettleCurrId": {"Id": 2}}],
                        "SAL_RETURNSTOCKENTRY": [{"Id": 11, "IsReturnCheck": true, "MaterialID_Id": 500, "FEntity_Link": [{"SID": 1001}]},
                                                 {"Id": 12, "IsReturnCheck": false, "MaterialID_Id": 501, "FEntity_Link": [{"SID": 1002}]}]},
                       {"Id": 2, "Date": "2024-05-02", "SAL_RETURNSTOCKFIN": [{"LocalCurrId": {"Id": 1}, "ExchangeTypeId": {"Id": 1}, "SettleCurrId": {"Id": 1}}],
                        "SAL_RETURNSTOCKENTRY": [{"Id": 21, "IsReturnCheck": true, "MaterialID_Id": 503, "FEntity_Link": [{"SID": 2001}]}]}],
             "database": [{"contains": "T_SAL_RETURNNOTICEENTRY", "rows": [
               {"FENTRYID": 1001, "FQualifiedQty": 5, "FJoinQualifiedQty": 1, "FUnqualifiedQty": 3, "FJoinUnqualifiedQty": 0, "FJunkedQty": 2, "FJoinJunkedQty": 0},
               {"FENTRYID": 2001, "FQualifiedQty": 0, "FJoinQualifiedQty": 0, "FUnqualifiedQty": 0, "FJoinUnqualifiedQty": 0, "FJunkedQty": 4, "FJoinJunkedQty": 1}]}],
             "answers": {"ICommonService.GetExchangeRateAndDecimal": {"Key": 6.45678, "Value": 4}},
             "event": {"filter": "FDocumentStatus = 'C'"}}
            """;
    }
}
