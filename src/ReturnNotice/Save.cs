/*
 * Registers two header-level validators for saving a return notice, both set to always validate.
 * One checks source bill status. The other is configured with the return notice form id, its
 * return org, source type and entry property names.
 */
using System.ComponentModel;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.K3.SCM.App.Validator;
using Kingdee.BOS.Core.Validation;
using Kingdee.K3.SCM.App.Sal.ServicePlugIn.ReturnStock;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.ReturnNotice
{
    [Description("退货通知单保存操作服务端插件")]
    public class Save : AbstractOperationServicePlugIn
    {
        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
            //技术文档：《销售订单界面调出其它销售系统单据控制规则》
            SrcBillStatusValidator srcBillStatusValidator = new SrcBillStatusValidator();
            srcBillStatusValidator.EntityKey = "FBillHead";
            srcBillStatusValidator.AlwaysValidate = true;
            srcBillStatusValidator.Info = this.BusinessInfo;
            e.Validators.Add(srcBillStatusValidator);

            SuiteValidator suitevalidator = new SuiteValidator();
            suitevalidator.EntityKey = "FBillHead";
            suitevalidator.AlwaysValidate = true;
            // These property names tell SuiteValidator where to find the main org, the source bill
            // type and the entry collection on a return notice.
            suitevalidator.sFormId = "SAL_RETURNNOTICE";
            suitevalidator.sMainOrgKeyProp = "RetorgId";
            suitevalidator.sSRCBillTypeKeyProp = "SrcType";
            suitevalidator.sEntryKeyProp = "SAL_RETURNNOTICEENTRY";
            e.Validators.Add(suitevalidator);
        }

    }
}
