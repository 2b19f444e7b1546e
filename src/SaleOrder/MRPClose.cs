/*
 * Business close for sales orders. Before the operation transaction, every entry of every selected
 * order gets delivery status 'C'. Orders reached without SelectedRows, as in push-type
 * sub-ledgers, are left unchanged. Unlike the whole-bill close, it does not set the manual close
 * flag.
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
using System.ComponentModel;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.SaleOrder
{
    /// <summary>
    /// 业务关闭
    /// </summary>
    [Description("销售订单业务关闭")]
    public class MRPClose : AbstractOperationServicePlugIn
    {
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            // Delivery status is the only field this plug-in writes, so it is the only one loaded.
            e.FieldKeys.Add("FDeliveryStatus");
        }

        /// <summary>
        /// 可选，可通过实现该方法，获取业务对象（销售订单）操作执行之前对应的数据包。
        /// 所在事务之外（多用来获取被操作的数据，使用上面OnPreparePropertys方法获取）
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeExecuteOperationTransaction(BeforeExecuteOperationTransaction e)
        {
            base.BeforeExecuteOperationTransaction(e);
            //下推类型子账簿进入该逻辑获取不到e.SelectedRows
            if (e.SelectedRows == null)
            {
                // Without SelectedRows there are no entries to change, so the operation proceeds
                // with the data as it is.
                return;
            }
            foreach (ExtendedDataEntity row in e.SelectedRows)
            {
                DynamicObject dataObj = row.DataEntity;
                DynamicObjectCollection entryObjs = dataObj["SaleOrderEntry"] as DynamicObjectCollection;
                foreach (var entryObj in entryObjs)
                {
                    // Every entry is marked 'C' whatever its shipped quantity is; the business
                    // unclose recomputes this value from the database.
                    entryObj["DeliveryStatus"] = "C";
                }
            }
        }
    }
}
