/*
 * Server-side submit plug-in for sales quotations. It loads the same pricing, material, unit and
 * currency fields as the audit plug-in, without the customer field, and registers no validators.
 */
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Validation;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.SalQuation
{
    public class Submit : AbstractOperationServicePlugIn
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
        }
        /// <summary>
        /// Adds nothing, so no customer-freeze check is attached to submit by this plug-in, unlike
        /// save and audit.
        /// </summary>
        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
        }
    }
}
