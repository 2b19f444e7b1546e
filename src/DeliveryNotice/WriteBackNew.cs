/*
 * Adjusts how delivery-notice write-back updates a sales order. It has the flow engine load extra
 * order fields, and when the order's bill type delivers by plan it spreads the order row's noticed
 * base quantity over the row's delivery plans at the notice's receiving address.
 * AfterCustomReadFields must register those fields first so the plan, address and quantity values
 * exist on the source rows used later. AfterCommitAmount caches the bill type and its plan flag in
 * instance fields, then calls AssignDeliveryQtyForPlan, which also reads the notice headers in
 * DynamicObjects. RuleFirstRunning separately adds a linked base quantity to the committed field
 * for one specific rule.
 */
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.BusinessEntity.BusinessFlow;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.BusinessFlow.PlugIn;
using Kingdee.BOS.Core.BusinessFlow.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.K3.Core.BD;
using Kingdee.K3.SCM.Contracts;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.DeliveryNotice
{
    /// <summary>
    /// 发货通知单的反写插件(新增规则)，用于处理来自销售订单的反写
    /// </summary>
    [Description("发货通知单的反写插件 V1.0正式版添加")]
    public class WriteBackNew : AbstractBusinessFlowServicePlugIn
    {
        /// <summary>
        /// 销售订单的单据类型
        /// </summary>
        private string m_SOBillTypeId = "";

        /// <summary>
        /// 是否按计划交货
        /// </summary>
        private bool m_DeliveryByPlan;

        /// <summary>
        /// 重载开放的插件接口：读取反写所需的源单字段
        /// </summary>
        /// <param name="e"></param>
        public override void AfterCustomReadFields(AfterCustomReadFieldsEventArgs e)
        {
            //发货通知单反写销售订单数量特殊处理
            string SourceFormId = e.SourceBusinessInfo.GetForm().Id;
            // Only sales-order sources get the extra fields; other source forms keep the default
            // field set.
            if (StringUtils.EqualsIgnoreCase(SourceFormId, "SAL_SaleOrder"))
            {
                AddSaleOrderField(e);
            }

        }

        /// <summary>
        /// 重载插件接口：执行单据更新操作前发生
        /// </summary>
        /// <param name="e"></param>
        public override void AfterCommitAmount(AfterCommitAmountEventArgs e)
        {
            //如果是销售订单反写
            string SourceFormId = e.SourceBusinessInfo.GetForm().Id;
            // 如果计划交货数量(FBaseDeliQty)被反写，则按交货地点分配至交货计划
            if (StringUtils.EqualsIgnoreCase(SourceFormId, "SAL_SaleOrder")
                && StringUtils.EqualsIgnoreCase((e.SourceCommitField as Field).Key, "FBaseDeliQty"))
            {
                // The empty string marks that the bill type has not been read yet, so the lookup
                // runs once per plugin instance, using the first sales order that reaches here;
                // later orders reuse the cached flag.
                if (m_SOBillTypeId.Equals(""))
                {
                    m_SOBillTypeId = e.SourceDataObject["BillTypeId_Id"].ToString();
                    // 销售订单单据类型参数中要获取“计划交货”
                    ICommonService objSer = ServiceFactory.GetCommonService(this.Context);
                    // The parameter comes back as text with "false" as its default, so a bill type
                    // without the setting is treated as not delivering by plan.
                    this.m_DeliveryByPlan = Convert.ToBoolean(objSer.GetBillTypeParamProfile(Context, m_SOBillTypeId,
                        "Sal_SaleOrderBillTypeParaSetting", "ControlByPlan", "false"));
                }

                // 按计划交货，则将销售订单分录行数据根据交货地点反写至各个发货计划分录行中。
                if (m_DeliveryByPlan)
                {
                    // 反写来源的值
                    WSRow<Id> zswsrowDown = e.WriteBackSourceRow as WSRow<Id>;
                    // Val is the amount this write-back row commits to FBaseDeliQty; it is added
                    // on top of the quantities already noticed on the plans.
                    decimal fWMDecDY0 = zswsrowDown.Val;
                    WRule<Id> ruleRow = e.WriteBackRuleRow as WRule<Id>;//反写规则
                    // The rule row's target entity is the delivery notice entry being written
                    // back; its Id is used to find which notice header, and so which receiving
                    // address, applies.
                    long currEntryId = Convert.ToInt64(ruleRow.TargetDataEntity["Id"]);                    
                    // 将销售订单数量根据交货地点反写至各个发货计划分录行中。
                    AssignDeliveryQtyForPlan(e.SourceActiveRow, fWMDecDY0, currEntryId);
                }
            }
        }


        /// <summary>
        ///  将销售订单数量根据交货地点反写至各个发货计划分录行中
        /// </summary>
        /// <param name="dySrcRow"></param>
        private void AssignDeliveryQtyForPlan(DynamicObject dySrcRow, decimal currBackValue, long currEntryId)
        {
            decimal entryQty = 0M;
            decimal orderBaseRemainQty = 0M;
            // The conversion rate is built once from the source row and reused for every plan
            // converted below.
            UnitConvert uc = WriteBackCommon.GetUnitConvertRate(this.Context, dySrcRow);
            decimal qtyLeft = 0M;
            // OrderEntryPlan holds the sales order row's delivery plans; they are edited in place,
            // so every change lands on the source row object itself.
            DynamicObjectCollection entryPlans = dySrcRow["OrderEntryPlan"] as DynamicObjectCollection;
            string sPlanRecAddress = "";
            bool bFoundPlanRecAddress = false;
            if(this.DynamicObjects != null && this.DynamicObjects.Count() > 0)
            {
                bFoundPlanRecAddress = false;
                // Each notice header is searched for the entry matching currEntryId; on a match
                // both loops break, leaving sPlanRecAddress set to that header's planned receiving
                // address.
                foreach (DynamicObject dyOrder in this.DynamicObjects)
                {
                    sPlanRecAddress = Convert.ToString(dyOrder["PlanRecAddress"]);
                    DynamicObjectCollection dyCollDeliveryEntrys = dyOrder["SAL_DELIVERYNOTICEENTRY"] as DynamicObjectCollection;
                    foreach (DynamicObject item in dyCollDeliveryEntrys)
                    {
                        long vDilID = Convert.ToInt64(item["Id"]);
                        if (vDilID == currEntryId)
                        {
                            bFoundPlanRecAddress = true;
                            break;
                        }
                    }
                    if(bFoundPlanRecAddress)
                    {
                        break;
                    }
                }
            }
            //获取交货计划对象集合，按计划日期升序排序。
            List<DynamicObject> deliPlans = entryPlans.OrderBy(p => p["PlanDeliveryDate"]).ToList();
            // Clearing and refilling the collection leaves the source row's own plans in date
            // order, which puts every plan due on or before today ahead of later ones; the
            // positional counting below relies on this.
            entryPlans.Clear();
            foreach (DynamicObject item in deliPlans)
            {
                entryPlans.Add(item);
            }

            int countDeliPlans = 0;
            // Today comes from the system time service, and only its date part is compared.
            DateTime dtNow = ServiceHelper.GetService<ITimeService>().GetSystemDateTime(this.Context);


            // itemCountOld counts the plans at the notice address due today or earlier; after the
            // sort these are the first itemCountOld matching plans. A count of 0 makes the loop
            // below change nothing.
            int itemCountOld = entryPlans.Where(p => (StringUtils.EqualsIgnoreCase(Convert.ToString(p["DetailLocAddress"]), sPlanRecAddress)
                && Convert.ToDateTime(p["PlanDeliveryDate"]).Date <= dtNow.Date)).Count();

            // qtyLeft starts as the base quantity already noticed on all plans at the address,
            // future ones included, plus the new write-back amount, so the due plans are rebuilt
            // from this total rather than incremented.
            foreach (DynamicObject item in entryPlans)
            {
                //已有发货通知单数
                if (StringUtils.EqualsIgnoreCase(Convert.ToString( item["DetailLocAddress"]), sPlanRecAddress))
                {
                    qtyLeft += Convert.ToDecimal(item["NOTICEBASEQTY"]);
                }
            }
            qtyLeft = qtyLeft + currBackValue;
            // Example: plans at the address of 10, 20 and a future 30, already noticed 5, 8 and 0,
            // with currBackValue 12 give qtyLeft 25 and itemCountOld 2. The first plan takes
            // min(10, 25) = 10 with remainder 0, leaving 15; the second, the last due plan, takes
            // all 15 with remainder 5; the future plan is not rewritten.
            foreach (DynamicObject item in entryPlans)
            {
                if (StringUtils.EqualsIgnoreCase(Convert.ToString(item["DetailLocAddress"]), sPlanRecAddress))
                {
                    countDeliPlans++;
                    // With exactly one due plan, every plan at the address passes here: the first
                    // receives the whole qtyLeft, and since qtyLeft then drops to zero, later
                    // plans receive 0. With several due plans only those before the last due one
                    // pass, each capped at its BasePlanQty.
                    if (itemCountOld == 1 || itemCountOld > countDeliPlans)
                    {
                        orderBaseRemainQty = Convert.ToDecimal(item["BasePlanQty"]);
                        if (itemCountOld == 1)
                        {
                            entryQty = qtyLeft;
                        }
                        else
                        {
                            entryQty = qtyLeft >= orderBaseRemainQty ? orderBaseRemainQty : qtyLeft;
                        }

                        item["NOTICEBASEQTY"] = entryQty;              // 已生成通知数量，基本单位
                        // Remaining quantities are floored at zero, so a plan noticed beyond its
                        // planned quantity shows no remainder rather than a negative one.
                        item["NOTICEREMAINBASEQTY"] = orderBaseRemainQty - entryQty < 0 ? 0 : orderBaseRemainQty - entryQty;   // 剩余通知数量，基本单位
                        // Order-unit figures are converted from base units with the rate built at
                        // the start of this method.
                        item["NOTICEQTY"] = uc.ConvertQty(entryQty, "");                                // 已生成通知数量，订单单位
                        item["NOTICEREMAINQTY"] = uc.ConvertQty((orderBaseRemainQty - entryQty) < 0 ? 0 : (orderBaseRemainQty - entryQty), ""); // 剩余通知数量，订单单位


                        qtyLeft = qtyLeft - entryQty;
                    }
                    // The last due plan absorbs whatever is left without the BasePlanQty cap, so
                    // the whole total stays on the due plans; plans after it keep their values.
                    if (itemCountOld > 1 && itemCountOld == countDeliPlans)
                    {
                        orderBaseRemainQty = Convert.ToDecimal(item["BasePlanQty"]);

                        item["NOTICEBASEQTY"] = qtyLeft;              // 已生成通知数量，基本单位
                        item["NOTICEREMAINBASEQTY"] = orderBaseRemainQty - qtyLeft < 0 ? 0 : orderBaseRemainQty - qtyLeft;   // 剩余通知数量，基本单位
                        item["NOTICEQTY"] = uc.ConvertQty(qtyLeft, "");                                // 已生成通知数量，订单单位
                        item["NOTICEREMAINQTY"] = uc.ConvertQty((orderBaseRemainQty - qtyLeft) < 0 ? 0 : (orderBaseRemainQty - qtyLeft), ""); // 剩余通知数量，订单单位

                    }
                }



            }






        }

        /// <summary>
        /// 重载插件接口：执行反写规则后，添加其它处理
        /// </summary>
        /// <param name="e"></param>
        public override void RuleFirstRunning(RuleFirstRunningEventArgs e)
        {
            DynamicObject dySourceActiveRow = e.SourceActiveRow;
            Field field = e.SourceCommitField;
            WriteBackRuleElement rule = e.Rule;
            WRule<Id> ruleRow = e.WriteBackRuleRow as WRule<Id>;//反写规则
           
            // 销售订单下推发货通知单
            if (rule.Id == "5879ee41-2d04-4f2f-9c8d-12e3ab4b37ea")
            {        
                // The rule row's entry id and source id together select the matching link record
                // in T_SAL_DELIVERYNOTICEENTRY_LK.
                long preEntryId = ruleRow.Row.Id.EId;
                long preHeadId = ruleRow.Row.SId.EId;

                // ExecuteScalar returns the 0M default when no link record exists, so an unlinked
                // entry leaves the field unchanged.
                decimal baseQty = DBUtils.ExecuteScalar(Context, "SELECT TOP 1 FBaseQtyUp FROM T_SAL_DELIVERYNOTICEENTRY_LK WHERE FENTRYID =@FEntryId AND FSID=@FSId ", 0M,
                    new SqlParam("@FEntryId", KDDbType.Int64, preEntryId),
                    new SqlParam("@FSId", KDDbType.Int64, preHeadId));
                //发货通知单汇总表基本单位数量
                decimal toBaseQty = Convert.ToDecimal(field.DynamicProperty.GetValue(dySourceActiveRow));
                // The linked FBaseQtyUp is added to the committed field's current value on the
                // active source row; for example 40 already on the field plus 6 from the link
                // gives 46.
                field.DynamicProperty.SetValue(dySourceActiveRow, toBaseQty + baseQty);
            }
        }

        

        /// <summary>
        /// 重载插件接口：添加本类中使用到的销售订单字段
        /// </summary>
        /// <param name="e"></param>
        private void AddSaleOrderField(AfterCustomReadFieldsEventArgs e)
        {
            // These keys make the engine load the sales order's plan, address, quantity, unit and
            // status fields, so the methods above can read them from the source rows.
            e.AddFieldKey("FBillTypeID");
            e.AddFieldKey("FManualClose");
            e.AddFieldKey("FPlanDate");
            e.AddFieldKey("FPlanDeliveryDate");
            e.AddFieldKey("FDetailLocAddress");
            e.AddFieldKey("FPlanUnitId");
            e.AddFieldKey("FPlanQty");
            e.AddFieldKey("FNOTICEQTY");
            e.AddFieldKey("FNOTICEREMAINQTY");
            e.AddFieldKey("FBasePlanQty");
            e.AddFieldKey("FNOTICEBASEQTY");
            e.AddFieldKey("FNOTICEREMAINBASEQTY");
            e.AddFieldKey("FBaseReturnQty");
            e.AddFieldKey("FBaseRemainOutQty");
            e.AddFieldKey("FRemainOutQty");
            e.AddFieldKey("FBaseReBackQty");
            e.AddFieldKey("FBaseUnitQty");
            e.AddFieldKey("FStockBaseQty");
            e.AddFieldKey("FBaseDeliQty");
            e.AddFieldKey("FBaseStockOutQty");
            e.AddFieldKey("FBaseCanOutQty");
            e.AddFieldKey("FStockBaseCanOutQty");
            e.AddFieldKey("FCanOutQty");
            e.AddFieldKey("FBaseDeliQty");
            e.AddFieldKey("FDocumentStatus");
            e.AddFieldKey("FDeliveryStatus");
            e.AddFieldKey("FReturnType");
            
            e.AddFieldKey("FUnitID");
            e.AddFieldKey("FBaseUnitId");
        }
    }
}
