/*
 * Business-flow plugin for sales return stock writeback. For sales-order sources it adds return
 * and outbound quantity fields to what is read. When the stock organization's update-stock-point
 * parameter is "2", it records three rule ids in the "RunByAuditRules" operation option. On the
 * first run of six listed rules it shifts the committed value by the base-quantity upper limit
 * stored in the return entry link table: it subtracts for five rules and adds for one. After a
 * sales order's outbound, return or reback quantity is committed, it passes that order row to
 * WriteBackCommon.WriteBackSORemainQty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.BusinessEntity.BusinessFlow;
using Kingdee.BOS.Core.BusinessFlow.PlugIn;
using Kingdee.BOS.Core.BusinessFlow.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.K3.SCM.Contracts;


namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.ReturnStock
{
    /// <summary>
    /// 销售退货单的反写插件
    /// V1.0正式版添加
    /// </summary>
    [Description("销售退货单的反写插件 V1.0正式版添加")]
    public class WriteBackNew : AbstractBusinessFlowServicePlugIn
    {
        /// <summary>
        /// 当自定义需要反写的字段时
        /// </summary>
        public override void AfterCustomReadFields(AfterCustomReadFieldsEventArgs e)
        {
            String sSourceFormId = e.SourceBusinessInfo.GetForm().Id;
            // Only a sales order source gets the extra fields.
            if (StringUtils.EqualsIgnoreCase(sSourceFormId, "SAL_SaleOrder"))
            {
                AddSaleOrderField(e);
            }
        }

        /// <summary>
        /// 选单转换之前事件，可以添加或修改过滤条件，传入扩展的变量到操作选项
        /// </summary>
        public override void BeforeTrackBusinessFlow(BeforeTrackBusinessFlowEventArgs e)
        {
            // The first bill is read below, so an empty or missing set returns early.
            if (this.DynamicObjects == null || this.DynamicObjects.Count() == 0)
            {
                return;
            }

            HashSet<string> hsRuleIds = null;    // 用来扩展表示回写是否执行

            // Rule ids already placed in the option are kept; the set is only added to.
            this.OperateOption.TryGetVariableValue("RunByAuditRules", out hsRuleIds);
            if (hsRuleIds == null)
            {
                hsRuleIds = new HashSet<string>();
            }

             // The parameter is looked up for the first bill's stock organization only and then
             // applied to every bill in the batch.
             long lOrgId = Convert.ToInt64(this.DynamicObjects[0]["StockOrgId_Id"]);
            ICommonService commService = ServiceFactory.GetCommonService(this.Context);
            // 获取库存单据更新库存主表时间参数
            Object 存储参数值 = commService.GetSystemProfile(this.Context, lOrgId, "STK_StockParameter", "UpdateStockPoint", "2");// 库存时间点  1出库/2审核
            string qkey_checkpar = Convert.ToString(存储参数值);
            foreach (DynamicObject row in this.DynamicObjects)
            {
                // The test does not depend on the row, so the same three ids are added and the
                // option stored again once per bill; the set absorbs repeats. With any value other
                // than "2" the option is not written.
                if (StringUtils.EqualsIgnoreCase(qkey_checkpar, "2")) //  库存时间点  1出库/2审核
                {
                    // 销售订单“审核数量”→销售记录中心【实时】刷新生成；
                    AddStockTimeRules("14921b27-685c-4331-9c7b-8a0f9ecbe2c7", hsRuleIds);

                    // 销售订单（辅助资料）“审核数量”→销售记录中心【实时】刷新生成；
                    AddStockTimeRules("114f176a-4fec-42d2-8c8f-645d5e07877e", hsRuleIds);

                    // 销售订单（自定义字段）“审核数量”→销售记录中心【实时】刷新生成
                    AddStockTimeRules("b7a55346-097c-48d3-b0b7-0b6c6c270275", hsRuleIds);

                    this.OperateOption.SetVariableValue("RunByAuditRules", hsRuleIds);
                }
            }
        }

        /// <summary>
        /// Adds the id to the given set in place and returns that same set; the callers here ignore
        /// the return value.
        /// </summary>
        private HashSet<string> AddStockTimeRules(String ruleId, HashSet<string> hsRuleIds)
        {
            if (!hsRuleIds.Contains(ruleId))
            {
                hsRuleIds.Add(ruleId);
            }
            return hsRuleIds;
        }

        /// <summary>
        /// 当规则一次运行之前
        /// 用于将目标数量替换成差数
        /// </summary>
        public override void RuleFirstRunning(RuleFirstRunningEventArgs e)
        {
            DynamicObject stockActiveRow = e.SourceActiveRow;
            // 需要回写的源单字段
            Field commitField = e.SourceCommitField;
            WriteBackRuleElement rule = e.Rule as WriteBackRuleElement;
            WRule<Id> writeBackRuleRow = e.WriteBackRuleRow as WRule<Id>;
            // Only these six rules are changed; every other rule is left as it arrives.
            if (rule.Id == "0be3ca08-855f-461c-b6e3-11b22ebc7546" ||
                rule.Id == "6382cc81-d55f-43cc-b5ee-667c00372082" ||
                rule.Id == "14921b27-685c-4331-9c7b-8a0f9ecbe2c7" ||
                rule.Id == "114f176a-4fec-42d2-8c8f-645d5e07877e" ||
                rule.Id == "b7a55346-097c-48d3-b0b7-0b6c6c270275" ||
                rule.Id == "984c32ae-b9b6-4e0b-b7e6-84bd94762bb1")
            {
                long entryId = writeBackRuleRow.Row.Id.EId;
                long sId = writeBackRuleRow.Row.SId.EId;
                // Upper limit of base quantity for this link row, found by entry id and source
                // entry id; when no row matches, the default 0 leaves the committed value
                // unchanged below.
                decimal baseQtyUp = DBUtils.ExecuteScalar<decimal>(
                   this.Context,
                   string.Format(@"SELECT TOP 1 FBaseQtyUp FROM T_SAL_RETURNSTOCKENTRY_LK WHERE FENTRYID ={0} AND FSID={1} ", entryId, sId),
                   0);   // 基本单位数量上限

                decimal commitValue = Convert.ToDecimal(commitField.DynamicProperty.GetValue(stockActiveRow));
                if (rule.Id == "0be3ca08-855f-461c-b6e3-11b22ebc7546" ||  // 销售出库单\销售订单“实际已出库数量”的“以基本单位数量”关系
                    rule.Id == "6382cc81-d55f-43cc-b5ee-667c00372082" ||  // 销售退货通知单“已出库数量”的“以基本单位数量”关系
                    rule.Id == "14921b27-685c-4331-9c7b-8a0f9ecbe2c7" || // 销售订单“审核数量”→销售出库单的“实际已出库数量”的“以基本单位数量”关系    可编辑
                    rule.Id == "114f176a-4fec-42d2-8c8f-645d5e07877e" || //  销售订单（辅助资料）“审核数量”→销售出库单的“实际已出库数量”的“以基本单位数量”关系
                    rule.Id == "b7a55346-097c-48d3-b0b7-0b6c6c270275" //  销售订单（自定义字段）“审核数量”→销售出库单的“实际已出库数量”的“以基本单位数量”关系
                    )
                {
                    // Example: a committed value of 10 with an upper limit of 4 is written back as
                    // 6; the rule below would make it 14.
                    commitField.DynamicProperty.SetValue(stockActiveRow, commitValue - baseQtyUp);
                }

                if (rule.Id == "984c32ae-b9b6-4e0b-b7e6-84bd94762bb1")
                {  // 销售退货单“退货数量--红字”→销售出库单的“实际已出库数量”的“以基本单位数量”关系
                    commitField.DynamicProperty.SetValue(stockActiveRow, commitValue + baseQtyUp);
                }
            }
        }

        /// <summary>
        /// 当新增数量、退货数量、已出库数量发生变化，回写赊销锁定数
        /// </summary>
        public override void AfterCommitAmount(AfterCommitAmountEventArgs e)
        {
            String sSourceFormId = e.SourceBusinessInfo.GetForm().Id;
            if (StringUtils.EqualsIgnoreCase(sSourceFormId, "SAL_SaleOrder"))
            {
                // 单据类型
                String sBillTypeId = e.SourceDataObject["BillTypeId_Id"] == null ? "" : Convert.ToString(e.SourceDataObject["BillTypeId_Id"]);

                // FBaseStockOutQty and FBaseReBackQty trigger for any bill type; FBaseReturnQty
                // triggers only for the one bill type id named here.
                if (StringUtils.EqualsIgnoreCase(e.SourceCommitField.Key, "FBaseStockOutQty")
                    || (StringUtils.EqualsIgnoreCase(sBillTypeId, "a300e2620037435492aed9842875b451")
                        && StringUtils.EqualsIgnoreCase(e.SourceCommitField.Key, "FBaseReturnQty"))
                    || StringUtils.EqualsIgnoreCase(e.SourceCommitField.Key, "FBaseReBackQty"))
                {

                    WriteBackCommon.WriteBackSORemainQty(this.Context, e.SourceActiveRow, sBillTypeId);
                }
            }
        }

        /// <summary>
        /// 添加销售订单上的字段
        /// </summary>
        private void AddSaleOrderField(AfterCustomReadFieldsEventArgs e)
        {
            // These keys join the sales order fields read for writeback; the bill type that
            // AfterCommitAmount reads through "BillTypeId_Id" is loaded via FBillTypeId.
            e.AddFieldKey("FBaseReturnQty");
            e.AddFieldKey("FBaseRemainOutQty");
            e.AddFieldKey("FRemainOutQty");
            e.AddFieldKey("FBaseReBackQty");     // 暂估未退量
            e.AddFieldKey("FBaseUnitQty");
            e.AddFieldKey("FBaseDeliQty");
            e.AddFieldKey("FBaseStockOutQty");
            e.AddFieldKey("FReturnType");
            e.AddFieldKey("FBillTypeId");
        }
    }
}
