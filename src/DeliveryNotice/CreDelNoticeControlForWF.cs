/*
 * Before the operation's transaction, writes the pre-batch over-credit and monthly-settlement
 * over-credit values onto each delivery notice's finance row for the approval workflow. The
 * prepared keys bring in the two target fields plus the credit inputs. Each bill is passed to
 * CreditFuncs.GetOverCreditControls, and its CREPREBATCHOVER and CREMONCONTROLOVER entries are
 * copied across.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.SCM.App.Credit.Core;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.DeliveryNotice
{
    /// <summary>
    /// 发货通知单压批和月结审批流服务端插件
    /// </summary>
    [Description("发货通知单压批和月结审批流服务端插件")]
    public class CreDelNoticeControlForWF : AbstractOperationServicePlugIn
    {
        /// <summary>
        /// 属性准备
        /// </summary>
        /// <param name="e"></param>
        public override void OnPreparePropertys(Kingdee.BOS.Core.DynamicForm.PlugIn.Args.PreparePropertysEventArgs e)
        {
            e.FieldKeys.Add("FCrePreBatchOver");//压批超信控
            e.FieldKeys.Add("FCreMonControlOver");//月结超授信控

            e.FieldKeys.Add("FSaleOrgId");//销售组织
            e.FieldKeys.Add("FCustomerID");//客户
            e.FieldKeys.Add("FSettleCurrId");//币别
            e.FieldKeys.Add("FSalesManID");//销售员
            e.FieldKeys.Add("FSaleGroupId");//销售小组
            e.FieldKeys.Add("FSaleDeptId");//销售部门
            e.FieldKeys.Add("FSettleId");//结算组织
            e.FieldKeys.Add("FBillTypeID");//单据类型
            e.FieldKeys.Add("FCreditCheckResult");//校验结果
            e.FieldKeys.Add("FAllAmount");//本币价税合计
        }

        /// <summary>
        /// 操作事务开始前
        /// </summary>
        /// <param name="e"></param>
        public override void BeginOperationTransaction(BeginOperationTransactionArgs e)
        {
            base.BeginOperationTransaction(e);

            CreditFuncs creditFun = new CreditFuncs();

            // The first finance row is read without a check, so a bill with no finance row would
            // throw; results go to that row only.
            foreach (DynamicObject dataEntity in e.DataEntitys)
            {
                //获取分录
                DynamicObject finRowData = (dataEntity["SAL_DELIVERYNOTICEFIN"] as DynamicObjectCollection)[0];
                //获取压批超信用时和月结超信用时
                Dictionary<string, object> result = creditFun.GetOverCreditControls(this.Context, this.BusinessInfo, dataEntity);
                // The dictionary indexer throws if either key is missing, so the result must
                // contain both.
                finRowData["CrePreBatchOver"] = result["CREPREBATCHOVER"];
                finRowData["CreMonControlOver"] = result["CREMONCONTROLOVER"];
            }
        }
    }
}
