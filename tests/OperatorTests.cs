/*
 * Exercises the operator and operator-group Save and Delete plug-ins. In the Save and Delete
 * texts, Replace swaps the words DEFAULT, TYPE and ANSWER for each test, so one scenario covers
 * duplicate default groups, operator types and each reference service. The checks cover the view
 * queries and cache evictions after a save. For a delete, they check which entries are kept with
 * an error and which reach ISaleService.DeleteOperatorOrOperatorGroupById.
 */
using Xunit;

namespace Tests
{
    public class OperatorTests
    {
        /// <summary>
        /// Bill 1 is type XSY, and its entry 11 has two detail rows; each test sets the second
        /// row's IsDefault. The view rows 11 and 21 are entry ids, not bill ids.
        /// </summary>
        private const string Save = """
            {"formId": "BD_OPERATOR", "entities": {"FEntity": "BD_OPERATORENTRY"}, "operation": "Save",
             "bills": [{"Id": 1, "OperatorType": "XSY", "BD_OPERATORENTRY": [
                         {"Id": 11, "StaffId": {"Id": 5, "Name": "Li"}, "BD_OPERATORDETAILS": [{"IsDefault": true}, {"IsDefault": DEFAULT}]}]},
                       {"Id": 2, "OperatorType": "TYPE", "BD_OPERATORENTRY": [
                         {"Id": 21, "StaffId": {"Id": 6, "Name": "Wang"}, "BD_OPERATORDETAILS": [{"IsDefault": true}]}]}],
             "database": [{"contains": "V_BD_SALESMAN", "rows": [{"FID": 11}, {"FID": 21}]}]}
            """;

        [Fact]
        public void SaveOfTwoSalesmenEvictsTheirIdsFromTheSalesmanView()
        {
            string output = Run.PlugIn("Operator.Save", Save.Replace("DEFAULT", "false").Replace("TYPE", "XSY"));
            // The ids passed as @FHeadFId are entry ids 11 and 21. Both are evicted, in that
            // order, after the BD_Saler metadata load.
            Assert.Contains("sql select FID from V_BD_SALESMAN v where EXISTS (SELECT 1 FROM TABLE(fn_StrSplit(@FHeadFId, ',', 1)) B WHERE B.FID = v.fid)  | @FHeadFId=[11, 21]", output);
            Assert.Contains("call IMetaDataService.Load(\"BD_Saler\")\ncache remove BD_Saler 11\ncache remove BD_Saler 21\n", output);
        }

        [Fact]
        public void SaveOfAStaffMemberWithTwoDefaultGroupsStopsThatBill()
        {
            string output = Run.PlugIn("Operator.Save", Save.Replace("DEFAULT", "true").Replace("TYPE", "XSY"));
            // The error names row 1 and the staff member Li. Only bill 1 stops, so the later query
            // carries entry 21 alone.
            Assert.Contains("error: Error DuplicateDefaultGroup (bill 11, index 0, row 0): 第1行分录，职员[Li]的默认业务组只能有一个！", output);
            Assert.Contains("1 bill(s) stopped", output);
            Assert.Contains("@FHeadFId=[21]", output);
        }

        [Fact]
        public void SaveOfAServiceOperatorQueriesNoNamelessView()
        {
            // Bill 2, typed FWRY, must not produce a query or a metadata load with an empty name,
            // while bill 1's entry 11 is still evicted.
            string output = Run.PlugIn("Operator.Save", Save.Replace("DEFAULT", "false").Replace("TYPE", "FWRY"));
            Assert.Contains("cache remove BD_Saler 11", output);
            Assert.DoesNotContain("from  v", output);
            Assert.DoesNotContain("Load(\"\")", output);
        }

        /// <summary>
        /// Staff and organization names come as per-locale objects, and SelEntryIds selects both
        /// entries of the single bill.
        /// </summary>
        private const string Delete = """
            {"formId": "BD_OPERATOR", "entities": {"FEntity": "BD_OPERATORENTRY"}, "operation": "Delete",
             "bills": [{"Id": 1, "OperatorType": "TYPE", "BD_OPERATORENTRY": [
                         {"Id": 11, "StaffId": {"Id": 5, "Name": {"2052": "Li"}}, "BizOrgId": {"Id": 1, "Name": {"2052": "Org1"}}},
                         {"Id": 12, "StaffId": {"Id": 6, "Name": {"2052": "Wang"}}, "BizOrgId": {"Id": 1, "Name": {"2052": "Org1"}}}]}],
             "option": {"variables": {"SelEntryIds": [11, 12]}},
             "answers": {ANSWER}}
            """;

        [Theory]
        [InlineData("\"IBaseDataService.GetBaseDataRefInfo\": [{\"Id\": 11, \"FormName\": \"Order\"}, {\"Id\": 11, \"FormName\": \"Outbound\"}]", "OperatorRef001")]
        [InlineData("\"IBDService.GetIsRefByCustArchives\": {\"11\": \"Order\"}", "OperatorRef002")]
        public void DeleteKeepsAReferencedEntryAndDeletesTheOther(string answer, string code)
        {
            string output = Run.PlugIn("Operator.Delete", Delete.Replace("TYPE", "XSY").Replace("ANSWER", answer));
            // Either reference source blocks entry 11 with its own code. The message names only
            // Order, although the first answer lists two forms, and entry 12 is still deleted.
            Assert.Contains("result error: Error " + code + " (bill 1, index 0, row 0): 业务组织【Org1】下销售员【Li】被Order引用,不允许删除！\nresult: 删除成功 12", output);
            Assert.Contains("call ISaleService.DeleteOperatorOrOperatorGroupById([1], [12], \"Operator\")", output);
        }

        [Fact]
        public void DeleteOfAnUnknownTypeChecksNoReferences()
        {
            // An operator type of ABC skips both reference checks, so both selected entries are
            // deleted.
            string output = Run.PlugIn("Operator.Delete", Delete.Replace("TYPE", "ABC").Replace("ANSWER", "\"IBaseDataService.GetBaseDataRefInfo\": [{\"Id\": 11}]"));
            Assert.DoesNotContain("GetBaseDataRefInfo", output);
            Assert.Contains("call ISaleService.DeleteOperatorOrOperatorGroupById([1], [11, 12], \"Operator\")", output);
        }

        [Fact]
        public void GroupDeleteGivesAFatalErrorForAReferencedEntryAndDeletesTheOthers()
        {
            string output = Run.PlugIn("OperatorGroup.Delete", """
                {"formId": "BD_OperatorGroup", "operation": "Delete",
                 "bills": [{"Id": 1, "OperatorGroupType": "xsz", "BD_OPERATORGROUPENTRY": [
                             {"Id": 11, "Number": "G01", "BizOrgId": {"Id": 1, "Name": {"2052": "Org1"}}},
                             {"Id": 12, "Number": "G02", "BizOrgId": {"Id": 1, "Name": {"2052": "Org1"}}}]},
                           {"Id": 2, "OperatorGroupType": "KCZ", "BD_OPERATORGROUPENTRY": [{"Id": 21, "Number": "G03", "BizOrgId": {"Id": 2, "Name": {"2052": "Org2"}}}]}],
                 "option": {"variables": {"SelEntryIds": [11, 12, 21]}},
                 "answers": {"IBaseDataService.GetBaseDataRefInfo@1": [{"Id": 12, "FormName": "Order"}]}}
                """);
            // The lowercase xsz bill is still checked, and its block is a FatalError. Entry 21 of
            // the KCZ bill succeeds, and the delete call lists both bills with entries 11 and 21
            // but not 12.
            Assert.Contains("result error: FatalError OperatorGroupRef001 (bill 1, index 0, row 0): 业务组织【Org1】下销售组【G02】被Order引用,不允许删除！", output);
            Assert.Contains("result: 删除成功 21 True 业务组织【Org2】下库存组【G03】删除成功！", output);
            Assert.Contains("call ISaleService.DeleteOperatorOrOperatorGroupById([1, 2], [11, 21], \"OperatorGroup\")", output);
        }

        [Fact]
        public void GroupSaveEvictsTheSavedEntriesFromTheCache()
        {
            string output = Run.PlugIn("OperatorGroup.Save", """
                {"formId": "BD_OperatorGroup", "operation": "Save",
                 "bills": [{"Id": 1, "BD_OPERATORGROUPENTRY": [{"Id": 11}, {"Id": 12}]}, {"Id": 2, "BD_OPERATORGROUPENTRY": [{"Id": 12}, {"Id": 21}]}],
                 "database": [{"contains": "V_BD_OPERATORGROUP", "rows": [{"FENTRYID": 11}, {"FENTRYID": 21}]}]}
                """);
            // Entry 12 appears in both bills but is passed once. Only the entries the view
            // returns, 11 and 21, are evicted.
            Assert.Contains("B.FID = v.FENTRYID)  | @FHeadFId=[11, 12, 21]", output);
            Assert.Contains("cache remove BD_OperatorGroup 11\ncache remove BD_OperatorGroup 21\n", output);
        }
    }
}
