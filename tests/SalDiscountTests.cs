/*
 * Checks the SalDiscount plug-ins: Audit writes the discount list id onto customers or customer
 * types, and Save reports the field keys it requests.
 */
using Xunit;

namespace Tests
{
    public class SalDiscountTests
    {
        /// <summary>
        /// The Default base data type adds the create-org filter FUseOrgId = 100, while Style1
        /// leaves it out. In both cases the quote in type id T'1 is doubled in the SQL.
        /// </summary>
        [Theory]
        [InlineData("Default", "FCUSTTYPEID = 'T''1'  and FUseOrgId = 100  and FTRADINGCURRID = 7")]
        [InlineData("Style1", "FCUSTTYPEID = 'T''1'  and FTRADINGCURRID = 7")]
        public void AuditSetsTheDefaultListOnCustomersOrOnCustomerTypes(string baseDataType, string byType)
        {
            string output = Run.PlugIn("SalDiscount.Audit", """
                {"operation": "Audit", "answers": {"IOrganizationService.GetBaseDataType": "TYPE"},
                 "bills": [{"Id": 40, "LimitCustomer": "1", "CurrencyId": {"Id": 1}, "CreateOrgId": {"Id": 100},
                            "SAL_DISAPPLYCUSTOMER": [{"IsDefList": true, "CustID": {"Id": 501}}, {"IsDefList": false, "CustID": {"Id": 502}}]},
                           {"Id": 41, "LimitCustomer": "2", "CurrencyId": {"Id": 7}, "CreateOrgId": {"Id": 100},
                            "SAL_DISAPPLYCUSTOMER": [{"IsDefList": true, "CustTypeID": {"Id": "T'1"}}]},
                           {"Id": 42, "LimitCustomer": "3", "CurrencyId": {"Id": 1}, "SAL_DISAPPLYCUSTOMER": [{"IsDefList": true, "CustID": {"Id": 503}}]}]}
                """.Replace("TYPE", baseDataType));
            // LimitCustomer 1 updates by customer id and the bill's currency, and only for rows
            // flagged as the default list.
            Assert.Contains("sql Update t_bd_customer set FDISCOUNTLISTID =  40 where fcustid = 501 and FTRADINGCURRID = 1\n", output);
            Assert.Contains("sql Update t_bd_customer set FDISCOUNTLISTID =  41 where " + byType + "\n", output);
            // Searching from the first sql line keeps the echoed input out of the check. Customer
            // 502 is not a default row, and bill 42 with LimitCustomer 3 writes nothing.
            Assert.DoesNotContain("502", output.Substring(output.IndexOf("sql")));
            Assert.DoesNotContain("503", output.Substring(output.IndexOf("sql")));
        }

        [Fact]
        public void SaveAsksForItsFieldKeys()
        {
            string output = Run.PlugIn("SalDiscount.Save", """{"operation": "Save", "bills": [{"Id": 1}, {"Id": 2}]}""");
            // The last two requested keys are empty strings, which gives the trailing comma pair.
            Assert.Contains("field keys: FMaterialId, FAuxPropId, FSALEORGID, FDISCOUNTOBJECT, , \n", output);
        }
    }
}
