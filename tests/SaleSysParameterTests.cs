/*
 * Checks the sales system parameter Save plug-in. Duplicate price parameter rows stop the save,
 * and a valid save replaces an org's price and available quantity parameters and clears their
 * caches.
 */
using Xunit;

namespace Tests
{
    public class SaleSysParameterTests
    {
        [Theory]
        [InlineData("SAL_SaleOrder", "T1")]
        [InlineData("SAL_SaleOrder", "8F7BFAF1AB0A4DCFBCE09A540F19C5C3")]
        [InlineData("sal_saleorder", "T1")]
        public void SaveRejectsARepeatedBillTypeOrAllBesideAnother(string billFormId, string billTypeId)
        {
            // In every case row 3 is reported against row 1, with which it shares
            // LimitPriceCtrlTime 1, while row 2 has 2. The cases vary only row 3's form id, lower
            // case included, and its bill type id.
            string output = Run.PlugIn("SaleSysParameter.Save", """
                {"bills": [{"Id": 1, "OrgIdForApp": 10, "AvailableQtyEntity": [], "PriceSysParam": [
                   {"BillFormId": "SAL_SaleOrder", "LimitPriceCtrlTime": "1", "BillTypeId_Id": "T1"},
                   {"BillFormId": "SAL_SaleOrder", "LimitPriceCtrlTime": "2", "BillTypeId_Id": "T1"},
                   {"BillFormId": "FORM", "LimitPriceCtrlTime": "1", "BillTypeId_Id": "TYPE"}]}]}
                """.Replace("FORM", billFormId).Replace("TYPE", billTypeId));
            Assert.Contains("error: NonSavable SaleSys005 (bill , index 0, row 0): 价格参数第1和3行数据重复！", output);
            Assert.Contains("operation stopped", output);
        }

        [Fact]
        public void SaveRewritesThePriceAndAvailableQuantityParametersOfTheOrg()
        {
            // Org 10's old rows are deleted before the save. Rows 13 and 14, with an empty or null
            // BillFormId, are dropped, and row 11's two uncontrolled materials become rows with
            // FSEQ 1 and 2 for materials 501 and 502. Available quantity row 31 is saved with its
            // form id in upper case, while blank row 32 is dropped. The cache for org 10 is
            // cleared before All, and org 20, with empty lists, still gets both deletes.
            string output = Run.PlugIn("SaleSysParameter.Save", """
                {"bills": [{"Id": 1, "OrgIdForApp": 10, "PriceSysParam": [
                   {"Id": 11, "Seq": 1, "BillFormId": "SAL_SaleOrder", "LimitPriceCtrlTime": "1", "BillTypeId": {"Id": "T1"}, "OrgId": {"Id": 10},
                    "UnControlMaterialId": [{"UnControlMaterialId": {"Id": 501}}, {"UnControlMaterialId": {"Id": 502}}]},
                   {"Id": 12, "Seq": 2, "BillFormId": "SAL_SaleOrder", "LimitPriceCtrlTime": "1", "BillTypeId": {"Id": "T2"}, "OrgId": {"Id": 10}},
                   {"Id": 13, "Seq": 3, "BillFormId": "", "LimitPriceCtrlTime": "1", "BillTypeId_Id": ""},
                   {"Id": 14, "Seq": 4, "BillFormId": null, "LimitPriceCtrlTime": "1", "BillTypeId_Id": null}],
                 "AvailableQtyEntity": [{"Id": 31, "BillFormId_U": "sal_saleorder", "OrgId_U": {"Id": 10}}, {"Id": 32, "BillFormId_U": " "}]},
                  {"Id": 2, "OrgIdForApp": 20, "PriceSysParam": [], "AvailableQtyEntity": []}]}
                """);
            Assert.Contains("sql DELETE t_sal_pricesysparam WHERE FOrgId=10;DELETE T_SAL_PRICESYSPARAMUCMAT WHERE FOrgId=10\n"
                + "call ISaveService.Save(Kingdee.BOS.Core.Metadata.BusinessInfo, [{Id: 11, BillFormId: \"SAL_SaleOrder\", BillTypeId: {Id: \"T1\"}, BillTypeId_Id: \"T1\"", output);
            Assert.Contains("}, {Id: 12, BillFormId: \"SAL_SaleOrder\", BillTypeId: {Id: \"T2\"}", output);
            Assert.DoesNotContain("{Id: 13,", output.Substring(output.IndexOf("call ISaveService")));
            Assert.Contains("\"FBILLTYPEID\": \"T1\", \"FSEQ\": 1, \"FLIMITPRICECTRLTIME\": \"1\", \"FMATERIALID\": 501}", output);
            Assert.Contains("\"FBILLTYPEID\": \"T1\", \"FSEQ\": 2, \"FLIMITPRICECTRLTIME\": \"1\", \"FMATERIALID\": 502}]", output);
            Assert.Contains("sql DELETE T_SAL_AVAILABLEQTYPARAM WHERE FOrgId=10\ncall ISaveService.Save(Kingdee.BOS.Core.Metadata.BusinessInfo, [{Id: 31, BillFormId: \"SAL_SALEORDER\"", output);
            Assert.DoesNotContain("{Id: 32,", output.Substring(output.IndexOf("DELETE T_SAL_AVAILABLEQTYPARAM")));
            Assert.Contains("call ICommonService.RemoveCache(\"SaleSystemParameters\", \"10\")\ncall ICommonService.RemoveCache(\"SaleSystemParameters\", \"All\")", output);
            Assert.Contains("sql DELETE t_sal_pricesysparam WHERE FOrgId=20;DELETE T_SAL_PRICESYSPARAMUCMAT WHERE FOrgId=20\n", output);
            Assert.Contains("sql DELETE T_SAL_AVAILABLEQTYPARAM WHERE FOrgId=20\n", output);
        }
    }
}
