/*
 * Resets the status of sales price lists and their entries when unaudit runs, reusing Submit's SQL
 * update with the state code "R".
 */
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;


namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.SalPrice
{
    /// <summary>
    /// 销售价目表反审核服务插件
    /// </summary>
    public class UnAudit : AbstractOperationServicePlugIn
    {
        /// <summary>
        /// 平台定义：属性定义：填充哪些属性
        /// </summary>
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            e.FieldKeys.Add("FRowAuditStatus");
            e.FieldKeys.Add("FAuditStatus");
            e.FieldKeys.Add("FCreateOrgId");
            base.OnPreparePropertys(e);
        }

        public override void EndOperationTransaction(EndOperationTransactionArgs e)
        {
            // Same entry-id gathering and two-table update as submit; only the state string
            // differs.
            Submit.UpdatePriceListStatus(this.Context, e.DataEntitys, "R");
        }
    }
}
