/*
 * Server-side save plug-in for sales quotations. It loads only the customer field and registers
 * the same customer-freeze validator, with the same settings, as the quotation audit plug-in.
 */
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Validation;
using Kingdee.K3.SCM.App.Validator;
using System.ComponentModel;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.SalQuation
{
    /// <summary>
    /// 报价单保存
    /// </summary>
    [Description("销售报价单保存操作服务端插件")]
    public class Save : AbstractOperationServicePlugIn
    {
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            // The customer is the only field loaded, and it is the one the freeze validator below
            // is pointed at through "CustId_Id".
            e.FieldKeys.Add("FCustId");
        }
        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
            //3.0之后销售报价单是平台标准的，所以在服务端审核的时候不会进客户冻结状态控制，需要使用自己的控制态
            FreezeCustValidator fcv = new FreezeCustValidator();
            fcv.AlwaysValidate = true;
            fcv.EntityKey = "FBillHead";
            fcv.billHeadOrm = "SAL_QUOTATION";
            fcv.freezeType = "PriceQuotation";
            fcv.custId = "CustId_Id";
            e.Validators.Add(fcv);
        }
    }
}
