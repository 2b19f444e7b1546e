/*
 * Sales order audit loads price, material, currency and customer fields, and adds a customer
 * freeze check on the bill head that reads the customer from CustId_Id.
 */
using System.ComponentModel;
using Kingdee.BOS;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.K3.SCM.Contracts;
using Kingdee.BOS.Contracts;
using Kingdee.K3.SCM.App.Core;
using Kingdee.BOS.Core.Validation;
using Kingdee.K3.SCM.App.Validator;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.SaleOrder
{
    /// <summary>
    /// SaleOrderAuditPlugIn
    /// 销售订单审核服务端插件
    /// </summary>
    [Description("销售订单审核服务端插件")]
    public class Audit : AbstractOperationServicePlugIn
    {
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            e.FieldKeys.Add("FBillNo");
            e.FieldKeys.Add("FSalerId");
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
            e.FieldKeys.Add("FCustId");

            base.OnPreparePropertys(e);
        }

        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
            FreezeCustValidator validator = new FreezeCustValidator();
            validator.AlwaysValidate = true;
            // The validator works on the bill head, uses "SaleOrder" both as the ORM key and as
            // the freeze type, and takes the customer id from the CustId_Id property.
            validator.EntityKey = "FBillHead";
            validator.billHeadOrm = "SaleOrder";
            validator.freezeType = "SaleOrder";
            validator.custId = "CustId_Id";
            e.Validators.Add(validator);
        }
    }
}
