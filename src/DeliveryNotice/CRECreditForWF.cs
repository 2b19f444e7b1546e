/*
 * Before the delivery notice operation's transaction begins, fills the over-credit amount,
 * over-credit days and over-amount fields on each bill's finance row so the approval workflow can
 * read them. The prepared keys load the credit inputs (organizations, customer, currency, sales
 * staff, bill type, total amount) and the three target fields. Each bill is then passed to
 * CreditFuncs.GetOverCreditAmountAndDays, and its results are copied across.
 */
using System.Collections.Generic;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.SCM.App.Credit.Core;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.DeliveryNotice
{
    /// <summary>
    /// 发货通知单超信用校验审批流服务端插件
    /// </summary>
    public class CRECreditForWF : AbstractOperationServicePlugIn
    {

        /// <summary>
        /// 属性准备
        /// </summary>
        /// <param name="e"></param>
        public override void OnPreparePropertys(Kingdee.BOS.Core.DynamicForm.PlugIn.Args.PreparePropertysEventArgs e)
        {
            e.FieldKeys.Add("FCreChkAmount");//超信用额度
            e.FieldKeys.Add("FCreChkDays");//超信用天数
            e.FieldKeys.Add("FSaleOrgId");//销售组织
            e.FieldKeys.Add("FCustomerID");//客户
            e.FieldKeys.Add("FSettleCurrID");//币别
            e.FieldKeys.Add("FSalesManID");//销售员
            e.FieldKeys.Add("FSaleGroupID");//销售小组
            e.FieldKeys.Add("FSaleDeptID");//销售部门
            e.FieldKeys.Add("FSettleID");//结算组织
            e.FieldKeys.Add("FBillTypeID");//单据类型
            e.FieldKeys.Add("FCreditCheckResult");//校验结果
            e.FieldKeys.Add("FAllAmount");//本币价税合计

            // Loaded so the OVERAMOUNT result can be written back to the finance row below.
            e.FieldKeys.Add("FCreChkOverAmount");
        }

        /// <summary>
        /// 操作事务开始前
        /// </summary>
        /// <param name="e"></param>
        public override void BeginOperationTransaction(BeginOperationTransactionArgs e)
        {
            base.BeginOperationTransaction(e);

            CreditFuncs creditFun = new CreditFuncs();

            // Index 0 of the finance collection is read without a check, so every bill must hold
            // at least one finance row; only that row receives the results.
            foreach (DynamicObject dataEntity in e.DataEntitys)
            {
                //获取分录
                DynamicObject finRowData = (dataEntity["SAL_DELIVERYNOTICEFIN"] as DynamicObjectCollection)[0];
                //获取超信用时的超信用额度和超信用天数,并更新单据的对应字段———赋初值
                Dictionary<string, object> result = creditFun.GetOverCreditAmountAndDays(this.Context, this.BusinessInfo, dataEntity);
                finRowData["CreChkAmount"] = result["OVERCREDITAMOUNT"];
                finRowData["CreChkDays"] = result["OVERCREDITDAYS"];
                finRowData["CreChkOverAmount"] = result["OVERAMOUNT"];
            }
        }
    }
}
