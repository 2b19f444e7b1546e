/*
 * Business unclose for sales orders. After the operation transaction, the delivery status of every
 * entry of the selected orders is recomputed in the database with one UPDATE. Each entry is set
 * from its MRP close status and its base stock-out quantity, which undoes the blanket 'C' set by
 * the business close. The before-transaction and end-transaction overrides add nothing beyond the
 * base class.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.SaleOrder
{
    /// <summary>
    /// 业务反关闭
    /// </summary>
    [Description("销售订单业务反关闭")]
    public class MRPUnClose : AbstractOperationServicePlugIn
    {
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            e.FieldKeys.Add("FDeliveryStatus");
            // The stock-out quantity is loaded, but the status below is computed from the stored
            // row in t_sal_orderentry_r, not from the package.
            e.FieldKeys.Add("FBaseStockOutQty");
        }

        public override void BeforeExecuteOperationTransaction(BeforeExecuteOperationTransaction e)
        {
            base.BeforeExecuteOperationTransaction(e);
        }
        public override void EndOperationTransaction(EndOperationTransactionArgs e)
        {
        }
        public override void AfterExecuteOperationTransaction(AfterExecuteOperationTransaction e)
        {
            // Push-type sub-ledgers have no SelectedRows; as in MRPClose, they are left as they are.
            if (e.SelectedRows == null)
            {
                return;
            }
            List<long> entryInterIDs = new List<long>();

            foreach (ExtendedDataEntity row in e.SelectedRows)
            {
                DynamicObject dataObj = row.DataEntity;
                DynamicObjectCollection entryObjs = dataObj["SaleOrderEntry"] as DynamicObjectCollection;
                // Collects the entry ids of all selected orders into one list for a single
                // statement.
                entryInterIDs.AddRange(entryObjs.Select(p => Convert.ToInt64(p["Id"])).ToArray());
            }

            int count = entryInterIDs.Count();
            if (count > 0)
            {
                // Each entry is evaluated against its own stored row. MRP close status 'B' gives
                // 'C'. Status 'A' with base stock-out quantity 0 gives 'A'. Anything else, such as
                // 'A' with 5 already out, gives 'B'.
                var sql = $@" update t_sal_orderentry as P set FDeliveryStatus = 
                                                    (select (case when e.FMRPCLOSESTATUS = 'B' then 'C'
                                                    when e.FMRPCLOSESTATUS = 'A' and r.FBaseStockOutQty =0 then 'A'
                                                    else 'B' end) as FDeliveryStatus
                                                    from t_sal_orderentry e
                                                    inner join t_sal_orderentry_r r on e.fentryid = r.fentryid
                                                    where p.fentryid = e.fentryid)
                                                where p.fentryid in ({string.Join(",", entryInterIDs)}) ";

                // Runs after the transaction, so it reads the close status that the operation has
                // already saved.
                DBUtils.Execute(this.Context, sql);
            }
        }
    }
}
