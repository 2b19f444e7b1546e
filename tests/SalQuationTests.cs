/*
 * Checks which field keys and validators the SalQuation plug-ins register for quotations of
 * customers 7 and 8.
 */
using Xunit;

namespace Tests
{
    public class SalQuationTests
    {
        private const string Quotations = """{"formId": "SAL_QUOTATION", "bills": [{"Id": 1, "CustId": {"Id": 7}}, {"Id": 2, "CustId": {"Id": 8}}]}""";

        [Theory]
        [InlineData("SalQuation.Save")]
        [InlineData("SalQuation.Audit")]
        public void SaveAndAuditRegisterTheFrozenCustomerCheck(string plugIn)
        {
            string output = Run.PlugIn(plugIn, Quotations);
            Assert.Contains("FCustId", output);
            // Save and Audit register the frozen-customer validator on the bill head, keyed by
            // CustId_Id, set to always validate.
            Assert.Contains("validator FreezeCustValidator billHeadOrm=\"SAL_QUOTATION\" freezeType=\"PriceQuotation\" custId=\"CustId_Id\" AlwaysValidate=True EntityKey=\"FBillHead\"", output);
        }

        [Fact]
        public void SubmitAsksForPriceFieldsWithoutAFreezeCheck()
        {
            string output = Run.PlugIn("SalQuation.Submit", Quotations);
            Assert.Contains("field keys: FBillTypeID, FSaleOrgId, FPrice", output);
            // Submit requests price fields but registers no validator.
            Assert.DoesNotContain("validator", output);
        }
    }
}
