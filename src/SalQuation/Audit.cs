/*
 * Server-side audit plug-in for sales quotations. It loads the pricing, material, unit, currency
 * and customer fields into the bill packages and registers a customer-freeze validator configured
 * for quotations.
 */
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Validation;
using Kingdee.K3.SCM.App.Validator;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.SalQuation
{
    public class Audit : AbstractOperationServicePlugIn
    {
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            e.FieldKeys.Add("FBillTypeID");
            e.FieldKeys.Add("FSaleOrgId");
            e.FieldKeys.Add("FPrice");
            e.FieldKeys.Add("FTaxPrice");
            e.FieldKeys.Add("FPriceUnitId");
            e.FieldKeys.Add("FTaxNetPrice");
            e.FieldKeys.Add("FLimitDownPrice");
            e.FieldKeys.Add("FIsIncludedTax");
            e.FieldKeys.Add("FMaterialId");
            e.FieldKeys.Add("FUnitId");
            e.FieldKeys.Add("FSettleCurrId");
            e.FieldKeys.Add("FIsFree");
            e.FieldKeys.Add("FPriceCoefficient");
            e.FieldKeys.Add("FSysPrice");
            // The customer field is loaded here so that the customer property configured on the
            // validator below is present in the packages.
            e.FieldKeys.Add("FCustId");
        }
        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
            //3.0之后销售报价单是平台标准的，所以在服务端审核的时候不会进客户冻结状态控制，需要使用自己的控制态
            FreezeCustValidator fcv = new FreezeCustValidator();
            // AlwaysValidate is set, and the validator is pinned to the bill head of the
            // SAL_QUOTATION object with the quotation freeze type. The customer is addressed
            // through the "CustId_Id" property path.
            fcv.AlwaysValidate = true;
            fcv.EntityKey = "FBillHead";
            fcv.billHeadOrm = "SAL_QUOTATION";
            fcv.freezeType = "PriceQuotation";
            fcv.custId = "CustId_Id";
            e.Validators.Add(fcv);
        }
    }
}
