/*
 * Copies receipt plans from source sales contracts into the sales orders created by a push-down
 * conversion, then fills each order entry's delivery-plan row. After links are created,
 * TakeRecPlan walks each target order and gathers the distinct source contract entry ids from the
 * entries' link rows. It runs one database query for the matching contract plan rows, and those
 * rows replace the order's SaleOrderPlan collection, numbered from 1 in query order. Each entry
 * that has a material then gets its first OrderEntryPlan row created or overwritten from the
 * entry's unit, quantity and delivery date.
 */
using System;
using System.Collections.Generic;
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Contracts;
using System.Linq;
using System.Data;
using System.ComponentModel;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core.Metadata.EntityElement;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn
{
    [Description("销售合同至销售订单下推插件")]
    public class CrmContractToSaleOrder : Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.AbstractConvertPlugIn
    {
        /// <summary>
        /// Fetched on first use in TakeRecPlan and kept for later calls on the same plugin
        /// instance.
        /// </summary>
        private IDBService service;
        /// <summary>
        /// Runs after link creation, so each target entry's FSaleOrderEntry_Link rows, which
        /// TakeRecPlan reads for source ids, are already filled.
        /// </summary>
        public override void OnAfterCreateLink(CreateLinkEventArgs e)
        {
            TakeRecPlan(e);
        }
        private void TakeRecPlan(CreateLinkEventArgs e)
        {
            if (service == null)
            {
                service = Kingdee.BOS.Contracts.ServiceFactory.GetDBService(this.Context);
            }
            // The header entities are the target sales orders; with none there is nothing to fill.
            ExtendedDataEntity[] billdata = e.TargetExtendedDataEntities.FindByEntityKey("FBillHead");
            if (billdata == null || billdata.Length == 0)
                return;
            List<long> entryIds = new List<long>();
            string sql = string.Empty;
            long entryId = 0;
            DynamicObjectCollection contractdata = null;
            DynamicObjectCollection contractplandata = null;
            DynamicObjectCollection orderplandata = null;
            SqlParam entryparam = null;

            DynamicObjectType orderplan = null;
            DynamicObject orderplandynobj = null;
            for (int i = 0; i < billdata.Length; i++)
            {
                // Cleared for each order so its query sees only that order's own source entries.
                entryIds.Clear();
                DynamicObject itemData = billdata[i].DataEntity;
                contractdata = itemData["SaleOrderEntry"] as DynamicObjectCollection;
                foreach (var rows in contractdata)
                {
                    foreach (DynamicObject row in (DynamicObjectCollection)rows["FSaleOrderEntry_Link"])
                    {
                        // SID on a link row is the source contract entry id; duplicates are
                        // skipped, so two order entries linked to the same contract entry add it
                        // once.
                        entryId = Convert.ToInt64(row["SID"]);
                        if (!entryIds.Contains(entryId))
                            entryIds.Add(entryId);
                    }
                }
                {
                    // Only the first finance row's receipt condition is checked; with no finance
                    // row or no condition, sourcetype stays empty and the general query below is
                    // used.
                    contractdata = billdata[i].DataEntity["SaleOrderFinance"] as DynamicObjectCollection;
                    string sourcetype = string.Empty;
                    DynamicObject data;
                    DynamicObject row3;
                    if (contractdata != null && contractdata.Count > 0)
                    {
                        data = contractdata[0];
                        row3 = data["RecConditionId"] as DynamicObject;
                        if (row3 != null)
                        {
                            sourcetype = Convert.ToString(row3["RECMETHOD"]);
                        }
                    }
                    // With method "3" the inner select keeps each entry's FSEQ and the join also
                    // requires P.FMaterialSeq to equal it, so only plan rows tied to the linked
                    // entries' sequences return; e.g. linked entries at sequences 1 and 3 return
                    // plan rows whose FMaterialSeq is 1 or 3, and rows for sequence 2 are left
                    // out.
                    if (sourcetype == "3")
                    {
                        sql = string.Format(@"Select P.FSEQ,P.FRecAdvanceRate,P.FRecAdvanceAmount,P.FMustDate,P.FRecJoinAmount,P.FReMark,p.FPlanMaterialId,p.FMaterialSeq,p.FNeedRecAdvance,p.FControlSend
                                            From (Select Distinct SOE.FID,SOE.FSEQ From TABLE(fn_StrSplit(@FENTRYID,',',1)) B Inner Join T_Crm_ContractEntry SOE ON B.FID = SOE.FEntryId) A 
                                                 Inner Join T_Crm_ContractPlan P ON A.FID = P.FID where A.FSEQ=P.FMaterialSeq Order By P.FSEQ ");
                    }
                    else
                    {
                        // Otherwise every plan row of each contract owning a linked entry is
                        // returned, whatever its material sequence.
                        sql = string.Format(@"Select P.FSEQ,P.FRecAdvanceRate,P.FRecAdvanceAmount,P.FMustDate,P.FRecJoinAmount,P.FReMark,p.FPlanMaterialId,p.FMaterialSeq,p.FNeedRecAdvance,p.FControlSend
                                            From (Select Distinct SOE.FID From TABLE(fn_StrSplit(@FENTRYID,',',1)) B Inner Join T_Crm_ContractEntry SOE ON B.FID = SOE.FEntryId) A 
                                                 Inner Join T_Crm_ContractPlan P ON A.FID = P.FID Order By P.FSEQ ");
                    }                    
                    // The whole id list goes in as one integer-table parameter, which the query
                    // expands through fn_StrSplit and joins to the contract entries.
                    entryparam = new SqlParam("@FENTRYID", KDDbType.udt_inttable, entryIds.ToArray());
                    contractplandata = service.ExecuteDynamicObject(e.Context, sql, (IDataEntityType)null, null, CommandType.Text, entryparam);
                    // When no plan rows come back, the order's receipt plan and its delivery-plan
                    // rows are left as the conversion produced them.
                    if (contractplandata != null && contractplandata.Count != 0)
                    {
                        orderplandata = itemData["SaleOrderPlan"] as DynamicObjectCollection;
                        // Existing plan rows are dropped so the contract plan replaces them
                        // instead of being appended.
                        orderplandata.Clear();
                        orderplan = e.TargetBusinessInfo.GetEntity("FSaleOrderPlan").DynamicObjectType;
                        int planprioritysort = 1;
                        foreach (var planrow in contractplandata)
                        {
                            orderplandynobj = new DynamicObject(orderplan);
                            orderplandynobj["RecAdvanceRate"] = Convert.ToDecimal(planrow["FRecAdvanceRate"]);
                            orderplandynobj["RecAdvanceAmount"] = Convert.ToDecimal(planrow["FRecAdvanceAmount"]);
                            // A minimum DateTime marks an unset due date; it is
                            // skipped so MustDate is left unset rather than given the minimum
                            // date.
                            if (Convert.ToDateTime(planrow["FMustDate"]) != DateTime.MinValue)
                            {
                                orderplandynobj["MustDate"] = Convert.ToDateTime(planrow["FMustDate"]);
                            }
                            orderplandynobj["RecAmount"] = Convert.ToDecimal(planrow["FRecJoinAmount"]);
                            orderplandynobj["ReMark"] = Convert.ToString(planrow["FReMark"]);
                            orderplandynobj["PlanMaterialId_Id"] = Convert.ToInt64(planrow["FPlanMaterialId"]);
                            orderplandynobj["MaterialSeq"] = Convert.ToInt32(planrow["FMaterialSeq"]);
                            orderplandynobj["NeedRecAdvance"] = Convert.ToInt32(planrow["FNeedRecAdvance"]);
                            orderplandynobj["ControlSend"] = Convert.ToString(planrow["FControlSend"]);//是否控制发补货
                            // Seq is renumbered from 1 in the query's P.FSEQ order, so three plan
                            // rows become 1, 2, 3 whatever numbers the contract gave them.
                            orderplandynobj["Seq"] = planprioritysort++;
                            orderplandata.Add(orderplandynobj);
                        }
                        //重算交货日期：根据需要提前量倒推 交货日期
                        int dayOfleadtime = 0;
                        DynamicObject orderentryrow = null;
                        DynamicObjectCollection orderentryplandata = null;
                        var orderentryList = itemData["SaleOrderEntry"] as DynamicObjectCollection;
                        foreach (var orderentry in orderentryList)
                        {
                            SubEntryEntity orderEntryPlan = e.TargetBusinessInfo.GetEntryEntity("FOrderEntryPlan") as SubEntryEntity;
                            // Entries without a material get no delivery-plan row.
                            if (orderentry["MaterialId"] != null)
                            {
                                orderentryplandata = orderentry["OrderEntryPlan"] as DynamicObjectCollection;
                                // Only the first sub-row is touched: one is created when the entry
                                // has none, otherwise the existing first row is overwritten and
                                // any further rows stay as they are.
                                if (orderentryplandata.Count == 0)
                                {
                                    orderentryrow = new DynamicObject(orderEntryPlan.DynamicObjectType);
                                    orderentryplandata.Add(orderentryrow);
                                }
                                else
                                {
                                    orderentryrow = orderentryplandata[0];
                                }
                                // Both the reference object and its _Id value are copied so the
                                // unit field and its id stay consistent.
                                orderentryrow["PlanUnitId"] = orderentry["UnitId"];
                                orderentryrow["PlanUnitId_Id"] = orderentry["UnitId_Id"];
                                orderentryrow["PlanBaseUnitId"] = orderentry["BaseUnitId"];
                                orderentryrow["PlanBaseUnitId_Id"] = orderentry["BaseUnitId_Id"];
                                // The remaining-to-deliver quantities start at the full entry
                                // quantity, in both sales and base units.
                                orderentryrow["PlanQty"] = orderentry["Qty"];
                                orderentryrow["DeliRemainQty"] = orderentry["Qty"];
                                orderentryrow["BasePlanQty"] = orderentry["BaseUnitQty"];
                                orderentryrow["BaseDeliRemainQty"] = orderentry["BaseUnitQty"];
                                orderentryrow["NOTICEREMAINQTY"] = orderentry["Qty"];//本次确认数量             
                                orderentryrow["NOTICEREMAINBASEQTY"] = orderentry["BaseUnitQty"];//本次确认基本单位数量
                                orderentryrow["PlanDate"] = orderentry["DeliveryDate"];//计划交货日期同订单
                                // The lead time stays 0 here, so PlanDeliveryDate equals the
                                // entry's DeliveryDate; e.g. delivery on day 20 gives a plan
                                // delivery on day 20, while a lead time of 3 would give day 17.
                                orderentryrow["TransportLeadTime"] = dayOfleadtime;
                                System.DateTime deliveryDate = Convert.ToDateTime(orderentry["DeliveryDate"]);
                                orderentryrow["PlanDeliveryDate"] = deliveryDate.AddDays(-dayOfleadtime);
                            }
                        }
                    }
                }
            }
        }
    }
}
