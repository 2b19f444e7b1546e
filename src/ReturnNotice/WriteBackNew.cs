/*
 * Before the first write-back rule runs, the value about to be written back is adjusted for either
 * of two specific rules. It reads FBaseQtyUp from the return notice link table and adds it for the
 * first rule or subtracts it for the second. Other rules pass through unchanged.
 */
using System;
using System.ComponentModel;
using Kingdee.BOS;
using Kingdee.BOS.Core.BusinessFlow.PlugIn;
using Kingdee.BOS.Core.BusinessFlow.PlugIn.Args;
using Kingdee.BOS.BusinessEntity.BusinessFlow;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.ReturnNotice
{
    [Description("退货通知单的反写插件 V6.0正式版添加")]
    public class WriteBackNew : AbstractBusinessFlowServicePlugIn
    {
        /// <summary>
        /// 反写第1个规则执行前发生
        /// </summary>
        public override void RuleFirstRunning(RuleFirstRunningEventArgs e)
        {
            DynamicObject changeRow = e.SourceActiveRow;
            var field = e.SourceCommitField;
            var rule = e.Rule;
            WRule<Kingdee.BOS.BusinessEntity.BusinessFlow.Id> wRule = e.WriteBackRuleRow as WRule<Kingdee.BOS.BusinessEntity.BusinessFlow.Id>;
            if (rule.Id == "c465fb0a-71a7-4b07-a3aa-4f61c2fd49ed" || rule.Id == "bdc85dd5-849d-4245-b88c-d269d6f609f0") //退货通知单-拒收
            {
                // 上游的基本单位 订单的基本单位
                long srcentryid = wRule.Row.Id.EId;
                long srcinterid = wRule.Row.SId.EId;
                decimal upBaseQty;
                // The link row is found by the write-back row's entry id and source id. If no row
                // matches, decimal zero is used, so the value is left as is.
                upBaseQty = DBUtils.ExecuteScalar<decimal>(this.Context, "SELECT TOP 1 FBaseQtyUp FROM T_SAL_RETURNNOTICEENTRY_LK WHERE FENTRYID = @FEntryId AND FSID = @FSId ", decimal.Zero,
                    new SqlParam("@FEntryId", KDDbType.Int64, srcentryid), new SqlParam("@FSId", KDDbType.Int64, srcinterid));

                // Current value of the committed field on the source row. For example, with 10
                // here and FBaseQtyUp 3, the first rule writes 13 and the second writes 7.
                decimal val = Convert.ToDecimal(field.DynamicProperty.GetValue(changeRow));
                // 原来需要确认数量-已经拒收数量
                if (rule.Id == "c465fb0a-71a7-4b07-a3aa-4f61c2fd49ed") //退货通知单-拒收
                {
                    field.DynamicProperty.SetValue(changeRow, val + upBaseQty);
                }
                if (rule.Id == "bdc85dd5-849d-4245-b88c-d269d6f609f0")//退货通知单-拒收退回
                {
                    field.DynamicProperty.SetValue(changeRow, val - upBaseQty);
                }

            }

        }
    }
}
