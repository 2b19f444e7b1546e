/*
 * Fills the credit-check result fields of each outbound bill when its operation transaction
 * begins. OnPreparePropertys asks for the fields that the credit calculation reads and the three
 * result fields it writes. BeginOperationTransaction then passes each whole bill to
 * CreditFuncs.GetOverCreditAmountAndDays. It copies the returned OVERCREDITAMOUNT, OVERCREDITDAYS
 * and OVERAMOUNT values into the bill's finance sub-entity.
 */
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Core;
using Kingdee.BOS;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.SCM.App.Credit.Core;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.OutStock
{
    /// <summary>
    /// 超信用额度校验
    /// </summary>
    public class CRECheckForWF : AbstractOperationServicePlugIn
    {
        /// <summary>
        /// Lists the inputs the credit calculation needs (organisation, customer, currency,
        /// salesman, group, department, settle type, bill type, amount) together with the result
        /// fields, so all of them are loaded on the entities handed to BeginOperationTransaction.
        /// </summary>
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            e.FieldKeys.Add("FCreChkAmount");
            e.FieldKeys.Add("FCreChkDays");
            e.FieldKeys.Add("FSaleOrgId");
            e.FieldKeys.Add("FCustomerID");
            e.FieldKeys.Add("FSettleCurrId");
            e.FieldKeys.Add("FSalesManID");
            e.FieldKeys.Add("FSalesGroupID");
            e.FieldKeys.Add("FSaleDeptID");
            e.FieldKeys.Add("FSettleID");
            e.FieldKeys.Add("FBillTypeID");
            e.FieldKeys.Add("FCreditCheckResult");
            e.FieldKeys.Add("FAllAmount");
            e.FieldKeys.Add("FCreChkOverAmount");
        }

        /// <summary>
        /// 开启事务的时候计算超信用额度、超期天数及超额金额
        /// </summary>
        /// <param name="e"></param>
        public override void BeginOperationTransaction(BeginOperationTransactionArgs e)
        {
            base.BeginOperationTransaction(e);
            CreditFuncs CreditService = new CreditFuncs();
            foreach (DynamicObject item in e.DataEntitys)
            {
                // SAL_OUTSTOCKFIN is read as a collection, and its row 0 holds the header-level
                // finance fields that receive the three results.
                DynamicObject headDatas = (item["SAL_OUTSTOCKFIN"] as DynamicObjectCollection)[0];
                var resultDic = CreditService.GetOverCreditAmountAndDays(this.Context, this.BusinessInfo, item);
                headDatas["CreChkAmount"] = resultDic["OVERCREDITAMOUNT"];
                headDatas["CreChkDays"] = resultDic["OVERCREDITDAYS"];
                headDatas["CreChkOverAmount"] = resultDic["OVERAMOUNT"];
            }
        }
    }
}
