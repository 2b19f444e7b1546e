/*
 * Sales outbound bill write-back plug-in for ECC_AllThirdOrder source bills, active only for rule
 * OutStockWriteB2CBillBySave under the Save, Delete or Cancel operations. AfterCustomReadFields
 * makes the framework load the extra source fields. RuleFirstRunning subtracts the committed
 * quantity from the source entry's commit field and sends the same negative change to
 * UpdateScheduleBillBaseJoinStockOutQty. AfterCommitAmount works out the rule's change in value,
 * passes it to IECCServiceForSCM's save or delete method, and updates the source order number when
 * the source header has none. Both handlers act only when the rule row has a positive
 * B2COrderDetailId, and they close the service in a finally block.
 */
using Kingdee.BOS;
using Kingdee.BOS.BusinessEntity.BusinessFlow;
using Kingdee.BOS.Core.BusinessFlow.PlugIn;
using Kingdee.BOS.Core.BusinessFlow.PlugIn.Args;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using System;
using System.ComponentModel;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.OutStock
{
   

    /// <summary>
    /// 销售出库单反写B2C电商单据的反写规则服务端插件
    /// </summary>
    [Description("销售出库单反写B2C电商单据的反写规则服务端插件")]
    public class WriteBackB2CBill : AbstractBusinessFlowServicePlugIn
    {
        //B2C调度单增加重写销售出库单反写运输金额的处理（出库保存增加运输金额、删除时减掉出库对应的运输金额）
        //因为B2C代发货订单是提前创建的，只有发货时才知道运输金额。另外B2C调度单有分批发货的场景，创建调度单的时候就统计全部的运输金额，有点不合理。所以增加以下反写处理
        public override void AfterCustomReadFields(AfterCustomReadFieldsEventArgs e)
        {
            base.AfterCustomReadFields(e);
            string sourceBusinessType = e.SourceBusinessInfo.GetForm().Id;
            // Only ECC_AllThirdOrder sources need these fields, which the two handlers below read
            // from the source row and header.
            if (StringUtils.EqualsIgnoreCase("ECC_AllThirdOrder", sourceBusinessType))
            {
                // 单据编号
                e.AddFieldKey("FBillNo");
                // 基本库存单位实到数量FBaseQty，基本单位已通知出库量FBaseJoinStockOutQty可通知出库量FSQty，来源单据编号FSourceOrderNum
                e.AddFieldKey("FBaseQty");
                e.AddFieldKey("FBaseJoinStockOutQty");
                e.AddFieldKey("FSQty");
                e.AddFieldKey("FSourceOrderNum");
            }
        }

        /// <summary>
        /// 在写入数据状态更新之前执行，可以重写这个方法:
        /// 告诉使用单据转换的开发人员在转换数据Key与Value以及状态更新完成发后， 
        /// 当前实体的Key与状态触发执行的操作可以有机会在确定要写入目标数据执行的操作之前进一步修改写值。
        /// </summary>
        /// <param name="e"></param>
        public override void AfterCommitAmount(AfterCommitAmountEventArgs e)
        {
            base.AfterCommitAmount(e);
            string sourceBusinessType = e.SourceBusinessInfo.GetForm().Id;
            // Both the rule Id and the source form must match; other write-back rules on this bill
            // pass through unchanged.
            if (StringUtils.EqualsIgnoreCase("OutStockWriteB2CBillBySave", e.Rule.Id) && StringUtils.EqualsIgnoreCase("ECC_AllThirdOrder", sourceBusinessType))
            {
                // Any operation other than Save, Delete or Cancel leaves the source untouched.
                if (!StringUtils.EqualsIgnoreCase(OperationNumber, "Save") && !StringUtils.EqualsIgnoreCase(OperationNumber, "Delete") && !StringUtils.EqualsIgnoreCase(OperationNumber, "Cancel"))
                {
                    return;
                }
                var rule = e.WriteBackRuleRow as WRule<Id>;
                DynamicObject row = rule.Row.DataEntity;
                // A null rule row gives 0, and the block below is then skipped.
                long b2cOrderDetailId = row == null ? 0 : Convert.ToInt64(row["B2COrderDetailId"]); //B2C订单详情ID

                // 只有直发销售订单的调度单才需要处理这个逻辑
                if (b2cOrderDetailId > 0)
                {
                    // The service is closed in the finally block below even if a write-back call
                    // throws.
                    IECCServiceForSCM eccWriteBackService = Kingdee.K3.BD.Contracts.ServiceFactory.GetService<IECCServiceForSCM>(Context);
                    try
                    {
                        // The previous committed value is taken from the first history row, or 0
                        // when there is none.
                        decimal rulePreValue = rule.HistorySourceRows.Count > 0 ? rule.HistorySourceRows[0].Val : 0;
                        // When WT is 0 the change is the new value minus the previous one,
                        // otherwise the previous value is fully reversed; for example Val 5 and
                        // previous 3 gives 2, or -3 when WT is not 0.
                        decimal ruleVal = rule.WT == 0 ? rule.Val - rulePreValue : 0 - rulePreValue;

                        // 获取源单单据体数据
                        DynamicObject entry = e.SourceActiveRow;
                        long entryId = Convert.ToInt64(entry["Id"]);
                        DynamicObject bill = (DynamicObject)entry.Parent;
                        long billId = Convert.ToInt64(bill["Id"]);

                        // Delete and Cancel both take the delete branch.
                        bool isSaveOperation = StringUtils.EqualsIgnoreCase(OperationNumber, "Save");
                        if (isSaveOperation)
                        {
                            // 反写保存：写入B2C调度单分录的运输金额、重点关注仓库、重点关注状态
                            eccWriteBackService.OutStockWriteB2CBillBySave(Context, billId, entryId, b2cOrderDetailId, ruleVal);
                        }
                        else
                        {
                            // 删除或作废：扣减B2C调度单分录上的运输金额、重点关注仓库、重点关注状态
                            eccWriteBackService.OutStockWriteB2CBillByDelete(Context, billId, entryId, b2cOrderDetailId, ruleVal);
                        }

                        // 无源单出库并且B2C调度单来源单据编号为空，更新B2C调度单来源单据编号、源单类型（删除时清空）
                        if (bill["SourceOrderNum"] == null || 0 == bill["SourceOrderNum"].ToString().Trim().Length)
                        {
                            // The save flag lets the service fill in the source order number on
                            // save and clear it on delete or cancel.
                            eccWriteBackService.UpdateNoSourceOrderNumB2COrderBill(Context, billId, entryId, b2cOrderDetailId, isSaveOperation);
                        }
                    }
                    finally
                    {
                        Kingdee.K3.SCM.Contracts.ServiceFactory.CloseService(eccWriteBackService);
                    }
                }
            }
        }

        /// <summary>
        /// 反写规则第一次执行时调用：
        /// 扣减B2C订单分录的基本单位已通知出库量，并同步更新调度单。
        /// </summary>
        /// <param name="e"></param>
        public override void RuleFirstRunning(RuleFirstRunningEventArgs e)
        {
            base.RuleFirstRunning(e);
            string sourceBusinessType = e.SourceBusinessInfo.GetForm().Id;
            if (StringUtils.EqualsIgnoreCase("OutStockWriteB2CBillBySave", e.Rule.Id) && StringUtils.EqualsIgnoreCase("ECC_AllThirdOrder", sourceBusinessType))
            {
                if (!StringUtils.EqualsIgnoreCase(OperationNumber, "Save") && !StringUtils.EqualsIgnoreCase(OperationNumber, "Delete") && !StringUtils.EqualsIgnoreCase(OperationNumber, "Cancel"))
                {
                    return;
                }
                var rule = e.WriteBackRuleRow as WRule<Id>;
                DynamicObject row = rule.Row.DataEntity;
                // This value decides whether the quantity adjustment below runs; a value of 0 or
                // less skips it.
                long b2cOrderDetailId = Convert.ToInt64(row["B2COrderDetailId"]); //B2C订单详情ID

                // 只有直发销售订单的调度单才需要处理这个逻辑
                if (b2cOrderDetailId > 0)
                {
                    IECCServiceForSCM eccWriteBackService = Kingdee.K3.BD.Contracts.ServiceFactory.GetService<IECCServiceForSCM>(Context);
                    try
                    {
                        // 获取源单单据体数据
                        DynamicObject entry = e.SourceActiveRow;
                        Kingdee.BOS.Core.Metadata.FieldElement.Field sourceCommitField = e.SourceCommitField;

                        // 反写B2C订单的基本库存单位已通知出库量
                        decimal baseUnitQty = Convert.ToDecimal(row["BaseUnitQty"]); // B2C订单详情的基本关库存单位实到数量
                        // A positive rule value is used as it is; otherwise the row's base unit
                        // quantity stands in, so Val 0 with BaseUnitQty 4 gives 4.
                        decimal ruleVal = rule.Val > 0 ? rule.Val : baseUnitQty;
                        // The commit field is read and written through its dynamic property on the
                        // source entry; for example a current 10 minus 4 leaves 6.
                        decimal preJoinStockOutQty = Convert.ToDecimal(sourceCommitField.DynamicProperty.GetValue(entry));
                        sourceCommitField.DynamicProperty.SetValue(entry, preJoinStockOutQty - ruleVal);

                        // The schedule bill receives the same quantity as a negative change, so it
                        // moves in step with the source entry.
                        eccWriteBackService.UpdateScheduleBillBaseJoinStockOutQty(Context, b2cOrderDetailId, 0 - ruleVal);
                    }
                    finally
                    {
                        Kingdee.K3.SCM.Contracts.ServiceFactory.CloseService(eccWriteBackService);
                    }
                }
            }
        }

    }
}
