/*
 * Hooks into write-back rule processing. It asks for FJOINSECSETTQTY to be read. Before the first
 * run of one specific rule, it lowers the committed quantity on the active source row by a value
 * looked up in T_SAL_CONSIGSETTENTRYROW_LK using the target row's entry and bill ids. Rows under
 * any other rule are left unchanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.BusinessEntity.BusinessFlow;
using Kingdee.BOS.Core.BusinessFlow.PlugIn;
using Kingdee.BOS.Core.BusinessFlow.PlugIn.Args;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.ConsignSettle
{
    /// <summary>
    /// 寄售结算单的反写插件 V6.2正式版修改添加
    /// </summary>
    [Description("寄售结算单的反写插件 V6.2正式版修改添加")]
    public class WriteBackPlugIn : AbstractBusinessFlowServicePlugIn
    {
        private List<SqlObject> listSqlObj = new List<SqlObject>();

        /// <summary>
        /// 读取反写所需的关联结算数量字段
        /// </summary>
        /// <param name="e">事件参数</param>
        public override void AfterCustomReadFields(AfterCustomReadFieldsEventArgs e)
        {
            e.AddFieldKey("FJOINSECSETTQTY");
        }
        /// <summary>
        /// 寄售结算单结清，切换第一轮规则的数据来源
        /// </summary>
        /// <param name="e">事件参数</param>
        public override void RuleFirstRunning(RuleFirstRunningEventArgs e)
        {
            DynamicObject sourceObject = e.SourceActiveRow;
            Field dstField = e.SourceCommitField;//接收字段
            WriteBackRuleElement writeBackRuleElement = e.Rule;//反写规则
            WRule<Id> writeBackRow = e.WriteBackRuleRow as WRule<Id>;
            //寄售结算单结清，切换第一轮规则的数据来源
            if (writeBackRuleElement.Id == "1dfad2f3-f97d-4ce1-9aa9-a4a51dda2125")
            {
                // The rule row's Id.EId and SId.EId supply the FENTRYID and FSID values matched in
                // the link table.
                long dstEntryId = writeBackRow.Row.Id.EId;
                long dstId = writeBackRow.Row.SId.EId;
                decimal deliveryQty = DBUtils.ExecuteScalar<decimal>(this.Context, string.Format("SELECT TOP 1 FSALBASEQTYUP FROM T_SAL_CONSIGSETTENTRYROW_LK WHERE FENTRYID ={0} AND FSID={1} ", dstEntryId, dstId), 0, new SqlParam[]{ });
                decimal quantity = Convert.ToDecimal(dstField.DynamicProperty.GetValue(sourceObject));
                // The source row is overwritten in place, so the rule then works with the net
                // value: for example, 10 committed minus 4 from the link table gives 6.
                dstField.DynamicProperty.SetValue(sourceObject, quantity - deliveryQty);
            }
        }
    }
}
