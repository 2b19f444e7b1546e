/*
 * Before a workflow-driven credit check on sales orders, fills in each order's over-credit amount,
 * overdue days and overrun amount. At the start of the operation transaction, CreditFuncs computes
 * these from the whole order package. The results are written into the first row of the order's
 * finance collection, in the fields loaded in OnPreparePropertys.
 */
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.SCM.App.Credit.Core;
using System;
using System.Collections.Generic;
namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.SaleOrder
{
    public class CRECheckForWF : AbstractOperationServicePlugIn
    {
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            // Loads the organization, customer, currency, sales staff, settlement and amount
            // fields alongside the three result fields written below.
            e.FieldKeys.Add("FCreChkAmount");
            e.FieldKeys.Add("FCreChkDays");
            e.FieldKeys.Add("FSaleOrgId");
            e.FieldKeys.Add("FCustId");
            e.FieldKeys.Add("FSettleCurrId");
            e.FieldKeys.Add("FSalerId");
            e.FieldKeys.Add("FSaleGroupId");
            e.FieldKeys.Add("FSaleDeptId");
            e.FieldKeys.Add("FSettleId");
            e.FieldKeys.Add("FBillTypeID");
            e.FieldKeys.Add("FCreditCheckResult");
            e.FieldKeys.Add("FAllAmount");
            e.FieldKeys.Add("FCreChkOverAmount");
        }

        public override void BeginOperationTransaction(BeginOperationTransactionArgs e)
        {
            base.BeginOperationTransaction(e);
            CreditFuncs creditFuncs = new CreditFuncs();
            foreach (DynamicObject dyo in e.DataEntitys)
            {
                // The finance data is a collection. Its first row holds the header-level credit
                // fields.
                DynamicObject billHead = ((DynamicObjectCollection)dyo["SaleOrderFinance"])[0];
                // The returned dictionary is read by the keys OVERCREDITAMOUNT, OVERCREDITDAYS and
                // OVERAMOUNT.
                Dictionary<string, Object> queryDic = creditFuncs.GetOverCreditAmountAndDays(this.Context, this.BusinessInfo, dyo);
                billHead["CreChkAmount"] = queryDic["OVERCREDITAMOUNT"];
                billHead["CreChkDays"] = queryDic["OVERCREDITDAYS"];
                billHead["CreChkOverAmount"] = queryDic["OVERAMOUNT"];
            }
        }
    }
}
