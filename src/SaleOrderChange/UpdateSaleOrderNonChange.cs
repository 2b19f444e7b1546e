/*
 * Has FSBillId and SId loaded before the base preparation, then, in the operation transaction,
 * passes the operation's data entities and the NotChange flag to the base class's
 * ChangeOrderBillChangeFlag.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.SCM.Contracts;
using Kingdee.BOS.Util;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Resource;
using Kingdee.K3.SCM.App.Sal.ServicePlugIn.SaleOrderChange.BillPushValidator;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.App.Data;
using Kingdee.K3.SCM.App.Sal.ServicePlugIn.SaleOrder;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.SaleOrderChange
{
    public class UpdateSaleOrderNonChange : AbstractSaleOrderChangeOprerationServicePlugIn
    {
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            e.FieldKeys.Add("FSBillId");//订单基础信息
            e.FieldKeys.Add("SId");//订单基础信息
            base.OnPreparePropertys(e);
        }

        public override void BeginOperationTransaction(BeginOperationTransactionArgs e)
        {
            ChangeOrderBillChangeFlag(e.DataEntitys, PurchaseOrderChangeFlagEnum.ChangeFlag.NotChange);
        }
    }
}
